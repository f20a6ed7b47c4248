using Torteza.Game;
using Torteza.Sim.Core;
using Torteza.Sim.WorldGen;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torteza.View;

/// <summary>
/// Draws the chunks around the player — terrain, water and decorations — rebuilding a few
/// changed chunks each frame and dropping those that fall out of range.
/// </summary>
public partial class WorldRenderer : Node3D
{
    /// <summary>Slope bed depths.</summary>
    private const float LakeBed = -0.30f;
    /// <summary>
    /// Shallower than the lake bed, so rivers read as less deep.
    /// </summary>
    private const float RiverBed = -0.24f;

    /// <summary>The shared water surface level (y).</summary>
    public const float WaterLevel = -0.08f;
    /// <summary>
    /// Also the radius factor in UpdateChunks, the rock box footprint and the seaweed-tile
    /// decoration offset; changing it moves all of these.
    /// </summary>
    private const float TreeHeight = 0.9f;
    private const float TreeScale = 1.0f;

    /// <summary>Ground colours.</summary>
    private static readonly Color BedColor = new("8f7f5e");
    private static readonly Color ShoreSand = new("cdb88c");
    private static readonly Color Trodden = new("a38f68");

    [Export] public int ChunksPerFrame = 2;

    private readonly Dictionary<ChunkPos, (Node3D root, int version, int occ)> _views = new();
    /// <summary>Per-chunk fingerprint of the buildings that could reach its view (see <see cref="RefreshOccupancy"/>).</summary>
    private readonly Dictionary<ChunkPos, int> _occupancy = new();

    /// <summary>
    /// Seaweed per chunk, so a chunk leaving the ring can take its seaweed with the terrain
    /// it grows on.
    /// </summary>
    private readonly Dictionary<ChunkPos, List<GridPos>> _seaweedByChunk = new();
    /// <summary>
    /// Keyed by world tile, the same key the sim's Regrowth map uses.
    /// </summary>
    private readonly Dictionary<GridPos, TreeRef> _seaweed = new();

    /// <summary>Seaweed currently drawn below full size, so <see cref="UpdateRegrowth"/> only touches the trees that change.</summary>
    private readonly HashSet<GridPos> _shrunk = new();

    /// <summary>Seconds until the next regrowth refresh.</summary>
    private double _regrowTimer;
    private int _buildingsVersion = -1;
    private int _density = -1;
    private SimulationHost _host = null!;
    private IsoCameraRig _camera = null!;
    private ShaderMaterial _terrainMaterial = null!;
    private StandardMaterial3D _featureMaterial = null!;
    private BoxMesh _treeMesh = null!;
    private BoxMesh _rockMesh = null!;

    public override void _Ready()
    {
        _host = GetNode<SimulationHost>("%SimulationHost");
        _camera = GetNode<IsoCameraRig>("%IsoCameraRig");
        _terrainMaterial = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/terrain.gdshader") };
        _featureMaterial = new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.9f };
        _treeMesh = new BoxMesh { Size = new Vector3(0.55f, TreeHeight, 0.55f), Material = _featureMaterial };
        _rockMesh = new BoxMesh { Size = new Vector3(TreeHeight, 0.45f, TreeHeight), Material = _featureMaterial };
        _density = GameSettings.DecorationDensity;
        GameSettings.Changed += OnSettingsChanged;
        UpdateChunks(int.MaxValue);
    }

    /// <summary>
    /// GameSettings.Changed is static, so without this a freed renderer would still be called.
    /// </summary>
    public override void _ExitTree() => GameSettings.Changed -= OnSettingsChanged;

    /// <summary>The decoration profile is baked into each chunk's geometry, so a changed
    /// density means rebuilding every cached chunk.</summary>
    private void OnSettingsChanged()
    {
        // Changed fires for any setting; only a density change forces rebuilds.
        if (_density == GameSettings.DecorationDensity) return;
        _density = GameSettings.DecorationDensity;
        // Clearing _views makes UpdateChunks rebuild every chunk again, at ChunksPerFrame per
        // frame.
        foreach (var (pos, (root, _, _)) in _views)
        {
            root.QueueFree();
            ForgetSeaweed(pos);
        }
        _views.Clear();
    }

    public override void _Process(double delta)
    {
        UpdateChunks(ChunksPerFrame);
        _regrowTimer -= delta;
        if (_regrowTimer <= 0)
        {
            // Regrowth is refreshed every 0.3 s, not every frame.
            _regrowTimer = 0.3;
            UpdateRegrowth();
        }
    }

    private void UpdateRegrowth()
    {
        var world = _host.World;

        // Trees that have finished growing are dropped from the regrowth map by the sim,
        // but on screen their transform still has to be restored.
        foreach (var tile in _shrunk.ToList())
            if (!world.Regrowth.ContainsKey(tile) || world.RegrowProgress(tile) >= 1)
                SetSeaweedScale(tile, 1f);

        // Regrowing seaweed starts at 15% of its full size.
        foreach (var (tile, _) in world.Regrowth)
        {
            var progress = (float)world.RegrowProgress(tile);
            // Progress 0.5 gives 0.15 + 0.85*0.5 = 0.575 of full size.
            if (progress < 1f) SetSeaweedScale(tile, 0.15f + 0.85f * progress);
        }
    }

    private void SetSeaweedScale(GridPos tile, float scale)
    {
        // The multimesh may already be freed with its chunk, or rebuilt smaller, so the stored
        // index is checked before use.
        if (!_seaweed.TryGetValue(tile, out var tree) ||
            !GodotObject.IsInstanceValid(tree.Multimesh) ||
            tree.Index >= tree.Multimesh.InstanceCount)
        {
            // The tree is no longer drawn where it was recorded, so stop tracking it.
            _shrunk.Remove(tile);
            return;
        }
        // Scales from the stored full-size transform, so repeated calls never compound.
        var transform = tree.Transform;
        var mm = tree.Multimesh;
        var index = tree.Index;
        transform.Basis = transform.Basis.Scaled(new Vector3(scale, scale, scale));
        mm.SetInstanceTransform(index, transform);

        if (scale < 1f) _shrunk.Add(tile);
        else _shrunk.Remove(tile);
    }

    private void UpdateChunks(int budget)
    {
        var player = _host.Me.Body;
        var center = ChunkPos.Of(player.Tile);
        // Padded by one chunk beyond the camera's view.
        var radius = Mathf.CeilToInt(_camera.ViewSize * TreeHeight / Chunk.Size) + 1;

        RefreshOccupancy();

        // The wanted set is a (2r+1)² square. With ViewSize 40 and 32-tile chunks, r =
        // ceil(40*0.9/32)+1 = 3, so 49 chunks.
        var wanted = new List<ChunkPos>();
        for (var dz = -radius; dz <= radius; dz++)
            for (var dx = -radius; dx <= radius; dx++)
                wanted.Add(new ChunkPos(center.X + dx, center.Z + dz));

        // Nearest first, so the per-frame budget goes to what is closest.
        wanted.Sort((a, b) => Dist(a, center).CompareTo(Dist(b, center)));

        foreach (var pos in wanted)
        {
            var haveView = _views.TryGetValue(pos, out var view);
            var occ = _occupancy.GetValueOrDefault(pos);
            // A chunk rebuilds when either its tile version or the building fingerprint around it
            // changes.
            if (haveView && view.version == _host.World.Map.GetChunk(pos).Version && view.occ == occ)
                continue;
            // Only stale or missing chunks spend budget; up-to-date ones are skipped for free.
            // With int.MaxValue from _Ready the whole square is built before the first frame.
            if (budget-- <= 0) break;

            // The old seaweed refs point into the multimesh being freed; BuildChunk records the
            // new ones.
            if (haveView) { view.root.QueueFree(); ForgetSeaweed(pos); }

            var chunk = _host.World.Map.GetChunk(pos);
            _views[pos] = (BuildChunk(chunk), chunk.Version, occ);
        }

        // Far chunks are simply dropped, so walking around never accumulates geometry.
        foreach (var pos in _views.Keys.Where(p => Dist(p, center) > radius + 2).ToList())
        {
            _views[pos].root.QueueFree();
            _views.Remove(pos);
            ForgetSeaweed(pos);
        }
    }

    /// <summary>Fingerprints, per chunk, the building tiles within one tile of its border —
    /// a chunk rebuilds only when a building arrives or leaves within that ring.</summary>
    private void RefreshOccupancy()
    {
        var buildings = _host.World.Buildings;
        // Only rebuilt when the building map's version moves. _buildingsVersion starts at -1 so
        // the first call recomputes.
        if (buildings.Version == _buildingsVersion) return;
        _buildingsVersion = buildings.Version;
        _occupancy.Clear();
        foreach (var building in buildings.All)
            foreach (var tile in building.Tiles)
            {
                // A set, because the nine neighbours of a tile mostly fall in one chunk and each
                // chunk must take the tile only once.
                var reached = new HashSet<ChunkPos>();
                for (var dz = -1; dz <= 1; dz++)
                    for (var dx = -1; dx <= 1; dx++)
                        reached.Add(ChunkPos.Of(new GridPos(tile.X + dx, tile.Z + dz)));
                foreach (var pos in reached)
                    _occupancy[pos] = unchecked(_occupancy.GetValueOrDefault(pos) * 31 ^ tile.X * 73856093 ^ tile.Z * 19349663) | 1;
            }
    }

    /// <summary>Drops the seaweed a chunk carried; <see cref="BuildChunk"/> records it back when the chunk is drawn again.</summary>
    private void ForgetSeaweed(ChunkPos pos)
    {
        if (!_seaweedByChunk.Remove(pos, out var tiles)) return;
        foreach (var tile in tiles)
        {
            _seaweed.Remove(tile);
            _shrunk.Remove(tile);
        }
    }

    /// <summary>
    /// Chebyshev distance, so the ring is a square that matches the loop in UpdateChunks.
    /// </summary>
    private static int Dist(ChunkPos a, ChunkPos b) => Mathf.Max(Mathf.Abs(a.X - b.X), Mathf.Abs(a.Z - b.Z));

    /// <summary>One chunk's node, named Chunk_X_Z and placed at its origin: the land, the water over it,
    /// its trees, veins and seaweed as props (seaweed tracked for regrowth), and the decorations.</summary>
    private Node3D BuildChunk(Chunk chunk)
    {
        var area = new Area(_host.World.Map, _host.World.Buildings, chunk);
        var root = new Node3D { Name = $"Chunk_{chunk.Pos.X}_{chunk.Pos.Z}", Position = new Vector3(area.Origin.X, 0, area.Origin.Z) };
        AddChild(root);
        root.AddChild(new MeshInstance3D { Name = "Land", Mesh = BuildTerrainMesh(area), MaterialOverride = _terrainMaterial });
        if (BuildWaterMesh(area) is { } water)
            root.AddChild(new MeshInstance3D { Name = "Water", Mesh = water, MaterialOverride = _terrainMaterial, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });

        // One multimesh per (model, name); tree models vary by tile, so a chunk can hold several
        // tree groups.
        var props = new Dictionary<(string Model, string Name), List<GridPos>>();
        for (var lz = 0; lz < Chunk.Size; lz++)
            for (var lx = 0; lx < Chunk.Size; lx++)
            {
                var tile = area[lx, lz];
                (string Model, string Name) prop = tile.Feature switch
                {
                    Feature.Tree => (ModelLibrary.TreeModel(tile.Biome, area.Origin.X + lx, area.Origin.Z + lz), "Trees"),
                    Feature.RockVein => ("rock_vein", "Rocks"),
                    Feature.CoalVein => ("coal_vein", "Coal"),
                    Feature.Seaweed => ("seaweed", "Seaweed"),
                    _ => default,
                };
                // The default tuple has a null Model, meaning the tile has no prop.
                if (prop.Model == null) continue;
                if (!props.TryGetValue(prop, out var tiles)) props[prop] = tiles = new List<GridPos>();
                tiles.Add(new GridPos(lx, lz));
            }
        foreach (var ((model, name), tiles) in props)
            AddProps(root, area, tiles, model, name == "Trees" ? "Trees_" + model : name, name == "Seaweed" ? chunk.Pos : null);

        AddDecorations(root, area);
        return root;
    }

    private void AddProps(Node3D root, Area area, List<GridPos> tiles, string modelId, string name, ChunkPos? track)
    {
        if (tiles.Count == 0) return;

        // Tracked props sway gently; everything else stays still.
        var mesh = track == null ? ModelLibrary.StaticMesh(modelId)
                                 : ModelLibrary.SwayMesh(modelId, 0.06f);
        // Without a model, trees and veins fall back to coloured boxes.
        var box = mesh != null ? null : area[tiles[0].X, tiles[0].Z].Feature switch
        {
            Feature.Tree => _treeMesh,
            Feature.RockVein or Feature.CoalVein => _rockMesh,
            _ => null,
        };
        // A feature that has no model and no box fallback, such as seaweed, draws nothing and is
        // never tracked.
        if (mesh == null && box == null) return;

        // Boxes take per-instance colours from the palette; loaded models keep their own.
        var mm = box != null ? NewMultiMesh(box, tiles.Count) : NewMultiMesh(mesh!, tiles.Count, useColors: false);
        if (track != null && !_seaweedByChunk.ContainsKey(track.Value))
            _seaweedByChunk[track.Value] = new List<GridPos>();

        for (var i = 0; i < tiles.Count; i++)
        {
            var t = tiles[i];
            var x = area.Origin.X + t.X;
            var z = area.Origin.Z + t.Z;

            // Varied yaw and size keep runs of identical trees from reading as one repeated shape.
            var size = Variation(x + 7, z - 3, 0.85f, 1.15f);
            // Yaw hashes (z, x) and size (x+7, z-3), so the two don't move together.
            var transform = new Transform3D(new Basis(Vector3.Up, Variation(z, x, 0f, Mathf.Tau)).Scaled(new Vector3(size, size, size)),
                new Vector3(t.X + 0.5f, area.HeightAt(t.X + 0.5f, t.Z + 0.5f) + (box != null ? box.Size.Y / 2 * size : 0f), t.Z + 0.5f));
            mm.SetInstanceTransform(i, transform);
            if (box != null)
                mm.SetInstanceColor(i, box == _treeMesh ? TerrainPalette.Tree(area[t.X, t.Z].Biome) : TerrainPalette.RockVein);
            if (track != null)
            {
                var pos = new GridPos(x, z);
                _seaweed[pos] = new TreeRef(mm, i, transform, modelId);
                _seaweedByChunk[track.Value].Add(pos);
            }
        }

        var instance = new MultiMeshInstance3D { Name = name, Multimesh = mm };
        root.AddChild(instance);
        // Forces a regrowth pass on the next frame, so new seaweed isn't shown full-size for up to
        // 0.3 s.
        if (track != null) _regrowTimer = 0;
    }

    /// <summary>
    /// TransformFormat and UseColors are set before InstanceCount, because Godot only accepts
    /// format changes while the count is 0.
    /// </summary>
    private static MultiMesh NewMultiMesh(Mesh mesh, int count, bool useColors = true) => new()
    {
        TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
        UseColors = useColors,
        Mesh = mesh,
        InstanceCount = count,
    };

    /// <summary>The slope bed of a tile, from its centre.</summary>
    private static float BedOf(Tile t) => t.Terrain switch
    {
        Terrain.Water => LakeBed,
        Terrain.River => RiverBed,
        _ => 0f,
    };

    /// <summary>
    /// The slope height at a world position — the lowest nearby tile centre, bilinearly blended,
    /// so a pillar meets the bed wherever one exists instead of hanging over it.
    /// </summary>
    public static float GroundHeight(WorldMap map, float x, float z)
    {
        // A corner is the deepest bed of the four tiles around it, 0 when all are dry; one lake
        // tile among them makes it -0.30.
        float Corner(int cx, int cz)
        {
            var level = 0f;
            for (var dz = -1; dz <= 0; dz++)
                for (var dx = -1; dx <= 0; dx++)
                    level = Mathf.Min(level, BedOf(map.GetTile(new GridPos(cx + dx, cz + dz))));
            return level;
        }

        var cx = Mathf.FloorToInt(x);
        var cz = Mathf.FloorToInt(z);
        return Bilinear(Corner(cx, cz), Corner(cx + 1, cz), Corner(cx + 1, cz + 1), Corner(cx, cz + 1), x - cx, z - cz);
    }

    /// <summary>
    /// Lerps a→b along x on the near row and d→c on the far row, then across z. With a=0, b=-0.3,
    /// fx=0.5, fz=0 it gives -0.15.
    /// </summary>
    private static float Bilinear(float a, float b, float c, float d, float fx, float fz)
        => Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(d, c, fx), fz);
    private static ArrayMesh BuildTerrainMesh(Area area)
    {
        // Six unindexed vertices per tile: two triangles.
        var verts = new List<Vector3>(Chunk.Size * Chunk.Size * 6);
        var normals = new List<Vector3>(Chunk.Size * Chunk.Size * 6);
        var colors = new List<Color>(Chunk.Size * Chunk.Size * 6);

        // A corner's colour is the mean of the four tiles around it, so neighbouring tiles
        // share their edge colours and the terrain shades smoothly like land does.
        Color CornerColor(int cx, int cz)
        {
            float r = 0, g = 0, b = 0;
            for (var dz = -1; dz <= 0; dz++)
                for (var dx = -1; dx <= 0; dx++)
                {
                    var c = area.ColorOf(cx + dx, cz + dz);
                    r += c.R; g += c.G; b += c.B;
                }
            // Colours are averaged in sRGB, then converted to linear for the vertex array.
            return new Color(r / 4f, g / 4f, b / 4f).SrgbToLinear();
        }

        void Tri(Vector3 a, Vector3 p, Vector3 q, Color ca, Color cp, Color cq)
        {
            var n = (q - a).Cross(p - a).Normalized();
            // The normal is flipped upward whatever the winding, so both split directions light
            // the same.
            if (n.Y < 0) n = -n;
            verts.Add(a); verts.Add(p); verts.Add(q);
            colors.Add(ca); colors.Add(cp); colors.Add(cq);
            normals.Add(n); normals.Add(n); normals.Add(n);
        }

        for (var z = 0; z < Chunk.Size; z++)
        for (var x = 0; x < Chunk.Size; x++)
        {
            float Y(int cx, int cz) => area.Corner(cx, cz);
            Color C(int cx, int cz) => CornerColor(cx, cz);

            var a = new Vector3(x, Y(x, z), z);
            var b = new Vector3(x + 1, Y(x + 1, z), z);
            var c = new Vector3(x + 1, Y(x + 1, z + 1), z + 1);
            var d = new Vector3(x, Y(x, z + 1), z + 1);

            // Split along the more level diagonal, so a single slope never warps.
            if (Mathf.Abs(a.Y - c.Y) <= Mathf.Abs(b.Y - d.Y))
            {
                Tri(a, b, c, C(x, z), C(x + 1, z), C(x + 1, z + 1));
                Tri(a, c, d, C(x, z), C(x + 1, z + 1), C(x, z + 1));
            }
            else
            {
                Tri(a, b, d, C(x, z), C(x + 1, z), C(x, z + 1));
                Tri(b, c, d, C(x + 1, z), C(x + 1, z + 1), C(x, z + 1));
            }
        }

        return ToMesh(verts, normals, colors, null);
    }

    /// <summary>
    /// The water surface over every tile that touches water.
    /// Kept separate from the land mesh so the shader only ever touches the water.
    /// </summary>
    private static ArrayMesh? BuildWaterMesh(Area area)
    {
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var colors = new List<Color>();
        var uvs = new List<Vector2>();

        for (var z = 0; z < Chunk.Size; z++)
        for (var x = 0; x < Chunk.Size; x++)
        {
            // Any tile with a corner below 0 gets a surface, dry shore tiles included.
            if (!area.TouchesWater(x, z)) continue;

            // A dry tile at the shore takes its colour from the nearest water.
            var t = area[x, z];
            var source = t.IsSolidGround ? NearestWater(area, x, z) : t;
            var tint = TerrainPalette.Ground(source).SrgbToLinear();

            // Alpha marks where dry land is, so the shader fades the surface out over a
            // corner that would otherwise be left hanging.
            Color At(int cx, int cz)
            {
                Color c = tint;
                // A corner at or above 0 is dry: alpha 1 there, 0 over the bed.
                c.A = area.Corner(cx, cz) >= 0f ? 1f : 0f;
                return c;
            }

            var level = WaterLevel;
            var a = new Vector3(x, level, z);
            var b = new Vector3(x + 1, level, z);
            var c = new Vector3(x + 1, level, z + 1);
            var d = new Vector3(x, level, z + 1);
            var quad = new[] { (a, At(x, z)), (b, At(x + 1, z)), (c, At(x + 1, z + 1)), (d, At(x, z + 1)) };

            // Two triangles per tile.
            int[] order = { 0, 1, 2, 0, 2, 3 };
            foreach (var i in order)
            {
                verts.Add(quad[i].Item1);
                colors.Add(quad[i].Item2);
                normals.Add(Vector3.Up);
                // Water carries UV (1, 0) while land gets zero UVs from ToMesh, which is how the
                // shared shader tells them apart.
                uvs.Add(new Vector2(1f, 0f));
            }
        }

        // Null when no tile touches water, so no Water node is added.
        return verts.Count == 0 ? null : ToMesh(verts, normals, colors, uvs);
    }

    /// <summary>The first neighbouring water tile, for a dry tile at the shore.</summary>
    private static Tile NearestWater(Area area, int x, int z)
    {
        // Scans row by row over the 3×3 including diagonals and takes the first wet tile. The tile
        // itself is the fallback.
        for (var dz = -1; dz <= 1; dz++)
            for (var dx = -1; dx <= 1; dx++)
                if (!area[x + dx, z + dz].IsSolidGround) return area[x + dx, z + dz];
        return area[x, z];
    }

    private static ArrayMesh ToMesh(List<Vector3> verts, List<Vector3> normals, List<Color> colors, List<Vector2>? uvs)
    {
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = colors.ToArray();
        // Land passes no UVs; zeros fill the array so every channel has the vertex count.
        arrays[(int)Mesh.ArrayType.TexUV] = (uvs ?? Enumerable.Repeat(Vector2.Zero, verts.Count).ToList()).ToArray();

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>
    /// Scattered decorations — one MultiMesh per model, so the whole chunk is
    /// a handful of draw calls however many there are.
    /// </summary>
    private void AddDecorations(Node3D root, Area area)
    {
        var byModel = new Dictionary<string, List<(Transform3D, Color)>>();
        var buildings = _host.World.Buildings;
        var scale = Decorations.DensityFactor(GameSettings.DecorationDensity);

        for (var lz = 0; lz < Chunk.Size; lz++)
            for (var lx = 0; lx < Chunk.Size; lx++)
            {
                var tile = area[lx, lz];
                if (tile.Feature == Feature.Tree) continue;

                var x = area.Origin.X + lx;
                var z = area.Origin.Z + lz;
                if (buildings.IsOccupied(new GridPos(x, z))) continue;

                var options = Decorations.For(tile, area.IsShore(lx, lz), area.IsNearLand(lx, lz));
                if (options.Length == 0) continue;

                // The density slider thins decorations by dividing the same unit hashes by
                // its factor, so every option's slice shrinks alike and nothing is re-rolled.
                for (var which = 0; which < Decorations.SlotsPerTile; which++)
                {
                    // Each slot has its own hash seed. At scale 1 a roll of 0.3 against chances
                    // 0.2, 0.3 picks the second option. At scale 0.5 it becomes 0.6 and picks
                    // none. A scale of 0 gives infinity or NaN, so nothing is placed.
                    var roll = (float)Hash.Unit(0xDEC0ul + (ulong)which, x, z) / scale;
                    string? model = null;
                    foreach (var option in options)
                    {
                        if (roll < option.Chance) { model = option.Model; break; }
                        roll -= option.Chance;
                    }
                    if (model == null) continue;

                    var onSeaweed = tile.Feature is Feature.Seaweed;
                    // Seaweed tiles only take grass.
                    if (onSeaweed && model != "deco_grass") continue;

                    var salt = 1 + which * 7;
                    var variation = new Vector2(Variation(x * 3 + salt, z, 0.15f, 0.85f), Variation(x, z * 3 + salt, 0.15f, 0.85f));
                    // Pushes the grass to 0.1 or 0.9 across the tile, away from the seaweed at its
                    // centre.
                    if (onSeaweed) variation.X = variation.X < 0.5f ? 0.1f : TreeHeight;

                    var scaleVar = Variation(z + 17 * salt, x - 5, 0.8f, 1.25f) * (model == "deco_grass" ? 1.3f : 1f);
                    var yaw = Variation(x + 91 * salt, z + 13, 0f, Mathf.Tau);
                    // Water-tile decorations sit at -0.07, 0.01 above WaterLevel.
                    var bed = tile.Terrain == Terrain.Water ? -0.07f : area.HeightAt(lx + variation.X, lz + variation.Y);
                    // Dry-tile decorations are dropped where the bank slopes below -0.06.
                    if (tile.Terrain != Terrain.Water && bed < -0.06f) continue;

                    var basis = new Basis(Vector3.Up, yaw).Scaled(new Vector3(scaleVar, scaleVar, scaleVar));
                    var transform = new Transform3D(basis, new Vector3(lx + variation.X, bed, lz + variation.Y));

                    // Multiplying a Color by a float scales its alpha too, hence the reset below.
                    var tint = Decorations.Tint(tile) * Variation(x - 3, z + 29 * salt, 0.92f, 1.08f);
                    tint.A = 1f; // fully opaque
                    if (!byModel.TryGetValue(model, out var list))
                        byModel[model] = list = new List<(Transform3D, Color)>();
                    list.Add((transform, tint));
                }

            }

        foreach (var (id, items) in byModel)
        {
            var mesh = ModelLibrary.DecoMesh(id);
            if (mesh == null) continue;                 // no model for this one yet

            var mm = NewMultiMesh(mesh, items.Count);
            for (var i = 0; i < items.Count; i++) { mm.SetInstanceTransform(i, items[i].Item1); mm.SetInstanceColor(i, items[i].Item2); }
            // Only ids whose style asks for shadows cast them; ids with no style cast none.
            var shadow = Decorations.Styles.TryGetValue(id, out var style) && style.Shadow;
            root.AddChild(new MultiMeshInstance3D
            {
                Name = "Deco_" + id,
                Multimesh = mm,
                CastShadow = shadow ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }
    }

    /// <summary>
    /// Deterministic per position under a fixed seed, so a rebuilt chunk keeps the same yaw, size
    /// and placement.
    /// </summary>
    private static float Variation(int x, int z, float min, float max)
    {
        var t = Hash.Unit(0xC0FFEE, x, z);
        return min + (float)t * (max - min);
    }

    /// <summary>
    /// A 32×32 tile square plus a one-tile border, held as flat arrays, so the mesh build reads
    /// tiles and colours without a dictionary lookup per vertex.
    /// </summary>
    private sealed class Area
    {
        /// <summary>
        /// Local coordinates run -1..Chunk.Size; Index shifts them by one.
        /// </summary>
        private const int N = Chunk.Size + 2;        // the 32×32 plus a one-tile border
        private const int CornersPerSide = Chunk.Size + 1;

        private readonly Tile[] _tiles = new Tile[N * N];
        private readonly Color[] _colors = new Color[N * N];
        private readonly bool[] _occupied = new bool[N * N];
        /// <summary>The slope height at every tile corner, precomputed once (the mesh and the
        /// hundreds of decorations below all ask for it).</summary>
        private readonly float[] _corners = new float[CornersPerSide * CornersPerSide];

        public Area(WorldMap map, BuildingMap buildings, Chunk chunk)
        {
            Origin = chunk.Pos.Origin;

            for (var lz = -1; lz <= Chunk.Size; lz++)
                for (var lx = -1; lx <= Chunk.Size; lx++)
                {
                    var pos = new GridPos(Origin.X + lx, Origin.Z + lz);
                    // Interior tiles come from the chunk; the border comes from the map, i.e. the
                    // neighbouring chunks.
                    _tiles[Index(lx, lz)] = lx < 0 || lx >= Chunk.Size || lz < 0 || lz >= Chunk.Size
                        ? map.GetTile(pos) : chunk[lx, lz];
                    _occupied[Index(lx, lz)] = buildings.IsOccupied(pos);
                }
            // Colours need a second pass: BaseColor reads neighbouring tiles and occupancy through
            // IsShore and TrodLevel, which must all be filled first.
            for (var lz = -1; lz <= Chunk.Size; lz++)
                for (var lx = -1; lx <= Chunk.Size; lx++)
                    _colors[Index(lx, lz)] = BaseColor(lx, lz);

            // A corner is as deep as the deepest tile around it — collected once (Corner() folds
            // four tiles, and the mesh looks each of its 33×33 corners up several times over).
            for (var cz = 0; cz <= Chunk.Size; cz++)
                for (var cx = 0; cx <= Chunk.Size; cx++)
                {
                    // Only corners 0..Chunk.Size are stored, and each reads tiles down to -1,
                    // which the border covers.
                    var level = 0f;
                    for (var dz = -1; dz <= 0; dz++)
                        for (var dx = -1; dx <= 0; dx++)
                            level = Mathf.Min(level, WorldRenderer.BedOf(this[cx + dx, cz + dz]));
                    _corners[cz * CornersPerSide + cx] = level;
                }
        }

        public GridPos Origin { get; }

        /// <summary>
        /// With a 32-tile chunk N is 34: Index(-1,-1) = 0, Index(0,0) = 35.
        /// </summary>
        private static int Index(int x, int z) => (z + 1) * N + x + 1;

        public Tile this[int x, int z] => _tiles[Index(x, z)];

        public Color ColorOf(int x, int z) => _colors[Index(x, z)];

        public float Corner(int cx, int cz) => _corners[cz * CornersPerSide + cx];

        public float HeightAt(float x, float z)
        {
            // Clamped so the four Corner lookups stay within 0..Chunk.Size.
            var cx = Mathf.Clamp(Mathf.FloorToInt(x), 0, Chunk.Size - 1);
            var cz = Mathf.Clamp(Mathf.FloorToInt(z), 0, Chunk.Size - 1);
            return WorldRenderer.Bilinear(Corner(cx, cz), Corner(cx + 1, cz), Corner(cx + 1, cz + 1), Corner(cx, cz + 1), x - cx, z - cz);
        }

        public bool TouchesWater(int x, int z) => Corner(x, z) < 0f || Corner(x + 1, z) < 0f || Corner(x + 1, z + 1) < 0f || Corner(x, z + 1) < 0f;

        public bool IsShore(int x, int z) => this[x, z].IsSolidGround && AnyNeighbor(x, z, t => !t.IsSolidGround);

        public bool IsNearLand(int x, int z) => this[x, z].Terrain is Terrain.Water && AnyNeighbor(x, z, t => t.IsSolidGround);

        private bool AnyNeighbor(int x, int z, Func<Tile, bool> test)
        {
            for (var dir = 0; dir < 4; dir++)
            {
                var (nx, nz) = Step(x, z, dir);
                // Neighbours beyond the one-tile border are skipped, so edge tiles only test what
                // the Area holds.
                if (nx >= -1 && nz >= -1 && nx <= Chunk.Size && nz <= Chunk.Size && test(this[nx, nz])) return true;
            }
            return false;
        }

        /// <summary>
        /// Directions 0..3 are -z, +x, +z, -x; any other value acts as -x.
        /// </summary>
        public static (int X, int Z) Step(int x, int z, int dir) => dir switch
        {
            0 => (x, z - 1), 1 => (x + 1, z), 2 => (x, z + 1), _ => (x - 1, z),
        };

        /// <summary>
        /// 0 clear, 1 within a ring of a building, 2 on one.
        /// </summary>
        private int TrodLevel(int x, int z)
        {
            if (_occupied[Index(x, z)]) return 2;
            for (var dz = -1; dz <= 1; dz++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var nx = x + dx; var nz = z + dz;
                    // Also counts diagonal neighbours, unlike AnyNeighbor.
                    if (nx >= -1 && nz >= -1 && nx <= Chunk.Size && nz <= Chunk.Size && _occupied[Index(nx, nz)]) return 1;
                }
            return 0;
        }

        /// <summary>A tile's own colour, without the corner blending the land mesh adds on top.</summary>
        private Color BaseColor(int x, int z)
        {
            var tile = this[x, z];
            // Wet tiles colour the land mesh as bed; the water surface is drawn over them.
            if (!tile.IsSolidGround) return WorldRenderer.BedColor;

            var color = TerrainPalette.Ground(tile);
            // Lightens or darkens each tile by up to 2.5%, stable per world position.
            color = color.Lightened(WorldRenderer.Variation(Origin.X + x, Origin.Z + z, -0.025f, 0.025f));
            if (tile.Terrain is Terrain.Grass && IsShore(x, z))
                color = color.Lerp(WorldRenderer.ShoreSand, 0.45f);
            return TrodLevel(x, z) switch
            {
                1 => color.Lerp(WorldRenderer.Trodden, 0.28f),
                2 => color.Lerp(WorldRenderer.Trodden, 0.6f),
                _ => color,
            };
        }
    }
}

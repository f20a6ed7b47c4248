using System.Collections.Generic;
using System.Linq;
using Godot;
using Torteza.Sim.Core;
using Torteza.Sim.WorldGen;

namespace Torteza.View;

/// <summary>Catalog id → glTF asset. Absent file → null (fallback).</summary>
public static class ModelLibrary
{
    private const string ModelDir = "res://assets/models/";

    private static readonly Dictionary<string, PackedScene> Scenes = [];

    public static PackedScene Scene(string id)
    {
        // Misses are cached as null too, so an absent asset is probed only once and every later
        // call returns null quickly.
        if (Scenes.TryGetValue(id, out var cached)) return cached;
        var path = ModelDir + id + ".glb";
        var scene = ResourceLoader.Exists(path) ? GD.Load<PackedScene>(path) : null;
        Scenes[id] = scene;
        return scene;
    }

    /// <summary>Fresh instance with the shared stylized shading baked in. Null = no model asset (fallback).</summary>
    public static Node3D Instantiate(string id)
    {
        // Each call gives a new node tree. Its override materials come from the Stylize cache, so
        // they are shared with every other instance of the same source.
        var node = Scene(id)?.Instantiate<Node3D>();
        if (node == null) return null;
        // One shared shader instance per source material: same-material meshes stay batchable.
        foreach (var mesh in AllMeshes(node))
            if (mesh.Mesh != null)
                for (int s = 0; s < mesh.Mesh.GetSurfaceCount(); s++)
                    mesh.SetSurfaceOverrideMaterial(s, Stylize(mesh.GetActiveMaterial(s)));
        return node;
    }

    // ------------------------------------------------------------ flat-shaded shared look

    private static Shader _stylized;

    /// <summary>
    /// Loaded on first use and then reused by every stylized material.
    /// </summary>
    private static Shader StylizedShader => _stylized
        ??= GD.Load<Shader>("res://shaders/stylized.gdshader");

    /// <summary>One-off stylized material (animated gear teeth, machine glow panels).</summary>
    public static ShaderMaterial Stylized(Color albedo, float roughness = 0.8f, float metallic = 0f,
        Color? emission = null, float emissionEnergy = 0f)
    {
        var mat = new ShaderMaterial { Shader = StylizedShader };
        mat.SetShaderParameter("albedo", albedo);
        mat.SetShaderParameter("roughness", roughness);
        mat.SetShaderParameter("metallic", metallic);
        mat.SetShaderParameter("emission", emission ?? Colors.Black);
        mat.SetShaderParameter("emission_energy", emissionEnergy);
        return mat;
    }

    /// <summary>
    /// Keyed by source material instance. Every mesh that shares a source gets the same
    /// ShaderMaterial object, so a parameter set on it shows up on all of them.
    /// </summary>
    private static readonly Dictionary<Material, Material> Converted = [];

    /// <summary>Re-skins a glTF source material with our stylized shader: same colour, flat-shaded and
    /// outlined. Foliage/glow traits are inferred from the colour and the material name so the shared
    /// models need one entry point; non-standard surfaces pass through untouched.</summary>
    public static Material Stylize(Material source)
    {
        // Null and any non-BaseMaterial3D fall through here unchanged and are never cached.
        if (source is not BaseMaterial3D m) return source;
        if (Converted.TryGetValue(source, out var cached)) return cached;

        var c = m.AlbedoColor;
        var mat = Stylized(c, m.Roughness, m.Metallic,
            m.EmissionEnabled ? m.Emission : null, m.EmissionEnabled ? m.EmissionEnergyMultiplier : 0f);

        // Foliage: green-toned materials, or "leaf"/"pine" named ones.
        var name = source.ResourceName.ToLowerInvariant();
        // Green must beat both red and blue by 15%. For example, (0.3, 0.5, 0.2) counts because
        // 0.5 > 0.345 and 0.5 > 0.23.
        if ((c.G > c.R * 1.15f && c.G > c.B * 1.15f) || name.Contains("leaf") || name.Contains("pine"))
            mat.SetShaderParameter("foliage", 0.6f);
        // Machine lights: stay bright through dusk and into the night.
        if (name.Contains("glow")) mat.SetShaderParameter("night_glow", 1f);

        Converted[source] = mat;
        return mat;
    }

    // ------------------------------------------------------------ scatter meshes

    private static readonly Dictionary<string, Mesh> Meshes = [];

    /// <summary>The catalog model's first mesh (materials stylized), for thousands of MultiMesh instances
    /// — the world scatter's one-draw-call-per-kind path.</summary>
    public static Mesh StaticMesh(string id)
    {
        // Missing models cache a null mesh, the same as Scene.
        if (Meshes.TryGetValue(id, out var cached)) return cached;
        Mesh mesh = null;
        var node = Scene(id)?.Instantiate<Node3D>();
        if (node != null)
        {
            // The mesh resource is taken before the temporary node is freed; the reference held
            // here keeps it alive.
            mesh = AllMeshes(node).FirstOrDefault()?.Mesh;
            node.Free();
        }
        // Materials are written onto the shared ArrayMesh resource itself, so every user of this
        // cached mesh sees them. Non-ArrayMesh meshes keep their original materials.
        if (mesh is ArrayMesh arrays)
            for (int s = 0; s < arrays.GetSurfaceCount(); s++)
                arrays.SurfaceSetMaterial(s, Stylize(arrays.SurfaceGetMaterial(s)));
        Meshes[id] = mesh;
        return mesh;
    }

    public const float TreeWind = 0.022f;

    /// <summary>A scatter tree: the stylized mesh plus wind parameters on its foliage surfaces.</summary>
    public static Mesh TreeMesh(string id)
    {
        // TreeMesh, SwayMesh and DecoMesh all mutate the same cached mesh and the same Stylize
        // materials. For one id the last call's wind wins, and materials shared across ids change
        // for those ids too.
        var mesh = StaticMesh(id);
        if (mesh is ArrayMesh arrays)
            for (int s = 0; s < arrays.GetSurfaceCount(); s++)
                if (arrays.SurfaceGetMaterial(s) is ShaderMaterial mat && mat.GetShaderParameter("foliage").AsSingle() > 0f)
                {
                    mat.SetShaderParameter("wind", TreeWind);
                    mat.SetShaderParameter("leafy", 1f);
                }
        return mesh;
    }

    public static Mesh SwayMesh(string id, float wind)
    {
        var mesh = StaticMesh(id);
        if (mesh is ArrayMesh arrays)
            for (int s = 0; s < arrays.GetSurfaceCount(); s++)
                if (arrays.SurfaceGetMaterial(s) is ShaderMaterial mat)
                    mat.SetShaderParameter("wind", wind);
        return mesh;
    }

    /// <summary>A world scatter prop with its authored look/sway (see <see cref="Decorations"/>).</summary>
    public static Mesh DecoMesh(string id)
    {
        var mesh = StaticMesh(id);
        if (mesh is ArrayMesh arrays
            && Decorations.Styles.TryGetValue(id, out var style))
            for (int s = 0; s < arrays.GetSurfaceCount(); s++)
                if (arrays.SurfaceGetMaterial(s) is ShaderMaterial mat)
                {
                    mat.SetShaderParameter("wind", style.Wind);
                    mat.SetShaderParameter("instance_tint", style.Tint);
                    // The shader flag is inverted: Outline true sends no_outline false.
                    mat.SetShaderParameter("no_outline", !style.Outline);
                }
        return mesh;
    }

    /// <summary>Item-icon PNG. Absent → null.</summary>
    public static Texture2D Icon(string itemId)
    {
        // Null results are cached, so a missing icon is probed only once.
        if (Icons.TryGetValue(itemId, out var cached)) return cached;
        var path = IconDir + itemId + ".png";
        var tex = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        Icons[itemId] = tex;
        return tex;
    }

    private const string IconDir = "res://assets/icons/";
    private static readonly Dictionary<string, Texture2D> Icons = [];

    // ------------------------------------------------------------ semantics

    /// <summary>Spin axis per machine.</summary>
    public static Vector3 SpinAxis(string id) => id switch
    {
        "water_wheel" or "shaft" => Vector3.Back, // wheel and axle spin about the Z axis
        "mixer" or "press" or "drill" or "cogwheel" or "washer" or "applicator" or "harvester"
            => Vector3.Up, // rotors spinning about the vertical
        _ => Vector3.Right,                       // everything else spins about the X axis
    };

    /// <summary>Godot yaw (degrees about +Y) for a sim-facing model (north-authored). +X east is -90°.</summary>
    public static float FacingYaw(Direction facing) => facing switch
    {
        Direction.East => -90,
        Direction.South => 180,
        Direction.West => 90,
        _ => 0,
    };

    /// <summary>
    /// Fixed coordinates make this the same model every time for a given biome.
    /// </summary>
    public static string TreeModel(Biome biome) => TreeModel(biome, 0, 0);

    public static string TreeModel(Biome biome, int x, int z)
    {
        // Deterministic per tile: the same (x, z) always yields the same model across runs. In a
        // Forest, a roll of 0.9 lands in the 0.82–0.92 band and gives "tree_pine".
        var roll = Hash.Unit(32485, x, z);
        return biome switch
        {
            Biome.Mountains or Biome.Taiga => roll < 0.6 ? "tree_pine" : "tree_pine_tall",
            Biome.Swamp => "tree_swamp",
            Biome.Desert => "cactus",
            // Forest: mostly oaks and mature trees, with a few pines and autumn trees.
            Biome.Forest => roll < 0.45 ? "tree_oak" : roll < 0.82 ? "tree_mature" : roll < 0.92 ? "tree_pine" : roll < 0.97 ? "tree_autumn" : "tree_autumn_red",
            _ => roll < 0.62 ? "tree_mature" : roll < 0.95 ? "tree_oak" : "tree_autumn",
        };
    }

    /// <summary>Every MeshInstance3D inside (and including) a node.</summary>
    public static IEnumerable<MeshInstance3D> AllMeshes(Node root)
        => root.FindChildren("*", nameof(MeshInstance3D)).OfType<MeshInstance3D>()
               .Concat(root is MeshInstance3D self ? [self] : System.Array.Empty<MeshInstance3D>());
}

using Torteza.Sim.Core;
using Torteza.Sim.Growth;

namespace Torteza.Sim.WorldGen;

/// <summary>
/// The endless tile map: chunks are generated on first use from the seed, and every feature
/// that play changes is also kept in <see cref="Changes"/>, which is all a save needs of the map.
/// </summary>
public sealed class WorldMap
{
    private readonly TerrainGenerator _generator;
    private readonly Dictionary<ChunkPos, Chunk> _chunks = new();
    /// <summary>
    /// Kept sorted, so Changes always enumerates in one fixed order, whatever order the edits came
    /// in.
    /// </summary>
    private readonly SortedDictionary<GridPos, Feature> _changes = new(GridPosComparer.Instance);

    public WorldMap(ulong seed)
    {
        Seed = seed;
        _generator = new TerrainGenerator(seed);
        Spawn = FindSpawn();
    }

    public ulong Seed { get; }

    /// <summary>Where players start: the open grass nearest the origin with a river close by, for the first water wheel.</summary>
    public GridPos Spawn { get; }

    public IReadOnlyDictionary<GridPos, Feature> Changes => _changes;

    public Chunk GetChunk(ChunkPos pos)
    {
        // Chunks are generated on first touch and kept. The shown code never drops one.
        if (!_chunks.TryGetValue(pos, out var chunk)) _chunks[pos] = chunk = new Chunk(pos, _generator);
        return chunk;
    }

    public Tile GetTile(GridPos p)
    {
        var chunk = GetChunk(ChunkPos.Of(p));
        return chunk[p.X - chunk.Pos.Origin.X, p.Z - chunk.Pos.Origin.Z];
    }

    public void SetFeature(GridPos p, Feature feature)
    {
        var chunk = GetChunk(ChunkPos.Of(p));
        int lx = p.X - chunk.Pos.Origin.X, lz = p.Z - chunk.Pos.Origin.Z;
        chunk.Set(lx, lz, chunk[lx, lz] with { Feature = feature });
        // The change is recorded even when it puts back what the generator made.
        _changes[p] = feature;
    }

    private GridPos FindSpawn()
    {
        GridPos? walkable = null;
        // The search walks square rings outward from the origin, so nearer tiles are tried first.
        // It gives up after ring 256.
        for (int ring = 0; ring <= 256; ring++)
            for (int dz = -ring; dz <= ring; dz++)
                for (int dx = -ring; dx <= ring; dx += dz == -ring || dz == ring ? 1 : 2 * ring)
                {
                    var p = new GridPos(dx, dz);
                    var tile = GetTile(p);
                    if (tile.Terrain != Terrain.Grass || tile.Feature != Feature.None) continue;
                    // The first open grass is kept as a fallback in case no tile in range is near
                    // a river.
                    walkable ??= p;
                    if (NearRiver(p)) return p;
                }
        // With no open grass anywhere in 256 rings, spawn falls back to the origin.
        return walkable ?? GridPos.Zero;
    }

    private bool NearRiver(GridPos p)
    {
        for (int dz = -3; dz <= 3; dz++)
            for (int dx = -3; dx <= 3; dx++)
                if (GetTile(new GridPos(p.X + dx, p.Z + dz)).Terrain == Terrain.River) return true;
        return false;
    }
}

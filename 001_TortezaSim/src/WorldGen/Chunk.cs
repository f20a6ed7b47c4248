/*
 * Splits the grid into 32x32 chunks. ChunkPos maps a grid position to its chunk by floor division
 * and back to that chunk's origin. Chunk fills every tile once from TerrainGenerator.Sample and
 * counts later edits in Version.
 */
using Torteza.Sim.Core;

namespace Torteza.Sim.WorldGen;

/// <summary>
/// World chunk coordinate (32x32 blocks).
/// </summary>
public readonly record struct ChunkPos(int X, int Z)
{
    public static ChunkPos Of(GridPos p) => new(FloorDiv(p.X, Chunk.Size), FloorDiv(p.Z, Chunk.Size));

    public GridPos Origin => new(X * Chunk.Size, Z * Chunk.Size);

    /// <summary>
    /// Rounds toward negative infinity so negative coordinates land in the right chunk: a = -1 with
    /// b = 32 gives (-1 - 32 + 1) / 32 = -1, where plain -1 / 32 would give 0.
    /// </summary>
    private static int FloorDiv(int a, int b) => a >= 0 ? a / b : (a - b + 1) / b;
}

/// <summary>32x32 generated tiles; <see cref="Version"/> moves whenever one of them changes, so views rebuild.</summary>
public sealed class Chunk
{
    public const int Size = 32;

    private readonly Tile[] _tiles = new Tile[Size * Size];

    internal Chunk(ChunkPos pos, TerrainGenerator generator)
    {
        Pos = pos;
        for (int lz = 0; lz < Size; lz++)
            for (int lx = 0; lx < Size; lx++)
                _tiles[lz * Size + lx] = generator.Sample(pos.Origin.X + lx, pos.Origin.Z + lz);
    }

    public ChunkPos Pos { get; }
    public int Version { get; private set; }

    public Tile this[int lx, int lz] => _tiles[lz * Size + lx];

    internal void Set(int lx, int lz, Tile tile)
    {
        _tiles[lz * Size + lx] = tile;
        // Bumped on each Set, even when the new tile equals the old one.
        Version++;
    }
}

using Torteza.Sim.Core;

namespace Torteza.Sim.WorldGen;

/// <summary>
/// World chunk coordinate (32x32 blocks).
/// </summary>
public readonly record struct ChunkPos(int X, int Z)
{
    public static ChunkPos Of(GridPos p) => new(FloorDiv(p.X, 32), FloorDiv(p.Z, 32));

    public GridPos Origin => new(X * 32, Z * 32);

    private static int FloorDiv(int a, int b) => a >= 0 ? a / b : (a - b + 1) / b;
}

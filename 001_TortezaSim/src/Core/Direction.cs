/*
 * Integer tile coordinates on the X/Z plane and the unit offsets of the four compass directions;
 * adding a direction's offset to a position gives the adjacent tile, with North lowering Z, e.g.
 * (2, 3) north is (2, 2).
 */
namespace Torteza.Sim.Core;

/// <summary>Integer grid coordinate.</summary>
public readonly record struct GridPos(int X, int Z)
{
    public static readonly GridPos Zero = new(0, 0);

    public static GridPos operator +(GridPos a, GridPos b) => new(a.X + b.X, a.Z + b.Z);
    public static GridPos operator -(GridPos a, GridPos b) => new(a.X - b.X, a.Z - b.Z);

    public GridPos Neighbor(Direction dir) => this + dir.ToOffset();

    public int ManhattanDistance(GridPos other) =>
        Math.Abs(X - other.X) + Math.Abs(Z - other.Z);

    public override string ToString() => $"({X}, {Z})";
}

public static class DirectionExtensions
{
    public static GridPos ToOffset(this Direction dir) => dir switch
    {
        Direction.North => new GridPos(0, -1),
        Direction.East => new GridPos(1, 0),
        Direction.South => new GridPos(0, 1),
        Direction.West => new GridPos(-1, 0),
        _ => throw new ArgumentOutOfRangeException(nameof(dir), dir, null),
    };

    /// <summary>
    /// Rotations are addition mod 4 on the enum's integer; adding 3 instead of subtracting 1 keeps
    /// the sum non-negative, so % never returns a negative value.
    /// </summary>
    public static Direction Opposite(this Direction dir) => (Direction)(((int)dir + 2) % 4);
    public static Direction RotateClockwise(this Direction dir) => (Direction)(((int)dir + 1) % 4);
    public static Direction RotateCounterClockwise(this Direction dir) => (Direction)(((int)dir + 3) % 4);
}

using Torteza.Sim.Data;
using System.Collections.Generic;

namespace Torteza.Sim.Core;

/// <summary>
/// Footprint math: a machine's size for a facing, the origin tile of a
/// footprint anchored at a tile, and the tiles it covers.
/// </summary>
public static class Footprint
{
    /// <summary>Orientation-adjusted size: east/west swap width and depth.</summary>
    public static (int Width, int Depth) Size(MachineDef machine, Direction facing) =>
        facing is Direction.North or Direction.South
        ? (machine.Footprint[0], machine.Footprint[1])
        : (machine.Footprint[1], machine.Footprint[0]);

    /// <summary>The top-left tile of an anchored footprint.</summary>
    public static GridPos Origin(GridPos anchor, int width, int depth) =>
        new(anchor.X - (width - 1) / 2, anchor.Z - (depth - 1) / 2);

    /// <summary>
    /// Yields nothing when width or depth is zero or negative.
    /// </summary>
    public static IEnumerable<GridPos> Tiles(GridPos origin, int width, int depth)
    {
        // Z is the outer loop and X the inner one, so a 2×2 at (0,0) yields (0,0), (1,0), (0,1),
        // (1,1).
        for (var dz = 0; dz < depth; dz++)
            for (var dx = 0; dx < width; dx++)
                yield return new GridPos(origin.X + dx, origin.Z + dz);
    }
}

using Godot;
using Torteza.Sim.Core;

namespace Torteza.View;

/// <summary>
/// Pure coordinate helpers: the GridPos (X = east/west index, Z = north/south
/// index) <-> world-space positions. Y is the vertical axis (terrain height).
/// </summary>
public static class GridMath
{
    /// <summary>Width/depth of a grid tile in world units (unit tiles, so the grid is the game world).</summary>
    public const float TileSize = 1f;

    /// <summary>Side of the square footprint a single belt item occupies: a third of a tile.</summary>
    public const float BeltItemSize = TileSize / 3f;

    /// <summary>World-space center of a single (1x1) grid cell.</summary>
    public static Vector3 TileCenter(GridPos p) =>
        new((p.X + 0.5f) * TileSize, 0f, (p.Z + 0.5f) * TileSize);

    /// <summary>World-space center of a width x depth footprint whose origin is the min-X/min-Z corner.</summary>
    public static Vector3 FootprintCenter(GridPos origin, int width, int depth) =>
        new((origin.X + width * 0.5f) * TileSize, 0f, (origin.Z + depth * 0.5f) * TileSize);

    /// <summary>World-space (y=0) position -> grid cell, via floor.</summary>
    public static GridPos WorldToTile(Vector3 world) =>
        new(Mathf.FloorToInt(world.X / TileSize), Mathf.FloorToInt(world.Z / TileSize));
}

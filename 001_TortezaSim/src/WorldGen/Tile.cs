namespace Torteza.Sim.WorldGen;

public readonly record struct Tile(Terrain Terrain, Biome Biome, Feature Feature)
{
    /// <summary>
    /// A river is walkable, but it is not solid ground, and it halves speed.
    /// </summary>
    public bool IsWalkable => Terrain != Terrain.Water;

    /// <summary>Movement speed multiplier over this tile. River current slows movement.</summary>
    public double SpeedFactor => Terrain switch
    {
        Terrain.River => 0.5,
        Terrain.Mud => 0.75,
        Terrain.Snow => 0.85,
        _ => 1.0
    };

    public bool IsSolidGround => Terrain is not (Terrain.Water or Terrain.River);
}

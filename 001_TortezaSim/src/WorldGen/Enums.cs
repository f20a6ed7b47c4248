namespace Torteza.Sim.WorldGen;

// ---------------------------------------------------------------------------
// Physical terrain: HOW the ground sits in space.  Water and mud are painted
// here (rivers and ponds are carved into terrain, not separate features).
// ---------------------------------------------------------------------------
public enum Terrain : byte { Water, River, Sand, Grass, Mud, Rock, Snow }

/// <summary>
/// Byte-backed like Terrain and Feature, so there is room for at most 256 values.
/// </summary>
public enum Biome : byte { Lake, Plains, Forest, Swamp, Desert, Mountains, Taiga }

/// <summary>
/// None is zero, so a zero-filled Feature byte means no feature.
/// </summary>
public enum Feature : byte { None, Tree, RockVein, Plant, CoalVein, Seaweed }

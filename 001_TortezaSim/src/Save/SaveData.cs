/*
 * Holds one saved game as a record of init-only properties: save metadata, the world seed, planet,
 * clock and player position, the world, inventory and building state, then progression and player
 * lists. SaveSerializer turns it to and from JSON.
 */
using Torteza.Sim.Core;

namespace Torteza.Sim.Save;

public sealed record SaveData
{
    /// <summary>
    /// Defaults to the serializer's current version, so a record built in code is stamped as
    /// current, and a JSON file without this field also reads as current.
    /// </summary>
    public int Version { get; init; } = SaveSerializer.CurrentVersion;
    public string Name { get; init; } = "";
    public string SeedText { get; init; } = "";
    public string CreatedUtc { get; init; } = "";
    public string SavedUtc { get; init; } = "";

    public ulong Seed { get; init; }
    public Planet Planet { get; init; } = Planet.Earth;
    public long Tick { get; init; }
    public double PlayerX { get; init; }
    public double PlayerZ { get; init; }

    public List<FeatureChange> Changes { get; init; } = new();
    public Dictionary<string, int> Inventory { get; init; } = new();
    public List<CraftJobSave> CraftQueue { get; init; } = new();
    public List<BuildingSave> Buildings { get; init; } = new();

    public int Chapter { get; init; }
    public List<List<string>> Hotbars { get; init; } = new();
    public int HotbarsUnlocked { get; init; } = 1;
    public int ActiveHotbar { get; init; }
    public Dictionary<string, int> Delivered { get; init; } = new();
    public List<PlantSave> Plants { get; init; } = new();
    public List<RegrowthSave> Regrowth { get; init; } = new();
    public List<PlayerSave> Players { get; init; } = new();
    public int NextPlayerId { get; init; }
    public int NextBuildingId { get; init; }
}

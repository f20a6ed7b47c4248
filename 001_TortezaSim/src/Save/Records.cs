using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Torteza.Sim.Save;

// Immutable data shapes for saved player state.

/// <summary>The live (mid-tick) body state of a player: its tick-loop scratch and
/// transient movement state.</summary>
public sealed record PlayerBodySave(
    double PrevX,
    double PrevZ,
    double InputX,
    double InputZ,
    bool WantsSprint,
    long TicksSinceSprint,
    double Stamina,
    double MaxStamina,
    bool Exhausted,
    bool IsSprinting,
    int? HarvestX,
    int? HarvestZ,
    long HarvestProgress,
    long HarvestDuration);

/// <summary>A player's persisted state.</summary>
public sealed record PlayerSave(
    int Id,
    string Key,
    string Name,
    double X,
    double Z)
{
    /// <summary>Whether the player was online.</summary>
    public bool Online { get; init; }
    /// <summary>The player's pack contents: item kind to count.</summary>
    public Dictionary<string, int> Inventory { get; init; } = new();
    /// <summary>Crafts queued but not yet resolved, in order.</summary>
    public List<CraftJobSave> CraftQueue { get; init; } = new();
    /// <summary>The player's hotbar presets, each a list of item kinds.</summary>
    public List<List<string>> Hotbars { get; init; } = new();
    /// <summary>How many hotbar presets the player can switch between.</summary>
    public int HotbarsUnlocked { get; init; } = 1;
    /// <summary>
    /// Which of the hotbar presets is in use. It defaults to zero, the first preset, when a save
    /// leaves it out.
    /// </summary>
    public int ActiveHotbar { get; init; }
    /// <summary>The body's live tick-loop state and transient movement, if any.</summary>
    public PlayerBodySave? Body { get; init; }
}

/// <summary>One item on a belt and where along the tile it sits.</summary>
public sealed record BeltItemSave(string Item, int Pos);

/// <summary>A tile whose feature play has changed from what the generator made.</summary>
public sealed record FeatureChange(int X, int Z, Torteza.Sim.WorldGen.Feature Feature);

/// <summary>A queued craft and how far along it is.</summary>
public sealed record CraftJobSave(string RecipeId, long Progress);

/// <summary>A sapling in the ground: what it is and the tick it went in.</summary>
public sealed record PlantSave(int X, int Z, string ItemId, long PlantedTick);

/// <summary>A tile cut back and the tick it was cut, for its regrowth clock.</summary>
public sealed record RegrowthSave(int X, int Z, long HarvestedTick);

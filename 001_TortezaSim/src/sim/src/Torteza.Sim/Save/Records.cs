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
    public int ActiveHotbar { get; init; }
    /// <summary>The body's live tick-loop state and transient movement, if any.</summary>
    public PlayerBodySave? Body { get; init; }
}

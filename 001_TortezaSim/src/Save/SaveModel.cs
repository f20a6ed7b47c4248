/*
 * Snapshot of one building's saved state: where it sits and faces, plus its inventories, recipe
 * progress, fuel burn and belt contents, set through init-only properties.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Torteza.Sim.Core;

namespace Torteza.Sim.Save;

/// <summary>
/// Only the positional values are required; any member left unset keeps its default, so collections
/// stay null.
/// </summary>
public sealed record BuildingSave(string MachineId, int X, int Z, Direction Facing)
{
    public int Id { get; init; }
    public int OutputCursor { get; init; }
    public Dictionary<string, int> Input { get; init; }
    public Dictionary<string, int> Output { get; init; }
    public string? RecipeId { get; init; }
    public long Progress { get; init; }
    public string? SelectedRecipeId { get; init; }
    public List<BeltItemSave> BeltItems { get; init; }

    public Dictionary<string, int> Fuel { get; init; }
    public long BurnTicks { get; init; }
    public long BurnTotal { get; init; }

    /// <summary>
    /// Nullable, so having no target differs from a target at coordinate 0.
    /// </summary>
    public int? TargetX { get; init; }
    public int? TargetZ { get; init; }
    public int BeltCursor { get; init; }
    public string[] BeltFilters { get; init; }
}

/*
 * Declares immutable event records deriving from SimEvent, each carrying only the ids, names or
 * tiles for one occurrence; as records, two events of the same type with equal fields compare
 * equal.
 */
namespace Torteza.Sim.Core;

public sealed record CraftFinished(string RecipeId) : SimEvent;
public sealed record MachinePlaced(int BuildingId, string MachineId) : SimEvent;
public sealed record MachineRemoved(string MachineId) : SimEvent;
public sealed record ChapterCompleted(int ChapterId) : SimEvent;

public sealed record MachineFinished(int BuildingId, string RecipeId) : SimEvent;
public sealed record Planted(GridPos Tile, string ItemId) : SimEvent;
public sealed record ChapterReady(int ChapterId) : SimEvent;
public sealed record Launched(int ChapterId) : SimEvent;
public sealed record Fertilized(GridPos Tile) : SimEvent;

/// <summary>
/// Carries both machine ids, so one event gives the replaced machine and its replacement.
/// </summary>
public sealed record MachineUpgraded(int BuildingId, string FromId, string ToId) : SimEvent;

public sealed record PlayerJoined(int Id, string Name) : SimEvent;
public sealed record PlayerLeft(int Id, string Name) : SimEvent;

using System.Text.Json.Serialization;

namespace Torteza.Sim.Core;

/// <summary>A recorded player action.</summary>
public abstract record Command;

/// <summary>Harvest, optionally at a target tile.</summary>
public sealed record HarvestCommand(GridPos? Target) : Command;
/// <summary>Craft the named recipe.</summary>
public sealed record CraftCommand(string RecipeId) : Command;
/// <summary>Place a machine at an anchor tile with a facing.</summary>
public sealed record PlaceCommand(string MachineId, GridPos Anchor, Direction Facing) : Command;
/// <summary>Remove the machine on a tile.</summary>
public sealed record RemoveCommand(GridPos Tile) : Command;

/// <summary>Insert a count of an item into the machine on a tile.</summary>
public sealed record InsertCommand(GridPos Tile, string Item, int Count = int.MaxValue) : Command;

/// <summary>Pick the recipe of the machine on a tile.</summary>
public sealed record SetRecipeCommand(GridPos Tile, string RecipeId) : Command;

/// <summary>Set the item filter of one slot of the belt on a tile.</summary>
public sealed record SetBeltFilterCommand(GridPos Tile, int Slot, string Filter) : Command;

/// <summary>
/// Requires a delivery machine within reach, and only succeeds once Progression reports the chapter
/// ready to launch.
/// </summary>
public sealed record LaunchCommand(GridPos Tile) : Command;
public sealed record PlantCommand(GridPos Tile, string ItemId) : Command;
public sealed record FertilizeCommand(GridPos Tile, string ItemId) : Command;
/// <summary>
/// Inputs false empties the output slots; true empties both the input and the fuel slots.
/// </summary>
public sealed record TakeCommand(GridPos Tile, bool Inputs = false) : Command;
/// <summary>
/// A non-finite X or Z drops the whole command, sprint flag included.
/// </summary>
public sealed record MoveCommand(double X, double Z, bool Sprint) : Command;
public sealed record HotbarAssignCommand(int Slot, string Id) : Command;
/// <summary>
/// Delta is clamped to [-10, 10] before cycling.
/// </summary>
public sealed record HotbarCycleCommand(int Delta) : Command;
public sealed record JoinCommand(string Key, string Name) : Command;
/// <summary>
/// Join and leave only take effect when submitted under PlayerState.SystemId; from a player they
/// are rejected as UnknownId.
/// </summary>
public sealed record LeaveCommand(int PlayerId) : Command;

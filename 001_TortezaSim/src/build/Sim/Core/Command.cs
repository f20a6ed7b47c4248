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

namespace Torteza.Sim.Core;

public sealed record LaunchCommand(GridPos Tile) : Command;
public sealed record PlantCommand(GridPos Tile, string ItemId) : Command;
public sealed record FertilizeCommand(GridPos Tile, string ItemId) : Command;
public sealed record TakeCommand(GridPos Tile, bool Inputs = false) : Command;
public sealed record MoveCommand(double X, double Z, bool Sprint) : Command;
public sealed record HotbarAssignCommand(int Slot, string Id) : Command;
public sealed record HotbarCycleCommand(int Delta) : Command;
public sealed record JoinCommand(string Key, string Name) : Command;
public sealed record LeaveCommand(int PlayerId) : Command;

/*
 * The states Machines.Status reports, from Working to the various stops.
 */
namespace Torteza.Sim.Machines;

public enum MachineStatus {
    NoRecipe, Working, Idle, OutputFull, NoPower,
    Overloaded, NoFuel, NothingToPlant, NothingToHarvest, NoVein,
}

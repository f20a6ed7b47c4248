/*
 * Declares shared enumerations: result codes for player actions, the two planets, and the four
 * compass directions, with no logic or state.
 */
using System.Runtime.CompilerServices;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Growth;
using Torteza.Sim.Logistics;
using Torteza.Sim.Machines;
using Torteza.Sim.WorldGen;

namespace Torteza.Sim.Core;

public enum ActionError
{
    /// <summary>
    /// None is listed first, so it has value zero and is what a default ActionError holds.
    /// </summary>
    None, OutOfReach, NotUnlocked, MissingItems, NothingToHarvest,
    Occupied, Blocked, NeedsRiver, NeedsLand, NoBuilding, UnknownId,
    NotAccepted, NeedsWorkbench, MachineFull, NothingToTake, NotGrown,
    NotPlantable, BadSoil, NothingToFertilize, AlreadyGrown, Unique,
    NotReady, NeedsWater, NeedsShore
}

// ---------------------------------------------------------------------------
// Planets and directions, shared by everything below.
// ---------------------------------------------------------------------------
public enum Planet { Earth, Moon }
/// <summary>
/// Values run clockwise from North, numbered zero to three.
/// </summary>
public enum Direction { North, East, South, West }

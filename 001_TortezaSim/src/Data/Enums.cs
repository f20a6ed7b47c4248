using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torteza.Sim.Data;

/// <summary>
/// None is zero, so a default KineticRole means no kinetic role.
/// </summary>
public enum KineticRole { None, Source, Shaft, Cog, Consumer }

public enum BeltKind { Straight, Splitter, Merger }

public enum FarmKind { Plant, Harvest, Mine }

public enum GoalKind { Place, Deliver }

public enum Placement { Land, River, Shore }

/// <summary>Marker item id: the player's hand, as a source.</summary>
public static class MachineIds
{
    public const string Hand = "hand";
}

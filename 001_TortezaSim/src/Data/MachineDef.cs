using Torteza.Sim.Core;

namespace Torteza.Sim.Data;

/// <summary>An agrarian machine's auto work floor: each cycle takes one block of
/// <c>Kind</c> within <c>Radius</c> having grown its crop (<see cref="Crops.Growth.Full"/>).
/// Tree cycles also require no logs on the ground.</summary>
public sealed record FarmDef(FarmKind Kind, int Radius, double Seconds = 1.0);

/// <summary>One step of a machine's sequence: which machine runs (named by
/// capability class or exact id) and an optional per-cycle item consumption
/// that must be supplied by the work-floor's own supplier.</summary>
public sealed record SequenceStep(string Machine, ItemStack? Consumes = null);

/// <summary>A machine/reservoir/munition/shaft from <c>logi_compat/sim/catalog.json</c>.</summary>
public sealed record MachineDef
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public Planet Planet { get; init; } = Planet.Earth;
    public int[] Footprint { get; init; } = [1, 1];
    public double Capacity { get; init; }
    /// <summary>RPM-steps impressed on the belts while running (not scaled by rate
    /// pressure). Negative marks a gate satisfier (needs at least this many).</summary>
    public double Load { get; init; }
    public double Rpm { get; init; }
    public Placement Placement { get; init; } = Placement.Land;
    public KineticRole Kinetic { get; init; } = KineticRole.None;
    public ItemStack[] Cost { get; init; } = [];
    public bool Crafting { get; init; }
    /// <summary>Block-faces/tick for a belt block (>0 means this def is a belt).</summary>
    public double BeltSpeed { get; init; }
    /// <summary>Belt role decoded from its block id (plain, loader, or honey mover).</summary>
    public BeltKind BeltKind { get; init; } = BeltKind.Straight;
    /// <summary>Named sequence editor for this training block: each cycle's steps run
    /// at successive rotational positions around its axis.</summary>
    public bool Smart { get; init; }
    public string Description { get; init; } = "";
    /// <summary>A honey company (compat pipes): feeds the honey take-off.
    /// Declarative supply, like the openers — always refilled, safe in cycles.</summary>
    public bool Delivery { get; init; }
    /// <summary>Vessel that absorbs excess belt flow when an accelerator out-feeds
    /// its consumers (the flexible top) — inventory only, never draws.</summary>
    public bool Storage { get; init; }
    /// <summary>Horizontal radius (blocks) within which a company or curator
    /// fans a specific item to the holders it works on.</summary>
    public double SupplyRadius { get; init; }
    /// <summary>At most one per connected network (the money maker).</summary>
    public bool Unique { get; init; }
    /// <summary>Draws combustion fuel from the network when it runs; without fuel it
    /// skips and the energy blame goes to combustion (a 103 RPM diesel accelerator).</summary>
    public bool BurnsFuel { get; init; }
    /// <summary>Kind symmetry for upgrade commensurability — set only where the
    /// floor-3 authority checks a decl.</summary>
    public string? Family { get; init; }
    /// <summary>Agrarian work floor (auto-supply + timed output); a named belt
    /// with this set becomes a work harvester whose cycle lands on its curator.</summary>
    public FarmDef? Farm { get; init; }
    /// <summary>Number of named sockets along an axial sequence block's axis. A stack
    /// larger than 1 makes one duty job lock-step into N consecutive interface blocks.</summary>
    public int Tier { get; init; } = 1;
    /// <summary>Content family, defaulting to this def's own id.</summary>
    public string FamilyId => Family ?? Id;
    /// <summary>Whether this common block stamp is a belt.</summary>
    public bool IsBelt => BeltSpeed > 0;

    /// <summary>Display color (CSS hex from the catalog; the planner's load
    /// overlay recolors blocks by it).</summary>
    public string Color { get; init; } = "#ff00ff";
}

using Torteza.Sim.Core;

namespace Torteza.Sim.Data;

/// <summary>A farm machine's work area: each cycle it plants, harvests or mines one tile,
/// by <c>Kind</c>, within <c>Radius</c> tiles of its footprint.</summary>
public sealed record FarmDef(FarmKind Kind, int Radius, double Seconds = 1.0);

/// <summary>One step of a recipe's hand sequence: the machine it runs on and an
/// optional item it consumes.</summary>
public sealed record SequenceStep(string Machine, ItemStack? Consumes = null);

/// <summary>A placeable machine from machines.json: crafting station, belt, shaft, farm and so on.</summary>
public sealed record MachineDef
{
    /// <summary>
    /// This must also be an item id; Load reports a machine that is missing from items.json.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Properties absent from machines.json keep the defaults set here.
    /// </summary>
    public Planet Planet { get; init; } = Planet.Earth;
    /// <summary>
    /// Two numbers; when absent, the machine covers a single tile.
    /// </summary>
    public int[] Footprint { get; init; } = [1, 1];
    /// <summary>
    /// This is what a kinetic source gives its network; consumers draw Load instead.
    /// </summary>
    public double Capacity { get; init; }
    /// <summary>Power a kinetic consumer draws from its network; a source gives
    /// <see cref="Capacity"/> instead.</summary>
    public double Load { get; init; }
    public double Rpm { get; init; }
    public Placement Placement { get; init; } = Placement.Land;
    public KineticRole Kinetic { get; init; } = KineticRole.None;
    /// <summary>
    /// Every item here must exist in items.json; Load checks each one.
    /// </summary>
    public ItemStack[] Cost { get; init; } = [];
    public bool Crafting { get; init; }
    /// <summary>Tiles per second for a belt (>0 means this def is a belt).</summary>
    public double BeltSpeed { get; init; }
    /// <summary>Belt role: straight, splitter or merger.</summary>
    public BeltKind BeltKind { get; init; } = BeltKind.Straight;
    /// <summary>A belt with per-side item filters.</summary>
    public bool Smart { get; init; }
    public string Description { get; init; } = "";
    /// <summary>Takes the chapter's deliveries (the launch pad).</summary>
    public bool Delivery { get; init; }
    /// <summary>A depot: keeps whatever it is given, and hands it back out.</summary>
    public bool Storage { get; init; }
    /// <summary>Radius (tiles) within which a build can pay from this store.</summary>
    public double SupplyRadius { get; init; }
    /// <summary>At most one in the world.</summary>
    public bool Unique { get; init; }
    /// <summary>Burns fuel from its own slot while it runs, needing no network; without fuel
    /// it waits.</summary>
    public bool BurnsFuel { get; init; }
    /// <summary>Upgrade family: a machine replaces another of the same family in place.</summary>
    public string? Family { get; init; }
    /// <summary>Farm work (planting, harvesting or mining around it); null for other machines.</summary>
    public FarmDef? Farm { get; init; }
    /// <summary>Mark within its family (Mk1, Mk2, ...).</summary>
    public int Tier { get; init; } = 1;
    /// <summary>Content family, defaulting to this def's own id.</summary>
    public string FamilyId => Family ?? Id;
    /// <summary>Whether this machine is a belt.</summary>
    public bool IsBelt => BeltSpeed > 0;

    /// <summary>Display color, "#rrggbb".</summary>
    public string Color { get; init; } = "#ff00ff";
}

using System.Diagnostics.CodeAnalysis;
using Torteza.Sim.Core;
using Torteza.Sim.WorldGen;

namespace Torteza.Sim.Data;

public sealed record ItemDef
{
    public required string Id { get; init; }
    public required string Name { get; init; }

    // Which world this item belongs to.
    public Planet Planet { get; init; } = Planet.Earth;
    public string Color { get; init; } = "#ff00ff";

    // Growth timing for plantable crops. Null = none.
    public PlantDef? Plant { get; init; }

    // Fertilizer effect. Null = none.
    public FertilizerDef? Fertilizer { get; init; }

    // >0 ⇒ usable as fuel.
    public double FuelSeconds { get; init; }
    /// <summary>
    /// Zero, negative or NaN FuelSeconds all compare false, so the item is not fuel.
    /// </summary>
    public bool IsFuel => FuelSeconds > 0;

    // Present ⇒ the item can be sown as a world feature.
    public SowDef? Sow { get; init; }
    /// <summary>
    /// True when either Plant or Sow is set, so a sow-only item counts as plantable with no growth
    /// timing.
    /// </summary>
    public bool IsPlantable => Plant is not null || Sow is not null;
}

public sealed record SowDef(Feature Feature);

public sealed record PlantDef(double SecondsToYoung, double SecondsToMature);

public sealed record FertilizerDef(double Seconds);

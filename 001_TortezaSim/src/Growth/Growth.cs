using System;
using System.Collections.Generic;
using Torteza.Sim.Core;
using Torteza.Sim.Data;

namespace Torteza.Sim.Growth;

/// <summary>
/// Perfil de crescimento: ticks até jovem e até maduro. O estágio é derivado
/// do tempo decorrido desde o plantio, sem acúmulo — avanço em lote de 1000
/// ticks é o mesmo de 1000 single steps.
/// </summary>
public readonly record struct GrowthProfile(long TicksToYoung, long TicksToMature)
{
    /// <summary>Valida os invariantes.</summary>
    public GrowthProfile Validate()
    {
        // Young must come at least one tick in and mature strictly after young. Each stage then
        // spans at least one tick, and ProgressAt never divides by zero.
        if (TicksToYoung <= 0 || TicksToMature <= TicksToYoung)
            throw new ArgumentException(
                $"Perfil de crescimento inválido: young={TicksToYoung}, mature={TicksToMature}");
        return this;
    }
}

/// <summary>
/// Auto-growth — derivado do elapsed ticks:
/// <list type="bullet">
///   <item>&lt; toYoung: <see cref="GrowthStage.Sapling"/></item>
///   <item>&lt; toMature: <see cref="GrowthStage.Young"/></item>
///   <item>&gt;= toMature: <see cref="GrowthStage.Mature"/></item>
/// </list>
/// </summary>
public static class Growth
{
    /// <summary>estágio do plantio cravado em <c>plantedTick</c> no instante <c>nowTick</c>.</summary>
    public static GrowthStage StageAt(long plantedTick, long nowTick, GrowthProfile profile)
    {
        long elapsed = nowTick - plantedTick;
        // Stages are checked from the last one back. A now earlier than the planting gives a
        // negative elapsed and reads as Sapling.
        if (elapsed >= profile.TicksToMature) return GrowthStage.Mature;
        if (elapsed >= profile.TicksToYoung) return GrowthStage.Young;
        return GrowthStage.Sapling;
    }

    /// <summary>progresso normalizado em [0, 1] — painel.</summary>
    public static double ProgressAt(long plantedTick, long nowTick, GrowthProfile profile)
    {
        long elapsed = nowTick - plantedTick;
        // Progress is measured against maturity, not young: 50 of 200 ticks gives 0.25. A negative
        // elapsed clamps to 0, and anything past maturity clamps to 1.
        double frac = (double)elapsed / profile.TicksToMature;
        return Math.Clamp(frac, 0.0, 1.0);
    }
}

/// <summary>
/// Plantio em andamento: item plantado e tick do plantio. Estado imutável;
/// <see cref="Growth.StageAt"/> projeta o estágio a partir do relógio corrente.
/// </summary>
public readonly record struct PlantState(string ItemId, long PlantedTick)
{
}

public sealed class Plants
{
    /// <summary>
    /// The comparer keeps All ordered by Z and then X, so every pass over the plants visits them in
    /// the same order.
    /// </summary>
    private readonly SortedDictionary<GridPos, PlantState> _plants = new(GridPosComparer.Instance);

    public IReadOnlyDictionary<GridPos, PlantState> All => _plants;
    public int Count => _plants.Count;

    /// <summary>Incrementa a cada mutação.</summary>
    public int Version { get; private set; }

    public PlantState? At(GridPos tile)
        => _plants.TryGetValue(tile, out var plant) ? plant : null;

    /// <summary>Perfil de crescimento derivado do PlantDef.</summary>
    public static GrowthProfile ProfileOf(PlantDef def) => new GrowthProfile(
        TicksToYoung: Math.Max(1, SimClock.SecondsToTicks(def.SecondsToYoung)),
        TicksToMature: Math.Max(2, SimClock.SecondsToTicks(def.SecondsToMature)));

    internal void Add(GridPos tile, PlantState plant)
    {
        // Any plant already on the tile is overwritten, and Version is bumped even then.
        _plants[tile] = plant;
        Version++;
    }

    internal void Remove(GridPos tile)
    {
        if (_plants.Remove(tile)) Version++;
    }

    /// <summary>Atualiza o <c>PlantedTick</c> do plantio em <paramref name="tile"/>.</summary>
    internal void SetPlantedTick(GridPos tile, long tick)
    {
        // An empty tile is ignored and Version stays unchanged.
        if (!_plants.TryGetValue(tile, out var p)) return;
        _plants[tile] = p with { PlantedTick = tick };
        Version++;
    }
}

/// <summary>
/// Comparador estável para <see cref="GridPos"/>: ordena por Z e depois por X.
/// </summary>
public sealed class GridPosComparer : IComparer<GridPos>
{
    public static readonly GridPosComparer Instance = new();

    public int Compare(GridPos a, GridPos b)
        => a.Z != b.Z ? a.Z.CompareTo(b.Z)
                       : a.X.CompareTo(b.X);
}

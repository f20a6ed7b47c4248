using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Kinetics;

namespace Torteza.Sim.Machines;

/// <summary>
/// Runs farm machines: a planter holds plantable seeds and fertilizer, and each cycle it
/// either plants a seed it holds on an empty tile or fertilizes a tile that is growing;
/// a harvester collects whatever is ready around it. Both work through the tiles around
/// their square starting at the NW corner, and when there is nothing to do they reset.
/// </summary>
public sealed class FarmSystem
{
    readonly World world;
    internal FarmSystem(World world) => this.world = world;

    /// <summary>The tiles a machine farms, ring by ring out from its square. The first
    /// ring borders the square.</summary>
    public static IEnumerable<GridPos> Area(Building b, int radius) =>
        Area(b.Origin, b.Width, b.Depth, radius);

    /// <summary>The rings around a footprint, each walked row by row starting at its
    /// NW corner.</summary>
    public static IEnumerable<GridPos> Area(GridPos origin, int width, int depth, int radius)
    {
        int minX = origin.X, minZ = origin.Z;
        int maxX = minX + width - 1, maxZ = minZ + depth - 1;
        for (int d = 1; d <= radius; d++)
        {
            for (int z = minZ - d; z <= maxZ + d; z++)
                for (int x = minX - d; x <= maxX + d; x++)
                {
                    // This is the Chebyshev distance from the footprint, so only cells exactly d
                    // away are yielded. For example, a 1x1 machine at (5,5) with radius 1 gives
                    // the 8 cells from (4,4) to (6,6).
                    int dist = Math.Max(Math.Max(minX - x, x - maxX), Math.Max(minZ - z, z - maxZ));
                    if (dist == d) yield return new GridPos(x, z);
                }
        }
    }

    internal bool PlanterAccepts(string item)
    {
        // An unknown item leaves def null and is refused.
        world.Data.Items.TryGetValue(item, out var def);
        return def != null && (def.IsPlantable || def.Fertilizer != null);
    }

    /// <summary>
    /// Time scales with ReferenceRpm / rpm, with rpm floored to avoid dividing by zero, and never
    /// drops below 1 tick. Double the reference rpm halves the ticks.
    /// </summary>
    internal static long ActionTicks(double seconds, double rpm) =>
        Math.Max(1, (long)Math.Ceiling(SimClock.SecondsToTicks(seconds) * KineticSystem.ReferenceRpm / Math.Max(rpm, 0.0001)));

    internal void Step(Building b, FarmDef farm, MachineState s, double rpm)
    {
        if (farm.Kind == FarmKind.Plant) StepPlanter(b, farm, s, rpm);
        else StepHarvester(b, farm, s, rpm);
    }

    /// <summary>One planter action: seed the first fitting seed on the first empty
    /// tile, else fertilize the first growing tile, else nothing.</summary>
    internal (GridPos Pos, string Item, bool Fertilize)? NextPlanterAction(Building b, FarmDef farm, MachineState s)
    {
        if (s.InputItems.Count == 0) return null;
        // Seeds are tried per tile in ordinal key order, so the first tile that fits any held seed
        // wins.
        var plantable = s.InputItems.Keys.Where(i => world.Data.Items[i].IsPlantable).ToList();
        if (plantable.Count > 0)
            foreach (var p in Area(b, farm.Radius))
                foreach (var item in plantable)
                    if (world.CanPlantTile(p, world.Data.Items[item]) == ActionError.None)
                        return (p, item, false);
        // Only the first fertilizer in key order is ever used.
        var fertilizer = s.InputItems.Keys.FirstOrDefault(i => world.Data.Items[i].Fertilizer != null);
        if (fertilizer != null)
            foreach (var p in Area(b, farm.Radius))
                if (world.Growing(p)) return (p, fertilizer, true);
        return null;
    }

    void StepPlanter(Building b, FarmDef farm, MachineState s, double rpm)
    {
        var action = NextPlanterAction(b, farm, s);
        if (action == null)
        {
            // Skips the Version bump when already reset, so panels do not re-read every tick.
            if (s.Progress == 0) return;
            // Nothing to do, so reset.
            s.Progress = 0;
            s.Version++;
            return;
        }
        s.Progress++;
        // Uses the current rpm each tick, so a speed change mid-action moves the finish.
        if (s.Progress < ActionTicks(farm.Seconds, rpm)) return;
        s.Progress = 0;
        // The item is consumed only when the action completes.
        MachineSystem.Take(s.InputItems, action.Value.Item, 1);
        if (action.Value.Fertilize) world.FertilizeAt(action.Value.Pos, action.Value.Item);
        else world.PlantAt(action.Value.Pos, action.Value.Item);
        s.Version++;
    }

    // ---------------------------------------------------------------------
    // Harvester: one cycle per collectable tile.
    // ---------------------------------------------------------------------

    static bool Fits(MachineState s, RecipeDef recipe) =>
        recipe.Outputs.All(o => s.OutputItems.GetValueOrDefault(o.Item) + o.Count <= MachineState.MaxStack);

    /// <summary>The tile the next cycle belongs to, plus whether the only thing standing
    /// in its way is a full output. A farm that found nothing is idle, a farm that found
    /// something it cannot hold is blocked.</summary>
    internal GridPos? NextHarvestTarget(Building b, FarmDef farm, MachineState s, out bool blockedByOutput)
    {
        blockedByOutput = false;
        foreach (var p in Area(b, farm.Radius))
        {
            var recipe = world.MachineCollectable(p, farm.Kind);
            if (recipe == null) continue;
            if (Fits(s, recipe)) return p;
            // Keeps scanning after a blocked tile. The flag can be true even when a later tile is
            // returned.
            blockedByOutput = true;
        }
        return null;
    }

    void StepHarvester(Building b, FarmDef farm, MachineState s, double rpm)
    {
        var current = s.Target is { } m ? world.MachineCollectable(m, farm.Kind) : null;
        // Checks the stored target again every tick, because it can be harvested elsewhere or the
        // outputs can fill.
        if (current == null || !Fits(s, current))
        {
            var next = NextHarvestTarget(b, farm, s, out _);
            // Version is bumped only when the target or progress actually changes.
            if (next != s.Target || s.Progress != 0)
            {
                s.Target = next;
                s.Progress = 0;
                s.Version++;
            }
            if (next == null) return;
            current = world.MachineCollectable(next.Value, farm.Kind)!;
        }
        s.Progress++;
        if (s.Progress < MachineSystem.DurationAt(current, rpm)) return;

        var pos = s.Target!.Value;
        foreach (var o in current.Outputs)
            s.OutputItems[o.Item] = s.OutputItems.GetValueOrDefault(o.Item) + o.Count;
        // Outputs were checked against MaxStack on this tick before being added.
        world.HarvestTile(pos, current);
        s.Target = null;
        s.Progress = 0;
        s.Version++;
    }
}

/*
 * Folds the simulation state into one 64-bit value with FNV-1a: each byte of a number, or each
 * char of a string, is XORed into the running hash and then multiplied by the FNV prime. Of walks
 * the tick, every player, every building with its machine and belt state, plants, regrowth and
 * progression in a fixed order, so peers must enumerate these collections in the same order to
 * agree.
 */
using Torteza.Sim.Machines;

namespace Torteza.Sim.Core;

/// <summary>
/// A pure function of simulation state, for desync detection: two peers'
/// worlds hashing equal this tick is what lockstep guarantees, and a mismatch
/// means a determinism bug.
/// </summary>
public static class StateHash
{
    /// <summary>
    /// The standard 64-bit FNV offset basis and prime.
    /// </summary>
    private const ulong Offset = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;

    public static ulong Of(World w)
    {
        ulong h = Offset;
        Add(ref h, w.Tick);

        // The roster is data too: it drives every per-player pass below.
        foreach (PlayerState p in w.Players)
        {
            Add(ref h, p.Id);
            Add(ref h, p.Online ? 1 : 0);
            Add(ref h, p.Body.X);
            Add(ref h, p.Body.Z);
            Add(ref h, p.Body.Stamina);
            Add(ref h, p.Body.HarvestProgress);
            Items(ref h, p.Inventory.Items);
            Add(ref h, p.Crafting.Jobs.Count);
            if (p.Crafting.Jobs.Count > 0) Add(ref h, p.Crafting.Jobs[0].Progress);
            Add(ref h, p.Hotbars.Active);
            foreach (string? slot in p.Hotbars.ActiveBar) Add(ref h, slot ?? "");
        }

        foreach (Building b in w.Buildings.All)
        {
            Add(ref h, b.Id);
            Add(ref h, b.MachineId);
            Add(ref h, b.Origin.X);
            Add(ref h, b.Origin.Z);
            Add(ref h, (int)b.Facing);

            MachineState? m = w.Machines.StateOf(b.Id);
            if (m != null)
            {
                Items(ref h, m.Input);
                Items(ref h, m.Output);
                Items(ref h, m.Fuel);
                Add(ref h, m.RecipeId ?? "");
                Add(ref h, m.SelectedRecipeId ?? "");
                Add(ref h, m.Progress);
                Add(ref h, m.BurnTicks);
                Add(ref h, m.OutputCursor);
                // A target is folded into one number, X * 31 + Z, so (2, 5) gives 67;
                // long.MinValue stands for no target and lies outside the range of any such fold
                // of two ints.
                Add(ref h, m.Target is { X: int tx, Z: int tz } ? tx * 31L + tz : long.MinValue);
            }

            Logistics.BeltState? s = w.Belts.StateOf(b.Id);
            if (s != null)
            {
                Add(ref h, s.Cursor);
                foreach (string f in s.Filters) Add(ref h, f);
                foreach (var item in s.Items) { Add(ref h, item.Item); Add(ref h, item.Pos); }
            }
        }

        foreach ((GridPos pos, Growth.PlantState plant) in w.Plants.All)
        {
            Add(ref h, pos.X);
            Add(ref h, pos.Z);
            Add(ref h, plant.PlantedTick);
        }

        // Map changes are counted, not hashed one by one.
        Add(ref h, w.Map.Changes.Count);
        foreach ((GridPos pos, long regen) in w.Regrowth)
        {
            if (w.RegrowSecondsLeft(pos) <= 0) continue; // already due to regrow
            Add(ref h, pos.X);
            Add(ref h, pos.Z);
            Add(ref h, regen);
        }

        Add(ref h, w.Progression.CurrentChapterId);
        Items(ref h, w.Progression.Delivered);

        return h;
    }

    private static void Items(ref ulong h, IReadOnlyDictionary<string, int> items)
    {
        // Prefixing the entry count keeps neighbouring dictionaries, such as a machine's Input,
        // Output and Fuel, from blurring into one another.
        Add(ref h, items.Count);
        foreach (var kv in items) { Add(ref h, kv.Key); Add(ref h, kv.Value); }
    }

    private static void Add(ref ulong h, long v)
    {
        // All 8 bytes go in, lowest first, so int arguments are widened to long and hash the same
        // as the equal long.
        for (int i = 0; i < 8; i++)
        {
            h ^= (byte)(v >> (i * 8));
            h *= Prime;
        }
    }

    /// <summary>
    /// Hashes the exact bit pattern, so 0.0 and -0.0 differ and peers must compute bit-identical
    /// doubles to match.
    /// </summary>
    private static void Add(ref ulong h, double v) => Add(ref h, BitConverter.DoubleToInt64Bits(v));

    /// <summary>Terminated, so {"ab","c"} and {"a","bc"} differ.</summary>
    private static void Add(ref ulong h, string s)
    {
        // Each char is XORed in as a whole 16-bit value rather than split into bytes.
        foreach (char ch in s) { h ^= ch; h *= Prime; }
        h ^= 0xFF;
        h *= Prime;
    }
}

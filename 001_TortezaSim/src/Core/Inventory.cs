/*
 * Keeps one player's item counts keyed by item id in ordinal order, bumping Version on every
 * change so views can spot updates. Removal is all-or-nothing: TryRemove first checks the whole
 * request with Has and only then subtracts each stack.
 */
using Torteza.Sim.Data;

namespace Torteza.Sim.Core;

/// <summary>
/// A single player's storage, held by <see cref="PlayerState"/>.
/// </summary>
public sealed class Inventory
{
    private readonly SortedDictionary<string, int> _items =
        new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, int> Items => _items;
    public int Version { get; private set; }

    public int Count(string item) => _items.GetValueOrDefault(item);

    public void Add(string item, int count)
    {
        if (count <= 0) return;
        _items[item] = Count(item) + count;
        Version++;
    }

    public void Add(IEnumerable<ItemStack> stacks)
    {
        foreach (ItemStack stack in stacks) Add(stack.Item, stack.Count);
    }

    /// <summary>
    /// Stacks are grouped by item before comparing, so two stacks of 3 of the same item need 6 in
    /// stock, not 3.
    /// </summary>
    public bool Has(IEnumerable<ItemStack> stacks) =>
        stacks.GroupBy(s => s.Item).All(g => Count(g.Key) >= g.Sum(s => s.Count));

    public bool TryRemove(IReadOnlyCollection<ItemStack> stacks)
    {
        if (!Has(stacks)) return false;
        foreach (ItemStack stack in stacks) Remove(stack.Item, stack.Count);
        return true;
    }

    public bool TryRemove(string item, int count = 1) =>
        TryRemove([new ItemStack(item, count)]);

    private void Remove(string item, int count)
    {
        int left = Count(item) - count;
        // An entry that reaches zero is deleted, so Items never lists an item with a count of 0 or
        // less.
        if (left > 0) _items[item] = left;
        else _items.Remove(item);
        Version++;
    }

    internal void Clear()
    {
        _items.Clear();
        Version++;
    }
}

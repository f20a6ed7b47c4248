/*
 * Keeps placed machines in two indexes: a map from id to building, enumerated in ascending id
 * order, and a map from each covered tile to its building id. Add and Remove update both indexes
 * together and raise Version on each change, so callers can detect edits by comparing Version
 * values.
 */
using System.Collections.Generic;
using System.Linq;

namespace Torteza.Sim.Core;

/// <summary>All placed machines, indexed by id and by occupied tile.</summary>
public sealed class BuildingMap
{
    private readonly SortedDictionary<int, Building> _byId = new();
    private readonly Dictionary<GridPos, int> _occupancy = new();
    private int _nextId = 1;

    public IEnumerable<Building> All => _byId.Values;
    public int Count => _byId.Count;
    public int Version { get; private set; }

    public Building? At(GridPos tile) =>
        _occupancy.TryGetValue(tile, out var id) ? _byId[id] : null;

    /// <summary>Direct id lookup.</summary>
    public Building? ById(int id) => _byId.GetValueOrDefault(id);

    public bool IsOccupied(GridPos tile) => _occupancy.ContainsKey(tile);

    /// <summary>How many placed machines use this machine id.</summary>
    public int CountOf(string machineId) => _byId.Values.Count(b => b.MachineId == machineId);

    /// <summary>The next free building id; setting it never lowers it.</summary>
    public int NextId
    {
        get => _nextId;
        internal set => _nextId = System.Math.Max(_nextId, value);
    }

    internal Building Add(string machineId, GridPos origin, Direction facing, int width, int depth, int id = 0)
    {
        // An id of zero or less, or one already in use, falls back to the next free id; with
        // _nextId 5, asking for an existing id 3 gives 5.
        if (id <= 0 || _byId.ContainsKey(id)) id = _nextId;
        // Keeps the next free id above every id placed, so adding id 9 makes it 10.
        _nextId = System.Math.Max(_nextId, id + 1);
        var b = new Building(id, machineId, origin, facing, width, depth);
        _byId[b.Id] = b;
        // Each footprint tile maps to this id, so At finds the building from any tile it covers.
        foreach (var t in b.Tiles) _occupancy[t] = b.Id;
        Version++;
        return b;
    }

    internal void Remove(Building b)
    {
        _byId.Remove(b.Id);
        foreach (var t in b.Tiles) _occupancy.Remove(t);
        Version++;
    }
}

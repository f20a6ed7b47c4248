using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Machines;

namespace Torteza.Sim.Logistics;

/// <summary>Item transport over belt tiles. Each belt holds its items at positions in <c>[0, Length]</c>, item 0
/// closest to the open end, kept at least <see cref="Spacing"/> apart. Belts move in an order rebuilt whenever the
/// buildings change: belts that feed nothing else first, then their feeders, so a downstream belt has already moved
/// when its feeder hands over. A plain belt hands its front item to the one thing ahead of it; a splitter tries its
/// outputs round-robin (a smart one by its filter slots, with "#overflow" as the fallback); a merger takes its
/// feeders in turn. Producers push their queued output onto adjacent belts facing away from them.</summary>
public sealed class BeltSystem
{
    /// <summary>
    /// A tile is 240 units long. SpeedOf scales a belt's tiles per second onto this scale per tick
    /// and never goes below 1. For example, 1.5 tiles per second at 30 ticks per second gives 12
    /// units per tick.
    /// </summary>
    public const int Length = 240;
    /// <summary>
    /// Items on one belt stay at least 80 units apart. Two items exactly 80 apart are allowed,
    /// because HasRoom rejects only gaps under Spacing.
    /// </summary>
    public const int Spacing = 80;
    /// <summary>
    /// A belt that leads nowhere stops its front item at 200, so a dead-end tile holds at most
    /// three items: at 200, 120 and 40.
    /// </summary>
    public const int OpenEnd = 200;

    private readonly World _world;

    private readonly Dictionary<int, BeltState> _states = new();

    /// <summary>
    /// Starts at -1 so the first Refresh rebuilds the links, unless Buildings.Version is also -1.
    /// </summary>
    private int _version = -1;

    private readonly Dictionary<int, Link> _links = new();

    private readonly Dictionary<int, List<int>> _outputsOf = new();

    /// <summary>
    /// Downstream belts come first. Changing this order changes how far items get in one cycle.
    /// </summary>
    private List<int> _order = new();

    public BeltSystem(World world) => _world = world;

    public BeltState StateOf(int buildingId) => _states.GetValueOrDefault(buildingId);

    /// A belt's carry speed: its def's units per second on the 240-unit tile scale.
    public int SpeedOf(MachineDef belt) => Math.Max(1, (int)Math.Round(belt.BeltSpeed * Length / SimClock.TicksPerSecond));

    /// The side a belt takes its items from: the back, or for a plain belt with no feed from behind, the side of
    /// its single side feeder.
    public Direction InputSide(Building belt)
    {
        // The links can be stale after any building change, so this rebuilds them before they are
        // read.
        Refresh();
        // A belt without a link yet reads as fed from its back.
        return _links.TryGetValue(belt.Id, out var link) ? link.InputSide : belt.Facing.Opposite();
    }

    /// All items currently on belts.
    public int ItemCount => _states.Values.Sum(s => s.List.Count);

    internal BeltState Ensure(int buildingId)
    {
        if (!_states.TryGetValue(buildingId, out var s)) _states[buildingId] = s = new BeltState();
        return s;
    }

    /// Removes a belt's state and hands it back, or null if it had none.
    internal BeltState Detach(int buildingId)
        => _states.Remove(buildingId, out var s) ? s : null;

    internal void Adopt(int buildingId, BeltState state) => _states[buildingId] = state;

    /// Places an item directly on a belt, if nothing sits within <see cref="Spacing"/> of the position.
    internal bool TryInsert(int beltId, string item, int pos)
    {
        // Creates the belt's state on first use, so inserting onto a belt never seen before works.
        var s = Ensure(beltId);
        if (!HasRoom(s, pos)) return false;
        Insert(s, new BeltItem { Item = item, Pos = pos });
        return true;
    }

    /// An item can enter anywhere not closer than <see cref="Spacing"/> to another one.
    private static bool HasRoom(BeltState s, int pos)
    {
        foreach (var it in s.List)
            if (Math.Abs(it.Pos - pos) < Spacing) return false;
        return true;
    }

    /// Places an item keeping positions descending (item 0 closest to the open end).
    private static void Insert(BeltState s, BeltItem item)
    {
        // Positions are kept descending. An item at a position equal to an existing one goes after
        // it.
        int i = 0;
        while (i < s.List.Count && s.List[i].Pos > item.Pos) i++;
        s.List.Insert(i, item);
    }

    /// One transport cycle: every belt moves its items in the fixed order, then producers push their output.
    internal void Step()
    {
        // Rebuilding here keeps _order and _links in step with the buildings for the whole cycle.
        Refresh();

        foreach (int belt in _order)
        {
            if (!_states.TryGetValue(belt, out var s) || s.List.Count == 0) continue;
            MoveItems(belt, s);
        }

        PushOutputs();
    }

    private void MoveItems(int beltId, BeltState s)
    {
        var b = _world.Buildings.ById(beltId);
        int speed = SpeedOf(_world.Data.Machines[b.MachineId]);
        // Every belt gets a link in Rebuild, so this lookup relies on Refresh having run this
        // cycle.
        var link = _links[beltId];

        // How far the front may advance: the open end if nothing is ahead; the full tile when handing to a machine
        // or through a splitter; onto a belt, only as far as the item at the target's entry leaves a gap.
        int frontLimit = OpenEnd;
        if (link.Outs.Count > 0)
        {
            var first = link.Outs[0];
            if (link.Kind == BeltKind.Splitter || !first.ToBelt) frontLimit = Length;
            else
            {
                int occupant = NearestAtOrAfter(Ensure(first.Id), first.EntryPos);
                // Keeps the front a full Spacing behind the item on the next tile, counting across
                // the seam. For example, an occupant at 30 with entry 0 gives 240 + 30 - 0 - 80 =
                // 190.
                frontLimit = occupant == int.MaxValue ? Length : Math.Min(Length, Length + occupant - first.EntryPos - Spacing);
            }
        }

        for (int k = 0; k < s.List.Count; k++)
        {
            var it = s.List[k];
            // Items after the front stop Spacing behind the item ahead of them, which has already
            // moved this cycle.
            int limit = k == 0 ? frontLimit : s.List[k - 1].Pos - Spacing;
            // The outer Max keeps an item from moving backwards when the limit drops below its
            // position.
            int newPos = Math.Max(it.Pos, Math.Min(it.Pos + speed, limit));
            it.Moved = newPos - it.Pos;
            it.Pos = newPos;
            s.List[k] = it;
        }

        // A handover is tried only once the front item sits exactly at the tile end.
        if (s.List.Count == 0 || s.List[0].Pos < Length || link.Outs.Count == 0) return;
        var front = s.List[0];

        if (link.Kind != BeltKind.Splitter)
        {
            TryPass(beltId, s, link.Outs[0], front, speed);
            return;
        }

        if (!link.Smart)
        {
            TrySplit(beltId, s, link, front, speed, _ => true);
            return;
        }

        // Smart split: outputs whose filter is exactly this item first (or the unfiltered ones when no output
        // names it), then the overflow outputs.
        var filters = s.FilterSlots;
        // If any output's slot names the item, only those outputs qualify. Otherwise only the
        // unfiltered ones do.
        string main = link.Outs.Any(o => filters[o.Slot] == front.Item) ? front.Item : BeltFilter.Any;
        if (TrySplit(beltId, s, link, front, speed, o => filters[o.Slot] == main)) return;
        // Overflow outputs get the item only after every main output refused it.
        TrySplit(beltId, s, link, front, speed, o => filters[o.Slot] == BeltFilter.Overflow);
    }

    /// Tries the allowed outputs round-robin from the belt's cursor; the first that takes the front item moves the
    /// cursor past it.
    private bool TrySplit(int beltId, BeltState s, Link link, BeltItem front, int speed, Func<Out, bool> allowed)
    {
        int count = link.Outs.Count;
        for (int k = 0; k < count; k++)
        {
            // Starts at the cursor, so successive items rotate over the outputs.
            int i = (s.Cursor + k) % count;
            var o = link.Outs[i];
            if (!allowed(o)) continue;
            // Skips a belt output whose run cannot end anywhere that accepts this item.
            if (o.ToBelt && !AcceptsVia(o.Id, front.Item)) continue;
            if (!TryPass(beltId, s, o, front, speed)) continue;
            // The cursor moves only on a successful pass, so a refusing output does not lose its
            // turn.
            s.Cursor = (i + 1) % count;
            return true;
        }
        return false;
    }

    /// Hands the front item to an output: a machine takes it whole; a belt gets it at its entry position, moved on
    /// by whatever of this cycle's step the item has not used yet, but not closer than Spacing to the next item.
    private bool TryPass(int beltId, BeltState s, Out o, BeltItem front, int speed)
    {
        if (!o.ToBelt)
        {
            // A refused item stays at the tile end and is retried next cycle.
            if (!_world.Machines.TryReceive(o.Id, front.Item)) return false;
            s.List.RemoveAt(0);
            return true;
        }
        var link = _links[o.Id];
        if (link.Kind == BeltKind.Merger)
        {
            if (!MergerAllows(o.Id, beltId, front.Item) || !MergerTurn(o.Id, beltId)) return false;
        }

        var target = Ensure(o.Id);
        // The entry point itself needs a free Spacing gap, or the pass waits.
        if (!HasRoom(target, o.EntryPos)) return false;

        int occupant = NearestAtOrAfter(target, o.EntryPos);
        // The item keeps the part of its step it has not used, capped Spacing before the next
        // item. For example, speed 12 with 5 already moved lands at entry + 7.
        int newPos = Math.Min(o.EntryPos + Overflow(front, speed), occupant == int.MaxValue ? int.MaxValue : occupant - Spacing);
        s.List.RemoveAt(0);
        // Moved records the whole distance this item covered this cycle, on both tiles.
        Insert(target, new BeltItem { Item = front.Item, Pos = newPos, Moved = front.Moved + (newPos - o.EntryPos) });
        if (link.Kind == BeltKind.Merger)
            target.Cursor = (link.Feeders.IndexOf(beltId) + 1) % link.Feeders.Count;
        return true;
    }

    /// A smart merger's slot filter per feeder: an empty filter is unfiltered, the item must exactly match otherwise.
    private bool MergerAllows(int mergerId, int feeder, string item)
    {
        var link = _links[mergerId];
        if (!link.Smart) return true;
        int f = link.Feeders.IndexOf(feeder);
        // A belt that is not one of the merger's feeders is not filtered.
        if (f < 0) return true;
        // FeederSlots maps the feeder to its side: 0 is left, 1 is back, 2 is right.
        string filter = Ensure(mergerId).FilterSlots[link.FeederSlots[f]];
        return filter == BeltFilter.Any || filter == item;
    }

    /// A merger takes its feeders in turn starting at its cursor: a feeder may pass unless one before it in that
    /// order has an allowed item arriving this cycle.
    private bool MergerTurn(int mergerId, int feeder)
    {
        var contenders = _links[mergerId].Feeders;
        int f = contenders.IndexOf(feeder);
        // With one feeder or fewer there is nobody to wait for.
        if (contenders.Count <= 1 || f < 0) return true;
        int turn = Ensure(mergerId).Cursor % contenders.Count;
        for (int k = 0; k < contenders.Count; k++)
        {
            int i = (turn + k) % contenders.Count;
            if (i == f) return true;
            // An earlier feeder blocks this one only if its front item is about to arrive and the
            // merger's filter allows that item.
            if (Arriving(contenders[i]) && MergerAllows(mergerId, contenders[i], StateOf(contenders[i]).List[0].Item))
                return false;
        }
        return true;
    }

    /// True when a belt's front item is within one step of the tile's end.
    private bool Arriving(int beltId)
    {
        var s = StateOf(beltId);
        // Counts as arriving within one step of that belt's own speed from the end.
        return s is { List.Count: > 0 }
            && s.List[0].Pos >= Length - SpeedOf(_world.Data.Machines[_world.Buildings.ById(beltId).MachineId]);
    }

    /// The smallest occupied position at or above <paramref name="pos"/>, or int.MaxValue if none.
    private static int NearestAtOrAfter(BeltState s, int pos)
    {
        int best = int.MaxValue;
        foreach (var it in s.List)
            if (it.Pos >= pos && it.Pos < best) best = it.Pos;
        return best;
    }

    /// What is left of this cycle's step after what the item already moved.
    private static int Overflow(BeltItem front, int speed) => Math.Max(0, speed - front.Moved);

    // ---- producer pushes ------------------------------------------------------------

    /// Pushes one queued output item per adjacent output belt with room at its start, round-robin over the
    /// producer's queue.
    private void PushOutputs()
    {
        foreach (var (buildingId, belts) in _outputsOf)
        {
            var m = _world.Machines.StateOf(buildingId);
            if (m == null || m.OutputItems.Count == 0) continue;
            foreach (int belt in belts)
            {
                if (m.OutputItems.Count == 0) break;
                var s = Ensure(belt);
                // The start of the belt needs Spacing clear before a new item is placed at 0.
                if (!HasRoom(s, 0)) continue;

                bool silent = !IsPickyBelt(belt);
                // The keys are ordinal-sorted, so the round-robin order is the same every run.
                var queue = m.OutputItems.Keys.ToList();
                for (int k = 0; k < queue.Count; k++)
                {
                    // OutputCursor is stored unwrapped, so the modulo here keeps it inside the
                    // current queue.
                    int i = (m.OutputCursor + k) % queue.Count;
                    var item = queue[i];
                    if (!AcceptsVia(belt, item)) continue;

                    // A belt that takes anything leaves an item to a picky belt that can deliver it.
                    if (silent && belts.Any(o => IsPickyBelt(o) && HasRoomVia(o, item))) continue;

                    MachineSystem.Take(m.OutputItems, item, 1);
                    Insert(s, new BeltItem { Item = item, Pos = 0 });
                    // Each belt takes at most one item per cycle, and the next belt starts after
                    // this item.
                    m.OutputCursor = i + 1;
                    m.Version++;
                    break;
                }
            }
        }
    }

    /// Whether items sent down this belt can end somewhere that takes the item: an open run takes anything,
    /// otherwise a machine it reaches must accept it.
    private bool AcceptsVia(int beltId, string item)
    {
        var l = _links[beltId];
        // A belt whose run ends open accepts anything, even if a machine on another branch would
        // refuse the item.
        return l.Open || l.Terminals.Any(t => _world.Machines.WouldAccept(t, item));
    }

    /// A belt whose every end is a picky machine.
    private bool IsPickyBelt(int beltId)
    {
        var l = _links[beltId];
        // A belt that reaches no machine is Open, so All over an empty list never makes it picky.
        return !l.Open && l.Terminals.All(_world.Machines.IsPickyBuilding);
    }

    /// Whether a picky machine this belt reaches has room for the item.
    private bool HasRoomVia(int beltId, string item)
        => _links[beltId].Terminals.Any(t => _world.Machines.IsPickyBuilding(t) && _world.Machines.HasRoomFor(t, item));

    // ---- lane analysis --------------------------------------------------------------

    private void Refresh()
    {
        // A rebuild happens only when the building set changed.
        if (_world.Buildings.Version == _version) return;
        _version = _world.Buildings.Version;
        Rebuild();
    }

    private bool IsBelt(Building b) => b != null && _world.Data.Machines[b.MachineId].IsBelt;

    private BeltKind KindOf(Building b) => _world.Data.Machines[b.MachineId].BeltKind;

    /// A splitter outputs left, front and right; every other belt only to its front.
    private IEnumerable<Direction> OutDirections(Building b)
        => KindOf(b) != BeltKind.Splitter
            ? [b.Facing]
            : [b.Facing.RotateCounterClockwise(), b.Facing, b.Facing.RotateClockwise()];

    /// A splitter is entered only from behind; any other belt from every side but its front.
    private bool CanEnter(Building to, Direction travel)
        => KindOf(to) == BeltKind.Splitter ? to.Facing == travel : to.Facing != travel.Opposite();

    /// Rebuilds every belt's outputs, feeders and reachable machines, the producers' output belts and the move order.
    private void Rebuild()
    {
        _links.Clear();
        _outputsOf.Clear();
        // Only belts take part in the lane graph. Machines appear only as outputs or producers.
        var belts = _world.Buildings.All.Where(IsBelt).ToList();

        var feeders = belts.ToDictionary(b => b.Id, _ => new List<(Building Belt, Direction Dir)>());
        foreach (var from in belts)
        {
            foreach (var dir in OutDirections(from))
            {
                var pos = from.Origin.Neighbor(dir);
                var to = _world.Buildings.At(pos);
                if (to != null && IsBelt(to) && to.Origin == pos && CanEnter(to, dir))
                    feeders[to.Id].Add((from, dir));
            }
        }

        // Fed from behind: by a belt there, or by a producing machine.
        bool FedFromBehind(Building b)
        {
            // A belt directly behind counts only if it actually outputs into this one.
            if (feeders[b.Id].Any(f => SeamIntoMain(b, f.Belt))) return true;
            var behind = _world.Buildings.At(b.Origin.Neighbor(b.Facing.Opposite()));
            // A producing machine behind this belt also counts as feeding from behind.
            return behind != null && _world.Machines.HasOutputs(behind.MachineId);
        }

        Direction InputSideOf(Building b)
        {
            // Only a plain belt with no feed from behind can take its input side from a side
            // feeder.
            if (KindOf(b) != BeltKind.Straight || FedFromBehind(b)) return b.Facing.Opposite();
            var side = feeders[b.Id].Where(f => !SeamIntoMain(b, f.Belt)).ToList();
            // With zero or several side feeders the input side stays the back.
            return side.Count == 1 ? side[0].Dir.Opposite() : b.Facing.Opposite();
        }

        foreach (var t in belts)
        {
            var link = new Link { Kind = KindOf(t), InputSide = InputSideOf(t), Smart = _world.Data.Machines[t.MachineId].Smart };
            // A splitter's outputs get slots 0, 1 and 2 for left, front and right. Any other
            // belt's single output uses slot 1.
            int slot = KindOf(t) == BeltKind.Splitter ? -1 : 0;
            foreach (var dir in OutDirections(t))
            {
                slot = KindOf(t) == BeltKind.Splitter ? slot + 1 : 1;
                var pos = t.Origin.Neighbor(dir);
                var target = _world.Buildings.At(pos);
                if (target == null) continue;
                if (IsBelt(target))
                {
                    // Only a belt's origin tile counts, and only from a side it can be entered.
                    if (target.Origin != pos || !CanEnter(target, dir)) continue;
                    // Side-loading onto a plain belt that is also fed from behind lands mid-tile.
                    int entry = KindOf(target) == BeltKind.Straight && !SeamIntoMain(target, t) && FedFromBehind(target) ? 120 : 0;
                    link.Outs.Add(new Out(target.Id, true, entry, slot));
                }
                else if (_world.Machines.HasState(target.MachineId))
                {
                    // A machine without state cannot receive items, so it is not added as an
                    // output.
                    link.Outs.Add(new Out(target.Id, false, 0, slot));
                }
            }

            if (link.Kind == BeltKind.Merger)
            {
                // Turn order is left, back, right, relative to the merger's facing.
                var sides = new[] { t.Facing.RotateCounterClockwise(), t.Facing.Opposite(), t.Facing.RotateClockwise() };
                var incoming = feeders[t.Id].OrderBy(f => Array.IndexOf(sides, f.Dir.Opposite())).ToList();
                link.Feeders = incoming.Select(f => f.Belt.Id).ToList();
                link.FeederSlots = incoming.Select(f => Array.IndexOf(sides, f.Dir.Opposite())).ToList();
            }
            else link.Feeders = feeders[t.Id].Select(f => f.Belt.Id).ToList();

            _links[t.Id] = link;
            // Every belt gets a state, so later Ensure calls in Step find one already there.
            Ensure(t.Id);
        }

        // The machines each belt can reach, and whether some path ends on an open belt end.
        foreach (var start in belts)
        {
            var seen = new HashSet<int>();
            var stack = new Stack<int>();
            var terminals = new SortedSet<int>();
            bool open = false;
            stack.Push(start.Id);
            while (stack.Count > 0)
            {
                int id = stack.Pop();
                // The seen set keeps belt loops from being walked forever.
                if (!seen.Add(id)) continue;
                var l = _links[id];
                // Any reachable belt with no outputs makes the run open.
                if (l.Outs.Count == 0) open = true;
                foreach (var o in l.Outs)
                    if (o.ToBelt) stack.Push(o.Id); else terminals.Add(o.Id);
            }
            var link = _links[start.Id];
            link.Terminals = terminals.ToList();
            // A run that reaches no machine at all is also treated as open.
            link.Open = open || terminals.Count == 0;
        }

        // Producers push onto adjacent belts facing away from them, picky belts first, then by id.
        foreach (var producer in _world.Buildings.All)
        {
            if (!_world.Machines.HasOutputs(producer.MachineId)) continue;
            var outs = new List<int>();
            foreach (var tile in producer.Tiles)
            {
                foreach (var dir in Enum.GetValues<Direction>())
                {
                    var pos = tile.Neighbor(dir);
                    var belt = _world.Buildings.At(pos);
                    // Only a belt facing directly away from the producer, and entered at its
                    // origin, is an output belt.
                    if (belt != null && belt.Id != producer.Id && IsBelt(belt) && belt.Facing == dir && belt.Origin == pos)
                        outs.Add(belt.Id);
                }
            }
            if (outs.Count == 0) continue;
            // Distinct removes repeats. Picky belts come first so PushOutputs serves them first,
            // then ties go by id.
            _outputsOf[producer.Id] = outs.Distinct().OrderBy(id => IsPickyBelt(id) ? 0 : 1).ThenBy(id => id).ToList();
        }

        // Move order: a belt comes after every belt it feeds; belts left in loops go last.
        var order = new List<int>();
        // Counts each belt's belt outputs. A belt is ready once all of them are placed.
        var waiting = belts.ToDictionary(b => b.Id, b => _links[b.Id].Outs.Count(o => o.ToBelt));
        var ready = new Queue<int>(belts.Where(b => waiting[b.Id] == 0).Select(b => b.Id));
        // placed stops a belt from being queued twice.
        var placed = new HashSet<int>(ready);
        while (ready.Count > 0)
        {
            int id = ready.Dequeue();
            order.Add(id);
            // Sorting the feeders keeps the order the same for the same layout.
            foreach (int feeder in feeders[id].Select(f => f.Belt.Id).OrderBy(f => f))
            {
                // Only when the last output of a feeder is placed does the feeder become ready.
                if (--waiting[feeder] == 0 && placed.Add(feeder)) ready.Enqueue(feeder);
            }
        }
        foreach (var b in belts)
            if (placed.Add(b.Id)) order.Add(b.Id);
        // Belts caught in loops were appended after the sorted part, in building order.
        _order = order;
    }

    /// Whether <paramref name="f"/> sits directly behind belt <paramref name="b"/>.
    internal static bool SeamIntoMain(Building b, Building f)
        => f.Origin == b.Origin.Neighbor(b.Facing.Opposite());

    // ---- lanes ----------------------------------------------------------------------

    /// One output of a belt: a belt or a machine, where items land on it, and the splitter slot it belongs to.
    private sealed record Out(int Id, bool ToBelt, int EntryPos, int Slot);

    /// A belt's wiring: kind and input side, its outputs in order, its feeders and the machines it reaches.
    private sealed class Link
    {
        public BeltKind Kind;
        public bool Smart;
        public Direction InputSide;
        public List<Out> Outs = new();
        public bool Open;

        /// A merger's feeders in its turn order (left, back, right relative to its facing), each with the filter
        /// slot its side reads.
        public List<int> Feeders = new();
        /// <summary>
        /// Runs parallel to Feeders: entry i is the filter slot of feeder i.
        /// </summary>
        public List<int> FeederSlots = new();
        public List<int> Terminals = new();
    }
}

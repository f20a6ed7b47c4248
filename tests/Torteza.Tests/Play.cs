using Torteza.Sim.Core;
using Torteza.Sim.WorldGen;

namespace Torteza.Tests;

/// <summary>Drives a world the way the View does: commands in through Submit, then Step, events out.</summary>
public static class Play
{
    /// <summary>
    /// The seed is fixed, so every Find gives the same tile on each run.
    /// </summary>
    public static World NewWorld(string seed = "19") => new(Shipped.Data, WorldSeed.FromText(seed));

    /// <summary>Steps the world and returns every event it reported.</summary>
    public static List<SimEvent> Run(World w, int ticks = 1)
    {
        var events = new List<SimEvent>();
        for (var i = 0; i < ticks; i++)
        {
            w.Step();
            events.AddRange(w.DrainEvents());
        }
        return events;
    }

    /// <summary>
    /// A command submitted here takes effect in the step that follows, so its events come back from
    /// this call.
    /// </summary>
    public static List<SimEvent> Do(World w, Command command, int player = 1)
    {
        w.Submit(command, player);
        return Run(w);
    }

    /// <summary>The error a command was rejected with, or None.</summary>
    public static ActionError Error(World w, Command command, int player = 1) =>
        Do(w, command, player).OfType<ActionRejected>().Select(r => r.Error).FirstOrDefault();

    /// <summary>The nearest tile to the spawn, ring by ring, that fits.</summary>
    public static GridPos Find(World w, Func<GridPos, bool> fits, int radius = 80)
    {
        var s = w.Map.Spawn;
        // Rings are squares around the spawn. Only tiles on the ring's edge are tested, so each
        // tile is tried once, nearest ring first, and ring 0 is the spawn itself.
        for (var ring = 0; ring <= radius; ring++)
            for (var dz = -ring; dz <= ring; dz++)
                for (var dx = -ring; dx <= ring; dx++)
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == ring && fits(new GridPos(s.X + dx, s.Z + dz)))
                        return new GridPos(s.X + dx, s.Z + dz);
        throw new InvalidOperationException("no such tile near the spawn");
    }

    public static void StandAt(World w, GridPos tile, int player = 1) =>
        w.PlayerById(player).Body.Teleport(tile.X + 0.5, tile.Z + 0.5);

    /// <summary>Gives the player the cost and places the machine at a free spot it fits, standing on it.</summary>
    public static Building Build(World w, string machineId, Direction facing = Direction.South, Func<GridPos, bool>? where = null)
    {
        w.Inventory.Add(Shipped.Data.Machines[machineId].Cost);
        var spot = Find(w, t => (where == null || where(t)) && Placeable(w, machineId, t, facing));
        Assert.Equal(ActionError.None, Error(w, new PlaceCommand(machineId, spot, facing)));
        return w.Buildings.At(spot)!;
    }

    public static bool Placeable(World w, string machineId, GridPos t, Direction facing)
    {
        // This moves the player as a side effect. After a Find it leaves the player on the tile
        // returned, the last one tested.
        StandAt(w, t);
        return w.CanPlace(machineId, t, facing) == ActionError.None;
    }

    /// <summary>Plays the chapters through as a player would, up to the given one: the pad, then deliveries and launches.</summary>
    public static void ReachChapter(World w, int chapter)
    {
        while (w.Progression.CurrentChapterId < chapter)
        {
            // An existing pad is reused. On the first pass the pad gets built, and placing it can
            // already complete a chapter, so the chapter is checked again before delivering.
            var pad = w.Buildings.All.FirstOrDefault(b => b.MachineId == "launch_pad") ?? Build(w, "launch_pad");
            Run(w);
            if (w.Progression.CurrentChapterId >= chapter) break;
            StandAt(w, pad.Origin);
            foreach (var goal in w.Progression.CurrentChapter!.Goals)
            {
                w.Inventory.Add(goal.Item, goal.Count);
                // The goals are submitted without stepping, so they land together in the next
                // tick.
                w.Submit(new InsertCommand(pad.Origin, goal.Item));
            }
            Run(w);
            Assert.Equal(ActionError.None, Error(w, new LaunchCommand(pad.Origin)));
        }
    }

    /// <summary>The tile <paramref name="forward"/> steps along <paramref name="dir"/> and <paramref name="right"/> steps to its right.</summary>
    public static GridPos At(GridPos start, Direction dir, int forward, int right = 0)
    {
        // "Right" is the direction rotated clockwise.
        GridPos f = dir.ToOffset(), r = dir.RotateClockwise().ToOffset();
        return new GridPos(start.X + f.X * forward + r.X * right, start.Z + f.Z * forward + r.Z * right);
    }

    public static bool Open(World w, GridPos t) =>
        w.Map.GetTile(t) is { IsSolidGround: true, Feature: Feature.None } && !w.Buildings.IsOccupied(t);

    /// <summary>Gives the player the cost and places the machine there, standing on the spot.</summary>
    public static Building Place(World w, string machineId, GridPos at, Direction facing)
    {
        w.Inventory.Add(Shipped.Data.Machines[machineId].Cost);
        StandAt(w, at);
        Assert.Equal(ActionError.None, Error(w, new PlaceCommand(machineId, at, facing)));
        return w.Buildings.At(at)!;
    }

    /// <summary>
    /// Places a water wheel on the river where one of its ports opens onto a run of open land
    /// <paramref name="length"/> tiles long and 2 x <paramref name="side"/> + 1 wide, that also passes
    /// <paramref name="also"/>; returns the run's first tile and its direction.
    /// </summary>
    public static (GridPos Start, Direction Dir) WheelAndRun(World w, int length, int side = 0, Func<GridPos, Direction, bool>? also = null)
    {
        var def = Shipped.Data.Machines["water_wheel"];
        w.Inventory.Add(def.Cost);
        (GridPos Anchor, Direction Facing, GridPos Start, Direction Dir)? found = null;
        Find(w, anchor =>
        {
            if (w.Map.GetTile(anchor).Terrain != Terrain.River) return false;
            foreach (var facing in Enum.GetValues<Direction>())
            {
                if (!Placeable(w, "water_wheel", anchor, facing)) continue;
                var (width, depth) = Footprint.Size(def, facing);
                // This building is never placed. It only gives the wheel's tiles and ports for
                // this anchor and facing.
                var body = new Building(0, "water_wheel", Footprint.Origin(anchor, width, depth), facing, width, depth);
                foreach (var (port, dir) in Torteza.Sim.Kinetics.KineticSystem.Ports(body, def))
                {
                    var start = port.Neighbor(dir);
                    var run = Enumerable.Range(0, length).SelectMany(i => Enumerable.Range(-side, 2 * side + 1).Select(j => At(start, dir, i, j)));
                    // Every run tile must be open and lie outside the wheel's own footprint.
                    if (!run.All(t => Open(w, t) && !body.Tiles.Contains(t)) || (also != null && !also(start, dir))) continue;
                    found = (anchor, facing, start, dir);
                    return true;
                }
            }
            return false;
        });
        // Find's result is ignored because the lambda already recorded what it found.
        StandAt(w, found!.Value.Anchor);
        Assert.Equal(ActionError.None, Error(w, new PlaceCommand("water_wheel", found.Value.Anchor, found.Value.Facing)));
        return (found.Value.Start, found.Value.Dir);
    }
}

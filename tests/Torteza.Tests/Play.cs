using Torteza.Sim.Core;
using Torteza.Sim.WorldGen;

namespace Torteza.Tests;

/// <summary>Drives a world the way the View does: commands in through Submit, then Step, events out.</summary>
public static class Play
{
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
        StandAt(w, t);
        return w.CanPlace(machineId, t, facing) == ActionError.None;
    }

    /// <summary>Plays the chapters through as a player would, up to the given one: the pad, then deliveries and launches.</summary>
    public static void ReachChapter(World w, int chapter)
    {
        while (w.Progression.CurrentChapterId < chapter)
        {
            var pad = w.Buildings.All.FirstOrDefault(b => b.MachineId == "launch_pad") ?? Build(w, "launch_pad");
            Run(w);
            if (w.Progression.CurrentChapterId >= chapter) break;
            StandAt(w, pad.Origin);
            foreach (var goal in w.Progression.CurrentChapter!.Goals)
            {
                w.Inventory.Add(goal.Item, goal.Count);
                w.Submit(new InsertCommand(pad.Origin, goal.Item));
            }
            Run(w);
            Assert.Equal(ActionError.None, Error(w, new LaunchCommand(pad.Origin)));
        }
    }
}

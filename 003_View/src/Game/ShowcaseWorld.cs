using System;
using System.Collections.Generic;
using System.Linq;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Kinetics;
using Torteza.Sim.WorldGen;

namespace Torteza.Game;

/// <summary>
/// A pre-built little village for the showcase recording: a launch pad, a water wheel
/// driving a saw that feeds a belt run into a depot, a furnace with seaweed fuel and a
/// workbench. Built purely through the simulation (no node access).
/// Every coordinate is derived from the world's own map + footprint rules, so it stays
/// valid across map-gen changes: spots are validated with `CanPlace` before anything goes in.
/// </summary>
public static class ShowcaseWorld
{
    /// <summary>
    /// The seed text is fixed, so every run builds on the same map.
    /// </summary>
    public const string SeedText = "19";

    public static World Create(GameData data)
    {
        var w = new World(data, WorldSeed.FromText(SeedText), Planet.Earth);
        w.Join("showcase", "Lenhador");
        var spawn = w.Map.Spawn;
        // Every item that is not a machine gets 500 units.
        foreach (var it in data.Items.Values.Where(i => !data.Machines.ContainsKey(i.Id)))
            w.Inventory.Add(it.Id, 500);

        // --- the launch pad, on the spot farthest from open water ---
        var pad = PadSpot(w);
        if (pad is { } ps) Place(w, "launch_pad", ps, Direction.East);

        // --- the wheel + saw + belt factory (powered by the stream) ---
        var wheel = WheelLayout(w);
        if (wheel is { } s)
        {
            Place(w, "water_wheel", s.Wheel, s.WheelFacing);
            Place(w, "shaft", s.Shaft, s.Dir);
            Place(w, "saw", s.Saw, Direction.East);
            w.Submit(new SetRecipeCommand(s.Saw, "saw_strip_log"), PlayerState.HostId);
            w.Submit(new InsertCommand(s.Saw, "log", 64), PlayerState.HostId);
            // The world is stepped after the inserts and before the belt layout is checked.
            w.Step();
            var belt = BeltLayout(w, s.Saw, s.Dir);
            if (belt is { } b)
            {
                foreach (var (tile, face) in b.Belts) Place(w, "belt", tile, face);
                Place(w, "depot", b.Depot, Direction.East);
            }
        }

        // --- the lit furnace, with seaweed fuel + a couple of logs ---
        if (FreeSpot(w, "furnace", spawn, 2) is { } f)
        {
            Place(w, "furnace", f, Direction.East);
            w.Submit(new SetRecipeCommand(f, "cook_seaweed"), PlayerState.HostId);
            w.Submit(new InsertCommand(f, "seaweed", 64), PlayerState.HostId);
            w.Submit(new InsertCommand(f, "log", 32), PlayerState.HostId);
            w.Step();
        }

        // --- a workbench ---
        if (FreeSpot(w, "workbench", spawn, 2) is { } wb) Place(w, "workbench", wb, Direction.East);

        // Placement moved the player around, so they are put back in the middle of the spawn tile.
        w.Player.Teleport(spawn.X + 0.5, spawn.Z + 0.5);
        for (var i = 0; i < 60; i++) w.Step();      // let it all settle
        // Events produced by the setup are drained before the world is returned.
        w.DrainEvents();
        return w;
    }

    /// Tops up the saws' logs and the furnaces' seaweed and fuel to keep the machines busy.
    public static void Refill(World world)
    {
        foreach (var b in world.Buildings.All)
        {
            var st = world.Machines.StateOf(b.Id);
            if (st is null) continue;
            // Saws below 16 logs get 48. Furnaces below 16 seaweed get 48, and furnaces below 8
            // logs of fuel get 24.
            if (b.MachineId == "saw" && st.Input.GetValueOrDefault("log") < 16)
                world.Submit(new InsertCommand(b.Origin, "log", 48), PlayerState.HostId);
            if (b.MachineId == "furnace" && st.Input.GetValueOrDefault("seaweed") < 16)
                world.Submit(new InsertCommand(b.Origin, "seaweed", 48), PlayerState.HostId);
            if (b.MachineId == "furnace" && st.Fuel.GetValueOrDefault("log") < 8)
                world.Submit(new InsertCommand(b.Origin, "log", 24), PlayerState.HostId);
        }
    }

    // --- placement helpers: always validate with the world's own rules --------

    private static void Place(World world, string id, GridPos tile, Direction facing)
    {
        world.Player.Teleport(tile.X + 0.5, tile.Z + 0.5);     // building rules need us close
        world.Submit(new PlaceCommand(id, tile, facing), PlayerState.HostId);
        // The world is stepped once per placement, before the next layout check runs.
        world.Step();
    }

    private static bool Ok(World w, string id, GridPos t, Direction f)
        => w.CanPlace(id, t, f) == ActionError.None;

    /// A free footprint near `near`, ringed-out, where the surrounding tiles ALSO
    /// stay unoccupied.
    private static GridPos? FreeSpot(World w, string id, GridPos near, int start)
    {
        for (var ring = start; ring <= 8; ring++)
            for (var dz = -ring; dz <= ring; dz++)
                for (var dx = -ring; dx <= ring; dx++)
                {
                    // Only the edge of the square ring is checked, so ring 2 covers 16 tiles and
                    // ring 8 covers 64. The search gives up beyond ring 8.
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    var t = new GridPos(near.X + dx, near.Z + dz);
                    // The player is teleported first because CanPlace needs them close to the
                    // tile.
                    w.Player.Teleport(t.X + 0.5, t.Z + 0.5);
                    if (!Ok(w, id, t, Direction.East)) continue;
                    // All 8 tiles around the origin must also be unoccupied.
                    if (!Neighbors(t).All(n => !w.Buildings.IsOccupied(n))) continue;
                    return t;
                }
        return null;
    }

    private static IEnumerable<GridPos> Neighbors(GridPos t)
    {
        for (var dz = -1; dz <= 1; dz++)
            for (var dx = -1; dx <= 1; dx++)
                if (dx != 0 || dz != 0) yield return new GridPos(t.X + dx, t.Z + dz);
    }

    /// The buildable spot near spawn FARTHEST (Manhattan distance) from any tile
    /// that isn't solid ground.
    private static GridPos? PadSpot(World w)
    {
        var spawn = w.Map.Spawn;
        var free = new List<GridPos>();
        for (var dz = -10; dz <= 10; dz++)
            for (var dx = -10; dx <= 10; dx++)
            {
                var p = new GridPos(spawn.X + dx, spawn.Z + dz);
                if (!w.Map.GetTile(p).IsSolidGround) free.Add(p);
            }
        GridPos? best = null;
        var bestScore = -1;
        for (var dz = -5; dz <= 5; dz++)
            for (var dx = -5; dx <= 5; dx++)
            {
                var t = new GridPos(spawn.X + dx, spawn.Z + dz);
                w.Player.Teleport(t.X + 0.5, t.Z + 0.5);
                if (!Ok(w, "launch_pad", t, Direction.East)) continue;
                // The score is the Manhattan distance to the nearest non-solid tile within 10 of
                // spawn, or 99 if there is none. Candidates lie only within 5 of spawn, and the
                // strict > keeps the first best in scan order.
                var score = free.Count == 0 ? 99 : free.Min(f => f.ManhattanDistance(t));
                if (score > bestScore) { bestScore = score; best = t; }
            }
        return best;
    }

    /// A river tile near spawn that accepts the wheel, with a shaft off one of its
    /// ports and the saw one tile beyond it on dry land. Returns everything
    /// needed to build the little set.
    private readonly record struct WheelSpot(GridPos Wheel, Direction WheelFacing,
        GridPos Shaft, GridPos Saw, Direction Dir);

    private static WheelSpot? WheelLayout(World w)
    {
        var wd = w.Data.Machines["water_wheel"];
        var spawn = w.Map.Spawn;
        for (var dz = -6; dz <= 6; dz++)
            for (var dx = -6; dx <= 6; dx++)
            {
                var t = new GridPos(spawn.X + dx, spawn.Z + dz);
                if (w.Map.GetTile(t).Terrain != Terrain.River) continue;
                w.Player.Teleport(t.X + 0.5, t.Z + 0.5);
                foreach (var face in Enum.GetValues<Direction>())
                {
                    if (!Ok(w, "water_wheel", t, face)) continue;
                    var (fw, fh) = Footprint.Size(wd, face);
                    // This is a throwaway building with id 0 that is never placed. It only serves
                    // to ask KineticSystem for the wheel's port tiles at this facing.
                    var body = new Building(0, "water_wheel", Footprint.Origin(t, fw, fh), face, fw, fh);
                    foreach (var (port, portDir) in KineticSystem.Ports(body, wd))
                    {
                        // The layout runs straight out from the port: the shaft is on the next
                        // tile and the saw one tile beyond it, both along portDir.
                        var shaft = port.Neighbor(portDir);
                        var saw = shaft.Neighbor(portDir);
                        if (!Ok(w, "shaft", shaft, portDir)) continue;
                        if (!Ok(w, "saw", saw, Direction.East)) continue;
                        // the saw must stand on dry land
                        if (w.Map.GetTile(saw).Terrain == Terrain.River) continue;
                        return new WheelSpot(t, face, shaft, saw, portDir);
                    }
                }
            }
        return null;
    }

    /// A place to put the belt run: a straight line AWAY from the saw,
    /// with a corner, onto a free tile with room for the depot.
    private readonly record struct BeltSpot(List<(GridPos, Direction)> Belts, GridPos Depot);

    private static BeltSpot? BeltLayout(World w, GridPos saw, Direction dir)
    {
        // the run: 2 tiles away, a corner, then a free tile for the depot
        w.Player.Teleport(saw.X + 0.5, saw.Z + 0.5);
        // The saw's direction is tried first, then both sides, and never the reverse.
        foreach (var d in new[] { dir, dir.RotateClockwise(), dir.RotateCounterClockwise() })
        {
            foreach (var turn in new[] { d.RotateClockwise(), d.RotateCounterClockwise() })
            {
                var b1 = saw.Neighbor(d);               // first tile away
                var b2 = b1.Neighbor(d);
                var corner = b2.Neighbor(turn);
                var end = corner.Neighbor(turn);
                // The first belt faces d, and the second belt and the corner both face the turn
                // direction, leading to the depot tile at end.
                if (!Ok(w, "belt", b1, d) || !Ok(w, "belt", b2, turn) || !Ok(w, "belt", corner, turn)) continue;
                if (!Ok(w, "depot", end, Direction.East)) continue;
                return new BeltSpot(new() { (b1, d), (b2, turn), (corner, turn) }, end);
            }
        }
        // straight fallback: one belt, then the depot
        foreach (var d in new[] { dir, dir.RotateClockwise(), dir.RotateCounterClockwise() })
        {
            var b1 = saw.Neighbor(d);
            var end = b1.Neighbor(d);
            if (!Ok(w, "belt", b1, d) || !Ok(w, "depot", end, Direction.East)) continue;
            return new BeltSpot(new() { (b1, d) }, end);
        }
        return null;
    }
}

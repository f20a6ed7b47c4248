/*
 * Builds small power lines in a world played up to a chapter: a water wheel on the river drives
 * shafts or cogwheels into machines. Each test then checks Machines.Status, the Kinetics network
 * figures or the machine state after stepping. Placement goes through the Play helpers, which give
 * the cost, stand the player on the tile and assert success, so a layout that does not fit fails
 * inside the helper. Tick counts assume one world Step per tick, and each Do adds one step of its
 * own.
 */
using Torteza.Sim.Core;
using Torteza.Sim.Machines;
using Torteza.Sim.WorldGen;
using static Torteza.Tests.Play;

namespace Torteza.Tests;

/// <summary>Machines, power, belts and farms, driven through World.Submit and World.Step as the View does.</summary>
public class MachineJobTests
{
    /// <summary>
    /// A fresh world from the default seed, played up to the given chapter so that its machines and
    /// recipes are unlocked.
    /// </summary>
    static World Chapter(int chapter)
    {
        var w = NewWorld();
        ReachChapter(w, chapter);
        return w;
    }

    [Fact]
    public void SawOnAWaterWheelStripsLogs()
    {
        var w = Chapter(1);
        // Two open tiles ahead of a wheel port: the shaft goes on the first and the saw on the
        // second.
        var (start, dir) = WheelAndRun(w, 2);
        var saw = Place(w, "saw", At(start, dir, 1), Direction.South);
        // The saw stands one tile from the port with nothing in between, so it has no network
        // power until the shaft fills the gap.
        Assert.Equal(MachineStatus.NoPower, w.Machines.Status(saw));
        Place(w, "shaft", start, dir);
        Assert.Equal(MachineStatus.NoRecipe, w.Machines.Status(saw));

        w.Inventory.Add("log", 3);
        StandAt(w, saw.Origin);
        // With no recipe chosen, the saw accepts no input.
        Assert.Equal(ActionError.NotAccepted, Error(w, new InsertCommand(saw.Origin, "log")));
        Do(w, new SetRecipeCommand(saw.Origin, "saw_strip_log"));
        // cook_seaweed exists but belongs to the furnace, so for the saw it is UnknownId rather
        // than NotAccepted.
        Assert.Equal(ActionError.UnknownId, Error(w, new SetRecipeCommand(saw.Origin, "cook_seaweed")));
        // An insert without a count moves the whole stack, so all three logs leave the bag.
        Do(w, new InsertCommand(saw.Origin, "log"));
        Assert.Equal(0, w.Inventory.Count("log"));
        Assert.Equal(MachineStatus.Working, w.Machines.Status(saw));
        // Forty ticks per log is enough for three strip jobs, after which the saw reports Idle
        // rather than OutputFull.
        var events = Run(w, 3 * 40);
        Assert.Equal(3, events.Count(e => e is MachineFinished { RecipeId: "saw_strip_log" }));
        Assert.Equal(MachineStatus.Idle, w.Machines.Status(saw));

        Do(w, new TakeCommand(saw.Origin));
        Assert.Equal(3, w.Inventory.Count("stripped_log"));
        // Each log gave one stripped log and one bark, and a second take finds the output empty.
        Assert.Equal(3, w.Inventory.Count("bark"));
        Assert.Equal(ActionError.NothingToTake, Error(w, new TakeCommand(saw.Origin)));
    }

    [Fact]
    public void NetworkSumsLoadAndOverloadStopsIt()
    {
        var w = Chapter(1);
        // A run three tiles long and three wide: a cogwheel at the start, a second cogwheel two
        // tiles on, and saws on either side of each.
        var (start, dir) = WheelAndRun(w, 3, 1);
        Place(w, "cogwheel", start, dir);
        var saw = Place(w, "saw", At(start, dir, 1), Direction.South);
        var net = w.Kinetics.NetworkOf(saw.Id)!;
        // With one saw the network has a load of 64 against a capacity of 256, at 16 rpm.
        Assert.Equal((64.0, 256.0, 16.0, true), (net.Load, net.Capacity, net.Rpm, net.Powered));

        w.Inventory.Add("log", 1);
        StandAt(w, saw.Origin);
        Do(w, new SetRecipeCommand(saw.Origin, "saw_strip_log"));
        Do(w, new InsertCommand(saw.Origin, "log"));
        Run(w, 10);
        var progress = w.Machines.StateOf(saw.Id)!.Progress;
        Assert.True(progress > 0);

        Place(w, "saw", At(start, dir, 0, 1), Direction.South);
        Place(w, "saw", At(start, dir, 0, -1), Direction.South);
        Place(w, "cogwheel", At(start, dir, 2), dir);
        Place(w, "saw", At(start, dir, 2, 1), Direction.South);
        // Four saws load 4 × 64 = 256, exactly the capacity, and the network still runs, so a load
        // equal to capacity is not overload.
        Assert.Equal(MachineStatus.Working, w.Machines.Status(saw));
        var last = Place(w, "saw", At(start, dir, 2, -1), Direction.South);
        net = w.Kinetics.NetworkOf(saw.Id)!;
        // The fifth saw makes 5 × 64 = 320 > 256. The cogwheels add no load, and the whole network
        // stops, not only the newest saw.
        Assert.Equal((320.0, true, false), (net.Load, net.Overloaded, net.Powered));
        Assert.Equal(MachineStatus.Overloaded, w.Machines.Status(saw));
        progress = w.Machines.StateOf(saw.Id)!.Progress;
        Run(w, 10);
        // Overload freezes progress instead of resetting it.
        Assert.Equal(progress, w.Machines.StateOf(saw.Id)!.Progress);

        StandAt(w, last.Origin);
        Do(w, new RemoveCommand(last.Origin));
        Run(w, 9);
        // Removing the fifth saw restores power. Do's tick plus nine more makes ten ticks, and
        // progress rose by exactly ten, one per powered tick.
        Assert.Equal(progress + 10, w.Machines.StateOf(saw.Id)!.Progress);
    }

    [Fact]
    public void FurnaceWaitsForFuelThenCooks()
    {
        var w = Chapter(1);
        var furnace = Build(w, "furnace");
        w.Inventory.Add("seaweed", 2);
        Do(w, new SetRecipeCommand(furnace.Origin, "cook_seaweed"));
        Do(w, new InsertCommand(furnace.Origin, "seaweed"));
        Run(w, 5);
        // With a recipe and input but no coal, the furnace waits in NoFuel.
        Assert.Equal(MachineStatus.NoFuel, w.Machines.Status(furnace));

        w.Inventory.Add("coal", 1);
        Do(w, new InsertCommand(furnace.Origin, "coal"));
        Assert.Equal(0, w.Inventory.Count("coal"));
        // Inserting coal moves it from the bag into the fuel slot, and the status turns Working.
        Assert.Equal(MachineStatus.Working, w.Machines.Status(furnace));
        Run(w, 2 * 60);
        Assert.Equal(2, w.Machines.StateOf(furnace.Id)!.Output["seaweed_rubber"]);
        // Sixty ticks per seaweed covers both jobs, and the single coal is spent by the end.
        Assert.Empty(w.Machines.StateOf(furnace.Id)!.Fuel);
    }

    [Fact]
    public void BeltCarriesTheSawsOutputIntoADepot()
    {
        var w = Chapter(1);
        var (start, dir) = WheelAndRun(w, 4);
        Place(w, "shaft", start, dir);
        var saw = Place(w, "saw", At(start, dir, 1), Direction.South);
        Place(w, "belt", At(start, dir, 2), dir);
        // A straight line along dir: wheel, shaft, saw, one belt tile, then the depot.
        var depot = Place(w, "depot", At(start, dir, 3), Direction.South);

        w.Inventory.Add("log", 2);
        StandAt(w, saw.Origin);
        Do(w, new SetRecipeCommand(saw.Origin, "saw_strip_log"));
        Do(w, new InsertCommand(saw.Origin, "log"));
        var onBelt = 0;
        // Keeps the highest belt count seen, because the belt is empty both at the start and at
        // the end.
        for (var i = 0; i < 200; i++)
        {
            Run(w);
            onBelt = Math.Max(onBelt, w.Belts.ItemCount);
        }
        Assert.True(onBelt > 0);
        Assert.Equal(0, w.Belts.ItemCount);
        var stored = w.Machines.StateOf(depot.Id)!.Output;
        Assert.Equal((2, 2), (stored["stripped_log"], stored["bark"]));
        // Both logs' outputs, two of each item, end up in the depot, and none stay in the saw.
        Assert.Empty(w.Machines.StateOf(saw.Id)!.Output);
    }

    [Fact]
    public void SmartSplitterFiltersTakeItemsNotMachines()
    {
        var w = Chapter(1);
        var splitter = Build(w, "smart_splitter");
        Do(w, new SetBeltFilterCommand(splitter.Origin, 0, "log"));
        Do(w, new SetBeltFilterCommand(splitter.Origin, 2, "#overflow"));
        // Slot 1, left untouched, keeps its default value.
        Assert.Equal(["log", "", "#overflow"], w.Belts.StateOf(splitter.Id).Filters);
        // A machine id is not an item, and slot 3 lies past the last of the three slots, so both
        // report UnknownId.
        Assert.Equal(ActionError.UnknownId, Error(w, new SetBeltFilterCommand(splitter.Origin, 1, "saw")));
        Assert.Equal(ActionError.UnknownId, Error(w, new SetBeltFilterCommand(splitter.Origin, 3, "log")));

        var belt = Build(w, "belt");
        // A plain belt has no filter slots, so the command finds no building to set.
        Assert.Equal(ActionError.NoBuilding, Error(w, new SetBeltFilterCommand(belt.Origin, 0, "#overflow")));
    }

    [Fact]
    public void PlanterPlantsAndFeedsAndHarvesterCuts()
    {
        var w = Chapter(1);
        // A cogwheel with free tiles on both sides: the planter goes ahead of it and the harvester
        // to its right.
        var (start, dir) = WheelAndRun(w, 2, 1);
        Place(w, "cogwheel", start, dir);
        var planter = Place(w, "planter", At(start, dir, 1), Direction.South);
        var harvester = Place(w, "harvester", At(start, dir, 0, 1), Direction.South);
        // Powered but with no stock, the planter is Idle.
        Assert.Equal(MachineStatus.Idle, w.Machines.Status(planter));

        var area = w.Machines.FarmArea(planter).ToList();
        // Counts the open water tiles in the farm area, which decides whether seaweed can be
        // planted there.
        bool Wet(GridPos t) => w.Map.GetTile(t) is { Terrain: Terrain.Water or Terrain.River, Feature: Feature.None } && !w.Buildings.IsOccupied(t);
        var wet = area.Count(Wet);
        w.Inventory.Add("sapling", 3);
        w.Inventory.Add("seaweed", 1);
        w.Inventory.Add("compost", 30);
        StandAt(w, planter.Origin);
        Assert.Equal(ActionError.NotAccepted, Error(w, new InsertCommand(planter.Origin, "log", 1)));
        // All three inserts are queued and applied by the same single step.
        foreach (var item in new[] { "sapling", "seaweed", "compost" }) w.Submit(new InsertCommand(planter.Origin, item));
        Run(w);
        Assert.Equal(MachineStatus.Working, w.Machines.Status(planter));

        Run(w, 5 * 20);
        var saplings = area.Where(t => w.Plants.At(t) != null).ToList();
        // After 100 ticks all three saplings are in the ground, each on grass or mud.
        Assert.Equal(3, saplings.Count);
        Assert.True(saplings.All(t => w.Map.GetTile(t).Terrain is Terrain.Grass or Terrain.Mud));
        // The one seaweed is planted only when the area has open water, and a planted seaweed is
        // tracked in Regrowth.
        Assert.Equal(wet > 0 ? 1 : 0, area.Count(t => w.Map.GetTile(t).Feature == Feature.Seaweed && w.Regrowth.ContainsKey(t)));

        Run(w, 60 * 20);
        Assert.True(w.Machines.StateOf(planter.Id)!.Input.GetValueOrDefault("compost") < 30);
        // After 1200 more ticks some compost has been used and nothing is left to plant. The
        // harvester has cut the grown trees into logs and leaves until nothing in its area is
        // harvestable.
        Assert.Equal(MachineStatus.NothingToPlant, w.Machines.Status(planter));
        var cut = w.Machines.StateOf(harvester.Id)!.Output;
        Assert.True(cut.GetValueOrDefault("log") > 0 && cut.GetValueOrDefault("leaves") > 0);
        Assert.Empty(w.Machines.FarmArea(harvester).Where(t => w.MachineHarvestable(t) != null));
        Assert.Equal(MachineStatus.NothingToHarvest, w.Machines.Status(harvester));
    }

    [Fact]
    public void DrillMinesTheVeinBesideIt()
    {
        var w = Chapter(2);
        bool Vein(GridPos t) => w.Map.GetTile(t).Feature is Feature.RockVein or Feature.CoalVein;
        // The 3 × 3 block centred on the drill's tile, one step along the run, leaving out that
        // tile itself.
        bool VeinBeside(GridPos s, Direction d) =>
            Enumerable.Range(0, 3).Any(i => Enumerable.Range(-1, 3).Any(j => (i, j) != (1, 0) && Vein(At(s, d, i, j))));

        // First a run with no vein beside the drill, then one with a vein, so both statuses are
        // seen.
        var (start, dir) = WheelAndRun(w, 2, also: (s, d) => !VeinBeside(s, d));
        Place(w, "shaft", start, dir);
        var idle = Place(w, "drill", At(start, dir, 1), Direction.South);
        Assert.Equal(MachineStatus.NoVein, w.Machines.Status(idle));

        (start, dir) = WheelAndRun(w, 2, also: VeinBeside);
        Place(w, "shaft", start, dir);
        var drill = Place(w, "drill", At(start, dir, 1), Direction.South);
        Assert.Equal(MachineStatus.Working, w.Machines.Status(drill));
        Run(w, 100);
        var mined = w.Machines.StateOf(drill.Id)!.Output;
        // Within 100 ticks the drill yields at least two units of stone and coal combined, in any
        // mix.
        Assert.True(mined.GetValueOrDefault("stone") + mined.GetValueOrDefault("coal") >= 2);
        // The veins are still on the map after mining.
        Assert.True(w.Machines.FarmArea(drill).Any(Vein));
    }
}

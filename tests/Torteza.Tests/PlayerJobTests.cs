/*
 * Covers what one player does by hand, each action going through Submit and Step via the Play
 * helpers: moving and sprinting, harvesting, crafting, placing and removing, planting and
 * composting, the launch pad's chapters, hotbars, saving and loading, and joining by profile key.
 * Most tests start from the default seed and use Find to pick tiles near the spawn, so they rely
 * on that seed's map having such tiles within the search radius. Counts asserted after a Do
 * include the one step that Do runs.
 */
using Torteza.Sim.Core;
using Torteza.Sim.Growth;
using Torteza.Sim.Save;
using Torteza.Sim.WorldGen;
using static Torteza.Tests.Play;

namespace Torteza.Tests;

/// <summary>The player's own jobs, driven through World.Submit and World.Step as the View does.</summary>
public class PlayerJobTests
{
    /// <summary>
    /// Play.Open limited to grass, so these tests stand, walk and plant on the same kind of ground.
    /// </summary>
    static bool Open(World w, GridPos t) => w.Map.GetTile(t).Terrain == Terrain.Grass && Play.Open(w, t);

    [Fact]
    public void MoveWalksAndSprintDrainsStamina()
    {
        var w = NewWorld();
        // A clear grass block three rows high, from one tile west of the start to ten tiles east,
        // leaves room for the walk east.
        var start = Find(w, t => Enumerable.Range(-1, 12).All(dx => Enumerable.Range(-1, 3).All(dz => Open(w, new GridPos(t.X + dx, t.Z + dz - 1)))));
        StandAt(w, start);

        Do(w, new MoveCommand(1, 0, false));
        Run(w, 19);
        // Do's step plus 19 more makes 20 ticks, each moving Speed × 0.05, so the walk covers
        // Speed tiles. Plain walking leaves stamina full.
        Assert.Equal(start.X + 0.5 + 20 * Player.Speed * 0.05, w.Player.X, 6);
        Assert.Equal(w.Player.MaxStamina, w.Player.Stamina);

        Do(w, new MoveCommand(1, 0, true));
        Run(w, 9);
        Assert.True(w.Player.IsSprinting);
        // Ten sprinting ticks cost exactly 10 stamina, one per tick.
        Assert.Equal(w.Player.MaxStamina - 10, w.Player.Stamina);

        Do(w, new MoveCommand(0, 0, true));
        // With no direction given, the sprint flag alone does not count as sprinting.
        Assert.False(w.Player.IsSprinting);
    }

    [Fact]
    public void HarvestByHandFillsTheBagAndTheFeatureGoesOrStays()
    {
        var w = NewWorld();
        var tree = Find(w, t => w.Map.GetTile(t).Feature == Feature.Tree);
        var far = Find(w, t => w.Map.GetTile(t).Feature == Feature.Tree && t.ManhattanDistance(tree) > 12);
        StandAt(w, tree);

        // A tree more than 12 tiles away is rejected as OutOfReach.
        Assert.Equal(ActionError.OutOfReach, Error(w, new HarvestCommand(far)));
        Do(w, new HarvestCommand(tree));
        var events = Run(w, 40);
        Assert.Contains(events, e => e is Harvested { RecipeId: "harvest_tree" });
        Assert.Equal(2, w.Inventory.Count("log"));
        Assert.Equal(1, w.Inventory.Count("leaves"));
        // After 40 ticks a tree has yielded two logs and one leaves, and it is gone from the map.
        Assert.Equal(Feature.None, w.Map.GetTile(tree).Feature);

        var rock = Find(w, t => w.Map.GetTile(t).Feature == Feature.RockVein);
        StandAt(w, rock);
        Do(w, new HarvestCommand(rock));
        Run(w, 40);
        Assert.Equal(1, w.Inventory.Count("stone"));
        // A rock vein gives one stone and stays on the map, so it can be worked again.
        Assert.Equal(Feature.RockVein, w.Map.GetTile(rock).Feature);
    }

    [Fact]
    public void SeaweedRegrowsAfterItIsGathered()
    {
        var w = NewWorld();
        ReachChapter(w, 1);
        var weed = Find(w, t => w.Map.GetTile(t).Feature == Feature.Seaweed);
        // Stands on a walkable tile within two steps of the seaweed.
        StandAt(w, Find(w, t => w.Map.GetTile(t).IsWalkable && t.ManhattanDistance(weed) <= 2));
        Do(w, new HarvestCommand(weed));
        Run(w, 20);
        Assert.Equal(1, w.Inventory.Count("seaweed"));
        // Right after gathering, the tile reports NotGrown.
        Assert.Equal(ActionError.NotGrown, Error(w, new HarvestCommand(weed)));
        Run(w, 30 * 20);
        // After 600 more ticks the seaweed can be harvested again.
        Assert.Equal(ActionError.None, w.CanHarvest(weed, out _));
    }

    [Fact]
    public void CraftAtAWorkbenchTurnsLogsIntoPlanks()
    {
        var w = NewWorld();
        w.Inventory.Add("log", 3);
        // The logs are in the bag, but with no workbench near, the check stops at NeedsWorkbench.
        Assert.Equal(ActionError.NeedsWorkbench, Error(w, new CraftCommand("hand_planks")));

        var bench = Build(w, "workbench");
        Assert.Equal(ActionError.None, Error(w, new CraftCommand("hand_planks")));
        // The input leaves the bag when the craft is queued, before it finishes: three logs become
        // two.
        Assert.Equal(2, w.Inventory.Count("log"));
        var events = Run(w, 20);
        Assert.Contains(events, e => e is CraftFinished { RecipeId: "hand_planks" });
        // Twenty ticks later the job has finished, and one log has become two planks.
        Assert.Equal(2, w.Inventory.Count("plank"));

        w.Inventory.TryRemove("log", 2);
        Assert.Equal(ActionError.MissingItems, Error(w, new CraftCommand("hand_planks")));
        // Unlock is checked before the bag, so a locked recipe reports NotUnlocked whatever inputs
        // are held.
        Assert.Equal(ActionError.NotUnlocked, Error(w, new CraftCommand("hand_gear")));
        // harvest_tree is a harvest recipe rather than a hand one, so CanCraft treats it as
        // unknown.
        Assert.Equal(ActionError.UnknownId, Error(w, new CraftCommand("harvest_tree")));
    }

    [Fact]
    public void PlaceRotateRemoveAndUpgrade()
    {
        var w = NewWorld();
        // With nothing in the bag, placing a workbench fails on its cost.
        Assert.Equal(ActionError.MissingItems, Error(w, new PlaceCommand("workbench", w.Player.Tile, Direction.South)));
        var bench = Build(w, "workbench");
        // Build added exactly the cost, and placing spent all of it.
        Assert.Equal(0, w.Inventory.Count("log"));
        w.Inventory.Add("log", 6);
        Assert.Equal(ActionError.Occupied, Error(w, new PlaceCommand("workbench", bench.Origin, Direction.South)));
        var tree = Find(w, t => w.Map.GetTile(t).Feature == Feature.Tree);
        StandAt(w, tree);
        // A tile with a tree is Blocked, as distinct from Occupied, which means a building stands
        // there.
        Assert.Equal(ActionError.Blocked, Error(w, new PlaceCommand("workbench", tree, Direction.South)));

        StandAt(w, bench.Origin);
        var events = Do(w, new RemoveCommand(bench.Origin));
        Assert.Contains(events, e => e is MachineRemoved { MachineId: "workbench" });
        Assert.Null(w.Buildings.At(bench.Origin));
        // The six logs added plus the refund make twelve, so removal gave back six logs.
        Assert.Equal(12, w.Inventory.Count("log"));

        ReachChapter(w, 2);
        var wheel = Build(w, "water_wheel", Direction.East);
        // Facing East, the wheel's footprint is two wide and one deep.
        Assert.Equal((2, 1), (wheel.Width, wheel.Depth));
        Assert.Equal(Direction.East, wheel.Facing);

        var belt = Build(w, "belt", Direction.East);
        w.Inventory.Add("stone", 2);
        w.Inventory.Add("plank", 1);
        events = Do(w, new PlaceCommand("belt_stone", belt.Origin, Direction.North));
        Assert.Contains(events, e => e is MachineUpgraded { FromId: "belt", ToId: "belt_stone" });
        Assert.Equal("belt_stone", w.Buildings.At(belt.Origin)!.MachineId);
        // Placing belt_stone on a belt upgrades it in place instead of reporting Occupied, and the
        // bag still holds its one plank afterwards.
        Assert.Equal(1, w.Inventory.Count("plank"));
    }

    [Fact]
    public void PlacementRulesRefuseTheWrongGround()
    {
        var w = NewWorld();
        ReachChapter(w, 2);
        w.Inventory.Add("plank", 100);
        w.Inventory.Add("log", 20);
        w.Inventory.Add("stone", 40);
        w.Inventory.Add("wooden_gear", 10);
        // Open land two tiles deep where a saw would fit, used to try buildings with ground rules.
        var land = Find(w, t => Open(w, t) && Open(w, t + new GridPos(0, 1)) && Placeable(w, "saw", t, Direction.South));
        Assert.Equal(ActionError.NeedsRiver, w.CanPlace("water_wheel", land, Direction.South));
        // ReachChapter has already built the launch pad, and only one may exist.
        Assert.Equal(ActionError.Unique, w.CanPlace("launch_pad", land, Direction.South));
        var river = Find(w, t => w.Map.GetTile(t) is { Terrain: Terrain.River, Feature: Feature.None } && !w.Buildings.IsOccupied(t));
        StandAt(w, river);
        // Ordinary machines need land, so a river tile refuses the saw with NeedsLand.
        Assert.Equal(ActionError.NeedsLand, w.CanPlace("saw", river, Direction.South));
        bool Wet(GridPos t) => !w.Map.GetTile(t).IsSolidGround;
        // No wet tile within two steps along the row or the column, so the washer finds no shore.
        var dry = Find(w, t => Placeable(w, "saw", t, Direction.South) && Enumerable.Range(-2, 5).All(d => !Wet(t + new GridPos(d, 0)) && !Wet(t + new GridPos(0, d))));
        Assert.Equal(ActionError.NeedsShore, w.CanPlace("washer", dry, Direction.South));
        var shore = Find(w, t => Placeable(w, "saw", t, Direction.South) && Wet(t + new GridPos(1, 0)));
        // A wet tile directly to the east is enough shore for the washer.
        Assert.Equal(ActionError.None, w.CanPlace("washer", shore, Direction.South));
    }

    [Fact]
    public void DepotStockPaysWhatTheBagLacks()
    {
        var w = NewWorld();
        ReachChapter(w, 1);
        var depot = Build(w, "depot");
        w.Inventory.Add("plank", 5);
        // All five planks go into the depot.
        Do(w, new InsertCommand(depot.Origin, "plank"));
        Assert.Equal(0, w.Inventory.Count("plank"));
        w.Inventory.Add("plank", 10);
        // Planks available for building count the bag's 10 and the depot's 5.
        Assert.Equal(15, w.AvailableToBuild("plank"));

        w.Inventory.Add("log", 4);
        var spot = Find(w, t => t.ManhattanDistance(depot.Origin) < 6 && Placeable(w, "saw", t, Direction.South));
        Assert.Equal(ActionError.None, Error(w, new PlaceCommand("saw", spot, Direction.South)));
        Assert.Equal(0, w.Inventory.Count("plank"));
        // The saw took 12 planks: all 10 from the bag first, then 2 of the depot's 5, leaving 3.
        Assert.Equal(3, w.Machines.StateOf(depot.Id)!.Output["plank"]);
    }

    [Fact]
    public void HotbarsAssignAndCycle()
    {
        var w = NewWorld();
        // A new world's first bar starts with the workbench in slot 0.
        Assert.Equal("workbench", w.Hotbars.ActiveBar[0]);
        Do(w, new HotbarAssignCommand(3, "plank"));
        Do(w, new HotbarAssignCommand(5, "plank"));
        Assert.Null(w.Hotbars.ActiveBar[3]);
        // Assigning plank to slot 5 clears it from slot 3, so an item sits in at most one slot of
        // a bar.
        Assert.Equal("plank", w.Hotbars.ActiveBar[5]);
        Assert.Equal(ActionError.UnknownId, Error(w, new HotbarAssignCommand(1, "nothing")));
        Do(w, new HotbarCycleCommand(1));
        Assert.Equal(0, w.Hotbars.Active);
    }

    [Fact]
    public void SaplingGrowsAndCompostHurriesIt()
    {
        var w = NewWorld();
        w.Inventory.Add("sapling", 2);
        w.Inventory.Add("compost", 4);
        w.Inventory.Add("seaweed", 1);
        var spot = Find(w, t => Open(w, t));
        var other = Find(w, t => Open(w, t) && t != spot);
        StandAt(w, spot);
        // Seaweed needs water, so dry grass refuses it with NeedsWater.
        Assert.Equal(ActionError.NeedsWater, Error(w, new PlantCommand(spot, "seaweed")));
        Do(w, new PlantCommand(spot, "sapling"));
        Assert.Equal(Feature.Plant, w.Map.GetTile(spot).Feature);
        Assert.Equal(GrowthStage.Sapling, w.PlantStage(spot));
        // The tile now holds a plant, so a second sapling there is Blocked.
        Assert.Equal(ActionError.Blocked, Error(w, new PlantCommand(spot, "sapling")));
        Assert.Equal(ActionError.NotGrown, w.CanHarvest(spot, out _));

        Do(w, new FertilizeCommand(spot, "compost"));
        Do(w, new FertilizeCommand(spot, "compost"));
        Assert.Equal(GrowthStage.Young, w.PlantStage(spot));
        Do(w, new FertilizeCommand(spot, "compost"));
        // Two composts take a sapling to Young, and a third takes it to Mature.
        Assert.Equal(GrowthStage.Mature, w.PlantStage(spot));
        // A mature plant refuses any more compost.
        Assert.Equal(ActionError.AlreadyGrown, Error(w, new FertilizeCommand(spot, "compost")));
        Assert.Equal(ActionError.None, w.CanHarvest(spot, out _));

        StandAt(w, other);
        Do(w, new PlantCommand(other, "sapling"));
        Run(w, 60 * 20);
        Assert.Equal(GrowthStage.Young, w.PlantStage(other));
        Run(w, 60 * 20);
        // Without compost, one stage takes about 1200 ticks: Young after Do's tick plus 1200, and
        // Mature after 1200 more.
        Assert.Equal(GrowthStage.Mature, w.PlantStage(other));

        var sand = Find(w, t => w.Map.GetTile(t) is { Terrain: Terrain.Sand or Terrain.River, Feature: Feature.None });
        StandAt(w, sand);
        w.Inventory.Add("sapling", 1);
        // Sand or river is BadSoil for a sapling, and an empty tile has nothing to fertilize.
        Assert.Equal(ActionError.BadSoil, Error(w, new PlantCommand(sand, "sapling")));
        Assert.Equal(ActionError.NothingToFertilize, Error(w, new FertilizeCommand(sand, "compost")));
    }

    [Fact]
    public void LaunchPadChaptersDeliveriesAndLaunch()
    {
        var w = NewWorld();
        Assert.Equal(0, w.Progression.CurrentChapterId);
        w.Inventory.Add(Shipped.Data.Machines["launch_pad"].Cost);
        var spot = Find(w, t => Placeable(w, "launch_pad", t, Direction.South));
        // Placing the pad itself completes chapter 0 within that step and moves play to chapter 1.
        Assert.Contains(Do(w, new PlaceCommand("launch_pad", spot, Direction.South)), e => e is ChapterCompleted { ChapterId: 0 });
        var pad = w.Buildings.At(spot)!;
        Assert.Equal(1, w.Progression.CurrentChapterId);

        StandAt(w, pad.Origin);
        // Nothing has been delivered yet, so launching is NotReady.
        Assert.Equal(ActionError.NotReady, Error(w, new LaunchCommand(pad.Origin)));
        w.Inventory.Add("plank", 310);
        Do(w, new InsertCommand(pad.Origin, "plank"));
        Assert.Equal(300, w.Progression.Delivered["plank"]);
        // The pad takes only what the goal still needs: 300 of the 310 planks. The other 10 stay
        // in the bag, and a further insert is NotAccepted.
        Assert.Equal(10, w.Inventory.Count("plank"));
        Assert.Equal(ActionError.NotAccepted, Error(w, new InsertCommand(pad.Origin, "plank")));
        // Planks alone do not make chapter 1 ready; seaweed_rubber is still owed.
        Assert.False(w.Progression.ReadyToLaunch(w));

        w.Inventory.Add("seaweed_rubber", 10);
        var events = Do(w, new InsertCommand(pad.Origin, "seaweed_rubber", 10));
        Assert.Contains(events, e => e is ChapterReady { ChapterId: 1 });
        events = Do(w, new LaunchCommand(pad.Origin));
        Assert.Contains(events, e => e is Launched { ChapterId: 1 });
        Assert.Equal(2, w.Progression.CurrentChapterId);
        Assert.True(w.Progression.IsUnlocked("drill"));
        // Launching moves play to chapter 2, unlocks the drill and clears the delivered counts.
        Assert.Empty(w.Progression.Delivered);
    }

    [Fact]
    public void SaveAndLoadGiveBackTheSameWorld()
    {
        var w = NewWorld();
        w.Join("host-key", "Ana");
        var guest = w.Join("guest-key", "Bia");
        ReachChapter(w, 1);
        var depot = Build(w, "depot");
        w.Inventory.Add("plank", 7);
        Do(w, new InsertCommand(depot.Origin, "plank", 3));
        var tree = Find(w, t => w.Map.GetTile(t).Feature == Feature.Tree);
        StandAt(w, tree);
        Do(w, new HarvestCommand(tree));
        Run(w, 40);
        var spot = Find(w, t => Open(w, t));
        StandAt(w, spot);
        w.Inventory.Add("sapling", 1);
        Do(w, new PlantCommand(spot, "sapling"));
        // Leaves a guest offline, a harvested tree, a planted sapling and a stocked depot to be
        // saved.
        w.Leave(guest.Id);
        Run(w, 5);

        var json = SaveSerializer.ToJson(w.Capture());
        var back = World.Restore(Shipped.Data, SaveSerializer.FromJson(json));
        // A round trip through JSON, compared by state hash and then by players, buildings, bag,
        // depot stock, plants, map change and chapter.
        Assert.Equal(StateHash.Of(w), StateHash.Of(back));
        Assert.Equal(w.Players.Select(p => (p.Id, p.Key, p.Online, p.Body.X)), back.Players.Select(p => (p.Id, p.Key, p.Online, p.Body.X)));
        Assert.Equal(w.Buildings.All.Select(b => (b.MachineId, b.Origin)), back.Buildings.All.Select(b => (b.MachineId, b.Origin)));
        Assert.Equal(w.Inventory.Items, back.Inventory.Items);
        Assert.Equal(3, back.Machines.StateOf(depot.Id)!.Output["plank"]);
        Assert.Equal(w.Plants.All, back.Plants.All);
        Assert.Equal(Feature.None, back.Map.GetTile(tree).Feature);
        Assert.Equal(1, back.Progression.CurrentChapterId);
        Run(w, 10);
        Run(back, 10);
        // Stepping both worlds ten ticks keeps the hashes equal, so the restored world runs the
        // same way as the original.
        Assert.Equal(StateHash.Of(w), StateHash.Of(back));

        // An older save shape that holds a single player's position and bag, with no player list.
        var beforeCoop = new SaveData { Seed = w.Seed, PlayerX = 3.5, PlayerZ = 4.5, Inventory = new() { ["log"] = 2, ["workbench"] = 1 } };
        var old = World.Restore(Shipped.Data, SaveSerializer.FromJson(SaveSerializer.ToJson(beforeCoop)));
        // Its position becomes the host's, and the host is online.
        Assert.Equal((3.5, 4.5, true), (old.Player.X, old.Player.Z, old.Host.Online));
        // Restore ends with 8 logs, more than the 2 listed beside the workbench entry.
        Assert.Equal(8, old.Inventory.Count("log"));

        var newer = json.Replace($"\"version\": {SaveSerializer.CurrentVersion}", $"\"version\": {SaveSerializer.CurrentVersion + 1}");
        // A version newer than the current one is refused with SaveFormatException.
        Assert.Throws<SaveFormatException>(() => SaveSerializer.FromJson(newer));
    }

    [Fact]
    public void JoinByKeyReclaimsTheBodyAndLeaveMarksItOffline()
    {
        var w = NewWorld();
        Assert.Equal(PlayerState.HostId, w.Join("host-key", "Ana").Id);
        // Other players arrive as a JoinCommand sent from SystemId, and Bia gets id 2.
        var events = Do(w, new JoinCommand("bia-key", "Bia"), PlayerState.SystemId);
        var bia = w.PlayerByKey("bia-key");
        Assert.Contains(events, e => e is PlayerJoined { Id: 2, Name: "Bia" });
        Assert.True(bia.Body.Tile.ManhattanDistance(w.Map.Spawn) <= 2);
        // The newcomer lands within two tiles of the spawn, but not on the host's tile.
        Assert.NotEqual(w.Player.Tile, bia.Body.Tile);

        bia.Inventory.Add("log", 4);
        Do(w, new LeaveCommand(bia.Id), PlayerState.SystemId);
        Assert.False(bia.Online);
        Assert.Equal(ActionError.None, Error(w, new HotbarAssignCommand(2, "log"), bia.Id));
        // A command from an offline player is not rejected, but it changes nothing.
        Assert.Null(bia.Hotbars.ActiveBar[2]);

        Assert.Same(bia, w.Join("bia-key", "Bia"));
        Assert.True(bia.Online);
        Assert.Equal(4, bia.Inventory.Count("log"));
        // Joining again with the same key returns the same PlayerState, online and with its bag
        // kept, and adds no player.
        Assert.Equal(2, w.Players.Count());
    }
}

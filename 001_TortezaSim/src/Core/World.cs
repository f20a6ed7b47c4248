using System;
using System.Collections.Generic;
using System.Linq;
using Torteza.Sim.Data;
using Torteza.Sim.Growth;
using Torteza.Sim.Kinetics;
using Torteza.Sim.Logistics;
using Torteza.Sim.Machines;
using Torteza.Sim.Save;
using Torteza.Sim.WorldGen;

namespace Torteza.Sim.Core;

/// <summary>
/// The whole game: tile map + buildings + player + inventory.
/// Nothing here knows about Godot. The client renders what this says.
/// </summary>
public sealed partial class World
{
    public GameData Data { get; }
    public Planet Planet { get; }
    public WorldMap Map { get; }
    public Progression Progression { get; }
    public KineticSystem Kinetics { get; }
    public MachineSystem Machines { get; }
    public BeltSystem Belts { get; }
    public BuildingMap Buildings { get; } = new();
    public Plants Plants { get; } = new();
    private PlayerState _actor;

    // Co-op: each player owns a body, a bag, a crafting queue and hotbars. Player 1 is the
    // host and is here from the start; guests join and leave by key. Machines, belts, plants and
    // the tile changes are shared - you build in the same world. Iteration stays in id order.
    private readonly List<(int PlayerId, Command)> _pending = [];
    private readonly List<SimEvent> _events = [];
    private readonly SortedDictionary<int, PlayerState> _players = [];

    public World(GameData data, ulong seed, Planet planet = Planet.Earth)
    {
        Data = data;
        Planet = planet;
        Map = new WorldMap(seed);
        Progression = new Progression(data);
        Kinetics = new KineticSystem(this);
        Machines = new MachineSystem(this);
        Belts = new BeltSystem(this);
        // The host always exists from construction, so Host and the PlayerState.HostId lookups
        // never miss.
        NewPlayer(PlayerState.HostId, "", "");
    }

    private int _nextPlayerId = 2;

    private PlayerState NewPlayer(int id, string key, string name)
    {
        var spawn = Map.Spawn;
        for (var i = 0; i < SpawnOffsets.Length; i++) // don't land in the water or on a machine
        {
            // Starting at id - 1 spreads players out. Player 2 tries (1, 1) first, and every
            // offset is tried before falling back to Map.Spawn itself.
            var candidate = Map.Spawn + SpawnOffsets[(id - 1 + i) % SpawnOffsets.Length];
            if (!Map.GetTile(candidate).IsWalkable || Buildings.IsOccupied(candidate)) continue;
            spawn = candidate;
            break;
        }
        var player = new PlayerState(id, key, name, new Player(spawn.X + 0.5, spawn.Z + 0.5));
        if (Data.Machines.ContainsKey("workbench")) player.Hotbars.Assign(0, "workbench");
        _players[id] = player;
        // A restored or explicit id pushes the counter past it, so NewPlayer never reuses an id.
        _nextPlayerId = Math.Max(_nextPlayerId, id + 1);
        return player;
    }

    private static readonly GridPos[] SpawnOffsets =
    [
        new(0, 0), new(1, 1), new(-1, 1), new(1, -1), new(-1, -1), new(2, 0), new(-2, 0), new(0, 2), new(0, -2),
    ];

    public IEnumerable<PlayerState> Players => _players.Values;
    public PlayerState PlayerById(int id) => _players.GetValueOrDefault(id);
    /// <summary>Who a key owns. Empty keys are the host's own singleplayer session.</summary>
    public PlayerState PlayerByKey(string key) => key.Length == 0 ? null : _players.Values.FirstOrDefault(p => p.Key == key);

    /// <summary>The host is always player 1, even when offline - there's just nobody to serve.</summary>
    public PlayerState Host => _players[PlayerState.HostId];
    /// <summary>The host's view of the world - UI, capture and the singleplayer path read these.</summary>
    public Player Player => Host.Body;
    public Inventory Inventory => Host.Inventory;
    public CraftQueue Crafting => Host.Crafting;
    public Hotbars Hotbars => Host.Hotbars;
    /// <summary>Whose command is being applied inside Step. Action logic reads per-player state
    /// through this, so every command is judged against its own sender.</summary>
    private PlayerState Me => _actor ?? Host;

    public IReadOnlyDictionary<GridPos, long> Regrowth => _regrowth;
    private readonly SortedDictionary<GridPos, long> _regrowth = new(Growth.GridPosComparer.Instance);
    public ulong Seed => Map.Seed;
    public long Tick { get; private set; }

    /// <summary>
    /// A recipe's work time in whole ticks - never zero, or nothing would ever finish. The one
    /// place that decides it, so harvesting, crafting and the machines all agree.
    /// </summary>
    public static long TicksOf(RecipeDef recipe) => Math.Max(1L, SimClock.SecondsToTicks(recipe.Seconds));

    /// <summary>Inputs run when ticked. Ordering is preserved, so replay is deterministic.</summary>
    /// <remarks>Server-side only: the command carries no player, and lands on the host.</remarks>
    public void Submit(Command command, int playerId = PlayerState.HostId) => _pending.Add((playerId, command));

    /// <summary>What happened, for the client to apply to its nodes.</summary>
    public IReadOnlyList<SimEvent> DrainEvents()
    {
        // An empty drain returns a shared empty array and doesn't allocate.
        if (_events.Count == 0) return Array.Empty<SimEvent>();
        var result = _events.ToArray();
        _events.Clear();
        return result;
    }

    internal void Emit(SimEvent e)
    {
        var by = _actor;
        // Events left at PlayerId 0 are stamped with the current actor. An explicit id is kept,
        // and with no actor it stays 0.
        _events.Add(by == null || e.PlayerId != 0 ? e : e with { PlayerId = by.Id });
    }

    /// <summary>Advance one tick: apply pending input, then simulate.</summary>
    public void Step()
    {
        // Tick advances before commands run, so anything stamped during this step, such as
        // regrowth or planting, records the new tick.
        Tick++;

        // Commands run in submission order, all before any movement. Join and leave therefore take
        // effect this same tick.
        foreach (var (playerId, command) in _pending) Apply(playerId, command);
        _pending.Clear();

        // SortedDictionary keeps players in id order every tick, so results don't depend on join
        // order.
        foreach (var p in _players.Values)
        {
            if (!p.Online) continue;
            _actor = p;
            p.Body.Step(Map);
            StepHarvest(p);
            p.Crafting.Step(this, p);
        }
        // Belts, machines and progression run with no actor, so their events keep PlayerId 0
        // unless they set one.
        _actor = null;
        Belts.Step();
        Machines.Step();
        Progression.Check(this);
    }

    private void Apply(int playerId, Command command)
    {
        if (playerId == PlayerState.SystemId) // server's own events - never through the wire
        {
            switch (command)
            {
                case JoinCommand join: Join(join.Key, join.Name); break;
                case LeaveCommand leave: Leave(leave.PlayerId); break;
            }
            return;
        }
        // Commands from unknown or offline players are dropped without a rejection event.
        if (!_players.TryGetValue(playerId, out var player) || !player.Online) return;
        _actor = player;
        var error = command switch
        {
            MoveCommand move => ApplyMove(move),
            HotbarAssignCommand a => ApplyHotbar(a),
            HotbarCycleCommand c => ApplyHotbarCycle(c),
            HarvestCommand harvest => ApplyHarvest(harvest),
            CraftCommand craft => ApplyCraft(craft),
            PlaceCommand place => ApplyPlace(place),
            RemoveCommand remove => ApplyRemove(remove),
            InsertCommand insert => ApplyInsert(insert),
            TakeCommand take => ApplyTake(take),
            SetRecipeCommand recipe => ApplySetRecipe(recipe),
            SetBeltFilterCommand filter => ApplySetBeltFilter(filter),
            PlantCommand plant => ApplyPlant(plant),
            FertilizeCommand fertilize => ApplyFertilize(fertilize),
            LaunchCommand launch => ApplyLaunch(launch),
            _ => ActionError.UnknownId,
        };
        // The rejection is emitted while _actor is still set, so it reaches the sender.
        if (error != ActionError.None) Emit(new ActionRejected(error));
        _actor = null;
    }

    private ActionError ApplyMove(MoveCommand cmd)
    {
        // A bad vector is ignored rather than rejected, and the previous input stays in force.
        if (!double.IsFinite(cmd.X) || !double.IsFinite(cmd.Z)) return ActionError.None;
        Me.Body.SetMoveInput(cmd.X, cmd.Z);
        Me.Body.SetSprint(cmd.Sprint);
        return ActionError.None;
    }

    private ActionError ApplyHotbar(HotbarAssignCommand cmd)
    {
        // A null id passes validation and goes through to Assign.
        if (cmd.Id != null && !Data.Items.ContainsKey(cmd.Id)) return ActionError.UnknownId;
        Me.Hotbars.Assign(cmd.Slot, cmd.Id);
        return ActionError.None;
    }

    private ActionError ApplyHotbarCycle(HotbarCycleCommand cmd)
    {
        Me.Hotbars.Cycle(Math.Clamp(cmd.Delta, -10, 10));
        return ActionError.None;
    }

    /// <summary>
    /// A client arriving. Its key reclaims its body and bag; an unknown key in a world that has
    /// never had a player takes the spawn slot; anyone else gets a fresh slot at the spawn point.
    /// </summary>
    public PlayerState Join(string key, string name)
    {
        // Matching key first. While the host's key is still empty, the first joiner takes over the
        // host. After that, every unknown key, empty included, gets a new player.
        var player = PlayerByKey(key) ?? (Host.Key.Length == 0 ? Host : null) ?? NewPlayer(_nextPlayerId, key, name);
        player.Key = key;
        player.Name = name;
        // Only a player coming back online is reset; joining again while online keeps movement and
        // harvest state.
        if (!player.Online) player.Body.Reset();
        player.Online = true;
        Emit(new PlayerJoined(player.Id, name));
        return player;
    }

    public void Leave(int playerId)
    {
        if (!_players.TryGetValue(playerId, out var player) || !player.Online) return;
        player.Online = false;
        player.Body.Reset();
        Emit(new PlayerLeft(player.Id, player.Name));
    }

    /// <summary>The connection's gone - so are its players. Machines keep running.</summary>
    public void DisconnectAll()
    {
        foreach (var player in _players.Values)
        {
            player.Online = false;
            player.Body.Reset();
        }
    }

    private ActionError ApplyHarvest(HarvestCommand cmd)
    {
        if (cmd.Target is not { } target)
        {
            Me.Body.StopHarvest();
            return ActionError.None;
        }
        var error = CanHarvest(target, out var recipe);
        if (error != ActionError.None)
        {
            Me.Body.StopHarvest();
            return error;
        }
        // Restarting on the tile already being harvested keeps its progress.
        Me.Body.StartHarvest(target, TicksOf(recipe));
        return ActionError.None;
    }

    private ActionError ApplyCraft(CraftCommand cmd)
    {
        var error = CanCraft(cmd.RecipeId);
        if (error != ActionError.None) return error;
        // The result can be ignored because CanCraft has just checked the same inputs.
        Me.Inventory.TryRemove(Data.Recipes[cmd.RecipeId].Inputs);
        Me.Crafting.Enqueue(cmd.RecipeId);
        return ActionError.None;
    }

    private ActionError ApplyPlace(PlaceCommand cmd)
    {
        var error = CanPlace(cmd.MachineId, cmd.Anchor, cmd.Facing);
        if (error != ActionError.None) return error;

        var machine = Data.Machines[cmd.MachineId];
        var (w, d) = Footprint.Size(machine, cmd.Facing);
        var origin = Footprint.Origin(cmd.Anchor, w, d);
        // Payment comes before the old machine's refund. CanPlace judged affordability without
        // that refund, so the old machine can never pay for its own upgrade.
        PayToBuild(machine.Cost, Me);

        // An upgrade takes the old machine's place outright: one item, one slot, and what it
        // was holding rides along - belt stock and all - just as remove and place would. It
        // also keeps the one-of-each rule honest: an upgrade can never be a second copy.
        var upgrading = UpgradeTarget(machine, origin, w, d);
        if (upgrading != null)
        {
            // Removed first so the new building can take the same tiles. It gets a new id, and the
            // detached states move over through Adopt.
            Buildings.Remove(upgrading);
            Me.Inventory.Add(Data.Machines[upgrading.MachineId].Cost);
            var belt = Belts.Detach(upgrading.Id);
            var state = Machines.Detach(upgrading.Id);
            var building = Buildings.Add(cmd.MachineId, origin, cmd.Facing, w, d);
            AttachState(building);
            if (belt != null) Belts.Adopt(building.Id, belt);
            if (state != null) Machines.Adopt(building.Id, state);
            Emit(new MachineUpgraded(building.Id, upgrading.MachineId, building.MachineId));
            Emit(new MachinePlaced(building.Id, building.MachineId));
            return ActionError.None;
        }

        var placed = Buildings.Add(cmd.MachineId, origin, cmd.Facing, w, d);
        AttachState(placed);
        Emit(new MachinePlaced(placed.Id, placed.MachineId));
        return ActionError.None;
    }

    private ActionError ApplyRemove(RemoveCommand cmd)
    {
        var building = Buildings.At(cmd.Tile);
        if (building == null) return ActionError.NoBuilding;
        // Any tile of a multi-tile footprint within reach is enough.
        if (!building.Tiles.Any(Me.Body.CanReach)) return ActionError.OutOfReach;
        Buildings.Remove(building);
        Me.Inventory.Add(Data.Machines[building.MachineId].Cost);
        var machine = Machines.Detach(building.Id);
        if (machine != null)
        {
            // What it was holding comes back - nothing built is ever lost to tidying up.
            foreach (var (item, count) in machine.Input) Me.Inventory.Add(item, count);
            foreach (var (item, count) in machine.Output) Me.Inventory.Add(item, count);
            foreach (var (item, count) in machine.Fuel) Me.Inventory.Add(item, count);
            // What it was working on comes back too - a half-built machine hands over its
            // materials, a half-cooked batch its ingredients.
            if (machine.RecipeId != null) Me.Inventory.Add(Data.Recipes[machine.RecipeId].Inputs);
        }
        var belt = Belts.Detach(building.Id);
        // Each belt item is one unit.
        if (belt != null) foreach (var carrying in belt.Items) Me.Inventory.Add(carrying.Item, 1);
        Emit(new MachineRemoved(building.MachineId));
        return ActionError.None;
    }

    private ActionError ApplyInsert(InsertCommand cmd)
    {
        var building = Buildings.At(cmd.Tile);
        if (building == null || Machines.StateOf(building.Id) is not { } machine) return ActionError.NoBuilding;
        if (!building.Tiles.Any(Me.Body.CanReach)) return ActionError.OutOfReach;
        var def = Data.Machines[building.MachineId];

        // The shared build queue is fed straight from a carrying player's bag - no depot trip.
        if (def.Delivery)
        {
            // Clamped to the bag and to what is still needed. With Count left at int.MaxValue, 8
            // in the bag and 5 needed, 5 are delivered.
            if (Progression.StillNeeded(cmd.Item) <= 0) return ActionError.NotAccepted;
            var delivered = Math.Min(Math.Min(cmd.Count, Me.Inventory.Count(cmd.Item)), Progression.StillNeeded(cmd.Item));
            if (delivered <= 0) return ActionError.MissingItems;
            Me.Inventory.TryRemove(cmd.Item, delivered);
            Progression.Deliver(cmd.Item, delivered);
            machine.Version++; // the machine draws - and renders - by how far along it is
            return ActionError.None;
        }

        if (def.Storage)
        {
            var stored = Math.Min(cmd.Count, Me.Inventory.Count(cmd.Item));
            if (stored <= 0) return ActionError.MissingItems;
            Me.Inventory.TryRemove(cmd.Item, stored);
            MachineSystem.Store(machine, cmd.Item, stored);
            return ActionError.None;
        }

        var slot = Machines.InputTarget(building, machine, cmd.Item);
        if (slot == null) return ActionError.NotAccepted;
        var room = MachineState.MaxStack - slot.GetValueOrDefault(cmd.Item);
        var moved = Math.Min(Math.Min(cmd.Count, room), Me.Inventory.Count(cmd.Item));
        // Room is tested before the bag, so a full machine reports MachineFull even to an
        // empty-handed player.
        if (room <= 0) return ActionError.MachineFull;
        if (moved <= 0) return ActionError.MissingItems;
        Me.Inventory.TryRemove(cmd.Item, moved);
        slot[cmd.Item] = slot.GetValueOrDefault(cmd.Item) + moved;
        machine.Version++;
        return ActionError.None;
    }

    private ActionError ApplyTake(TakeCommand cmd)
    {
        var building = Buildings.At(cmd.Tile);
        if (building == null || Machines.StateOf(building.Id) is not { } machine) return ActionError.NoBuilding;
        if (!building.Tiles.Any(Me.Body.CanReach)) return ActionError.OutOfReach;
        // Every listed slot is emptied in full into the bag; there is no partial take.
        var taken = cmd.Inputs ? new[] { machine.InputItems, machine.FuelItems } : new[] { machine.OutputItems };
        if (taken.All(slots => slots.Count == 0)) return ActionError.NothingToTake;
        foreach (var slots in taken)
        {
            foreach (var (item, count) in slots) Me.Inventory.Add(item, count);
            slots.Clear();
        }
        machine.Version++;
        return ActionError.None;
    }

    /// <summary>Set or clear one filter slot on a smart belt within reach. Item filters are
    /// validated; the two pseudo-filters are wiring values themselves.</summary>
    private ActionError ApplySetBeltFilter(SetBeltFilterCommand cmd)
    {
        if (Buildings.At(cmd.Tile) is not { } building || !Data.Machines[building.MachineId].Smart) return ActionError.NoBuilding;
        if (!building.Tiles.Any(Me.Body.CanReach)) return ActionError.OutOfReach;
        // The slot is range-checked before the filter value is validated.
        if (cmd.Slot is < 0 or >= BeltFilter.Slots) return ActionError.UnknownId;
        var splitter = Data.Machines[building.MachineId].BeltKind == BeltKind.Splitter;
        // Machine ids are refused as filters even though they appear in Items. Overflow is
        // accepted only on a splitter.
        var ok = cmd.Filter is BeltFilter.Any or BeltFilter.None || (cmd.Filter == BeltFilter.Overflow && splitter) || (Data.Items.ContainsKey(cmd.Filter) && !Data.Machines.ContainsKey(cmd.Filter));
        if (!ok) return ActionError.UnknownId;
        Belts.Ensure(building.Id).FilterSlots[cmd.Slot] = cmd.Filter;
        return ActionError.None;
    }

    private ActionError ApplySetRecipe(SetRecipeCommand cmd)
    {
        var building = Buildings.At(cmd.Tile);
        if (building == null || Machines.StateOf(building.Id) is not { } machine) return ActionError.NoBuilding;
        if (!building.Tiles.Any(Me.Body.CanReach)) return ActionError.OutOfReach;
        if (cmd.RecipeId is { } id)
        {
            if (!Data.Recipes.TryGetValue(id, out var recipe) || recipe.Machine != building.MachineId) return ActionError.UnknownId;
            if (!Progression.IsUnlocked(id)) return ActionError.NotUnlocked;
        }
        // Re-selecting the current recipe is a no-op and keeps whatever is loaded.
        if (machine.SelectedRecipeId == cmd.RecipeId) return ActionError.None;
        // Handing back what was loaded, since that work - not yet done - is abandoned.
        foreach (var (item, count) in machine.Input) Me.Inventory.Add(item, count);
        machine.InputItems.Clear();
        if (machine.RecipeId != null) Me.Inventory.Add(Data.Recipes[machine.RecipeId].Inputs);
        machine.RecipeId = null;
        machine.Progress = 0;
        machine.SelectedRecipeId = cmd.RecipeId;
        machine.Version++;
        return ActionError.None;
    }

    /// <summary>Creates whatever per-building state this machine keeps.</summary>
    private void AttachState(Building b)
    {
        if (Machines.HasState(b.MachineId)) Machines.Ensure(b.Id);
        if (Data.Machines[b.MachineId].IsBelt) Belts.Ensure(b.Id);
    }

    private ActionError ApplyLaunch(LaunchCommand cmd)
    {
        var pad = Buildings.At(cmd.Tile);
        if (pad == null || !Data.Machines[pad.MachineId].Delivery) return ActionError.NoBuilding;
        if (!pad.Tiles.Any(Me.Body.CanReach)) return ActionError.OutOfReach;
        if (!Progression.ReadyToLaunch(this)) return ActionError.NotReady;
        // Read before Complete, which may advance the chapter.
        var won = Progression.CurrentChapterId;
        Progression.Complete(this);
        Emit(new Launched(won));
        return ActionError.None;
    }

    /// <summary>
    /// Anyone may upgrade anyone's machine - there's no ownership to check - as long as both
    /// share the family and the footprint, and it isn't the same machine. A replacement of
    /// another size is refused rather than silently shedding the slots the old one was using.
    /// </summary>
    private Building UpgradeTarget(MachineDef machine, GridPos origin, int w, int d)
    {
        // Only an exact match counts: same origin, width and depth.
        if (Buildings.At(origin) is not { } old || old.Origin != origin || old.Width != w || old.Depth != d) return null;
        var oldDef = Data.Machines[old.MachineId];
        // Same family, different machine. Re-placing the identical machine over itself is not an
        // upgrade.
        if (oldDef.FamilyId != machine.FamilyId || old.MachineId == machine.Id) return null;
        return old;
    }

    private ActionError ApplyPlant(PlantCommand cmd)
    {
        var error = CanPlant(cmd.Tile, cmd.ItemId);
        if (error != ActionError.None) return error;
        Me.Inventory.TryRemove(cmd.ItemId); // one seed, one plot
        PlantAt(cmd.Tile, cmd.ItemId);
        return ActionError.None;
    }

    /// <summary>The world-side consequence of a sowing - rules, never checks. An item that declares
    /// its own sow behaviour (a crop) goes through the growth protocol; anything else is a tree the
    /// old way. Exposed so tests can sow without setting up inventories.</summary>
    internal void PlantAt(GridPos tile, string itemId)
    {
        if (Data.Items[itemId].Sow is { } sow)
        {
            // A crop keeps the tile - its feature is the sown feature the whole time, and the harvest
            // regrowth clock times the waiting between cuts. No plant state: tile + item + clock IS
            // the plant.
            Map.SetFeature(tile, sow.Feature);
            // The sow tick starts the regrowth clock, so a fresh crop reads NotGrown until
            // RegrowSeconds pass.
            _regrowth[tile] = Tick;
        }
        else
        {
            // A sapling keeps its own growth record, from the tick it went in.
            Map.SetFeature(tile, Feature.Plant);
            Plants.Add(tile, new PlantState(itemId, Tick));
        }
        Emit(new Planted(tile, itemId));
    }

    private ActionError ApplyFertilize(FertilizeCommand cmd)
    {
        var error = CanFertilize(cmd.Tile, cmd.ItemId);
        if (error != ActionError.None) return error;
        Me.Inventory.TryRemove(cmd.ItemId); // one dose
        FertilizeAt(cmd.Tile, cmd.ItemId);
        return ActionError.None;
    }

    /// <summary>Adding a growth credit to one plant - never past maturity.</summary>
    internal void FertilizeAt(GridPos tile, string itemId)
    {
        // .Value assumes a plant is there; the fertilize path checks that first with CanFertilize.
        var plant = Plants.At(tile).Value;
        var profile = Plants.ProfileOf(Data.Items[plant.ItemId].Plant);
        var creditTicks = SimClock.SecondsToTicks(Data.Items[itemId].Fertilizer.Seconds);
        // The planted tick moves back by the credit, but never further than exact maturity.
        // Planted at 100 with a 200-tick credit, now 250, 300 to mature: max(-100, -50) gives -50,
        // which is mature right now.
        var planted = Math.Max(plant.PlantedTick - creditTicks, Tick - profile.TicksToMature);
        Plants.SetPlantedTick(tile, planted);
        Emit(new Fertilized(tile));
    }

    // --- plant rules -------------------------------------------------------

    /// <summary>Placed-and-waiting plants. A crop tile is none of these: what's there is the item
    /// itself, not a system the world has to keep - let it go and the ground is just ground.</summary>
    internal bool Growing(GridPos tile) => Plants.At(tile) is { } plant && PlantStage(tile) is not GrowthStage.Mature;

    public ActionError CanPlant(GridPos tile, string itemId, PlayerState by = null)
    {
        var me = by ?? Me;
        if (!Data.Items.TryGetValue(itemId, out var seed) || !seed.IsPlantable) return ActionError.NotPlantable;
        if (!me.Body.CanReach(tile)) return ActionError.OutOfReach;
        var soil = CanPlantTile(tile, seed);
        if (soil != ActionError.None) return soil;
        if (me.Inventory.Count(itemId) < 1) return ActionError.MissingItems;
        return ActionError.None;
    }

    /// <summary>Whether <paramref name="item"/> could take this tile - terrain and what's on it, with
    /// no one's hand or bag in the way. The one place the soil rule lives, so the client's placement
    /// ghost and apply can never disagree.</summary>
    public ActionError CanPlantTile(GridPos tile, ItemDef item)
    {
        var here = Map.GetTile(tile);
        // Buildings are checked before features, so an occupied tile reports Occupied.
        if (Buildings.IsOccupied(tile)) return ActionError.Occupied;
        if (here.Feature != Feature.None) return ActionError.Blocked;
        if (item.Sow is { })
            return here.Terrain is Terrain.Water or Terrain.River ? ActionError.None : ActionError.NeedsWater;
        return here.Terrain is Terrain.Grass or Terrain.Mud ? ActionError.None : ActionError.BadSoil;
    }

    public ActionError CanFertilize(GridPos tile, string itemId, PlayerState by = null)
    {
        var me = by ?? Me;
        if (!Data.Items.TryGetValue(itemId, out var item) || item.Fertilizer == null) return ActionError.NotPlantable;
        if (Plants.At(tile) is not { } plant) return ActionError.NothingToFertilize;
        if (!me.Body.CanReach(tile)) return ActionError.OutOfReach;
        if (PlantStage(tile) is GrowthStage.Mature) return ActionError.AlreadyGrown;
        if (me.Inventory.Count(itemId) < 1) return ActionError.MissingItems;
        return ActionError.None;
    }

    /// <summary>Null until something is planted there.</summary>
    public GrowthStage? PlantStage(GridPos tile)
    {
        if (Plants.At(tile) is not { } plant) return null;
        return Growth.Growth.StageAt(plant.PlantedTick, Tick, Plants.ProfileOf(Data.Items[plant.ItemId].Plant));
    }

    /// <summary>0..1 to the next stage; 0 if nothing is there.</summary>
    public double PlantProgress(GridPos tile)
    {
        if (Plants.At(tile) is not { } plant) return 0;
        return Growth.Growth.ProgressAt(plant.PlantedTick, Tick, Plants.ProfileOf(Data.Items[plant.ItemId].Plant));
    }

    /// <summary>Seconds remaining to maturity; 0 if nothing is there or it's grown.</summary>
    public double SecondsToMature(GridPos tile)
    {
        if (Plants.At(tile) is not { } plant) return 0;
        var profile = Plants.ProfileOf(Data.Items[plant.ItemId].Plant);
        return SimClock.TicksToSeconds(Math.Max(0, plant.PlantedTick + profile.TicksToMature - Tick));
    }

    /// <summary>
    /// A tile with no clock entry is ready: 0 ticks left.
    /// </summary>
    private long RegrowLeftTicks(GridPos tile, RecipeDef recipe) =>
        _regrowth.TryGetValue(tile, out var harvested)
            ? Math.Max(0, harvested + SimClock.SecondsToTicks(recipe.RegrowSeconds) - Tick)
            : 0;

    /// <summary>0..1 to usable again; 1 when it was never cut back.</summary>
    public double RegrowProgress(GridPos tile)
    {
        var recipe = Data.HarvestRecipe(Map.GetTile(tile).Feature);
        if (recipe == null || recipe.RegrowSeconds <= 0 || !_regrowth.ContainsKey(tile)) return 1;
        var total = SimClock.SecondsToTicks(recipe.RegrowSeconds);
        // Max(1, …) keeps a RegrowSeconds that rounds to 0 ticks from dividing by zero.
        return 1 - (double)RegrowLeftTicks(tile, recipe) / Math.Max(1, total);
    }

    /// <summary>Seconds left on the regrowth clock; 0 if ready.</summary>
    public double RegrowSecondsLeft(GridPos tile)
    {
        var recipe = Data.HarvestRecipe(Map.GetTile(tile).Feature);
        return recipe == null || recipe.RegrowSeconds <= 0 ? 0 : SimClock.TicksToSeconds(RegrowLeftTicks(tile, recipe));
    }

    public bool NearCraftingStation(PlayerState by = null)
    {
        var me = (by ?? Me).Body;
        // Any crafting machine counts, as long as any tile of it is within reach.
        return Buildings.All.Any(b => Data.Machines[b.MachineId].Crafting && b.Tiles.Any(me.CanReach));
    }

    public ActionError CanHarvest(GridPos tile, out RecipeDef recipe, PlayerState by = null)
    {
        var me = by ?? Me;
        var error = Harvestable(tile, out recipe);
        if (error != ActionError.None) return error;
        if (!me.Body.CanReach(tile)) return ActionError.OutOfReach;
        return ActionError.None;
    }

    // Harvestability for machines - no reach, they work from where they stand.

    /// <summary>What a harvester would get here: the cut, or a plant somewhere to gather from.
    /// One-shot drops regrow on the tile's own clock, same as the hand's.</summary>
    public RecipeDef MachineHarvestable(GridPos tile) =>
        Harvestable(tile, out var recipe) == ActionError.None && (recipe.Depletes || recipe.RegrowSeconds > 0) ? recipe : null;

    /// <summary>What a miner would get here: tiles the hand can't take - but never a plant,
    /// so the two jobs can't race each other to the same spot forever.</summary>
    public RecipeDef MachineMineable(GridPos tile) =>
        Harvestable(tile, out var recipe) == ActionError.None && recipe != null && !recipe.Depletes && recipe.RegrowSeconds <= 0 ? recipe : null;

    /// <summary>What this machine's kind would take from the tile - a collector's job. A miner
    /// works the ground that doesn't grow back; every other kind gathers what depletes or regrows.</summary>
    public RecipeDef MachineCollectable(GridPos tile, FarmKind kind) =>
        kind == FarmKind.Mine ? MachineMineable(tile) : MachineHarvestable(tile);

    /// <summary>Trees once planted, dropped berry sprigs, a wild plant grown back, a crop
    /// mid-growth - and nothing in every case until it's grown. One answer for the hand and the
    /// harvester both.</summary>
    private ActionError Harvestable(GridPos tile, out RecipeDef recipe)
    {
        var feature = Map.GetTile(tile).Feature;
        // A planted sapling harvests with the tree recipe, and only once it is mature.
        if (feature == Feature.Plant)
        {
            recipe = Data.HarvestRecipe(Feature.Tree);
            if (recipe == null) return ActionError.NothingToHarvest;
            if (PlantStage(tile) is not GrowthStage.Mature) return ActionError.NotGrown;
        }
        else recipe = Data.HarvestRecipe(feature);
        if (recipe == null) return ActionError.NothingToHarvest;
        // Only a tile that was actually cut back holds the clock. A drop regrows there; a crop
        // goes back to sowing - same rule, and the grown thing itself is the feature, so there's no
        // tile to fall back to.
        if (recipe.RegrowSeconds > 0 && RegrowLeftTicks(tile, recipe) > 0) return ActionError.NotGrown;
        if (!Progression.IsUnlocked(recipe.Id)) return ActionError.NotUnlocked;
        return ActionError.None;
    }

    /// <summary>The machines a build can draw from for that player, closest first - nearest
    /// factory to the site, not to the spawn. Ties keep building order.</summary>
    public List<Building> SupplyStores(PlayerState by = null)
    {
        var me = by ?? Me;
        var reach = new List<(Building Building, double Distance)>();
        foreach (var b in Buildings.All)
        {
            var radius = Data.Machines[b.MachineId].SupplyRadius;
            // A radius of 0 means the machine never supplies. A negative radius skips the distance
            // test below, so it reaches anywhere.
            if (radius == 0 || Machines.StateOf(b.Id) == null) continue;
            // To the rectangle, not its origin corner - a wide machine's span is what counts.
            var dx = Math.Max(0, Math.Max(b.Origin.X - me.Body.X, me.Body.X - (b.Origin.X + b.Width)));
            var dz = Math.Max(0, Math.Max(b.Origin.Z - me.Body.Z, me.Body.Z - (b.Origin.Z + b.Depth)));
            var d2 = dx * dx + dz * dz;
            if (radius > 0 && d2 > radius * radius) continue;
            reach.Add((b, d2));
        }
        // Distances are compared squared, which keeps the order. Ties go to the lower building id.
        return reach.OrderBy(x => x.Distance).ThenBy(x => x.Building.Id).Select(x => x.Building).ToList();
    }

    public int AvailableToBuild(string item, PlayerState by = null)
    {
        var me = by ?? Me;
        var n = me.Inventory.Count(item);
        foreach (var store in SupplyStores(me))
            n += Machines.StateOf(store.Id).Output.GetValueOrDefault(item);
        return n;
    }

    /// <summary>Whether the bag and the stores in reach together cover the cost.</summary>
    public bool CanAffordToBuild(IEnumerable<ItemStack> cost, PlayerState by = null)
    {
        var me = by ?? Me;
        return cost.GroupBy(c => c.Item).All(g => AvailableToBuild(g.Key, me) >= g.Sum(c => c.Count));
    }

    /// <summary>The bag first, then the stores. Caller has checked.</summary>
    private void PayToBuild(IReadOnlyCollection<ItemStack> cost, PlayerState me)
    {
        var stores = SupplyStores(me);
        foreach (var stack in cost)
        {
            // Each item is taken from the bag first, and any remainder from the stores, closest
            // first.
            var fromBag = Math.Min(stack.Count, me.Inventory.Count(stack.Item));
            if (fromBag > 0) me.Inventory.TryRemove(stack.Item, fromBag);
            var need = stack.Count - fromBag;
            foreach (var store in stores)
            {
                if (need == 0) break;
                var state = Machines.StateOf(store.Id);
                var take = Math.Min(need, state.Output.GetValueOrDefault(stack.Item));
                if (take == 0) continue;
                MachineSystem.Take(state.OutputItems, stack.Item, take);
                state.Version++;
                need -= take;
            }
        }
    }

    public IEnumerable<MachineDef> BuildableMachines() => Data.Machines.Values.Where(m => Progression.IsUnlocked(m.Id));

    public IEnumerable<RecipeDef> CraftableRecipes() => Data.Recipes.Values.Where(r =>
        r.Machine == MachineIds.Hand && r.Harvest == null && Progression.IsUnlocked(r.Id));

    public ActionError CanPlace(string machineId, GridPos anchor, Direction facing, PlayerState by = null)
    {
        var me = by ?? Me;
        if (!Data.Machines.TryGetValue(machineId, out var machine)) return ActionError.UnknownId;
        if (!Progression.IsUnlocked(machineId)) return ActionError.NotUnlocked;
        if (!CanAffordToBuild(machine.Cost, me)) return ActionError.MissingItems;
        // Unique is checked against every existing copy before the upgrade check.
        if (machine.Unique && Buildings.CountOf(machineId) > 0) return ActionError.Unique;
        var (w, d) = Footprint.Size(machine, facing);
        var origin = Footprint.Origin(anchor, w, d);
        var tiles = Footprint.Tiles(origin, w, d).ToList();
        if (!tiles.Any(me.Body.CanReach)) return ActionError.OutOfReach;
        var upgrading = UpgradeTarget(machine, origin, w, d);
        // An upgrade skips the tile checks, since the old machine is what occupies those tiles.
        if (upgrading != null) return ActionError.None;
        foreach (var t in tiles)
        {
            if (Buildings.IsOccupied(t)) return ActionError.Occupied;
            var tile = Map.GetTile(t);
            // Water blocks every placement kind; river is left to each Placement rule below.
            if (tile.Feature != Feature.None || tile.Terrain == Terrain.Water) return ActionError.Blocked;
        }
        return machine.Placement switch
        {
            Placement.Land when tiles.Any(t => Map.GetTile(t).Terrain == Terrain.River) => ActionError.NeedsLand,
            Placement.River when Map.GetTile(anchor).Terrain != Terrain.River => ActionError.NeedsRiver,
            Placement.Shore when tiles.Any(t => Map.GetTile(t).Terrain == Terrain.River) => ActionError.NeedsLand,
            Placement.Shore when !FarmSystem.Area(origin, w, d, 1).Any(t =>
                (t.X >= origin.X && t.X < origin.X + w || t.Z >= origin.Z && t.Z < origin.Z + d)
                && Map.GetTile(t).Terrain is Terrain.Water or Terrain.River) => ActionError.NeedsShore,
            _ => ActionError.None,
        };
    }

    private void StepHarvest(PlayerState p)
    {
        if (p.Body.HarvestTarget is not { } tile) return;
        // Reach and harvestability are re-checked every tick, so walking away or a locked recipe
        // cancels the work.
        if (CanHarvest(tile, out var recipe, p) != ActionError.None) { p.Body.StopHarvest(); return; }
        if (!p.Body.TickHarvest()) return;

        // The bag is paid before HarvestTile clears or clocks the tile.
        p.Inventory.Add(recipe.Outputs);
        p.Body.StopHarvest();
        HarvestTile(tile, recipe);
    }

    /// <summary>The world-side consequence of any harvest, by either route. A depleting harvest
    /// clears the tile and any plant on it; a regrowing one starts the tile's clock.</summary>
    internal void HarvestTile(GridPos tile, RecipeDef recipe)
    {
        // Depletion takes precedence. A recipe that both depletes and has RegrowSeconds never
        // starts a clock.
        if (recipe.Depletes)
        {
            Map.SetFeature(tile, Feature.None);
            Plants.Remove(tile);
        }
        else if (recipe.RegrowSeconds > 0)
        {
            _regrowth[tile] = Tick;
        }
        Emit(new Harvested(tile, recipe.Id));
    }

    // --- Save --------------------------------------------------------------

    public SaveData Capture() => new()
    {
        Seed = Seed,
        Planet = Planet,
        Tick = Tick,
        Changes = Map.Changes.Select(kv => new FeatureChange(kv.Key.X, kv.Key.Z, kv.Value)).ToList(),
        Buildings = Buildings.All.Select(CaptureBuilding).ToList(),
        NextBuildingId = Buildings.NextId,
        Chapter = Progression.CurrentChapterId,
        Players = _players.Values.Select(CapturePlayer).ToList(),
        NextPlayerId = _nextPlayerId,
        Delivered = new Dictionary<string, int>(Progression.Delivered),
        Plants = Plants.All.Select(kv => new PlantSave(kv.Key.X, kv.Key.Z, kv.Value.ItemId, kv.Value.PlantedTick)).ToList(),
        // The cut-back stand: one tile with a clock, whatever the drop.
        Regrowth = _regrowth
            .Where(kv => RegrowSecondsLeft(kv.Key) > 0)
            .Select(kv => new RegrowthSave(kv.Key.X, kv.Key.Z, kv.Value))
            .ToList(),
    };

    private static PlayerSave CapturePlayer(PlayerState p) => new(p.Id, p.Key, p.Name, p.Body.X, p.Body.Z)
    {
        Online = p.Online,
        Inventory = new Dictionary<string, int>(p.Inventory.Items),
        CraftQueue = p.Crafting.Jobs.Select(j => new CraftJobSave(j.RecipeId, j.Progress)).ToList(),
        Hotbars = Enumerable.Range(0, Hotbars.MaxBars).Select(i => p.Hotbars.Bar(i).ToList()).ToList(),
        HotbarsUnlocked = p.Hotbars.Unlocked,
        ActiveHotbar = p.Hotbars.Active,
        Body = p.Body.CaptureBody(),
    };

    private BuildingSave CaptureBuilding(Building b)
    {
        // Belts and machines keep a cursor/mid-action state that matters, so their runtime state
        // gets their own fields; everything else is small enough to drop on reload. Belt filters
        // get kept too.
        var save = new BuildingSave(b.MachineId, b.Origin.X, b.Origin.Z, b.Facing) { Id = b.Id };
        // A belt whose filters are all Any counts as unfiltered and saves no filter array.
        var filtered = Belts.StateOf(b.Id) is { } ts && ts.Filters.Any(f => f != BeltFilter.Any);
        // A belt with content returns here, so the machine fields below are never written for that
        // building.
        if (Belts.StateOf(b.Id) is { } belt && (belt.Items.Count > 0 || belt.Cursor != 0 || filtered))
            return save with
            {
                BeltItems = belt.Items.Count > 0 ? belt.Items.Select(i => new BeltItemSave(i.Item, i.Pos)).ToList() : null,
                BeltCursor = belt.Cursor,
                BeltFilters = filtered ? belt.Filters.ToArray() : null,
            };
        if (Machines.StateOf(b.Id) is not { } m) return save;
        return save with
        {
            Input = new Dictionary<string, int>(m.Input),
            Output = new Dictionary<string, int>(m.Output),
            Fuel = m.Fuel.Count > 0 ? new Dictionary<string, int>(m.Fuel) : null,
            RecipeId = m.RecipeId,
            Progress = m.Progress,
            SelectedRecipeId = m.SelectedRecipeId,
            BurnTicks = m.BurnTicks,
            BurnTotal = m.BurnTotal,
            OutputCursor = m.OutputCursor,
            TargetX = m.Target?.X,
            TargetZ = m.Target?.Z,
        };
    }

    public static World Restore(GameData data, SaveData save)
    {
        // The constructor already creates the host, so the loop below finds player 1 rather than
        // making a new one.
        var world = new World(data, save.Seed, save.Planet) { Tick = save.Tick };

        foreach (var c in save.Changes) world.Map.SetFeature(new GridPos(c.X, c.Z), c.Feature);
        world.Progression.CurrentChapterId = save.Chapter;
        // Saves from before co-op had one player in them - the host's - recreated as such.
        var people = save.Players.Count > 0
            ? save.Players
            : [new PlayerSave(PlayerState.HostId, "", "", save.PlayerX, save.PlayerZ)
                {
                    Online = true,
                    Inventory = save.Inventory,
                    CraftQueue = save.CraftQueue,
                    Hotbars = save.Hotbars,
                    HotbarsUnlocked = save.HotbarsUnlocked,
                    ActiveHotbar = save.ActiveHotbar,
                }];
        foreach (var ps in people.OrderBy(p => p.Id))
        {
            // Ids below 1 are skipped, which includes the system id if it ever appears.
            if (ps.Id < 1) continue;
            var player = world.PlayerById(ps.Id) ?? world.NewPlayer(ps.Id, ps.Key, ps.Name);
            player.Key = ps.Key;
            player.Name = ps.Name;
            player.Online = ps.Online;
            // Teleport comes first so that RestoreBody's saved Prev position overrides the one
            // Teleport sets.
            player.Body.Teleport(ps.X, ps.Z);
            if (ps.Body is { } body) player.Body.RestoreBody(body);
            RestoreOwned(data, player, ps);
        }
        // Takes the larger of the loaded ids and the saved counter, so no id is handed out twice.
        world._nextPlayerId = Math.Max(world._nextPlayerId, save.NextPlayerId);

        foreach (var b in save.Buildings)
        {
            if (!data.Machines.TryGetValue(b.MachineId, out var def)) continue;
            var (w, d) = Footprint.Size(def, b.Facing);
            // Buildings keep their saved ids, which belt and machine states are keyed by.
            var building = world.Buildings.Add(b.MachineId, new GridPos(b.X, b.Z), b.Facing, w, d, b.Id);
            world.AttachState(building);
            // Items with unknown ids are dropped, and positions are clamped to [0,
            // BeltSystem.Length].
            foreach (var item in b.BeltItems ?? []) if (data.Items.ContainsKey(item.Item)) world.Belts.TryInsert(building.Id, item.Item, Math.Clamp(item.Pos, 0, BeltSystem.Length));
            if (b.BeltCursor != 0 && world.Belts.StateOf(building.Id) is { } belt) belt.Cursor = b.BeltCursor;
            if (b.BeltFilters is { } filters && def.Smart)
            {
                var ts = world.Belts.Ensure(building.Id);
                for (var i = 0; i < Math.Min(filters.Length, BeltFilter.Slots); i++)
                    ts.FilterSlots[i] = filters[i] is BeltFilter.None or BeltFilter.Overflow || data.Items.ContainsKey(filters[i] ?? "") ? filters[i] : BeltFilter.Any;
            }
            if (!world.Machines.HasState(b.MachineId)) continue;
            var state = world.Machines.Ensure(building.Id);
            foreach (var (item, count) in b.Input ?? []) if (data.Items.ContainsKey(item)) state.InputItems[item] = count;
            foreach (var (item, count) in b.Output ?? []) if (data.Items.ContainsKey(item)) state.OutputItems[item] = count;
            foreach (var (item, count) in b.Fuel ?? []) if (data.Items.ContainsKey(item)) state.FuelItems[item] = count;
            state.BurnTicks = b.BurnTicks;
            state.BurnTotal = b.BurnTotal;
            state.OutputCursor = b.OutputCursor;
            if (def.Farm != null)
            {
                if (b is { TargetX: { } tx, TargetZ: { } tz }) state.Target = new GridPos(tx, tz);
                // Farm machines keep progress on their target even with no recipe running.
                state.Progress = b.Progress;
            }
            if (b.RecipeId != null && data.Recipes.ContainsKey(b.RecipeId))
            {
                state.RecipeId = b.RecipeId;
                // A running recipe's progress overrides the farm progress set above.
                state.Progress = b.Progress;
            }
            // The chosen recipe, else the one that was running.
            var chosen = b.SelectedRecipeId ?? b.RecipeId;
            // A chosen recipe only survives if it still belongs to this machine.
            if (chosen != null && data.Recipes.TryGetValue(chosen, out var recipe) && recipe.Machine == b.MachineId)
                state.SelectedRecipeId = chosen;
        }

        foreach (var p in save.Plants)
        {
            var tile = new GridPos(p.X, p.Z);
            // Only plantable items keep a growth record, and only where the plant tile survived.
            if (!data.Items.TryGetValue(p.ItemId, out var sown) || sown.Plant == null) continue;
            // Runs after the saved feature changes are applied, so it sees the restored tiles.
            if (world.Map.GetTile(tile).Feature != Feature.Plant) continue;
            world.Plants.Add(tile, new PlantState(p.ItemId, p.PlantedTick));
        }

        foreach (var r in save.Regrowth) world._regrowth[new GridPos(r.X, r.Z)] = r.HarvestedTick;

        // Older saves could keep saplings and stumps under buildings - cleared now.
        if (save.Version < 7)
            foreach (var b in world.Buildings.All)
                foreach (var t in b.Tiles)
                    if (world.Map.GetTile(t).Feature is Feature.Plant) world.Map.SetFeature(t, Feature.None);

        // A saved Plant tile with no growth record behind it walks as open ground.
        foreach (var (tile, feature) in world.Map.Changes.ToList())
            if (feature == Feature.Plant && world.Plants.At(tile) == null) world.Map.SetFeature(tile, Feature.None);

        // Set after every saved building is re-added under its own id.
        world.Buildings.NextId = save.NextBuildingId;
        world.Progression.RestoreDelivered(
            save.Delivered.Where(kv => data.Items.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));
        return world;
    }

    /// <summary>A player's bag and their crafting queue, with drops from since-removed defs
    /// thrown away on load as usual.</summary>
    private static void RestoreOwned(GameData data, PlayerState p, PlayerSave ps)
    {
        foreach (var (item, count) in ps.Inventory)
        {
            if (!data.Items.ContainsKey(item)) continue;
            // An older save held placed machines in the bag - give the materials back instead.
            if (data.Machines.TryGetValue(item, out var machine))
                for (var n = 0; n < count; n++) p.Inventory.Add(machine.Cost);
            else p.Inventory.Add(item, count);
        }
        foreach (var job in ps.CraftQueue)
            if (data.Recipes.ContainsKey(job.RecipeId)) p.Crafting.Enqueue(job.RecipeId, job.Progress);
        if (ps.Hotbars is { Count: > 0 } bars)
            p.Hotbars.Load(bars.Select(bar => (IReadOnlyList<string>)bar.Select(id =>
                id != null && data.Items.ContainsKey(id) ? id : null).ToList()).ToList(),
                ps.HotbarsUnlocked, ps.ActiveHotbar);
    }
}

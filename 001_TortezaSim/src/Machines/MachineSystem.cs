using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Kinetics;

namespace Torteza.Sim.Machines;

/// <summary>What one processor building is up to. Inputs/output/fuel belong here rather than on a Building.</summary>
public sealed class MachineState
{
    /// <summary>Inventory cap per item type, at every one of a machine's slots.</summary>
    public const int MaxStack = 64;

    /// <summary>
    /// Ordinal-sorted keys make every walk over an inventory deterministic, including fuel lighting
    /// and output pushes.
    /// </summary>
    internal readonly SortedDictionary<string, int> InputItems = new(StringComparer.Ordinal);
    internal readonly SortedDictionary<string, int> OutputItems = new(StringComparer.Ordinal);
    internal readonly SortedDictionary<string, int> FuelItems = new(StringComparer.Ordinal);

    /// <summary>
    /// Read-only views for outside code. Only the simulation writes through the internal
    /// dictionaries.
    /// </summary>
    public IReadOnlyDictionary<string, int> Input => InputItems;
    public IReadOnlyDictionary<string, int> Output => OutputItems;
    public IReadOnlyDictionary<string, int> Fuel => FuelItems;

    /// <summary>Ticks of fuel left in the burner.</summary>
    public long BurnTicks { get; internal set; }

    /// <summary>The ticks the last lit fuel item gave, for the gauge's denominator.</summary>
    public long BurnTotal { get; internal set; }

    /// <summary>The recipe the player wants this machine to make; null until one is picked.</summary>
    public string? SelectedRecipeId { get; internal set; }

    /// <summary>The recipe the simulation has actually locked in, or null while waiting on inputs or output space.</summary>
    public string? RecipeId { get; internal set; }

    /// <summary>Ticks worked so far on the locked-in recipe.</summary>
    public long Progress { get; internal set; }

    /// <summary>Bumped whenever an inventory changes, so a watching panel re-reads only then.</summary>
    public int Version { get; internal set; }

    /// <summary>Where the next pickup looks first, rotating over successes so no slot is starved.</summary>
    internal int OutputCursor { get; set; }

    /// <summary>The cell a farm is mid-action on; stored, like the processors' Progress, rather than re-picked per frame.</summary>
    public GridPos? Target { get; internal set; }
}

/// <summary>
/// Machines, farms included: pick a recipe, take the inputs,
/// wait it out, collect the outputs. While there is no power it waits, and
/// the saved progress survives.
/// </summary>
public sealed class MachineSystem
{
    private readonly World _world;
    private readonly FarmSystem _farms;
    private readonly Dictionary<int, MachineState> _states = [];

    public MachineSystem(World world)
    {
        _world = world;
        _farms = new FarmSystem(world);
    }

    /// <summary>True for the machines that have a recipe picker at all.</summary>
    public bool IsProcessor(string machineId)
        => _world.Data.Recipes.Values.Any(r => r.Machine == machineId);

    public MachineState? StateOf(int buildingId)
        => _states.GetValueOrDefault(buildingId);

    /// <summary>Anything carrying its own state: processors, farms, deliveries, and storage.</summary>
    public bool HasState(string machineId)
        => IsProcessor(machineId)
        || _world.Data.Machines[machineId] is { Delivery: true } or { Storage: true } or { Farm: not null };

    /// <summary>True for the ones that hand their contents over: processors, storage and the harvesting farms, never a delivery.</summary>
    public bool HasOutputs(string machineId)
        => IsProcessor(machineId)
        || _world.Data.Machines[machineId] is { Storage: true } or { Farm.Kind: FarmKind.Mine or FarmKind.Harvest };

    /// <summary>True for the ones an item can back up behind: anything with a place to receive.</summary>
    internal bool IsPickyBuilding(int buildingId)
    {
        // A missing building is never picky.
        var building = _world.Buildings.ById(buildingId);
        return building is not null
            && (IsProcessor(building.MachineId)
                || _world.Data.Machines[building.MachineId] is { Farm.Kind: FarmKind.Plant } or { Delivery: true });
    }

    /// <summary>How far a farm is through its current action, from 0 to 1.</summary>
    public double FarmProgress(Building b)
    {
        var farm = _world.Data.Machines[b.MachineId].Farm;
        if (farm is null || StateOf(b.Id) is not { } state) return 0;
        var net = _world.Kinetics.NetworkOf(b.Id);
        // Unpowered reads as 0 even though the stored progress is kept.
        if (net is not { Powered: true } || state.Progress == 0) return 0;
        long total;
        if (farm.Kind is FarmKind.Plant)
            total = FarmSystem.ActionTicks(farm.Seconds, net.Rpm);
        else if (state.Target is { } target && _world.MachineCollectable(target, farm.Kind) is { } recipe)
            total = DurationAt(recipe, net.Rpm);
        else
            total = 0;
        return total > 0 ? Math.Clamp((double)state.Progress / total, 0, 1) : 0;
    }

    /// <summary>The cells a farm works on; none for anything else.</summary>
    public IEnumerable<GridPos> FarmArea(Building b)
    {
        var farm = _world.Data.Machines[b.MachineId].Farm;
        return farm is null ? Array.Empty<GridPos>() : FarmSystem.Area(b, farm.Radius);
    }

    private MachineDef? DefOf(int buildingId)
        => _world.Buildings.ById(buildingId) is { } b ? _world.Data.Machines[b.MachineId] : null;

    /// <summary>Whether a building would take this item at all: storage anything, deliveries only what still counts, the rest by their input slots.</summary>
    internal bool WouldAccept(int buildingId, string item)
    {
        var def = DefOf(buildingId);
        // A delivery takes an item only while progression still needs some of it. Storage takes
        // anything, with no cap.
        if (def is { Delivery: true } or { Storage: true })
            return def.Delivery ? _world.Progression.StillNeeded(item) > 0 : true;
        var state = StateOf(buildingId);
        return state is not null && _world.Buildings.ById(buildingId) is { } b && AcceptsInput(b, state, item);
    }

    /// <summary>Whether the receiving inventory has any room left at all, without taking.</summary>
    internal bool HasRoomFor(int buildingId, string item)
    {
        var def = DefOf(buildingId);
        if (def is { Delivery: true } or { Storage: true })
            return def.Delivery ? _world.Progression.StillNeeded(item) > 0 : true;
        var state = StateOf(buildingId);
        return state is not null
            && _world.Buildings.ById(buildingId) is { } b
            && InputTarget(b, state, item) is { } inputs
            && inputs.GetValueOrDefault(item) < MachineState.MaxStack;
    }

    /// <summary>Move one item from a belt platform into whatever inventory this is, if there is room; false means nothing changed and it waits.</summary>
    internal bool TryReceive(int buildingId, string item)
    {
        if (StateOf(buildingId) is not { } state) return false;
        var def = DefOf(buildingId);
        if (def is { Delivery: true } or { Storage: true })
        {
            if (!def.Delivery)
            {
                // Storage keeps items in its output slots, so producers' pushes can move them on.
                Store(state, item, 1);     // storage keeps whatever it takes
                return true;
            }
            // Deliver returning 0 means nothing was taken, so the belt keeps the item.
            if (_world.Progression.Deliver(item, 1) == 0) return false;   // nothing counts for it
            state.Version++;
            return true;
        }
        if (_world.Buildings.ById(buildingId) is not { } b || InputTarget(b, state, item) is not { } inputs
            || inputs.GetValueOrDefault(item) >= MachineState.MaxStack) return false;
        inputs[item] = inputs.GetValueOrDefault(item) + 1;
        state.Version++;
        return true;
    }

    /// <summary>Add items to a storage building's contents.</summary>
    internal static void Store(MachineState storage, string item, int count)
    {
        // No MaxStack check here: storage counts are not capped.
        storage.OutputItems[item] = storage.OutputItems.GetValueOrDefault(item) + count;
        storage.Version++;
    }

    /// <summary>Every recipe a machine can run, for the picker.</summary>
    public IEnumerable<RecipeDef> RecipesFor(string machineId)
        => _world.Data.Recipes.Values.Where(r => r.Machine == machineId && _world.Progression.IsUnlocked(r.Id));

    /// <summary>True if the building is a burner.</summary>
    private bool BurnsFuel(int buildingId)
        => DefOf(buildingId) is { BurnsFuel: true };

    /// <summary>What the worker delivers to this building goes to the input slots unless it's fuel for a burner and the inputs can't take it.</summary>
    public bool AcceptsFuel(Building b, MachineState state, string item)
        => _world.Data.Machines[b.MachineId].BurnsFuel && _world.Data.Items.TryGetValue(item, out var def)
           && def.IsFuel && !Accepts(state, item);

    /// <summary>Where the input comes in: a planting farm's slots for a seed, a burner's fuel slots for fuel, the inputs for anything the recipe wants.</summary>
    internal SortedDictionary<string, int>? InputTarget(Building b, MachineState state, string item)
    {
        var farm = _world.Data.Machines[b.MachineId].Farm;
        // Only planters receive, and only seeds or fertilizer. Harvesting farms take nothing in.
        if (farm is not null)
            return farm.Kind is FarmKind.Plant && _farms.PlanterAccepts(item) ? state.InputItems : null;
        // A recipe input wins over fuel, so a burner's fuel item that the recipe also needs goes
        // to the inputs.
        if (Accepts(state, item)) return state.InputItems;
        if (AcceptsFuel(b, state, item)) return state.FuelItems;
        return null;
    }

    /// <summary>True if some slot of this building takes the item.</summary>
    public bool AcceptsInput(Building b, MachineState state, string item)
        => InputTarget(b, state, item) is not null;

    /// <summary>True if a recipe's inputs include this item.</summary>
    public bool Accepts(MachineState state, string item)
        => state.SelectedRecipeId is { } id && _world.Data.Recipes[id].Inputs.Any(i => i.Item == item);

    /// <summary>Ticks a recipe needs at a given spin; at 16 rpm it takes its base time.</summary>
    public static long DurationAt(RecipeDef recipe, double rpm)
        => Math.Max(1, (long)Math.Ceiling(World.TicksOf(recipe) * KineticSystem.ReferenceRpm / Math.Max(rpm, 0.0001)));

    /// <summary>Powered and working, idle wanting inputs, or idle wanting somewhere to put the output: different answers, different overlays.</summary>
    public MachineStatus Status(Building b)
    {
        // Burners skip the network checks entirely.
        if (_world.Data.Machines[b.MachineId].BurnsFuel) return FuelStatus(b);
        var net = _world.Kinetics.NetworkOf(b.Id); if (net is null || net.Capacity <= 0) return MachineStatus.NoPower;
        if (net.Overloaded) return MachineStatus.Overloaded;
        if (_world.Data.Machines[b.MachineId].Farm is { } farm) return FarmStatus(b, farm);
        // Only when both are null. A locked recipe keeps working after the selection is cleared.
        if (StateOf(b.Id) is { SelectedRecipeId: null, RecipeId: null }) return MachineStatus.NoRecipe;
        var state = StateOf(b.Id);
        if (state?.RecipeId is not null) return MachineStatus.Working;
        // Idle covers missing inputs and a missing or locked selection. OutputFull is reported
        // only when space is the sole blocker.
        if (state is not null && FindRecipe(b.MachineId, state, out var outputFull) is null && outputFull) return MachineStatus.OutputFull;
        return MachineStatus.Idle;
    }

    /// <summary>A farm's status: planting and harvesting wait for work to do, and say so when they wait.</summary>
    private MachineStatus FarmStatus(Building b, FarmDef farm)
    {
        var state = StateOf(b.Id);
        if (state is null) return MachineStatus.Idle;
        if (farm.Kind is FarmKind.Plant)
        {
            if (state.InputItems.Count == 0) return MachineStatus.Idle;        // nothing to put in a hole is the whole of it
            return _farms.NextPlanterAction(b, farm, state) is not null ? MachineStatus.Working : MachineStatus.NothingToPlant; // seeds, and nowhere left to put one
        }
        if (state.Target is not null) return MachineStatus.Working;
        if (_farms.NextHarvestTarget(b, farm, state, out var blocked) is not null) return MachineStatus.Working;
        if (blocked) return MachineStatus.OutputFull;
        return farm.Kind is FarmKind.Mine ? MachineStatus.NoVein : MachineStatus.NothingToHarvest;
    }

    /// <summary>The burner's gauge: NoRecipe until one is picked, NoFuel while there is none, Working while it burns.</summary>
    private MachineStatus FuelStatus(Building b)
    {
        var state = StateOf(b.Id);
        if (state is null) return MachineStatus.Idle;
        if (state is { SelectedRecipeId: null, RecipeId: null }) return MachineStatus.NoRecipe;
        // Fuel counts as present if it is either burning or stocked.
        var fuel = state.BurnTicks > 0 || state.FuelItems.Count > 0;
        if (state.RecipeId is not null) return fuel ? MachineStatus.Working : MachineStatus.NoFuel;
        var recipe = FindRecipe(b.MachineId, state, out var outputFull);
        if (recipe is not null) return fuel ? MachineStatus.Idle : MachineStatus.NoFuel;
        return outputFull ? MachineStatus.OutputFull : MachineStatus.Idle;
    }

    /// <summary>
    /// Lights the first fuel item in ordinal order. It gives at least 1 tick, and BurnTotal copies
    /// it for the gauge.
    /// </summary>
    private bool LightFuel(MachineState state)
    {
        foreach (var (item, _) in state.FuelItems)
        {
            Take(state.FuelItems, item, 1);
            state.BurnTotal = state.BurnTicks = Math.Max(1, SimClock.SecondsToTicks(_world.Data.Items[item].FuelSeconds));
            state.Version++;
            return true;
        }
        return false;
    }

    /// <summary>Create a state for a building if it doesn't have one (called at placement).</summary>
    internal MachineState Ensure(int buildingId)
    {
        if (!_states.TryGetValue(buildingId, out var state)) _states[buildingId] = state = new MachineState();
        return state;
    }

    /// <summary>Hand an old state to a new placement.</summary>
    internal void Adopt(int buildingId, MachineState state)
        => _states[buildingId] = state;

    /// <summary>Detach a state so Undo can hand it back.</summary>
    internal MachineState? Detach(int buildingId)
        => _states.Remove(buildingId, out var state) ? state : null;

    internal void Step()
    {
        foreach (var building in _world.Buildings.All)
        {
            // Buildings without a state, such as belts, are skipped.
            if (!_states.TryGetValue(building.Id, out var state)) continue;
            var burns = _world.Data.Machines[building.MachineId].BurnsFuel;
            var rpm = KineticSystem.ReferenceRpm; // a burner is on no network; it always runs at rest
            if (!burns)
            {
                var net = _world.Kinetics.NetworkOf(building.Id);
                if (net is null || !net.Powered) continue;  // no power: progress stays where it is
                rpm = net.Rpm;
            }
            if (_world.Data.Machines[building.MachineId].Farm is { } farm)
            {
                _farms.Step(building, farm, state, rpm);
                continue;
            }
            if (state.RecipeId is null)
            {
                var next = FindRecipe(building.MachineId, state, out _);
                if (next is null) continue;
                // Fuel is lit before any input is taken, so a burner never consumes inputs it
                // cannot run.
                if (burns && state.BurnTicks <= 0 && !LightFuel(state)) continue;
                // Inputs are removed at lock-in, not at completion.
                foreach (var input in next.Inputs) Take(state.InputItems, input.Item, input.Count);
                state.RecipeId = next.Id; state.Progress = 0; state.Version++;
            }
            // Works from the locked recipe, not the current selection.
            var recipe = _world.Data.Recipes[state.RecipeId!];
            if (burns)
            {
                // One burn tick per progress tick. Without fuel the recipe stays locked and
                // progress waits.
                if (state.BurnTicks <= 0 && !LightFuel(state)) continue;
                state.BurnTicks--;
            }
            state.Progress++;
            // The duration is recomputed every tick at the current rpm.
            if (state.Progress < DurationAt(recipe, rpm)) continue;
            // A recipe may have several outputs.
            foreach (var output in recipe.Outputs)
                state.OutputItems[output.Item] = state.OutputItems.GetValueOrDefault(output.Item) + output.Count;
            state.RecipeId = null; state.Progress = 0; state.Version++;
            // Emitted after the state is reset, so listeners see the machine free again.
            _world.Emit(new MachineFinished(building.Id, recipe.Id));
        }
    }

    /// <summary>The recipe a machine should work on now: its selected one, if unlocked, fed, and with room for the outputs.</summary>
    private RecipeDef? FindRecipe(string machineId, MachineState state, out bool blockedByOutput)
    {
        blockedByOutput = false;

        string? id = state.SelectedRecipeId;
        // A selected recipe that is still locked blocks the machine like no selection at all.
        if (id is null || !_world.Progression.IsUnlocked(id)) return null;

        var recipe = _world.Data.Recipes[id];
        // A selection belonging to another machine is ignored.
        if (recipe.Machine != machineId) return null;
        if (!recipe.Inputs.All(i => state.InputItems.GetValueOrDefault(i.Item) >= i.Count)) return null;
        // Each output is checked alone against 64. For example, 60 held plus 5 produced blocks the
        // machine.
        if (recipe.Outputs.Any(o => state.OutputItems.GetValueOrDefault(o.Item) + o.Count > MachineState.MaxStack))
        {
            blockedByOutput = true;
            return null;
        }
        return recipe;
    }

    internal static void Take(SortedDictionary<string, int> items, string item, int count)
    {
        int left = items.GetValueOrDefault(item) - count;
        // Zero or less removes the key, so an empty inventory always has Count 0 and no negative
        // stacks remain.
        if (left > 0) items[item] = left; else items.Remove(item);
    }
}

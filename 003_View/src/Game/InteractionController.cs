using System.Linq;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.WorldGen;
using Torteza.View;
using Godot;

namespace Torteza.Game;

/// <summary>
/// Translates mouse and keyboard into simulation commands. Hovering mutates nothing; clicking does.
/// </summary>
public partial class InteractionController : Node
{
    /// <summary>Facing of the next placement; R rotates it clockwise.</summary>
    public Direction Facing { get; private set; } = Direction.South;

    public string BuildMachineId { get; private set; }

    /// <summary>
    /// Whether the grid overlay is shown: always when the settings ask for it, otherwise while building.
    /// </summary>
    public bool ShowGrid { get; private set; }

    /// <summary>Raised when build mode or the selected item changes.</summary>
    public event System.Action ModeChanged;

    public event System.Action<Building> BuildingClicked;

    public GridPos? HoverTile { get; private set; }

    public int? SelectedBuildingId { get; private set; }

    public string SelectedItemId { get; private set; }

    public void Select(int? buildingId) => SelectedBuildingId = buildingId;

    /// <summary>Does this building's own view have a window?</summary>
    public bool HasWindow(Building b)
    {
        var world = _host.World;
        // A window exists for machines with state, or for ones defined as crafting or smart.
        return world.Machines.HasState(b.MachineId)
            || (world.Data.Machines[b.MachineId] is { Crafting: true } or { Smart: true });
    }

    private SimulationHost _host;
    private IsoCameraRig _camera;
    private bool _holdingHarvest;
    private GridPos? _sentHarvestTarget;
    private bool _planting;
    private GridPos? _lastPlantTile;

    private bool _dragging;
    private GridPos _dragLast;
    private bool _dragPlacedFirst;

    public override void _Ready()
    {
        _host = GetNode<SimulationHost>("%SimulationHost");
        _camera = GetNode<IsoCameraRig>("%IsoCameraRig");
        _host.EventRaised += OnSimEvent;
    }

    /// <summary>
    /// Unsubscribes so the host no longer calls into this node after it leaves the tree.
    /// </summary>
    public override void _ExitTree() => _host.EventRaised -= OnSimEvent;

    public void BeginBuild(string machineId)
    {
        // Starting a build ends a harvest hold and clears the selected item, so only one mode is
        // active.
        StopHarvest();
        SelectedItemId = null;
        BuildMachineId = machineId;
        ModeChanged?.Invoke();
    }

    public void CancelBuild()
    {
        // A drag is dropped even when build mode is already off.
        _dragging = false;
        if (BuildMachineId == null)
        {
            return;
        }
        BuildMachineId = null;
        ModeChanged?.Invoke();
    }

    /// <summary>
    /// Equips what's in the active bar's slot: an unlocked machine starts build mode, anything
    /// else becomes the selected item. Re-pressing the equipped slot unequips it.
    /// </summary>
    public void ActivateHotbarSlot(int slot)
    {
        var world = _host.World;
        // Out-of-range and empty slots do nothing, and the current mode is kept.
        if (slot < 0 || slot >= _host.Me.Hotbars.ActiveBar.Count)
        {
            return;
        }
        var id = _host.Me.Hotbars.ActiveBar[slot];
        if (id == null)
        {
            return;
        }
        // Machine ids only drive build mode. A locked machine does nothing, and pressing the one
        // being built cancels it.
        if (world.Data.Machines.ContainsKey(id))
        {
            if (BuildMachineId == id)
            {
                CancelBuild();
            }
            else if (world.Progression.IsUnlocked(id))
            {
                BeginBuild(id);
            }
            return;
        }
        // Any other id leaves build mode first, then toggles as the selected item.
        CancelBuild();
        SelectedItemId = SelectedItemId == id ? null : id;
        ModeChanged?.Invoke();
    }

    public override void _Process(double delta)
    {
        var ground = _camera.GroundPointUnderMouse();
        // HoverTile is null when the mouse is off the ground, and every tile action skips then.
        HoverTile = ground is { } g ? GridMath.WorldToTile(g) : null;
        // Recomputed every frame, so a settings change shows without a mode change.
        ShowGrid = GameSettings.Grid == GameSettings.GridKind.Always || BuildMachineId != null;
        RenderingServer.GlobalShaderParameterSet("grid_visible", ShowGrid ? 1f : 0f);
        if (_dragging)
        {
            UpdateDrag();
        }
        if (_planting)
        {
            UpdatePlanting();
        }
        if (!_holdingHarvest)
        {
            return;
        }
        // Releasing the button, pausing or blocking input all end the hold.
        if (_host.Paused || _host.InputBlocked || !Input.IsMouseButtonPressed(MouseButton.Left))
        {
            StopHarvest();
            return;
        }
        // Aim only at tiles with a feature; a lake counts only while it can be harvested.
        var target = HoverTile is { } aim && _host.World.Map.GetTile(aim) is { Feature: not Feature.None }
                      && !(_host.World.Map.GetTile(aim) is { Feature: Feature.Seaweed }
                           && _host.World.CanHarvest(aim, out _, _host.Me) != ActionError.None)
            ? HoverTile
            : null;
        // A harvest command is sent only when the target changes, not every frame. Moving onto a
        // tile with no feature sends a null target.
        if (target != _sentHarvestTarget)
        {
            _host.Submit(new HarvestCommand(target));
            _sentHarvestTarget = target;
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (_host.Paused || _host.InputBlocked)
        {
            return;
        }
        var world = _host.World;

        if (@event is InputEventMouseButton { Pressed: true } mouse)
        {
            switch (mouse.ButtonIndex)
            {
                case MouseButton.Left when BuildMachineId != null:
                    if (HoverTile is not { } tile)
                    {
                        break;
                    }
                    if (IsLinePiece(BuildMachineId))
                    {
                        // Line pieces drag: the clicked tile becomes the starting cell.
                        _dragging = true;
                        _dragLast = tile;
                        _dragPlacedFirst = false;
                        break;
                    }
                    _host.Submit(new PlaceCommand(BuildMachineId, tile, Facing));
                    break;
                case MouseButton.Left:
                    // Windows belong to machines: a crafter, a smart machine, or one with state.
                    if (HoverTile is { } at && world.Buildings.At(at) is { } built && HasWindow(built))
                    {
                        BuildingClicked?.Invoke(built);
                        break;
                    }
                    // A garden item (seed or fertilizer) is a single-use tool: left-hold plants/
                    // applies as the cursor passes over tiles, one action per tile.
                    if (SelectedItemId is { } gardenItem && IsGardenItem(gardenItem))
                    {
                        _planting = true;
                        // Starting from the pressed tile keeps the next frame's UpdatePlanting
                        // from repeating the click's action on that same tile.
                        _lastPlantTile = HoverTile;
                        if (HoverTile is { } plot)
                        {
                            UseGardenItem(gardenItem, plot, quiet: false);
                        }
                        break;
                    }
                    _holdingHarvest = true;
                    _sentHarvestTarget = null;
                    break;
                case MouseButton.Right when BuildMachineId != null:
                    CancelBuild();
                    break;
                // Outside build mode, right-clicking a building removes it.
                case MouseButton.Right when HoverTile is { } occupied && world.Buildings.At(occupied) != null:
                    _host.Submit(new RemoveCommand(occupied));
                    break;
                case MouseButton.Right:
                    break;
                default:
                    return;
            }

            // Any press that reaches here is consumed, even a right-click on an empty tile. Other
            // buttons return above, leaving the event to other handlers.
            GetViewport().SetInputAsHandled();
            return;
        }

        // Echo guards against hold-to-spam.
        if (@event is InputEventKey { Echo: false } && BuildMachineId != null && @event.IsActionPressed("rotate_build"))
        {
            // Rotation only applies in build mode, and the new Facing carries over to later
            // placements.
            Facing = Facing.RotateClockwise();
            GetViewport().SetInputAsHandled();
        }
        else if (@event is InputEventKey { Echo: false, Pressed: true, PhysicalKeycode: Key.Escape })
        {
            if (BuildMachineId != null)
            {
                CancelBuild();
                GetViewport().SetInputAsHandled();
            }
            else if (SelectedItemId != null)
            {
                // Deselect what you're holding.
                SelectedItemId = null;
                ModeChanged?.Invoke();
                GetViewport().SetInputAsHandled();
            }
        }
    }

    /// <summary>Seed or fertilizer — left-holdable garden tools.</summary>
    public bool IsGardenItem(string itemId) =>
        _host.World.Data.Items.TryGetValue(itemId, out var def) && (def.IsPlantable || def.Fertilizer != null);

    private void UseGardenItem(string itemId, GridPos tile, bool quiet)
    {
        var world = _host.World;
        bool plantable = world.Data.Items[itemId].IsPlantable;
        var err = plantable ? world.CanPlant(tile, itemId, _host.Me) : world.CanFertilize(tile, itemId, _host.Me);
        // A click (quiet false) submits even when the check fails.
        if (quiet && err != ActionError.None)
        {
            return; // drag-over is silent; only clicking an invalid tile speaks
        }
        _host.Submit(plantable ? new PlantCommand(tile, itemId) : new FertilizeCommand(tile, itemId));
    }

    private void UpdatePlanting()
    {
        if (SelectedItemId is not { } itemId || _host.Paused || _host.InputBlocked
            || !Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _planting = false;
            return;
        }
        // Acts once per tile entered. Resting on a tile or leaving the ground does nothing.
        if (HoverTile is not { } tile || tile == _lastPlantTile)
        {
            return;
        }
        _lastPlantTile = tile;
        UseGardenItem(itemId, tile, quiet: true);
    }

    private bool IsLinePiece(string machineId)
    {
        var def = _host.World.Data.Machines[machineId];
        return (def != null && def.IsBelt && def.BeltKind == BeltKind.Straight) || def.Kinetic == KineticRole.Shaft;
    }

    /// <summary>The drag: empty tiles the swipe passes over become the item. The first cell
    /// waits for the swipe's direction so it faces along the line; placing the line turns the
    /// cursor to follow it. Released without moving, the single piece lands on release.</summary>
    private void UpdateDrag()
    {
        if (BuildMachineId is not { } id || _host.Paused || _host.InputBlocked)
        {
            _dragging = false;
            return;
        }
        if (!Input.IsMouseButtonPressed(MouseButton.Left))
        {
            // Released without moving: place the single piece now.
            if (!_dragPlacedFirst)
            {
                // If the cursor never left the clicked tile, the one piece lands there on release
                // with the current Facing.
                PlaceLine(id, _dragLast, Facing);
            }
            _dragging = false;
            return;
        }
        if (HoverTile is not { } now)
        {
            return;
        }
        int guard = 0;
        // Walks one tile per pass from _dragLast toward the cursor, so a swipe that crosses
        // several tiles in one frame still fills every tile between. The guard caps this at 64
        // steps per frame. From (0,0) to a cursor at (2,1) it goes East to (1,0), East to (2,0),
        // then South to (2,1).
        while (now != _dragLast && guard++ < 64)
        {
            // The swipe's direction, right now. Diagonal drags stair-step along the winning axis.
            int dx = now.X - _dragLast.X, dz = now.Z - _dragLast.Z;
            // Because of >=, a tie between the axes goes to X, so an exact diagonal steps East or
            // West first.
            var dir = System.Math.Abs(dx) >= System.Math.Abs(dz)
                ? (dx > 0 ? Direction.East : Direction.West)
                : (dz > 0 ? Direction.South : Direction.North);
            // The starting cell is placed only once the swipe has a direction, so it faces along
            // the line rather than along the old Facing.
            if (!_dragPlacedFirst)
            {
                PlaceLine(id, _dragLast, dir);
                _dragPlacedFirst = true;
            }
            _dragLast = _dragLast.Neighbor(dir);
            Facing = dir; // placing the line turns the cursor to follow it
            PlaceLine(id, _dragLast, dir);
        }
    }

    private void PlaceLine(string id, GridPos tile, Direction dir)
    {
        // Occupied tiles are skipped, so a drag over existing buildings neither replaces them nor
        // sends commands for them.
        if (!_host.World.Buildings.IsOccupied(tile))
        {
            _host.Submit(new PlaceCommand(id, tile, dir));
        }
    }

    private bool InAnyHotbar(string id)
    {
        var bars = _host.Me.Hotbars;
        // Only the first Unlocked bars count when checking whether an item is already placed.
        for (int i = 0; i < bars.Unlocked; i++)
        {
            if (bars.Bar(i).Contains(id))
            {
                return true;
            }
        }
        return false;
    }

    private void StopHarvest()
    {
        // A null target is sent only if some target was sent before.
        if (_sentHarvestTarget != null)
        {
            _host.Submit(new HarvestCommand(null));
        }
        _holdingHarvest = false;
        _sentHarvestTarget = null;
    }

    private void OnSimEvent(SimEvent e)
    {
        if (!_host.IsMine(e))
        {
            return;
        }
        // Crafted garden stock earns a seat in the hotbar — free slots only, never displacing a choice.
        if (e is CraftFinished finished)
        {
            foreach (var stack in _host.World.Data.Recipes[finished.RecipeId].Outputs)
            {
                if (IsGardenItem(stack.Item) && !InAnyHotbar(stack.Item))
                {
                    var active = _host.Me.Hotbars.ActiveBar;
                    // Each garden output takes the first empty slot of the active bar. With no
                    // empty slot, nothing is assigned.
                    for (int slot = 0; slot < active.Count; slot++)
                    {
                        if (active[slot] != null)
                        {
                            continue;
                        }
                        _host.Submit(new HotbarAssignCommand(slot, stack.Item));
                        break;
                    }
                }
            }
        }

        // After placing a machine of the type being built, build mode ends if the player can no
        // longer afford another.
        if (e is MachinePlaced placed && placed.MachineId == BuildMachineId
            && !_host.World.CanAffordToBuild(_host.World.Data.Machines[placed.MachineId].Cost, _host.Me))
        {
            CancelBuild();
        }
    }

}

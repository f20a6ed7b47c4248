/*
 * Draws per-frame selection feedback in the 3D scene: a flat marker on the hovered tile, a
 * translucent box around the selected building, a per-tile overlay of a farm's work area, and a
 * tinted preview of the machine being placed. _Ready builds all the nodes once and adds them as
 * children. _Process then recomputes which parts are visible from the InteractionController's
 * hover tile, build machine, facing and selection, and from the SimulationHost's world and pause
 * state. Materials and meshes are kept and recolored or resized in place. The placement preview
 * uses an instantiated model from ModelLibrary when one exists and falls back to a plain box
 * otherwise.
 */
using System.Linq;
using Torteza.Game;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Machines;
using Torteza.Sim.WorldGen;
using Godot;

namespace Torteza.View;

/// <summary>
/// The target-tile marker, the outline of the selected building, the work
/// area of a farm, and a tinted preview of the machine being placed.
/// </summary>
public partial class SelectionView : Node3D
{
    private SimulationHost _host = null!;
    private InteractionController _interaction = null!;

    private MeshInstance3D _hover = null!;
    private MeshInstance3D _ghost = null!;
    private StandardMaterial3D _hoverMaterial = null!;
    private StandardMaterial3D _ghostMaterial = null!;
    private BoxMesh _ghostMesh = null!;
    private MeshInstance3D _selected = null!;
    private BoxMesh _selectedMesh = null!;
    private MultiMesh _area = null!;
    private MultiMeshInstance3D _areaView = null!;
    /// <summary>
    /// Model instantiated for the machine and facing recorded in _ghostKey; null when ModelLibrary
    /// returned nothing for that machine.
    /// </summary>
    private Node3D? _ghostModel;
    private string _ghostKey = "";
    /// <summary>
    /// One material shared by every mesh of the ghost model, so a single AlbedoColor assignment in
    /// _Process recolors the whole model.
    /// </summary>
    private StandardMaterial3D _ghostModelMaterial = null!;

    /// <summary>
    /// Hover marker colors: out of reach, reachable tile with a feature, and plain reachable tile.
    /// </summary>
    private static readonly Color InReach = new(1f, 1f, 1f, 0.35f);
    private static readonly Color Harvestable = new(1f, 0.9f, 0.3f, 0.5f);
    private static readonly Color OutOfReach = new(0.1f, 0.1f, 0.1f, 0.25f);
    /// <summary>
    /// Preview colors chosen by whether the placement, planting or fertilizing check returns
    /// ActionError.None.
    /// </summary>
    private static readonly Color GhostOk = new(0.3f, 1f, 0.4f, 0.45f);
    private static readonly Color GhostBad = new(1f, 0.25f, 0.2f, 0.45f);
    /// <summary>
    /// Farm area tile colors: useful dry tile, useful water or river tile, and a faint color for
    /// tiles with nothing to do.
    /// </summary>
    private static readonly Color AreaWork = new(0.45f, 1f, 0.45f, 0.38f);
    private static readonly Color AreaWater = new(0.35f, 0.8f, 1f, 0.38f);
    private static readonly Color AreaRest = new(1f, 1f, 1f, 0.14f);

    public override void _Ready()
    {
        // The "%" prefix looks up scene-unique nodes, so both controllers must be marked unique in
        // the same scene.
        _host = GetNode<SimulationHost>("%SimulationHost");
        _interaction = GetNode<InteractionController>("%InteractionController");

        _hoverMaterial = Transparent();
        // A 1 by 1 slab only 0.04 high, matching one tile.
        _hover = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(1f, 0.04f, 1f) },
            MaterialOverride = _hoverMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_hover);

        _ghostMaterial = Transparent();
        // The ghost box mesh is kept in a field because _Process resizes it to each machine's
        // footprint.
        _ghostMesh = new BoxMesh();
        _ghost = new MeshInstance3D
        {
            Mesh = _ghostMesh,
            MaterialOverride = _ghostMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_ghost);

        // Unlike the other overlays this material is not unshaded, so the ghost model keeps its
        // lighting.
        _ghostModelMaterial = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = GhostOk,
            Roughness = 1f,
        };

        // Resized every frame by UpdateSelected to fit the selected building.
        _selectedMesh = new BoxMesh();
        _selected = new MeshInstance3D
        {
            Mesh = _selectedMesh,
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(1f, 0.85f, 0.2f, 0.25f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_selected);

        // One plane instance per area tile; UseColors supplies per-instance colors, which
        // VertexColorUseAsAlbedo on the material turns into the visible color. The overlay starts
        // hidden.
        _area = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            Mesh = new PlaneMesh { Size = new Vector2(0.9f, 0.9f) },
        };
        _areaView = new MultiMeshInstance3D
        {
            Name = "FarmArea",
            Multimesh = _area,
            MaterialOverride = new StandardMaterial3D
            {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                VertexColorUseAsAlbedo = true,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
        };
        AddChild(_areaView);
    }

    /// <summary>
    /// Returns the origin, width, depth and farm definition to outline. In build mode it uses the
    /// machine being placed at the hovered tile and returns null without a hover tile or when that
    /// machine has no Farm; otherwise the selected building wins over the building under the
    /// cursor, and non-farm buildings give null.
    /// </summary>
    private (GridPos, int, int, FarmDef)? FarmAreaToShow(GridPos? hover)
    {
        var world = _host.World;
        var buildId = _interaction.BuildMachineId;
        Building? building;

        if (buildId is not null)
        {
            // While building: preview the area where this farm would work.
            if (hover is not { } h || world.Data.Machines[buildId].Farm is not { } farm)
                return null;
            // The same Size and Origin calls _Process uses for the ghost, so the previewed area
            // lines up with the ghost footprint for the current facing.
            var (width, depth) = Footprint.Size(world.Data.Machines[buildId], _interaction.Facing);
            return (Footprint.Origin(h, width, depth), width, depth, farm);
        }
        else
        {
            // Otherwise the area of the selected farm.
            building = _interaction.SelectedBuildingId is { } sid
                ? world.Buildings.ById(sid)
                : hover is { } h2
                    ? world.Buildings.At(h2)
                    : null;
        }

        return building is not null && world.Data.Machines[building.MachineId].Farm is { } d
            ? (building.Origin, building.Width, building.Depth, d)
            : null;
    }

    private void UpdateFarmArea(GridPos? hover)
    {
        // Hidden while paused or when FarmAreaToShow has nothing; otherwise the instance count and
        // every instance are rewritten on each call.
        if (_host.Paused || FarmAreaToShow(hover) is not (var origin, var width, var depth, var def))
        {
            _areaView.Visible = false;
            return;
        }

        var world = _host.World;
        // Plantable items are gathered once before the tile loop rather than per tile.
        var plantables = world.Data.Items.Values.Where(i => i.IsPlantable).ToList();
        var tiles = FarmSystem.Area(origin, width, depth, def.Radius).ToList();
        _area.InstanceCount = tiles.Count;

        for (var i = 0; i < tiles.Count; i++)
        {
            var pos = tiles[i];
            var wet = world.Map.GetTile(pos).Terrain is Terrain.Water or Terrain.River;

            // Plant farms count a tile as useful if at least one plantable item could be planted
            // there; other kinds count it when MachineCollectable finds something for that kind.
            var useful = def.Kind == FarmKind.Plant
                ? plantables.Any(item => world.CanPlantTile(pos, item) == ActionError.None)
                : world.MachineCollectable(pos, def.Kind) is not null;
            // Taking the higher of ground height and water level plus 0.04 keeps planes on the
            // water surface over water and just above ground elsewhere; tile (3, 7) is drawn at
            // (3.5, y, 7.5).
            var y = Mathf.Max(WorldRenderer.GroundHeight(world.Map, pos.X + 0.5f, pos.Z + 0.5f), WorldRenderer.WaterLevel)
                + 0.04f;
            _area.SetInstanceTransform(i, new Transform3D(Basis.Identity, new Vector3(pos.X + 0.5f, y, pos.Z + 0.5f)));
            // Uselessness is checked first, so a wet tile with nothing to do still gets AreaRest.
            _area.SetInstanceColor(
                i,
                !useful ? AreaRest
                : wet ? AreaWater
                : AreaWork
            );
        }

        _areaView.Visible = true;
    }

    private void UpdateSelected()
    {
        var b = _interaction.SelectedBuildingId is { } id ? _host.World.Buildings.ById(id) : null;
        _selected.Visible = b is not null;
        if (b is null)
            return;

        // Adding 0.1 to the height and 0.08 to width and depth makes the box slightly enclose the
        // building; a 2 by 3 building at origin (4, 5) gets size 2.08 by h by 3.08 centred at (5,
        // h/2, 6.5).
        var height = MachineVisuals.Height(b.MachineId) + 0.1f;
        _selectedMesh.Size = new Vector3(b.Width + 0.08f, height, b.Depth + 0.08f);
        _selected.Position = new Vector3(
            b.Origin.X + b.Width / 2f,
            height / 2f,
            b.Origin.Z + b.Depth / 2f
        );
    }

    public override void _Process(double delta)
    {
        var world = _host.World;
        var hover = _interaction.HoverTile;
        // Run before the hover check below, so the selection outline and a selected farm's area
        // stay visible when the cursor is off the map.
        UpdateSelected();
        UpdateFarmArea(hover);
        // Everything tile-bound is hidden first and only the branch that applies re-shows its
        // part.
        _hover.Visible = false;
        _ghost.Visible = false;
        if (_ghostModel is not null)
            _ghostModel.Visible = false;

        if (hover is not { } pos || _host.Paused)
            return;

        if (_interaction.BuildMachineId is { } machineId)
        {
            // Building mode: translucent block covering the whole footprint.
            var (w, d) = Footprint.Size(world.Data.Machines[machineId], _interaction.Facing);
            var origin = Footprint.Origin(pos, w, d);
            // CanPlace is given the hovered tile, while the drawn footprint starts at the origin
            // derived from it.
            var color =
                world.CanPlace(machineId, pos, _interaction.Facing, _host.Me) == ActionError.None
                    ? GhostOk
                    : GhostBad;

            // When a model exists it replaces the box and returns early, so the box stays hidden;
            // its alpha is raised to 0.55 over the base preview color.
            if (GhostModel(machineId, _interaction.Facing) is { } ghostModel)
            {
                ghostModel.Position = new Vector3(origin.X + w / 2f, 0.02f, origin.Z + d / 2f);
                _ghostModelMaterial.AlbedoColor = new Color(color, 0.55f);
                ghostModel.Visible = true;
                return;
            }

            var height = MachineVisuals.Height(machineId);
            // The box is inset by 0.05 so it sits inside the footprint.
            _ghostMesh.Size = new Vector3(w - 0.05f, height, d - 0.05f);
            _ghost.Position = new Vector3(origin.X + w / 2f, height / 2f, origin.Z + d / 2f);
            _ghostMaterial.AlbedoColor = color;
            _ghost.Visible = true;
        }
        else if (_interaction.SelectedItemId is { } itemId && _interaction.IsGardenItem(itemId))
        {
            // Garden items either plant or fertilize, and the check used follows IsPlantable.
            var ok =
                world.Data.Items[itemId].IsPlantable
                    ? world.CanPlant(pos, itemId, _host.Me)
                    : world.CanFertilize(pos, itemId, _host.Me);
            _hoverMaterial.AlbedoColor = ok == ActionError.None ? GhostOk : GhostBad;
            _hover.Position = GridMath.TileCenter(pos) + new Vector3(0, 0.03f, 0);
            _hover.Visible = true;
        }
        else
        {
            // Default marker when neither building nor holding a garden item.
            var reachable = _host.Me.Body.CanReach(pos);
            var tile = world.Map.GetTile(pos);
            _hoverMaterial.AlbedoColor = !reachable
                ? OutOfReach
                : tile.Feature != Feature.None
                    ? Harvestable
                    : InReach;
            _hover.Position = GridMath.TileCenter(pos) + new Vector3(0, 0.03f, 0);
            _hover.Visible = true;
        }
    }

    // Builds and caches a ghost model for the current machine/rotation.
    private Node3D? GhostModel(string machineId, Direction facing)
    {
        // Same machine and facing reuse the cached node; a change frees the old one with QueueFree
        // and builds a new one. The key is stored even when no model comes back, so a machine
        // without one is not retried every frame.
        var key = $"{machineId}:{facing}";
        if (key == _ghostKey)
            return _ghostModel;

        _ghostModel?.QueueFree();
        _ghostModel = ModelLibrary.Instantiate(machineId);
        _ghostKey = key;
        if (_ghostModel is null)
            return null;

        _ghostModel.Name = "GhostModel";
        _ghostModel.RotationDegrees = new Vector3(0, ModelLibrary.FacingYaw(facing), 0);
        foreach (var mesh in ModelLibrary.AllMeshes(_ghostModel))
        {
            mesh.MaterialOverride = _ghostModelMaterial;
            mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }

        AddChild(_ghostModel);
        return _ghostModel;
    }

    /// <summary>
    /// Alpha-blended, unshaded material that keeps depth testing, used by the hover marker and
    /// ghost box.
    /// </summary>
    private static StandardMaterial3D Transparent()
    {
        return new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            NoDepthTest = false,
        };
    }
}

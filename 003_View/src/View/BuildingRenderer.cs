/*
 * Draws every building of the simulation world as Godot nodes and animates them each frame.
 * _Process compares the building collection's version with the one last seen. On a change, Rebuild
 * discards all child nodes and makes one Visual per building through Build, which either instances
 * a library model or assembles primitive meshes by kinetic role. Every frame it then refreshes the
 * belt-item MultiMeshes and swaps in the overload material for overloaded networks. It also
 * toggles particles, stage layers and lamps in UpdateEffects and turns spinners at their network's
 * rpm. The Visual list is the shared state that Build fills and _Process reads.
 */
namespace Torteza.View;

using System.Collections.Generic;
using System.Linq;
using Torteza.Game;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Logistics;
using Godot;

public partial class BuildingRenderer : Node3D
{
    /// <summary>
    /// These materials and meshes are static and created lazily by the matching factory methods
    /// below, so every emitter of one kind, in any renderer, shares one instance.
    /// </summary>
    private static ParticleProcessMaterial? _smokeProcess;
    private static ParticleProcessMaterial? _dustProcess;
    private static ParticleProcessMaterial? _splashProcess;
    private static Mesh? _smokeMesh;
    private static Mesh? _dustMesh;
    private static Mesh? _splashMesh;

    /// <summary>
    /// Per-machine procedural materials filled by MaterialFor; Rebuild leaves this cache intact, so
    /// entries survive rebuilds.
    /// </summary>
    private readonly Dictionary<string, Material> _materials = [];
    /// <summary>
    /// One entry per building, rebuilt from scratch whenever the building version changes.
    /// </summary>
    private readonly List<Visual> _visuals = [];
    /// <summary>
    /// Belt-item MultiMesh nodes keyed by item id; Rebuild clears this because it also frees these
    /// nodes.
    /// </summary>
    private readonly Dictionary<string, MultiMeshInstance3D> _beltItems = [];

    private Material _dark = null!;
    private Material _metal = null!;
    /// <summary>
    /// One shared material swapped onto every recorded mesh of a building while its kinetic network
    /// is overloaded.
    /// </summary>
    private StandardMaterial3D _overload = null!;
    private SimulationHost _host = null!;
    /// <summary>
    /// Starts at -1 so the first _Process rebuilds unless the collection's version is also -1.
    /// </summary>
    private int _version = -1;

    public override void _Ready()
    {
        // The % prefix finds the host by scene-unique name rather than by a node path.
        _host = GetNode<SimulationHost>("%SimulationHost");
        _dark = ModelLibrary.Stylized(new Color(0.15f, 0.12f, 0.10f));
        _metal = ModelLibrary.Stylized(new Color("c9ccd1"), 0.35f, 0.6f);
        _overload = new StandardMaterial3D
        {
            AlbedoColor = new Color("d8392b"),
            EmissionEnabled = true,
            Emission = new Color(0.5f, 0.05f, 0.02f),
        };
    }

    public override void _Process(double delta)
    {
        var world = _host.World;
        if (world.Buildings.Version != _version)
        {
            _version = world.Buildings.Version;
            Rebuild();
        }

        // Belt items move every frame, so they are refreshed whether or not the buildings changed.
        UpdateBeltItems(world);
        var dt = (float)delta;
        foreach (var visual in _visuals)
        {
            // A building outside any kinetic network gets null, which counts as not overloaded and
            // not spinning.
            var net = world.Kinetics.NetworkOf(visual.Building.Id);
            var overloaded = net?.Overloaded ?? false;
            SetTint(visual, overloaded);
            // Effects run before the spin checks, so particles and lamps also follow pause and
            // power for buildings that never spin.
            UpdateEffects(visual, world, net);
            // Spinning stops on pause, without power or without a spinner; the stored angle is
            // kept, so it resumes where it stopped.
            if (visual.Spinner == null || net == null || !net.Powered || _host.Paused)
            {
                continue;
            }

            // Consumers also need their machine to report Working, so a powered but idle consumer
            // stands still.
            if (visual.Def.Kinetic == KineticRole.Consumer && world.Machines.Status(visual.Building) != Torteza.Sim.Machines.MachineStatus.Working)
            {
                continue;
            }

            // Rpm becomes radians per second times frame time: at 60 rpm and dt 0.5 the angle
            // grows by π, and Wrap keeps it in [0, Tau).
            visual.Angle = Mathf.Wrap(visual.Angle + (float)(net.Rpm / 60.0 * Mathf.Tau) * dt, 0, Mathf.Tau);
            // The whole basis is replaced each frame, which is why the spinner's position lives on
            // its parent anchor.
            visual.Spinner.Basis = new Basis(visual.Axis, visual.Angle);
        }
    }

    private void Rebuild()
    {
        // RemoveChild detaches at once while QueueFree deletes at frame end, so old nodes leave
        // GetChildren before new ones are added. This removes every child, belt-item nodes
        // included.
        foreach (var child in GetChildren())
        {
            RemoveChild(child);
            child.QueueFree();
        }

        _visuals.Clear();
        _beltItems.Clear();
        foreach (var building in _host.World.Buildings.All)
        {
            // The machine definition is looked up by MachineId and must exist in the machine data.
            var visual = new Visual { Building = building, Def = _host.World.Data.Machines[building.MachineId] };
            AddChild(Build(visual));
            _visuals.Add(visual);
        }
    }

    /// <summary>The items riding the belts, one MultiMesh per item (BeltItems_id): a small box in the item's
    /// colour, along its belt from the side it came in through the centre to the front.</summary>
    private void UpdateBeltItems(World world)
    {
        var byItem = new Dictionary<string, List<Transform3D>>();
        foreach (var b in world.Buildings.All)
        {
            // Buildings with no belt state or an empty belt are skipped.
            if (world.Belts.StateOf(b.Id) is not { Items.Count: > 0 } belt) continue;
            var from = world.Belts.InputSide(b).ToOffset();
            var to = b.Facing.ToOffset();
            foreach (var item in belt.Items)
            {
                // t goes from 0 at entry to 1 at exit. Below 0.5 the item sits toward the input
                // side, shrinking to the centre; above 0.5 it moves toward the facing side. At t =
                // 0.25 it is a quarter of the input offset from the centre, and at t = 0.75 a
                // quarter of the facing offset.
                var t = item.Pos / (float)BeltSystem.Length;
                var along = t < 0.5f ? new Vector3(from.X, 0, from.Z) * (0.5f - t) : new Vector3(to.X, 0, to.Z) * (t - 0.5f);
                if (!byItem.TryGetValue(item.Item, out var list)) byItem[item.Item] = list = [];
                list.Add(new Transform3D(Basis.Identity, GridMath.TileCenter(b.Origin) + along + new Vector3(0, 0.3f, 0)));
            }
        }
        // Item kinds with nothing on the belts this frame keep their node but show no instances.
        foreach (var (id, node) in _beltItems)
            if (!byItem.ContainsKey(id)) node.Multimesh.VisibleInstanceCount = 0;
        foreach (var (id, list) in byItem)
        {
            if (!_beltItems.TryGetValue(id, out var node))
            {
                // A node is created once per item kind, on first sight, coloured from the item's
                // data.
                var size = GridMath.BeltItemSize * 0.8f;
                var mesh = new BoxMesh { Size = new Vector3(size, size, size), Material = ModelLibrary.Stylized(new Color(world.Data.Items[id].Color)) };
                node = new MultiMeshInstance3D { Name = "BeltItems_" + id, Multimesh = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh } };
                AddChild(node);
                _beltItems[id] = node;
            }
            var mm = node.Multimesh;
            // The instance buffer only grows; VisibleInstanceCount hides the unused tail, so
            // dropping from 10 items to 4 shows only instances 0–3.
            if (mm.InstanceCount < list.Count) mm.InstanceCount = list.Count;
            mm.VisibleInstanceCount = list.Count;
            for (var i = 0; i < list.Count; i++) mm.SetInstanceTransform(i, list[i]);
        }
    }

    /// <summary>
    /// Returns the root node for one building and, as it goes, fills v with its meshes, spinner,
    /// effects and stage layers.
    /// </summary>
    private Node3D Build(Visual v)
    {
        var building = v.Building;
        var root = new Node3D { Name = $"Building_{building.Id}" };
        // The root sits at the centre of the footprint: origin x 1 with width 1 gives x 1.5.
        root.Position = new Vector3(building.Origin.X + building.Width / 2.0f, 0, building.Origin.Z + building.Depth / 2.0f);

        var holder = root;
        // ModelId may name a belt-curve scene; if instancing that yields null, the plain machine
        // model is tried.
        var model = ModelLibrary.Instantiate(ModelId(building)) ?? ModelLibrary.Instantiate(building.MachineId);
        if (model != null)
        {
            model.RotationDegrees = new Vector3(0, ModelLibrary.FacingYaw(building.Facing), 0);
            holder.AddChild(model);
            foreach (var mesh in ModelLibrary.AllMeshes(model))
            {
                // Library meshes are recorded with no original material, so clearing the tint sets
                // MaterialOverride back to null and the model's own materials show again.
                v.Meshes.Add((mesh, null));
            }

            AttachEffects(v, model);
            // The first descendant whose name starts with Spin becomes the spinner, with its axis
            // taken per machine from the library.
            if (model.FindChild("Spin*", true, false) is Node3D spinner)
            {
                v.Spinner = spinner;
                v.Axis = ModelLibrary.SpinAxis(building.MachineId);
            }

            // Models return here, so they never get the procedural front marker further down.
            return root;
        }

        // A source is turned so its spindle runs along the longer side, including when the
        // footprint is square. Other roles are turned when facing north or south, so their
        // X-aligned parts follow the facing.
        var lateral = v.Def.Kinetic == KineticRole.Source ? building.Depth >= building.Width : building.Facing is Direction.North or Direction.South;
        var pivot = new Node3D { RotationDegrees = new Vector3(0, lateral ? 90 : 0, 0) };
        holder.AddChild(pivot);
        var material = MaterialFor(building.MachineId);

        switch (v.Def.Kinetic)
        {
            case KineticRole.Shaft:
                // A shaft is a roller along the pivot's X axis plus a dark pin 0.30 off centre.
                var roller = Spinner(pivot, v, new Vector3(0, 0.45f, 0), Vector3.Right);
                AddMesh(v, roller, new BoxMesh { Size = new Vector3(1f, 0.2f, 0.2f) }, Vector3.Zero, material);
                AddMesh(v, roller, new BoxMesh { Size = new Vector3(0.08f, 0.26f, 0.08f) }, new Vector3(0.30f, 0, 0), _dark);
                break;
            case KineticRole.Cog:
                // Cogs spin about Up, so they hang on the holder and ignore the pivot's rotation.
                var rotor = Spinner(holder, v, new Vector3(0, 0.45f, 0), Vector3.Up);
                AddMesh(v, rotor, new CylinderMesh { TopRadius = 0.34f, BottomRadius = 0.34f, Height = 0.16f, RadialSegments = 16 }, Vector3.Zero, material);
                for (var i = 0; i < 8; i++)
                {
                    // Eight teeth sit 45° apart at radius 0.40; turning each by -a points its
                    // local X axis outward along the radius.
                    var a = i * Mathf.Tau / 8;
                    var tooth = AddMesh(v, rotor, new BoxMesh { Size = new Vector3(0.14f, 0.16f, 0.12f) }, new Vector3(Mathf.Cos(a) * 0.40f, 0, Mathf.Sin(a) * 0.40f), material);
                    tooth.Rotation = new Vector3(0, -a, 0);
                }

                foreach (var post in new[] { Vector3.Right, Vector3.Left, Vector3.Forward, Vector3.Back })
                {
                    // Four dark posts, 0.44 out on each horizontal axis at rotor height, stay
                    // still because they sit on the holder.
                    AddMesh(v, holder, new BoxMesh { Size = new Vector3(0.14f, 0.14f, 0.14f) }, (post * 0.44f) + new Vector3(0, 0.45f, 0), _dark);
                }

                break;
            case KineticRole.Source:
                // The spindle spans the longer footprint side; the pivot has already turned it
                // along that side.
                var lineLength = Mathf.Max(building.Width, building.Depth);
                var spindle = Spinner(pivot, v, new Vector3(0, 0.55f, 0), Vector3.Right);
                AddMesh(v, spindle, new BoxMesh { Size = new Vector3(lineLength, 0.16f, 0.16f) }, Vector3.Zero, _dark);
                foreach (var x in new[] { -lineLength / 2f + 0.15f, lineLength / 2f - 0.15f })
                {
                    // Two discs sit 0.15 in from each end; the π/2 turn about Z lays each
                    // cylinder's axis along the spindle.
                    var end = AddMesh(v, spindle, new CylinderMesh { TopRadius = 0.70f, BottomRadius = 0.70f, Height = 0.08f, RadialSegments = 20 }, new Vector3(x, 0, 0), material);
                    end.Rotation = new Vector3(0, 0, Mathf.Pi / 2);
                }

                for (var i = 0; i < 6; i++)
                {
                    // Six blades sit 60° apart on a circle of radius 0.45 around the spindle, each
                    // turned by -theta about it.
                    var theta = i * Mathf.Tau / 6;
                    var blade = AddMesh(v, spindle, new BoxMesh { Size = new Vector3(lineLength - 0.45f, 0.05f, 0.42f) }, new Vector3(0, Mathf.Sin(theta) * 0.45f, Mathf.Cos(theta) * 0.45f), material);
                    blade.Rotation = new Vector3(-theta, 0, 0);
                }

                break;
            case KineticRole.Consumer:
                // A consumer gets a body at 65% of the machine's listed height, topped by a disc
                // and bar that spin about the pivot's Back axis.
                var height = MachineVisuals.Height(building.MachineId) * 0.65f;
                AddMesh(v, holder, new BoxMesh { Size = new Vector3(building.Width - 0.12f, height, building.Depth - 0.12f) }, new Vector3(0, height / 2, 0), material);
                var cone = Spinner(pivot, v, new Vector3(0, height, 0), Vector3.Back);
                var rim = AddMesh(v, cone, new CylinderMesh { TopRadius = 0.30f, BottomRadius = 0.30f, Height = 0.04f, RadialSegments = 16 }, Vector3.Zero, _metal);
                rim.Rotation = new Vector3(Mathf.Pi / 2, 0, 0);
                AddMesh(v, cone, new BoxMesh { Size = new Vector3(0.06f, 0.60f, 0.05f) }, Vector3.Zero, _dark);
                break;
            default:
                // Any other role, None included, becomes a static full-height box with no spinner,
                // so _Process never turns it.
                var bodyHeight = MachineVisuals.Height(building.MachineId);
                AddMesh(v, holder, new BoxMesh { Size = new Vector3(building.Width - 0.1f, bodyHeight, building.Depth - 0.1f) }, new Vector3(0, bodyHeight / 2, 0), material);
                break;
        }

        // Only KineticRole.None buildings get a dark cube on the front edge: width 2 facing east
        // gives offset (1, 0, 0) and x 0.98.
        if (v.Def.Kinetic == KineticRole.None)
        {
            var offset = building.Facing.ToOffset();
            AddMesh(v, holder, new BoxMesh { Size = new Vector3(0.18f, 0.18f, 0.18f) }, new Vector3(offset.X * (building.Width / 2.0f - 0.02f), 0.30f, offset.Z * (building.Depth / 2.0f - 0.02f)), _dark);
        }

        return root;
    }

    private static void AttachEffects(Visual v, Node3D model)
    {
        // The markers are every Node3D below the model, gathered before any particles or lights
        // are attached, so nodes added here are never matched.
        foreach (var marker in model.FindChildren("*", "Node3D", true, false).OfType<Node3D>().ToList())
        {
            var name = marker.Name.ToString();
            // Stage markers carry a chapter number after the five-letter prefix, so Stage3 gives
            // 3; a name whose rest is not a number is ignored.
            if (name.StartsWith("Stage") && int.TryParse(name.Substring(5), out var chapter))
            {
                v.Stages.Add((marker, chapter));
            }
            else if (name.StartsWith("Smoke"))
            {
                // Each effect marker gets its own emitter but shares its kind's static material
                // and mesh; the two numbers are particle count and lifetime in seconds.
                v.Smoke.Add(AddParticles(marker, SmokeProcess(), SmokeMesh(), 10, 2.6));
            }
            else if (name.StartsWith("Dust"))
            {
                v.Dust.Add(AddParticles(marker, DustProcess(), DustMesh(), 12, 0.55));
            }
            else if (name.StartsWith("Splash"))
            {
                v.Splash.Add(AddParticles(marker, SplashProcess(), SplashMesh(), 16, 0.7));
            }
            else if (name.StartsWith("Lamp"))
            {
                // Lamps start dark; UpdateEffects sets their energy from the day cycle every
                // frame.
                var lamp = new OmniLight3D
                {
                    Name = "LampLight",
                    LightColor = new Color(1f, 0.74f, 0.42f),
                    OmniRange = 2.6f,
                    OmniAttenuation = 1.4f,
                    LightEnergy = 0,
                    ShadowEnabled = false,
                };
                marker.AddChild(lamp);
                v.Lamps.Add(lamp);
            }
        }
    }

    /// <summary>
    /// Emitters start off and are switched on by UpdateEffects. With LocalCoords off, particles
    /// already emitted stay in world space when the marker moves. The fixed visibility box spans -2
    /// to 2 in x and z and -1 to 3 in y around the marker.
    /// </summary>
    private static GpuParticles3D AddParticles(Node3D marker, ParticleProcessMaterial process, Mesh mesh, int amount, double lifetime)
    {
        var particles = new GpuParticles3D
        {
            Name = "Particles",
            Amount = amount,
            Lifetime = lifetime,
            ProcessMaterial = process,
            DrawPass1 = mesh,
            Emitting = false,
            LocalCoords = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(new Vector3(-2, -1, -2), new Vector3(4, 4, 4)),
        };
        marker.AddChild(particles);
        return particles;
    }

    private void UpdateEffects(Visual v, World world, Torteza.Sim.Kinetics.NetworkInfo? net)
    {
        // A crafting station works when any online player has queued jobs and can reach any of its
        // tiles. Other buildings work only if they are processors or farms whose machine status is
        // Working.
        var working = v.Def.Crafting
            ? world.Players.Any(p => p.Online && p.Crafting.Jobs.Count > 0 && v.Building.Tiles.Any(p.Body.CanReach))
            : (world.Machines.IsProcessor(v.Building.MachineId) || v.Def.Farm != null) && world.Machines.Status(v.Building) == Torteza.Sim.Machines.MachineStatus.Working;
        // Smoke and dust also stop while paused.
        var running = working && !_host.Paused;
        foreach (var emitter in v.Smoke)
        {
            emitter.Emitting = running;
        }

        foreach (var emitter in v.Dust)
        {
            emitter.Emitting = running;
        }

        foreach (var emitter in v.Splash)
        {
            // Splash ignores whether the machine is working and follows only network power and
            // pause.
            emitter.Emitting = !_host.Paused && net != null && net.Powered;
        }

        foreach (var (layer, chapter) in v.Stages)
        {
            // A stage layer shows once the current chapter is past its number, so Stage2 appears
            // from chapter 3.
            layer.Visible = world.Progression.CurrentChapterId > chapter;
        }

        var night = DayCycle.Night;
        foreach (var lamp in v.Lamps)
        {
            // Lamp brightness is 1.6 times DayCycle.Night, rewritten every frame.
            lamp.LightEnergy = night * 1.6f;
        }
    }

    /// <summary>
    /// Particle scale over its life starts at 0.2, peaks at 1 at peakAt and shrinks to 0 at the
    /// end.
    /// </summary>
    private static Curve PuffCurve(float peakAt)
    {
        var curve = new Curve();
        curve.AddPoint(new Vector2(0f, 0.2f));
        curve.AddPoint(new Vector2(peakAt, 1f));
        curve.AddPoint(new Vector2(1f, 0f));
        return curve;
    }

    /// <summary>
    /// Smoke rises slowly and drifts sideways because its gravity points up and along x and z.
    /// </summary>
    private static ParticleProcessMaterial SmokeProcess() => _smokeProcess ??= new ParticleProcessMaterial
    {
        Direction = new Vector3(0, 1, 0),
        Spread = 12f,
        InitialVelocityMin = 0.25f,
        InitialVelocityMax = 0.45f,
        Gravity = new Vector3(0.18f, 0.10f, 0.06f),
        ScaleMin = 0.7f,
        ScaleMax = 1.1f,
        ScaleCurve = new CurveTexture { Curve = PuffCurve(0.35f) },
    };

    private static Mesh SmokeMesh() => _smokeMesh ??= new SphereMesh
    {
        Radius = 0.11f,
        Height = 0.22f,
        RadialSegments = 6,
        Rings = 3,
        Material = ModelLibrary.Stylized(new Color(0.93f, 0.91f, 0.87f)),
    };

    /// <summary>
    /// Dust is thrown forward and upward, then pulled down by gravity of -3, with no scale curve.
    /// </summary>
    private static ParticleProcessMaterial DustProcess() => _dustProcess ??= new ParticleProcessMaterial
    {
        Direction = new Vector3(0, 0.7f, -1),
        Spread = 40f,
        InitialVelocityMin = 0.5f,
        InitialVelocityMax = 0.9f,
        Gravity = new Vector3(0, -3f, 0),
        ScaleMin = 0.6f,
        ScaleMax = 1.2f,
    };

    private static Mesh DustMesh() => _dustMesh ??= new BoxMesh
    {
        Size = new Vector3(0.035f, 0.035f, 0.035f),
        Material = ModelLibrary.Stylized(new Color("e8d5a9")),
    };

    /// <summary>
    /// Splash spawns across a flat box 0.4 wide and 1.8 long and falls back under gravity of -4.
    /// </summary>
    private static ParticleProcessMaterial SplashProcess() => _splashProcess ??= new ParticleProcessMaterial
    {
        EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
        EmissionBoxExtents = new Vector3(0.20f, 0.02f, 0.9f),
        Direction = new Vector3(0, 1, 0),
        Spread = 35f,
        InitialVelocityMin = 0.7f,
        InitialVelocityMax = 1.2f,
        Gravity = new Vector3(0, -4f, 0),
        ScaleMin = 0.6f,
        ScaleMax = 1.1f,
        ScaleCurve = new CurveTexture { Curve = PuffCurve(0.2f) },
    };

    private static Mesh SplashMesh() => _splashMesh ??= new SphereMesh
    {
        Radius = 0.035f,
        Height = 0.07f,
        RadialSegments = 6,
        Rings = 3,
        Material = ModelLibrary.Stylized(new Color(0.85f, 0.94f, 1f)),
    };

    /// <summary>
    /// Non-belts use their machine id. A belt whose input side is one counter-clockwise turn from
    /// its facing gets the left curve, and one clockwise turn the right curve. Any other input side
    /// keeps the straight model.
    /// </summary>
    private string ModelId(Building b)
    {
        // Prefers a machine-specific curve scene and otherwise falls back to the generic belt
        // curve name.
        string Curve(string suffix) => ModelLibrary.Scene($"{b.MachineId}_curve_{suffix}") != null ? $"{b.MachineId}_curve_{suffix}" : $"belt_curve_{suffix}";
        if (!_host.World.Data.Machines[b.MachineId].IsBelt)
        {
            return b.MachineId;
        }

        var side = _host.World.Belts.InputSide(b);
        if (side == b.Facing.RotateCounterClockwise())
        {
            return Curve("l");
        }

        if (side == b.Facing.RotateClockwise())
        {
            return Curve("r");
        }

        return b.MachineId;
    }

    /// <summary>
    /// The position goes on the anchor, so the spinner's own transform carries only the rotation
    /// that _Process writes. It sets v.Spinner and v.Axis, so a later call for the same visual
    /// replaces an earlier one.
    /// </summary>
    private static Node3D Spinner(Node3D parent, Visual v, Vector3 position, Vector3 axis)
    {
        var anchor = new Node3D { Position = position };
        parent.AddChild(anchor);
        var spinner = new Node3D { Name = "Spinner" };
        anchor.AddChild(spinner);
        v.Spinner = spinner;
        v.Axis = axis;
        return spinner;
    }

    /// <summary>
    /// Records the mesh with its material so SetTint can restore that material after an overload
    /// ends.
    /// </summary>
    private static MeshInstance3D AddMesh(Visual v, Node3D parent, Mesh mesh, Vector3 position, Material material)
    {
        var instance = new MeshInstance3D { Mesh = mesh, Position = position, MaterialOverride = material };
        parent.AddChild(instance);
        v.Meshes.Add((instance, material));
        return instance;
    }

    private void SetTint(Visual v, bool overloaded)
    {
        // Materials are reassigned only when the overload state flips, not every frame.
        if (v.Tinted == overloaded)
        {
            return;
        }

        v.Tinted = overloaded;
        foreach (var (mesh, material) in v.Meshes)
        {
            mesh.MaterialOverride = overloaded ? _overload : material;
        }
    }

    private Material MaterialFor(string machineId)
    {
        // Holds one material per machine id, built from the machine's data colour on first use.
        if (_materials.TryGetValue(machineId, out var cached))
        {
            return cached;
        }
        var color = _host.World.Data.Machines[machineId].Color;
        var material = ModelLibrary.Stylized(new Color(color), 0.7f);
        _materials[machineId] = material;
        return material;
    }

    /// <summary>
    /// Per-building render state built by Build and read every frame by _Process and UpdateEffects;
    /// Angle and Tinted carry across frames until the next rebuild.
    /// </summary>
    private sealed class Visual
    {
        public required Building Building;
        public required MachineDef Def;
        /// <summary>
        /// Original is null for library-model meshes, which means no override.
        /// </summary>
        public readonly List<(MeshInstance3D Mesh, Material? Original)> Meshes = [];
        public readonly List<GpuParticles3D> Smoke = [];
        public readonly List<GpuParticles3D> Dust = [];
        public readonly List<GpuParticles3D> Splash = [];
        public readonly List<OmniLight3D> Lamps = [];
        public readonly List<(Node3D Layer, int MinChapter)> Stages = [];
        public Node3D? Spinner;
        public Vector3 Axis = Vector3.Right;
        public float Angle;
        public bool Tinted;
    }
}

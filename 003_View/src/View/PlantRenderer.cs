/*
 * Draws the plants in the simulation world as instanced meshes, with one MultiMeshInstance3D child
 * per model name. _Process rebuilds everything when the plant set's Version changes, and also
 * every quarter second, because growth stage and scale depend on the world tick. Rebuild groups
 * transforms by model, then creates or reuses a node for each model and empties nodes left with no
 * plants.
 */
using Godot;
using Torteza.Sim.Core;
using Torteza.Sim.Growth;
using Torteza.Sim.WorldGen;
using Torteza.Game;
using System.Collections.Generic;
using GodotArray = Godot.Collections.Array;
using GodotDictionary = Godot.Collections.Dictionary;

namespace Torteza.View;

public partial class PlantRenderer : Node3D {
	private readonly Dictionary<string, MultiMeshInstance3D> _nodes = new();
	private int _version = -1;
	private const double RefreshSeconds = 0.25;
	private SimulationHost _host;
	private double _timer;

	public override void _Ready() {
		_host = GetNode<SimulationHost>("%SimulationHost");
	}

	public override void _Process(double delta) {
		_timer -= delta;
		Plants plants = _host.World.Plants;
		// A rebuild is skipped only when the version is unchanged and the timer is still positive,
		// so tick-driven growth still appears without a version bump.
		if (plants.Version == _version && _timer > 0)
			return;
		_version = plants.Version;
		_timer = RefreshSeconds;
		Rebuild();
	}

	private void Rebuild() {
		World w = _host.World;
		var transforms = new Dictionary<string, List<Transform3D>>();
		var tiles = new Dictionary<string, List<GridPos>>();
		foreach ((GridPos pos, PlantState state) in w.Plants.All) {
			if (!w.Data.Items.TryGetValue(state.ItemId, out var def) || def.Plant is null)
				continue;
			GrowthProfile p = Plants.ProfileOf(def.Plant);
			GrowthStage stage = Growth.StageAt(state.PlantedTick, w.Tick, p);
			long age = w.Tick - state.PlantedTick;
			float youngTicks = p.TicksToYoung;
			float matureTicks = p.TicksToMature;
			// rot comes from the tile coordinates and is used both as a fraction of a full yaw
			// turn and to pick the mature scale. A sapling at half of TicksToYoung gets scale 0.9
			// (halfway between 0.75 and 1.05).
			float rot = (float)Hash.Unit(2471UL, pos.X, pos.Z);
			(string model, float scale) = stage switch {
				GrowthStage.Sapling => ("tree_sapling",
				Mathf.Lerp(0.75f, 1.05f, Mathf.Clamp(age / youngTicks, 0f, 1f))),
				GrowthStage.Young => ("tree_young",
				Mathf.Lerp(0.8f, 1.0f, Mathf.Clamp((age - youngTicks) / (matureTicks - youngTicks), 0f, 1f))),
				_ => (ModelLibrary.TreeModel(w.Map.GetTile(pos).Biome, pos.X, pos.Z), Mathf.Lerp(0.9f, 1.1f, rot)),
			};
			Basis basis = new Basis(Vector3.Up, rot * Mathf.Tau)
				.Scaled(new Vector3(scale, scale, scale));
			if (!transforms.TryGetValue(model, out var list))
				transforms[model] = list = new List<Transform3D>();
			if (!tiles.TryGetValue(model, out var positions))
				tiles[model] = positions = new List<GridPos>();
			positions.Add(pos);
			Vector3 c = GridMath.TileCenter(pos);
			// sit on the terrain surface
			c.Y = WorldRenderer.GroundHeight(w.Map, c.X, c.Z);
			list.Add(new Transform3D(basis, c));
		}
		// Unused nodes are set to zero instances rather than freed, so they can be reused later.
		foreach ((string model, MultiMeshInstance3D mm) in _nodes) {
			if (!transforms.ContainsKey(model))
				mm.Multimesh.InstanceCount = 0;
		}
		foreach ((string model, List<Transform3D> list) in transforms) {
			if (!_nodes.TryGetValue(model, out var mm)) {
				// When a model has no mesh, its plants are dropped and no node is cached, so the
				// lookup repeats on every rebuild.
				Mesh? mesh = ModelLibrary.TreeMesh(model);
				if (mesh is null)
					continue;
				mm = new MultiMeshInstance3D {
					Name = "Plants_" + model,
					Multimesh = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh }
				};
				AddChild(mm);
				_nodes[model] = mm;
			}
			var multimesh = mm.Multimesh;
			// Setting the count first sizes the instance buffer, and the transforms are written
			// into it afterwards.
			multimesh.InstanceCount = list.Count;
			for (int i = 0; i < list.Count; i++)
				multimesh.SetInstanceTransform(i, list[i]);
		}
	}
}

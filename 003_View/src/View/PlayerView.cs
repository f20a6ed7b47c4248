using System;
using System.Collections.Generic;
using System.Linq;
using Torteza.Game;
using Torteza.Sim.Core;
using Godot;

namespace Torteza.View;

/// <summary>
/// Visual for one player's character. The root node holds the body model (or a fallback box),
/// an x-ray silhouette copy of it, and for remote players a floating nametag.
///
/// 1. Interpolates the position between the previous and current sim position using the
///    simulation host's alpha.
/// 2. Picks the animation (chop, walk, build, idle) from the sim state and eases the facing.
/// 3. Emits a Beat event when certain points of an animation are crossed: for example, a "chop"
///    beat when the player is chopping, "hammer" beats while building... and then the beat
///    event maps to sounds.
/// </summary>
public partial class PlayerView : Node3D
{
	// Animation names.
	public const string Idle = "Idle", Walk = "Walk", Chop = "Chop", Build = "Build";

	const float BodySize = 0.6f;
	const double BuildAnimSeconds = 0.9;
	const float TurnSpeed = 14f;

	public int PlayerId { get; set; }

	/// <summary>
	/// Init may set this before _Ready. Otherwise _Ready looks it up by unique name.
	/// </summary>
	SimulationHost _host;
	SimulationHost Host => _host;

	/// <summary>
	/// The character model: the "player" model from the model library (named "Lumberjack") with a
	/// silhouette copy attached, or a plain box when the model is missing. Initialized in _Ready().
	/// </summary>
	Node3D _body;
	Label3D _nameTag;
	AnimationPlayer _anim, _silhouetteAnim;
	float _yaw, _targetYaw;   // Yaw in object local space (to turn the dude)
	double _buildTimer;   // Seconds left to hold the Build animation after this player placed a machine.
	public string CurrentAnimation { get; private set; } = "";

	// Event raised when an animation has reached a beat time: Match the time to sounds or particles.
	public static event Action<PlayerView, string> Beat;
	public const string BeatStep = "step", BeatChop = "chop", BeatHammer = "hammer";

	// Fractions of the animation length at which each beat fires once per playback
	static readonly Dictionary<string, (float, string)[]> Beats = new()
	{
		[Walk] = new[] { (0.0f, BeatStep), (0.5f, BeatStep) },
		[Chop] = new[] { (0.667f, BeatChop) },
		[Build] = new[] { (0.25f, BeatHammer), (0.75f, BeatHammer) },
	};

	/// <summary>
	/// Always prev beat frac (0 to 1 over 1 loop) for change detection.
	/// </summary>
	float _lastFrac = -1f;

	public void Init(SimulationHost host, int playerId)
	{
		_host = host;
		PlayerId = playerId;
	}

	/// <summary>
	/// PlayerId 0 stands for the local player. This can be null, and every reader checks for that.
	/// </summary>
	public PlayerState State => Host.World.PlayerById(PlayerId == 0 ? Host.LocalPlayerId : PlayerId);

	public override void _Ready()
	{
		if (_host == null)
			_host = GetNode<SimulationHost>("%SimulationHost");
		// Removed again in _ExitTree.
		Host.EventRaised += OnSimEvent;

		var silhouetteMaterial = new StandardMaterial3D
		{
			AlbedoColor = new Color(1f, 0.6f, 0.25f, 0.35f),
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			NoDepthTest = true,
			RenderPriority = 10
		};

		// Model library replacing the box below begins here.
		var lumberjack = ModelLibrary.Instantiate("player");
		if (lumberjack != null)
		{
			lumberjack.Name = "Lumberjack";
			AddChild(lumberjack);
			_body = lumberjack;
			_anim = FindAnimationPlayer(lumberjack);
			// Every clip is forced to loop, Chop and Build included, so beats repeat on each loop.
			if (_anim != null)
				foreach (var name in _anim.GetAnimationList())
					_anim.GetAnimation(name).LoopMode = Animation.LoopModeEnum.Linear;

			var silhouetteMat = new ShaderMaterial
			{
				Shader = GD.Load<Shader>("res://shaders/xray_silhouette.gdshader"),
				RenderPriority = 10,
			};
			// A second instance of the same scene is parented under the body, so it follows the
			// body's turn. Its own AnimationPlayer must receive every Play and SpeedScale change.
			var silhouette = ModelLibrary.Scene("player").Instantiate<Node3D>();
			silhouette.Name = "Silhouette";
			foreach (var mesh in ModelLibrary.AllMeshes(silhouette))
			{
				mesh.MaterialOverride = silhouetteMat;
				mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
			}
			lumberjack.AddChild(silhouette);
			_silhouetteAnim = FindAnimationPlayer(silhouette);
		}
		else
		{
			_body = new Node3D { Name = "Body" };
			AddChild(_body);
			var mesh = new BoxMesh { Size = new Vector3(BodySize, BodySize, BodySize) };
			_body.AddChild(new MeshInstance3D
			{
				Mesh = mesh, Position = new Vector3(0, BodySize / 2f, 0),
				MaterialOverride = ModelLibrary.Stylized(new Color("e0772f"), BodySize),
			});
			// The fallback box has no AnimationPlayer, so _anim stays null: no clips play and no
			// beats fire.
			_body.AddChild(new MeshInstance3D { Mesh = mesh, Position = new Vector3(0, BodySize / 2f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, MaterialOverride = silhouetteMaterial });
		}


		if (PlayerId != 0)
		{
			// The name of the player, floating above.
			_nameTag = new Label3D
			{
				Name = "NameTag",
				Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
				NoDepthTest = true,
				FixedSize = true,
				PixelSize = 0.0022f,
				FontSize = 30,
				OutlineSize = 10,
				Modulate = new Color("fff3d6"),
				OutlineModulate = new Color(0.12f, 0.09f, 0.06f, 0.9f),
				Position = new Vector3(0, 2.25f, 0),
				RenderPriority = 20,
			};
			AddChild(_nameTag);
		}
		if (PlayerId == 0)
		{
			// Resource-gain popups belong to the local player only,
			// and are skipped in Showcase.
			if (!(GameSession.Instance?.IsShowcase ?? false))
			{
				var popups = new PickupPopups { Name = "PickupPopups" };
				popups.Init(Host);
				AddChild(popups);
			}
		}
		// Placing the model before the first frame keeps it from showing at the origin for one
		// frame.
		Snap();
		Play(Idle);
	}

	public override void _ExitTree() => Host.EventRaised -= OnSimEvent;

	public override void _Process(double delta)
	{
		var p = State;
		// An offline player is only hidden. Its animation state is left as it was.
		if (p == null || !p.Online)
		{
			Visible = false;
			return;
		}
		Visible = true;
		if (_nameTag != null)
			_nameTag.Text = p.Name;

		Snap();

		var world = Host.World;
		var body = p.Body;
		double stepX = body.X - body.PrevX;
		double stepZ = body.Z - body.PrevZ;
		// A squared threshold of 1e-8 means moving more than 1e-4 units per tick counts as
		// walking.
		bool moving = stepX * stepX + stepZ * stepZ > 1e-8;
		_buildTimer -= delta;

		string name; // chop > walk > build > idle
		if (body.HarvestTarget is { } target)
		{
			name = Chop;
			// +0.5 aims at the centre of the target tile.
			FaceTowards(target.X + 0.5, target.Z + 0.5);
		}
		else if (moving)
		{
			name = Walk;
			// This is set only while moving, so the last facing is kept after the player stops.
			_targetYaw = Mathf.Atan2((float)-stepX, (float)-stepZ);
		}
		else if (_buildTimer > 0 || ((p.Crafting.Jobs.Count > 0) && world.NearCraftingStation(p)))
		{
			name = Build;
		}
		else
			name = Idle;
		Play(name);

		// The walk animation's playback speed follows the distance moved per tick, clamped;
		// all other animations play at normal speed.
		if (_anim != null)
		{
			float distance = Mathf.Sqrt((float)(stepX * stepX + stepZ * stepZ));
			float expected = (float)(Player.Speed * SimClock.SecondsPerTick);
			// At exactly the expected distance per tick the rate is 1 × 1.6. The clamp limits Walk
			// to between 0.64 and 2.56.
			float rate = name == Walk ? Mathf.Clamp(distance / expected, 0.4f, 1.6f) * 1.6f : 1;
			_anim.SpeedScale = rate;
			if (_silhouetteAnim != null)
				_silhouetteAnim.SpeedScale = rate;
		}

		EmitBeats();

		// Render-only Yaw Easing toward Target Angle.
		_yaw = Mathf.LerpAngle(_yaw, _targetYaw, 1f - Mathf.Exp(-TurnSpeed * (float)delta));
		_body.Rotation = new Vector3(0, _yaw, 0);
	}
	// Per frame beat emission:
	// Each beat of the current animation fires once per loop, when the playback position
	// crosses its fraction of the animation length. Nothing fires while the sim is paused.
	void EmitBeats()
	{
		if (_anim == null || !_anim.IsPlaying() || Host.Paused || !Beats.TryGetValue(CurrentAnimation, out var beats))
			return;
		float len = (float)_anim.CurrentAnimationLength;
		if (len <= 0)
			return;
		// % 1 keeps frac in [0, 1) even when the position equals the length.
		float frac = (float)(_anim.CurrentAnimationPosition / len) % 1f;
		float prev = _lastFrac;
		_lastFrac = frac;
		// After a Play the first frame only records the position. A beat at 0.0, such as the first
		// step, therefore first fires on the wrap.
		if (prev < 0) // First frame under Play(), no emission
			return;
		foreach (var (point, beatName) in beats)
		{
			bool hit = frac >= prev
				? (prev < point && point <= frac) // No skip
				: (point > prev || point <= frac); // Wraparound
			if (hit)
				Beat?.Invoke(this, beatName);
		}
	}

	/// <summary>
	/// Update position (with interpolation) and ground height.
	/// </summary>
	void Snap()
	{
		var p = State;
		if (p == null)
			return;
		var b = p.Body;
		float a = Host.Alpha;
		// Alpha blends the previous and current tick positions. Height is sampled at the blended
		// x/z, so the body follows the ground between ticks.
		float x = (float)Mathf.Lerp(b.PrevX, b.X, a), z = (float)Mathf.Lerp(b.PrevZ, b.Z, a);
		Position = new Vector3(x,
			WorldRenderer.GroundHeight(Host.World.Map, x, z),
			z);
	}

	void FaceTowards(double x, double z)
	{
		var p = State;
		if (p == null) return;
		var body = p.Body;
		double dx = x - body.X, dz = z - body.Z;
		// A target this close gives no usable direction, so the current facing is kept.
		if (dx * dx + dz * dz > 1e-6)
			_targetYaw = Mathf.Atan2((float)-dx, (float)-dz);
	}

	void Play(string name)
	{
		// Returning early here means the 0.15 s crossfade and the beat reset happen only when the
		// animation actually changes.
		if (name == CurrentAnimation)
			return;
		CurrentAnimation = name;
		// The reset happens even when the model lacks this clip, so CurrentAnimation always
		// matches the chosen state.
		_lastFrac = -1f;
		if (_anim == null || !_anim.HasAnimation(name))
			return;
		_anim.Play(name, 0.15);
		_silhouetteAnim?.Play(name, 0.15);
	}

	void OnSimEvent(SimEvent e)
	{
		// Comparing with State's Id lets the local player, PlayerId 0, match events carrying its
		// real id. A null State never matches.
		if (e is not MachinePlaced mp || e.PlayerId != State?.Id)
			return;
		_buildTimer = BuildAnimSeconds;
		// Faces the centre of the building's footprint.
		if (Host.World.Buildings.ById(mp.BuildingId) is { } b)
			FaceTowards(b.Origin.X + b.Width / 2.0, b.Origin.Z + b.Depth / 2.0);
	}

	/// <summary>
	/// Searches the whole subtree, including nodes not owned by the scene, and takes the first
	/// AnimationPlayer found.
	/// </summary>
	static AnimationPlayer FindAnimationPlayer(Node root) =>
		root.FindChildren("*", "AnimationPlayer", true, false).OfType<AnimationPlayer>().FirstOrDefault();
}

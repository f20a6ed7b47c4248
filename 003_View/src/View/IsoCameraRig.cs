using System;
using System.Globalization;
using Torteza.Game;
using Godot;

namespace Torteza.View;

/// <summary>
/// The camera holds the true isometric pitch (35.26° down from horizontal)
/// and zooms by orthographic size only — never tilts. The camera_left and
/// camera_right actions turn the yaw 90° and ease into place.
/// </summary>
public partial class IsoCameraRig : Node3D
{
    /// <summary>
    /// The true isometric angle, atan(1/√2) ≈ 35.264°. It is negative so the camera pitches
    /// downward.
    /// </summary>
    private const float IsoPitchDegrees = -35.264f;
    /// <summary>
    /// The camera sits this far back along the pitched axis. The tilt-shift focus plane is measured
    /// from this distance.
    /// </summary>
    private const float CameraDistance = 80f;

    [Export] public float ZoomMin = 6f;
    [Export] public float ZoomMax = 60f;
    /// <summary>
    /// Each wheel notch divides or multiplies the view size by this factor.
    /// </summary>
    [Export] public float ZoomStep = 1.15f;
    [Export] public float Smoothing = 10f;
    /// <summary>How fast the rig slides to the followed node.</summary>
    [Export] public float FollowSmoothing = 12f;
    /// <summary>Depth-of-field strength; 0 disables the blur at runtime.</summary>
    [Export] public float TiltShift = 0.03f;

    /// <summary>Ink outline strength; 0 disables it at runtime.</summary>
    [Export] public float OutlineStrength = 0.85f;

    private Camera3D _camera = null!;
    private CameraAttributesPractical _attributes = null!;
    private ShaderMaterial? _outline;
    private PlayerView? _target;
    /// <summary>
    /// Starting at 45° yaw looks along the grid diagonal.
    /// </summary>
    private float _targetYaw = 45f;
    private float _yaw = 45f;
    private float _targetSize = 15f;

    /// <summary>Orthographic half-height: what the player sees.</summary>
    public float ViewSize => _camera.Size;

    /// <summary>
    /// World point the rig frames instead of following the player; clear it
    /// to follow the player again.
    /// </summary>
    public Vector3? Focus { get; set; }

    /// <summary>How far beside the focus the rig looks, as a view fraction.</summary>
    public float FocusShift { get; set; } = 0.22f;
    /// <summary>Camera yaw in degrees per second while orbiting.</summary>
    [Export] public float OrbitSpeed = 2.5f;
    private bool _orbit;

    /// <summary>
    /// Turn the camera slowly around its point, ignoring camera input.
    /// </summary>
    public void StartOrbit()
    {
        _orbit = true;
        // This size is set directly and is not clamped to ZoomMin/ZoomMax.
        _targetSize = 12.5f;
        // Zoom and turn input stay off. Nothing in this class turns them back on.
        SetProcessUnhandledInput(false);
    }

    public override void _Ready()
    {
        var args = OS.GetCmdlineUserArgs();
        // "--zoom" must be followed by a number. Parsing uses the invariant culture, so "12.5"
        // works in any locale; a missing or unparseable value keeps 15.
        var zi = Array.IndexOf(args, "--zoom");
        if (zi >= 0 && zi + 1 < args.Length &&
            float.TryParse(args[zi + 1], CultureInfo.InvariantCulture, out var zv))
        {
            _targetSize = Mathf.Clamp(zv, ZoomMin, ZoomMax);
        }

        // All movement happens in _Process, so the physics callback is not needed.
        SetPhysicsProcess(false);

        var pitch = new Node3D
        {
            Name = "Pitch",
            RotationDegrees = new Vector3(IsoPitchDegrees, 0f, 0f),
        };
        _camera = new Camera3D
        {
            Name = "Camera",
            Projection = Camera3D.ProjectionType.Orthogonal,
            Size = _targetSize,
            Near = 0.1f,
            Far = 400f,
            Position = new Vector3(0f, 0f, CameraDistance),
            Current = true,
        };
        // Blur amount is read from TiltShift only once, here. Later changes to the export only
        // affect the enabled checks.
        _attributes = new CameraAttributesPractical { DofBlurAmount = TiltShift };
        _camera.Attributes = _attributes;
        pitch.AddChild(_camera);
        // This must run before ApplySettings, which looks up the "Outline" child to set its
        // visibility.
        AddOutline();
        ApplySettings();
        // Unsubscribed in _ExitTree; otherwise the static event would keep calling into a freed
        // rig.
        GameSettings.Changed += ApplySettings;
        AddChild(pitch);
        RotationDegrees = new Vector3(0f, _yaw, 0f);

        // Start where the player stands.
        _target = GetNodeOrNull<PlayerView>("%PlayerView");
        if (_target != null)
        {
            var p = _target.Position;
            p.Y = 0f;
            Position = p;
        }
    }

    /// <summary>
    /// The ground point under the mouse. A ray–plane test (ground is y = 0)
    /// instead of physics.
    /// </summary>
    public Vector3? GroundPointUnderMouse()
    {
        var mouse = GetViewport().GetMousePosition();
        var origin = _camera.ProjectRayOrigin(mouse);
        var dir = _camera.ProjectRayNormal(mouse);
        // A ray almost parallel to the ground never meets y = 0. A negative t means the plane lies
        // behind the ray origin.
        if (Mathf.Abs(dir.Y) < 1e-5f) return null;
        var t = -origin.Y / dir.Y;
        return t < 0f ? null : origin + dir * t;
    }

    /// <summary>
    /// The ground footprints of the rig's X and Z axes, flattened to y = 0
    /// and normalized.
    /// </summary>
    public (Vector3 right, Vector3 forward) GroundAxes()
    {
        var b = GlobalBasis;
        // The Y component is dropped and the vector normalized, so these axes have unit length on
        // the ground.
        var right = new Vector3(b.X.X, 0f, b.X.Z).Normalized();
        var forward = new Vector3(b.Z.X, 0f, b.Z.Z).Normalized();
        return (right, forward);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp })
        {
            _targetSize = Mathf.Clamp(_targetSize / ZoomStep, ZoomMin, ZoomMax);
        }
        else if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelDown })
        {
            _targetSize = Mathf.Clamp(_targetSize * ZoomStep, ZoomMin, ZoomMax);
        }
        else if (@event is InputEventKey { Echo: false })
        {
            // Echo is excluded, so holding the key turns only once. _targetYaw is never wrapped,
            // so four presses one way make a full circle instead of snapping back.
            if (@event.IsActionPressed("camera_left")) _targetYaw -= 90f;
            else if (@event.IsActionPressed("camera_right")) _targetYaw += 90f;
        }
    }

    public override void _Process(double delta)
    {
        var dt = (float)delta;

        if (Focus is Vector3 t)
        {
            // Frame a chosen world point, shifted sideways by a fraction of the view.
            var wanted = t - Basis.X * (_camera.Size * FocusShift);
            // 1 − e^(−k·dt) gives the same ease at any frame rate. With k = 12 and dt = 1/60 the
            // rig covers about 18% of the gap per frame.
            Position = Position.Lerp(wanted, 1f - Mathf.Exp(-FollowSmoothing * dt));
        }
        else if (_target != null)
        {
            // Follow the player's ground x/z with an exponential ease.
            var t2 = _target.Position;
            t2.Y = 0f;
            Position = Position.Lerp(t2, 1f - Mathf.Exp(-FollowSmoothing * dt));
        }

        // Orbiting keeps pushing the target yaw, at 2.5°/s by default.
        if (_orbit) _targetYaw += OrbitSpeed * dt;
        _yaw = Mathf.Lerp(_yaw, _targetYaw, 1f - Mathf.Exp(-Smoothing * dt));
        RotationDegrees = new Vector3(0f, _yaw, 0f);
        _camera.Size = Mathf.Lerp(_camera.Size, _targetSize, 1f - Mathf.Exp(-Smoothing * dt));
        UpdateTiltShift();
        UpdateOutline();
    }

    private void UpdateTiltShift()
    {
        if (TiltShift <= 0f) return;
        // Keep the focus plane at the rig and let the blur grow with the view.
        var size = _camera.Size;
        // The focus band is centred on the rig's distance. At size 15: far blur starts at 87.5 and
        // near blur at 72.5, with transitions of 5.25 and 4.5.
        _attributes.DofBlurFarDistance = CameraDistance + size * 0.5f;
        _attributes.DofBlurFarTransition = size * 0.35f;
        _attributes.DofBlurNearDistance = CameraDistance - size * 0.5f;
        _attributes.DofBlurNearTransition = size * 0.3f;
    }

    public override void _ExitTree()
    {
        GameSettings.Changed -= ApplySettings;
    }

    private void ApplySettings()
    {
        var blur = GameSettings.TiltShift && TiltShift > 0f;
        _attributes.DofBlurFarEnabled = blur;
        _attributes.DofBlurNearEnabled = blur;
        // owned is false because the quad is created in code and has no owner, so an owned-only
        // search would miss it.
        if (_camera.FindChild("Outline", false, false) is Node3D o)
            o.Visible = GameSettings.Outline;
    }

    /// <summary>
    /// Ink outline: a screen-space pass on a quad parented to the camera,
    /// with an enormous cull margin so the frustum test never drops it.
    /// </summary>
    private void AddOutline()
    {
        // With no quad, _outline stays null, UpdateOutline does nothing, and ApplySettings finds
        // no child.
        if (OutlineStrength <= 0f) return;
        const string path = "res://shaders/outline.gdshader";
        _outline = new ShaderMaterial { Shader = GD.Load<Shader>(path) };
        var mi = new MeshInstance3D
        {
            Name = "Outline",
            Mesh = new QuadMesh { Size = new Vector2(2f, 2f), FlipFaces = true },
            MaterialOverride = _outline,
            ExtraCullMargin = 16384f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0f, 0f, -1f),
        };
        _camera.AddChild(mi);
    }

    private void UpdateOutline()
    {
        if (_outline == null) return;
        var h = GetViewport().GetVisibleRect().Size.Y;
        // Line thickness follows the viewport height in whole pixels.
        _outline.SetShaderParameter("thickness", Mathf.Max(1f, Mathf.Round(h / 1000f)));
        // Softer when zoomed out.
        var z = Mathf.Clamp(1f - (_camera.Size - 16f) / 40f, 0.4f, 1f);
        _outline.SetShaderParameter("strength", OutlineStrength * z);
        // Scale the material's threshold so the line survives zooming.
        _outline.SetShaderParameter("depth_threshold", 0.06f * Mathf.Max(1f, _camera.Size / 15f));
    }
}

using System;
using System.Globalization;
using Torteza.Game;
using Torteza.Sim.Core;
using Godot;

namespace Torteza.View;

/// <summary>
/// Drives the day/night cycle: a sun on a tilted orbit whose light direction is kept above a
/// minimum height, sky colours sampled from a keyframe table, and per-frame sub-tick
/// interpolation driven off the simulation's progress through its tick.
/// Keyframes are spaced close together across sunrise and sunset so the palette shift reads
/// cleanly instead of snapping between two far-apart entries. Night is published as a global
/// shader parameter.
/// </summary>
public partial class DayCycle : Node
{
    /// <summary>Minutes of simulated time per in-game day.</summary>
    [Export] public float MinutesPerDay = 20f;

    /// <summary>Initial day progress in [0, 1].</summary>
    [Export] public float StartTime = 0.36f;

    /// <summary>Whether the day advances on its own; when off, the day holds at StartTime.</summary>
    [Export] public bool Running = true;

    /// <summary>Peak sun elevation, in degrees.</summary>
    [Export] public float MaxSunElevation = 58f;

    /// <summary>Strength of cloud shadows, scaled by each keyframe's cloud factor.</summary>
    [Export] public float CloudShadows = 0.42f;

    /// <summary>Simulation ticks in one in-game day.</summary>
    private float TicksPerDay => MinutesPerDay * 60f * SimClock.TicksPerSecond;

    /// <summary>The current day progress, [0, 1).</summary>
    public float TimeOfDay { get; private set; }

    /// <summary>The night-light factor the frame last published, [0, 1].</summary>
    public static float Night { get; private set; }

    // Keyframes across the day: sun colour and energy, sky top and horizon colours,
    // ambient energy and cloud-shadow factor.
    private static readonly Key[] Keys =
    [
        new(0.00f, new Color(0.50f, 0.62f, 1.0f), 0.40f, new Color(0.06f, 0.10f, 0.26f), new Color(0.16f, 0.22f, 0.42f), 0.40f, 0.0f),
        new(0.21f, new Color(0.50f, 0.62f, 1.0f), 0.38f, new Color(0.06f, 0.10f, 0.26f), new Color(0.16f, 0.22f, 0.42f), 0.40f, 0.0f),
        new(0.255f, new Color(1.0f, 0.55f, 0.28f), 0.85f, new Color(0.40f, 0.42f, 0.64f), new Color(0.98f, 0.60f, 0.38f), 0.50f, 0.30f),
        new(0.31f, new Color(1.0f, 0.78f, 0.52f), 1.15f, new Color(0.52f, 0.60f, 0.80f), new Color(0.94f, 0.78f, 0.60f), 0.66f, 1.0f),
        new(0.40f, new Color(1.0f, 0.93f, 0.8f), 1.25f, new Color(0.58f, 0.67f, 0.80f), new Color(0.86f, 0.80f, 0.68f), 0.75f, 1.0f),
        new(0.62f, new Color(1.0f, 0.93f, 0.8f), 1.25f, new Color(0.58f, 0.67f, 0.80f), new Color(0.86f, 0.80f, 0.68f), 0.75f, 1.0f),
        new(0.69f, new Color(1.0f, 0.76f, 0.48f), 1.20f, new Color(0.52f, 0.56f, 0.78f), new Color(0.96f, 0.72f, 0.52f), 0.64f, 1.0f),
        new(0.745f, new Color(1.0f, 0.50f, 0.24f), 0.90f, new Color(0.38f, 0.36f, 0.60f), new Color(1.0f, 0.52f, 0.32f), 0.48f, 0.30f),
        new(0.79f, new Color(0.50f, 0.62f, 1.0f), 0.38f, new Color(0.06f, 0.10f, 0.26f), new Color(0.16f, 0.22f, 0.42f), 0.40f, 0.0f),
        new(1.00f, new Color(0.50f, 0.62f, 1.0f), 0.40f, new Color(0.06f, 0.10f, 0.26f), new Color(0.16f, 0.22f, 0.42f), 0.40f, 0.0f),
    ];

    private SimulationHost _host;
    private DirectionalLight3D _sun;
    private Godot.Environment _env;
    private ProceduralSkyMaterial _sky;

    /// <summary>Jump to a given day fraction in [0, 1), keeping the clock running from there. Drives the --time argument.</summary>
    public void SetTime(float timeOfDay)
    {
        // Solves StartTime + Tick / TicksPerDay ≡ timeOfDay (mod 1), so the running clock
        // continues from the requested time. For example, with half a day of ticks elapsed and
        // timeOfDay 0.3, StartTime becomes 0.8.
        StartTime = Mathf.PosMod(timeOfDay - _host.World.Tick / TicksPerDay, 1f);
        Apply();
    }

    public override void _Ready()
    {
        _host = GetNode<SimulationHost>("%SimulationHost");
        _sun = GetNode<DirectionalLight3D>("%Sun");
        _env = GetNode<WorldEnvironment>("%WorldEnvironment").Environment;
        // Null when there is no procedural sky, in which case sky colours are left untouched.
        _sky = _env.Sky?.SkyMaterial as ProceduralSkyMaterial;
        Apply();

        var cmd = OS.GetCmdlineUserArgs();
        var at = Array.IndexOf(cmd, "--time");
        // A value is only read if one follows the flag. Invariant culture keeps "0.5" parsing
        // under any locale.
        if (at >= 0 && at + 1 < cmd.Length && float.TryParse(cmd[at + 1], CultureInfo.InvariantCulture, out var t))
            SetTime(t);
    }

    public override void _Process(double delta) => Apply();

    private void Apply()
    {
        // Alpha adds progress into the next tick, so the sun moves smoothly between ticks.
        var simTick = _host.World.Tick + (float)_host.Alpha;
        TimeOfDay = Running ? Mathf.PosMod(StartTime + simTick / TicksPerDay, 1f) : StartTime;

        var k = Sample(TimeOfDay);
        var az = (TimeOfDay - 0.25f) * Mathf.Tau;
        var el = Mathf.DegToRad(MaxSunElevation);
        // At TimeOfDay 0.25 the sun sits on the horizon, and at 0.5 it peaks at MaxSunElevation.
        // The 0.35 term tilts the orbit sideways.
        var dir = new Vector3(Mathf.Cos(az), Mathf.Sin(az) * Mathf.Sin(el), Mathf.Sin(az) * Mathf.Cos(el) + 0.35f);
        // Below the horizon the direction is mirrored in X and Y, so night light still falls from
        // above the ground.
        var toward = dir.Y >= 0 ? dir : new Vector3(-dir.X, -dir.Y, dir.Z);
        // Keeps the light at least this high so it never grazes the terrain at dawn or dusk.
        toward.Y = Mathf.Max(toward.Y, 0.22f);
        // LookingAt aims -Z, which is the light's travel direction, so the light points away from
        // the sun.
        _sun.GlobalBasis = Basis.LookingAt(-toward.Normalized(), Vector3.Up);

        _sun.LightColor = k.Sun;
        _sun.LightEnergy = k.SunEnergy;
        _env.AmbientLightEnergy = k.Ambient;
        if (_sky != null)
        {
            _sky.SkyTopColor = k.SkyTop;
            _sky.SkyHorizonColor = k.SkyHorizon;
        }
        RenderingServer.GlobalShaderParameterSet("cloud_shadow_strength", CloudShadows * k.Clouds);
        // A SunEnergy of 0.45 or less gives full night (the night keys are 0.38–0.40), and 1 or
        // more gives none.
        Night = 1f - Mathf.SmoothStep(0.45f, 1f, k.SunEnergy);
        RenderingServer.GlobalShaderParameterSet("night_light", Night);
    }

    private static Key Sample(float t)
    {
        for (var i = 0; i < Keys.Length - 1; i++)
        {
            var a = Keys[i];
            var b = Keys[i + 1];
            // Both ends are inclusive, so the earlier segment wins at a shared key time. Keys must
            // be ascending and span 0 to 1.
            if (t < a.T || t > b.T) continue;

            // The Max guards against a zero-length segment.
            var x = Mathf.SmoothStep(0f, 1f, (t - a.T) / Mathf.Max(b.T - a.T, 1e-5f));
            return new Key(
                t,
                a.Sun.Lerp(b.Sun, x), Mathf.Lerp(a.SunEnergy, b.SunEnergy, x),
                a.SkyTop.Lerp(b.SkyTop, x), a.SkyHorizon.Lerp(b.SkyHorizon, x),
                Mathf.Lerp(a.Ambient, b.Ambient, x),
                Mathf.Lerp(a.Clouds, b.Clouds, x));
        }
        return Keys[0];
    }

    private readonly record struct Key(float T, Color Sun, float SunEnergy, Color SkyTop, Color SkyHorizon, float Ambient, float Clouds);
}

using Torteza.Sim.Save;
using Torteza.Sim.WorldGen;

namespace Torteza.Sim.Core;

/// <summary>
/// One player's body: position, movement, stamina and its own harvest state.
/// Every field simulates identically whether the player is local or remote —
/// the only difference is where input comes from.
/// </summary>
public sealed class Player
{
    /// <summary>
    /// 6 tiles per second on a SpeedFactor 1 tile, 9.6 while sprinting.
    /// </summary>
    public const double Speed = 6.0; // per second, scaled by the tile's SpeedFactor
    public const double HalfSize = 0.3; // collision box half-width (the player is 0.6 x 0.6)
    public const double Reach = 4.0; // in tiles

    // Sprinting multiplies the step by SprintMultiplier while there is stamina
    // left and movement input. Stamina drains at StaminaDrainPerSecond while
    // sprinting and regenerates at StaminaRegenPerSecond once
    // StaminaRegenDelaySeconds have passed without sprinting.
    public const double SprintMultiplier = 1.6;
    public const double StaminaDrainPerSecond = 20.0;
    public const double StaminaRegenPerSecond = 15.0;
    public const double StaminaRegenDelaySeconds = 1.0;
    // Once exhausted, the player can't sprint again until stamina recovers to
    // this fraction of MaxStamina.
    public const double RecoverFraction = 0.3;

    private double _inputX; // written by SetMoveInput before each tick's Step
    private double _inputZ;
    private bool _wantsSprint;
    private long _ticksSinceSprint;

    /// <summary>Upper bound of <see cref="Stamina"/>.</summary>
    public double MaxStamina { get; internal set; } = 100.0;

    /// <summary>Drains while sprinting, regenerates after a short rest — see the constants above.</summary>
    public double Stamina { get; private set; } = 100.0;

    public Player(double x, double z)
    {
        // Prev equal to current means the first frame has no interpolation.
        PrevX = X = x;
        PrevZ = Z = z;
    }

    public double X { get; private set; }
    public double Z { get; private set; }
    public double PrevX { get; private set; }
    public double PrevZ { get; private set; }
    /// <summary>
    /// Floor, not a cast, so -0.2 lands on tile -1 rather than 0.
    /// </summary>
    public GridPos Tile => new((int)Math.Floor(X), (int)Math.Floor(Z));

    /// <summary>True while sprinting is actually in effect this tick.</summary>
    public bool IsSprinting { get; private set; }

    /// <summary>True after stamina reaches zero, until it recovers to <see cref="RecoverFraction"/> again.</summary>
    public bool Exhausted { get; private set; }

    // ----- harvest state

    /// <summary>The tile being harvested right now — null when idle.</summary>
    public GridPos? HarvestTarget { get; private set; }

    /// <summary>Ticks of progress on the current target, 0 when idle.</summary>
    public long HarvestProgress { get; private set; }

    /// <summary>Harvest duration for the current target, in ticks.</summary>
    public long HarvestDuration { get; private set; }

    /// <summary>Whether a tile centre is close enough to this player to work on.</summary>
    public bool CanReach(GridPos tile)
    {
        // Measured from the tile centre. With Reach 4 the limit is compared squared, 16, to avoid
        // a square root.
        double dx = tile.X + 0.5 - X;
        double dz = tile.Z + 0.5 - Z;
        return dx * dx + dz * dz <= Reach * Reach;
    }

    internal void StartHarvest(GridPos tile, long duration)
    {
        // A repeat start on the same tile keeps both progress and the original duration.
        if (HarvestTarget == tile) return; // already on it — progress is kept
        HarvestTarget = tile;
        HarvestProgress = 0;
        HarvestDuration = duration;
    }

    internal void StopHarvest()
    {
        HarvestTarget = null;
        HarvestProgress = 0;
        HarvestDuration = 0;
    }

    /// <summary>Advances the current harvest by one tick, returning true once it's done.</summary>
    internal bool TickHarvest()
    {
        HarvestProgress++;
        // Done when progress reaches the duration. A duration of 1 finishes on the first tick.
        return HarvestProgress >= HarvestDuration;
    }

    /// <summary>
    /// Sets this tick's intended movement direction, each axis in [-1, 1]; the
    /// pair is clamped to the unit circle so a diagonal isn't faster than a
    /// cardinal step. Call once per tick, before <see cref="World.Step"/>.
    /// </summary>
    public void SetMoveInput(double x, double z)
    {
        // Input of (1, 1) has magnitude about 1.41 and becomes about (0.71, 0.71). Inputs already
        // inside the circle are kept as they are.
        double mag = Math.Sqrt(x * x + z * z);
        if (mag > 1.0)
        {
            x /= mag;
            z /= mag;
        }
        _inputX = x;
        _inputZ = z;
    }

    /// <summary>Whether to sprint this tick if movement and stamina allow it.</summary>
    public void SetSprint(bool sprint) => _wantsSprint = sprint;

    /// <summary>
    /// Moves this player by its current input — per-axis so sliding along a
    /// wall keeps the unblocked component — against the map's terrain, and
    /// advances stamina/exhaustion accordingly.
    /// </summary>
    internal void Step(WorldMap map)
    {
        PrevX = X;
        PrevZ = Z;

        // Stamina is updated even when standing still, so regen runs while idle.
        bool moving = _inputX != 0 || _inputZ != 0;
        UpdateStamina(moving);
        if (!moving) return;

        // Speed uses the tile the player starts on this tick, not the tile being entered.
        double step = Speed * map.GetTile(Tile).SpeedFactor * SimClock.SecondsPerTick * (IsSprinting ? SprintMultiplier : 1.0);

        double nextX = X + _inputX * step;
        // X moves first, and the Z test then uses the new X. Swapping the order changes which way
        // the player slides at a corner.
        if (CanStandAt(map, nextX, Z)) X = nextX;

        double nextZ = Z + _inputZ * step;
        if (CanStandAt(map, X, nextZ)) Z = nextZ;
    }

    // Per tick: drains one point while sprinting; otherwise, once the regen
    // delay (counted in simulation ticks, never wall-clock time) has passed,
    // regenerates 0.75 points.
    private void UpdateStamina(bool moving)
    {
        // Recovery is checked before the sprint decision. With MaxStamina 100 the player may
        // sprint again this very tick once stamina reaches 30.
        if (Exhausted && Stamina >= MaxStamina * RecoverFraction) Exhausted = false;

        // IsSprinting is recomputed each tick, so Step reads this tick's value when it scales the
        // step.
        IsSprinting = _wantsSprint && moving && !Exhausted && Stamina > 0;

        if (IsSprinting)
        {
            Stamina = Math.Max(0.0, Stamina - StaminaDrainPerSecond * SimClock.SecondsPerTick);
            _ticksSinceSprint = 0;
            // Hitting zero sets Exhausted. Stamina above zero is then not enough; it has to climb
            // back to RecoverFraction.
            if (Stamina <= 0) Exhausted = true;
        }
        else
        {
            // Any tick without sprinting counts toward the regen delay, whether or not the player
            // moves.
            _ticksSinceSprint++;
            double delaySeconds = _ticksSinceSprint * SimClock.SecondsPerTick;
            if (delaySeconds >= StaminaRegenDelaySeconds)
                Stamina = Math.Min(MaxStamina, Stamina + StaminaRegenPerSecond * SimClock.SecondsPerTick);
        }
    }

    /// <summary>Clears input, sprint and harvest state.</summary>
    internal void Reset()
    {
        // Stamina and exhaustion are kept, so leaving and rejoining doesn't refill it.
        _inputX = _inputZ = 0;
        _wantsSprint = false;
        IsSprinting = false;
        PrevX = X;
        PrevZ = Z;
        StopHarvest();
    }

    internal PlayerBodySave CaptureBody() => new(
        PrevX, PrevZ, _inputX, _inputZ, _wantsSprint, _ticksSinceSprint,
        Stamina, MaxStamina, Exhausted, IsSprinting,
        HarvestTarget?.X, HarvestTarget?.Z, HarvestProgress, HarvestDuration);

    internal void RestoreBody(PlayerBodySave b)
    {
        PrevX = b.PrevX;
        PrevZ = b.PrevZ;
        _inputX = b.InputX;
        _inputZ = b.InputZ;
        _wantsSprint = b.WantsSprint;
        _ticksSinceSprint = b.TicksSinceSprint;
        MaxStamina = b.MaxStamina > 0 ? b.MaxStamina : MaxStamina; // 0 can only mean "save predates this field"
        // Clamped after MaxStamina is settled, so a saved value over the limit is cut to it.
        Stamina = Math.Clamp(b.Stamina, 0, MaxStamina);
        Exhausted = b.Exhausted;
        IsSprinting = b.IsSprinting;
        HarvestTarget = b.HarvestX is { } hx && b.HarvestZ is { } hz
            ? new GridPos(hx, hz) : null;
        // With no saved target, progress and duration are zeroed whatever the save held.
        HarvestProgress = HarvestTarget == null ? 0 : b.HarvestProgress;
        HarvestDuration = HarvestTarget == null ? 0 : b.HarvestDuration;
    }

    /// <summary>Hard-sets position, clearing interpolation. For save restore and spawning.</summary>
    public void Teleport(double x, double z)
    {
        PrevX = X = x;
        PrevZ = Z = z;
    }

    /// <summary>
    /// The 0.6 box is smaller than a tile, so its four corners touch every tile it overlaps.
    /// </summary>
    private static bool CanStandAt(WorldMap map, double x, double z) =>
        Walkable(map, x - HalfSize, z - HalfSize) &&
        Walkable(map, x + HalfSize, z - HalfSize) &&
        Walkable(map, x - HalfSize, z + HalfSize) &&
        Walkable(map, x + HalfSize, z + HalfSize);

    private static bool Walkable(WorldMap map, double x, double z) =>
        map.GetTile(new GridPos((int)Math.Floor(x), (int)Math.Floor(z))).IsWalkable;
}

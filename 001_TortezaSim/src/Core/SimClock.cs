namespace Torteza.Sim.Core;

/// <summary>
/// Fixed-step clock: the sim advances at 20 Hz regardless of display framerate.
/// </summary>
public sealed class SimClock
{
    public const int TicksPerSecond = 20;
    public const double SecondsPerTick = 1.0 / TicksPerSecond;

    /// <summary>Cap on ticks run per frame, to avoid a spiral after a hiccup.</summary>
    public const int MaxTicksPerFrame = 10;

    private double _accumulator;

    /// <summary>Convenience for tests and scripted scenarios: 1 second = 20 ticks.</summary>
    public static long SecondsToTicks(double seconds) => (long)Math.Round(seconds * TicksPerSecond);

    public static double TicksToSeconds(long ticks) => ticks * SecondsPerTick;

    /// <summary>Consumes real time, returning how many sim ticks are now due.</summary>
    public int Accumulate(double deltaSeconds)
    {
        if (deltaSeconds <= 0 || Speed <= 0) return 0;
        // Speed scales real time. At Speed 2, a 0.05 s frame adds 0.1 s, which is 2 ticks.
        _accumulator += deltaSeconds * Speed;
        // With 0.125 s accumulated, 2 ticks are due and 0.025 s carries over to the next frame.
        int due = (int)(_accumulator / SecondsPerTick);
        _accumulator -= due * SecondsPerTick;
        if (due > MaxTicksPerFrame)
        {
            due = MaxTicksPerFrame;
            // The lost time is never made up, so after a long stall the sim falls behind real time
            // and Alpha restarts at 0.
            _accumulator = 0; // drop the remainder rather than spiral
        }
        return due;
    }

    /// <summary>
    /// Leftover fraction of a tick not yet consumed, for blending render
    /// positions from the previous tick toward the current one.
    /// </summary>
    public double Alpha => _accumulator / SecondsPerTick;

    /// <summary>1.0 = real time; 0 pauses.</summary>
    public double Speed { get; set; } = 1.0;
}

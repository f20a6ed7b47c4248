namespace Torteza.Sim.Core;

/// <summary>
/// Per-player hotbar loadouts (10 bars × 9 slots, each slot an item id or
/// null). The whole inventory is reachable from any bar — bar assignments
/// are just convenience shortcuts, not storage separation.
/// </summary>
public sealed class Hotbars
{
    public const int SlotsPerBar = 9;
    public const int MaxBars = 10;

    private readonly List<string?[]> _bars = new();

    public Hotbars()
    {
        // All ten bars exist from the start, so Unlock and Load never need to grow the list.
        // Locked bars keep their contents.
        for (int i = 0; i < MaxBars; i++) _bars.Add(new string?[SlotsPerBar]);
    }

    /// <summary>How many bars the player has unlocked, 1..<see cref="MaxBars"/>.</summary>
    public int Unlocked { get; private set; } = 1;

    public int Active { get; private set; }

    /// <summary>Bumps on any change, so views can cheaply detect updates.</summary>
    public int Version { get; private set; }

    public IReadOnlyList<string?> Bar(int index) => _bars[index];
    public IReadOnlyList<string?> ActiveBar => _bars[Active];

    public void Assign(int slot, string? id)
    {
        // Out-of-range slots are ignored rather than thrown on.
        if (slot is < 0 or >= SlotsPerBar) return;
        string?[] bar = _bars[Active];
        // An item belongs in at most one slot of the bar.
        if (id != null)
        {
            // This also clears the target slot if it holds the id, and that slot is then written
            // again below.
            for (int i = 0; i < SlotsPerBar; i++)
                if (bar[i] == id) bar[i] = null;
        }
        bar[slot] = id;
        Version++;
    }

    public void SetActive(int index)
    {
        int clamped = Math.Clamp(index, 0, Unlocked - 1);
        if (clamped == Active) return;
        Active = clamped;
        Version++;
    }

    /// <summary>
    /// The double modulo wraps negative deltas. With Active 0, delta -1 and Unlocked 3: (-1 % 3 +
    /// 3) % 3 = 2.
    /// </summary>
    public void Cycle(int delta) => SetActive(((Active + delta) % Unlocked + Unlocked) % Unlocked);

    public void Unlock(int total)
    {
        Unlocked = Math.Clamp(total, 1, MaxBars);
        // Shrinking the unlock count pulls Active back into range. Bars beyond the new limit keep
        // their slots.
        Active = Math.Min(Active, Unlocked - 1);
        Version++;
    }

    internal void Load(IReadOnlyList<IReadOnlyList<string?>> bars, int unlocked, int active)
    {
        for (int b = 0; b < MaxBars; b++)
            for (int s = 0; s < SlotsPerBar; s++)
                _bars[b][s] = b < bars.Count && s < bars[b].Count ? bars[b][s] : null;
        Unlocked = Math.Clamp(unlocked, 1, MaxBars);
        Active = Math.Clamp(active, 0, Unlocked - 1);
        Version++;
    }
}

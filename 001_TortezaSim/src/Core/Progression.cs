using Torteza.Sim.Data;

namespace Torteza.Sim.Core;

/// <summary>
/// Chapters, goals, progress-gating. Owns what's unlocked and tracks
/// delivery progress toward the current chapter's goals.
/// </summary>
public sealed class Progression
{
    private readonly GameData _data;

    /// <summary>
    /// Ordinal sorting gives a culture-independent iteration order, which StateHash depends on when
    /// hashing Delivered.
    /// </summary>
    private readonly SortedDictionary<string, int> _delivered = new(StringComparer.Ordinal);

    public Progression(GameData data)
    {
        _data = data;
    }

    public int CurrentChapterId { get; internal set; }

    public ChapterDef? CurrentChapter =>
        _data.Chapters.FirstOrDefault(c => c.Id == CurrentChapterId);

    /// <summary>
    /// Unlocks accumulate: an id stays unlocked once any chapter up to the current one lists it.
    /// </summary>
    public bool IsUnlocked(string id) =>
        _data.Chapters.Any(c => c.Id <= CurrentChapterId && c.Unlocks.Contains(id));

    public IReadOnlyDictionary<string, int> Delivered => _delivered;

    /// <summary>
    /// Bumps when delivered/current-chapter state changes, so views watching
    /// it can refresh immediately.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>One goal's current progress (uncapped — overshoot still counts).</summary>
    public int GoalProgress(World world, ChapterGoal goal) => goal.Kind switch
    {
        GoalKind.Place => world.Buildings.CountOf(goal.Item),
        GoalKind.Deliver => _delivered.GetValueOrDefault(goal.Item),
        _ => 0,
    };

    /// <summary>How much of this item's delivery goal is still unfilled, 0 if none.</summary>
    public int StillNeeded(string item)
    {
        ChapterDef? chapter = CurrentChapter;
        // Several delivery goals for the same item add together. With no current chapter, nothing
        // is required.
        int required = chapter?.Goals
            .Where(g => g.Kind == GoalKind.Deliver && g.Item == item)
            .Sum(g => g.Count) ?? 0;
        return Math.Max(0, required - _delivered.GetValueOrDefault(item));
    }

    /// <summary>
    /// Counts up to what's still needed and returns how many were taken; the
    /// caller decides what happens to the rest.
    /// </summary>
    internal int Deliver(string item, int count)
    {
        // With 5 required and 3 delivered, offering 4 takes 2. A zero or negative count takes
        // nothing and changes no state.
        int take = Math.Min(count, StillNeeded(item));
        if (take <= 0) return 0;
        _delivered[item] = _delivered.GetValueOrDefault(item) + take;
        Version++;
        return take;
    }

    internal void RestoreDelivered(IReadOnlyDictionary<string, int> delivered)
    {
        // This overwrites only the listed items; items absent from the argument keep their current
        // counts.
        foreach ((string item, int count) in delivered) _delivered[item] = count;
        Version++;
    }

    public bool GoalsMet(World world)
    {
        ChapterDef? chapter = CurrentChapter;
        // A chapter with no goals is never met, so Check never completes it on its own.
        return chapter is { Goals.Length: > 0 } &&
            chapter.Goals.All(g => GoalProgress(world, g) >= g.Count);
    }

    /// <summary>Goals all met on a chapter with delivery goals — i.e. it's ready to launch.</summary>
    public bool ReadyToLaunch(World world)
    {
        ChapterDef? chapter = CurrentChapter;
        return chapter is { Goals: var goals } && goals.Any(g => g.Kind == GoalKind.Deliver) &&
            GoalsMet(world);
    }

    internal void Check(World world)
    {
        ChapterDef? chapter = CurrentChapter;
        if (chapter == null || !GoalsMet(world)) return;

        if (chapter.Goals.Any(g => g.Kind == GoalKind.Deliver))
        {
            // Delivery chapters don't complete on their own: readiness is
            // announced once, and completion waits for the player.
            if (_announcedReady != chapter.Id)
                world.Emit(new ChapterReady(chapter.Id));
            // This stores the chapter id, so Check can run every tick while ChapterReady fires
            // only once per chapter.
            _announcedReady = chapter.Id;
        }
        else
        {
            Complete(world);
        }
    }

    // Per loaded state, not serialized: a reload legitimately re-announces once.
    // -1 means nothing has been announced yet.
    private int _announcedReady = -1;

    /// <summary>Finishes the current chapter and moves on to the next one.</summary>
    internal void Complete(World world)
    {
        ChapterDef? chapter = CurrentChapter;
        if (chapter == null) return;

        world.Emit(new ChapterCompleted(chapter.Id));
        // Delivery counts are per chapter and start from zero in the next one.
        _delivered.Clear();
        Version++;
        // This takes the first listed chapter with a higher id, so Chapters is expected in
        // ascending id order.
        ChapterDef? next = _data.Chapters.FirstOrDefault(c => c.Id > chapter.Id);
        // Past the end, CurrentChapter is null, and Check and Complete do nothing from then on.
        CurrentChapterId = next?.Id ?? chapter.Id + 1; // the latter means "past the end of data"
    }
}

namespace Torteza.Sim.Data;

/// <summary>One objective inside a chapter. Goals are evaluated only after every earlier goal
/// of that chapter is done; the chapter completes when all of its goals are done.</summary>
public sealed record ChapterGoal(GoalKind Kind, string Item, int Count = 1);

/// <summary>Story chapter data from chapters.json: what to do, what's done when, and the team's notes to the player.</summary>
public sealed record ChapterDef
{
    /// <summary>Chapter number, from 0, unique, completed in ascending order.</summary>
    public required int Id { get; init; }

    /// <summary>
    /// GameData.Load checks Id, KeyItem, goal items and Unlocks against the other data files, but
    /// never this name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>Team note shown on the chapter card about what to focus on next.</summary>
    public string Description { get; init; } = "";

    /// <summary>Item that completes the chapter and lets the player advance.</summary>
    public required string KeyItem { get; init; }

    /// <summary>Items made available to the player from the start of this chapter on.</summary>
    public string[] Unlocks { get; init; } = [];

    /// <summary>The objectives, checked in order.</summary>
    public ChapterGoal[] Goals { get; init; } = [];
}

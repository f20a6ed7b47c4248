namespace Torteza.Sim.Core;

/// <summary>Base of everything the sim reports back.</summary>
public abstract record SimEvent
{
    /// <summary>
    /// Init-only, so it is 0 unless set at construction.
    /// </summary>
    public int PlayerId { get; init; }
}

public sealed record ActionRejected(ActionError Error) : SimEvent;

public sealed record Harvested(GridPos Tile, string RecipeId) : SimEvent;

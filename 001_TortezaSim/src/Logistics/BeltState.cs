namespace Torteza.Sim.Logistics;

/// <summary>
/// What is on one belt platform, and its filter slots.
/// </summary>
public sealed class BeltState
{
    internal readonly List<BeltItem> List = [];

    /// <summary>
    /// Live view of List, not a snapshot.
    /// </summary>
    public IReadOnlyList<BeltItem> Items => List;

    /// <summary>Where the next pickup looks first.</summary>
    public int Cursor { get; internal set; }

    internal readonly string[] FilterSlots = ["", "", ""];   // "" = match anything
    /// <summary>
    /// Same fixed three-slot array, so slot writes show here.
    /// </summary>
    public IReadOnlyList<string> Filters => FilterSlots;
}

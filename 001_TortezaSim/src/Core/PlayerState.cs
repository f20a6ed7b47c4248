namespace Torteza.Sim.Core;

/// <summary>
/// Everything that belongs to one player and nothing to the shared world:
/// body, pockets, crafting, hotbars.
/// </summary>
public sealed class PlayerState
{
    // Reserved ids: the host is always 1, the system 0.
    public const int HostId = 1;
    public const int SystemId = 0;

    /// <summary>Whether the player is currently online.</summary>
    public bool Online { get; internal set; } = true;

    /// <summary>
    /// Each player owns a separate inventory, craft queue and hotbars. Nothing here is shared with
    /// other players.
    /// </summary>
    public Inventory Inventory { get; } = new();
    public CraftQueue Crafting { get; } = new();
    public Hotbars Hotbars { get; } = new();

    internal PlayerState(int id, string key, string name, Player body)
    {
        Id = id;
        Key = key;
        Name = name;
        Body = body;
    }

    public int Id { get; }
    /// <summary>
    /// Key and Name can be reassigned within the assembly, but Id and Body are fixed at
    /// construction.
    /// </summary>
    public string Key { get; internal set; }
    public string Name { get; internal set; }
    public Player Body { get; }
}

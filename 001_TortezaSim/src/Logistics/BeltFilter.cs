/*
 * Constants for what a belt filter slot can hold and how many slots there are, plus BeltItem, one
 * carried item with its position.
 */
namespace Torteza.Sim.Logistics;

public static class BeltFilter {
    public const string Any = "";
    public const string None = "#none";
    public const string Overflow = "#overflow";
    public const int Slots = 3;
}

public struct BeltItem {
    public string Item;
    public int Pos;
    public int Moved;
}

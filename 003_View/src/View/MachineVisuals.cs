/*
 * Looks up a fixed visual height for a machine id.
 */
namespace Torteza.View;

/// <summary>
/// Machine heights, by machine id.
/// </summary>
public static class MachineVisuals
{
    /// <summary>
    /// Ids match exactly and case-sensitively; a null or unlisted id falls to the discard arm and
    /// gets 0.8, the same as "furnace".
    /// </summary>
    public static float Height(string machineId) => machineId switch
    {
        "water_wheel" => 1.5f,
        "shaft" => 0.3f,
        "cogwheel" => 0.55f,
        "saw" => 0.9f,
        "belt" => 0.25f,
        "belt_stone" => 0.25f,
        "launch_pad" => 0.4f,
        "furnace" => 0.8f,
        _ => 0.8f,
    };
}

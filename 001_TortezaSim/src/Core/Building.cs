using Torteza.Sim.Data;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Torteza.Sim.Core;

/// <summary>A placed machine: its footprint on the grid.</summary>
public sealed record Building(int Id, string MachineId, GridPos Origin, Direction Facing, int Width, int Depth)
{
    /// <summary>
    /// Recomputed on every enumeration, covering Width × Depth tiles starting at Origin.
    /// </summary>
    public IEnumerable<GridPos> Tiles => Footprint.Tiles(Origin, Width, Depth);
}

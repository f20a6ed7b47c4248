using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Machines;
using Torteza.Sim.WorldGen;

namespace Torteza.Sim.Growth;

/// <summary>Three-stage lifecycle of a planted tree.</summary>
public enum GrowthStage { Sapling, Young, Mature }

using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Torteza.Sim.Growth;
using Torteza.Sim.Logistics;
using Torteza.Sim.WorldGen;

namespace Torteza.Sim.Machines;

namespace Torteza.Sim.Machines;

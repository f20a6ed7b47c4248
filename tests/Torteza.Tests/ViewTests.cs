/*
 * Builds the showcase world from the shipped data and checks that it holds a launch pad, a water
 * wheel and exactly one saw that is Working on its kinetic network.
 */
using Torteza.Game;
using Torteza.Sim.Core;
using Torteza.Sim.Machines;

namespace Torteza.Tests;

/// <summary>The View's engine-free code, called as the menu calls it.</summary>
public class ViewTests
{
    [Fact]
    public void ShowcaseWorldStandsThePadTheWheelAndAWorkingSaw()
    {
        var world = ShowcaseWorld.Create(Shipped.Data);
        var ids = world.Buildings.All.Select(b => b.MachineId).ToList();
        Assert.Contains("launch_pad", ids);
        Assert.Contains("water_wheel", ids);
        // Single also fails the test if the world holds no saw or more than one.
        var saw = world.Buildings.All.Single(b => b.MachineId == "saw");
        Assert.Equal("rede 64/256 · 16 RPM", Torteza.UI.Texts.Network(world.Kinetics.NetworkOf(saw.Id)));
        Assert.Equal(MachineStatus.Working, world.Machines.Status(saw));
        // Either output still held by the saw or any item on a belt counts as proof of production.
        Assert.True(world.Machines.StateOf(saw.Id)!.Output.Count > 0 || world.Belts.ItemCount > 0);
    }
}

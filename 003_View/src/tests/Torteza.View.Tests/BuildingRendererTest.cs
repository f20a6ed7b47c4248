/*
 * Checks that the building renderer creates nodes for placed buildings and drops one after a
 * building is removed, and skips the test when no display is available.
 */
namespace Torteza.View.Tests;

using Torteza.Game;
using Torteza.Sim.Core;
using Torteza.Sim.Data;
using Godot;
using Microsoft.VisualStudio.TestTools.UnitTesting;

[TestClass]
public class BuildingRendererTest
{
    [TestMethod]
    public void BuildMakesFacilityModels()
    {
        // Under the headless display the test is marked inconclusive instead of running.
        if (DisplayServer.GetName() == "headless")
        {
            Assert.Inconclusive();
        }

        var game = new TortezaGame();
        var host = new SimulationHost();
        game.World.Grid[0, 1] = TileType.Ground;
        game.World.Grid[1, 1] = TileType.Ground;
        game.World.Grid[2, 1] = TileType.Ground;
        host.World = game.World;
        game.World.Buildings.Place("conveyor-frame", new GridPos(0, 1, 0), Direction.East, 0);
        game.World.Buildings.Place("large-motor", new GridPos(2, 1, 0), Direction.East, 0);
        game.World.Buildings.Place("shaft", new GridPos(1, 1, 0), Direction.East, 0);
        var renderer = new BuildingRenderer();
        renderer.AddChild(host);
        renderer.AddChild(game);

        // _Ready and _Process are called directly, with no scene-tree loop driving them.
        renderer._Ready();
        renderer._Process(0.1);

        var buildingHolder = renderer.GetChild<Node3D>(1);
        Assert.HasCount(3, buildingHolder.GetChildren());
        Assert.AreEqual(new Vector3(1.5f, 0f, 1.5f), buildingHolder.GetChild<Node3D>(0).Position);

        // The next _Process rebuilds with one node fewer only if this removal changes
        // Buildings.Version.
        game.World.Buildings.Remove(game.World.Buildings.All[0]);
        renderer._Process(0.1);

        Assert.HasCount(2, buildingHolder.GetChildren());
    }
}

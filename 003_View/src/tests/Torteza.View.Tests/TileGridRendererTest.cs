/*
 * Checks that the tile renderer builds one node per tile of a chunk, then runs it again after a
 * tile changes.
 */
namespace Torteza.View.Tests;

using Torteza.Game;
using Torteza.Sim.Core;
using Godot;
using Microsoft.VisualStudio.TestTools.UnitTesting;

[TestClass]
public class TileGridRendererTest
{
    [TestMethod]
    public void BuildsAndUpdatesTiles()
    {
        if (DisplayServer.GetName() == "headless")
        {
            Assert.Inconclusive();
        }

        var game = new TortezaGame();
        var host = new SimulationHost();
        game.World.Grid[0, 0] = TileType.Stone;
        host.World = game.World;
        var renderer = new TileGridRenderer();
        renderer.AddChild(host);
        renderer.AddChild(game);

        renderer._Ready();
        renderer._Process(0.1);
        // The first child must hold ChunkSize × ChunkSize nodes, one per tile.
        Assert.HasCount(SimWorld.ChunkSize * SimWorld.ChunkSize, renderer.GetChild(0).GetChildren());

        game.World.Grid[0, 0] = TileType.Ground;
        // No assertion follows; the second pass only has to run after the tile changes from stone
        // to ground.
        renderer._Process(0.1);
    }
}

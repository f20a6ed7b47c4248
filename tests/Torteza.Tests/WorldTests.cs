/*
 * Checks that world generation is deterministic per seed text, and that stepping two worlds built
 * from the same text leaves them with equal state hashes.
 */
using Torteza.Sim.Core;
using Torteza.Sim.WorldGen;

namespace Torteza.Tests;

public class WorldTests
{
    [Fact]
    public void SameSeedTextGivesTheSameMapAndTheSpawnIsWalkable()
    {
        var a = new World(Shipped.Data, WorldSeed.FromText("torteza"));
        var b = new World(Shipped.Data, WorldSeed.FromText("torteza"));
        var other = new World(Shipped.Data, WorldSeed.FromText("19"));
        Assert.Equal(a.Map.Spawn, b.Map.Spawn);
        // Forty sample tiles along a line in steps of (7,3), from (-140,-60) to (133,57).
        var tiles = Enumerable.Range(-20, 40).Select(i => new GridPos(i * 7, i * 3)).ToList();
        Assert.Equal(tiles.Select(a.Map.GetTile), tiles.Select(b.Map.GetTile));
        // This check holds only if the seed text "19" yields a different tile in at least one
        // sampled spot.
        Assert.NotEqual(tiles.Select(a.Map.GetTile), tiles.Select(other.Map.GetTile));
        Assert.True(a.Map.GetTile(a.Map.Spawn).IsWalkable);
        Assert.Equal(a.Map.Spawn, a.Player.Tile);

        a.Step();
        a.Step();
        Assert.Equal(2, a.Tick);
        // Here a has already stepped twice, while b steps inside StepTwice after a is hashed, so
        // both are compared at tick 2.
        Assert.Equal(StateHash.Of(a), StateHash.Of(StepTwice(b)));
    }

    private static World StepTwice(World w)
    {
        w.Step();
        w.Step();
        return w;
    }
}

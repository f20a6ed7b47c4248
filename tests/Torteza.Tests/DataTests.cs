/*
 * Checks that the shipped data loads with its names, its chapter order and its harvest recipe
 * lookup. It also checks that damaged data is refused with a DataValidationException that lists
 * every problem, not only the first one found.
 */
using Torteza.Sim.Data;

namespace Torteza.Tests;

public class DataTests
{
    [Fact]
    public void ShippedDataLoadsWithChaptersInOrder()
    {
        var data = Shipped.Data;
        Assert.Equal("Tábua", data.Items["plank"].Name);
        Assert.Equal("Clareira", data.Chapters[0].Name);
        Assert.Equal([0, 1, 2], data.Chapters.Select(c => c.Id));
        Assert.Equal("harvest_tree", data.HarvestRecipe(Torteza.Sim.WorldGen.Feature.Tree)?.Id);
        Assert.Null(data.HarvestRecipe(Torteza.Sim.WorldGen.Feature.None));
    }

    [Fact]
    public void BrokenDataIsRefusedWithEveryProblemListed()
    {
        var t = Shipped.Texts();
        // Three faults at once: bark is removed though other data still refers to it, a recipe
        // names a machine that does not exist, and one file is not JSON. The assertions expect an
        // error for each of the three.
        t[0] = t[0].Replace("{ \"id\": \"bark\", \"name\": \"Casca\", \"color\": \"#5b3a1e\" },", "");
        t[2] = t[2].Replace("\"machine\": \"saw\"", "\"machine\": \"chainsaw\"");
        t[3] = "{ not json";
        var e = Assert.Throws<DataValidationException>(() => Shipped.Load(t));
        Assert.Contains(e.Errors, x => x.Contains("'bark'"));
        Assert.Contains(e.Errors, x => x.Contains("'chainsaw'"));
        Assert.Contains(e.Errors, x => x.StartsWith("chapters.json"));
    }
}

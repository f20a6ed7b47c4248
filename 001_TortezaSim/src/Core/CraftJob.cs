/*
 * Holds a recipe id with its progress count; only code in this assembly can create a job or change
 * its progress.
 */
namespace Torteza.Sim.Core;

public sealed class CraftJob
{
    internal CraftJob(string recipeId, long progress)
    { RecipeId = recipeId; Progress = progress; }

    public string RecipeId { get; }
    public long Progress { get; internal set; }
}

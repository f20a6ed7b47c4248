using System.Collections.Generic;
using Torteza.Sim.Data;

namespace Torteza.Sim.Core;

/// <summary>
/// One player's crafting queue, held by <see cref="PlayerState"/> rather than
/// globally — so in co-op each player crafts on their own schedule, depositing
/// into their own inventory.
/// </summary>
public sealed class CraftQueue
{
    /// <summary>
    /// Jobs run strictly in insertion order; only the job at index 0 ever advances.
    /// </summary>
    private readonly List<CraftJob> _jobs = new();

    public IReadOnlyList<CraftJob> Jobs => _jobs;

    /// <summary>
    /// Queues a craft without checking that the recipe is unlocked — the
    /// caller is expected to have done that first.
    /// </summary>
    internal void Enqueue(string recipeId, long progress = 0)
    {
        _jobs.Add(new CraftJob(recipeId, progress));
    }

    /// <summary>One 20 Hz step: advance the front job, pay out and pull it off when done.</summary>
    internal void Step(World world, PlayerState owner)
    {
        if (_jobs.Count == 0) return;
        CraftJob job = _jobs[0];
        RecipeDef recipe = world.Data.Recipes[job.RecipeId];
        job.Progress++;
        // Progress counts ticks, so a job finishes on the step where it reaches the recipe's tick
        // count. A job enqueued with existing progress finishes sooner.
        if (job.Progress < World.TicksOf(recipe)) return;

        _jobs.RemoveAt(0);
        // Outputs and the finish event come in the same step that removes the job.
        owner.Inventory.Add(recipe.Outputs);
        world.Emit(new CraftFinished(recipe.Id));
    }

    /// <summary>Drops every queued job.</summary>
    internal void Clear()
    {
        _jobs.Clear();
    }
}

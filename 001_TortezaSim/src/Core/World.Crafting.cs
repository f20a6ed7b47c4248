using Torteza.Sim.Data;

namespace Torteza.Sim.Core;

public sealed partial class World
{
    /// <summary>Whether a hand recipe can be queued now: unlocked, at a workbench within reach, with the inputs in the bag.</summary>
    public ActionError CanCraft(string recipeId, PlayerState by = null)
    {
        // With no caller given, the check falls to the command's sender, or to the host outside
        // Step.
        var me = by ?? Me;
        // Gathering recipes and machine recipes both report UnknownId here.
        if (!Data.Recipes.TryGetValue(recipeId, out var recipe) || recipe.Machine != MachineIds.Hand || recipe.Harvest != null)
            return ActionError.UnknownId;
        if (!Progression.IsUnlocked(recipeId)) return ActionError.NotUnlocked;
        if (!NearCraftingStation(me)) return ActionError.NeedsWorkbench;
        if (!me.Inventory.Has(recipe.Inputs)) return ActionError.MissingItems;
        return ActionError.None;
    }
}

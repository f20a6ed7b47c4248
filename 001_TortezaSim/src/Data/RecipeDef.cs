using System.Linq;
using Torteza.Sim.Core;
using Torteza.Sim.WorldGen;

namespace Torteza.Sim.Data;

/// <summary>
/// One crafting option loaded from recipes.json.
///
/// All amounts are per cycle — a machine running at speed 1.0 produces
/// exactly the listed outputs every `seconds` seconds.
/// </summary>
public sealed record RecipeDef
{
    /// <summary>
    /// Key into the recipe table. Machine states hold it as SelectedRecipeId and RecipeId.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>Machine this recipe runs on, e.g. "saw", or "hand".</summary>
    public required string Machine { get; init; }

    /// <summary>Planet whose economy the recipe belongs to. Earth means the base economy.</summary>
    public Planet Planet { get; init; } = Planet.Earth;

    /// <summary>
    /// Taken in full when a machine locks the recipe in. Every stack must be present before it
    /// starts.
    /// </summary>
    public ItemStack[] Inputs { get; init; } = [];

    /// <summary>
    /// Added when a cycle ends. A machine will not start while any output would push its stack past
    /// 64.
    /// </summary>
    public ItemStack[] Outputs { get; init; } = [];

    /// <summary>Seconds for one full cycle at speed 1.0.</summary>
    public double Seconds { get; init; } = 1.0;

    /// <summary>Player single-action inputs. Empty means recipe-style (continuous).</summary>
    public SequenceStep[] Steps { get; init; } = [];

    /// <summary>How many times the player must loop the step sequence.</summary>
    public int Loops { get; init; } = 1;

    /// <summary>Scrap item produced on every completed cycle (slag, reject).</summary>
    public string? Scrap { get; init; }

    /// <summary>Marks this as a world-extraction recipe gated by the given site resource (e.g. Ore).</summary>
    public Feature? Harvest { get; init; }

    /// <summary>True for resources that run out once the planet's current stock is worked out.</summary>
    public bool Depletes { get; init; } = true;

    /// <summary>If positive, a depleted deposit restocks to its original on its own after this many sim seconds. Depletes only.</summary>
    public double RegrowSeconds { get; init; }
}

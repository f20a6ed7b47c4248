using System.Collections.Generic;
using Godot;
using Torteza.Sim.WorldGen;

namespace Torteza.View;

/// <summary>
/// Procedural ground-dressing tables: small "dressing" props (grass tufts,
/// wildflowers, pebbles, small scrub) that can be scattered across the terrain
/// within each grid tile.
///
/// Pure data + lookups, no scene/visual code, so it's usable by any renderer.
/// </summary>
public static class Decorations
{
    /// <summary>
    /// Two positions per axis gives 2 × 2 = 4 candidate spots per tile.
    /// </summary>
    public const int SlotsPerTile = 2; // candidate positions per axis within a tile

    /// <summary>Density -> probability factor: 0 sparse, 1 normal, 2 dense.</summary>
    public static float DensityFactor(int density) => density switch
    {
        0 => 0.35f,
        2 => 1.0f,
        _ => 0.65f,
    };

    /// <summary>
    /// Per-biome decoration table, picked by terrain class first then biome
    /// within a class.
    /// </summary>
    static readonly Option[] Plains = {
        new("deco_grass", 0.5f), new("deco_flowers_y", 0.035f), new("deco_flowers_p", 0.025f),
        new("deco_bush", 0.015f), new("deco_pebbles", 0.010f) };
    static readonly Option[] Forest = {
        new("deco_grass", 0.42f), new("deco_bush", 0.05f),
        new("deco_mushrooms", 0.02f), new("deco_flowers_y", 0.010f) };
    static readonly Option[] Taiga = {
        new("deco_grass", 0.25f), new("deco_bush", 0.05f),
        new("deco_mushrooms", 0.025f), new("deco_pebbles", 0.030f) };
    static readonly Option[] Swamp = {
        new("deco_grass", 0.30f), new("deco_reeds", 0.10f), new("deco_mushrooms", 0.030f) };
    static readonly Option[] Shore = {
        new("deco_reeds", 0.30f), new("deco_grass", 0.30f) };
    static readonly Option[] Desert = {
        new("deco_dead_bush", 0.04f), new("deco_pebbles", 0.05f) };
    static readonly Option[] Beach = {
        new("deco_pebbles", 0.06f), new("deco_grass", 0.06f) };
    static readonly Option[] Rocky = {
        new("deco_pebbles", 0.10f), new("deco_grass", 0.08f) };
    static readonly Option[] Snowy = {
        new("deco_pebbles", 0.03f) };
    static readonly Option[] LakeEdge = {
        new("deco_lily", 0.12f) };
    /// <summary>
    /// This is an empty array rather than null, so callers can loop over any result without a
    /// check. All tables are shared instances, so changing one changes it for every tile.
    /// </summary>
    static readonly Option[] None = { };

    /// <summary>
    /// The decoration table for a tile, based on its terrain: the inland lake
    /// gets a lake-edge table (only next to land) and the ocean gets none;
    /// flat or swampy land on the shore uses the shore table; all others
    /// resolve by terrain class, then by biome. <paramref name="shore"/> — the
    /// tile touches water; <paramref name="nearLand"/> — an inland-lake tile
    /// can see land.
    /// </summary>
    public static Option[] For(Tile t, bool shore, bool nearLand)
    {
        // Water is tested first. nearLand matters only here, and shore is ignored for water.
        if (t.Terrain == Terrain.Water) return nearLand ? LakeEdge : None;
        if (t.Terrain == Terrain.River) return None;
        // This reads as shore && (Grass or Mud). It must come before the switch, because otherwise
        // shore mud would get the Swamp table.
        if (shore && t.Terrain is Terrain.Grass or Terrain.Mud) return Shore;
        // Sand splits by biome. Grass and other unlisted terrain fall through to the biome table,
        // and any unlisted biome gets Plains.
        return t.Terrain switch
        {
            Terrain.Sand => t.Biome == Biome.Desert ? Desert : Beach,
            Terrain.Mud => Swamp,
            Terrain.Rock => Rocky,
            Terrain.Snow => Snowy,
            _ => t.Biome switch
            {
                Biome.Forest => Forest,
                Biome.Taiga => Taiga,
                Biome.Swamp => Swamp,
                Biome.Mountains => Rocky,
                _ => Plains,
            },
        };
    }

    /// <summary>Ground mood tint.</summary>
    public static Color Tint(Tile t) => t.Terrain switch
    {
        Terrain.Mud => new Color(0.86f, 0.86f, 0.60f),
        Terrain.Sand => new Color(0.98f, 0.94f, 0.68f),
        Terrain.Rock or Terrain.Snow => new Color(0.86f, 0.90f, 0.80f),
        _ => t.Biome switch
        {
            Biome.Forest => new Color(0.80f, 0.92f, 0.76f),
            Biome.Taiga => new Color(0.70f, 0.86f, 0.84f),
            Biome.Swamp => new Color(0.86f, 0.86f, 0.60f),
            Biome.Mountains => new Color(0.86f, 0.90f, 0.80f),
            _ => new Color(1f, 1f, 0.90f),
        },
    };

    /// <summary>
    /// Visual traits per decoration model: wind-sway strength, ground
    /// tint, blob shadow, and outline. Keyed by bare model name (no extension,
    /// path, or "res://" prefix).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Style> Styles = new Dictionary<string, Style>
    {
        ["deco_grass"] = new(Wind: 0.22f, Tint: true, Shadow: false),
        ["deco_flowers_y"] = new(Wind: 0.25f, Tint: false, Shadow: false),
        ["deco_flowers_p"] = new(Wind: 0.25f, Tint: false, Shadow: false),
        ["deco_pebbles"] = new(Wind: 0f, Tint: false, Shadow: false),
        ["deco_bush"] = new(Wind: 0.05f, Tint: true, Shadow: true, Outline: true),
        ["deco_reeds"] = new(Wind: 0.12f, Tint: false, Shadow: false),
        ["deco_mushrooms"] = new(Wind: 0f, Tint: false, Shadow: false, Outline: true),
        ["deco_dead_bush"] = new(Wind: 0.08f, Tint: false, Shadow: false),
        ["deco_lily"] = new(Wind: 0f, Tint: false, Shadow: false),
    };

    /// <summary>
    /// Outline defaults to false, so most Styles entries leave it out.
    /// </summary>
    public readonly record struct Style(float Wind, bool Tint, bool Shadow, bool Outline = false);

    /// <summary>
    /// A possible decoration (bare model name, e.g. "deco_grass") and the
    /// probability of placing it in a slot.
    /// </summary>
    public readonly record struct Option(string Model, float Chance);
}

/*
 * Turns world-generation tiles and biomes into map colors and Portuguese display names, with no
 * generation done here. Ground checks terrain first and looks at biome only as a fallback, while
 * Tree and Name look at biome alone.
 */
using Godot;
using Torteza.Sim.WorldGen;

namespace Torteza.View;

/// <summary>
/// A aparência do mapa a partir do que o WorldGen já calculou — ZERO geração
/// aqui, e zero arte: só as cores.
/// </summary>
public static class TerrainPalette
{
    /// <summary>
    /// Terrain wins first. Only Sand and unlisted terrain look at the biome. For example, Sand in a
    /// Desert gets dcc086 and any other Sand gets d6c495, while unlisted terrain in Plains falls to
    /// 88a65e.
    /// </summary>
    public static Color Ground(Tile t) => t.Terrain switch
    {
        Terrain.Water => new Color("3f7fb5"),
        Terrain.River => new Color("5a9fd4"),
        Terrain.Sand => t.Biome == Biome.Desert ? new Color("dcc086") : new Color("d6c495"),
        Terrain.Mud => new Color("67704a"),
        Terrain.Rock => new Color("8f8a80"),
        Terrain.Snow => new Color("e9eef0"),
        _ => t.Biome switch
        {
            Biome.Forest => new Color("688a4c"),
            Biome.Taiga => new Color("869a87"),
            Biome.Swamp => new Color("76805a"),
            _ => new Color("88a65e"),
        },
    };

    /// <summary>
    /// Any biome not listed, such as Plains, Forest or Lake, gets the default tree color.
    /// </summary>
    public static Color Tree(Biome biome) => biome switch
    {
        Biome.Taiga => new Color("2f6a55"),
        Biome.Desert => new Color("7ea644"),
        Biome.Swamp => new Color("566b2c"),
        Biome.Mountains => new Color("3f6b45"),
        _ => new Color("3e8a3a"),
    };

    /// <summary>
    /// Any unlisted biome shows its enum member name through ToString, so it appears untranslated
    /// instead of failing.
    /// </summary>
    public static string Name(Biome biome) => biome switch
    {
        Biome.Lake => "Lago",
        Biome.Plains => "Campo",
        Biome.Forest => "Floresta",
        Biome.Swamp => "Pântano",
        Biome.Desert => "Deserto",
        Biome.Mountains => "Montanhas",
        Biome.Taiga => "Taiga",
        _ => biome.ToString(),
    };

    /// <summary>Veio de rocha — uma só cor.</summary>
    public static readonly Color RockVein = new("5d5f6b");
}

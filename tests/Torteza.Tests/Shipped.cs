/*
 * Reads the four data files from the data folder beside the test assembly and loads them into one
 * GameData shared by the tests.
 */
using Torteza.Sim.Data;

namespace Torteza.Tests;

/// <summary>The game's own data files (003_View/data), as GameSession reads them.</summary>
public static class Shipped
{
    public static readonly string[] Files = ["items.json", "machines.json", "recipes.json", "chapters.json"];

    public static string[] Texts() => Files.Select(f => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", f))).ToArray();

    /// <summary>
    /// Static fields initialise in textual order, so Files must stay above this line or Texts would
    /// see null.
    /// </summary>
    public static readonly GameData Data = Load(Texts());

    /// <summary>
    /// The texts are passed by position, in the order of Files.
    /// </summary>
    public static GameData Load(string[] t) => GameData.Load(t[0], t[1], t[2], t[3]);
}

using System.Text.Json;
using System.Text.Json.Serialization;
using Torteza.Sim.WorldGen;

namespace Torteza.Sim.Data;

/// <summary>
/// Everything the game reads from res://data: items, machines, recipes and chapters,
/// by id in file order (the menus' order), chapters sorted by id.
/// </summary>
public sealed class GameData
{
    /// <summary>
    /// Property names are camelCase and matched case-insensitively, and enums are read by name.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private GameData(Dictionary<string, ItemDef> items, Dictionary<string, MachineDef> machines,
                     Dictionary<string, RecipeDef> recipes, List<ChapterDef> chapters)
    {
        Items = items;
        Machines = machines;
        Recipes = recipes;
        Chapters = chapters;
    }

    public IReadOnlyDictionary<string, ItemDef> Items { get; }
    public IReadOnlyDictionary<string, MachineDef> Machines { get; }
    public IReadOnlyDictionary<string, RecipeDef> Recipes { get; }
    public IReadOnlyList<ChapterDef> Chapters { get; }

    /// <summary>The recipe that harvests this feature, or null if nothing does.</summary>
    public RecipeDef? HarvestRecipe(Feature feature) =>
        Recipes.Values.FirstOrDefault(r => r.Harvest == feature);

    /// <summary>Parses and cross-checks the four data texts; every problem found is reported at once.</summary>
    public static GameData Load(string items, string machines, string recipes, string chapters)
    {
        var errors = new List<string>();
        // Each file is checked even when an earlier one failed. A file that fails to parse yields
        // no defs, so every reference into it is then reported as unknown.
        var itemDefs = ById(Parse<ItemDef>("items.json", items, errors), i => i.Id, "items.json", errors);
        var machineDefs = ById(Parse<MachineDef>("machines.json", machines, errors), m => m.Id, "machines.json", errors);
        var recipeDefs = ById(Parse<RecipeDef>("recipes.json", recipes, errors), r => r.Id, "recipes.json", errors);
        // Chapters are not keyed by id, so duplicates survive here and are reported below.
        var chapterDefs = Parse<ChapterDef>("chapters.json", chapters, errors).OrderBy(c => c.Id).ToList();

        void Known(string? item, string where)
        {
            // A null item also counts as unknown and shows as empty quotes.
            if (item == null || !itemDefs.ContainsKey(item)) errors.Add($"{where}: item desconhecido '{item}'");
        }

        foreach (var m in machineDefs.Values)
        {
            Known(m.Id, $"máquina {m.Id} (toda máquina é também um item)");
            foreach (var s in m.Cost) Known(s.Item, $"custo de {m.Id}");
        }
        foreach (var r in recipeDefs.Values)
        {
            // Recipes on MachineIds.Hand need no machine def.
            if (r.Machine != MachineIds.Hand && !machineDefs.ContainsKey(r.Machine))
                errors.Add($"receita {r.Id}: máquina desconhecida '{r.Machine}'");
            foreach (var s in r.Inputs.Concat(r.Outputs)) Known(s.Item, $"receita {r.Id}");
        }
        foreach (var c in chapterDefs)
        {
            if (chapterDefs.Count(o => o.Id == c.Id) > 1) errors.Add($"chapters.json: capítulo {c.Id} repetido");
            Known(c.KeyItem, $"capítulo {c.Id}");
            foreach (var g in c.Goals) Known(g.Item, $"meta do capítulo {c.Id}");
            foreach (var id in c.Unlocks)
                if (!machineDefs.ContainsKey(id) && !recipeDefs.ContainsKey(id))
                    errors.Add($"capítulo {c.Id}: libera '{id}', que não é máquina nem receita");
        }
        // This is also true when chapters.json is empty or failed to parse.
        if (chapterDefs.All(c => c.Id != 0)) errors.Add("chapters.json: falta o capítulo 0");

        // A repeated chapter id adds its message once per copy; Distinct keeps only one.
        if (errors.Count > 0) throw new DataValidationException(errors.Distinct().ToList());
        return new GameData(itemDefs, machineDefs, recipeDefs, chapterDefs);
    }

    private static List<T> Parse<T>(string file, string json, List<string> errors)
    {
        try
        {
            var list = JsonSerializer.Deserialize<List<T?>>(json, Options) ?? [];
            // JSON null entries are reported once per file and then dropped.
            if (list.Any(x => x == null)) errors.Add($"{file}: entrada vazia");
            return list.Where(x => x != null).Select(x => x!).ToList();
        }
        catch (JsonException e)
        {
            errors.Add($"{file}: {e.Message}");
            return [];
        }
    }

    private static Dictionary<string, T> ById<T>(List<T> defs, Func<T, string> id, string file, List<string> errors)
    {
        // Ids compare ordinally and case-sensitively, unlike the JSON property names.
        var byId = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var def in defs)
            if (!byId.TryAdd(id(def), def)) errors.Add($"{file}: id repetido '{id(def)}'");
        return byId;
    }
}

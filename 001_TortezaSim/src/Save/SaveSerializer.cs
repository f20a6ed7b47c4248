/*
 * Converts SaveData to and from JSON with camel-case names, case-insensitive reading and enums
 * written as names. Reading turns parse failures, a null result or a version newer than
 * CurrentVersion into a SaveFormatException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Torteza.Sim.Core;

namespace Torteza.Sim.Save;

public sealed class SaveFormatException : Exception
{
    public SaveFormatException(string message) : base(message) { }
}

public static class SaveSerializer
{
    /// <summary>
    /// FromJson refuses any save whose Version is above this number, while older versions pass
    /// through unchanged.
    /// </summary>
    public const int CurrentVersion = 11;

    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    // No indentation — far smaller and much faster.
    static readonly JsonSerializerOptions CompactOptions = new(Options) { WriteIndented = false };

    public static string ToJson(SaveData save) => JsonSerializer.Serialize(save, Options);

    public static string ToCompactJson(SaveData save) =>
        JsonSerializer.Serialize(save, CompactOptions);

    public static SaveData FromJson(string json)
    {
        SaveData? save;
        // Only a JsonException becomes a SaveFormatException, which keeps the parser's message,
        // while other exceptions propagate.
        try { save = JsonSerializer.Deserialize<SaveData>(json, Options); }
        catch (JsonException ex) { throw new SaveFormatException("Save corrompido: " + ex.Message); }

        // The JSON literal null deserializes to a null record, so it is rejected here.
        if (save == null) throw new SaveFormatException("Save vazio.");
        if (save.Version > CurrentVersion)
            throw new SaveFormatException(
                $"Save da versão {save.Version}, mas este jogo só lê até a {CurrentVersion}.");
        return save;
    }
}

/*
 * Keeps saves as JSON files, one per id, in the user saves directory. List parses every file in it
 * and keeps unreadable ones as entries that carry an error message instead of data. Write goes
 * through a temporary file followed by a rename. Read and Delete find a file by the same
 * id-to-path mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torteza.Sim.Save;
using Godot;

namespace Torteza.Game;

public static class SaveStore
{
    private static string Dir => ProjectSettings.GlobalizePath("user://saves");
    private static string PathOf(string id) => Path.Combine(Dir, id + ".json");

    /// <summary>
    /// Ids join the UTC time to the second with four random hex digits, so two saves made in the
    /// same second rarely share a file.
    /// </summary>
    public static string NewId() =>
        $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Random.Shared.Next(65536):x4}";

    public sealed record Entry(string Id, SaveData? Data, string? Error);

    /// Newest first. Corrupt files stay listed, flagged — never crash the UI.
    public static IReadOnlyList<Entry> List()
    {
        Directory.CreateDirectory(Dir);
        var entries = new List<Entry>();
        foreach (var path in Directory.GetFiles(Dir, "*.json"))
        {
            var id = Path.GetFileNameWithoutExtension(path);
            // Only format and IO failures are caught here; any other exception still propagates to
            // the caller.
            try { entries.Add(new Entry(id, SaveSerializer.FromJson(File.ReadAllText(path)), null)); }
            catch (Exception e) when (e is SaveFormatException or IOException)
            {
                entries.Add(new Entry(id, null, e.Message));
            }
        }
        return entries.OrderByDescending(e => e.Data?.SavedUtc ?? "").ToList();
    }

    public static SaveData Read(string id) => SaveSerializer.FromJson(File.ReadAllText(PathOf(id)));

    /// Atomic: write a sibling file, then rename (same volume — same dir).
    public static void Write(string id, SaveData data)
    {
        Directory.CreateDirectory(Dir);
        var path = PathOf(id);
        var part = path + ".tmp";
        File.WriteAllText(part, SaveSerializer.ToJson(data));
        // Passing overwrite: true lets the rename replace an existing save that has the same id.
        File.Move(part, path, overwrite: true);
    }

    public static void Delete(string id)
    {
        var path = PathOf(id);
        if (File.Exists(path)) File.Delete(path);
    }
}

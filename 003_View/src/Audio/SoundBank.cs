using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;

namespace Torteza.Audio
{
    /// <summary>
    /// Scans res://assets/audio for sound files and maps a SoundEvent id to its variants. Drop a file
    /// named "<id>.ogg" (or .wav/.mp3) — or several, "<id>_01.ogg", "<id>_02.ogg", ... — and that id plays
    /// it/them. Anything left empty stays silent.
    /// </summary>
    public static class SoundBank
    {
        public const string Root = "res://assets/audio";

        // Recognised audio extensions.
        private static readonly string[] Extensions = { "ogg", "wav", "mp3" };
        private static readonly Regex Variant = new Regex(@"^(.+)_(\d+)$");                    // "<id>_02" -> id + index

        private static Dictionary<string, List<string>> _paths;                                 // id -> variant paths
        private static readonly Dictionary<string, AudioStream> Loaded = new Dictionary<string, AudioStream>();
        private static readonly Dictionary<string, int> LastPick = new Dictionary<string, int>();
        private static readonly RandomNumberGenerator Rng = new RandomNumberGenerator();

        /// <summary>
        /// The first access scans the folder; Rescan nulls this so the next access scans again.
        /// </summary>
        private static Dictionary<string, List<string>> Paths => _paths ?? (_paths = Scan());

        public static int Count => Paths.Count;                                                 // distinct ids with at least one file
        public static IEnumerable<string> Ids => Paths.Keys;

        /// <summary>True if the bank has at least one file for this id.</summary>
        public static bool Has(string id) => Paths.ContainsKey(id);

        /// <summary>The first id in the list that has audio.</summary>
        public static string FirstExisting(params string[] ids) => ids.FirstOrDefault(Has);

        /// <summary>Number of variant files for an id (0 if none).</summary>
        public static int VariantCount(string id) => Paths.TryGetValue(id, out var v) ? v.Count : 0;

        /// <summary>Load a random (non-repeating-twice-in-a-row) variant for an id, or null if it has none.</summary>
        public static AudioStream Pick(string id)
        {
            if (!Paths.TryGetValue(id, out var variants) || variants.Count == 0) return null;
            int idx = variants.Count == 1 ? 0 : Rng.RandiRange(0, variants.Count - 1);
            // With two variants this always alternates, since a repeat is bumped to the other
            // index; with three, a repeat of 2 wraps to 0.
            if (variants.Count > 1 && LastPick.TryGetValue(id, out var prev) && prev == idx) idx = (idx + 1) % variants.Count; // avoid immediate repeat
            LastPick[id] = idx;
            return Load(variants[idx]);
        }

        /// <summary>Re-scan the folder (after dropping in new files). Also clears the stream cache.</summary>
        public static void Rescan() { _paths = null; Loaded.Clear(); }

        private static AudioStream Load(string path)
        {
            // A missing resource is cached as null, so it is not looked up again until Rescan
            // clears the cache.
            if (!Loaded.TryGetValue(path, out var s)) Loaded[path] = s = ResourceLoader.Exists(path) ? ResourceLoader.Load<AudioStream>(path, cacheMode: ResourceLoader.CacheMode.Reuse) : null;
            return s;
        }

        private static Dictionary<string, List<string>> Scan()
        {
            var map = new Dictionary<string, List<string>>();
            ScanDir(Root, map);
            // Ordinal order puts "_10" before "_2", so pad indices to keep the intended order.
            foreach (var list in map.Values) list.Sort(StringComparer.Ordinal);                 // deterministic variant order
            return map;
        }

        private static void ScanDir(string dir, Dictionary<string, List<string>> into)
        {
            using var d = DirAccess.Open(dir);
            // A missing folder leaves that branch empty, so its ids stay silent.
            if (d == null) return;
            foreach (var sub in d.GetDirectories()) ScanDir(dir + "/" + sub, into);
            foreach (var file in d.GetFiles())
            {
                // Editor gives ".ogg.import" and a ".ogg.remap" stub when an exported build is open; normalise both to the real path.
                var rel = file.EndsWith(".import") ? file.Substring(0, file.Length - 7) : file.EndsWith(".remap") ? file.Substring(0, file.Length - 6) : file;
                int dot = rel.LastIndexOf('.');
                // dot <= 0 skips names with no extension and names like ".ogg" that have nothing
                // before the dot.
                if (dot <= 0 || !Extensions.Contains(rel.Substring(dot + 1).ToLowerInvariant())) continue;
                string name = rel.Substring(0, dot);                                            // "whoosh_big_01"
                var m = Variant.Match(name);
                // "boom_01" and "boom" both land under id "boom"; a non-numeric suffix such as
                // "boom_big" stays part of the id.
                string id = m.Success ? m.Groups[1].Value : name;                                // "whoosh_big"
                var path = dir + "/" + rel;
                if (!into.TryGetValue(id, out var list)) into[id] = list = new List<string>();
                // The editor lists both "boom.ogg" and "boom.ogg.import", which normalise to the
                // same path, so without this check a variant would be counted twice.
                if (!list.Contains(path)) list.Add(path);                                        // dedupe NAME.ogg + NAME.ogg.import
            }
        }
    }
}

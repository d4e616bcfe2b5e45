/*
 * Compares two plugin lists keyed by GUID and carries them as text. Serialize writes one
 * tab-separated GUID, name and version line per entry, and Parse reads that text back into a
 * GUID-keyed dictionary, so Compare can take the local list and a parsed remote one. The resulting
 * ModListDiff holds three lists, each sorted by name ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ModSync
{
    public sealed class ModEntry
    {
        public string Guid { get; }
        public string Name { get; }
        public string Version { get; }

        public ModEntry(string guid, string name, string version)
        {
            Guid = guid;
            Name = name;
            Version = version;
        }

        public override string ToString() => Name + " " + Version;
    }

    public sealed class ModListDiff
    {
        public List<ModEntry> MissingOnThem { get; } = new List<ModEntry>();
        public List<ModEntry> OnlyOnThem { get; } = new List<ModEntry>();
        public List<(ModEntry mine, ModEntry theirs)> VersionMismatch { get; } = new List<(ModEntry, ModEntry)>();

        public bool IsEmpty => MissingOnThem.Count == 0 && OnlyOnThem.Count == 0 && VersionMismatch.Count == 0;

        /// <summary>
        /// Entries match by GUID only, and versions by exact string, so "1.0" against "1.0.0" is a
        /// mismatch while a different name with equal GUID and version counts as the same mod.
        /// </summary>
        public static ModListDiff Compare(
            IReadOnlyDictionary<string, ModEntry> mine, IReadOnlyDictionary<string, ModEntry> theirs)
        {
            var result = new ModListDiff();
            foreach (ModEntry m in mine.Values.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (!theirs.TryGetValue(m.Guid, out ModEntry t))
                    result.MissingOnThem.Add(m);
                else if (t.Version != m.Version)
                    result.VersionMismatch.Add((m, t));
            }
            foreach (ModEntry t in theirs.Values.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (!mine.ContainsKey(t.Guid))
                    result.OnlyOnThem.Add(t);
            }
            return result;
        }

        public static string Serialize(IEnumerable<ModEntry> entries)
        {
            var sb = new StringBuilder();
            foreach (ModEntry e in entries)
                sb.Append(Clean(e.Guid)).Append('\t').Append(Clean(e.Name)).Append('\t').Append(Clean(e.Version)).Append('\n');
            return sb.ToString();
        }

        public static Dictionary<string, ModEntry> Parse(string data)
        {
            var result = new Dictionary<string, ModEntry>();
            foreach (string line in data.Split('\n'))
            {
                string[] parts = line.Split('\t');
                // Lines without exactly three fields, like the empty one after the final newline,
                // are skipped; a repeated GUID keeps its last line.
                if (parts.Length == 3 && parts[0].Length > 0)
                    result[parts[0]] = new ModEntry(parts[0], parts[1], parts[2]);
            }
            return result;
        }

        /// <summary>
        /// Keeps a tab or line break inside a name or version from splitting a record into the
        /// wrong fields when parsed.
        /// </summary>
        static string Clean(string s) => s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
    }
}

/*
 * Holds one shared config value and converts lists of them to and from a tab-and-newline text
 * format stored in a room property. Serialize writes one line per setting with four tab-separated
 * fields, and Parse reads the lines back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ModSync;

// one config value the host shares with the room
public sealed class SyncedSetting
{
    public string Guid { get; }
    public string Section { get; }
    public string Key { get; }
    public string Value { get; }

    public SyncedSetting(string guid, string section, string key, string value)
    {
        Guid = guid;
        Section = section;
        Key = key;
        Value = value;
    }

    /// <summary>
    /// Same slash-joined shape that ParseList accepts.
    /// </summary>
    public string Id => Guid + "/" + Section + "/" + Key;

    // "guid/section/key", comma separated
    public static List<(string guid, string section, string key)> ParseList(string list)
    {
        var result = new List<(string, string, string)>();
        // Empty entries from doubled or trailing commas are dropped, and entries without exactly
        // three non-empty parts, such as "a/b", are skipped.
        foreach (string entry in list.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Trim().Split('/');
            if (parts.Length == 3 && parts.All(p => p.Length > 0))
                result.Add((parts[0], parts[1], parts[2]));
        }
        return result;
    }

    public static string Serialize(IEnumerable<SyncedSetting> settings)
    {
        var sb = new StringBuilder();
        foreach (SyncedSetting setting in settings)
        {
            sb.Append(Clean(setting.Guid)).Append('\t')
              .Append(Clean(setting.Section)).Append('\t')
              .Append(Clean(setting.Key)).Append('\t')
              .Append(Clean(setting.Value)).Append('\n');
        }
        return sb.ToString();
    }

    public static List<SyncedSetting> Parse(string data)
    {
        var result = new List<SyncedSetting>();
        // The trailing newline that Serialize writes leaves a final empty line, which fails the
        // four-field check and is skipped.
        foreach (string line in data.Split('\n'))
        {
            string[] parts = line.Split('\t');
            if (parts.Length == 4 && parts[0].Length > 0)
                result.Add(new SyncedSetting(parts[0], parts[1], parts[2], parts[3]));
        }
        return result;
    }

    /// <summary>
    /// Replaces the separators with spaces so that a field cannot split a record; for example,
    /// "a\tb" becomes "a b".
    /// </summary>
    private static string Clean(string s) => s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
}

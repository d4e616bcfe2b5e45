/*
 * Turns monster name and cost pairs into one "name:cost|name:cost" string for Photon events and
 * back again. It also works out what a director pays from a game cost.
 */
using System;
using System.Collections.Generic;

namespace DirectorMode;

internal static class MonsterList
{
    /// <summary>Encodes monster entries as "Zombe:3|ZombieGroup5:15" for Photon.</summary>
    public static string Serialize(IEnumerable<(string name, int cost)> monsters)
    {
        var parts = new List<string>();
        foreach (var (name, cost) in monsters)
        {
            // Empty names and names containing a separator are dropped, so Parse reads back
            // exactly the entries written.
            if (string.IsNullOrEmpty(name) || name.IndexOf('|') >= 0 || name.IndexOf(':') >= 0)
            {
                continue;
            }
            parts.Add(name + ":" + cost);
        }
        return string.Join("|", parts);
    }

    public static List<(string name, int cost)> Parse(string text)
    {
        var result = new List<(string, int)>();
        if (string.IsNullOrEmpty(text))
        {
            return result;
        }
        foreach (var part in text.Split('|'))
        {
            // The cost follows the last colon. A colon at index 0 would leave an empty name, so
            // that part is skipped.
            var colon = part.LastIndexOf(':');
            if (colon > 0 && int.TryParse(part.Substring(colon + 1), out var cost))
            {
                result.Add((part.Substring(0, colon), cost));
            }
        }
        return result;
    }
}

internal static class DirectorPrice
{
    /// <summary>What the director pays. At least 1, never above the cap.</summary>
    public static int Of(int gameCost, float multiplier, float maxPoints)
    {
        // Knifo with cost 6 and multiplier 3 gives 18. The 0.001 keeps float error from rounding
        // this up to 19. A negative multiplier is treated as 0.
        var price = (int)Math.Ceiling(gameCost * Math.Max(multiplier, 0f) - 0.001f);
        // The price is capped at the whole part of maxPoints, so BigSlap at 45 becomes 30, and it
        // never goes below 1.
        return Math.Max(1, Math.Min(price, (int)Math.Floor(maxPoints + 0.001f)));
    }
}

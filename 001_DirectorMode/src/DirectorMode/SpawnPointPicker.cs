using System;
using System.Collections.Generic;

namespace DirectorMode;

/// <summary>
/// Picks where a directed monster spawns.
/// </summary>
internal static class SpawnPointPicker
{
    /// <summary>
    /// The nearest hidden point within [minDistance, maxDistance], or the nearest hidden one
    /// out to fallbackDistance if none is that close. -1 if there is no such point at all.
    /// </summary>
    public static int Pick(IList<(float distance, bool blocked)> points,
        float minDistance, float maxDistance, float fallbackDistance)
    {
        var best = -1;
        var bestScore = float.MaxValue;
        for (var i = 0; i < points.Count; i++)
        {
            var (distance, blocked) = points[i];
            if (blocked || distance < minDistance || distance > fallbackDistance)
            {
                continue;
            }
            // Points past maxDistance get fallbackDistance added to their score, so any point
            // within maxDistance always beats them. Among the farther points, the nearest still
            // wins.
            var score = distance <= maxDistance ? distance : fallbackDistance + distance;
            if (score < bestScore)
            {
                bestScore = score;
                best = i;
            }
        }
        return best;
    }

    /// <summary>Distance where height counts 3x.</summary>
    public static float WeightedDistance(float dx, float dy, float dz)
    {
        // Height is scaled before squaring, so a rise of 2 counts like 6 metres across.
        return (float)Math.Sqrt(dx * dx + dy * 3f * dy * 3f + dz * dz);
    }
}

/*
 * Tracks one director's point balance and a sliding window of release times, all in game seconds.
 * Accrue adds time-based points up to a cap. CanSpend checks the release limit before the balance,
 * and Spend deducts the cost and records the release time. RecentReleases drops expired times
 * first, so WaitTime and CanSpend count only current releases.
 */
using System;
using System.Collections.Generic;

namespace DirectorMode;

/// <summary>
/// Per-dead-player point balance and release rate limit. In game seconds.
/// </summary>
internal class DirectorBank
{
    private readonly List<float> releases = new List<float>();

    public float Points { get; private set; }

    public DirectorBank(float startPoints)
    {
        Points = startPoints;
    }

    public void Accrue(float seconds, float pointsPerMinute, float maxPoints)
    {
        if (seconds <= 0 || pointsPerMinute <= 0)
        {
            return;
        }
        // Thirty seconds at 3 points per minute adds 1.5 points.
        Points = Math.Min(maxPoints, Points + seconds * pointsPerMinute / 60f);
    }

    public int RecentReleases(float now, float window)
    {
        // A release exactly window seconds old already counts as expired.
        releases.RemoveAll(t => now - t >= window);
        return releases.Count;
    }

    /// <summary>Seconds until a release slot frees up.</summary>
    public float WaitTime(float now, int maxPerWindow, float window)
    {
        if (RecentReleases(now, window) < maxPerWindow)
        {
            return 0f;
        }
        // Times are appended in call order, so with a limit of 2, a 180-second window and releases
        // at 10, 50 and 100, index 1 (time 50) must expire first: the wait is 50 + 180 - now.
        return Math.Max(0f, releases[releases.Count - maxPerWindow] + window - now);
    }

    public RejectReason CanSpend(int cost, float now, int maxPerWindow, float window)
    {
        if (RecentReleases(now, window) >= maxPerWindow)
        {
            return RejectReason.TooSoon;
        }
        // The small tolerance lets a float balance a hair below a whole cost still pay for it.
        if (Points + 0.0001f < cost)
        {
            return RejectReason.NotEnoughPoints;
        }
        return RejectReason.None;
    }

    public void Spend(int cost, float now)
    {
        Points = Math.Max(0f, Points - cost);
        releases.Add(now);
    }
}

internal enum RejectReason
{
    None,
    NotEnoughPoints,
    TooSoon
}

using System;
using System.Collections.Generic;

namespace VideoProgress;

/// <summary>One clip, reduced to what the math cares about — no game types.</summary>
public struct ClipState
{
    public bool Valid;
    public bool Local;
    public bool Recording;
    public bool Encoded;
    public bool Received;
    public int ChunksDone;
    public int ChunksTotal;
}

public static class ProgressMath
{
    /// <summary>
    /// Returns the mean per-clip fraction, in the range 0 to 1, along with how many clips are full.
    /// </summary>
    public static (float fraction, int clipsReady, int clipsTotal) Compute(IEnumerable<ClipState> clips)
    {
        var total = 0;
        var ready = 0;
        var sum = 0f;

        foreach (var clip in clips)
        {
            // Invalid clips count neither toward the total nor toward the ready count.
            if (!clip.Valid) continue;
            total++;

            float clipFraction;
            if (clip.Local)
            {
                // A local clip is all or nothing: it counts as full only once recording has
                // stopped and encoding has finished.
                clipFraction = clip.Recording || !clip.Encoded ? 0f : 1f;
            }
            else if (clip.Received)
            {
                clipFraction = 1f;
            }
            else
            {
                clipFraction = clip.ChunksTotal > 0
                    // never claim the bar is full while chunks are still missing —
                    // that is exactly the stall the bar exists to explain
                    ? Math.Min(clip.ChunksDone, clip.ChunksTotal - 1) / (float)clip.ChunksTotal
                    : 0f;
            }

            if (clipFraction >= 1f) ready++;
            sum += clipFraction;
        }

        // With no valid clips there is nothing left to wait for, so the bar reads full: 100% with
        // 0 of 0 clips.
        return total > 0 ? (sum / total, ready, total) : (1f, 0, 0);
    }
}

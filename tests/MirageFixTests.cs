/*
 * Checks that a WAV stream becomes a correct Unity AudioClip both when converted on a worker
 * thread while the main thread keeps running frames and when converted on the main thread
 * directly. The helpers build a small 16-bit mono WAV in memory and run the conversion. The tests
 * compare the clip's data with the written samples and count the notice line in the game log.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Mirage.Core.Audio;
using NAudio.Wave;
using UnityEngine;
using Xunit;

namespace Tests;

public class MirageFixTests : GameTest
{
    private const string Moved = "Made a mimic's audio clip on the main thread instead of a background thread";

    /// <summary>
    /// Sample i is (i % 50 - 25) / 32, a sawtooth from -25/32 up to 24/32 that repeats every 50
    /// samples. The bytes are taken after the writer is disposed, so the WAV header is complete.
    /// </summary>
    private static WaveFileReader Wav(int samples)
    {
        var stream = new MemoryStream();
        using (var writer = new WaveFileWriter(stream, new WaveFormat(22050, 16, 1)))
            for (int i = 0; i < samples; i++) writer.WriteSample((i % 50 - 25) / 32f);
        return new WaveFileReader(new MemoryStream(stream.ToArray()));
    }

    /// <summary>Converts on a background thread while the main thread runs frames, as the game does.</summary>
    private static AudioClip ConvertInBackground(WaveFileReader reader)
    {
        AudioClip clip = null;
        Exception error = null;
        var worker = new Thread(() =>
        {
            try { clip = Format.convertToAudioClip(reader); }
            catch (Exception e) { error = e; }
        });
        worker.Start();
        // Frames keep running until the worker ends, so any work the conversion hands to the main
        // thread can go ahead while the worker waits.
        Game.OnMain(() =>
        {
            while (worker.IsAlive)
            {
                Engine.Frame();
                Thread.Sleep(1);
            }
        });
        // An exception caught on the worker is rethrown on the calling thread, which lets
        // Assert.Throws see it.
        if (error != null) throw error;
        return clip;
    }

    [Fact]
    public void MimicClipIsMadeOnTheMainThread()
    {
        AudioClip clip = ConvertInBackground(Wav(300));
        Assert.Equal(300, clip.samples);
        Assert.Equal(1, clip.channels);
        Assert.Equal(22050, clip.frequency);
        var data = new float[300];
        clip.GetData(data, 0);
        Assert.Equal(-25 / 32f, data[0], 3);
        Assert.Equal(24 / 32f, data[49], 3);
        ConvertInBackground(Wav(10));
        // Two conversions ran, yet the notice must appear only once in the whole log file, not
        // once per clip.
        Assert.Single(Regex.Matches(File.ReadAllText(Game.LogPath), Moved));
    }

    [Fact]
    public void MainThreadCallsAndErrors()
    {
        long mark = Game.Mark();
        AudioClip clip = null;
        Game.OnMain(() => clip = Format.convertToAudioClip(Wav(40)));
        Assert.Equal(40, clip.samples);
        // A zero-sample WAV must fail with ArgumentException even when it is converted off the
        // main thread.
        Assert.Throws<ArgumentException>(() => ConvertInBackground(Wav(0)));
        // A direct call on the main thread must not log the notice.
        Assert.DoesNotContain(Moved, Game.LogSince(mark));
    }
}

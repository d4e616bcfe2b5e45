/*
 * Hooks Mirage's convertToAudioClip with a Harmony prefix so that a call from a background thread
 * reads the audio samples there but hands AudioClip creation to Unity's main thread. The prefix
 * queues a job that builds the clip, and Update on the main thread runs queued jobs each frame.
 * The job signals an event, and the waiting caller then returns the clip or rethrows the job's
 * error. Awake must run first because it records the main thread id and logger the prefix relies
 * on.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using NAudio.Wave;
using UnityEngine;

namespace MirageFix;

[ContentWarningPlugin("IxreRel.MirageFix", "1.0.0", true)]
[BepInPlugin("IxreRel.MirageFix", "MirageFix", "1.0.0")]
[BepInDependency("qwbarch.Mirage")]
public class MirageFixPlugin : BaseUnityPlugin
{
    private const int WaitMilliseconds = 10000;
    /// <summary>
    /// Filled by background callers and drained by Update on the main thread, so it is a concurrent
    /// queue.
    /// </summary>
    private static readonly ConcurrentQueue<Action> mainThreadWork = new();
    private static int mainThreadId;
    /// <summary>
    /// Counts main-thread conversions so that only the first one is logged.
    /// </summary>
    private static int moved;

    internal static ManualLogSource Logger { get; private set; } = null;

    private void Awake()
    {
        Logger = base.Logger;
        mainThreadId = Thread.CurrentThread.ManagedThreadId;
        new Harmony("IxreRel.MirageFix").Patch(
            AccessTools.Method(typeof(Mirage.Core.Audio.Format), "convertToAudioClip"),
            prefix: new HarmonyMethod(AccessTools.Method(typeof(MirageFixPlugin), nameof(ConvertOnMainThread)))
        );
        Logger.LogInfo($"MirageFix 1.0.0 has loaded!");
    }

    private void Update()
    {
        while (mainThreadWork.TryDequeue(out Action job))
        {
            job();
        }
    }

    /// <summary>
    /// Returning true runs the original method on the main thread; returning false skips it and
    /// uses __result instead.
    /// </summary>
    private static bool ConvertOnMainThread(WaveFileReader audioReader, ref AudioClip __result)
    {
        if (Thread.CurrentThread.ManagedThreadId == mainThreadId) return true;

        ISampleProvider provider = audioReader.ToSampleProvider();
        float[] samples = new float[(int)audioReader.SampleCount];
        provider.Read(samples, 0, samples.Length);
        int channels = audioReader.WaveFormat.Channels;
        int sampleRate = audioReader.WaveFormat.SampleRate;

        AudioClip clip = null;
        Exception error = null;
        ManualResetEventSlim done = new();

        mainThreadWork.Enqueue(() =>
        {
            try
            {
                clip = AudioClip.Create("qwbarch.Mirage", samples.Length, channels, sampleRate, false);
                clip.SetData(samples, 0);
            }
            catch (Exception exception)
            {
                error = exception;
            }
            finally
            {
                // Set in finally so the waiting caller wakes even when creation throws.
                done.Set();
            }
        });

        // Blocks the calling thread; if Update has not run the job within 10000 ms, the conversion
        // fails.
        if (!done.Wait(WaitMilliseconds))
        {
            throw new TimeoutException("MirageFix: the main thread did not make the mimic's audio clip in time");
        }
        done.Dispose();
        // Carries an exception from the main thread back to the caller.
        if (error != null) throw error;

        if (moved++ == 0)
        {
            Logger.LogInfo("Made a mimic's audio clip on the main thread instead of a background thread");
        }
        __result = clip;
        return false;
    }
}

/*
 * Adds a progress line under each running video extraction's on-screen state. Awake applies the
 * assembly's Harmony patches, including the one that fills Extracting with the handle each machine
 * starts on. Update runs at most every quarter second of unscaled time. It drops machines that
 * stopped extracting, then creates or reuses one label per remaining machine. Describe turns the
 * handle's recording into ClipState values, with chunk counts from the video send handler, and
 * ProgressMath.Compute gives the percentage and ready count. Text is Russian when the selected
 * locale code starts with "ru", otherwise English.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace VideoProgress;

[ContentWarningPlugin("IxreRel.VideoProgress", "1.0.0", true)]
[BepInPlugin("IxreRel.VideoProgress", "VideoProgress", "1.0.0")]
public class VideoProgressPlugin : BaseUnityPlugin
{
    internal static ManualLogSource Logger { get; private set; } = null!;

    /// <summary>Which clip each running extraction is working on, so the label can
    /// look up its recording.</summary>
    internal static readonly Dictionary<ExtractVideoMachine, VideoHandle> Extracting = new();

    /// <summary>
    /// One label per machine; the entry and its GameObject are destroyed once the machine stops
    /// extracting or is destroyed.
    /// </summary>
    private readonly Dictionary<ExtractVideoMachine, TextMeshProUGUI> labels = new();
    /// <summary>
    /// Uses unscaled time, so refreshes continue while the game's time scale is zero.
    /// </summary>
    private float nextUpdate;

    private void Awake()
    {
        Logger = base.Logger;
        new Harmony("IxreRel.VideoProgress").PatchAll();
        Logger.LogInfo("VideoProgress 1.0.0 has loaded!");
    }

    private void Update()
    {
        if (Time.unscaledTime < nextUpdate) return;
        nextUpdate = Time.unscaledTime + 0.25f;

        // Dropping anything that is no longer extracting keeps the tables bounded.
        foreach (var machine in labels.Keys.ToList())
        {
            // Unity's overloaded null check also catches destroyed machines, so their keys leave
            // both tables.
            if (machine == null || !machine.AlreadyExtracting)
            {
                if (labels[machine] != null) Destroy(labels[machine].gameObject);
                labels.Remove(machine);
                Extracting.Remove(machine);
            }
        }

        // Iterates a copy because entries are removed inside the loop.
        foreach (var entry in Extracting.ToList())
        {
            var machine = entry.Key;
            if (machine == null || !machine.AlreadyExtracting)
            {
                Extracting.Remove(machine);
                continue;
            }
            var label = GetLabel(machine);
            // Null when the machine lacks the videos-left text or the loading UI; it is retried on
            // the next tick.
            if (label == null) continue;

            // The label shows only while the game's loading or extraction UI is active in the
            // hierarchy.
            var shown = (machine.m_loadingStateUI != null && machine.m_loadingStateUI.activeInHierarchy)
                        || (machine.m_extractionStateUI != null && machine.m_extractionStateUI.activeInHierarchy);
            label.gameObject.SetActive(shown);
            if (shown) label.text = Describe(entry.Value);
        }
    }

    private TextMeshProUGUI GetLabel(ExtractVideoMachine machine)
    {
        if (labels.TryGetValue(machine, out var existing) && existing != null) return existing;

        // The game's own line keeps its place; ours sits under it, outside its
        // layout, and hides exactly when it does.
        var source = machine.m_videosLeftUI;
        var holder = machine.m_loadingStateUI != null ? machine.m_loadingStateUI.transform.parent : null;
        if (source == null || holder == null) return null;

        var go = new GameObject("VideoProgressLabel", typeof(RectTransform)) { layer = source.gameObject.layer };
        var rect = (RectTransform)go.transform;
        rect.SetParent(holder, false);
        // The anchors span 5%–95% of the parent's width and 2%–24% of its height. Zero offsets
        // make the rect fill exactly that area.
        rect.anchorMin = new Vector2(0.05f, 0.02f);
        rect.anchorMax = new Vector2(0.95f, 0.24f);
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        var label = go.AddComponent<TextMeshProUGUI>();
        label.font = source.font;
        label.fontSharedMaterial = source.fontSharedMaterial;
        label.color = source.color;
        label.alignment = TextAlignmentOptions.Center;
        // Auto-sizing can shrink the text to size 4 but never above the source's size, so both
        // lines fit.
        label.enableAutoSizing = true;
        label.fontSizeMin = 4f;
        label.fontSizeMax = source.fontSize;
        label.raycastTarget = false;

        labels[machine] = label;
        return label;
    }

    private static string Describe(VideoHandle handle)
    {
        if (!RecordingsHandler.TryGetRecording(handle, out var recording))
            return Russian ? "Ищу видео..." : "Looking for the video...";

        // Without the send handler, ChunksTotal stays 0, so a remote clip that has not been
        // received counts as 0%.
        var chunkDic = RetrievableSingleton<PhotonSendVideoHandler>.Instance?.m_VideoChunkDic;
        var clips = new List<ClipState>();
        for (var i = 0; i < recording.ClipCount; i++)
        {
            var clip = recording.GetClip(i);
            var state = new ClipState
            {
                Valid = clip.Valid,
                Local = clip.local,
                Recording = clip.isRecording,
                Encoded = clip.encoded,
                Received = clip.hasBeenRecieved
            };
            if (chunkDic != null && chunkDic.TryGetValue(clip.clipID, out var chunks) && chunks.m_chunks != null)
            {
                state.ChunksTotal = chunks.m_chunks.Length;
                // Null slots are chunks that have not arrived; for example, 7 filled of 10 gives
                // ChunksDone 7.
                state.ChunksDone = chunks.m_chunks.Count(c => c != null);
            }
            clips.Add(state);
        }

        var (fraction, ready, total) = ProgressMath.Compute(clips);
        // Flooring means 0.999 shows as 99%, not 100%.
        var percent = Mathf.FloorToInt(fraction * 100f);
        return Russian
            ? $"Загрузка видео: {percent}%\nРоликов готово: {ready} из {total}"
            : $"Loading video: {percent}%\nClips ready: {ready} of {total}";
    }

    private static bool Russian
    {
        get
        {
            try
            {
                // Comparing with == true makes a null locale read as false.
                return LocalizationSettings.SelectedLocale?.Identifier.Code
                    .StartsWith("ru", StringComparison.OrdinalIgnoreCase) == true;
            }
            catch (Exception)
            {
                // localisation not ready yet: fall back to English
                return false;
            }
        }
    }
}

/*
 * Checks the plugin that adds a progress label to the extraction screen while an
 * ExtractVideoMachine loads a video. The label appears under the screen that holds the loading UI
 * and copies the font and color of the videos-left text. On later frames it updates from the
 * recording's clip and chunk states. The plugin keeps machines in two private dictionaries,
 * Extracting and labels, which the test reads by reflection to prove that entries are dropped.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Tests;

public class VideoProgressTests : GameTest
{
    private static TextMeshProUGUI Label(Transform holder) =>
        holder.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t.name == "VideoProgressLabel");

    /// <summary>
    /// Counts the keys in the plugin's named dictionary field that are reference-equal to the
    /// machine.
    /// </summary>
    private static int Tracked(string table, ExtractVideoMachine machine)
    {
        var plugin = BepInEx.Bootstrap.Chainloader.PluginInfos["IxreRel.VideoProgress"].Instance;
        var dictionary = (IDictionary)AccessTools.Field(plugin.GetType(), table).GetValue(plugin);
        return dictionary.Keys.Cast<object>().Count(k => ReferenceEquals(k, machine));
    }

    [Fact]
    public void ProgressLabelWhileAVideoIsExtracted()
    {
        var screen = new GameObject("Screen", typeof(RectTransform));
        var loading = new GameObject("Loading");
        var extraction = new GameObject("Extraction");
        loading.transform.SetParent(screen.transform);
        extraction.transform.SetParent(screen.transform);
        extraction.SetActive(false);
        var videosLeft = new GameObject("VideosLeft").AddComponent<TextMeshProUGUI>();
        videosLeft.font = new TMP_FontAsset { name = "Game font" };
        videosLeft.color = new Color(1f, 0.5f, 0f);
        var machine = new GameObject("Machine").AddComponent<ExtractVideoMachine>();
        machine.m_loadingStateUI = loading;
        machine.m_extractionStateUI = extraction;
        machine.m_videosLeftUI = videosLeft;

        var chunks = new GameObject("Network").AddComponent<PhotonSendVideoHandler>();
        var handle = new VideoHandle(Guid.NewGuid());
        var recording = new CameraRecording();
        // Clip 0 is local and encoded, clip 2 was received, clip 1 has 3 of its 4 chunks, and clip
        // 3 is invalid and ignored. That gives 2 of 3 clips ready and (1 + 0.75 + 1) / 3 = 0.917,
        // shown as 91%.
        recording.clips.Add(new Clip { local = true, encoded = true });
        recording.clips.Add(new Clip());
        recording.clips.Add(new Clip { hasBeenRecieved = true });
        recording.clips.Add(new Clip { Valid = false });
        chunks.m_VideoChunkDic[recording.clips[1].clipID] = new VideoChunks { m_chunks = new[] { new byte[1], new byte[1], null, new byte[1] } };
        RecordingsHandler.Recordings[handle] = recording;

        machine.ExtractVideo(handle);
        Engine.Run(0.3f);
        TextMeshProUGUI label = Label(screen.transform);
        Assert.Equal("Loading video: 91%\nClips ready: 2 of 3", label.text);
        // The label takes the font and color of the videos-left text.
        Assert.Same(videosLeft.font, label.font);
        Assert.Equal(videosLeft.color, label.color);

        // Switching the locale changes the text on a later update.
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("ru");
        Engine.Run(0.3f);
        LocalizationSettings.SelectedLocale = null;
        Assert.Equal("Загрузка видео: 91%\nРоликов готово: 2 из 3", label.text);

        loading.SetActive(false);
        Engine.Run(0.3f);
        // Hiding the loading UI hides the label.
        Assert.False(label.gameObject.activeSelf);
        extraction.SetActive(true);
        // With the extraction UI shown and a handle that has no recording, the label appears again
        // with a waiting text.
        machine.ExtractVideo(new VideoHandle(Guid.NewGuid()));
        Engine.Run(0.3f);
        Assert.True(label.gameObject.activeSelf);
        Assert.Equal("Looking for the video...", label.text);

        machine.AlreadyExtracting = false;
        Engine.Run(0.3f);
        // When the machine stops, its label is destroyed, which Unity's == null detects, and both
        // dictionaries drop the machine.
        Assert.True(label == null);
        Assert.Equal(0, Tracked("Extracting", machine) + Tracked("labels", machine));

        machine.ExtractVideo(handle);
        Engine.Run(0.3f);
        Assert.NotNull(Label(screen.transform));
        // Destroying the machine removes its label and its dictionary entries as well.
        UnityEngine.Object.Destroy(machine.gameObject);
        Engine.Run(0.3f);
        Assert.Null(Label(screen.transform));
        Assert.Equal(0, Tracked("Extracting", machine) + Tracked("labels", machine));

        // A machine whose UI never gave it a label is dropped too once it stops.
        var bare = new GameObject("Bare machine").AddComponent<ExtractVideoMachine>();
        bare.m_loadingStateUI = new GameObject("Loading");
        bare.ExtractVideo(handle);
        Engine.Run(0.3f);
        bare.AlreadyExtracting = false;
        Engine.Run(0.3f);
        Assert.Equal(0, Tracked("Extracting", bare));
        UnityEngine.Object.Destroy(bare.gameObject);
        UnityEngine.Object.Destroy(bare.m_loadingStateUI);
        UnityEngine.Object.Destroy(screen);
        UnityEngine.Object.Destroy(chunks.gameObject);
    }
}

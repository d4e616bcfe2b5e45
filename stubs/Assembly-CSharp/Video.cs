// Stand-in for the game's own classes: recordings, their clips, the video chunks received over the network
// and the machine that extracts a video.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public struct VideoHandle
{
    public Guid id;

    public VideoHandle(Guid id) => this.id = id;
}

public class Clip
{
    public Guid clipID = Guid.NewGuid();
    public int ownerID;
    public bool local;
    public bool isRecording;
    public bool encoded;
    public bool hasBeenRecieved;
    public bool Valid { get; set; } = true;
    public ContentBuffer contentBuffer;

    public bool TryGetContentBuffer(ref ContentBuffer buffer)
    {
        buffer = contentBuffer;
        return buffer != null;
    }
}

public class CameraRecording
{
    public readonly List<Clip> clips = new List<Clip>();

    public int ClipCount => clips.Count;
    public Clip GetClip(int index) => clips[index];
    public Clip[] GetAllClips() => clips.ToArray();
}

public static class RecordingsHandler
{
    /// <summary>The game's recordings; the game (a test or the example) fills it.</summary>
    public static readonly Dictionary<VideoHandle, CameraRecording> Recordings = new Dictionary<VideoHandle, CameraRecording>();

    public static bool TryGetRecording(VideoHandle handle, out CameraRecording recording) =>
        Recordings.TryGetValue(handle, out recording);
}

/// <summary>The game's singletons that live on a scene object.</summary>
public class RetrievableSingleton<T> : MonoBehaviour where T : RetrievableSingleton<T>
{
    public static T Instance => UnityEngine.Object.FindObjectOfType<T>();
}

/// <summary>A clip's video as it comes over the network: a null slot for each chunk still missing.</summary>
public class VideoChunks
{
    public byte[][] m_chunks;
}

public class PhotonSendVideoHandler : RetrievableSingleton<PhotonSendVideoHandler>
{
    public Dictionary<Guid, VideoChunks> m_VideoChunkDic = new Dictionary<Guid, VideoChunks>();
}

public class UploadVideoStation : MonoBehaviour
{
    /// <summary>The game's RPC when an uploaded video has been scored.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OnEvaluationComplete(float score, byte[] videoHandleData)
    {
    }
}

public class SurfaceNetworkHandler : MonoBehaviour
{
    public static RoomStatsHolder RoomStats;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_OnNewWeek(int currentRun)
    {
        if (RoomStats != null) RoomStats.CurrentRun = currentRun;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_QuotaFailed()
    {
    }
}

public class RoomStatsHolder
{
    public int CurrentRun;
}

public class ExtractVideoMachine : MonoBehaviour
{
    public GameObject m_loadingStateUI;
    public GameObject m_extractionStateUI;
    public TextMeshProUGUI m_videosLeftUI;

    /// <summary>True while a video is being extracted; the game clears it when the extraction ends.</summary>
    public bool AlreadyExtracting;

    /// <summary>The game's call when a video is put in: the extraction starts and the loading panel shows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractVideo(VideoHandle handle)
    {
        AlreadyExtracting = true;
        m_loadingStateUI.SetActive(true);
    }
}

/*
 * Checks the plugin that tallies a week's deaths, damage, revives and uploaded videos and shows a
 * recap dialog. The recap is also written to the log and appended to WeeklyRecaps.txt. Start hosts
 * a room with one remote player. Upload registers a recording and reports its evaluated score the
 * way the game's RPC would. The second test shows that a failed quota delays the recap until the
 * surface scene loads, and that a new room starts a fresh tally.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using Xunit;
using Actor = Photon.Realtime.Player;

namespace Tests;

public class WeeklyRecapTests : GameTest
{
    private static readonly Actor Bob = new(2, "Bob");

    /// <summary>
    /// Each moment becomes an artifact event with a prop name and a score, and the clip belongs to
    /// the given owner id.
    /// </summary>
    private static Clip Clip(int owner, params (string name, float score)[] moments)
    {
        var buffer = new ContentBuffer();
        foreach (var (name, score) in moments)
            buffer.buffer.Add(new ContentBuffer.BufferedContent
            {
                frame = new ContentEventFrame { contentEvent = new DefaultNamespace.ContentEvents.ArtifactContentEvent { content = new PropContent { name = name } } },
                score = score,
            });
        return new Clip { ownerID = owner, contentBuffer = buffer };
    }

    private static void Upload(UploadVideoStation station, Guid id, params Clip[] clips)
    {
        var recording = new CameraRecording();
        recording.clips.AddRange(clips);
        RecordingsHandler.Recordings[new VideoHandle(id)] = recording;
        // The score passed is the sum over all clips. The id bytes let the handler find the
        // recording just added.
        station.RPC_OnEvaluationComplete(recording.clips.Sum(c => c.contentBuffer.GetScore()), id.ToByteArray());
    }

    private static void Start(string room)
    {
        PlayerHandler.instance = new PlayerHandler();
        PhotonNetwork.LocalPlayer.NickName = "Alice";
        PhotonNetwork.HostJoinRoom(room, true, new[] { Bob });
        Engine.Run(5.1f);
    }

    [Fact]
    public void TallyAndRecapOfTheWeek()
    {
        Start("Week room");
        global::Player alice = Game.Spawn(PhotonNetwork.LocalPlayer), bob = Game.Spawn(Bob), bot = Game.Spawn(null, ai: true);
        GameAPI.CurrentDay = 1;
        PhotonGameLobbyHandler.IsSurface = false;
        Engine.Run(5f);
        // The second death call while the player is already dead isn't counted, and neither is the
        // 50 damage taken while dead. So this player ends with 2 deaths, and the local player's
        // 30.4 damage, shown as 30, is the most.
        bob.RPCA_PlayerDie();
        Engine.Run(1f);
        bob.RPCA_PlayerDie();
        bob.TakeDamage(50f);
        bob.RPCA_PlayerRevive();
        Engine.Run(2f);
        bob.RPCA_PlayerDie();
        bot.RPCA_PlayerDie();
        alice.TakeDamage(30.4f);
        PhotonGameLobbyHandler.IsSurface = true;
        alice.RPCA_PlayerRevive();
        var station = new GameObject("Station").AddComponent<UploadVideoStation>();
        // Views are 100 per score point. The scores 3 + 1 + 0.5 + 2 = 6.5 give 650 views, and the
        // Skull moment's score of 3 gives shot of the week +300, credited to owner 1, the local
        // player.
        Upload(station, Guid.NewGuid(), Clip(1, ("Skull", 3f)), Clip(2, ("Skull", 1f), ("Jello", 0.5f)));
        var found = new byte[16];
        BitConverter.GetBytes(int.MaxValue).CopyTo(found, 0);
        Upload(station, new Guid(found), Clip(2, ("Jello", 2f)));

        long mark = Game.Mark();
        // The recap opens about 4 seconds after the new week starts: it is not open at 3.9 seconds
        // and is open by 4.1.
        new GameObject("Surface").AddComponent<SurfaceNetworkHandler>().RPCA_OnNewWeek(3);
        Engine.Run(3.9f);
        Assert.False(Modal.Instance.Open);
        Engine.Run(0.2f);
        string body = string.Join("\n",
            "Videos: 2, views: 650",
            "Best camera operator: Alice (300 views)",
            "Shot of the week: Skull by Alice (+300)",
            "Most filmed: Skull",
            "Died the most: Bob (2)",
            "Took the most damage: Alice (30)",
            "Revived the most: Bob (1)",
            "Never died: Alice, found camera");
        Assert.True(Modal.Instance.Open);
        Assert.Equal("WEEK 3 RECAP", Modal.Instance.Title);
        Assert.Equal(body, Modal.Instance.BodyText.text);
        Assert.Equal("OK", Modal.Instance.Options[0].Text);
        // The log and WeeklyRecaps.txt both get the title line followed by the same body.
        Assert.Contains("WEEK 3 RECAP\n" + body, Game.LogSince(mark));
        Assert.Contains("WEEK 3 RECAP\n" + body, File.ReadAllText(Path.Combine(Game.Root, "WeeklyRecaps.txt")));
        Modal.Instance.Choose(0);
        Game.LeaveRoom();
    }

    [Fact]
    public void FailedQuotaRecapWaitsForTheSurface()
    {
        Start("Failed room");
        Game.Spawn(PhotonNetwork.LocalPlayer);
        Game.Spawn(Bob).RPCA_PlayerDie();
        Engine.Run(5.1f);
        SurfaceNetworkHandler.RoomStats = new RoomStatsHolder { CurrentRun = 4 };
        // A failed quota doesn't open the recap right away. It waits for the surface scene to load
        // and then the same delay of about 4 seconds.
        new GameObject("Surface").AddComponent<SurfaceNetworkHandler>().RPC_QuotaFailed();
        Engine.Run(5f);
        Assert.False(Modal.Instance.Open);
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("ru");
        SceneManager.LoadScene("SurfaceScene");
        Engine.Run(4.1f);
        LocalizationSettings.SelectedLocale = null;
        // The week number is CurrentRun + 1 = 5, and the Russian locale set while the scene loads
        // decides the text.
        Assert.Equal("ИТОГИ НЕДЕЛИ 5: КВОТА ПРОВАЛЕНА", Modal.Instance.Title);
        Assert.Equal("Видео: 0, просмотров: 0\nЧаще всех умирал: Bob (1)\nНи разу не умер: Alice", Modal.Instance.BodyText.text);
        Modal.Instance.Choose(0);

        // A new room starts a new tally, so the earlier death isn't carried over and the report
        // says that nobody died.
        Start("Another room");
        Game.Spawn(PhotonNetwork.LocalPlayer);
        Engine.Run(5.1f);
        new GameObject("Surface").AddComponent<SurfaceNetworkHandler>().RPCA_OnNewWeek(6);
        Engine.Run(4.1f);
        Assert.Equal("Videos: 0, views: 0\nNobody died this week", Modal.Instance.BodyText.text);
        Modal.Instance.Choose(0);
        Game.LeaveRoom();
    }
}

/*
 * Drives the mod-comparison plugin through simulated Photon rooms. Each player publishes a
 * serialized mod list in its custom properties under Key. The local client compares its list with
 * the host's, and the host compares its list with every player's. Mismatches are reported through
 * the game's Modal dialog after set delays, which Engine.Run advances in seconds. The host also
 * shares chosen config values in a room property under Settings, and a room property named C
 * carries a Steam lobby id for non-hosts. Game.Set returns the previous value, which each test
 * uses to restore what it changed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using ModSync;
using MyceliumNetworking;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using Xunit;
using Actor = Photon.Realtime.Player;

namespace Tests;

public class ModSyncTests : GameTest
{
    /// <summary>
    /// Key names the player property that holds a mod list and equals the plugin GUID. Settings
    /// names the room property that holds the shared settings.
    /// </summary>
    private const string Guid = "IxreRel.ModSync", Key = "IxreRel.ModSync", Settings = "IxreRel.ModSync.Settings";

    /// <summary>
    /// The local list is built from every loaded plugin, so it matches whatever set of plugins the
    /// test host loaded.
    /// </summary>
    private static List<ModEntry> Mine() =>
        Chainloader.PluginInfos.Values.Select(i => new ModEntry(i.Metadata.GUID, i.Metadata.Name, i.Metadata.Version.ToString())).ToList();

    /// <summary>A player whose ModSync published the list: ours, less QuietLogs, ConnectFix older, Mirage more.</summary>
    private static Actor Peer(int actor, string name, bool differs = true)
    {
        var peer = new Actor(actor, name);
        IEnumerable<ModEntry> mods = Mine();
        // With differs set, the peer lacks QuietLogs, has ConnectFix at 0.9.0 and adds Mirage
        // 1.2.0. The local side therefore sees one missing mod, one extra mod and one version
        // mismatch. Without differs, the peer's list equals ours.
        if (differs)
            mods = mods.Where(m => m.Name != "QuietLogs").Select(m => m.Name == "ConnectFix" ? new ModEntry(m.Guid, m.Name, "0.9.0") : m)
                .Append(new ModEntry("qwbarch.Mirage", "Mirage", "1.2.0"));
        peer.CustomProperties[Key] = ModListDiff.Serialize(mods);
        return peer;
    }

    /// <summary>The player closes the dialog, and a frame runs.</summary>
    private static void Close()
    {
        // Option 0 closes the dialog, and the frame after it lets a queued dialog take its place.
        Modal.Instance.Choose(0);
        Engine.Frame();
    }

    private static Modal Dialog
    {
        get
        {
            // Running a frame first gives a pending dialog a chance to open before it is
            // inspected.
            Engine.Frame();
            return Modal.Instance;
        }
    }

    [Fact]
    public void ClientComparesModListsWithTheHost()
    {
        // The game's own dialog is already open and its body has custom font sizing. This lets the
        // test see that the report waits behind that dialog and that the sizing is put back
        // afterwards.
        Modal.ShowError("Game", "The game's own dialog");
        var body = Modal.Instance.BodyText;
        (body.fontSize, body.fontSizeMin, body.fontSizeMax, body.enableAutoSizing) = (30, 20, 40, false);
        Actor hana = Peer(5, "Hana");
        PhotonNetwork.HostJoinRoom("Mods room", false, new[] { hana });
        // The report does not replace a dialog that is already open; it shows only after that
        // dialog closes.
        Assert.Equal("Game", Dialog.Title);
        Close();
        Assert.Equal("Your mods differ from the host", Dialog.Title);
        Assert.Equal("Compared with the host Hana.\n\n<b>You are missing:</b>\n• Mirage 1.2.0\n\n<b>Only you have:</b>\n• QuietLogs 1.0.0\n\n" +
            "<b>Different version (yours / host's):</b>\n• ConnectFix 1.0.0 / 0.9.0", body.text);
        // While the report is shown, the body auto-sizes from 10 up to the original size of 30.
        Assert.Equal((30f, 10f, 30f, true), (body.fontSize, body.fontSizeMin, body.fontSizeMax, body.enableAutoSizing));
        Close();
        // Closing the report restores the earlier 30/20/40 sizing with auto-size off.
        Assert.Equal((30f, 20f, 40f, false), (body.fontSize, body.fontSizeMin, body.fontSizeMax, body.enableAutoSizing));
        // The local player also publishes its list, which holds the GUID of each loaded plugin.
        Assert.Equal(Mine().Select(m => m.Guid).OrderBy(g => g),
            ModListDiff.Parse((string)PhotonNetwork.LocalPlayer.CustomProperties[Key]).Keys.OrderBy(g => g));

        long mark = Game.Mark();
        // When the host's list changes to a matching one, no dialog opens and the match is only
        // written to the log.
        hana.SetCustomProperties(new Hashtable { [Key] = Peer(5, "Hana", differs: false).CustomProperties[Key] });
        Assert.False(Dialog.Open);
        Assert.Contains("Mods match the host Hana", Game.LogSince(mark));
        PhotonNetwork.HostLeaveRoom();
    }

    [Fact]
    public void ClientDialogRules()
    {
        PhotonNetwork.HostJoinRoom("Quiet host room", false, new[] { new Actor(5, "Hana") });
        // A host without ModSync is reported only after about 15 seconds: nothing is shown at 14.9
        // seconds, and the notice is there by 15.1.
        Engine.Run(14.9f);
        Assert.False(Dialog.Open);
        Engine.Run(0.2f);
        Assert.Equal("The host Hana doesn't have ModSync, so mods can't be compared.", Dialog.BodyText.text);
        Close();
        PhotonNetwork.HostLeaveRoom();

        // With Language set to auto, the text follows the system language, and a Ukrainian system
        // gets the Russian text.
        object language = Game.Set(Guid, "General", "Language", "auto");
        // The setting names QuietLogs in lowercase. QuietLogs is left out of the published list,
        // so the host's copy counts as missing here.
        object ignored = Game.Set(Guid, "General", "IgnoredPlugins", "ixrerel.quietlogs");
        Application.systemLanguage = SystemLanguage.Ukrainian;
        Actor host = new(5, "Hana");
        var extra = Enumerable.Range(1, 9).Select(i => new ModEntry("mod" + i, "Mod" + i, "1.0")).ToList();
        host.CustomProperties[Key] = ModListDiff.Serialize(Mine().Concat(extra));
        PhotonNetwork.HostJoinRoom("Big host room", false, new[] { host });
        // The language is fixed by the time the join call returns: switching back to English right
        // afterwards leaves the dialog in Russian.
        Application.systemLanguage = SystemLanguage.English;
        Assert.Equal("Моды не совпадают с хостом", Dialog.Title);
        // Ten missing mods are listed on one comma-separated line in name order, not one bullet
        // each in the host's order; QuietLogs comes before the extras in the host's list but is
        // listed last here.
        Assert.Contains("<b>Нет у тебя:</b>\nMod1 1.0, Mod2 1.0, Mod3 1.0, Mod4 1.0, Mod5 1.0, Mod6 1.0, Mod7 1.0, Mod8 1.0, Mod9 1.0, QuietLogs 1.0.0",
            Modal.Instance.BodyText.text);
        Assert.DoesNotContain("QuietLogs", (string)PhotonNetwork.LocalPlayer.CustomProperties[Key]);
        Close();
        PhotonNetwork.HostLeaveRoom();
        Game.Set(Guid, "General", "Language", language);
        Game.Set(Guid, "General", "IgnoredPlugins", ignored);
    }

    [Fact]
    public void HostComparesEveryPlayerAndSharesItsSettings()
    {
        // Entries take the form GUID/section/key and are separated by commas. The entry for a mod
        // that isn't loaded is dropped, so the room property carries only the Multiplier line,
        // tab-separated, with its current value 0.6 and a trailing newline.
        object synced = Game.Set(Guid, "HostSettings", "SyncedSettings", "IxreRel.MonsterCount/Monsters/Multiplier, Missing.Mod/A/B");
        Actor bob = Peer(2, "Bob"), cara = new(3, "Cara");
        PhotonNetwork.HostJoinRoom("Host room", true, new[] { bob });
        Assert.Equal("IxreRel.MonsterCount\tMonsters\tMultiplier\t0.6\n", PhotonNetwork.CurrentRoom.CustomProperties[Settings]);
        PhotonNetwork.HostPlayerEnters(cara);
        // A mismatching player is reported after about 3 seconds. The player without ModSync, who
        // entered at the same moment, is not yet included.
        Engine.Run(2.9f);
        Assert.False(Dialog.Open);
        Engine.Run(0.2f);
        Assert.Equal("Players have different mods", Dialog.Title);
        string bobReport = "<b>Bob</b>\n• missing: QuietLogs 1.0.0\n• extra: Mirage 1.2.0\n• different version (yours / theirs): ConnectFix 1.0.0 / 0.9.0";
        Assert.Equal(bobReport, Modal.Instance.BodyText.text);
        Close();
        PhotonNetwork.HostPlayerEnters(Peer(4, "Dan", differs: false));
        // A matching player joining opens nothing. The player without ModSync shows up only 18.1
        // seconds after entering, not at 8.1, and the new report repeats the still-mismatching
        // player.
        Engine.Run(5f);
        Assert.False(Dialog.Open);
        Engine.Run(10f);
        Assert.Equal(bobReport + "\n\n<b>Cara</b>\n• doesn't have ModSync, can't compare", Dialog.BodyText.text);
        Close();
        // Once the mismatching player leaves, a fresh report within about 3 seconds lists only the
        // remaining player.
        PhotonNetwork.HostPlayerLeaves(bob);
        Engine.Run(3.1f);
        Assert.Equal("<b>Cara</b>\n• doesn't have ModSync, can't compare", Dialog.BodyText.text);
        Close();
        PhotonNetwork.HostLeaveRoom();
        Game.Set(Guid, "HostSettings", "SyncedSettings", synced);
    }

    [Fact]
    public void ClientUsesTheHostSettingsUntilItLeaves()
    {
        // The live config entry of the MonsterCount plugin shows the value in use. The file text
        // is kept so the test can prove the file is never written.
        var multiplier = Chainloader.PluginInfos["IxreRel.MonsterCount"].Instance.Config[new BepInEx.Configuration.ConfigDefinition("Monsters", "Multiplier")];
        string cfg = File.ReadAllText(Game.ConfigFile("IxreRel.MonsterCount"));
        long mark = Game.Mark();
        PhotonNetwork.HostJoinRoom("Settings room", false, new[] { Peer(5, "Hana", differs: false) },
            new Hashtable { [Settings] = "IxreRel.MonsterCount\tMonsters\tMultiplier\t1.5\n" });
        // The host's value applies as soon as the room is joined, and later changes to the room
        // property apply as well.
        Assert.Equal(1.5f, multiplier.BoxedValue);
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [Settings] = "IxreRel.MonsterCount\tMonsters\tMultiplier\t2\n" });
        Assert.Equal(2f, multiplier.BoxedValue);
        // Host values are held in memory only, so the config file stays unchanged.
        Assert.Equal(cfg, File.ReadAllText(Game.ConfigFile("IxreRel.MonsterCount")));
        string log = Game.LogSince(mark);
        Assert.Contains("Using host setting Multiplier = 1.5 (yours: 0.6)", log);
        Assert.Contains("Using host setting Multiplier = 2 (yours: 0.6)", log);
        PhotonNetwork.HostLeaveRoom();
        // Leaving the room puts back the local value 0.6.
        Assert.Equal(0.6f, multiplier.BoxedValue);
        PhotonNetwork.HostJoinRoom("Settings room", false, new[] { Peer(5, "Hana", differs: false) },
            new Hashtable { [Settings] = "IxreRel.MonsterCount\tMonsters\tMultiplier\t1.5\n" });
        // Becoming the master client also drops the host's value and returns to the local one.
        PhotonNetwork.HostSwitchMaster(PhotonNetwork.LocalPlayer);
        Assert.Equal(0.6f, multiplier.BoxedValue);
        PhotonNetwork.HostLeaveRoom();
        Assert.Equal(cfg, File.ReadAllText(Game.ConfigFile("IxreRel.MonsterCount")));
    }

    /// <summary>
    /// Joins as a non-host, with the lobby id in room property C, or with no room properties when
    /// lobby is null. Returns what was logged during the next 4.1 seconds.
    /// </summary>
    private static string JoinWithCode(string lobby)
    {
        long mark = Game.Mark();
        PhotonNetwork.HostJoinRoom("Code room " + lobby, false, new[] { Peer(5, "Hana", differs: false) },
            lobby == null ? null : new Hashtable { ["C"] = lobby });
        Engine.Run(4.1f);
        return Game.LogSince(mark);
    }

    [Fact]
    public void NonHostJoinsTheHostsSteamLobby()
    {
        // A fake Steam is switched on, and lobby 777 answers the join request with success.
        var steam = new GameObject("Steam").AddComponent<SteamManager>();
        SteamManager.Initialized = true;
        SteamMatchmaking.Lobbies[777] = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
        Assert.Contains("Joined the host's Steam lobby 777", JoinWithCode("777"));
        Assert.Equal(new CSteamID(777), SteamMatchmaking.CurrentLobby);
        // Leaving the room then leaves the Steam lobby as well and clears the networking lobby set
        // here.
        MyceliumNetwork.Lobby = 777;
        PhotonNetwork.HostLeaveRoom();
        Assert.Equal(CSteamID.Nil, SteamMatchmaking.CurrentLobby);
        Assert.False(MyceliumNetwork.InLobby);

        SteamMatchmaking.Lobbies[778] = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
        // A refused join is logged with the response name and also brings up a dialog about having
        // joined with the room code.
        Assert.Contains("Couldn't join the host's Steam lobby: k_EChatRoomEnterResponseNotAllowed", JoinWithCode("778"));
        Assert.Equal("You joined with the room code", Dialog.Title);
        Close();
        PhotonNetwork.HostLeaveRoom();

        Assert.Contains("The room has no Steam lobby to join", JoinWithCode(null));
        PhotonNetwork.HostLeaveRoom();
        // With JoinSteamLobby off, nothing about a Steam lobby is logged, even when the room has
        // one.
        object join = Game.Set(Guid, "Sync", "JoinSteamLobby", false);
        Assert.DoesNotContain("Steam lobby", JoinWithCode("777"));
        PhotonNetwork.HostLeaveRoom();
        Game.Set(Guid, "Sync", "JoinSteamLobby", join);
        SteamManager.Initialized = false;
        Object.Destroy(steam.gameObject);
    }
}

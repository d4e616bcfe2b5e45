/*
 * Compares each player's published mod list with the host's over Photon and queues dialogs that
 * describe any differences. On joining a room the local list is published as a player custom
 * property, and then a role is taken. The host publishes its settings as a room property and
 * compares every other player as their lists arrive. A client applies the host's settings and
 * compares only against the host. Host-side per-player reports are merged into one summary once
 * they stop changing, and every dialog passes through the pending queue, which Update drains one
 * at a time into the game's shared Modal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace ModSync;
using Player = Photon.Realtime.Player;

// One instance per client. Compares mod lists with whoever is host:
//  a client checks its mods against the host's;
//  the host checks every peer and shows one summary of all of them.
internal class SyncBehaviour : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Player custom property that carries the serialized mod list; a peer that lacks this key is
    /// treated as not having ModSync.
    /// </summary>
    private const string PropertyKey = "IxreRel.ModSync";
    /// <summary>
    /// Assigned in Awake, so it refers to the most recently awakened instance.
    /// </summary>
    internal static SyncBehaviour Instance;

    // the host publishes its settings as a room property
    private const string SettingsKey = "IxreRel.ModSync.Settings";

    /// <summary>
    /// Chooses between the Russian and English wording for every text shown to the user.
    /// </summary>
    private static bool Ru => ModSyncPlugin.Russian;

    // longer lists are joined on one line
    private const int MaxLines = 8;

    /// <summary>
    /// Seconds of quiet before the host summary appears; with reports set at 10.0 and 12.0 seconds
    /// of realtime, a single dialog appears at 15.0.
    /// </summary>
    private const float HostSummaryDelay = 3f;

    /// <summary>
    /// Handle for the WaitForHost coroutine, kept so that ClientCompare can cancel the timeout once
    /// the host's list arrives.
    /// </summary>
    private Coroutine hostTimeout;

    // dialogs wait here until the Modal is free
    private readonly Queue<(string title, string body, ModalOption[] options)> pending
        = new Queue<(string, string, ModalOption[])>();
    /// <summary>
    /// This client's own mod list, which both the host and client comparisons use as the "mine"
    /// side.
    /// </summary>
    private Dictionary<string, ModEntry> local = new Dictionary<string, ModEntry>();

    /// <summary>
    /// A null options array makes Update show the entry through Modal.ShowError.
    /// </summary>
    internal void Show(string title, string body)
        => pending.Enqueue((title, body, null));

    // host only: last report per player, empty when the mods match
    private readonly Dictionary<int, string> playerReports = new Dictionary<int, string>();

    // host only: players we are still waiting for
    private readonly HashSet<int> waitingForPlayer = new HashSet<int>();

    // host only: when to list them; -1 while nothing is pending
    private float summaryAt = -1f;

    /// <summary>
    /// Last dialog texts already queued, used to suppress repeats; ResetState empties both so a new
    /// room or host starts fresh.
    /// </summary>
    private string lastSummary = "";
    private string lastClientReport = "";

    private void Awake()
    {
        Instance = this;
    }

    // ---- lifecycle ----

    public override void OnJoinedRoom()
    {
        // Clears timers and reports left over from a previous room before anything new is
        // scheduled.
        ResetState();

        local = ModSyncPlugin.BuildLocalList();
        var properties = new Hashtable
        {
            [PropertyKey] = ModListDiff.Serialize(local.Values),
        };
        PhotonNetwork.LocalPlayer.SetCustomProperties(properties);
        ModSyncPlugin.Logger.LogInfo($"Published {local.Count} mods");

        // Publishing happens first, so the host's own list is already set when the role logic
        // runs.
        StartRole();
    }

    public override void OnLeftRoom()
    {
        ResetState();
        // Dialogs queued for the old room are dropped so they don't appear after leaving.
        pending.Clear();
        HostSettings.RestoreAll();
    }

    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        // A host change invalidates every comparison, so state is cleared and StartRole picks the
        // role again for the new host.
        ResetState();
        HostSettings.RestoreAll();
        StartRole();
    }

    // clients take over the host's settings whenever the room property changes
    public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
    {
        // The host is the source of the settings, so only clients take them over.
        if (PhotonNetwork.IsMasterClient) return;
        if (propertiesThatChanged.ContainsKey(SettingsKey)) ApplyHostSettings();
    }

    // host only: share its settings with the room
    private void PublishHostSettings()
    {
        List<SyncedSetting> settings = HostSettings.ReadLocal();
        PhotonNetwork.CurrentRoom?.SetCustomProperties(new Hashtable
        {
            [SettingsKey] = SyncedSetting.Serialize(settings),
        });
        ModSyncPlugin.Logger.LogInfo(
            $"Published {settings.Count} host settings: " +
            string.Join(", ", settings.Select(s => $"{s.Key}={s.Value}")));
    }

    private void ApplyHostSettings()
    {
        // Returns without changes if there is no room or the property is missing or not a string.
        if (!(PhotonNetwork.CurrentRoom?.CustomProperties[SettingsKey] is string data)) return;
        foreach (string change in HostSettings.Apply(SyncedSetting.Parse(data)))
            ModSyncPlugin.Logger.LogInfo("Using host setting " + change);
    }

    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        if (!PhotonNetwork.IsMasterClient) return;
        WatchPlayer(newPlayer);
    }

    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        if (!PhotonNetwork.IsMasterClient) return;
        // Remove returns true only when a report existed, so a player who left before reporting
        // does not reschedule the summary.
        if (playerReports.Remove(otherPlayer.ActorNumber)) ScheduleSummary();
    }

    public override void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
    {
        // Reacts only to other players' mod-list changes, not to its own property or to unrelated
        // keys.
        if (targetPlayer.IsLocal || !changedProps.ContainsKey(PropertyKey)) return;

        // The host compares every peer, while a client only reacts to the host's list and ignores
        // other clients.
        if (PhotonNetwork.IsMasterClient)
            HostCompare(targetPlayer);
        else if (targetPlayer.IsMasterClient)
            ClientCompare(targetPlayer);
    }

    // ---- role ----

    private void ResetState()
    {
        // Also stops any WaitForHost or WaitForPlayer coroutines that are still waiting.
        StopAllCoroutines();
        hostTimeout = null;
        playerReports.Clear();
        waitingForPlayer.Clear();
        summaryAt = -1f;
        lastSummary = "";
        lastClientReport = "";
    }

    private void StartRole()
    {
        // Tries again to build the local list if it is empty, so there is something to compare
        // against.
        if (local.Count == 0) local = ModSyncPlugin.BuildLocalList();

        if (PhotonNetwork.IsMasterClient)
        {
            // the host shares its settings and checks everyone already here
            PublishHostSettings();
            foreach (Player p in PhotonNetwork.PlayerListOthers) WatchPlayer(p);
            return;
        }

        // With no master client there is nobody to compare with.
        if (PhotonNetwork.MasterClient == null) return;
        ApplyHostSettings();

        Player host = PhotonNetwork.MasterClient;
        // If the host has not published yet, the comparison runs from OnPlayerPropertiesUpdate
        // when it does; the timeout only reports that ModSync is missing.
        if (host.CustomProperties.ContainsKey(PropertyKey))
            ClientCompare(host);
        else
            hostTimeout = StartCoroutine(WaitForHost(host));
    }

    // ---- client peer ----

    private IEnumerator WaitForHost(Player host)
    {
        yield return new WaitForSecondsRealtime(ModSyncPlugin.PeerTimeout.Value);
        // Aborts if the room was left or the host changed during the wait, since that host's
        // result no longer matters.
        if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient != host) yield break;
        if (host.CustomProperties.ContainsKey(PropertyKey)) yield break;

        ModSyncPlugin.Logger.LogWarning($"Host {host.NickName} has no ModSync");
        ShowClient(Ru
            ? "У хоста " + host.NickName + " не установлен ModSync, поэтому моды сверить нельзя."
            : "The host " + host.NickName + " doesn't have ModSync, so mods can't be compared.");
    }

    private void ClientCompare(Player host)
    {
        // The host's list has arrived, so the "no ModSync" timeout must not fire.
        if (hostTimeout != null) { StopCoroutine(hostTimeout); hostTimeout = null; }

        if (!(host.CustomProperties[PropertyKey] is string raw)) return;
        Dictionary<string, ModEntry> theirs = ModListDiff.Parse(raw);
        ModListDiff diff = ModListDiff.Compare(local, theirs);

        if (diff.IsEmpty)
        {
            ModSyncPlugin.Logger.LogInfo($"Mods match the host {host.NickName}");
            lastClientReport = ""; // nothing to say, so remember that
            return;
        }

        var text = new StringBuilder();
        text.Append(Ru
            ? "Сравнение с хостом " + host.NickName + ".\n\n"
            : "Compared with the host " + host.NickName + ".\n\n");
        // From the client's side, OnlyOnThem lists mods the host has and the client lacks, and
        // MissingOnThem lists the reverse.
        AppendSection(text, Ru ? "Нет у тебя:" : "You are missing:",
            diff.OnlyOnThem.Select(e => e.ToString()));
        AppendSection(text, Ru ? "Есть только у тебя:" : "Only you have:",
            diff.MissingOnThem.Select(e => e.ToString()));
        AppendSection(text, Ru ? "Другая версия (у тебя / у хоста):" : "Different version (yours / host's):",
            diff.VersionMismatch.Select(m => m.mine.Name + " " + m.mine.Version + " / " + m.theirs.Version));

        // AppendSection leaves a blank line after every group, the last one included
        string report = text.ToString().TrimEnd();
        ModSyncPlugin.Logger.LogWarning(report);
        ShowClient(report);
    }

    private void ShowClient(string body)
    {
        // only tell the user about a report they have not seen
        if (body == lastClientReport) return;
        // An empty match result sets this to "", so if the same mismatch comes back later it is
        // shown again.
        lastClientReport = body;

        pending.Enqueue((Ru ? "Моды не совпадают с хостом" : "Your mods differ from the host", body, null));
    }

    // ---- host ----

    private void WatchPlayer(Player player)
    {
        // HashSet.Add returns false for an actor already being waited on, so each player gets at
        // most one timeout coroutine.
        if (player.CustomProperties.ContainsKey(PropertyKey))
            HostCompare(player);
        else if (waitingForPlayer.Add(player.ActorNumber))
            StartCoroutine(WaitForPlayer(player));
    }

    private IEnumerator WaitForPlayer(Player player)
    {
        yield return new WaitForSecondsRealtime(ModSyncPlugin.PeerTimeout.Value);
        // Removed first, so a later WatchPlayer call for the same actor can start a new wait.
        waitingForPlayer.Remove(player.ActorNumber);
        if (!PhotonNetwork.IsMasterClient) yield break;
        // Skips players who have left during the wait.
        if (PhotonNetwork.CurrentRoom?.GetPlayer(player.ActorNumber) == null) yield break;
        if (player.CustomProperties.ContainsKey(PropertyKey)) yield break;

        ModSyncPlugin.Logger.LogWarning($"{player.NickName} has no ModSync");
        // Uses the same bullet-and-newline shape that AppendLine produces, so it fits into the
        // summary like any other report.
        SetPlayerReport(player, Ru ? "• не установлен ModSync, сверить нельзя\n" : "• doesn't have ModSync, can't compare\n");
    }

    private void HostCompare(Player player)
    {
        if (!(player.CustomProperties[PropertyKey] is string raw)) return;
        // The list has arrived, which ends any pending wait for this player.
        waitingForPlayer.Remove(player.ActorNumber);
        ModListDiff diff = ModListDiff.Compare(local, ModListDiff.Parse(raw));

        if (diff.IsEmpty)
        {
            ModSyncPlugin.Logger.LogInfo($"{player.NickName}: mods match");
            // An empty report is still stored and still reschedules the summary, so a player whose
            // mods now match drops out of the next summary.
            SetPlayerReport(player, "");
            return;
        }

        var report = new StringBuilder();
        // The wording is from the host's view, so "missing" means mods the host has and this
        // player lacks.
        AppendLine(report, Ru ? "нет" : "missing", diff.MissingOnThem.Select(e => e.ToString()));
        AppendLine(report, Ru ? "лишние" : "extra", diff.OnlyOnThem.Select(e => e.ToString()));
        AppendLine(report, Ru ? "другая версия (у тебя / у него)" : "different version (yours / theirs)",
            diff.VersionMismatch.Select(m => m.mine.Name + " " + m.mine.Version + " / " + m.theirs.Version));
        ModSyncPlugin.Logger.LogWarning($"{player.NickName}: mods differ\n{report}");
        SetPlayerReport(player, report.ToString());
    }

    // a new report resets the timer: several peers arriving together show
    // up as one dialog instead of one each
    private void SetPlayerReport(Player player, string report)
    {
        playerReports[player.ActorNumber] = report;
        ScheduleSummary();
    }

    /// <summary>
    /// Each call pushes the deadline back by the full delay rather than keeping the earlier one.
    /// </summary>
    private void ScheduleSummary() => summaryAt = Time.realtimeSinceStartup + HostSummaryDelay;

    // rebuilt from every player's report and only surfaced once it has settled
    private void ShowHostSummary()
    {
        // Cleared first, so Update does not fire the summary again on the next frame.
        summaryAt = -1f;

        var body = new StringBuilder();
        // Skips matching players and sorts by actor number, so the same reports always produce the
        // same text and the duplicate check works.
        foreach (var entry in playerReports.Where(p => p.Value.Length > 0).OrderBy(p => p.Key))
        {
            // Falls back to "?" when the actor number no longer resolves to a player in the room.
            string name = PhotonNetwork.CurrentRoom?.GetPlayer(entry.Key)?.NickName
                          ?? "?";
            body.Append("<b>").Append(name).Append("</b>\n").Append(entry.Value).Append('\n');
        }
        string summary = body.ToString().TrimEnd();

        // the same summary again is not news, so no dialog
        if (summary.Length == 0 || summary == lastSummary)
        {
            // An empty summary is still remembered, so after everything matches, a mismatch that
            // returns later is shown again.
            lastSummary = summary;
            return;
        }
        lastSummary = summary;

        pending.Enqueue((Ru ? "У игроков другие моды" : "Players have different mods", summary, null));
    }

    // ---- formatting ----

    private static void AppendSection(StringBuilder sb, string header, IEnumerable<string> items)
    {
        List<string> list = items.ToList();
        if (list.Count == 0) return;
        sb.Append("<b>").Append(header).Append("</b>\n");
        // Up to 8 items are shown as bullets; 9 or more go on one comma-joined line, for example
        // "A, B, C, ...".
        if (list.Count <= MaxLines)
        {
            foreach (string item in list) sb.Append("• ").Append(item).Append('\n');
        }
        else
        {
            sb.Append(string.Join(", ", list)).Append('\n');
        }
        // A blank line separates the sections; the caller trims the one after the last section.
        sb.Append('\n');
    }

    private static void AppendLine(StringBuilder sb, string label, IEnumerable<string> items)
    {
        List<string> list = items.ToList();
        if (list.Count == 0) return;
        // Produces one line such as "• missing: A 1.0, B 2.0".
        sb.Append("• ").Append(label).Append(": ").Append(string.Join(", ", list)).Append('\n');
    }

    // ---- display ----

    // only one Modal exists, reused for every dialog in the game
    private bool shrunk;
    /// <summary>
    /// The body text's original sizing, captured while shrunk is false and written back by
    /// RestoreBodyText.
    /// </summary>
    private bool savedAutoSizing;
    private float savedMin, savedMax, savedSize;

    private void Update()
    {
        // summaryAt is -1 when idle, and a scheduled time is realtime plus 3, so it is always
        // positive.
        if (summaryAt > 0f && Time.realtimeSinceStartup >= summaryAt) ShowHostSummary();

        Modal modal = RetrievableResourceSingleton<Modal>.Instance;
        if (modal == null) return;

        // the Modal is reused for every dialog in the game; our settings must
        // not leak into other dialogs
        if (!modal.Open) RestoreBodyText(modal);

        // Shows at most one dialog per frame, and only while the Modal is closed, so a dialog
        // never replaces one that is already open.
        if (pending.Count == 0 || modal.Open) return;
        var (title, body, options) = pending.Dequeue();
        if (options != null) Modal.Show(title, body, options);
        else Modal.ShowError(title, body);

        // Runs after Show so that our dialog's body is resized, and not one shown earlier.
        ShrinkBodyText(modal);
    }

    // a host may have a lot of mods: keep the name and the text on one screen
    private void ShrinkBodyText(Modal modal)
    {
        TextMeshProUGUI text = modal.BodyText;
        // The shrunk guard stops a second call from saving already-shrunk values over the
        // originals.
        if (text == null || shrunk) return;
        savedAutoSizing = text.enableAutoSizing;
        savedMin = text.fontSizeMin;
        savedMax = text.fontSizeMax;
        savedSize = text.fontSize;
        // For example, a 36 pt body autosizes between 10 and 36, and an 8 pt body keeps both
        // limits at 8.
        text.fontSizeMax = savedSize;               // never bigger than a normal dialog
        text.fontSizeMin = Mathf.Min(10, savedSize);
        text.enableAutoSizing = true;
        shrunk = true;
    }

    private void RestoreBodyText(Modal modal)
    {
        // Does nothing unless ShrinkBodyText ran, so other dialogs' sizing is never overwritten
        // with unset saved values.
        if (!shrunk || modal.BodyText == null) return;
        TextMeshProUGUI text = modal.BodyText;
        text.enableAutoSizing = savedAutoSizing;
        text.fontSizeMin = savedMin;
        text.fontSizeMax = savedMax;
        text.fontSize = savedSize;
        shrunk = false;
    }
}

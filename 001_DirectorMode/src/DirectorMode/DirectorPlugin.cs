/*
 * Reads the host settings, adds the host and panel components, and carries director traffic over
 * Photon custom events. A client sends a monster name and a target view id to the master client.
 * The host answers each director with a status event aimed only at that player. When sender and
 * receiver are the same player, both directions skip the network and call the other side directly.
 * EnsureSubscribed must run once a networking client exists, or no remote events are handled.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace DirectorMode;

[ContentWarningPlugin("IxreRel.DirectorMode", "1.0.3", false)]
[BepInPlugin("IxreRel.DirectorMode", "DirectorMode", "1.0.3")]
public class DirectorPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Sender and receiver must use the same event codes, since OnEvent dispatches on them alone.
    /// </summary>
    internal const byte RequestEvent = 171;
    internal const byte StatusEvent = 172;

    internal static ConfigEntry<float> PointsPerMinute;
    internal static ConfigEntry<float> MaxPoints;
    internal static ConfigEntry<float> PriceMultiplier;
    internal static ConfigEntry<float> StartPoints;
    internal static ConfigEntry<int> MaxPerWindow;
    internal static ConfigEntry<float> WindowSeconds;
    internal static ConfigEntry<float> MinDistance;
    internal static ConfigEntry<float> MaxDistance;
    internal static ConfigEntry<string> ExcludedMonsters;
    internal static ConfigEntry<float> HuntSeconds;

    /// <summary>
    /// Keeps the handler from being added to EventReceived more than once.
    /// </summary>
    private static bool subscribed;

    internal static ManualLogSource Logger { get; private set; }

    /// <summary>
    /// True when the selected locale code starts with "ru". Any exception from the localization
    /// lookup, or a missing locale, gives false.
    /// </summary>
    internal static bool IsRussian
    {
        get
        {
            try
            {
                var code = LocalizationSettings.SelectedLocale?.Identifier.Code;
                return code != null && code.StartsWith("ru");
            }
            catch
            {
                return false;
            }
        }
    }

    internal static string T(string en, string ru) => IsRussian ? ru : en;

    private void Awake()
    {
        Logger = base.Logger;

        PointsPerMinute = Config.Bind("Host", "PointsPerMinute", 3f,
            new ConfigDescription(
                "Director points a dead player earns per minute in the Old World. " +
                "Monster prices are the game's budget costs: Zombe 1, Snatcho 3, Jello 5, Knifo 6, Mime 8, BigSlap 15, KnifoGroup 5 30.",
                new AcceptableValueRange<float>(0f, 60f)));
        MaxPoints = Config.Bind("Host", "MaxPoints", 30f,
            "Most points a director can save up. The priciest monster, KnifoGroup 5, costs 30.");
        // A saved value of exactly 15 is replaced by 30 on every load, so 15 cannot be kept as the
        // cap.
        if (MaxPoints.Value == 15f)
        {
            MaxPoints.Value = 30f;
        }
        PriceMultiplier = Config.Bind("Host", "PriceMultiplier", 3f,
            new ConfigDescription(
                "A monster costs a director its game cost times this, but never more than MaxPoints. " +
                "With 3: Zombe 3, ZombieGroup5 15, Knifo 18, BigSlap and KnifoGroup 5 30.",
                new AcceptableValueRange<float>(0.1f, 10f)));
        StartPoints = Config.Bind("Host", "StartPoints", 2f,
            "Points a player has after dying for the first time that day.");
        MaxPerWindow = Config.Bind("Host", "MaxReleases", 2,
            "How many monsters one director can release within ReleaseWindowSeconds. " +
            "Monsters rarely die, so this limits releases over time.");
        WindowSeconds = Config.Bind("Host", "ReleaseWindowSeconds", 180f,
            "The time window for MaxReleases.");
        MinDistance = Config.Bind("Host", "MinDistance", 10f,
            "Closest a released monster may appear to the watched player (metres, height counts 3x).");
        MaxDistance = Config.Bind("Host", "MaxDistance", 45f,
            "Preferred farthest distance; if no hidden spot is that close, up to 1.5x this is used.");
        ExcludedMonsters = Config.Bind("Host", "ExcludedMonsters", "Weeping",
            "Monsters directors can't release (a part of the name is enough). " +
            "Monsters removed from the spawn pool by MonsterCount are never offered either.");
        HuntSeconds = Config.Bind("Host", "HuntSeconds", 20f,
            "For how long a released monster keeps walking towards the watched player's position, like after hearing a noise. " +
            "It attacks only if it actually sees someone. 0 = it just patrols.");

        // Both components live on the plugin's own game object, so they share its lifetime.
        gameObject.AddComponent<DirectorHost>();
        gameObject.AddComponent<DirectorPanel>();
        Logger.LogInfo("DirectorMode 1.0.3 has loaded!");
    }

    internal static void EnsureSubscribed()
    {
        if (subscribed || PhotonNetwork.NetworkingClient == null)
        {
            return;
        }
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        subscribed = true;
    }

    private static void OnEvent(EventData data)
    {
        try
        {
            // Requests are handled only on the master client and only as a two-element array. A
            // wrong element type throws at the cast and is logged below.
            if (data.Code == RequestEvent && PhotonNetwork.IsMasterClient && data.CustomData is object[] request
                && request.Length == 2)
            {
                DirectorHost.Instance.HandleRequest(data.Sender, (string)request[0], (int)request[1]);
            }
            else if (data.Code == StatusEvent && data.CustomData is object[] status && status.Length >= 7)
            {
                DirectorPanel.Instance.SetStatus(new DirectorStatus(status));
            }
        }
        catch (Exception e)
        {
            Logger.LogError("Bad director event: " + e);
        }
    }

    internal static void SendRequest(string monster, int targetViewId)
    {
        // The host directs with its own actor number and no event, so host and clients go through
        // the same HandleRequest path.
        if (PhotonNetwork.IsMasterClient)
        {
            DirectorHost.Instance.HandleRequest(PhotonNetwork.LocalPlayer.ActorNumber, monster, targetViewId);
            return;
        }
        // Sent reliably and only to the master client, which alone acts on requests.
        PhotonNetwork.RaiseEvent(RequestEvent, new object[] { monster, targetViewId },
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    internal static void SendStatus(int actor, DirectorStatus status)
    {
        // The local player's status goes straight to the panel with no event.
        if (actor == PhotonNetwork.LocalPlayer.ActorNumber)
        {
            DirectorPanel.Instance.SetStatus(status);
            return;
        }
        // TargetActors limits delivery to the one director, so each player sees only their own
        // balance.
        PhotonNetwork.RaiseEvent(StatusEvent, status.ToEventData(),
            new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
    }
}

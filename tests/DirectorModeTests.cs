/*
 * Drives DirectorMode in a built level: dead players gather points, the host answers each release
 * request (event 171) with a status (event 172) addressed to the asker alone, and a dead
 * spectator's panel shows statuses and sends requests from keys. Each test begins with OldWorld,
 * whose scene load clears earlier objects, and restores any plugin setting or static it changes. A
 * status holds points, max points, releases made, max releases, seconds to wait, a message and the
 * menu, in that order, then one more value.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DirectorMode;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Actor = Photon.Realtime.Player;

namespace Tests;

public class DirectorModeTests : GameTest
{
    private const string Guid = "IxreRel.DirectorMode";
    private const byte Request = 171, Status = 172;

    private static readonly Actor Bob = new(2, "Bob"), Cara = new(3, "Cara"), Dave = new(4, "Dave"), Hana = new(5, "Hana"),
        Eve = new(6, "Eve"), Gus = new(8, "Gus");

    /// <summary>
    /// Each monster is a prefab registered under its name, with BudgetCost on the root and a Bot
    /// child listing the patrol groups it walks.
    /// </summary>
    private static GameObject Monster(string name, int cost, params string[] groups)
    {
        var monster = new GameObject(name);
        monster.AddComponent<BudgetCost>().budgetCost = cost;
        var bot = new GameObject("Bot");
        bot.AddComponent<Bot>().patrolGroups.AddRange(groups);
        bot.transform.SetParent(monster.transform);
        PhotonNetwork.Prefabs[name] = monster;
        return monster;
    }

    private static PatrolPoint Point(string group, float x, float y, float z)
    {
        var point = new GameObject("Point").AddComponent<PatrolPoint>();
        point.transform.position = new Vector3(x, y, z);
        if (!Level.currentLevel.patrolGroups.ContainsKey(group)) Level.currentLevel.patrolGroups[group] = new List<PatrolPoint>();
        Level.currentLevel.patrolGroups[group].Add(point);
        return point;
    }

    /// <summary>A level of the old world: its monsters, patrol points and the room's players, Alice being this client.</summary>
    private static Dictionary<string, global::Player> OldWorld(bool host, params Actor[] others)
    {
        SceneManager.LoadScene("Level");
        PhotonNetwork.LocalPlayer.NickName = "Alice";
        PhotonNetwork.HostJoinRoom("Director room", host, others);
        PhotonGameLobbyHandler.IsSurface = false;
        PlayerHandler.instance = new PlayerHandler();
        // Bob is actor 2, so his statuses are addressed to 2 and his view ID from Spawn is 2 ×
        // 1000 + 1 = 2001.
        var players = new[] { PhotonNetwork.LocalPlayer }.Concat(others).ToDictionary(a => a.NickName, a => Game.Spawn(a));
        global::Player.localPlayer = players["Alice"];
        players["Alice"].transform.position = new Vector3(-40, 0, 0);
        new GameObject("Level").AddComponent<Level>();
        // Default points lie on the x axis at 5, -30, 25 and 60. The players stand at the origin
        // except Alice at x -40, which decides later which point counts as hidden.
        foreach (var (x, z) in new[] { (5f, 0f), (-30f, 0f), (25f, 0f), (60f, 0f) }) Point("Default", x, 0, z);
        Point("Basement", 0, 0, -40);
        GameObject jello = Monster("Jello", 5, "Basement");
        var group = jello.AddComponent<MonsterGroupClose>();
        (group.monster, group.count) = (Monster("Jello member", 1), 2);
        new GameObject("Spawner").AddComponent<RoundSpawner>().possibleSpawns =
            new[] { Monster("Knifo", 6), jello, null, Monster("Zombe", 1), Monster("Weeping", 2), Monster("BigSlap", 15) };
        Engine.Frame();
        return players;
    }

    private static object[] LastStatus(int actor) =>
        (object[])PhotonNetwork.SentEvents.Last(e => e.code == Status && e.options.TargetActors.SequenceEqual(new[] { actor })).content;

    private static string Ask(Actor from, string monster, global::Player target)
    {
        PhotonNetwork.HostReceiveEvent(Request, new object[] { monster, target.refs.view.ViewID }, from.ActorNumber);
        return (string)LastStatus(from.ActorNumber)[5];
    }

    private static string PanelText() => Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Single(t => t.transform.root.name == "DirectorPanel").text;

    [Fact]
    public void DeadPlayersEarnPointsAndGetTheirStatus()
    {
        var players = OldWorld(true, Bob, Cara);
        players["Bob"].RPCA_PlayerDie();
        players["Alice"].RPCA_PlayerDie();
        PhotonNetwork.SentEvents.Clear();
        Engine.Run(2.05f);
        object[] status = LastStatus(2);
        // Menu costs are three times the budget cost, capped at the 30 maximum: Zombe's 1 gives 3,
        // Knifo's 6 gives 18, and BigSlap's 15 gives 30 rather than 45.
        Assert.Equal(new object[] { 30f, 0, 2, 0f, "", "Zombe:3|Jello:15|Knifo:18|BigSlap:30", 3f }, status.Skip(1));
        // The ranges show the points: about 2.1 at 2.05 s after Bob's death and about 5.1 after 60
        // s more, so roughly 3 a minute on top of about 2.
        Assert.InRange((float)status[0], 2f, 2.11f);
        Assert.DoesNotContain(PhotonNetwork.SentEvents, e => e.options.TargetActors.Contains(1) || e.options.TargetActors.Contains(3));
        Engine.Run(60f);
        Assert.InRange((float)LastStatus(2)[0], 5f, 5.2f);
        object rate = Game.Set(Guid, "Host", "PointsPerMinute", 60f);
        Engine.Run(60f);
        // At 60 a minute a full minute would pass 30, so the points sit exactly at the cap.
        Assert.Equal(30f, LastStatus(2)[0]);
        Game.Set(Guid, "Host", "PointsPerMinute", rate);

        players = OldWorld(true, Bob);
        players["Bob"].RPCA_PlayerDie();
        Engine.Run(2.05f);
        Assert.InRange((float)LastStatus(2)[0], 2f, 2.2f);
        Game.LeaveRoom();

        string cfg = Game.ConfigFile(Guid);
        // The MaxPoints line in the .cfg is rewritten to 15 before the restart, yet the new
        // instance is expected to report 30.
        File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), "MaxPoints = .*", "MaxPoints = 15"));
        var plugin = Game.Restart<DirectorPlugin>(Guid);
        Assert.Equal(30f, plugin.Config[new BepInEx.Configuration.ConfigDefinition("Host", "MaxPoints")].BoxedValue);
    }

    [Fact]
    public void PanelForADeadSpectator()
    {
        var players = OldWorld(false, Hana, Bob);
        players["Alice"].RPCA_PlayerDie();
        (Spectate.spectating, global::Player.observedPlayer) = (true, players["Bob"]);
        Engine.Run(0.3f);
        Assert.Contains("DIRECTOR", PanelText());
        Assert.Contains("Waiting for the host…", PanelText());
        PhotonNetwork.HostReceiveEvent(Status, new object[] { 10f, 30f, 1, 2, 0f, "", "Zombe:3|Jello:15|Knifo:18", 3f }, 5);
        Engine.Frame();
        // With 10 points Zombe at 3 is selected, while Jello at 15 and Knifo at 18 are greyed. The
        // watched name follows Spectate's observed player.
        Assert.Contains("Points: 10 / 30\nReleased: 1/2\nWatching: Bob (A/D)\n\n<b>> Zombe  3</b>\n<color=#777777>   Jello  15</color>\n" +
            "<color=#777777>   Knifo  18</color>", PanelText());

        PhotonNetwork.SentEvents.Clear();
        Keyboard.current.sKey.Press();
        Engine.Frame();
        Keyboard.current.spaceKey.Press();
        Engine.Frame();
        // Two presses of space within half a second send a single request to the master client,
        // for the selected Jello and Bob's view ID 2001.
        Keyboard.current.spaceKey.Press();
        Engine.Run(0.5f);
        var request = Assert.Single(PhotonNetwork.SentEvents);
        Assert.Equal((Request, Photon.Realtime.ReceiverGroup.MasterClient), (request.code, request.options.Receivers));
        Assert.Equal(new object[] { "Jello", 2001 }, request.content);
        // From Jello, W moves up to Zombe and then wraps to Knifo at the bottom.
        foreach (int i in new[] { 1, 2 })
        {
            Keyboard.current.wKey.Press();
            Engine.Frame();
        }
        Assert.Contains("> Knifo", PanelText());
        var menu = new GameObject("Menu").AddComponent<EscapeMenu>();
        menu.Open = true;
        // With the escape menu open the key has no effect; otherwise S from Knifo would wrap to
        // Zombe.
        Keyboard.current.sKey.Press();
        Engine.Frame();
        Assert.Contains("> Knifo", PanelText());
        Object.Destroy(menu.gameObject);

        // All releases are used (2/2) with 41.5 s to wait; in Russian the wait shows as 42 s.
        PhotonNetwork.HostReceiveEvent(Status, new object[] { 10f, 30f, 2, 2, 41.5f, "", "", 3f }, 5);
        Game.InRussian(() =>
        {
            Engine.Frame();
            Assert.Contains("РЕЖИССЁР", PanelText());
            Assert.Contains("Следующий монстр через 42 с", PanelText());
        });
        players["Bob"].RPCA_PlayerDie();
        Engine.Frame();
        Assert.False(Resources.FindObjectsOfTypeAll<Canvas>().Single(c => c.name == "DirectorPanel").gameObject.activeSelf);
        Game.LeaveRoom();
        Spectate.spectating = false;
    }

    [Fact]
    public void HostReleasesMonstersAtHiddenSpots()
    {
        var players = OldWorld(true, Bob, Cara, Dave, Eve, Gus);
        players["Gus"].transform.position = new Vector3(1000, 0, 0);
        players["Bob"].RPCA_PlayerDie();
        global::Player cara = players["Cara"];
        PhotonGameLobbyHandler.IsSurface = true;
        // Rejections in turn: the surface, a living asker, Weeping, a dead target, and Knifo's 18
        // points against Bob's roughly 2.
        Assert.Equal("Only in the Old World", Ask(Bob, "Zombe", cara));
        PhotonGameLobbyHandler.IsSurface = false;
        Assert.Equal("Only the dead can direct", Ask(Cara, "Zombe", cara));
        Assert.Equal("Weeping is not on this level", Ask(Bob, "Weeping", cara));
        Assert.Equal("Watch a living player", Ask(Bob, "Zombe", players["Bob"]));
        Assert.Equal("Not enough points", Ask(Bob, "Knifo", cara));

        object start = Game.Set(Guid, "Host", "StartPoints", 30f);
        players["Eve"].RPCA_PlayerDie();
        // Cara stands at the origin. Point x 5 is next to the living players there and x -30 is 10
        // m from Alice, so x 25 is picked, and the points drop from 30 by Zombe's 3 to about 27.
        Assert.Equal("Zombe released 25 m from Cara", Ask(Eve, "Zombe", cara));
        Assert.InRange((float)LastStatus(6)[0], 26.9f, 27.1f);
        Assert.Equal("Jello released 40 m from Cara", Ask(Eve, "Jello", cara));
        Engine.Frame(); // a frame later, so the wait is not window + now - now, which float rounding may push past 180
        Assert.Equal("Too soon, wait 180 s", Ask(Eve, "Zombe", cara));
        Game.Set(Guid, "Host", "StartPoints", start);

        var zombe = Object.FindObjectsOfType(typeof(Bot)).Cast<Bot>().Single(b => b.transform.parent?.name == "Zombe" && b.transform.parent != PhotonNetwork.Prefabs["Zombe"].transform);
        Assert.Equal(new Vector3(25, 0, 0), zombe.transform.parent.position);
        Engine.Run(1.1f);
        var jelloMembers = Object.FindObjectsOfType(typeof(MonsterGroupClose)).Cast<MonsterGroupClose>().Single(g => g.transform.position.z == -40).spanwedMonsters;
        // After 1.1 s every released bot searches at (0, 1, 0), one unit above Cara at the origin.
        Assert.All(jelloMembers.Append(zombe), bot => Assert.Equal((true, new Vector3(0, 1, 0)), (bot.hasSearchPoint, bot.searchPoint)));
        Engine.Run(20f);
        zombe.hasSearchPoint = false;
        Engine.Run(6f);
        // After 20 s a cleared search flag stays cleared, so the bots are no longer pointed at
        // Cara.
        Assert.False(zombe.hasSearchPoint);

        object releases = Game.Set(Guid, "Host", "MaxReleases", 4);
        players["Gus"].transform.position = new Vector3(25, 0, 0);
        players["Dave"].transform.position = new Vector3(0, 0, -40);
        // Gus now stands on x 25 and Dave on the basement point, so only x 60 is left, 60 m from
        // Cara.
        Assert.Equal("Zombe released 60 m from Cara", Ask(Eve, "Zombe", cara));
        players["Dave"].transform.position = new Vector3(500, 0, 0);
        // Dave at x 500 is 440 m from the nearest point, x 60, so no spot counts as nearby.
        Assert.Equal("No hidden spot nearby, try another player", Ask(Eve, "Zombe", players["Dave"]));
        Game.Set(Guid, "Host", "MaxReleases", releases);
        Game.LeaveRoom();
    }

    [Fact]
    public void MalformedEventsChangeNothing()
    {
        OldWorld(true, Bob)["Bob"].RPCA_PlayerDie();
        PhotonNetwork.SentEvents.Clear();
        long mark = Game.Mark();
        // A request missing the view ID, a request with the ID as a string, and a status of wrong
        // types: none gets a reply, and only two log lines are expected.
        PhotonNetwork.HostReceiveEvent(Request, new object[] { "Zombe" }, 2);
        PhotonNetwork.HostReceiveEvent(Request, new object[] { "Zombe", "3001" }, 2);
        PhotonNetwork.HostReceiveEvent(Status, new object[] { "1", 2, 3, 4, 5, 6, 7 }, 2);
        Assert.Empty(PhotonNetwork.SentEvents);
        Assert.Equal(2, Regex.Matches(Game.LogSince(mark), "Bad director event: ").Count);
        Game.LeaveRoom();
    }
}

/*
 * Runs on the master client and lets dead players spend points to spawn level monsters near a
 * living player they are watching. Update accrues points each frame for every dead human player
 * and, every two seconds, sends each of them a status carrying the priced monster list.
 * HandleRequest passes a release request to Release, which checks the world, requester, monster,
 * target and bank limits in turn, picks a hidden patrol point, spawns over Photon, charges the
 * bank and starts Hunt. It then always replies with a fresh status. Banks are keyed by actor
 * number and are dropped on every scene load.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DirectorMode;

internal class DirectorHost : MonoBehaviour
{
    /// <summary>
    /// Set in Awake so other code can reach the host; if several instances awake, the last one
    /// wins.
    /// </summary>
    internal static DirectorHost Instance;

    /// <summary>
    /// Keyed by Photon actor number; Bank creates entries lazily with StartPoints, and Awake clears
    /// them on scene load.
    /// </summary>
    private readonly Dictionary<int, DirectorBank> banks = new();
    /// <summary>
    /// Time.time at which the next status broadcast is due; Update moves it 2 s ahead each time it
    /// fires.
    /// </summary>
    private float nextStatus;

    private void Awake()
    {
        Instance = this;
        // Points reset on every scene load
        SceneManager.sceneLoaded += (_, _) => banks.Clear();
    }

    // Old world: the surface also counts as inRoom
    private static bool InOldWorld =>
        PhotonNetwork.InRoom && !PhotonGameLobbyHandler.IsSurface && Level.currentLevel != null && PlayerHandler.instance != null;

    private void Update()
    {
        // Runs for every client in a room, before the master check below, so non-master clients
        // also reach EnsureSubscribed.
        if (PhotonNetwork.InRoom)
        {
            DirectorPlugin.EnsureSubscribed();
        }
        // Only the master client in the Old World accrues points and broadcasts; every other
        // client stops here.
        if (!PhotonNetwork.IsMasterClient || !InOldWorld)
        {
            return;
        }

        var refresh = Time.time >= nextStatus;
        string monsters = null;

        if (refresh)
        {
            nextStatus = Time.time + 2f;
        }

        foreach (var player in PlayerHandler.instance.players)
        {
            var actor = ActorOf(player);
            // Bots and ownerless players (actor -1) and living players are skipped, so a living
            // player's bank is neither created nor grown.
            if (actor < 0 || !player.data.dead)
            {
                continue;
            }

            var bank = Bank(actor);
            bank.Accrue(Time.deltaTime, DirectorPlugin.PointsPerMinute.Value, DirectorPlugin.MaxPoints.Value);

            if (refresh)
            {
                // Serialized lazily at most once per refresh frame and shared by all dead players;
                // with no dead player, no list is built.
                monsters ??= MonsterList.Serialize(AllowedMonsters().Select(m => (m.name, Price(m))));
                DirectorPlugin.SendStatus(actor, Status(bank, "", monsters));
            }
        }
    }

    /// <summary>
    /// Returns -1 for null, AI or unowned players; callers treat a negative value as no director.
    /// </summary>
    private static int ActorOf(Player player)
    {
        return player == null || player.ai || player.refs?.view?.Owner == null ? -1 : player.refs.view.Owner.ActorNumber;
    }

    private DirectorBank Bank(int actor)
    {
        if (!banks.TryGetValue(actor, out var found))
        {
            banks[actor] = found = new DirectorBank(DirectorPlugin.StartPoints.Value);
        }
        return found;
    }

    /// <summary>
    /// Wait is the seconds left before the release window allows another monster; the panel
    /// extrapolates Points and Wait from the age of this snapshot.
    /// </summary>
    private static DirectorStatus Status(DirectorBank bank, string message, string monsters) => new()
    {
        Points = bank.Points,
        MaxPoints = DirectorPlugin.MaxPoints.Value,
        Recent = bank.RecentReleases(Time.time, DirectorPlugin.WindowSeconds.Value),
        MaxRecent = DirectorPlugin.MaxPerWindow.Value,
        Wait = bank.WaitTime(Time.time, DirectorPlugin.MaxPerWindow.Value, DirectorPlugin.WindowSeconds.Value),
        Message = message,
        Monsters = monsters,
        PointsPerMinute = DirectorPlugin.PointsPerMinute.Value
    };

    /// <summary>
    /// Every request gets a status reply, even when Release throws; outside the Old World the
    /// monster list is an empty string, which the panel ignores and keeps its old list.
    /// </summary>
    internal void HandleRequest(int actor, string monster, int targetViewId)
    {
        string reply;
        try
        {
            reply = Release(actor, monster, targetViewId);
        }
        catch (System.Exception e)
        {
            DirectorPlugin.Logger.LogError($"Failed to release {monster}: {e}");
            reply = DirectorPlugin.T("Something went wrong, see the host's log", "Что-то пошло не так, смотри лог хоста");
        }

        string monsters = InOldWorld
            ? MonsterList.Serialize(AllowedMonsters().Select(m => (m.name, Price(m))))
            : "";
        DirectorPlugin.SendStatus(actor, Status(Bank(actor), reply, monsters));
    }

    /// <summary>
    /// Checks run in order and the first failure returns its localized message; points are charged
    /// only after Photon returns a spawned object.
    /// </summary>
    private string Release(int actor, string monster, int targetViewId)
    {
        if (!InOldWorld)
        {
            return DirectorPlugin.T("Only in the Old World", "Только в старом мире");
        }

        var requester = PlayerHandler.instance.players.FirstOrDefault(p => ActorOf(p) == actor);
        if (requester == null || !requester.data.dead)
        {
            return DirectorPlugin.T("Only the dead can direct", "Режиссируют только мёртвые");
        }

        var prefab = AllowedMonsters().FirstOrDefault(m => m.name == monster);
        if (prefab == null)
        {
            return DirectorPlugin.T($"{monster} is not on this level", $"{monster} нет на этом уровне");
        }
        int cost = Price(prefab);

        // The target is matched by the view id the requester's panel sent; AI players cannot be
        // targets.
        var target = PlayerHandler.instance.players.FirstOrDefault(p => p != null && !p.ai && p.refs.view.ViewID == targetViewId);
        if (target == null || target.data.dead)
        {
            return DirectorPlugin.T("Watch a living player", "Наблюдай за живым игроком");
        }

        var bank = Bank(actor);
        // Only these two reject values stop the release; any other result lets it proceed.
        var reject = bank.CanSpend(cost, Time.time, DirectorPlugin.MaxPerWindow.Value, DirectorPlugin.WindowSeconds.Value);
        if (reject == RejectReason.NotEnoughPoints)
        {
            return DirectorPlugin.T("Not enough points", "Не хватает очков");
        }
        if (reject == RejectReason.TooSoon)
        {
            int wait = Mathf.CeilToInt(bank.WaitTime(Time.time, DirectorPlugin.MaxPerWindow.Value, DirectorPlugin.WindowSeconds.Value));
            return DirectorPlugin.T($"Too soon, wait {wait} s", $"Рано, подожди {wait} с");
        }

        var points = PointsFor(prefab);

        // Spots within the configured distance that no living player can see
        var at = target.Center();
        // Points farther than 1.5 × MaxDistance are never used; e.g. MaxDistance 40 gives a hard
        // limit of 60.
        float fallback = DirectorPlugin.MaxDistance.Value * 1.5f;
        // Each point becomes (weighted distance, unreachable), where unreachable means too close,
        // too far or visible from one unit above the point by a living player; Pick also receives
        // the bounds and returns an index into points, or a negative value when none fits.
        int chosen = SpawnPointPicker.Pick(points.Select(p =>
        {
            var delta = p.transform.position - at;
            float weighted = SpawnPointPicker.WeightedDistance(delta.x, delta.y, delta.z);
            bool reachable = weighted >= DirectorPlugin.MinDistance.Value && weighted <= fallback &&
                             !PlayerHandler.instance.CanAnAlivePlayerSeePoint(p.transform.position + Vector3.up, out _);
            return (weighted, !reachable);
        }).ToList(), DirectorPlugin.MinDistance.Value, DirectorPlugin.MaxDistance.Value, fallback);

        if (chosen < 0)
        {
            return DirectorPlugin.T("No hidden spot nearby, try another player", "Рядом нет укромного места, выбери другого");
        }

        // Photon instantiates by prefab name, so the name taken from possibleSpawns must resolve
        // as a Photon prefab.
        var spawned = PhotonNetwork.Instantiate(prefab.name, points[chosen].transform.position, Quaternion.identity);
        if (spawned == null)
        {
            DirectorPlugin.Logger.LogError($"Photon could not spawn {prefab.name}");
            return DirectorPlugin.T($"{prefab.name} could not be spawned, points kept", $"{prefab.name} не удалось выпустить, очки не списаны");
        }

        // Charged only here, after a successful spawn, so every earlier rejection leaves the
        // points untouched.
        bank.Spend(cost, Time.time);
        StartCoroutine(Hunt(spawned, target));

        string playerName = target.refs.view.Owner?.NickName ?? target.name;
        // The reported distance is the straight-line distance from the target's center, not the
        // weighted distance used to choose the point.
        int distance = Mathf.RoundToInt(Vector3.Distance(points[chosen].transform.position, at));
        DirectorPlugin.Logger.LogInfo($"Director {requester.refs.view.Owner?.NickName} released {prefab.name} {distance} m from {playerName}");
        return DirectorPlugin.T($"{prefab.name} released {distance} m from {playerName}", $"{prefab.name} выпущен в {distance} м от {playerName}");
    }

    // Sends idle bots of the spawn toward the target every few seconds until the hunt time runs out,
    // the spawn is gone or the target dies
    private static IEnumerator Hunt(GameObject spawned, Player target)
    {
        yield return new WaitForSeconds(1f);
        // The hunt time is counted from after the one-second delay.
        float until = Time.time + DirectorPlugin.HuntSeconds.Value;
        while (Time.time < until && spawned != null && target != null && !target.data.dead)
        {
            var bots = spawned.GetComponentsInChildren<Bot>().ToList();
            var group = spawned.GetComponent<MonsterGroupClose>();
            if (group != null)
            {
                // Monsters spawned through MonsterGroupClose are not children of the spawned
                // object, so they are added from its list.
                bots.AddRange(group.spanwedMonsters.Where(b => b != null));
            }
            foreach (var bot in bots)
            {
                // Bots that are already aggroed or have a target are left alone; idle ones get the
                // target's current position again on each pass.
                if (bot == null || bot.aggro || bot.targetPlayer != null)
                {
                    continue;
                }
                bot.searchPoint = target.Center();
                bot.hasSearchPoint = true;
                bot.hasBeenSearchingFor = 0f;
            }
            yield return new WaitForSeconds(5f);
        }
    }

    /// <summary>
    /// Takes possibleSpawns from the first RoundSpawner found and keeps only entries with a budget
    /// cost, ordered by raw cost and then by name.
    /// </summary>
    private static List<GameObject> AllowedMonsters()
    {
        var spawner = Object.FindObjectOfType<RoundSpawner>();
        if (spawner == null || spawner.possibleSpawns == null)
        {
            return new List<GameObject>();
        }
        // Empty entries are dropped because IndexOf with an empty string returns 0, and that would
        // exclude every monster; e.g. "Zombie, ,Snail" excludes any name containing zombie or
        // snail, case-insensitively.
        var excluded = DirectorPlugin.ExcludedMonsters.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        return spawner.possibleSpawns
            .Where(m => m != null && m.GetComponent<DefaultNamespace.IBudgetCost>() != null)
            .Where(m => !excluded.Any(e => m.name.IndexOf(e, System.StringComparison.OrdinalIgnoreCase) >= 0))
            .GroupBy(m => m.name).Select(g => g.First())
            .OrderBy(m => m.GetComponent<DefaultNamespace.IBudgetCost>().Cost).ThenBy(m => m.name)
            .ToList();
    }

    private static int Price(GameObject monster)
    {
        return DirectorPrice.Of(monster.GetComponent<DefaultNamespace.IBudgetCost>().Cost, DirectorPlugin.PriceMultiplier.Value, DirectorPlugin.MaxPoints.Value);
    }

    // Patrol points of the monster's own groups, otherwise every patrol point of the level
    private static List<PatrolPoint> PointsFor(GameObject prefab)
    {
        var level = Level.currentLevel;
        var group = prefab.GetComponentInChildren<DefaultNamespace.IHasPatrolGroup>();
        if (group != null)
        {
            // A group that yields no points falls through to the full level list below.
            var byGroup = level.GetPointsInGroups(group.GetGroup());
            if (byGroup.Count > 0)
            {
                return byGroup;
            }
        }
        return level.patrolGroups.Values.SelectMany(p => p).Where(p => p != null).ToList();
    }
}

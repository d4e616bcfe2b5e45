// Stand-in for the game's own classes: the day's monster budgets and views, the level with its patrol points
// and spawner, and the monsters.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DefaultNamespace;
using UnityEngine;

public static class BigNumbers
{
    /// <summary>The stand-in's own rule: the first wave's budget grows by 2 a day from 4.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetMonsterBudgetForDayFirstWave(int day) => 4 + 2 * day;

    /// <summary>The stand-in's own rule: the second wave's budget grows by 2 a day from 2.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetMonsterBudgetForSecondWave(int day) => 2 + 2 * day;

    /// <summary>The stand-in's own rule: a video's views are its score times 100, and 10% more each day.</summary>
    public static int GetScoreToViews(float score, int day) => Mathf.RoundToInt(score * 100f * (1f + 0.1f * (day - 1)));

    public static string ViewsToString(int views) =>
        views >= 1000 ? (views / 1000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "k" : views.ToString();
}

public class RoundSpawner : MonoBehaviour
{
    public GameObject[] possibleSpawns;
    public bool m_hasWeeping;

    /// <summary>The game spawns the day's monsters from the pool here; the stand-in spawns none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

namespace DefaultNamespace
{
    /// <summary>What a monster costs of the day's budget.</summary>
    public interface IBudgetCost
    {
        int Cost { get; }
    }

    /// <summary>A monster that patrols only the level's patrol groups it names.</summary>
    public interface IHasPatrolGroup
    {
        List<string> GetGroup();
    }
}

public class BudgetCost : MonoBehaviour, IBudgetCost
{
    public int budgetCost = 1;

    public int Cost => budgetCost;
}

public class Level : MonoBehaviour
{
    public static Level currentLevel;

    /// <summary>The level's patrol points by group; the game (a test or the example) fills it.</summary>
    public Dictionary<string, List<PatrolPoint>> patrolGroups = new Dictionary<string, List<PatrolPoint>>();

    private void Awake() => currentLevel = this;

    public List<PatrolPoint> GetPointsInGroups(List<string> groups) =>
        patrolGroups.Where(g => groups.Contains(g.Key)).SelectMany(g => g.Value).Where(p => p != null).ToList();
}

public class PatrolPoint : MonoBehaviour
{
}

public class Bot : MonoBehaviour, IHasPatrolGroup
{
    public bool aggro;
    public Player targetPlayer;
    public Vector3 searchPoint;
    public bool hasSearchPoint;
    public float hasBeenSearchingFor;
    public List<string> patrolGroups = new List<string>();

    public List<string> GetGroup() => patrolGroups;

    private void Update() => hasBeenSearchingFor += Time.deltaTime;
}

/// <summary>A group of monsters: when it starts it spawns its members.</summary>
public class MonsterGroupClose : MonoBehaviour
{
    public GameObject monster;
    public int count;
    public List<Bot> spanwedMonsters = new List<Bot>();

    private void Start()
    {
        spanwedMonsters = new List<Bot>();
        for (int i = 0; i < count; i++)
        {
            GameObject member = Instantiate(monster, transform.position, Quaternion.identity);
            member.SetActive(true);
            spanwedMonsters.Add(member.GetComponentInChildren<Bot>());
        }
    }
}

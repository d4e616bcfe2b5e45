// Stand-in for the game's own classes: the day's monster budgets and views, and the spawner of a level.
using System.Runtime.CompilerServices;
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

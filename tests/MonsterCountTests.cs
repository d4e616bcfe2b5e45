/*
 * Checks the monster-count plugin in two parts. Wave budgets are scaled by config multipliers for
 * the lobby size. Monsters named in a config setting are removed from a RoundSpawner's spawn pool
 * on the frame after it is created. Players installs a fresh PlayerHandler holding the given
 * number of players to set the lobby size.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

public class MonsterCountTests : GameTest
{
    private const string Guid = "IxreRel.MonsterCount";

    private static void Players(int count)
    {
        PlayerHandler.instance = new PlayerHandler();
        for (int i = 0; i < count; i++) PlayerHandler.instance.players.Add(new GameObject("Player " + i).AddComponent<Player>());
    }

    [Fact]
    public void BudgetsAreScaledForTheLobby()
    {
        Players(6);
        long mark = Game.Mark();
        // With six players the default settings give a factor of 0.8. Day 3's first-wave budget of
        // 10 becomes 8. The second-wave budget of 8 becomes 6.4, which is logged and returned as
        // 6.
        Assert.Equal(8, BigNumbers.GetMonsterBudgetForDayFirstWave(3));
        Assert.Equal(6, BigNumbers.GetMonsterBudgetForSecondWave(3));
        string log = Game.LogSince(mark);
        Assert.Contains("Day 3 1st wave budget 10 x0.8 = 8", log);
        Assert.Contains("Day 3 2nd wave budget 8 x0.8 = 6", log);

        object old = Game.Set(Guid, "Monsters", "Multiplier", 0f);
        object oldPerPlayer = Game.Set(Guid, "Monsters", "PerPlayerAbove4", 0f);
        // With both multipliers at zero, the budget is zero.
        Assert.Equal(0, BigNumbers.GetMonsterBudgetForDayFirstWave(3));
        Game.Set(Guid, "Monsters", "Multiplier", 2.5f);
        Game.Set(Guid, "Monsters", "MaxMultiplier", 2f);
        // A Multiplier of 2.5 is capped by a MaxMultiplier of 2, so the budget is 10 x 2 = 20.
        Assert.Equal(20, BigNumbers.GetMonsterBudgetForDayFirstWave(3));
        Game.Set(Guid, "Monsters", "Multiplier", old);
        Game.Set(Guid, "Monsters", "PerPlayerAbove4", oldPerPlayer);
        Game.Set(Guid, "Monsters", "MaxMultiplier", 3f);
        PlayerHandler.instance = null;
    }

    private static RoundSpawner Spawner(params string[] monsters)
    {
        var spawner = new GameObject("Spawner").AddComponent<RoundSpawner>();
        // Null names become null slots in the pool.
        spawner.possibleSpawns = monsters.Select(m => m == null ? null : new GameObject(m)).ToArray();
        spawner.m_hasWeeping = true;
        return spawner;
    }

    private static string[] Pool(RoundSpawner spawner) => spawner.possibleSpawns.Select(p => p?.name).ToArray();

    [Fact]
    public void DisabledMonstersLeaveTheSpawnPool()
    {
        long mark = Game.Mark();
        var spawner = Spawner("Zombe", "Mouthe", null, "Weeping");
        Engine.Frame();
        // With the default setting, Mouthe is removed and the null slot stays in place.
        // m_hasWeeping stays true because Weeping remains.
        Assert.Equal(new[] { "Zombe", null, "Weeping" }, Pool(spawner));
        Assert.True(spawner.m_hasWeeping);
        string log = Game.LogSince(mark);
        Assert.Contains("Spawn pool: Zombe, Mouthe, Weeping", log);
        Assert.Contains("Removed from spawn pool: Mouthe", log);
    }

    [Fact]
    public void DisabledMonstersSettingRules()
    {
        // Entries are trimmed, blank entries are ignored and case does not matter. The partial
        // name weep removes Weeping.
        object old = Game.Set(Guid, "Monsters", "DisabledMonsters", " weep, ,ZOMBE");
        var spawner = Spawner("Zombe", "Mouthe", null, "Weeping");
        Engine.Frame();
        Assert.Equal(new[] { "Mouthe", null }, Pool(spawner));
        // Removing Weeping also clears m_hasWeeping.
        Assert.False(spawner.m_hasWeeping);

        Game.Set(Guid, "Monsters", "DisabledMonsters", "");
        spawner = Spawner("Zombe", "Mouthe");
        Engine.Frame();
        // An empty setting removes nothing.
        Assert.Equal(new[] { "Zombe", "Mouthe" }, Pool(spawner));
        Game.Set(Guid, "Monsters", "DisabledMonsters", old);
    }
}

/*
 * Adjusts the game's monster spawning through BepInEx config and Harmony patches. Awake binds the
 * static config entries and only then applies the patches, because every patch reads those
 * entries. The postfixes on both BigNumbers wave budgets scale the game's result by a multiplier
 * derived from lobby size. A prefix on RoundSpawner.Start logs the spawn pool and drops prefabs
 * whose names match a disabled entry.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MonsterCount
{
    [ContentWarningPlugin("IxreRel.MonsterCount", "1.0.0", false)]
    [BepInPlugin("IxreRel.MonsterCount", "MonsterCount", "1.0.0")]
    public class MonsterCountPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the static patch classes can read the live config values.
        /// </summary>
        internal static ConfigEntry<float> Multiplier;
        internal static ConfigEntry<float> PerExtraPlayer;
        internal static ConfigEntry<float> MaxMultiplier;
        internal static ConfigEntry<string> DisabledMonsters;
        internal static new BepInEx.Logging.ManualLogSource Logger { get; private set; }

        private void Awake()
        {
            Logger = base.Logger;

            Multiplier = Config.Bind("Monsters", "Multiplier", 0.6f,
                new ConfigDescription("Monster budget multiplier for both waves. 1 = vanilla, 0.5 = about half as many monsters, 2 = about twice as many.",
                new AcceptableValueRange<float>(0f, 10f)));
            PerExtraPlayer = Config.Bind("Monsters", "PerPlayerAbove4", 0.1f,
                new ConfigDescription("Added to the multiplier for every player above 4 (big lobbies with Virality). 0.1 = +0.1 per extra player.",
                new AcceptableValueRange<float>(0f, 2f)));
            MaxMultiplier = Config.Bind("Monsters", "MaxMultiplier", 3f,
                new ConfigDescription("Upper limit for the final multiplier.", new AcceptableValueRange<float>(0.1f, 20f)));
            DisabledMonsters = Config.Bind("Monsters", "DisabledMonsters", "Mouthe",
                "Comma-separated monster names that never spawn (a part of the name is enough, case doesn't matter), e.g. \"Reaper, Teapot\". The host's log lists every monster in the spawn pool each day.");

            // Must follow the Bind calls, or a patch firing early would read a null entry.
            new Harmony("IxreRel.MonsterCount").PatchAll();
            Logger.LogInfo($"MonsterCount 1.0.0 has loaded! Multiplier {Multiplier.Value}, disabled: \"{DisabledMonsters.Value}\"");
        }

        /// <summary>
        /// Uses the lobby size at the moment a budget is requested. For example, with 6 players,
        /// 0.6 + (6 - 4) × 0.1 = 0.8, then clamped to 0..MaxMultiplier. If PlayerHandler has no
        /// instance, players counts as 0, so there is no bonus.
        /// </summary>
        internal static float CurrentMultiplier()
        {
            int players = PlayerHandler.instance != null ? PlayerHandler.instance.players.Count : 0;
            float bonus = Mathf.Max(0, players - 4) * PerExtraPlayer.Value;
            return Mathf.Clamp(Multiplier.Value + bonus, 0f, MaxMultiplier.Value);
        }

        /// <summary>
        /// Re-parsed on every call, so an edited value takes effect on the next round. For example,
        /// "Reaper, ,Teapot" gives [Reaper, Teapot], and blank pieces are dropped.
        /// </summary>
        internal static List<string> DisabledNames() => DisabledMonsters.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }

    // Scales both monster waves the game generates each day.
    [HarmonyPatch(typeof(BigNumbers))]
    internal static class BudgetPatches
    {
        [HarmonyPatch("GetMonsterBudgetForDayFirstWave")]
        [HarmonyPostfix]
        private static void FirstWave(int day, ref int __result) => __result = Scale(__result, day, "1st");

        [HarmonyPatch("GetMonsterBudgetForSecondWave")]
        [HarmonyPostfix]
        private static void SecondWave(int day, ref int __result) => __result = Scale(__result, day, "2nd");

        /// <summary>
        /// For example, a budget of 10 at ×0.6 gives 6. RoundToInt sends halves to the even
        /// integer, so 2.5 becomes 2. A multiplier of 0 yields a budget of 0.
        /// </summary>
        private static int Scale(int budget, int day, string wave)
        {
            float m = MonsterCountPlugin.CurrentMultiplier();
            int result = Mathf.RoundToInt(budget * m);
            MonsterCountPlugin.Logger.LogInfo($"Day {day} {wave} wave budget {budget} x{m:0.##} = {result}");
            return result;
        }
    }

    // Disabled monsters get cut from the spawn pool before RoundSpawner starts. The pool is
    // logged on every start so the names to use here are easy to find.
    [HarmonyPatch(typeof(RoundSpawner), "Start")]
    internal static class SpawnPoolPatch
    {
        /// <summary>
        /// Last priority makes this prefix run after other prefixes on Start, so it filters
        /// whatever pool they leave.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void FilterPool(RoundSpawner __instance)
        {
            var spawns = __instance.possibleSpawns ?? Array.Empty<GameObject>();
            MonsterCountPlugin.Logger.LogInfo("Spawn pool: " + string.Join(", ",
                spawns.Where(p => p != null).Select(p => p.name)));

            var disabled = MonsterCountPlugin.DisabledNames();
            if (disabled.Count == 0) return;

            // Case-insensitive substring match, so the default "Mouthe" removes every prefab whose
            // name contains it. Empty entries were already filtered out, so they can't match
            // everything.
            var removed = spawns.Where(p => p != null && disabled.Any(d => p.name.IndexOf(d, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            if (removed.Count == 0) return;

            // Turn the weeping off if the weeping itself is in the removed list.
            if (removed.Any(p => p.name.IndexOf("Weeping", StringComparison.OrdinalIgnoreCase) >= 0))
                __instance.m_hasWeeping = false;

            // Null entries are kept, because they were never added to removed.
            __instance.possibleSpawns = spawns.Where(p => !removed.Contains(p)).ToArray();
            MonsterCountPlugin.Logger.LogInfo("Removed from spawn pool: " + string.Join(", ", removed.Select(p => p.name)));
        }
    }
}

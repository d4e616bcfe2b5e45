/*
 * Harmony patches that swap English UI strings for Russian ones: item and shop names, key
 * tooltips, interaction hover prompts, and shop category labels. Each patch looks strings up in
 * the Translations tables. Lookups through TryTranslate also record misses to the untranslated
 * log. Item names whose object name matches a game localization key are left to the game's own
 * localization, and only the other items are translated from their raw displayName. Postfixes
 * marked Priority.Last run after other mods' postfixes, so they see the text those mods have
 * already set.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;

namespace RussianFix
{
    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// For items without a game key, this sets the result and returns false, which skips the
        /// original method. Off a Russian locale, ModdedName hands back the raw displayName.
        /// </summary>
        [HarmonyPatch(typeof(Item), nameof(Item.GetLocalizedDisplayName))]
        [HarmonyPrefix]
        static bool ItemName(Item __instance, ref string __result)
        {
            if (HasVanillaKey(__instance.name)) return true;
            __result = ModdedName(__instance.displayName);
            return false;
        }

        /// <summary>
        /// A safety net when another patch has put the plain English displayName back into the
        /// result. It only overwrites a result that still equals that raw English, so a translation
        /// from another mod is left alone.
        /// </summary>
        [HarmonyPatch(typeof(Item), nameof(Item.GetLocalizedDisplayName))]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void ItemNameAfterOthers(Item __instance, ref string __result)
        {
            if (__result == __instance.displayName && !HasVanillaKey(__instance.name))
                __result = ModdedName(__instance.displayName);
        }

        /// <summary>
        /// Same rule as ItemName, applied to the shop entry's DisplayName. Returning false skips
        /// the original for items without a game key.
        /// </summary>
        [HarmonyPatch(typeof(ShopItem), nameof(ShopItem.UpdateLocalizedName))]
        [HarmonyPrefix]
        static bool ShopItemName(ref ShopItem __instance)
        {
            if (HasVanillaKey(__instance.Item.name)) return true;
            __instance.DisplayName = ModdedName(__instance.Item.displayName);
            return false;
        }

        /// <summary>
        /// Drops spaces before a case-sensitive enum-name match, so " Sniper Rifle" is checked as
        /// "SniperRifle".
        /// </summary>
        private static bool HasVanillaKey(string itemName) =>
            Enum.TryParse<LocalizationKeys.Keys>(itemName.Trim().Replace(" ", ""), out _);

        // если других модов предметов нет, displayName не меняется - меняем сами
        private static string ModdedName(string displayName) =>
            RussianFixPlugin.IsRussian && Translations.TryTranslate(Translations.Items, displayName, out var rus)
                ? rus : displayName;

        /// <summary>
        /// Only ItemKeyTooltip entries are rewritten, and their text is changed in place on the
        /// objects the enumeration yields.
        /// </summary>
        [HarmonyPatch(typeof(Item), nameof(Item.GetTootipData))]
        [HarmonyPostfix]
        static void Tooltips(IEnumerable<IHaveUIData> __result)
        {
            if (!RussianFixPlugin.IsRussian || __result == null) return;
            foreach (var tooltip in __result)
            {
                if (tooltip is not ItemKeyTooltip key || key.m_text == null) continue;
                var match = KeyLabel.Match(key.m_text);
                // "{key} Play" splits into the prefix "{key} " and the phrase "Play", so it
                // becomes "{key} Играть" with the placeholder kept. Text without a placeholder is
                // trimmed and looked up whole.
                string eng = match.Success ? match.Groups[2].Value : key.m_text.Trim();
                if (Translations.TryTranslate(Translations.Tooltips, eng, out var rus))
                {
                    key.m_text = match.Success ? match.Groups[1].Value + rus : rus;
                    key.m_info = null;  // extended info builds sentences around vanilla's English phrase
                }
            }
        }

        /// <summary>
        /// Rewrites the prompt after the game has set it. Exact camera phrases are checked first,
        /// then owned cameras, then category names (case-insensitive), and finally the exact-match
        /// HoverTexts. These dictionary lookups do not log misses.
        /// </summary>
        [HarmonyPatch(typeof(InteractionUI), nameof(InteractionUI.SetData))]
        [HarmonyPostfix]
        static void HoverText(InteractionUI __instance)
        {
            if (!RussianFixPlugin.IsRussian || __instance.m_text == null) return;
            string text = __instance.m_text.text;
            if (string.IsNullOrEmpty(text)) return;

            if (text == "Pickup Camera") { __instance.m_text.text = "Взять камеру"; return; }
            if (text == "Pickup Broken Camera") { __instance.m_text.text = "Взять сломанную камеру"; return; }

            // "Player's Broken Camera" gives the owner "Player" and a successful group 2, so the
            // result is "Сломанная камера: Player".
            var own = OwnedCamera.Match(text);
            if (own.Success)
            {
                string owner = own.Groups[1].Value;
                __instance.m_text.text = own.Groups[2].Success
                    ? "Сломанная камера: " + owner
                    : "Камера: " + owner;
                return;
            }

            if (Translations.Categories.TryGetValue(text, out var category))
                __instance.m_text.text = category;
            else if (Translations.HoverTexts.TryGetValue(text, out var hover))
                __instance.m_text.text = hover;
        }

        /// <summary>
        /// hoverText is set as well, so the hover prompt on the button shows the same Russian
        /// label.
        /// </summary>
        [HarmonyPatch(typeof(ShopInteractibleCategory), nameof(ShopInteractibleCategory.Setup))]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void CategoryButton(ShopInteractibleCategory __instance)
        {
            if (!RussianFixPlugin.IsRussian || __instance.m_CategoryText == null) return;
            if (Translations.TryTranslate(Translations.Categories, __instance.m_CategoryText.text, out string rus))
            {
                __instance.m_CategoryText.text = rus;
                __instance.hoverText = rus;
            }
        }

        /// <summary>
        /// Uses TryGetValue directly rather than TryTranslate, so a missing title is not logged.
        /// The translation is shown in upper case.
        /// </summary>
        [HarmonyPatch(typeof(ShopViewScreen), nameof(ShopViewScreen.UpdateViewScreen))]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void CategoryTitle(ShopViewScreen __instance)
        {
            if (!RussianFixPlugin.IsRussian || __instance.m_CurrentCategoryNameText == null) return;
            if (Translations.Categories.TryGetValue(__instance.m_CurrentCategoryNameText.text, out string rus))
                __instance.m_CurrentCategoryNameText.text = rus.ToUpper();
        }

        // "{key} Push"; камеры владельца ("Player's Broken Camera")
        private static readonly Regex KeyLabel = new Regex(@"^(\s*\{key\}\s*)(.+?)\s*$");
        /// <summary>
        /// Group 1 is greedy. In "A's B's Camera" the owner becomes "A's B".
        /// </summary>
        private static readonly Regex OwnedCamera = new Regex(@"^(.+)'s (Broken )?Camera$");
    }
}

/*
 * BepInEx plugin entry point that wires up the whole translation mod. Awake loads the record of
 * strings already logged and the user's own translation file, applies the attribute patches, and
 * hooks scene loading. Start runs later, once other mods' assemblies are loaded, and patches their
 * methods by name along with every setting type's GetDisplayName. Translations holds the lookup
 * tables shared by all patches, plus a log that appends each untranslated string to a text file
 * only once. IsRussian is checked on every patched call, so the locale in effect at the time
 * decides whether anything is replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace RussianFix
{
    [BepInPlugin("IxreRel.RussianFix", "RussianFix", "1.0.2")]
    [ContentWarningPlugin("IxreRel.RussianFix", "1.0.2", true)]
    public class RussianFixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first thing in Awake, so it is still null before Awake runs. LoadUserFile logs
        /// through it, which is why it must be set before that call.
        /// </summary>
        internal static ManualLogSource Logger { get; private set; } = null!;
        /// <summary>
        /// Set in Awake to the file in the BepInEx config folder. LogUntranslated appends to this
        /// path.
        /// </summary>
        internal static string UntranslatedPath = "";

        /// <summary>
        /// A single Harmony instance, used both for PatchAll and for the manual Patch calls below.
        /// </summary>
        private readonly Harmony harmony = new Harmony("IxreRel.RussianFix");
        /// <summary>
        /// Becomes true once Cyrillic fonts are registered as fallbacks. After that, later scene
        /// loads skip the font scan.
        /// </summary>
        private bool fontsFixed;

        /// <summary>
        /// Maps each translated settings-tab name back to its English original. SettingsTabCreated
        /// fills it, and SettingsTabLookup reads it so that lookups by the displayed Russian name
        /// still find the tab.
        /// </summary>
        private static readonly Dictionary<string, string> tabKeys = new Dictionary<string, string>();

        /// <summary>
        /// The steps run in order. Logger comes first because LoadUserFile writes to it. The
        /// untranslated log is loaded before any patch can fire, so strings already in the file are
        /// not appended again.
        /// </summary>
        private void Awake()
        {
            Logger = base.Logger;

            string configDir = Paths.ConfigPath;
            UntranslatedPath = Path.Combine(configDir, "IxreRel.RussianFix.untranslated.txt");
            Translations.LoadUntranslated(UntranslatedPath);
            Translations.LoadUserFile(Path.Combine(configDir, "IxreRel.RussianFix.ru.txt"));

            // Applies every [HarmonyPatch] class in this assembly, which means the Patches class.
            harmony.PatchAll();
            SceneManager.sceneLoaded += OnSceneLoaded;
            Logger.LogInfo("RussianFix 1.0.2 has loaded!");
        }

        // In Awake other mods may not be loaded yet; by Start their assemblies are here.
        private void Start()
        {
            PatchSettingNames();
            PatchOptionalMods();
        }

        // Другие моды, которых может не быть: патч переживает их отсутствие.
        private void PatchOptionalMods()
        {
            // Each target is a "Type:Method" string. If that mod is not installed, the lookup
            // gives null and the patch is simply not applied.
            TryPatch("Spookbox.Entries.VolumeEntry:GetString", nameof(SpookboxVolume));
            TryPatch("Spookbox.Entries.TrackEntry:GetString", nameof(SpookboxTrack));
            TryPatch("ContentSettings.API.Settings.UI.SettingsNavigation:Create", nameof(SettingsTabCreated));
            // Runs as a prefix so the tab argument is turned back into English before the original
            // lookup reads it.
            TryPatch("ContentSettings.API.SettingsLoader:TryGetTab", nameof(SettingsTabLookup), prefix: true);
            TryPatch("ContentSettings.API.SettingsLoader:HasTab", nameof(SettingsTabLookup), prefix: true);
            // RegionsExpanded's map carousel screen hardcodes the selection prompts in English
            TryPatch("RegionsExpanded.MapScreenVisualCoordinator:RefreshAll", nameof(TranslateMapScreens));
            // Both refresh methods share one parameterless postfix. It rescans every map screen
            // instead of using the instance that was refreshed.
            TryPatch("RegionsExpanded.MapScreenVisualCoordinator:RefreshMaxDepth", nameof(TranslateMapScreens));
        }

        /// <summary>
        /// Resolved on the first Russian refresh. While the type is missing it stays null, so the
        /// lookup is tried again on later calls.
        /// </summary>
        private static Type mapScreenRootType;

        private static void TranslateMapScreens()
        {
            if (!IsRussian) return;
            if (mapScreenRootType == null) mapScreenRootType = AccessTools.TypeByName("RegionsExpanded.MapScreenVisualRoot");
            if (mapScreenRootType == null) return;
            // Inactive child texts are included (the true argument), so parts of the screen that
            // are hidden at the moment are translated too.
            foreach (Object root in Object.FindObjectsOfType(mapScreenRootType))
            {
                if (!(root is Component c)) continue;
                foreach (TMP_Text t in c.GetComponentsInChildren<TMP_Text>(true))
                    if (MapScreenText.Translate(t.text) is string rus) t.text = rus;
            }
        }

        /// <summary>
        /// The patch method is found on this class by name. Harmony exceptions are logged as
        /// warnings, so one failing target does not stop the rest of the optional patches.
        /// </summary>
        private void TryPatch(string target, string patch, bool prefix = false)
        {
            var method = AccessTools.Method(target);
            if (method == null) return;
            var hm = new HarmonyMethod(AccessTools.Method(typeof(RussianFixPlugin), patch));
            try
            {
                if (prefix) harmony.Patch(method, prefix: hm);
                else harmony.Patch(method, postfix: hm);
            }
            catch (Exception e) { Logger.LogWarning($"Could not patch {target}: {e.Message}"); }
        }

        private static void SpookboxVolume(ref string __result)
        {
            // Every occurrence of "Volume" in the result is replaced, and the rest of the string
            // is kept.
            if (__result != null && IsRussian) __result = __result.Replace("Volume", "громкость");
        }

        private static void SpookboxTrack(ref string __result)
        {
            // Only this exact string is translated.
            if (__result == "No Tracks Found :[" && IsRussian) __result = "Треков нет :[";
        }

        /// <summary>
        /// The returned object comes from another assembly, so its Name property is read and
        /// written through reflection. The mapping is stored before the rename so lookups can be
        /// turned back into English later.
        /// </summary>
        private static void SettingsTabCreated(object __result)
        {
            if (!IsRussian || __result == null) return;
            var prop = AccessTools.Property(__result.GetType(), "Name");
            if (!(prop?.GetValue(__result) is string tab)) return;
            if (!Translations.SettingsTabs.TryGetValue(tab, out string rus)) return;
            tabKeys[rus] = tab;
            prop.SetValue(__result, rus);
        }

        private static void SettingsTabLookup(ref string tab)
        {
            // Names not in tabKeys, including English names and null, go through unchanged.
            if (tab != null && tabKeys.TryGetValue(tab, out string key)) tab = key;
        }

        /// <summary>
        /// True for locale codes that start with "ru", such as "ru" or "ru-RU". If there is no
        /// selected locale, the null-conditional chain yields null, which is not equal to true. Any
        /// exception also gives false.
        /// </summary>
        internal static bool IsRussian
        {
            get
            {
                try
                {
                    return LocalizationSettings.SelectedLocale?.Identifier.Code
                        .StartsWith("ru", StringComparison.OrdinalIgnoreCase) == true;
                }
                catch (Exception) { return false; }
            }
        }

        // Настройки других модов - любой их тип реализующий IExposedSetting.
        // Патчим в Start, когда их сборки уже загружены.
        private void PatchSettingNames()
        {
            // The assembly that declares IExposedSetting is skipped, as are dynamic assemblies, so
            // only other assemblies' setting types are patched.
            Assembly exposedAssembly = typeof(IExposedSetting).Assembly;
            var postfix = AccessTools.Method(typeof(RussianFixPlugin), nameof(TranslateSettingName));
            int patched = 0;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm == exposedAssembly || asm.IsDynamic) continue;
                foreach (Type type in AccessTools.GetTypesFromAssembly(asm))
                {
                    if (!typeof(IExposedSetting).IsAssignableFrom(type)) continue;
                    // DeclaredMethod finds only a method declared on the type itself, so an
                    // inherited implementation is patched once, on its declaring type. Interfaces
                    // that extend IExposedSetting have abstract methods and are skipped.
                    var method = AccessTools.DeclaredMethod(type, "GetDisplayName", Type.EmptyTypes);
                    if (method == null || method.IsAbstract) continue;
                    try
                    {
                        harmony.Patch(method, postfix: new HarmonyMethod(postfix));
                        patched++;
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning($"Could not patch {type.FullName}.GetDisplayName: {e.Message}");
                    }
                }
            }
            Logger.LogInfo($"Translating {patched} modded setting names");
        }

        /// <summary>
        /// Goes through TryTranslate, so setting names without a translation are written to the
        /// untranslated log.
        /// </summary>
        private static void TranslateSettingName(ref string __result)
        {
            if (__result != null && IsRussian && Translations.TryTranslate(Translations.Settings, __result, out string rus))
                __result = rus;
        }

        // Loaded fonts that have Cyrillic glyphs are added once as TMP fallbacks.
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (fontsFixed) return;
            // Scans all loaded font assets, including ones not in a scene. A font counts when it
            // has both 'Ж' and 'я'. tryAddCharacter lets a dynamic font pull the glyph from its
            // source font.
            var cyrillic = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                .Where(f => f != null && f.HasCharacter('Ж', false, true) && f.HasCharacter('я', false, true)).ToList();
            // Nothing is found yet, so fontsFixed stays false and the scan is tried again on the
            // next scene load.
            if (cyrillic.Count == 0) return;

            // The existing fallback list is extended without duplicates, then assigned back in
            // case it started out null.
            var fallbacks = TMP_Settings.fallbackFontAssets ?? new List<TMP_FontAsset>();
            foreach (var font in cyrillic.Where(f => !fallbacks.Contains(f))) fallbacks.Add(font);
            TMP_Settings.fallbackFontAssets = fallbacks;
            fontsFixed = true;
            Logger.LogInfo($"Added {cyrillic.Count} Cyrillic fallback fonts: {string.Join(", ", cyrillic.Select(f => f.name))}");
        }
    }

    /// <summary>
    /// Shared translation tables and the untranslated log. Items, Categories and Tooltips ignore
    /// case, while HoverTexts, SettingsTabs and Settings need an exact match. Entries from the user
    /// file go into Items, Tooltips and Settings only, and replace built-in entries with the same
    /// key.
    /// </summary>
    internal static class Translations
    {
        /// <summary>
        /// Keys ignore case, so "Band-Aid Box" also matches "Band-aid box".
        /// </summary>
        internal static readonly Dictionary<string, string> Items = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Angel wings", "Крылья ангела" },
            { "Snail Egg", "Яйцо улитки" },
            { "Armor Platings", "Бронепластины" },
            { "Band-aid box", "Пластыри" },
            { "Bigslap Arm Artifact", "Рука Бигслэпа" },
            { "Bright vest", "Яркий жилет" },
            { "Cursed Doll", "Проклятая кукла" },
            { "Electric grenade", "Электрограната" },
            { "Energy bar", "Энергетический батончик" },
            { "Flamethrower", "Огнемёт" },
            { "Fragile bat", "Хрупкая бита" },
            { "Froggy boots", "Лягушачьи ботинки" },
            { "Grenade", "Граната" },
            { "Invisibility spray", "Спрей невидимости" },
            { "Large O2 tank", "Большой баллон O2" },
            { "Medkit", "Аптечка" },
            { "Pop-it", "Поп-ит" },
            { "Radar", "Радар" },
            { "Semtex grenade", "Граната с семтексом" },
            { "Silver fulminate crystal", "Кристалл гремучего серебра" },
            { "Small O2 tank", "Малый баллон O2" },
            { "Sniper rifle", "Снайперская винтовка" },
            { "Solid bat", "Крепкая бита" },
            { "Spöökbox", "Спукбокс" },
            { "Tranquilizer gun", "Транквилизатор" },
        };

        internal static readonly Dictionary<string, string> Categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Weapons", "Оружие" },
            { "Consumables", "Расходники" },
            { "Equipables", "Снаряжение" },
            { "Explosives", "Взрывчатка" },
            { "Bell upgrades", "Улучшения колокола" },
            { "Artifacts", "Артефакты" },
        };

        /// <summary>
        /// Matched with exact case, and only after Categories has failed in HoverText.
        /// </summary>
        internal static readonly Dictionary<string, string> HoverTexts = new Dictionary<string, string>
        {
            { "Ascend", "Подняться" },
            { "Descend", "Спуститься" },
            { "Open", "Открыть" },
            { "Close", "Закрыть" },
        };

        /// <summary>
        /// Keys are the upper-case English tab names that SettingsTabCreated reads. It uses
        /// TryGetValue, so misses are not logged.
        /// </summary>
        internal static readonly Dictionary<string, string> SettingsTabs = new Dictionary<string, string>
        {
            { "GRAPHICS", "ГРАФИКА" },
            { "AUDIO", "ЗВУК" },
            { "MOUSEKEYBOARD", "МЫШЬ И КЛАВИАТУРА" },
            { "MATCHMAKING", "ПОДБОР ИГРЫ" },
            { "MODS", "МОДЫ" },
            { "CONTROLLER", "ГЕЙМПАД" },
            { "MODDED", "ДРУГИЕ МОДЫ" },
        };

        internal static readonly Dictionary<string, string> Tooltips = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Play", "Играть" },
            { "Select Track", "Выбрать трек" },
        };

        // Настройки модов (Спукбокс, Дополнительные POV, CapsulePath) - переводятся по их названию.
        internal static readonly Dictionary<string, string> Settings = new Dictionary<string, string>
        {
            { "Push", "Толкнуть" },
            { "Kill Key", "Самоубийство" },
            { "Ragdoll", "Упасть (рэгдолл)" },
            { "Drop Equipable Item", "Снять снаряжение" },
            { "Face Color applies to suit", "Цвет лица применяется к костюму" },
            { "[CapsulePath] Hide path in camera footage", "[CapsulePath] Скрывать путь на записи камеры" },
            { "[CapsulePath] Recalculate path key", "[CapsulePath] Клавиша пересчёта пути" },
            { "[CapsulePath] Show on-screen status", "[CapsulePath] Показывать статус на экране" },
            { "[CapsulePath] Toggle path key", "[CapsulePath] Клавиша показа пути" },
            { "[Spöökbox] Infinite battery (Host)", "[Spöökbox] Бесконечная батарея (хост)" },
            { "[Spöökbox] Let BigSlap hear the tunes (Host)", "[Spöökbox] Бигслэп слышит музыку (хост)" },
            { "[Spöökbox] Local volume", "[Spöökbox] Громкость у себя" },
            { "[Spöökbox] Open music folder", "[Spöökbox] Открыть папку с музыкой" },
            { "[Spöökbox] Price (Host)", "[Spöökbox] Цена (хост)" },
            { "[Spöökbox] Reload music", "[Spöökbox] Перезагрузить музыку" },
            { "[Spöökbox] Volume Down Key", "[Spöökbox] Клавиша «тише»" },
            { "[Spöökbox] Volume Up Key", "[Spöökbox] Клавиша «громче»" },
            { "[ContentPOVs] Match camera color to player's visor color", "[ContentPOVs] Цвет камеры как у визора игрока" },
            { "[ContentPOVs] Show user's name while hovering over camera", "[ContentPOVs] Показывать владельца при наведении на камеру" },
            { "[ContentPOVs] Display the camera's owner at the bottom right of recordings", "[ContentPOVs] Ник владельца в правом нижнем углу записи" },
            { "[ContentPOVs] Divide camera views between all players", "[ContentPOVs] Делить просмотры между всеми игроками" },
            { "[ContentPOVs] Only owner can pickup camera", "[ContentPOVs] Камеру может взять только владелец" },
            { "[ContentPOVs] Only owner can pickup broken camera", "[ContentPOVs] Сломанную камеру может взять только владелец" },
            { "[ContentPOVs] Let anyone pickup the cameras of dead players (but not record)", "[ContentPOVs] Камеры погибших может взять любой (но не снимать)" },
            { "[ContentPOVs] Allow recording with dead players' cameras\n\n(Requires above setting)", "[ContentPOVs] Разрешить снимать камерами погибших\n\n(нужна настройка выше)" },
            {
                "[ContentPOVs] Player view influence.\n\n(Requires above setting. 0 = regular views, 100 = divide views equally between all players)",
                "[ContentPOVs] Доля просмотров игрока.\n\n(нужна настройка выше; 0 = обычные просмотры, 100 = поровну между всеми)"
            },
        };

        /// <summary>
        /// Strings already logged, in this session or in earlier ones through LoadUntranslated.
        /// Uses default case-sensitive comparison, so each distinct string is appended at most
        /// once.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();

        /// <summary>
        /// Each line counts as logged by its text before the first " = ", or the whole line if
        /// there is none. "\n" sequences are turned back into newlines to match the escaping in
        /// LogUntranslated. For example, "A\nB = " is recorded as "A" + newline + "B".
        /// </summary>
        internal static void LoadUntranslated(string path)
        {
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path, System.Text.Encoding.UTF8))
            {
                int sep = line.IndexOf(" = ", StringComparison.Ordinal);
                string text = sep < 0 ? line : line.Substring(0, sep);
                logged.Add(text.Replace("\\n", "\n"));
            }
        }

        /// <summary>
        /// A missing file is created with only a comment header, and nothing is loaded. Later lines
        /// with the same English key replace earlier ones.
        /// </summary>
        internal static void LoadUserFile(string path)
        {
            if (!File.Exists(path))
            {
                File.WriteAllText(path,
                    "# Свои переводы: \"English = Русский\", по одной строке. Перекрывают встроенные.\n" +
                    "# Непереведённые строки, которые мод встретил в игре, записываются в " +
                    "IxreRel.RussianFix.untranslated.txt\n",
                    System.Text.Encoding.UTF8);
                return;
            }
            int loaded = 0;
            foreach (string rawLine in File.ReadAllLines(path, System.Text.Encoding.UTF8))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int sep = line.IndexOf(" = ", StringComparison.Ordinal);
                // If no " = " is found, the line is skipped. A line copied unchanged from the
                // untranslated file, such as "Foo = ", is trimmed to "Foo =" and so is skipped
                // too.
                if (sep <= 0) continue;
                string english = line.Substring(0, sep).Trim().Replace("\\n", "\n");
                // sep + 3 skips the three characters of " = ".
                string russian = line.Substring(sep + 3).Trim().Replace("\\n", "\n");
                Items[english] = russian;
                Tooltips[english] = russian;
                Settings[english] = russian;
                loaded++;
            }
            RussianFixPlugin.Logger.LogInfo($"Loaded {loaded} user translations");
        }

        /// <summary>
        /// russian is null on a miss, and the miss is logged before false is returned.
        /// </summary>
        internal static bool TryTranslate(Dictionary<string, string> table, string english, out string russian)
        {
            if (table.TryGetValue(english, out russian)) return true;
            LogUntranslated(english);
            return false;
        }

        // Строки на результатах уже переведены другими модами - их тоже не логируем.
        private static void LogUntranslated(string english)
        {
            // Blank strings, strings already in logged, and strings that contain Cyrillic are not
            // written. logged.Add runs before the Cyrillic check, so Cyrillic strings end up in
            // the set as well.
            if (string.IsNullOrWhiteSpace(english) || !logged.Add(english) || IsRussian(english)) return;
            try
            {
                // Newlines are escaped so each entry fits on one line, in the format
                // LoadUntranslated and the user file expect. Only IOException is caught.
                File.AppendAllText(RussianFixPlugin.UntranslatedPath,
                    english.Replace("\n", "\\n") + " = \n", System.Text.Encoding.UTF8);
            }
            catch (IOException) { /* лог без важности */ }
        }

        /// <summary>
        /// The range 'А'–'я' covers the basic Cyrillic capital and lowercase letters, U+0410 to
        /// U+044F. 'Ё' and 'ё' fall outside it.
        /// </summary>
        private static bool IsRussian(string s)
        {
            foreach (char c in s)
                if (c >= 'А' && c <= 'я') return true;
            return false;
        }
    }
}

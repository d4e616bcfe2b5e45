/*
 * Checks the plugin that shows the game in Russian. It covers item names, tooltips, hover and shop
 * texts, other mods' settings, tabs and screens, and Cyrillic font fallbacks. Each check runs
 * inside Game.InRussian, and the same calls made outside it must keep the English text. Users can
 * add translations in ru.txt, and texts that have no translation are recorded in untranslated.txt.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using RussianFix;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests;

public class RussianFixTests : GameTest
{
    /// <summary>
    /// Both the user translation file and the file of misses live in the BepInEx config folder
    /// under the plugin's name prefix.
    /// </summary>
    private static string ConfigPath(string file) => Path.Combine(BepInEx.Paths.ConfigPath, "IxreRel.RussianFix." + file);

    private static TextMeshProUGUI Text() => new GameObject("Text").AddComponent<TextMeshProUGUI>();

    /// <summary>
    /// Flattens each tooltip into its key text followed by its info, in order.
    /// </summary>
    private static string[] TooltipTexts(Item item) =>
        item.GetTootipData().Cast<ItemKeyTooltip>().SelectMany(t => new[] { t.m_text, t.m_info }).ToArray();

    [Fact]
    public void ItemNames()
    {
        Item medkit = new() { name = "Medkit", displayName = "Medkit" }, flashlight = new() { name = "Flashlight", displayName = "Flashlight" };
        // Outside Russian, the shop name stays in English.
        Assert.Equal("Medkit", new ShopItem(medkit).DisplayName);
        Game.InRussian(() =>
        {
            Assert.Equal("Аптечка", medkit.GetLocalizedDisplayName());
            Assert.Equal("Аптечка", new ShopItem(medkit).DisplayName);
            Assert.Equal("Фонарик", flashlight.GetLocalizedDisplayName());
            Assert.Equal("Фонарик", new ShopItem(flashlight).DisplayName);
        });
    }

    [Fact]
    public void Tooltips()
    {
        var item = new Item { name = "Boombox" };
        item.tooltips.Add(new ItemKeyTooltip("{key} Play", "Play the music"));
        item.tooltips.Add(new ItemKeyTooltip("{key} Juggle", "Juggle it"));
        Assert.Equal(new[] { "{key} Play", "Play the music", "{key} Juggle", "Juggle it" }, TooltipTexts(item));
        // A translated key text drops its info line, leaving null. A key with no translation keeps
        // both of its texts unchanged.
        Game.InRussian(() => Assert.Equal(new[] { "{key} Играть", null, "{key} Juggle", "Juggle it" }, TooltipTexts(item)));
    }

    [Fact]
    public void HoverTexts()
    {
        var ui = new GameObject("UI").AddComponent<InteractionUI>();
        ui.m_text = Text();
        string Hover(string text)
        {
            ui.SetData(text);
            return ui.m_text.text;
        }
        Assert.Equal("Alex's Camera", Hover("Alex's Camera"));
        // A possessive camera name becomes Камера: owner. Only the final 's Camera is taken off,
        // so Jo's's Camera keeps Jo's as the owner. Unknown texts such as Jump pass through
        // unchanged.
        Game.InRussian(() => Assert.Equal(
            new[] { "Взять камеру", "Взять сломанную камеру", "Камера: Alex", "Сломанная камера: Alex", "Камера: Jo's", "Оружие", "Подняться", "Спуститься", "Открыть", "Закрыть", "Jump" },
            new[] { "Pickup Camera", "Pickup Broken Camera", "Alex's Camera", "Alex's Broken Camera", "Jo's's Camera", "Weapons", "Ascend", "Descend", "Open", "Close", "Jump" }.Select(Hover)));
    }

    [Fact]
    public void ShopCategories()
    {
        var button = new GameObject("Button").AddComponent<ShopInteractibleCategory>();
        var screen = new GameObject("Screen").AddComponent<ShopViewScreen>();
        button.m_CategoryText = Text();
        screen.m_CurrentCategoryNameText = Text();
        screen.m_CurrentCategory = "Bell upgrades";
        Game.InRussian(() =>
        {
            button.Setup("Explosives");
            screen.UpdateViewScreen();
        });
        // Both the button text and its hover text are translated. The current category heading is
        // shown in upper case.
        Assert.Equal(("Взрывчатка", "Взрывчатка"), (button.m_CategoryText.text, button.hoverText));
        Assert.Equal("УЛУЧШЕНИЯ КОЛОКОЛА", screen.m_CurrentCategoryNameText.text);
        // Outside Russian, Setup gives the English category again.
        button.Setup("Explosives");
        Assert.Equal("Explosives", button.m_CategoryText.text);
    }

    [Fact]
    public void SettingNamesOfOtherAddOns()
    {
        // The startup log reports two translated setting names from other mods.
        Assert.Contains("[Info: RussianFix] Translating 2 modded setting names", File.ReadAllText(Game.LogPath));
        var setting = new Spookbox.Settings.LocalVolumeSetting();
        Assert.Equal("[Spöökbox] Local volume", setting.GetDisplayName());
        // The mod's bracket prefix is kept, and only the setting name after it is translated.
        Game.InRussian(() => Assert.Equal("[Spöökbox] Громкость у себя", setting.GetDisplayName()));
        // A setting whose name comes from its abstract base class.
        IExposedSetting price = new Spookbox.Settings.PriceSetting();
        Game.InRussian(() => Assert.Equal("[Spöökbox] Цена (хост)", price.GetDisplayName()));
    }

    [Fact]
    public void UserTranslationsAndMisses()
    {
        // A fresh ru.txt holds just two comment lines.
        string[] comments = File.ReadAllLines(ConfigPath("ru.txt"));
        Assert.Equal(2, comments.Length);
        Assert.All(comments, line => Assert.StartsWith("#", line));
        var radar = new Item { name = "Radar item", displayName = "Radar" };
        radar.tooltips.Add(new ItemKeyTooltip("{key} Sing"));
        radar.tooltips.Add(new ItemKeyTooltip("{key} Dance"));
        Game.InRussian(() =>
        {
            // Reading the tooltips twice must still record each miss only once.
            TooltipTexts(radar);
            TooltipTexts(radar);
        });
        string[] Misses() => File.ReadAllLines(ConfigPath("untranslated.txt")).Where(l => l is "Sing = " or "Dance = ").ToArray();
        // Misses are recorded as lines of the form text = with the right side left empty.
        Assert.Equal(new[] { "Sing = ", "Dance = " }, Misses());

        File.AppendAllLines(ConfigPath("ru.txt"), new[] { "Radar = Мой радар", "Dance = Танцевать" });
        ((HashSet<string>)AccessTools.Field(AccessTools.TypeByName("RussianFix.Translations"), "logged").GetValue(null)).Clear();
        Game.Restart<RussianFixPlugin>("IxreRel.RussianFix");
        radar.tooltips[0] = new ItemKeyTooltip("{key} Sing");
        radar.tooltips[1] = new ItemKeyTooltip("{key} Dance");
        Game.InRussian(() =>
        {
            // User entries apply to display names and to tooltip keys. A translated key's info
            // becomes null, as it does with built-in entries.
            Assert.Equal("Мой радар", radar.GetLocalizedDisplayName());
            Assert.Equal(new[] { "{key} Sing", null, "{key} Танцевать", null }, TooltipTexts(radar));
        });
        // Sing misses again, yet the file still has a single line per text. Dance's line stays
        // even though Dance now has a translation.
        Assert.Equal(new[] { "Sing = ", "Dance = " }, Misses());
    }

    [Fact]
    public void CyrillicFontsBecomeFallbacks()
    {
        var cyrillic = new TMP_FontAsset { name = "Cyrillic font", characters = "ЖжЯя" };
        var latin = new TMP_FontAsset { name = "Latin font", characters = "Aa" };
        long mark = Game.Mark();
        SceneManager.LoadScene("SurfaceScene");
        SceneManager.LoadScene("FactoryScene");
        // Loading two scenes adds the font that has Cyrillic letters exactly once and never adds
        // the Latin-only font.
        Assert.Single(TMP_Settings.fallbackFontAssets, cyrillic);
        Assert.DoesNotContain(latin, TMP_Settings.fallbackFontAssets);
        Assert.Contains("Added 1 Cyrillic fallback fonts: Cyrillic font", Game.LogSince(mark));
        Object.Destroy(cyrillic);
    }

    [Fact]
    public void MusicBoxLines()
    {
        var volume = new Spookbox.Entries.VolumeEntry();
        var tracks = new Spookbox.Entries.TrackEntry();
        Assert.Equal(("Volume 40%", "No Tracks Found :["), (volume.GetString(), tracks.GetString()));
        // In Russian the volume word starts in lower case.
        Game.InRussian(() => Assert.Equal(("громкость 40%", "Треков нет :["), (volume.GetString(), tracks.GetString())));
    }

    [Fact]
    public void SettingsTabs()
    {
        ContentSettings.API.Settings.UI.SettingsTab modded = null;
        // A tab created as MODDED is renamed, and both the English and the Russian name find the
        // same tab. Other tabs keep their names.
        Game.InRussian(() => modded = ContentSettings.API.Settings.UI.SettingsNavigation.Create("MODDED"));
        Assert.Equal("ДРУГИЕ МОДЫ", modded.Name);
        foreach (string name in new[] { "MODDED", "ДРУГИЕ МОДЫ" })
        {
            Assert.True(ContentSettings.API.SettingsLoader.HasTab(name));
            Assert.True(ContentSettings.API.SettingsLoader.TryGetTab(name, out var found));
            Assert.Same(modded, found);
        }
        Assert.Equal("EXTRAS", ContentSettings.API.Settings.UI.SettingsNavigation.Create("EXTRAS").Name);
    }

    [Fact]
    public void MapScreenTexts()
    {
        var root = new GameObject("Map screen").AddComponent<RegionsExpanded.MapScreenVisualRoot>();
        TMP_Text Child(bool shown, string text = "")
        {
            var t = Text();
            t.text = text;
            t.transform.SetParent(root.transform);
            t.gameObject.SetActive(shown);
            return t;
        }
        root.title = Child(true);
        root.maxDepth = Child(true);
        Child(true, "Region: Factory");
        // Each page is a tuple of label, depth text, day count and depth 300. Only the 1-day page
        // is active, but inactive children are still read below.
        foreach (int days in new[] { 1, 3, 5, 11, 21 }) root.pages.Add((Child(days == 1), Child(days == 1), days, 300));
        var coordinator = root.gameObject.AddComponent<RegionsExpanded.MapScreenVisualCoordinator>();
        // Texts come in child order: title, max depth, the region line, then a label and a depth
        // text for each page.
        string[] Texts() => root.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToArray();

        coordinator.RefreshAll();
        Assert.Contains("SELECT IN 3 DAYS", Texts());
        Game.InRussian(() =>
        {
            coordinator.RefreshAll();
            coordinator.RefreshMaxDepth();
        });
        // The Russian day word follows the number: 1 and 21 take ДЕНЬ, 3 takes ДНЯ, 5 and 11 take
        // ДНЕЙ. Depth texts only get the unit м, and the region line is left untouched.
        Assert.Equal(new[] { "ВЫБОР КАРТЫ", "Макс. глубина: 300 м", "Region: Factory",
            "ВЫБОР ЧЕРЕЗ 1 ДЕНЬ", "Depth 300 м", "ВЫБОР ЧЕРЕЗ 3 ДНЯ", "Depth 300 м", "ВЫБОР ЧЕРЕЗ 5 ДНЕЙ", "Depth 300 м",
            "ВЫБОР ЧЕРЕЗ 11 ДНЕЙ", "Depth 300 м", "ВЫБОР ЧЕРЕЗ 21 ДЕНЬ", "Depth 300 м" }, Texts());
        Object.Destroy(root.gameObject);
    }
}

// Stand-in for the ContentSettings add-on (another author's plugin): the tabs of the settings menu.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ContentSettings.API.Settings.UI;

namespace ContentSettings.API.Settings.UI
{
    public class SettingsTab
    {
        public string Name { get; set; }
    }

    public static class SettingsNavigation
    {
        /// <summary>Makes a tab of the settings menu, held by the loader under the name it was made with.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SettingsTab Create(string name)
        {
            var tab = new SettingsTab { Name = name };
            SettingsLoader.Tabs[name] = tab;
            return tab;
        }
    }
}

namespace ContentSettings.API
{
    public static class SettingsLoader
    {
        internal static readonly Dictionary<string, SettingsTab> Tabs = new Dictionary<string, SettingsTab>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetTab(string tab, out SettingsTab settingsTab) => Tabs.TryGetValue(tab, out settingsTab);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasTab(string tab) => Tabs.ContainsKey(tab);
    }
}

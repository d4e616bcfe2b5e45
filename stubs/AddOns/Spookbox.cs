// Stand-in for the Spöökbox add-on (another author's plugin): one of its settings in the game's menu.
using System.Runtime.CompilerServices;

namespace Spookbox.Settings
{
    public class LocalVolumeSetting : IExposedSetting
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDisplayName() => "[Spöökbox] Local volume";
    }
}

// Stand-in for the Spöökbox add-on (another author's plugin): two of its settings in the game's menu and
// the lines of its music box's screen.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Spookbox.Settings
{
    public class LocalVolumeSetting : IExposedSetting
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDisplayName() => "[Spöökbox] Local volume";
    }

    public abstract class HostSetting : IExposedSetting
    {
        protected abstract string Name { get; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDisplayName() => $"[Spöökbox] {Name} (Host)";
    }

    public class PriceSetting : HostSetting
    {
        protected override string Name => "Price";
    }
}

namespace Spookbox.Entries
{
    public class VolumeEntry
    {
        public float volume = 0.4f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetString() => $"Volume {Mathf.RoundToInt(volume * 100f)}%";
    }

    public class TrackEntry
    {
        public string[] tracks = new string[0];
        public int current;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetString() => tracks.Length == 0 ? "No Tracks Found :[" : tracks[current];
    }
}

// Stand-in for the RegionsExpanded add-on (another author's plugin): its map selection screen, whose English
// texts it writes into the screen's texts on every refresh.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace RegionsExpanded
{
    /// <summary>The map screen: its title, the max depth line and a page per map, shown or hidden.</summary>
    public class MapScreenVisualRoot : MonoBehaviour
    {
        public TMP_Text title;
        public TMP_Text maxDepth;
        public List<(TMP_Text prompt, TMP_Text depth, int days, int meters)> pages = new List<(TMP_Text, TMP_Text, int, int)>();
    }

    public class MapScreenVisualCoordinator : MonoBehaviour
    {
        public int maxDepthMeters = 300;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshAll()
        {
            foreach (MapScreenVisualRoot root in FindObjectsOfType(typeof(MapScreenVisualRoot)))
            {
                root.title.text = "MAP SELECTION";
                foreach (var (prompt, depth, days, meters) in root.pages)
                {
                    prompt.text = days == 1 ? "SELECT IN 1 DAY" : $"SELECT IN {days} DAYS";
                    depth.text = $"Depth {meters}m";
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshMaxDepth()
        {
            foreach (MapScreenVisualRoot root in FindObjectsOfType(typeof(MapScreenVisualRoot)))
                root.maxDepth.text = $"Max depth: {maxDepthMeters} meters";
        }
    }
}

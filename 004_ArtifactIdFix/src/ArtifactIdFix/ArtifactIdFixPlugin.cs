/*
 * Moves artifact content carried by items onto ids that neither the prop database nor generated
 * content events use, then makes id lookups return those artifacts. Two Harmony prefixes do this:
 * one runs before an artifact event's id is read, the other before the id-to-event lookup. Both
 * call EnsureFixed first, which rebuilds the id map only when the count of non-null items changes.
 * The lookup prefix answers mapped ids itself and lets the original method handle all other ids.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using DefaultNamespace.ContentEvents;
using HarmonyLib;
using Zorro.Core;

namespace ArtifactIdFix
{
    [ContentWarningPlugin("IxreRel.ArtifactIdFix", "1.0.0", false)]
    [BepInPlugin("IxreRel.ArtifactIdFix", "ArtifactIdFix", "1.0.0")]
    public class ArtifactIdFixPlugin: BaseUnityPlugin
    {
        internal static ManualLogSource Logger { get; private set; } = null;
        private static readonly Dictionary<ushort, PropContent> modded = new Dictionary<ushort, PropContent>();
        /// <summary>
        /// A count is never negative, so the first EnsureFixed call always scans.
        /// </summary>
        private static int checkedItems = -1;
        private const ushort FirstFreeId = 1900;

        private void Awake()
        {
            Logger = base.Logger;
            // Patches only the Harmony-attributed methods declared in this class.
            new Harmony("IxreRel.ArtifactIdFix").CreateClassProcessor(typeof(ArtifactIdFixPlugin)).Patch();
            Logger.LogInfo($"ArtifactIdFix 1.0.0 has loaded!");
        }

        private static void EnsureFixed()
        {
            var items = SingletonAsset<ItemDatabase>.Instance.Objects.Where(i => i != null).ToList();
            if (items.Count == checkedItems) return;
            checkedItems = items.Count;
            modded.Clear();

            var props = new HashSet<PropContent>(SingletonAsset<PropContentDatabase>.Instance.Objects
                .Where(c => c != null));
            var taken = new HashSet<ushort>(props.Select(c => c.id));

            // Ordering by item id keeps the assignment of new ids in the same order on every
            // rebuild.
            foreach (var item in items.Where(i => i.content != null).OrderBy(i => i.id))
            {
                var c = item.content;
                if (props.Contains(c) || !c.isArtifact) continue;

                var id = c.id;
                if (taken.Contains(id) || id >= 2000
                    || ContentEventIDMapper.GetContentEventGenerated(id) != null)
                {
                    // The search counts up from 1900: if 1900 and 1901 are taken, the content gets
                    // 1902.
                    id = FirstFreeId;
                    while (taken.Contains(id) || ContentEventIDMapper.GetContentEventGenerated(id) != null) id++;
                    Logger.LogInfo($"{item.displayName}: content id {c.id} belongs to another prop, using {id}");
                    c.id = id;
                }
                // Marking the id as taken stops a later item from getting the same id.
                taken.Add(id);
                modded[id] = c;
            }
        }

        [HarmonyPatch(typeof(ArtifactContentEvent), "GetID")]
        [HarmonyPrefix]
        private static void BeforeWritingArtifact() => EnsureFixed();

        [HarmonyPatch(typeof(ContentEventIDMapper), "GetContentEvent")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool ReadModdedArtifact(ushort id, ref ContentEvent __result)
        {
            EnsureFixed();
            // Returning true runs the original lookup; returning false skips it and keeps the
            // event set here.
            if (!modded.TryGetValue(id, out var c)) return true;
            __result = new ArtifactContentEvent { content = c };
            return false;
        }
    }
}

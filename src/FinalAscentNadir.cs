using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The build of the Void (the Nadir stretch): its version choices, seeded alike on every client or
    /// taken from the host's package, and the gate that lets only this build clear the Void's own steps.
    /// While a root is generated it is isolated (its active siblings on the way up are switched off) and
    /// the parts that must survive (camp fires, networked objects, the mod's own pieces) keep the steps
    /// above them from clearing.
    /// </summary>
    internal static class FinalAscentNadir
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>The choices made (or received): variant group path to the chosen variant's name.</summary>
        private static readonly SortedDictionary<string, string> Chosen = new SortedDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Set while a host's package is unpacked: choices come from its lines, not from the seed.</summary>
        private static bool _receiving;

        /// <summary>Whether the gate is open: the Void's own steps may clear while it is.</summary>
        internal static bool Open { get; private set; }

        /// <summary>Opens or closes the gate.</summary>
        internal static void Gate(bool open)
        {
            Open = open;
        }

        /// <summary>The choices as package lines "group=variant", in ordinal order.</summary>
        internal static IEnumerable<string> Choices
        {
            get
            {
                foreach (KeyValuePair<string, string> pair in Chosen)
                    yield return pair.Key + "=" + pair.Value;
            }
        }

        /// <summary>A host's package is being unpacked: its choice lines replace this client's own.</summary>
        internal static void Receiving()
        {
            _receiving = true;
            Chosen.Clear();
        }

        /// <summary>One choice line of a package ("group=variant"); a line without '=' is logged and skipped.</summary>
        internal static void ApplyLine(string line)
        {
            int eq = line != null ? line.IndexOf('=') : -1;
            if (eq <= 0)
            {
                Plugin.Log.LogWarning(Tag + " Void: choice line '" + line + "' unreadable in the package.");
                return;
            }
            Chosen[line.Substring(0, eq)] = line.Substring(eq + 1);
        }

        /// <summary>
        /// Chooses the versions under a root: of each group of sibling variants (BiomeVariant children of
        /// one parent) one is switched on and the others off. The pick is the received one, else seeded by
        /// the run's seed and the group's path, so every client picks the same.
        /// </summary>
        internal static void Choose(GameObject root)
        {
            if (root == null) return;
            var groups = new SortedDictionary<string, List<Transform>>(StringComparer.Ordinal);
            foreach (BiomeVariant variant in root.GetComponentsInChildren<BiomeVariant>(true))
            {
                Transform parent = variant.transform.parent;
                if (parent == null) continue;
                string key = FinalAscentGeneration.PathOf(parent);
                if (!groups.TryGetValue(key, out List<Transform> list)) groups[key] = list = new List<Transform>();
                if (!list.Contains(variant.transform)) list.Add(variant.transform);
            }
            foreach (KeyValuePair<string, List<Transform>> group in groups)
            {
                List<Transform> list = group.Value;
                if (list.Count < 2) continue;
                list.Sort((a, b) => string.CompareOrdinal(a.name, b.name) != 0 ? string.CompareOrdinal(a.name, b.name) : a.GetSiblingIndex().CompareTo(b.GetSiblingIndex()));
                Transform pick = null;
                if (Chosen.TryGetValue(group.Key, out string name))
                    pick = list.Find(t => t.name == name);
                if (pick == null)
                {
                    if (_receiving)
                        Plugin.Log.LogWarning(Tag + " Void: no received choice for '" + group.Key + "', choosing here.");
                    uint seed = (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("void|" + group.Key));
                    pick = list[Mathf.Min(list.Count - 1, (int)(FinalAscentSummitScree.Roll(seed, 0) * list.Count))];
                }
                foreach (Transform one in list) one.gameObject.SetActive(one == pick);
                Chosen[group.Key] = pick.name;
            }
        }

        /// <summary>
        /// Switches off every active sibling along the way from a root up to its scene root, so only the
        /// root's own tree takes part in the generation; what was switched off is added to the list.
        /// </summary>
        internal static void Isolate(GameObject root, List<GameObject> disabled)
        {
            if (root == null) return;
            for (Transform at = root.transform; at.parent != null; at = at.parent)
            {
                Transform parent = at.parent;
                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform sibling = parent.GetChild(i);
                    if (sibling == at || !sibling.gameObject.activeSelf) continue;
                    // The plug-in's own objects keep running.
                    if (sibling.GetComponentInChildren<Plugin>(true) != null) continue;
                    sibling.gameObject.SetActive(false);
                    disabled?.Add(sibling.gameObject);
                }
            }
        }

        /// <summary>Switches back on what <see cref="Isolate"/> switched off.</summary>
        internal static void Restore(List<GameObject> disabled)
        {
            if (disabled == null) return;
            for (int i = disabled.Count - 1; i >= 0; i--)
                if (disabled[i] != null) disabled[i].SetActive(true);
            disabled.Clear();
        }

        /// <summary>The parts of a root that must survive its generation: camp fires, networked objects and the mod's own pieces.</summary>
        internal static List<Transform> Precious(GameObject root)
        {
            var keep = new List<Transform>();
            if (root == null) return keep;
            var seen = new HashSet<Transform>();
            foreach (Campfire fire in root.GetComponentsInChildren<Campfire>(true))
                if (seen.Add(fire.transform)) keep.Add(fire.transform);
            foreach (PhotonView view in root.GetComponentsInChildren<PhotonView>(true))
                if (seen.Add(view.transform)) keep.Add(view.transform);
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("FA_", StringComparison.Ordinal) && seen.Add(t)) keep.Add(t);
            return keep;
        }

        /// <summary>Every transform from each precious part up to the root, both included: the way to what must survive.</summary>
        internal static HashSet<Transform> Ancestry(IEnumerable<Transform> precious, GameObject root)
        {
            var way = new HashSet<Transform>();
            if (precious == null || root == null) return way;
            Transform top = root.transform;
            foreach (Transform part in precious)
            {
                if (part == null || !part.IsChildOf(top)) continue;
                for (Transform at = part; at != null; at = at.parent)
                {
                    if (!way.Add(at)) break;
                    if (at == top) break;
                }
            }
            return way;
        }

        /// <summary>
        /// Builds the Void: isolated, its versions chosen, its own steps run (those on the way to what must
        /// survive left alone) with the gate open; everything is put back afterwards, also when stopped.
        /// </summary>
        internal static IEnumerator Build()
        {
            GameObject root = FinalAscentVoid.Find();
            if (root == null)
            {
                Plugin.Log.LogInfo(Tag + " Void: none in this scene - nothing to build.");
                _receiving = false;
                yield break;
            }
            if (!_receiving) Chosen.Clear();
            bool wasActive = root.activeSelf;
            var disabled = new List<GameObject>();
            Gate(true);
            try
            {
                root.SetActive(true);
                Isolate(root, disabled);
                HashSet<Transform> keep = Ancestry(Precious(root), root);
                try { Choose(root); }
                catch (Exception e) { Plugin.Log.LogError(Tag + " Void: version choice in '" + root.name + "' failed: " + e); }
                foreach (object step in FinalAscentFrames.Through(FinalAscentGeneration.RunVoid(root.transform, keep, false)))
                    yield return step;
            }
            finally
            {
                Restore(disabled);
                root.SetActive(wasActive);
                Gate(false);
                _receiving = false;
                Physics.SyncTransforms();
            }
            Plugin.Log.LogInfo(Tag + " Void built: " + Chosen.Count.ToString(CultureInfo.InvariantCulture) + " version choice(s).");
        }
    }
}

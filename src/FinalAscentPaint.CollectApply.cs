using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Photon.Pun;
using UnityEngine;

// Colors do not belong to the level file. They are materials, and a material is an asset
// that the game loads from somewhere: a theme, a shelf of rock materials, a prop
// (berrybush, willow, palm) that may simply not be placed now. The IMAGE only remembers
// the renderers of THIS level, and writes down wherever a material differs from its own
// default. The guest looks the name up in the same places and drops what it finds
// neither on a placed renderer nor on any shelf.

namespace TrueFinalAscent
{
    internal static class FinalAscentPaint
    {
        private const string Tag = "[FinalAscent]"; // same tag everywhere in the mod, so one grep sees it all.

        private static Dictionary<string, Material> _shelf;
        private static int _painted;
        private static int _missing;

        // Before/Changed/RootNames/BareNames are replaced with fresh, empty collections.
        internal static void Release()
        {
            // Fresh collections are created rather than cleared, so every reference into the old
            // ones is released at once.
            Changed = new();
            Before = new();
            RootNames = new();
            BareNames = new();
        }

        // Lets a renderer that is going away drop out of the snapshot.
        internal static void Forget(Renderer one) => Before.Remove(one);

        // Records every renderer's materials before the generation steps start; Collect()
        // compares against this afterwards.
        internal static void Snapshot()
        {
            Before.Clear();
            Changed.Clear();
            foreach (MeshRenderer one in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (one == null)
                {
                    continue;
                }
                // The array is a copy, so later reassignment by the steps does not alter what is
                // stored here.
                Before[one] = one.sharedMaterials;
            }
            Plugin.Detail($"{Tag}   Paint: {Before.Count} renderers snapshotted before the steps.");
        }

        // prefab name -> the material names it arrives with.
        private static Dictionary<string, HashSet<string>> PrefabPaint()
        {
            Dictionary<string, HashSet<string>> table = new();
            // Only the first template with a given name is read. A later spawner's prop with the
            // same name is skipped.
            foreach (PropSpawner one in Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (one == null || one.props == null)
                {
                    continue;
                }
                foreach (GameObject prop in one.props)
                {
                    if (prop == null || table.ContainsKey(prop.name))
                    {
                        continue;
                    }
                    HashSet<string> names = new();
                    foreach (Renderer renderer in prop.GetComponentsInChildren<Renderer>(true))
                    {
                        if (renderer == null)
                        {
                            continue;
                        }
                        foreach (Material one_ in renderer.sharedMaterials)
                        {
                            if (one_ != null)
                            {
                                // Stored bare, to match the bare names CollectNamed compares
                                // against.
                                names.Add(Bare(one_));
                            }
                        }
                    }
                    table[prop.name] = names;
                }
            }
            return table;
        }

        // A clone is named X(Clone) wherever the prop sits in the hierarchy, so the name is the
        // only lead. An unknown clone returns null - never guessed, never a default.
        private static string CloneRootName(Transform leaf)
        {
            // Renderers that share a root find it cached here instead of climbing again.
            RootWalk.Clear();
            string name_ = null;
            for (Transform one = leaf; one != null; one = one.parent)
            {
                // A cached answer, including a cached null, ends the climb. Every transform walked
                // so far inherits it, so each chain is climbed at most once per Collect.
                if (RootNames.TryGetValue(one.GetInstanceID(), out name_))
                {
                    break;
                }
                RootWalk.Add(one);
                string here = one.name;
                if (!here.EndsWith("(Clone)", System.StringComparison.Ordinal))
                {
                    continue;
                }
                // "(Clone)" is 7 characters, so "Jungle_Thorns(Clone)" yields "Jungle_Thorns". An
                // ordinal EndsWith keeps culture rules from matching other spellings.
                name_ = here.Substring(0, here.Length - 7);
                break;
            }
            // A null is cached too: transforms with no clone ancestor are remembered as unknown,
            // not searched again.
            foreach (Transform one in RootWalk)
            {
                RootNames[one.GetInstanceID()] = name_;
            }
            return name_;
        }

        internal static void Collect()
        {
            Changed.Clear();
            // Without a Snapshot there is nothing to compare against, so Changed stays empty and
            // Pack writes no rows.
            if (Before.Count == 0)
            {
                return;
            }
            // The Naming guard must be lowered even if collection throws, hence the finally.
            // Caches are cleared there for the same reason.
            FinalAscentDelivery.Naming(true);
            try
            {
                CollectNamed();
            }
            finally
            {
                FinalAscentDelivery.Naming(false);
                // Both are reset: a cache must not serve a rebuilt stage.
                BareNames.Clear();
                RootNames.Clear();
            }
        }

        private static void CollectNamed()
        {
            Dictionary<string, HashSet<string>> byPrefab = PrefabPaint();
            int materials = 0;
            int renderers = 0;
            // Colorblind variants are the GAME's settings, read on each machine - host and
            // guest answer differently, so sending the name would make the game recolor the
            // guest's stage with the host's setting.
            MeshRenderer[] placed = Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            Transform hold = FinalAscentStartCamp.Holder; // never painted.

            foreach (MeshRenderer one in placed)
            {
                // Renderers absent from the snapshot were created by the steps. They have no
                // "before", so they are compared against their prefab's own material names
                // instead.
                if (one == null || Before.ContainsKey(one))
                {
                    continue;
                }
                string prefab = CloneRootName(one.transform);
                // The start and foot camp checks come last because they are the costliest: IsChildOf climbs
                // the hierarchy.
                if (prefab == null || !byPrefab.TryGetValue(prefab, out HashSet<string> defaults) || defaults.Count == 0 || OnStartCamp(one.transform, hold)
                    || FinalAscentStartCamp.OnFoot(one.transform))
                {
                    continue; // unknown, or the table knows nothing worth comparing.
                }
                Material[] now = one.sharedMaterials;
                List<KeyValuePair<int, string>> slots = null;
                for (int i = 0; i < now.Length; i++)
                {
                    if (now[i] == null)
                    {
                        continue;
                    }
                    string name = Bare(now[i]);
                    // A material the template already carries is not a change, even if it sits in
                    // a different slot.
                    if (defaults.Contains(name) || name.IndexOf("Colorblind", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue; // the template's own color is no version difference.
                    }
                    slots ??= new List<KeyValuePair<int, string>>(2);
                    slots.Add(new KeyValuePair<int, string>(i, name));
                    materials++;
                }
                if (slots != null)
                {
                    renderers++;
                    Changed.Add(new KeyValuePair<string, List<KeyValuePair<int, string>>>(FinalAscentDelivery.ScenePathOf(one.transform), slots));
                }
            }

            Plugin.Log.LogInfo($"{Tag} Prop paint: {renderers} renderers wear a material " +
                $"their template does not know ({byPrefab.Count} templates checked).");

            // Everything that existed before the steps: compare against the snapshot.
            foreach (KeyValuePair<Renderer, Material[]> one in Before)
            {
                Renderer renderer = one.Key;
                if (renderer == null || OnStartCamp(renderer.transform, hold))
                {
                    continue;
                }
                Material[] then = one.Value;
                Material[] now = renderer.sharedMaterials;
                List<KeyValuePair<int, string>> slots = null;
                // Only slots present both before and now are compared. Slots that were added or
                // dropped are ignored, and a null array on either side counts as length 0.
                for (int i = 0, n = Mathf.Min(then?.Length ?? 0, now?.Length ?? 0); i < n; i++)
                {
                    // Same reference means untouched. A slot emptied to null is never sent, since
                    // the guest could not resolve it.
                    if (then[i] == now[i] || now[i] == null || now[i].name.IndexOf("Colorblind", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    if (then[i] != null && then[i].name.IndexOf("Colorblind", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    // "Rock (Instance)" and "Rock" count as the same colour, so a runtime copy of
                    // an unchanged material is not shipped.
                    if (Bare(then[i]) == Bare(now[i])) // differ by instance only.
                    {
                        continue;
                    }
                    slots ??= new List<KeyValuePair<int, string>>(2);
                    // The bare name is sent because the guest's Resolve also tries the name with "
                    // (Instance)" appended.
                    slots.Add(new KeyValuePair<int, string>(i, Bare(now[i])));
                    materials++;
                }
                if (slots != null)
                {
                    Changed.Add(new KeyValuePair<string, List<KeyValuePair<int, string>>>(FinalAscentDelivery.ScenePathOf(renderer.transform), slots));
                }
            }
            // Clearing here drops the renderer references, so destroyed objects are not kept alive
            // until the next Snapshot.
            Before.Clear(); // nothing reads them after this.
            Plugin.Log.LogInfo($"{Tag} Version paint: {Changed.Count} renderers with {materials} " +
                "changed materials - these now travel in the island package. Without them the guest keeps " +
                "the default colors, because the material steps run only on the host.");
        }

        // The start camp is never painted from the image.
        private static bool OnStartCamp(Transform part, Transform camp) => camp != null && part.IsChildOf(camp);

        // Compact wire form when a chain run declares scales; otherwise the explicit per-row form.
        private static bool Compact => FinalAscentBuilder.ChainBuild && FinalAscentChain.HasScale(FinalAscentChain.Run);

        // Returns the renderer count, so the caller's log line stays the image record.
        internal static int Pack(StringBuilder text)
        {
            // The compact form is used only when there is something to encode. An empty Changed
            // writes nothing either way and returns 0.
            if (Compact && Changed.Count > 0)
            {
                PackCompact(text);
                return Changed.Count;
            }
            foreach (KeyValuePair<string, List<KeyValuePair<int, string>>> one in Changed)
            {
                // Plain row example: "%Level/Rock_3|0:RockMoss|2:Bark\n", meaning slot index, then
                // material name, per pair.
                text.Append('%').Append(one.Key);
                foreach (KeyValuePair<int, string> slot in one.Value)
                {
                    text.Append('|').Append(slot.Key).Append(':').Append(Safe(slot.Value));
                }
                text.Append('\n');
            }
            return Changed.Count;
        }

        private static void PackCompact(StringBuilder text)
        {
            Stopwatch step = Stopwatch.StartNew();
            int from = text.Length;
            // Each row's value is its slot list as one string, so renderers with identical changes
            // share a value the codec can store once.
            List<KeyValuePair<string, string>> rows = new(Changed.Count); // (path, value) in row order - indices are the codec's business.
            StringBuilder sig = new(64);
            foreach (KeyValuePair<string, List<KeyValuePair<int, string>>> one in Changed)
            {
                sig.Length = 0;
                foreach (KeyValuePair<int, string> slot in one.Value)
                {
                    if (sig.Length > 0) sig.Append('|');
                    sig.Append(slot.Key).Append(':').Append(Safe(slot.Value));
                }
                rows.Add(new KeyValuePair<string, string>(one.Key, sig.ToString()));
            }
            FinalAscentPaintRows.Counts counts = FinalAscentPaintRows.Encode(rows, text);
            Plugin.Log.LogInfo($"{Tag} Paint rows (compact): {counts.Rows} renderers as {counts.Values} values, {counts.Patterns} patterns, {counts.Groups} groups, " +
                $"{counts.Parents} instance rows, {counts.Plain} plain rows; {(text.Length - from) / 1024} K chars in {step.ElapsedMilliseconds} ms.");
        }

        /// <summary>
        /// Null gives "-", so a slot that was null before and holds a material now compares as
        /// different.
        /// </summary>
        private static string Bare(Material one)
        {
            if (one == null)
            {
                return "-";
            }
            // A shared material keeps its name: cache the stripped name per instance.
            int id = one.GetInstanceID();
            // Cached by instance id: a name changed afterwards would not be seen until the cache
            // is cleared.
            if (!BareNames.TryGetValue(id, out string name))
            {
                name = one.name.Replace(" (Instance)", string.Empty);
                BareNames[id] = name;
            }
            return name;
        }

        private static string Safe(string name)
        {
            // '|' and ':' separate slots in a row, '%' opens one (as the path), a line ends it.
            return string.IsNullOrEmpty(name) ? "-" : name.Replace('|', '_').Replace(':', '_').Replace('\n', ' ');
        }

        // Diagnosing only: which material the watched prop templates arrive with, and where
        // their spawner sits.
        internal static void ProbeVariantPrefabs()
        {
            if (!Plugin.Diagnosing)
            {
                return;
            }
            string[] claimed = { "Jungle_Willow_Big", "Jungle_PalmTree_Crook", "berrybush Variant", "Jungle_Thorns", "RockFinal" };
            Plugin.Detail($"{Tag} TEMPLATE PROBE (role: {(PhotonNetwork.IsMasterClient ? "HOST" : "GUEST")})");
            foreach (PropSpawner one in Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (one == null || one.props == null)
                {
                    continue;
                }
                foreach (GameObject prop in one.props)
                {
                    if (prop == null)
                    {
                        continue;
                    }
                    string name = prop.name;
                    bool watched = false;
                    foreach (string claim in claimed)
                    {
                        if (name == claim)
                        {
                            watched = true; break;
                        }
                    }
                    if (!watched)
                    {
                        continue;
                    }
                    string material = "-";
                    Renderer first = prop.GetComponentInChildren<Renderer>(true);
                    if (first != null && first.sharedMaterial != null)
                    {
                        material = Bare(first.sharedMaterial);
                    }
                    Plugin.Detail($"{Tag}   '{name}' -> material '{material}', spawner {FinalAscentDelivery.ScenePathOf(one.transform)}");
                }
            }
        }

        internal static void BeginApply()
        {
            // The guard is raised around the WHOLE application and dropped in EndApply.
            FinalAscentDelivery.Finding(true);
            _painted = 0;
            _missing = 0;
            Unknown.Clear();
            _shelf = null;
            // A fresh Reader per application, so state from the previous image cannot carry over
            // into this one.
            _rows = new FinalAscentPaintRows.Reader();
            SlotsByValue.Clear();
        }

        // Plain rows go by as the image carries them. Compact rows are held apart: one
        // value can ride thousands of renderers, so its slots are parsed only once.
        internal static int ApplyLine(string line)
        {
            Expanded.Clear();
            if (_rows.Read(line, Expanded))
            {
                foreach (KeyValuePair<string, int> one in Expanded)
                {
                    // Cached by value index. Indices belong to the current Reader, which is why
                    // BeginApply and EndApply reset both together.
                    if (!SlotsByValue.TryGetValue(one.Value, out List<KeyValuePair<int, string>> matched))
                    {
                        string tail = _rows.TailOf(one.Value);
                        // A value with no tail applies an empty slot list, which leaves the
                        // renderer unchanged and uncounted.
                        matched = tail != null ? Slots(tail.Split('|'), 0) : new List<KeyValuePair<int, string>>();
                        SlotsByValue[one.Value] = matched;
                    }
                    ApplyTo(one.Key, matched);
                }
                return Expanded.Count;
            }
            // f[0] is the path part. The slot pairs follow from f[1] on.
            string[] f = line.Split('|');
            if (f.Length < 2)
            {
                return 1;
            }
            ApplyTo(f[0], Slots(f, 1));
            return 1;
        }

        private static List<KeyValuePair<int, string>> Slots(string[] f, int from)
        {
            List<KeyValuePair<int, string>> matched = new(f.Length - from);
            for (int i = from; i < f.Length; i++)
            {
                int colon = f[i].IndexOf(':');
                // colon > 0 rejects an empty index. Entries whose index is not an integer are
                // dropped silently.
                if (colon > 0 && int.TryParse(f[i].Substring(0, colon), out int slot))
                {
                    matched.Add(new KeyValuePair<int, string>(slot, f[i].Substring(colon + 1)));
                }
            }
            return matched;
        }

        private static void ApplyTo(string path, List<KeyValuePair<int, string>> slots)
        {
            // A path missing on this machine counts as not found. It does not stop the rest of the
            // line.
            Transform hit = FinalAscentDelivery.FindByPathCached(path);
            if (hit == null)
            {
                _missing++;
                return;
            }
            // A missing renderer is counted as not found, not as a version change.
            Renderer target = hit.GetComponent<Renderer>();
            if (target == null)
            {
                _missing++;
                return;
            }
            // sharedMaterials returns a copy, so edits only take effect through the single
            // assignment below.
            Material[] slotted = target.sharedMaterials;
            bool hasChanges = false;
            foreach (KeyValuePair<int, string> change in slots)
            {
                int at = change.Key;
                // Indices from the host may exceed this renderer's slot count. Those are skipped
                // rather than growing the array.
                if (at < 0 || at >= slotted.Length)
                {
                    continue;
                }
                string name = change.Value;
                Material wanted = Resolve(name);
                if (wanted == null)
                {
                    Unknown.Add(name); // count once per name, report together at the end.
                }
                else if (slotted[at] != wanted)
                {
                    slotted[at] = wanted;
                    hasChanges = true;
                }
            }
            if (hasChanges)
            {
                target.sharedMaterials = slotted;
                _painted++;
            }
        }

        internal static void EndApply(int lines)
        {
            // The guard is lowered before the early return, so an image without paint still
            // releases it.
            FinalAscentDelivery.Finding(false);
            _shelf = null;
            _rows = new FinalAscentPaintRows.Reader();
            SlotsByValue.Clear();
            Expanded.Clear();
            if (lines == 0)
            {
                return; // image without paint data: keep whatever the generation set.
            }
            Plugin.Log.LogInfo($"{Tag} Paint from the image: {_painted} of {lines} renderers " +
                $"recolored, {_missing} not found" +
                (Unknown.Count > 0 ? $", {Unknown.Count} unknown materials ({string.Join(", ", new List<string>(Unknown).ToArray(), 0, Mathf.Min(4, Unknown.Count))})." : "."));
            if (Unknown.Count > 0)
            {
                Plugin.Log.LogWarning($"{Tag} Unknown materials mean: the host assigned something that " +
                    "occurs nowhere in this scene. Then the shelf is missing a source - look in FinalAscentPaint.Shelf().");
            }
        }

        private static Material Resolve(string name)
        {
            // The shelf is built lazily once per application and dropped at Begin/End, so it
            // reflects the scene at that time.
            _shelf ??= Shelf();
            return _shelf.TryGetValue(name, out Material one) ? one
                 : _shelf.TryGetValue(name + " (Instance)", out Material instance) ? instance
                 : null;
        }

        // Everywhere a material is born and could end up on a renderer: theme sets (all of
        // them, independent of rarity), the rock shelf, what is already placed here, and
        // whatever else is loaded in memory.
        private static Dictionary<string, Material> Shelf()
        {
            // Sources are added in priority order and the first name wins. Theme materials beat
            // rock, rock beats placed, and placed beats memory.
            Dictionary<string, Material> shelf = new();
            int themes = 0;
            foreach (ChildMaterialSwapper one in Object.FindObjectsByType<ChildMaterialSwapper>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (one == null || one.themes == null) continue;
                foreach (ThemeWithRarity theme in one.themes)
                {
                    if (theme == null || theme.mats == null) continue;
                    themes++;
                    foreach (Material mat in theme.mats)
                    {
                        if (mat != null && !shelf.ContainsKey(mat.name))
                        {
                            shelf[mat.name] = mat; // first one wins; names identify swaps, not instances.
                        }
                    }
                }
            }
            int rockShelf = 0;
            foreach (RockMaterialSwapper one in Object.FindObjectsByType<RockMaterialSwapper>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (one == null || one.mat == null) continue;
                rockShelf++;
                if (!shelf.ContainsKey(one.mat.name))
                {
                    shelf[one.mat.name] = one.mat;
                }
                // Both the full and the bare name are entered, so a "(Instance)" copy is reachable
                // by its bare name.
                string swap = Bare(one.mat);
                if (!shelf.ContainsKey(swap))
                {
                    shelf[swap] = one.mat;
                }
            }
            int placed = 0;
            foreach (MeshRenderer one in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (one == null) continue;
                foreach (Material mat in one.sharedMaterials)
                {
                    if (mat == null) continue;
                    if (!shelf.ContainsKey(mat.name))
                    {
                        shelf[mat.name] = mat;
                        placed++;
                    }
                    string swap = Bare(mat);
                    if (!shelf.ContainsKey(swap))
                    {
                        shelf[swap] = mat;
                    }
                }
            }
            // Resources.FindObjectsOfTypeAll is the generic "name is alive anywhere in memory"
            // source, not a hardcoded list.
            int memory = 0;
            // Includes unloaded and hidden assets, covering props that are not placed in this
            // level right now.
            foreach (Material one in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (one == null)
                {
                    continue;
                }
                string swap = Bare(one);
                if (!shelf.ContainsKey(one.name))
                {
                    shelf[one.name] = one;
                    memory++;
                }
                if (!shelf.ContainsKey(swap))
                {
                    shelf[swap] = one;
                }
            }
            Plugin.Detail($"{Tag}   Material shelf: {shelf.Count} names ({themes} themes " +
                $"checked, {rockShelf} rock painters, {placed} from placed " +
                $"renderers, {memory} more from memory).");
            return shelf;
        }

        private static Dictionary<Renderer, Material[]> Before = new();
        private static List<KeyValuePair<string, List<KeyValuePair<int, string>>>> Changed = new();
        private static Dictionary<int, string> RootNames = new(); // instance id -> clone root name (or null).
#pragma warning disable RCS1163 // one shared walk list across renderers.
        private static readonly List<Transform> RootWalk = new();
#pragma warning restore RCS1163
        private static Dictionary<int, string> BareNames = new(); // instance id -> material core name.
        private static readonly HashSet<string> Unknown = new();
        private static FinalAscentPaintRows.Reader _rows = new();
        private static readonly Dictionary<int, List<KeyValuePair<int, string>>> SlotsByValue = new();
        private static readonly List<KeyValuePair<string, int>> Expanded = new();
    }
}

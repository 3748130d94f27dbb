using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// Segments, spawns and campfires of the stage terrain: the summit camp's luggage,
    /// campfire stocking, summit and root spawners, and the sorting and clearing of the
    /// loot left behind when the host moves on.
    internal static partial class FinalAscentSegments
    {
        /// Places the summit camp's rucksacks around a campfire copy and returns how many stand.
        private static int CloneLuggage(GameObject campfireClone, GameObject kilnTerrain,
                                        Vector3 campfire, List<Vector3> taken, SpawnPool pool,
                                        CampSeat seat)
        {
            Transform camp = FindCampfireLuggage();
            // When a camp spawner's group exists it is copied. Otherwise bags are rolled from the
            // list, and only that path uses camper and a non-zero roll.
            PropSpawner list = camp == null ? CampLuggageList() : null;
            Transform group = camp != null ? camp : (list != null ? list.transform : null);
            string camper = camp == null ? PlainPath(campfireClone.transform) : null;
            Vector3[] offsets = seat.Bags;
            List<string> names = new List<string>();
            int home = 0;
            for (int i = 0; i < offsets.Length; i++)
            {
                Vector3 ground = FinalAscentBuilder.FindFlatSpot(
                    kilnTerrain, campfire, offsets[i], taken, 3f, seat.After);
                uint roll = camp == null ? CampBagRoll(camper, i) : 0u;
                GameObject bag = camp != null
                    ? PlaceGroup<Luggage>(camp, ground, campfireClone, "FA_KilnSummitLuggage" + i, 0f)
                    : PlaceRolled(list, ground, campfireClone, "FA_KilnSummitLuggage" + i, roll);
                if (bag == null) continue;
                if (!Uncurse(bag, group))
                {
                    // A luggage with no curse-free stock of its own is skipped
                    UnityEngine.Object.DestroyImmediate(bag);
                    continue;
                }
                // Ground-stock bags are upright and pool-registered like the ones around the fire
                if (!RestLikeCrate(bag, ground, seat.Hidden))
                    LieFlat(bag, ground);
                FromPool(bag, pool);
                Luggage contents = bag.GetComponentInChildren<Luggage>(true);
                // The roll prints as 8 hex digits, and it is 0 for copied groups.
                names.Add((contents != null ? FinalAscentNames.Plain(contents.name) : "-") + " (roll " + roll.ToString("X8") + ")");
                // Only bags that exist after the curse swap count toward the returned number.
                home++;
            }
            if (camp != null)
            {
                Luggage c = camp.GetComponentInChildren<Luggage>(true);
                Plugin.Log.LogInfo(Tag + " Summit luggage: " + home + " from '" +
                                   camp.parent.name + "/" + camp.name +
                                   "' (" + (c != null ? FinalAscentNames.Plain(c.name) : "-") + ").");
            }
            else if (home > 0)
            {
                Plugin.Log.LogInfo(Tag + " Summit luggage: " + home + " rolled from the list of '" +
                                   (list != null ? FinalAscentNames.Plain(list.transform.parent.name) + "/" + FinalAscentNames.Plain(list.name)
                                       : "Resources") + "' (no camp spawner ran this build) at '" + camper + "': " + string.Join(", ", names) + ".");
            }
            else
            {
                Plugin.Log.LogWarning(Tag + "   No luggage found at an ordinary campfire.");
            }
            foreach (Luggage l in campfireClone.GetComponentsInChildren<Luggage>(true))
                Plugin.Detail(Tag + "   Luggage '" + l.name + "' at " + FinalAscentBuilder.Fmt(l.transform.position) + ", " +
                              "visible=" + l.gameObject.activeInHierarchy + ", " +
                              "Renderer=" + l.GetComponentsInChildren<Renderer>(true).Length);
            return home;
        }

        /// Makes one copy of a group and drops it on the spot with fresh view IDs and its own
        /// name. The template is switched off while it is copied, so the copy is not active
        /// before it is where it belongs.
        internal static GameObject PlaceGroup<T>(Transform group, Vector3 ground, GameObject parent,
                                                 string name, float sink = 0f)
            where T : Component
        {
            T anchor = ((Component)group).GetComponentInChildren<T>(true);
            float measured = anchor != null ? FinalAscentBuilder.HeightAboveGround(anchor.gameObject) : 0f;
            // A gap above 3 is taken as a failed measurement and replaced by 0. A measured 2.4
            // keeps 2.4, while a measured 5 sets the copy on the ground.
            float rise = measured <= 3f ? measured : 0f;
            if (!Mathf.Approximately(rise, measured))
                Plugin.Detail(Tag + "   '" + name + "': measured gap " + measured.ToString("F1") +
                              " is implausible, " + rise.ToString("F1") + " used.");
            // sink lowers the spot under the anchor's resting height. Rise 0.5 with sink 0.2 puts
            // the anchor 0.3 above the ground.
            Vector3 where = ground + Vector3.up * (rise - sink);
            bool wasLive = group.gameObject.activeSelf;
            // Switching the template off first makes the copy inactive at birth, so its Awake and
            // OnEnable wait until it is placed. wasLive holds the template's own state so it can
            // be put back.
            group.gameObject.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(group.gameObject, where, group.rotation);
            FreshViewIDs(clone);
            FinalAscentNames.Unbrand(clone);
            group.gameObject.SetActive(wasLive);
            clone.name = name;
            T here = clone.GetComponentInChildren<T>(true);
            if (here != null)
            {
                // Moves the whole copy so the anchor, not the group's root, lands on the spot.
                Vector3 off = where - here.transform.position;
                clone.transform.position += off;
                if (off.sqrMagnitude > 1f)
                    Plugin.Detail(Tag + "   '" + name + "' adjusted by " + FinalAscentBuilder.Fmt(off) + ".");
                // A copy born inactive (template level off) shows nothing and takes no Update(),
                // so the levels above the anchor are woken.
                int woken = 0;
                // The copy has no parent yet, so this walk goes up to and through the copy's own
                // root.
                for (Transform up = here.transform;
                     up != null && up != clone.transform.parent;
                     up = up.parent)
                    if (!up.gameObject.activeSelf)
                    {
                        up.gameObject.SetActive(true);
                        woken++;
                    }
                // Statue levels switched off inside the anchor are shown as well
                foreach (Transform level in here.transform.GetComponentsInChildren<Transform>(true))
                    if (!level.gameObject.activeSelf &&
                        level.name.IndexOf("statue", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        level.gameObject.SetActive(true);
                        woken++;
                        Plugin.Log.LogInfo(Tag + " '" + name + "': '" + level.name + "' was off - shown.");
                    }
                if (woken > 0)
                    Plugin.Detail(Tag + "   '" + name + "': " + woken + " inactive levels enabled.");
            }
            FreshViewIDs(clone);
            clone.transform.SetParent(parent.transform, true);
            clone.SetActive(true);
            // Checked once the copy is live, in case the template's state moved during the
            // copying.
            if (group.gameObject.activeSelf != wasLive)
            {
                group.gameObject.SetActive(wasLive);
                Plugin.Log.LogWarning(Tag + "   Template '" + group.name + "' changed during copying - reset.");
            }
            Plugin.Detail(Tag + "   Template '" + group.name + "' still stands at " +
                          FinalAscentBuilder.Fmt(group.position) + ", visible=" + group.gameObject.activeInHierarchy + ".");
            return clone;
        }

        /// An Ancient Luggage is cursed by its script alone, curse-free stock is an ordinary one.
        private static bool IsAncient(Luggage bag) { return bag is LuggageCursed; }

        /// The plain luggage a campfire group's ordinary camps spawn in the other fires, the roll is the camp's spawner's own.
        private static Transform FindCampfireLuggage()
        {
            Transform plain = null, any = null;
            string plainKey = null, anyKey = null;
            foreach (PropSpawner spawner in UnityEngine.Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Transform t = spawner != null ? spawner.transform : null;
                if (t == null || t.parent == null) continue;                      // the map's spawner, no camp
                // Scene objects only, since prefab assets have no valid scene.
                if (!t.gameObject.scene.IsValid()) continue;
                if (!FinalAscentNames.Plain(t.name).StartsWith("LuggageSpawner", StringComparison.Ordinal)) continue;
                if (!FinalAscentNames.Plain(t.parent.name).EndsWith("_Campfire", StringComparison.Ordinal)) continue;
                Luggage[] stock = t.GetComponentsInChildren<Luggage>(true);
                if (stock.Length == 0) continue;
                string key = FinalAscentViewIDs.PathKey(t);
                // The smallest path key wins because FindObjectsSortMode.None gives no fixed
                // order, so every client picks the same spawner. Any spawner with stock counts
                // here, cursed or not.
                if (any == null || string.CompareOrdinal(key, anyKey) < 0) { any = t; anyKey = key; }
                // Only spawners with no Ancient Luggage in stock can become the plain pick. The
                // any pick is the fallback when every camp holds a cursed bag.
                if (Array.Exists(stock, IsAncient)) continue;
                if (plain == null || string.CompareOrdinal(key, plainKey) < 0) { plain = t; plainKey = key; }
            }
            return plain ?? any ?? FindCampfireGroup("LuggageSpawner", typeof(Luggage));
        }

        /// The plain luggage a campfire group's ordinary camps spawn in the other fires - the same search FindCampfireLuggage runs, without anything born in the resources.
        internal static PropSpawner CampLuggageList()
        {
            PropSpawner found = null;
            string key0 = null;
            foreach (PropSpawner spawner in UnityEngine.Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Transform t = spawner != null ? spawner.transform : null;
                if (t == null || t.parent == null) continue;
                if (!t.gameObject.scene.IsValid()) continue;
                if (!FinalAscentNames.Plain(t.name).StartsWith("LuggageSpawner", StringComparison.Ordinal)) continue;
                if (!FinalAscentNames.Plain(t.parent.name).EndsWith("_Campfire", StringComparison.Ordinal)) continue;
                // Unlike FindCampfireLuggage, a spawner with no spawned stock still counts, so its
                // list can be read before any camp spawner has run.
                string key = FinalAscentViewIDs.PathKey(t);
                if (found == null || string.CompareOrdinal(key, key0) < 0) { found = spawner; key0 = key; }
            }
            return found;
        }

        /// The luggage a spawner drops for one value from its roll, the small luggage when its list holds no plain one.
        private static GameObject RolledLuggage(PropSpawner spawner, uint roll)
        {
            GameObject[] stock = spawner == null ? null
                : spawner.overrideProps && spawner.overridePropsList != null
                    ? spawner.overridePropsList.gameObjects : spawner.props;
            var bags = new List<GameObject>();
            if (stock == null) stock = new GameObject[0];
            foreach (GameObject prop in stock)
            {
                Luggage bag = prop != null ? prop.GetComponent<Luggage>() : null;
                if (bag == null || IsAncient(bag)) continue;
                if (prop.CompareTag("Trap") || prop.name.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;   // the trap camps' shares of a shared list, the ordinary camps' spawners roll none
                bags.Add(prop);
            }
            // With no usable entry, which includes a null spawner, the small luggage from
            // Resources is used.
            if (bags.Count == 0) return Resources.Load<GameObject>("0_Items/LuggageSmall");
            // Sorted by plain name, so roll % count picks the same bag on every client whatever
            // the list order. Duplicates stay in and weight the pick. Three bags and roll
            // 0x0000000B pick index 2.
            bags.Sort((a, b) => string.CompareOrdinal(FinalAscentNames.Plain(a.name), FinalAscentNames.Plain(b.name)));
            return bags[(int)(roll % (uint)bags.Count)];
        }

        /// The roll behind one camp's rucksack, from the stable seed, the camp's path and the bag's index.
        private static uint CampBagRoll(string camp, int index)
        {
            // Depends only on the seed, the camp's plain path and the index, so clients with the
            // same seed roll the same bags. The unchecked block mixes the bits with wrapping
            // multiplication, and the shift on the uint cast fills with zeros.
            int h = FinalAscent.Seed ^ FinalAscentGeneration.StableHash("campbag|" + camp + "|" + index);
            unchecked { h = (h ^ (int)((uint)h >> 15)) * -2048144777; h ^= (int)((uint)h >> 13); }
            return (uint)h;
        }

        /// The leaf's own name and the name of each thing holding it up, plain.
        private static string PlainPath(Transform leaf)
        {
            var path = new System.Text.StringBuilder();
            for (Transform t = leaf; t != null; t = t.parent)
                path.Insert(0, FinalAscentNames.Plain(t.name)).Insert(0, '/');
            return path.ToString();
        }

        /// A prop from a spawner's roll under an inactive holder named for its place - the prop
        /// keeps its own rotation, turned about the up axis by the roll on top of that.
        private static GameObject PlaceRolled(PropSpawner spawner, Vector3 ground, GameObject parent, string name, uint roll)
        {
            GameObject prop = RolledLuggage(spawner, roll);
            if (prop == null) return null;
            GameObject holder = new GameObject(name);
            // The holder stays inactive until the end, so the bag's startup runs only after its
            // view IDs are cleared and castOnStart is off.
            holder.SetActive(false);
            // Parented with its local values kept, then placed in world space at the ground spot
            // with no rotation.
            holder.transform.SetParent(parent.transform, false);
            holder.transform.SetPositionAndRotation(ground, Quaternion.identity);
            // Bits 5 to 20 of the roll give the yaw in steps of 1/65536 of a turn: a field of
            // 16384 is 90 degrees. The bag pick takes roll % count from the same number.
            float yaw = (roll >> 5 & 0xffffu) / 65536f * 360f;
            GameObject bag = UnityEngine.Object.Instantiate(prop, ground,
                Quaternion.Euler(0f, yaw, 0f) * prop.transform.rotation, holder.transform);
            bag.name = FinalAscentNames.Plain(prop.name) + "(Clone)";
            FinalAscentNames.Unbrand(bag);
            FreshViewIDs(holder);
            foreach (CastToGround cast in bag.GetComponentsInChildren<CastToGround>(true))
                cast.castOnStart = false;   // the settle they run may miss the terrain corrected after it
            holder.SetActive(true);
            return holder;
        }

        /// Replaces Ancient Luggage with a curse-free one, reporting whether a replacement was
        /// found. The stock is the plain entry the group's spawner lists most often, or the
        /// small luggage when the group has no spawner.
        private static bool Uncurse(GameObject bag, Transform group)
        {
            if (bag == null) return false;
            var ancient = bag.GetComponentsInChildren<LuggageCursed>(true);
            foreach (LuggageCursed curse in ancient)
            {
                GameObject stock = PlainLuggagePrefab(group);
                if (stock == null)
                {
                    Plugin.Log.LogWarning(Tag + "   '" + bag.name + "': Ancient Luggage without a curse-free replacement - luggage dropped.");
                    return false;
                }
                Transform at = curse.transform;
                GameObject plain = UnityEngine.Object.Instantiate(stock, at.position, at.rotation, at.parent);
                plain.name = FinalAscentNames.Plain(stock.name) + "(Clone)";
                plain.transform.SetSiblingIndex(at.GetSiblingIndex());
                FinalAscentNames.Unbrand(plain);
                FreshViewIDs(plain);
                // DestroyImmediate instead of Destroy, because the caller reads the bag's Luggage
                // right after this. A deferred destroy would leave the cursed piece findable until
                // the frame ends.
                UnityEngine.Object.DestroyImmediate(curse.gameObject);
                Plugin.Log.LogInfo(Tag + " '" + bag.name + "': Ancient Luggage swapped for " + plain.name + ".");
            }
            // Also true when the bag held no Ancient Luggage at all. False is returned only when
            // no replacement prefab could be loaded.
            return true;
        }

        /// The plain luggage listed most often in a group's spawner, or the small luggage when
        /// it has none.
        private static GameObject PlainLuggagePrefab(Transform group)
        {
            PropSpawner spawner = group != null ? group.GetComponent<PropSpawner>() : null;
            GameObject[] stock = spawner == null ? null
                : spawner.overrideProps && spawner.overridePropsList != null
                    ? spawner.overridePropsList.gameObjects : spawner.props;
            GameObject best = null;
            int bestCount = 0;
            Dictionary<GameObject, int> count = new Dictionary<GameObject, int>();
            if (stock == null) stock = new GameObject[0];
            foreach (GameObject prop in stock)
            {
                Luggage bag = prop != null ? prop.GetComponent<Luggage>() : null;
                if (bag == null || IsAncient(bag)) continue;
                count.TryGetValue(prop, out int c);
                count[prop] = ++c;
                // The first counted prop always wins on c > bestCount (c is 1, bestCount 0), so
                // best is set before the tie branch reads best.name. Ties go to the ordinally
                // smaller name: a list [B, A, B, A] keeps A with a count of 2.
                if (c > bestCount || (c == bestCount && string.CompareOrdinal(prop.name, best.name) < 0))
                {
                    best = prop;
                    bestCount = c;
                }
            }
            return best != null ? best : Resources.Load<GameObject>("0_Items/LuggageSmall");
        }

        /// The first scene object under a campfire whose name starts with the prefix and that
        /// holds the given component.
        private static Transform FindCampfireGroup(string prefix, Type mustContain)
        {
            foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
            {
                // Resources.FindObjectsOfTypeAll also returns inactive objects and assets, and the
                // scene check below drops the assets. The first match is taken in whatever order
                // the engine yields.
                if (!t.name.StartsWith(prefix) || t.parent == null || !t.parent.name.EndsWith("_Campfire")) continue;
                if (!t.gameObject.scene.IsValid()) continue;
                if (mustContain != null && t.GetComponentInChildren(mustContain, true) == null) continue;
                return t;
            }
            return null;
        }

        /// Clears the view IDs on a cloned subtree, written straight to the field as well so the
        /// setter hands nothing out.
        internal static void FreshViewIDs(GameObject clone)
        {
            foreach (PhotonView view in clone.GetComponentsInChildren<PhotonView>(true))
            {
                // View ID 0 is PUN's unassigned value, so the copy gets IDs of its own instead of
                // sharing the template's.
                view.ViewID = 0;
                if (SceneViewIdField != null) SceneViewIdField.SetValue(view, 0);
            }
        }

        private static FinalAscentStage Get(Dictionary<int, FinalAscentStage> map, int key)
        {
            return map.TryGetValue(key, out FinalAscentStage stage) ? stage : null;
        }

        /// The game's own campfire spawn routine, so fuel and seats come out as on any native campfire.
        private static void StockCampfire(FinalAscentStage stage)
        {
            if (!PhotonNetwork.IsMasterClient || stage.Campfire == null) return;
            if (SpawnCampfireItemsMethod == null)
            {
                Plugin.Log.LogWarning(Tag + "   SpawnCampfireItems not found - campfire stays empty.");
                return;
            }
            // The routine is static, so it is invoked with a null target. Only the master client
            // gets this far.
            SpawnCampfireItemsMethod.Invoke(null, new object[] { stage.Campfire, false });
            FinalAscentCampfireFood.AfterStock(stage.Campfire.GetComponentInChildren<Campfire>(true));
            int spawners = stage.Campfire.GetComponentsInChildren<ISpawner>().Length;
            Plugin.Detail(Tag + "   Campfire '" + stage.Campfire.name + "' stocked (" + spawners + " spawners).");
        }

        /// The host's complete leftover list is sorted by hand: what stays with the players is
        /// kept, the rest is queued for clearing.
        private static void ClearLeftBehind()
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            if (!PhotonNetwork.IsMasterClient || map == null) return;
            List<PhotonView> left = LeftBehind(map);
            if (left == null) return;
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp();
            SortLoot(left, out int leaving, out int keptCount);
            // The list is emptied once its entries are sorted, so they are not sorted again from
            // it.
            left.Clear();
            // Timestamp ticks times 1000 over Frequency gives milliseconds.
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - ticks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            Plugin.Log.LogInfo(Tag + "   Old stage's loot sorted: " + leaving + " to remove, " + keptCount + " left with players (" + ms.ToString("0.0") + " ms).");
        }

        private static bool LootPending { get { return LootQueue.Count > 0; } }

        /// The loot a group member left behind while this client is still changing, set aside
        /// and cleared only once the change is done, so nothing under anyone's feet goes away.
        private static void HoldGroupLoot()
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            List<PhotonView> left = map != null ? LeftBehind(map) : null;
            if (left == null || left.Count == 0) return;
            // Runs on any client. The entries wait in GroupLoot until SortGroupLoot sorts them as
            // one batch.
            GroupLoot.AddRange(left);
            left.Clear();
        }

        /// Sorted as one batch, so the two clients' nearest-player checks cover every character
        /// on the mountain and their lists end up the same.
        private static void SortGroupLoot()
        {
            if (GroupLoot.Count == 0) return;
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp();
            SortLoot(GroupLoot, out int leaving, out int keptCount);
            GroupLoot.Clear();
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - ticks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            Plugin.Log.LogInfo(Tag + "   Old group's loot sorted: " + leaving + " to remove, " + keptCount + " left with players (" + ms.ToString("0.0") + " ms).");
        }

        /// What the sorting keeps: everything at a campfire, the kiln with view 55, everything
        /// around any player, and on a chain build everything near the summit.
        private static void SortLoot(List<PhotonView> views, out int queued, out int kept)
        {
            var characters = PlayerHandler.GetAllPlayerCharacters();
            queued = kept = 0;
            foreach (PhotonView view in views)
            {
                // Null views are counted as neither kept nor queued, so queued + kept can be less
                // than views.Count.
                if (view == null) continue;
                // A view is kept outright when it holds a campfire, sits under one, or is view 55
                // with "Kiln" in its name. In those cases the player distances are not checked.
                bool keep = view.GetComponentInChildren<Campfire>(true) != null
                            || view.GetComponentInParent<Campfire>() != null
                            || (view.ViewID == 55
                                && view.name.Contains("Kiln"));
                foreach (Character character in characters)
                {
                    if (keep) break;
                    // Within 60 units of any character's center keeps the view, and null
                    // characters are skipped.
                    if (character != null && Vector3.Distance(view.transform.position, character.Center) < 60f)
                        keep = true;
                }
                // On a chain build this check runs whatever the checks above decided. It keeps
                // everything within 220 units of the summit point.
                if (FinalAscentBuilder.ChainBuild && FinalAscentBuilder.SummitKeeper != null
                    && Vector3.Distance(view.transform.position,
                        FinalAscentChain.KilnSummitEntry + FinalAscentChain.PeakOffset) < 220f)
                    keep = true;
                if (keep) kept++;
                else { LootQueue.Enqueue(view); queued++; }
            }
        }

        /// One frame's slice of the clearing, on whatever frame the host is leaving on.
        private static void DrainLoot(double budgetMs)
        {
            if (LootQueue.Count == 0) return;
            // Only the master client destroys these views. A client that is no longer host drops
            // its queue and resets the counters for the next run.
            if (!PhotonNetwork.IsMasterClient)
            {
                Plugin.Log.LogInfo(Tag + "   Old stage's loot: host changed, " + LootQueue.Count + " left to the new host.");
                LootQueue.Clear();
                _lootGone = _lootSlices = 0;
                _lootMs = 0;
                return;
            }
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp();
            while (LootQueue.Count > 0)
            {
                PhotonView view = LootQueue.Dequeue();
                if (view != null)
                {
                    try { PhotonNetwork.Destroy(view); _lootGone++; }
                    catch (Exception exception)
                    {
                        Plugin.Log.LogWarning(Tag + "   Loot '" + view.name + "' could not be cleared: " + exception.Message);
                    }
                }
                // Checked after each destroy, so every call clears at least one view even when the
                // budget is already spent.
                if ((System.Diagnostics.Stopwatch.GetTimestamp() - ticks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency >= budgetMs)
                    break;
            }
            _lootMs += (System.Diagnostics.Stopwatch.GetTimestamp() - ticks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            _lootSlices++;
            if (LootQueue.Count == 0)
            {
                Plugin.Log.LogInfo(Tag + "   Old stage's loot cleared: " + _lootGone + " removed in " + _lootSlices + " slices, " + _lootMs.ToString("0.0") + " ms work.");
                _lootGone = _lootSlices = 0;
                _lootMs = 0;
            }
        }

        /// Spawns a stage's own props all at once - the scene-start selftest's use, on a
        /// mountain no player has moved on; a live change spawns them slice by slice.
        private static void SpawnStageItems(FinalAscentStage stage, bool terrainOnly = false)
        {
            StageSpawnPass pass = StageSpawnPass.Begin(stage, terrainOnly);
            if (pass == null) return;
            // An infinite budget lets a single Step spawn everything at once.
            pass.Step(double.PositiveInfinity);
            pass.Report(-1);
        }

        /// The frame-budget loop both spawners run: one slice per frame, refilled while it fits.
        internal static int RunSlice(int from, int count, double budgetMs, Func<double> elapsedMs, Action<int> one)
        {
            int i = from;
            for (; i < count; i++)
            {
                one(i);
                // The index that used up the budget has already run, so i is advanced before
                // leaving. The return value is always the next index to run. At least one index
                // runs per call while from < count, even with a budget of 0.
                if (elapsedMs() >= budgetMs) { i++; break; }
            }
            return i;
        }

        /// The budget's own arithmetic for the self test: however the budget slices fall, every
        /// index runs exactly once and in order, the whole thing in ceil(count over budget)
        /// slices (one index per slice when the budget is not positive).
        internal static List<string> SpawnSliceSelfTest()
        {
            var report = new List<string>();
            foreach (double budget in new double[] { 0, 1, 3.5, 4, 100, double.PositiveInfinity })
            {
                var seen = new List<int>();
                double clock = 0;
                int next = 0, slices = 0;
                // The 1000-slice cap ends the loop if RunSlice ever stops advancing.
                while (next < 37 && slices < 1000)
                {
                    double start = clock;
                    next = RunSlice(next, 37, budget, () => clock - start, i => { seen.Add(i); clock++; });
                    slices++;
                }
                bool inOrder = seen.Count == 37;
                for (int i = 0; inOrder && i < seen.Count; i++) inOrder = seen[i] == i;
                // The fake clock gains 1 ms per index, so a slice runs ceil(budget) indices and
                // never fewer than one. Budget 3.5 runs 4 per slice, so 37 indices take (37+3)/4 =
                // 10 slices. Budgets 0 and 1 take 37 slices, and 100 and infinity take 1.
                int expect = double.IsPositiveInfinity(budget) ? 37 : Math.Max(1, (int)Math.Ceiling(budget));
                int wantSlices = (37 + expect - 1) / expect;
                bool ok = inOrder && slices == wantSlices;
                report.Add((ok ? "ok" : "FAIL") + " spawn slices, budget " + budget + " ms: " + seen.Count +
                           "/37 in order " + inOrder + ", " + slices + " slices (want " + wantSlices + ")");
            }
            return report;
        }

        /// The campfire and dressing roots of every stage and segment, whose spawners are left
        /// alone by the extra spawning.
        private static List<Transform> CampfireRoots(MapHandler map)
        {
            var roots = new List<Transform>();
            foreach (FinalAscentStage stage in AllStages())
            {
                if (stage.Campfire != null) roots.Add(stage.Campfire.transform);
                if (stage.Dressing != null) roots.Add(stage.Dressing.transform);
            }
            if (map != null && map.segments != null)
                foreach (MapHandler.MapSegment segment in map.segments)
                {
                    GameObject camp = segment != null ? SegmentCampfireField.GetValue(segment) as GameObject : null;
                    if (camp != null) roots.Add(camp.transform);
                }
            return roots;
        }

        private static bool UnderAny(Transform at, List<Transform> roots)
        {
            for (int i = 0; i < roots.Count; i++)
                if (at.IsChildOf(roots[i])) return true;
            return false;
        }

        /// The summit's own spawners once, on the host that owns the loot they spawn, their
        /// views belong to the map that travels
        internal static void SpawnPeakItems()
        {
            if (PeakSpawned || !PhotonNetwork.IsMasterClient) return;
            // Set before the handler lookup, so a call that finds no PeakHandler still uses up the
            // single run.
            PeakSpawned = true;
            PeakHandler peak = Singleton<PeakHandler>.Instance;
            if (peak == null) return;
            int spawned = 0;
            foreach (ISpawner spawner in peak.GetComponentsInChildren<ISpawner>())
            {
                // A spawner that throws is logged and not counted in spawned.
                try { spawner.TrySpawnItems(); spawned++; }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning(Tag + "   Summit spawner " + spawner.GetType().Name + " throws: " + exception.Message);
                }
            }
            Plugin.Log.LogInfo(Tag + " TFA Builder: summit stocked (" + spawned + " spawners).");
        }

        /// A user-chosen root's own spawners, minus the ones the post-build reset already
        /// triggered from a segment's terrain part, and the decorative ones decorate campfires.
        private static int SpawnRootExtras(FinalAscentStage stage)
        {
            if (stage.Root == null) return 0;
            MapHandler map = Singleton<MapHandler>.Instance;
            List<PhotonView> loot = map != null ? LeftBehind(map) : null;
            List<Transform> decor = CampfireRoots(map);
            int triggered = 0;
            foreach (ISpawner spawner in stage.Root.GetComponentsInChildren<ISpawner>())
            {
                Component at = spawner as Component;
                // IsChildOf is also true for the root itself, so a spawner sitting on a campfire
                // root is skipped.
                if (at == null || UnderAny(at.transform, decor)) continue;
                if (stage.Terrain != null && at.transform.IsChildOf(stage.Terrain.transform)) continue;   // done this pass
                try
                {
                    List<PhotonView> left = spawner.TrySpawnItems();
                    // Views the root's spawners create join the left-behind list, so a later sort
                    // covers them too.
                    if (left != null && loot != null) loot.AddRange(left);
                    triggered++;
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning(Tag + "   Spawner " + spawner.GetType().Name + " throws: " + exception.Message);
                }
            }
            Plugin.Detail(Tag + "   TFA Builder: " + triggered + " spawners of root " + stage.Kind +
                          " outside the terrain triggered.");
            return triggered;
        }

        private static float DescentFootWallBehind { get { return Mathf.Max(18f, 28f); } }
    }
}

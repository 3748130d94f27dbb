using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Climb segments and the camps set onto them - the bridge between the chain model
    /// (<see cref="FinalAscentChain"/>) and the game. <see cref="FirstStage"/> holds the stage
    /// at the head of each segment, <see cref="VisibleStage"/> the one each segment shows;
    /// <see cref="CurrentStage"/> prefers the visible one.
    /// </summary>
    internal static partial class FinalAscentSegments
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>Whether the peak has been spawned.</summary>
        internal static bool PeakSpawned;

        /// <summary>Counts the build cycles.</summary>
        internal static int BuildGeneration;

        /// <summary>The old packing of stage keys: 64 ids per slot.</summary>
        private const int OldStride = 64;

        /// <summary>How far a statue may lean and still be turned upright.</summary>
        private const float MaxStatueTilt = 30f;

        /// <summary>How far a laid-down pack may tilt with the slope, at most.</summary>
        private const float BagTilt = 20f;

        private static GameObject _fogOrigin;
        private static int _lootGone;
        private static int _lootSlices;
        private static double _lootMs;

        /// <summary>
        /// How long one frame of spawn work may run before the next piece waits for the
        /// following frame.
        /// </summary>
        internal const double SpawnSliceMs = 5;

        internal const float SpawnWindow = 2.5f;

        private const float NadirClimbEdge = 410f;

        private const float DescentFootJoinRamp = 24f;
        private const float ShoreCampWallBehind = 24f;
        private const float DescentFootWallInside = 8f;
        private const float NadirFootWallBehind = 30f;
        private const float NadirFootWallPast = 4f;
        /// <summary>How close other statues may stand.</summary>
        private const float FootStatueNear = 40f;

        /// <summary>
        /// The statue at the side of the Caldera camp - not carried into copied camps.
        /// </summary>
        private const string CampSideStatue = "FA_CampSideStatue";

        private const float StatueClearRadius = 0.7f;
        private const float StatueClearLow = 1f;
        private const float StatueClearHigh = 2.8f;

        private const float StatueFloorStep = 2.5f;

        private const string KilnFootStatue = "Volcano/Respawn_Kiln";
        private const string CitadelFootStatue = "Gloom Temple/RespawnChest";

        private const float ShoreFireBelow = 2;
        private const float ShoreFireAbove = 6;

        private const float DescentTopRockKeep = 10;

        private const double WakeSliceMs = 8;

        private static GameObject _startCampWatched;
        private static int _exitWatch;
        private const float ExitPoll = 0.5f;
        internal const string QuietKey = "FAxq";

        private static FinalAscentStage _startRootDecided;

        private const float ShoreWallBehind = 162;

        /// <summary>The stage at the head of the given segment.</summary>
        internal static FinalAscentStage FirstOf(int segment)
        {
            return Get(FirstStage, segment);
        }

        /// <summary>
        /// The chest that runs the exit of the stage at <paramref name="segment"/> - hung
        /// under its dressing like every stage's own chest.
        /// </summary>
        internal static RespawnChest ExitChestOf(int segment)
        {
            FinalAscentStage stage = Get(FirstStage, segment);
            // Only a stage that has its own next camp and dressing has an exit chest. Inactive
            // children are searched, and the first chest found is returned.
            return stage != null && stage.NextOwnCamp && stage.Dressing != null
                ? stage.Dressing.GetComponentInChildren<RespawnChest>(true) : null;
        }

        internal static bool IsGroupExit(Campfire fire)
        {
            return fire != null && GroupExitFires.Contains(fire);
        }

        internal static bool IsTerminal(Campfire fire)
        {
            return fire != null && TerminalFires.Contains(fire);
        }

        /// <summary>The last stage along all chains.</summary>
        internal static FinalAscentStage LastStage
        {
            // The last stage is on the highest segment key, and it is null when no stage exists.
            get { FinalAscentStage last = null; foreach (FinalAscentStage stage in AllStages()) last = stage; return last; }
        }

        internal static FinalAscentStage CurrentStage
        {
            get
            {
                int segment = MapHandler.CurrentSegmentNumber;
                FinalAscentStage stage;
                // The visible stage is preferred. The result is null when neither map has the
                // segment.
                if (VisibleStage.TryGetValue(segment, out stage) && stage != null) return stage;
                FirstStage.TryGetValue(segment, out stage);
                return stage;
            }
        }

        /// <summary>Every stage in order along its chains, segments sorted by key.</summary>
        internal static IEnumerable<FinalAscentStage> AllStages()
        {
            // The keys are copied and sorted, so the walk follows the segment order rather than
            // the dictionary's order.
            List<int> keys = new List<int>(FirstStage.Keys);
            keys.Sort();
            foreach (int key in keys)
                for (FinalAscentStage stage = FirstStage[key]; stage != null; stage = stage.Next)
                    yield return stage;
        }

        /// <summary>How many ids each segment takes in a stage key.</summary>
        internal static int Stride
        {
            // A stage key is segment * Stride + chain index. The keys stay unique only while a
            // chain index is below the stride, so 1024 leaves room for repeating chains and 16 is
            // used otherwise. For example, segment 3, chain 5 with stride 16 gives key 53.
            get { return FinalAscentBuilder.ChainBuild && FinalAscentChain.Repeating ? 1024 : 16; }
        }

        // Keys read under the old packing are converted to the current stride, so campfires
        // still answer to the names the builder created.
        internal static int KeyOf(FinalAscentStage stage)
        {
            // A null stage gives the current segment's key with chain index 0.
            return stage == null ? MapHandler.CurrentSegmentNumber * Stride : stage.SegmentIndex * Stride + stage.ChainIndex;
        }

        private static int IndexOfKey(List<FinalAscentStage> all, int key)
        {
            int index = Find(all, key);
            // Keys saved under the old packing of 64 ids per segment are retried in the current
            // 1024 stride, and only when the direct lookup fails. For example, old key 130 is
            // segment 2, chain 2, and is looked up again as 2 * 1024 + 2 = 2050.
            if (index < 0 && key >= 0 && Stride == 1024)
                index = Find(all, key / OldStride * Stride + key % OldStride);
            return index;
        }

        private static int Find(List<FinalAscentStage> all, int key)
        {
            for (int i = 0; i < all.Count; i++)
                if (KeyOf(all[i]) == key) return i;
            return -1;
        }

        internal static void SetProfile(MapHandler.MapSegment segment, DayNightProfile profile)
        {
            // A null segment is ignored here, and it reads as null in the getters.
            if (segment != null) DayNightProfileField.SetValue(segment, profile);
        }

        internal static DayNightProfile ProfileOf(MapHandler.MapSegment segment)
        {
            return segment == null ? null : DayNightProfileField.GetValue(segment) as DayNightProfile;
        }

        internal static GameObject TerrainOf(MapHandler.MapSegment segment)
        {
            return segment == null ? null : SegmentParentField.GetValue(segment) as GameObject;
        }

        internal static void SetTerrain(MapHandler.MapSegment segment, GameObject terrain)
        {
            if (segment != null) SegmentParentField.SetValue(segment, terrain);
        }

        internal static GameObject CampfireOf(MapHandler.MapSegment segment)
        {
            return segment == null ? null : SegmentCampfireField.GetValue(segment) as GameObject;
        }

        /// <summary>The Caldera camp, the template the other camps are copied from.</summary>
        internal static GameObject CalderaCamp()
        {
            return CampfireOf(FinalAscentChain.SegmentOf(MapHandler.Instance, ChainKind.Caldera));
        }

        /// <summary>The Caldera camp when only the Nadir chain (and neither the Caldera nor
        /// the Kiln chain) is built, otherwise none.</summary>
        internal static GameObject KeptCalderaCamp()
        {
            // This is given only when Nadir is the only one of the three chains being built.
            return FinalAscentBuilder.ChainBuild && FinalAscentChain.Has(ChainKind.Nadir)
                && !FinalAscentChain.Has(ChainKind.Caldera) && !FinalAscentChain.Has(ChainKind.Kiln)
                ? CalderaCamp() : null;
        }

        /// <summary>Whatever camp prefab carries a campfire - the Caldera one normally, or a
        /// prop prefab of its spawners that holds the campfire.</summary>
        private static GameObject NadirCampTemplate()
        {
            GameObject camp = CalderaCamp();
            if (camp == null) return null;
            // A camp that carries its own campfire is used as it is. Otherwise the first spawner
            // prop that holds a campfire is used.
            if (camp.GetComponentInChildren<Campfire>(true) != null) return camp;
            foreach (PropSpawner spawner in camp.GetComponentsInChildren<PropSpawner>(true))
            {
                GameObject[] candidates = spawner.overrideProps && spawner.overridePropsList != null
                    ? spawner.overridePropsList.gameObjects : spawner.props;
                // A missing prop list counts as empty.
                foreach (GameObject candidate in candidates ?? new GameObject[0])
                    if (candidate != null && candidate.GetComponentInChildren<Campfire>(true) != null)
                    {
                        Plugin.Log.LogWarning("[FinalAscent]   Caldera camp without fire - Nadir camp from prefab '" + candidate.name + "' (no marshmallows).");
                        return candidate;
                    }
            }
            return null;
        }

        /// <summary>The fire of a camp, or the camp's own place when the fire cannot be found.</summary>
        internal static Vector3? FireOf(GameObject camp)
        {
            if (camp == null) return null;
            Campfire campfire = camp.GetComponentInChildren<Campfire>(true);
            return campfire != null ? campfire.transform.position : camp.transform.position;
        }

        /// <summary>The fire of the camp before the stage at <paramref name="key"/>, or none
        /// when there is no earlier stage.</summary>
        internal static Campfire EntryFireOfStage(int key)
        {
            List<FinalAscentStage> all = new List<FinalAscentStage>(AllStages());
            int index = IndexOfKey(all, key);
            // The stage before this one in the flat order may be the last one of the previous
            // segment's chain. The very first stage, or an unknown key, has no entry fire.
            return index > 0 && all[index - 1].Campfire != null
                ? all[index - 1].Campfire.GetComponentInChildren<Campfire>(true) : null;
        }

        internal static Vector3? CampOfStage(int key)
        {
            // Negative keys are turned away early and never reach the lookup.
            if (key < 0) return null;
            List<FinalAscentStage> all = new List<FinalAscentStage>(AllStages());
            int index = IndexOfKey(all, key);
            return index >= 0 ? FireOf(all[index].Campfire) : null;
        }

        internal static Vector3? EntryCampOfStage(int key)
        {
            if (key < 0) return null;
            List<FinalAscentStage> all = new List<FinalAscentStage>(AllStages());
            int index = IndexOfKey(all, key);
            return index > 0 ? FireOf(all[index - 1].Campfire) : null;
        }

        /// <summary>The stage a campfire belongs to - false for any campfire not built by
        /// this run.</summary>
        internal static bool TryGetStage(Campfire campfire, out FinalAscentStage stage)
        {
            stage = null;
            // A null campfire, or one not in the map, gives false with stage left null.
            return campfire != null && StageByCampfire.TryGetValue(campfire, out stage);
        }

        /// <summary>
        /// Clone the Caldera camp onto the Kiln summit (carrying the chest along) and place
        /// its statue and luggage. The clone hangs under its own halter object on the map.
        /// </summary>
        private static GameObject CreateKilnSummitCampfire(MapHandler map, GameObject kilnTerrain, GameObject template, SpawnPool pool,
            int kiln = -1, string name = "FA_KilnSummitCampfire", Vector3? at = null,
            CampSeat seat = null, bool upright = false)
        {
            seat = seat ?? new CampSeat();
            if (template == null)
            {
                Plugin.Log.LogError("[FinalAscent]   No template campfire in segment 3.");
                return null;
            }

            Vector3 target = (at ?? (kiln < 0 ? FinalAscentBuilder.KilnSummit() : FinalAscentBuilder.KilnSummit(kiln))) + Vector3.up * 0f;

            // Inactive holder so Campfire.Awake cannot run before the IDs below are assigned.
            GameObject birth = new GameObject("FA_CampfireBirth");
            birth.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(template, target, template.transform.rotation, birth.transform);
            clone.name = name;
            // The clone stays switched off on its own. When it later leaves the inactive holder
            // for the halter, it still does not wake.
            clone.SetActive(false);

            // The Caldera camp's side statue is not carried into a copied camp.
            Transform[] sideParts = clone.GetComponentsInChildren<Transform>(true);
            foreach (Transform part in sideParts)
                if (part != null && part.name == CampSideStatue) UnityEngine.Object.DestroyImmediate(part.gameObject);

            FinalAscentNames.Unbrand(clone);

            GameObject halter = new GameObject(name + "_Halter");
            halter.transform.SetParent(map.transform, false);
            // The world place is kept while reparenting. The clone must leave the holder before
            // the holder is destroyed, or it would be destroyed along with it.
            clone.transform.SetParent(halter.transform, true);
            UnityEngine.Object.Destroy(birth);

            // Optionally stand the camp upright, then move it so its fire sits on the target.
            Campfire campfire = clone.GetComponentInChildren<Campfire>(true);
            Vector3 fire = target;
            if (campfire != null)
            {
                if (upright)
                    clone.transform.rotation = Quaternion.FromToRotation(campfire.transform.up, Vector3.up) * clone.transform.rotation;
                clone.transform.position += fire - campfire.transform.position;
                Plugin.Detail($"{Tag}   Fire stands at {FinalAscentBuilder.Fmt(campfire.transform.position)}.");
            }
            else Plugin.Log.LogWarning("[FinalAscent]   Copy contains no Campfire component.");

            FreshViewIDs(clone);
            clone.SetActive(false);

            // The statue first, then the luggage in the spots that are left.
            var taken = new List<Vector3>();
            GameObject statue = CloneScoutStatue(map, clone, kilnTerrain, fire, taken, seat, kilnTerrain != null ? kilnTerrain.GetComponentInParent<Biome>(true) : null, "FA_KilnSummitStatue");
            int luggage = CloneLuggage(clone, kilnTerrain, fire, taken, pool, seat);
            Plugin.Log.LogInfo($"[FinalAscent] Summit campfire at {FinalAscentBuilder.Fmt(fire)}, {(statue != null ? "statue" : "NO statue")}, {luggage} luggage.");
            return clone;
        }

        /// <summary>
        /// Put a copy of a respawn statue next to the summit campfire.
        /// </summary>
        private static GameObject CloneScoutStatue(MapHandler map, GameObject campfireClone, GameObject kilnTerrain, Vector3 campfire, List<Vector3> taken, CampSeat seat, Biome own = null, string name = "FA_KilnSummitStatue")
        {
            Transform source = null;
            RespawnChest[] own_chests = own != null ? own.GetComponentsInChildren<RespawnChest>(true) : new RespawnChest[0];
            if (own_chests.Length > 0)
                source = own_chests[0].transform.parent != null ? own_chests[0].transform.parent : own_chests[0].transform;
            // Without a statue of its own biome, take the volcano biome's respawn chest with the
            // lowest path key, skipping rest parts.
            RespawnChest own_signature = null;
            string own_key = null;
            // The search runs only when the own biome gave no statue. The lowest path key by
            // ordinal order makes the pick independent of the unsorted order FindObjectsByType
            // returns.
            foreach (RespawnChest candidate in source != null ? new RespawnChest[0] : UnityEngine.Object.FindObjectsByType<RespawnChest>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (candidate != null && !FinalAscentGrow.IsRestPart(candidate.transform))
                {
                    Biome candidate_owner = candidate.GetComponentInParent<Biome>(true);
                    if (candidate_owner == null || candidate_owner.biomeType != Biome.BiomeType.Volcano) continue;
                    string path = FinalAscentViewIDs.PathKey(candidate.transform);
                    // On the first match own_key is still null, so the own_signature check must
                    // come first to skip the comparison.
                    if (own_signature == null || string.CompareOrdinal(path, own_key) < 0)
                    { own_signature = candidate; own_key = path; }
                }
            if (own_signature != null)
                source = own_signature.transform.parent != null ? own_signature.transform.parent : own_signature.transform;
            if (source == null)
            {
                source = FindCampfireGroup("Respawn_Beach", typeof(RespawnChest))
                      ?? FindCampfireGroup("Respawn_Jungle", typeof(RespawnChest))
                      ?? FindCampfireGroup("Respawn_", typeof(RespawnChest));
                Plugin.Log.LogWarning("[FinalAscent]   No statue found in the Caldera - " + (source != null ? "copying the one from the beach." : "no summit statue."));
            }
            if (source == null) return null;

            // A spot already fixed on the seat wins; otherwise a flat spot within 4 of the fire is
            // searched, avoiding the spots in taken.
            Vector3 ground = seat.StatueSpot ?? FinalAscentBuilder.FindFlatSpot(kilnTerrain, campfire, seat.Statue, taken, 4f, seat.After);
            // The template's parent, place, turn, sibling slot and active state are read before
            // placing, because placing the copy can move, destroy or switch off the template.
            Transform keptParent = source.parent;
            Vector3 keptPosition = source.position;
            Quaternion keptRotation = source.rotation;
            int keptSibling = source.GetSiblingIndex();
            bool keptActive = source.gameObject.activeInHierarchy;
            string keptName = source.name;
            GameObject narrow = PlaceGroup<RespawnChest>(source, ground, campfireClone, name, 0.25f);
            // If the template got lost or switched off while being copied, it is rebuilt
            // from the copy in its old place.
            if (narrow != null)
                if (source == null || (keptActive && !source.gameObject.activeInHierarchy))
                {
                    // Only the saved values are used here, since the source may already be gone.
                    GameObject rebuilt = UnityEngine.Object.Instantiate(narrow, keptPosition, keptRotation, keptParent);
                    rebuilt.name = "FA_CalderaStatue";
                    rebuilt.transform.SetSiblingIndex(keptSibling);
                    FreshViewIDs(rebuilt);
                    rebuilt.SetActive(true);
                    Plugin.Log.LogWarning($"[FinalAscent]   The template got lost while copying - replaced from our copy at {FinalAscentBuilder.Fmt(keptPosition)}.");
                }
            StandFreeAndStraight(narrow, ground);
            Plugin.Log.LogInfo($"[FinalAscent] Statue from '{keptName}' on ground {FinalAscentBuilder.Fmt(ground)}.");
            return narrow;
        }

        /// <summary>
        /// Tidies a cloned statue: switches off oversized parts and the fake ground cover,
        /// turns it upright when it leans only a little, and sets its lower edge onto the ground.
        /// </summary>
        private static void StandFreeAndStraight(GameObject statue, Vector3 ground)
        {
            if (statue == null) return;
            RespawnChest chest = statue.GetComponentInChildren<RespawnChest>(true);
            if (chest == null) return;

            List<string> removed = new List<string>();
            // Parts taller than five metres would stick out over the slope.
            foreach (Renderer top in statue.GetComponentsInChildren<Renderer>(true))
            {
                // Particle bounds do not follow the statue's shape, so particles are neither
                // switched off nor used for height.
                if (!top.gameObject.activeSelf || IsParticles(top)) continue;
                float height = top.bounds.size.y;
                if (height > 5)
                { top.gameObject.SetActive(false); removed.Add($"{top.name} ({height:F0} high)"); }
            }
            foreach (Transform model in statue.GetComponentsInChildren<Transform>(true))
            {
                bool plane = model.name == "Fake Ground Plane";
                // A cover cube is a sibling of the chest that has a MeshCollider and holds no
                // chest, so the chest's own branch is never switched off.
                bool cover = model.name == "Cube" && model.parent == chest.transform.parent
                             && model.GetComponent<MeshCollider>() != null
                             && model.GetComponentInChildren<RespawnChest>(true) == null;
                if ((plane || cover) && model.gameObject.activeSelf)
                { model.gameObject.SetActive(false); removed.Add(model.name); }
            }

            // Turned upright about the chest, only when it leans no more than the limit.
            Vector3 pivot = chest.transform.position;
            float tilt = Vector3.Angle(statue.transform.up, Vector3.up);
            // A statue leaning more than MaxStatueTilt is left as it stands.
            bool uprighten = tilt <= MaxStatueTilt;
            if (uprighten)
            {
                statue.transform.rotation = Quaternion.FromToRotation(statue.transform.up, Vector3.up) * statue.transform.rotation;
                // The turn pivots on the statue's own origin, which moves the chest, so the shift
                // puts the chest back where it was.
                statue.transform.position += pivot - chest.transform.position;
            }

            // The lowest visible edge goes onto the ground, sunk in by 0.75.
            float lowest = float.NaN;
            // This is measured after parts are switched off and after the turn, since both change
            // the bounds. Disabled renderers and particles are not counted.
            foreach (Renderer part in statue.GetComponentsInChildren<Renderer>(true))
            {
                if (!part.enabled || !part.gameObject.activeSelf || IsParticles(part)) continue;
                float level = part.bounds.min.y;
                lowest = float.IsNaN(lowest) ? level : Mathf.Min(lowest, level);
            }
            // With no renderer left, lowest stays NaN and the statue is not moved. For example,
            // ground 100 and lowest edge 101.2 move it by -1.95, leaving the edge at 99.25.
            if (!float.IsNaN(lowest)) statue.transform.position += Vector3.up * (ground.y - lowest - 0.75f);
            Plugin.Log.LogInfo($"[FinalAscent] Summit statue: {(removed.Count > 0 ? string.Join(" + ", removed) + " switched off" : "no pedestal found")}, " +
                               $"lower edge set to {ground.y:F1}, " + $"tilt {tilt:F0} degrees {(uprighten ? "removed" : "kept (frame)")}, height was fine.");
        }

        /// <summary>
        /// Makes a crate (one with its own <see cref="Luggage"/>) lie lid up, tilted with the
        /// ground under it up to <see cref="BagTilt"/>, and sets its bottom onto the ground.
        /// <paramref name="hidden"/> is left out of the ground rays.
        /// </summary>
        private static bool RestLikeCrate(GameObject bag, Vector3 ground, Transform hidden = null)
        {
            Luggage luggage = bag != null ? bag.GetComponentInChildren<Luggage>(true) : null;
            if (luggage == null) return false;
            Transform body = luggage.transform;

            // The crate's body bounds - what is shown first, all meshes otherwise.
            Bounds body_local;
            // Shown meshes are tried first; if none is shown, all meshes are used; with no mesh at
            // all the crate is left alone.
            if (!CrateBounds(bag.transform, body, true, out body_local) && !CrateBounds(bag.transform, body, false, out body_local)) return false;
            Vector3 pivot = body.TransformPoint(body_local.center);
            Quaternion helper_rotation = body.rotation;
            // The body is stood upright about its centre before the ground is sampled, so the
            // sample points surround the upright crate.
            Turn(bag.transform, pivot, FinalAscentGrow.RestUpright(helper_rotation, Vector3.up) * Quaternion.Inverse(helper_rotation));
            // The sample radius is 40% of the smaller footprint side, capped at 3, so at most 1.2.
            // For example, a 2 by 1.5 crate gives 0.6.
            float reach = 0.4f * Mathf.Min(body_local.size.x * body.lossyScale.x,
                                           body_local.size.z * body.lossyScale.z, 3f);
            // The ground normal averaged over the centre and four points around it.
            Vector3 raised = Vector3.zero;
            // The centre is listed twice, so its normal weighs double in the sum before
            // normalising.
            foreach (Vector3 spot in new[]
            {
                Vector3.zero,
                Vector3.zero,
                new Vector3(reach, 0, 0), new Vector3(-reach, 0, 0),
                new Vector3(0, 0,  reach), new Vector3(0, 0, -reach),
            })
            {
                if (GroundHit(pivot + spot + Vector3.up * 3f, BagTilt, hidden, out RaycastHit normal_ground))
                    raised += normal_ground.normal;
            }
            // With no ground hit, the sum is near zero and the crate stays level.
            Vector3 up = raised.sqrMagnitude < 0.01f ? Vector3.up : raised.normalized;
            float raised_by = Vector3.Angle(Vector3.up, up);
            if (raised_by > BagTilt)
                up = Vector3.Slerp(Vector3.up, up, BagTilt / raised_by).normalized;
            Turn(bag.transform, pivot, Quaternion.FromToRotation(Vector3.up, up));
            // The crate's own bottom against the ground.
            Vector3 farthest = body.TransformPoint(new Vector3(body_local.center.x, body_local.min.y, body_local.center.z));
            float tucked = ground.y - 0.05f - farthest.y;
            bag.transform.position += Vector3.up * tucked;
            Plugin.Detail($"{Tag}   '{bag.name}' lies like the supply crate: lid up, ground {raised_by:F0} degrees, set down by {tucked:F2}.");
            return true;
        }

        /// <summary>The bounds of the bag's meshes in the body's own space - only among what
        /// is shown when <paramref name="shown"/> is set. False when there is no mesh.</summary>
        private static bool CrateBounds(Transform bag, Transform body, bool shown, out Bounds local)
        {
            local = new Bounds();
            bool any = false;
            foreach (MeshFilter filter in bag.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || (shown && !IsOn(filter.transform, bag))) continue;
                Bounds mesh = filter.sharedMesh.bounds;
                // Bits 0, 1 and 2 of corner pick the x, y and z sign of the eight box corners. The
                // corners are carried into body space so the box fits the body's axes.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = mesh.center + Vector3.Scale(mesh.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 inBody = body.InverseTransformPoint(filter.transform.TransformPoint(point));
                    // The first corner seeds the bounds, so the default box at the origin is never
                    // included.
                    if (!any) { local = new Bounds(inBody, Vector3.zero); any = true; }
                    else local.Encapsulate(inBody);
                }
            }
            return any;
        }

        /// <summary>
        /// The turn a crate sits with: its body turned upright, then tilted to the given
        /// ground normal, capped at <see cref="BagTilt"/>.
        /// </summary>
        internal static Quaternion CrateTurn(GameObject bag, Vector3 up)
        {
            Luggage luggage = bag != null ? bag.GetComponentInChildren<Luggage>(true) : null;
            if (luggage == null) return Quaternion.identity;
            Vector3 body = luggage.transform.up;
            Vector3 slope = up.sqrMagnitude < 0.01f ? Vector3.up : up.normalized;
            float tilt = Vector3.Angle(Vector3.up, slope);
            if (tilt > BagTilt) slope = Vector3.Slerp(Vector3.up, slope, BagTilt / tilt).normalized;
            // The body's up is brought to world up first, then tilted to the capped slope.
            return Quaternion.FromToRotation(Vector3.up, slope) * Quaternion.FromToRotation(body, Vector3.up);
        }

        /// <summary>The nearest terrain hit straight down from <paramref name="from"/> within
        /// <paramref name="reach"/>, ignoring triggers and anything under
        /// <paramref name="hidden"/>.</summary>
        private static bool GroundHit(Vector3 from, float reach, Transform hidden, out RaycastHit ground)
        {
            ground = default(RaycastHit);
            if (hidden == null)
                return Physics.Raycast(from, Vector3.down, out ground, reach, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
            bool any = false;
            foreach (RaycastHit touch in Physics.RaycastAll(from, Vector3.down, reach, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                if (touch.collider != null && !touch.collider.transform.IsChildOf(hidden) && (!any || touch.distance < ground.distance))
                { ground = touch; any = true; }
            return any;
        }

        /// <summary>Applies a turn about an anchor - position and orientation together.</summary>
        private static void Turn(Transform what, Vector3 pivot, Quaternion turn)
        {
            // Both position and rotation turn about the pivot, so the pivot point stays fixed in
            // the world.
            what.position = pivot + turn * (what.position - pivot);
            what.rotation = turn * what.rotation;
        }

        /// <summary>
        /// Sets a luggage clone down: the lowest shown mesh point is brought to the ground
        /// height; the ground tilt and the bag's tip are only logged.
        /// </summary>
        private static void LieFlat(GameObject bag, Vector3 ground)
        {
            if (bag == null) return;
            Vector3 slope = Vector3.up;
            if (Physics.Raycast(ground + Vector3.up * 5f, Vector3.down, out RaycastHit hit, BagTilt, ~0, QueryTriggerInteraction.Ignore))
                slope = hit.normal;

            Luggage lug = bag.GetComponentInChildren<Luggage>(true);
            Vector3 pivot = lug != null ? lug.transform.position : bag.transform.position;

            float tipped = Vector3.Angle(bag.transform.up, slope);
            // Find the lowest world point over the whole bag and move everything by the
            // same amount.
            float lowest = float.NaN;
            // Only meshes shown up to the bag count. The bag moves up or down by the same amount,
            // and without a mesh it stays put.
            foreach (MeshFilter filter in bag.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || !IsOn(filter.transform, bag.transform)) continue;
                lowest = Lowest(lowest, filter.sharedMesh.bounds, filter.transform);
            }
            float raised = 0f;
            if (!float.IsNaN(lowest))
            {
                raised = ground.y - lowest;
                bag.transform.position += Vector3.up * raised;
            }
            Plugin.Detail($"{Tag}   '{bag.name}' lies flat: ground tilted by {Vector3.Angle(Vector3.up, slope):F0} degrees, " +
                          $"tipped {tipped:F0} degrees" + (Mathf.Abs(raised) > 0.01f ? $", adjusted by {raised:F2}." : ", height was fine."));
        }

        private static bool IsParticles(Renderer renderer)
        {
            // Matched by type name, so the particle module need not be referenced.
            return renderer.GetType().Name == "ParticleSystemRenderer";
        }

        /// <summary>Whether a leaf and everything up to root are all on.</summary>
        private static bool IsOn(Transform leaf, Transform root)
        {
            for (Transform node = leaf; node != null; node = node.parent)
            {
                if (!node.gameObject.activeSelf) return false;
                // The walk stops at root, so root's own parents are not checked.
                if (node == root) break;
            }
            return true;
        }

        /// <summary>The lowest of the bounds' corner points in world space.</summary>
        private static float Lowest(float sofar, Bounds local, Transform where)
        {
            Vector3 center = local.center;
            Vector3 size = local.extents;
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 pick the sign of each axis, giving all eight corners of the box.
                Vector3 point = new Vector3(center.x + ((corner & 1) == 0 ? -size.x : size.x),
                                            center.y + ((corner & 2) == 0 ? -size.y : size.y),
                                            center.z + ((corner & 4) == 0 ? -size.z : size.z));
                float level = where.TransformPoint(point).y;
                if (float.IsNaN(sofar) || level < sofar) sofar = level;
            }
            return sofar;
        }

        /// <summary>
        /// Points every luggage spawner on the bag at the given spawn pool.
        /// </summary>
        internal static void FromPool(GameObject bag, SpawnPool pool)
        {
            foreach (Luggage luggage in bag.GetComponentsInChildren<Luggage>(true))
            {
                // Every Luggage is used through its Spawner base, so all of them draw from the
                // given pool.
                Spawner spawner = luggage;
                spawner.spawnMode = Spawner.SpawnMode.Pool;
                spawner.spawnPool = pool;
            }
        }

        /// <summary>
        /// Places a camp's luggage around its fire, with no spots taken beforehand.
        /// </summary>
        internal static int AddCampLuggage(GameObject camp, GameObject terrain, Vector3 fire, SpawnPool pool)
        {
            // A null camp places nothing. A fresh list and a default seat mean no spot is reserved
            // in advance.
            return camp == null ? 0 : CloneLuggage(camp, terrain, fire, new List<Vector3>(), pool, new CampSeat());
        }
    }
}

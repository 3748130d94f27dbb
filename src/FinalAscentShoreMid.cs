/*
 * Turns each mid-chain Shore copy into its own playable block. Prepare removes or strips the
 * copied wreck, places prop deleters at the camp and along any descent, and builds a private sea
 * from tiles of the rigged ocean. ClearSpill later deletes spawned props that rest on another
 * block's ground or on the peak cap. BuildDescents then probes, on a 2 m grid, the drop from the
 * previous block's edge to this beach, and lays a rock mesh, a sand mesh and boulders down it. At
 * play time ShowSeas activates only the current stage's sea and switches the rigged wade zone off
 * while one is shown. BuildDescents, ShowSeas and HideSea look up the "FA_ShoreSea" object that
 * Prepare creates, so Prepare must run first for them to find a sea.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Peak;
using UnityEngine;
using Object = UnityEngine.Object;
using FN = TrueFinalAscent.FinalAscentNames;

namespace TrueFinalAscent
{
    // The mid-chain Shore block: a plain Shore copy whose wreck is stripped to a
    // bare camp, with its own sea in place of the rigged one and, where the
    // previous block ends higher, a built descent from that block's edge down
    // to the beach.
    internal static partial class FinalAscentShoreMid
    {
        const string Tag = "[FinalAscent]";

        /// <summary>
        /// Compared with the result of FN.Plain on each direct child of the block's terrain, so a
        /// wreck nested deeper is not found.
        /// </summary>
        const string WreckName = "crashed plane";
        /// <summary>
        /// StripWreck also uses it as the least radius a moved wreck deleter keeps.
        /// </summary>
        const float CampClear = 14f;            // radius of the camp's prop deleter
        /// <summary>
        /// SeaReachOf can widen this when the block sits lower than the rigged Shore.
        /// </summary>
        const float SeaReach = 680f;            // how far from the camp the copied sea tiles reach
        const float SummitSeaDrop = 3.75f;      // the sea sits this much lower under the summit foot's crash camp
        /// <summary>
        /// In SeaReachOf this is a distance: tiles reach at least as far horizontally as points
        /// that lie this far from the mouth height.
        /// </summary>
        const float SeaFog = 650f;
        const float SeaTileHalf = 88f;
        /// <summary>
        /// SupportOf starts its rays this far above the prop, so the prop's own base does not hide
        /// the ground under it.
        /// </summary>
        const float SpillLift = 3f;             // a prop's support is searched from this far above it
        const float SpillReach = 8f;
        const float CapClearMost = 80f;         // only pieces smaller than this count as cap pieces
        const float DescentStep = 20f;          // one deleter every 20 m along the descent
        const float DescentClear = 18f;         // each one's reach
        /// <summary>
        /// ClearDescent lowers each deleter by this rate as it moves back, so a deleter 20 m along
        /// sits 5 m lower than the anchor.
        /// </summary>
        const float BeachFall = 0.25f;          // m per m
        /// <summary>
        /// Grid spacing in metres for Plan.X/Z, the bilinear lookups and the slopes in Slope; logs
        /// multiply column counts by it to report metres.
        /// </summary>
        const float Step = 2f;                  // probe grid
        const float GridHalf = 140f;
        const float GridBack = 8f;
        const float GridBeyond = 24f;
        const float OverBeach = 0.5f;           // m, the previous ground must clear the beach this far
        const float OverCamp = 6f;
        /// <summary>
        /// EdgeOf uses it twice: as the per-row rise that marks a steep face behind the edge, and
        /// as the z span it bisects past the edge. Shape also sinks the scree top this far below
        /// the foot at the grid's sides.
        /// </summary>
        const float SteepRise = 2f;
        /// <summary>
        /// Serves as the least count of previous-ground rows behind an edge, the widest column gap
        /// Mend bridges, the half-width of Shape's averaging window and the z margin that OnScree
        /// keeps from the edge.
        /// </summary>
        const int TopRows = 3;
        const float LeastDrop = 1.2f;           // a flatter drop is no descent
        /// <summary>
        /// EdgeOf only scans rows at least this far short of the crest's z.
        /// </summary>
        const float CrestKeep = 4f;
        /// <summary>
        /// FaceAt starts its backward ray this far in front of the edge and accepts hits no more
        /// than FaceBehind behind it.
        /// </summary>
        const float FaceFront = 12f;
        const float FaceBehind = 3f;
        const float FaceStep = 2f;
        /// <summary>
        /// A column counts as hanging when its face probe stops more than this above the beach
        /// foot.
        /// </summary>
        const float HangGap = 2.5f;
        /// <summary>
        /// Each salt is XORed into the plan's seed, so every noise field below draws its own values
        /// from the same seed.
        /// </summary>
        const uint ShareSalt = 0x5D01u;
        const uint TuckSalt = 0x5D02u;
        const uint FallSalt = 0x5D03u;
        const uint LiftSalt = 0x5D04u;
        const uint ReachSalt = 0x5D05u;
        const uint DriftSalt = 0x5D06u;
        const uint RunSalt = 0x5D07u;
        const uint MeanderSalt = 0x5D08u;
        const uint CoreSalt = 0x5D09u;
        const uint RidgeSalt = 0x5D0Au;
        const uint BlockSalt = 0x5D0Bu;
        const uint GrainSalt = 0x5D0Cu;
        const uint StepSalt = 0x5D0Du;
        const uint PathBlockSalt = 0x5D0Eu;
        const uint RippleSalt = 0x5D0Fu;
        const uint BoulderSalt = 0x5D10u;
        /// <summary>
        /// Shape's tunables. Each *Var constant scales a noise term that is added to the base value
        /// of the same name.
        /// </summary>
        const float ApronShare = 0.15f;
        const float ApronShareVar = 0.45f;
        const float HangTuck = 0.1f;
        const float HangTuckVar = 0.3f;
        const float ScreeFall = 0.6f;
        const float ScreeFallVar = 0.24f;
        const float PathFall = 0.4f;
        const float PathFallVar = 0.05f;
        /// <summary>
        /// Added to each column's drop, so the talus runs on below the beach foot.
        /// </summary>
        const float ToeSink = 1.5f;
        const float PathEase = 3f;
        /// <summary>
        /// Half-width of the path lane. LaneColumn also rejects a lane column farther than this
        /// from the lane.
        /// </summary>
        const float PathCore = 4.5f;
        const float PathCoreVar = 1.5f;
        /// <summary>
        /// PathShare eases the path weight to zero over this width past the core. Support uses the
        /// same value as its ray length.
        /// </summary>
        const float PathBlend = 11f;
        const float PathMeander = 2.5f;         // amplitude of the lane's slow sway
        const float PathTuck = 0.1f;
        const float StepFall = 2.2f;
        const float StepSharp = 0.5f;
        const float ScreeRidge = 0.9f;
        const float ScreeBlock = 0.9f;
        const float ScreeGrain = 0.3f;
        const float ThinRelief = 0.35f;
        const float ThickRelief = 6f;
        /// <summary>
        /// TalusBase looks at edge columns up to this many columns (80 m) either side of the point.
        /// </summary>
        const int Spread = 40;
        /// <summary>
        /// Behind the edge the rock and sand stay this far below the previous ground, unless Lift
        /// raises the rock near the edge.
        /// </summary>
        const float Tuck = 0.3f;
        const float DrapeLift = 0.25f;
        const float DrapeLiftVar = 0.75f;
        const float DrapeReach = 2f;
        const float DrapeReachVar = 5f;
        const float SideFade = 10f;             // the edge runs fade out this close to the run's own sides
        const float DriftHigh = 0.5f;
        const float DriftHighVar = 1.8f;
        const float DriftOnPath = 0.6f;
        const float DriftRun = 6f;
        const float DriftRunVar = 14f;
        const float DriftClimb = 0.12f;
        /// <summary>
        /// Sand is laid no more than this far behind the toe.
        /// </summary>
        const float DriftBack = 12f;
        const float DriftDive = 0.4f;
        const float DiveSpan = 0.6f;
        const float DriftRipple = 0.15f;
        /// <summary>
        /// Drift heights at or below 5 cm produce no sand.
        /// </summary>
        const float Shown = 0.05f;
        /// <summary>
        /// Depth of the vertical panels that Skirt hangs under the open sides of a mesh.
        /// </summary>
        const float SkirtDepth = 6f;
        const float BoulderEvery = 9f;          // one boulder per this much edge
        const int MostBoulders = 32;            // and at most this many
        const string DescentName = "FA_ShoreDescent";
        /// <summary>
        /// Values returned by KindOf; KindOf itself writes them as the literals 0, 1 and 2.
        /// </summary>
        const int KindNone = 0;
        const int KindBeach = 1;
        const int KindPrev = 2;

        /// <summary>
        /// Case-insensitive substrings that Kept looks for in the names from a spawner up to the
        /// terrain; the entries stand as written.
        /// </summary>
        static readonly string[] SpillKeep = new[] { "Rock", "Bassalt", "Basalt", "Stone", "Luggage", "Bridge", "Rope", "Statue" };
        /// <summary>
        /// Shared by every Cast. Each Cast overwrites it, so a caller has to finish reading the
        /// hits before the next Cast; KindOf does not cast, so it can be called inside such a loop.
        /// </summary>
        static readonly RaycastHit[] HitBuffer = new RaycastHit[256];
        /// <summary>
        /// Ordinal of the stage that ShowSeas last handled. int.MinValue makes the next call run in
        /// full.
        /// </summary>
        static int _seaStage = int.MinValue;
        /// <summary>
        /// The rigged wade zone that VanillaWade finds and caches on first use.
        /// </summary>
        static WaterZone _vanillaWade;

        /// <summary>
        /// How far from the camp the copied sea tiles reach. When the block is raised, or its mouth
        /// is at least SeaFog high, the answer is SeaReach. Otherwise it is the horizontal distance
        /// at which points lie SeaFog from the mouth height, plus half a tile, but never less than
        /// SeaReach. For example, with mouth = -100: sqrt(650² - 100²) ≈ 642.3, plus 88 gives ≈
        /// 730.3 m instead of 680.
        /// </summary>
        static float SeaReachOf(ChainInstance inst)
        {
            float mouth = FinalAscentChain.VanillaExitOf(ChainKind.Shore).y + inst.Grow.y;
            return inst.Grow.y >= 0f || mouth >= SeaFog
                ? SeaReach
                : Mathf.Max(SeaReach, Mathf.Sqrt(SeaFog * SeaFog - mouth * mouth) + SeaTileHalf);
        }

        // --- the mid-chain Shore block -----------------------------

        internal static bool IsMid(ChainInstance inst) =>
            inst != null && inst.Kind == ChainKind.Shore && (inst.Index > 0 || inst.Down) &&
            inst.Owner == inst.Index && inst.Root != null && inst.Terrain != null && !inst.Flat;

        // Strips each mid Shore's wreck, clears its camp (and its descent) of
        // props and gives it its own sea.
        internal static void Prepare()
        {
            // Resets the cached stage and re-enables the rigged wade zone before any new sea is
            // built.
            ForgetSeas();
            Transform ocean = null;
            WaterZone wade = null;
            bool gotOcean = false;
            foreach (ChainInstance inst in FinalAscentChain.Instances)
                if (IsMid(inst))
                {
                    // The rigged ocean is looked up only once, and only when at least one mid
                    // Shore exists.
                    if (!gotOcean)
                    {
                        ocean = Ocean(out wade);
                        gotOcean = true;
                    }
                    // Each Shore is prepared inside its own try, so a failure is logged and the
                    // remaining Shores are still prepared.
                    try
                    {
                        bool clearing = false;
                        // A descent bottom loses its whole wreck. Any other mid Shore keeps the
                        // wreck's deleters, moved to the camp, and sets clearing when at least one
                        // of them survives.
                        string camp = inst.Down ? DropWreck(inst) : StripWreck(inst, out clearing);
                        // Adds a fresh camp deleter only when no wreck deleter was moved to the
                        // camp.
                        if (!clearing) camp += ", " + ClearCamp(inst);
                        if (Descends(inst)) camp += ", " + ClearDescent(inst);
                        int tiles = BuildSea(inst, ocean, wade, out bool waded);
                        Plugin.Log.LogInfo($"{Tag} Builder: Shore at slot {inst.Index + 1} ('{inst.Root.name}'): {camp}; sea of {tiles} " +
                            $"tiles{(waded ? " incl. wade zone." : ", no wade zone.")}");
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError($"{Tag} Builder: Shore at slot {inst.Index + 1} not prepared: {e}");
                    }
                }
        }

        /// <summary>
        /// World position of the entry point: the block root's position plus the shared ShoreEntry
        /// offset.
        /// </summary>
        static Vector3 Anchor(ChainInstance inst) => inst.Root.transform.position + FinalAscentChain.ShoreEntry;

        /// <summary>
        /// IsMid with !Down implies Index &gt; 0, so the Index - 1 lookup of the previous block
        /// stays in range.
        /// </summary>
        internal static bool Descends(ChainInstance inst) =>
            IsMid(inst) && !inst.Down && FinalAscentChain.ShoreDescends(FinalAscentChain.Instances[inst.Index - 1].Kind);

        /// <summary>
        /// A descent-bottom Shore keeps its sea under its own root; the others use the chain's
        /// add-on parent.
        /// </summary>
        internal static Transform SeaParent(ChainInstance inst) => inst.Down ? inst.Root.transform : FinalAscentChain.AddOnParent(inst);

        // The crash camp at a descent's bottom, the entry anchor otherwise.
        static Vector3 CampSite(ChainInstance inst) =>
            inst.Down ? inst.Root.transform.position + FinalAscentChain.ShoreCrashCamp : Anchor(inst);

        /// <summary>
        /// Counts the SpawnZones before destroying the wreck, for the log. DestroyImmediate removes
        /// the wreck at once, so later searches in the same pass no longer see it.
        /// </summary>
        static string DropWreck(ChainInstance inst)
        {
            Transform wreck = WreckOf(inst);
            if (wreck == null) return "no wreck at the crash camp";
            int deleters = wreck.GetComponentsInChildren<SpawnZone>(true).Length;
            Object.DestroyImmediate(wreck.gameObject);
            return $"own wreck and {deleters} exclusion zone(s) removed";
        }

        /// <summary>
        /// Checks only the terrain's direct children and returns the first match, or null.
        /// </summary>
        static Transform WreckOf(ChainInstance inst)
        {
            Transform terrain = inst.Terrain.transform;
            for (int i = 0; i < terrain.childCount; i++)
            {
                Transform cand = terrain.GetChild(i);
                if (FN.Plain(cand.name) == WreckName) return cand;
            }
            return null;
        }

        /// <summary>
        /// The deleters are moved out of the wreck before it is destroyed. A deleter whose required
        /// groups have no counterpart in this block is skipped and is destroyed with the wreck.
        /// </summary>
        static string StripWreck(ChainInstance inst, out bool clearing)
        {
            clearing = false;
            Transform wreck = WreckOf(inst);
            if (wreck == null) return "no wreck there";
            Transform terrain = inst.Terrain.transform;
            Vector3 camp = Anchor(inst);
            // The wreck's own top-level deleters move to the camp site before the wreck goes.
            List<PropDeleter> keep = new List<PropDeleter>();
            // Leaves out the wreck's own root and any deleter nested under another deleter inside
            // the wreck, so only the top-level ones move.
            foreach (PropDeleter d in wreck.GetComponentsInChildren<PropDeleter>(true))
                if (d.transform != wreck && !KeptAbove(d.transform, wreck)) keep.Add(d);
            foreach (PropDeleter d in keep)
            {
                Transform[] groups = OwnGroups(inst, d.requiredParents);
                if (groups.Length == 0) continue;
                // SetParent with worldPositionStays keeps the world pose; the position is then
                // overwritten with the camp anchor.
                d.transform.SetParent(terrain, true);
                d.transform.position = camp;
                d.radius = Mathf.Max(d.radius, CampClear);
                d.requiredParents = groups;
                clearing = true;
            }
            int deleters = wreck.GetComponentsInChildren<SpawnZone>(true).Length;
            Object.DestroyImmediate(wreck.gameObject);
            return $"wreck and {deleters} exclusion zone(s) removed" + (clearing ? ", deleter at the camp site" : "");
        }

        /// <summary>
        /// True when a transform between part and the wreck carries a PropDeleter, i.e. the part
        /// sits under another deleter inside the wreck.
        /// </summary>
        static bool KeptAbove(Transform part, Transform wreck)
        {
            for (Transform t = part.parent; t != null && t != wreck; t = t.parent)
                if (t.GetComponent<PropDeleter>() != null) return true;
            return false;
        }

        /// <summary>
        /// Builds a new deleter of radius CampClear at CampSite. It is limited to TerrainProp
        /// layers and to this block's prop groups, and it is skipped when the block has no groups.
        /// </summary>
        static string ClearCamp(ChainInstance inst)
        {
            Transform[] groups = CampGroups(inst, out string from);
            if (groups.Length == 0) return "no deleter (no prop groups in the Shore)";
            GameObject clear = new GameObject("FA_ShoreCampClear");
            clear.transform.SetParent(inst.Terrain.transform, false);
            clear.transform.position = CampSite(inst);
            PropDeleter d = clear.AddComponent<PropDeleter>();
            d.radius = CampClear;
            d.layerType = HelperFunctions.LayerType.TerrainProp;
            d.requiredParents = groups;
            return $"own deleter at the camp site ({groups.Length} prop groups, {from})";
        }

        /// <summary>
        /// Prefers the groups of FinalAscentStartCamp.ParkedDeleter, mapped to this block. If none
        /// map, it falls back to every PropGrouper under the block's root. The from label tells the
        /// log which source was used.
        /// </summary>
        static Transform[] CampGroups(ChainInstance inst, out string from)
        {
            PropDeleter wreck = FinalAscentStartCamp.ParkedDeleter;
            Transform[] groups = wreck != null ? OwnGroups(inst, wreck.requiredParents) : new Transform[0];
            from = "like the wreck";
            if (groups.Length == 0)
            {
                PropGrouper[] all = inst.Root.GetComponentsInChildren<PropGrouper>(true);
                Transform[] every = new Transform[all.Length];
                for (int i = 0; i < all.Length; i++) every[i] = all[i].transform;
                groups = OwnGroups(inst, every);
                from = "all of the Shore";
            }
            return groups;
        }

        // A chain of deleters down the descent's run from the entry anchor.
        static string ClearDescent(ChainInstance inst)
        {
            Transform[] groups = CampGroups(inst, out string from);
            if (groups.Length == 0) return "no deleter along the descent";
            int count = Mathf.CeilToInt(91.25f / DescentStep);
            for (int i = 1; i <= count; i++)
            {
                float y = Mathf.Min(i * DescentStep, 91.25f);
                GameObject clear = new GameObject("FA_ShoreDescentClear" + i);
                clear.transform.SetParent(inst.Terrain.transform, false);
                clear.transform.position = Anchor(inst) + new Vector3(0f, -BeachFall * y, -y);
                PropDeleter d = clear.AddComponent<PropDeleter>();
                d.radius = DescentClear;
                d.layerType = HelperFunctions.LayerType.TerrainProp;
                d.requiredParents = groups;
            }
            return $"{count} deleters along the descent ({from})";
        }

        // --- props standing on another block's ground ---------------

        // Removes spawned props that rest on another block's ground or, at the
        // summit foot, on or against the peak cap.
        internal static void ClearSpill()
        {
            // Terrain layer, map layer and layer 0 (bit 1).
            int ground = (1 << FinalAscentGapFill.TerrainLayer) | (1 << FinalAscentGapFill.MapLayer) | 1;
            // Makes raycasts see the transforms that Prepare moved and the wrecks it removed.
            Physics.SyncTransforms();
            foreach (ChainInstance inst in FinalAscentChain.Instances)
            {
                if (!IsMid(inst)) continue;
                int removed = 0, seen = 0;
                Dictionary<string, int> byName = new Dictionary<string, int>();
                // The peak cap only counts at the summit foot. With no cap, the first pass is
                // skipped.
                Transform field = FinalAscentChain.SummitFoot(inst.Index) && FinalAscentBuilder.PeakCap != null
                    ? FinalAscentBuilder.PeakCap.transform : null;
                PropSpawner[] spawners = inst.Terrain.GetComponentsInChildren<PropSpawner>(true);
                // Pass 0 only runs when there is a cap, and only over the SpillKeep spawners,
                // testing them against the cap. Pass 1 goes over all spawners but skips SpillKeep
                // ones when there is no cap. Because seen grows by pass, only pass-1 children are
                // counted, each once.
                for (int pass = field != null ? 0 : 1; pass < 2; pass++)
                foreach (PropSpawner spawner in spawners)
                {
                    bool own = Kept(spawner.transform, inst.Terrain.transform);
                    if (pass == 0 && !own) continue;
                    if (spawner.transform.childCount == 0) continue;
                    if (own && field == null) continue;
                    List<GameObject> drops = new List<GameObject>();
                    for (int k = 0; k < spawner.transform.childCount; k++)
                    {
                        Transform part = spawner.transform.GetChild(k);
                        seen += pass;
                        // Props with a PhotonView anywhere under them are never removed here.
                        if (part.GetComponentInChildren<PhotonView>(true) != null) continue;
                        Collider support = SupportOf(part, ground);
                        bool offSource = support != null && !support.transform.IsChildOf(inst.Root.transform);
                        // A prop is dropped when it stands on or against the cap, or, for a
                        // spawner outside SpillKeep, when its support belongs to another block's
                        // root. A prop with no support found is kept unless it touches the cap.
                        if ((field != null &&
                             ((support != null && (support.transform.IsChildOf(field) || CapPiece(support.transform, inst, field))) ||
                              Touches(part, field))) ||
                            (!own && offSource))
                            drops.Add(part.gameObject);
                    }
                    foreach (GameObject one in drops)
                    {
                        // FinalAscentWaterfallStubs is told about each prop before it is
                        // destroyed.
                        FinalAscentWaterfallStubs.Forget(spawner, one);
                        Object.DestroyImmediate(one);
                        removed++;
                        byName[spawner.name] = byName.TryGetValue(spawner.name, out int n) ? n + 1 : 1;
                    }
                }
                List<string> kinds = new List<string>();
                foreach (var kv in byName) kinds.Add($"{kv.Key} {kv.Value}");
                Plugin.Log.LogInfo($"{Tag} Builder: Shore at slot {inst.Index + 1}: {removed} of {seen} plants/decor on another block's " +
                    $"ground removed" + (kinds.Count > 0 ? $" ({string.Join(", ", kinds)})." : "."));
            }
            // Syncs again so later physics queries see the removals.
            Physics.SyncTransforms();
        }

        // Spawners under one of the SpillKeep groups hold the Shore's own standing scenery.
        static bool Kept(Transform spawner, Transform terrain)
        {
            for (Transform t = spawner; t != null && t != terrain; t = t.parent)
                foreach (string key in SpillKeep)
                    if (t.name.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // A hand-placed beach piece under the block's terrain that reaches into the cap.
        static bool CapPiece(Transform piece, ChainInstance inst, Transform cap)
        {
            // Qualifies only an enabled, hand-placed mesh under this block's terrain. It must not
            // be under a spawner or under an FA_, Ground or Wall object, must hold no PhotonView
            // or spawner, and its rendered bounds must be under 80 m across. It must also overlap
            // the cap.
            Transform terrain = inst.Terrain != null ? inst.Terrain.transform : null;
            MeshRenderer mr = piece.GetComponent<MeshRenderer>();
            if (terrain == null || mr == null || !mr.enabled || !piece.IsChildOf(terrain) ||
                piece.GetComponentInParent<PropSpawner>() != null) return false;
            for (Transform t = piece; t != null && t != terrain; t = t.parent)
                if (t.name.StartsWith("FA_") || t.name == "Ground" || t.name == "Wall") return false;
            if (piece.GetComponentInChildren<PhotonView>(true) != null || piece.GetComponentInChildren<PropSpawner>(true) != null) return false;
            if (mr.bounds.size.magnitude > CapClearMost) return false;
            return Touches(piece, cap);
        }

        // Does a prop's rendered bounds overlap any of the cap's colliders.
        static bool Touches(Transform prop, Transform cap)
        {
            // Merges the world bounds of every active mesh and skinned renderer under the prop.
            // Other renderers, such as particles, are ignored.
            bool any = false;
            Bounds box = default;
            foreach (Renderer r in prop.GetComponentsInChildren<Renderer>(false))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (!any) { box = r.bounds; any = true; } else box.Encapsulate(r.bounds);
            }
            if (!any) return false;
            int mask = (1 << FinalAscentGapFill.TerrainLayer) | (1 << FinalAscentGapFill.MapLayer) | 1;
            // The axis-aligned box is shrunk to 80% of the extents, so a prop that only grazes a
            // cap collider does not count.
            foreach (Collider c in Physics.OverlapBox(box.center, box.extents * 0.8f, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                if (c != null && c.transform.IsChildOf(cap)) return true;
            return false;
        }

        // At the summit foot, hides the last Shore's beach pieces that reach into the peak cap.
        static int ClearCapPieces()
        {
            // Only the last instance in the chain is checked, and only when it is a mid Shore at
            // the summit foot.
            int last = FinalAscentChain.Instances.Count - 1;
            ChainInstance inst = last >= 0 ? FinalAscentChain.Instances[last] : null;
            Transform cap = FinalAscentBuilder.PeakCap != null ? FinalAscentBuilder.PeakCap.transform : null;
            if (cap == null || !IsMid(inst) || !FinalAscentChain.SummitFoot(last)) return 0;
            Physics.SyncTransforms();
            List<GameObject> gone = new List<GameObject>();
            foreach (MeshRenderer mr in inst.Terrain.GetComponentsInChildren<MeshRenderer>(false))
                if (CapPiece(mr.transform, inst, cap)) gone.Add(mr.gameObject);
            // The pieces are deactivated rather than destroyed.
            foreach (GameObject one in gone) one.SetActive(false);
            return gone.Count;
        }

        internal static Collider SupportOf(Transform prop, int mask)
        {
            // First casts along the prop's own down axis, which suits a tilted prop. If that hits
            // nothing, it casts straight down in world space.
            return Support(prop, prop.position + prop.up * SpillLift, -prop.up, mask) ??
                Support(prop, prop.position + Vector3.up * SpillLift, Vector3.down, mask);
        }

        // The nearest static collider along the ray that is not part of the prop itself.
        static Collider Support(Transform prop, Vector3 from, Vector3 direction, int mask)
        {
            // Skips colliders of the prop itself and those on non-kinematic rigidbodies, then
            // returns the hit with the shortest distance, or null.
            Collider best = null;
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(from, direction, PathBlend, mask, QueryTriggerInteraction.Ignore))
            {
                Collider one = hit.collider;
                if (one == null || one.transform.IsChildOf(prop)) continue;
                if (one.attachedRigidbody != null && !one.attachedRigidbody.isKinematic) continue;
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    best = one;
                }
            }
            return best;
        }

        // --- the descent ------------------------------------------

        // Clears the cap pieces, re-centres the own seas' wade zones, then
        // builds each descent, yielding a frame after each when asked.
        internal static IEnumerable<object> BuildDescents(bool frames)
        {
            // Enumerating the iterator runs this code, so nothing happens until the caller
            // iterates it.
            Physics.SyncTransforms();
            int capPieces = ClearCapPieces();
            if (capPieces > 0)
                Plugin.Log.LogInfo($"{Tag} Builder: last Shore: {capPieces} hand-placed beach piece(s) reaching into the summit cap off.");
            foreach (ChainInstance inst in FinalAscentChain.Instances)
            {
                // Re-centres the wade zones of every existing own sea, so each zone's bounds
                // centre matches where its transform now sits.
                Transform seaNow = IsMid(inst) ? SeaParent(inst).Find("FA_ShoreSea") : null;
                if (seaNow != null) Wade(seaNow);
            }
            foreach (ChainInstance inst in FinalAscentChain.Instances)
                if (Descends(inst))
                {
                    // Ticks FinalAscentKeepAlive before each descent, since a build can take a
                    // while.
                    FinalAscentKeepAlive.Tick();
                    try { Plugin.Log.LogInfo($"{Tag} Builder: Shore at slot {inst.Index + 1}: {BuildDescent(inst)}"); }
                    catch (Exception e) { Plugin.Log.LogError($"{Tag} Builder: Shore descent at slot {inst.Index + 1} not built: {e}"); }
                    Physics.SyncTransforms();
                    // With frames set, frame accounting is held across the yield, so one descent
                    // is built per frame; it is then resumed and marked.
                    if (frames)
                    {
                        FinalAscentFrames.Hold();
                        yield return null;
                        FinalAscentFrames.Resume();
                        FinalAscentFrames.Mark();
                    }
                }
        }

        // Measures the previous block's edge over this Shore's beach and lays a
        // scree surface, sand drifts and boulders down from it.
        static string BuildDescent(ChainInstance inst)
        {
            // The previous block's camp floor is the crest height. A crest at the campfire takes
            // the fire's x/z at that height, and a Down predecessor uses its foot floor point
            // instead.
            ChainInstance before = FinalAscentChain.Instances[inst.Index - 1];
            Vector3 entry = inst.Offset + FinalAscentChain.ShoreEntry;
            Vector3 camp = before.Exit + new Vector3(0f, FinalAscentChain.CampFloorOf(before.Kind), 0f);
            bool down = before.Down;
            if (down) camp = FinalAscentChain.FootFloorPoint(before.Index);
            Vector3? fire = down || before.Campfire == null ? (Vector3?)null : FinalAscentSegments.FireOf(before.Campfire);
            Vector3 crest = fire.HasValue ? new Vector3(fire.Value.x, camp.y, fire.Value.z) : camp;
            Transform root = before.Root != null ? before.Root.transform : null;
            Transform fireCamp = down ? null : before.Campfire != null ? before.Campfire.transform : null;
            GameObject foot = down ? FinalAscentDescent.GroundOf(before.Index) : null;
            Material sand = FinalAscentGapFill.GroundMaterial(inst.Terrain, FinalAscentGapFill.TerrainLayer) ??
                FinalAscentGapFill.GroundMaterial(inst.Root, FinalAscentGapFill.TerrainLayer);
            if ((root == null && fireCamp == null) || sand == null) return "no previous ground or no sand material - no descent.";

            // Top starts rays 30 m above the higher of crest and entry. Cap ignores previous
            // ground more than 6 m above the crest. Length reaches 110 m below the lower one; for
            // crest 100 and entry 60 that is Top 130 and Length 180, down to y = -50.
            FinalAscentShoreMid.Probe probe = new FinalAscentShoreMid.Probe
            {
                Shore = inst.Root.transform,
                Root = root,
                Camp = fireCamp,
                Foot = foot != null ? foot.transform : null,
                Top = Mathf.Max(crest.y, entry.y) + 30f,
                Cap = crest.y + 6f
            };
            probe.Length = probe.Top - (Mathf.Min(crest.y, entry.y) - 110f);

            // Measure returns the plan whose beach and previous-ground grids the steps below read.
            // Edges finds each column's edge, Mend bridges short gaps and Shape sets the
            // per-column profiles. Corners samples heights, and Cells chooses which cells to lay.
            FinalAscentShoreMid.Plan plan = Measure(inst, probe, crest, entry);
            int edges = Edges(plan, probe, out int low);
            if (edges == 0) return $"the previous ground meets the beach ({low} columns under {LeastDrop:F1} over it) - no descent.";

            Mend(plan);
            Shape(plan);
            Corners(plan, out float[,] rock, out float[,] drift);
            bool[,] rockCells = Cells(plan, rock, null);
            // The sand's cell test counts the rock heights as floor, so sand is laid only where it
            // rises above the rock.
            bool[,] sandCells = Cells(plan, drift, rock);
            int lane = LaneColumn(plan);
            // The rock material is taken from the previous block. Failing that, the beach sand is
            // used.
            Material look = RockOf(before, lane >= 0 ? plan.Hit[lane, plan.Row[lane]] : null, out string from) ?? sand;

            GameObject holder = new GameObject(DescentName);
            holder.transform.SetParent(FinalAscentChain.AddOnParent(inst), false);
            // The holder sits at the world origin with no rotation, because the vertices are built
            // from world x/z grid positions.
            holder.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            // Starting value of a running fingerprint that Lay and Boulders fold their output
            // into. It is logged in hex so two builds can be compared.
            uint print = 2166136261u;
            int rockLaid = Lay(plan, rock, rockCells, holder.transform, "FA_ShoreDescent Rock", look, ref print, out int rockTris);
            int sandLaid = Lay(plan, drift, sandCells, holder.transform, "FA_ShoreDescent Sand", sand, ref print, out int sandTris);
            string boulders = Boulders(before, plan, holder.transform, edges, ref print);

            int hanging = 0;
            for (int i = 0; i < plan.Nx; i++)
                if (plan.On[i] && plan.Hangs[i]) hanging++;
            string path = lane >= 0
                ? "path from the edge at " + FinalAscentBuilder.Fmt(new Vector3(plan.X(lane), plan.EdgeY[lane], plan.EdgeZ[lane])) + ", " +
                  $"{plan.EdgeY[lane] - plan.Foot[lane]:F1} over the beach"
                : "no path (the lane meets the beach)";
            return $"descent from slot {before.Index + 1} ({before.Kind}{(down ? (foot != null ? ", foot plateau" : ", NO foot plateau") : "")}): " +
                $"edge over {edges * Step:F0} m" + (hanging > 0 ? $" ({hanging * Step:F0} m of it hanging, covered)" : "") +
                $", {path}; scree {rockLaid} cells in '{look.name}' " +
                $"({from}), sand drifts {sandLaid} cells, {rockTris + sandTris} triangles, {boulders}; print {print:X8}.";
        }

        /// <summary>
        /// Hits only the terrain and map layers, unlike ClearSpill's mask. A full buffer of 256 may
        /// mean hits were cut off, so RaycastAll is used then to get every hit.
        /// </summary>
        static RaycastHit[] Cast(Vector3 from, Vector3 direction, float length, out int found)
        {
            int mask = (1 << FinalAscentGapFill.TerrainLayer) | (1 << FinalAscentGapFill.MapLayer);
            found = Physics.RaycastNonAlloc(from, direction, HitBuffer, length, mask, QueryTriggerInteraction.Ignore);
            if (found < HitBuffer.Length) return HitBuffer;
            RaycastHit[] all = Physics.RaycastAll(from, direction, length, mask, QueryTriggerInteraction.Ignore);
            found = all.Length;
            return all;
        }

        // Straight down from the probe's top: the highest beach hit and the
        // highest previous-ground hit under the cap.
        static void Down(FinalAscentShoreMid.Probe probe, float x, float z, out float beach, out float prev, out Collider hit)
        {
            // NaN means nothing of that kind was hit.
            beach = float.NaN;
            prev = float.NaN;
            hit = null;
            RaycastHit[] hits = Cast(new Vector3(x, probe.Top, z), Vector3.down, probe.Length, out int found);
            for (int i = 0; i < found; i++)
            {
                Collider one = hits[i].collider;
                float y = hits[i].point.y;
                int kind = KindOf(probe, one);
                if (kind == KindBeach && (float.IsNaN(beach) || y > beach))
                {
                    beach = y;
                    continue;
                }
                // Previous-ground hits above Cap are ignored. Equal heights are resolved by
                // ordinal collider name, so the chosen collider does not depend on hit order; hit
                // is non-null whenever prev is set.
                if (kind == KindPrev && y <= probe.Cap &&
                    (float.IsNaN(prev) || y > prev || y == prev && string.CompareOrdinal(one.name, hit.name) < 0))
                {
                    prev = y;
                    hit = one;
                }
            }
            // Both heights go through FinalAscentExitLip.Snap before use.
            beach = float.IsNaN(beach) ? beach : FinalAscentExitLip.Snap(beach);
            prev = float.IsNaN(prev) ? prev : FinalAscentExitLip.Snap(prev);
        }

        // What a collider belongs to: 0 none, 1 this Shore's beach, 2 the
        // previous ground. Every answer is remembered for the probe.
        static int KindOf(FinalAscentShoreMid.Probe probe, Collider one)
        {
            // A null collider is 0 and is not cached. Every other collider's result is stored in
            // the probe, so each collider is classified once per descent.
            if (one == null) return 0;
            if (probe.Kinds.TryGetValue(one, out int kind)) return kind;
            kind = 0;
            Transform t = one.transform;
            // Parts on non-kinematic rigidbodies and anything under a Campfire are never ground.
            bool outside = one.attachedRigidbody != null && !one.attachedRigidbody.isKinematic ||
                one.GetComponentInParent<Campfire>() != null;
            if (!outside)
            {
                // The Shore is checked first, then the foot plateau, then the previous camp or
                // root. Beach needs the terrain layer, no "Wall" in the name and no FA_ or spawner
                // parents, and lips do not count here.
                if (t.IsChildOf(probe.Shore))
                {
                    if (one.gameObject.layer == FinalAscentGapFill.TerrainLayer && !one.name.Contains("Wall") && OwnGround(t, probe.Shore, false))
                        kind = 1;
                }
                else if (probe.Foot != null && t.IsChildOf(probe.Foot))
                {
                    if (one.gameObject.layer == FinalAscentGapFill.TerrainLayer && Shows(one))
                        kind = 2;
                }
                else
                {
                    // The campfire transform is tried before the root, so a part under both is
                    // judged up to the campfire.
                    Transform top = probe.Camp != null && t.IsChildOf(probe.Camp) ? probe.Camp :
                        probe.Root != null && t.IsChildOf(probe.Root) ? probe.Root : null;
                    if (top != null && OwnGround(t, top, true) && Shows(one))
                        kind = 2;
                }
            }
            probe.Kinds[one] = kind;
            return kind;
        }

        // Not under the mod's own pieces (bar the lips, when allowed) nor under a spawner.
        static bool OwnGround(Transform part, Transform top, bool lips)
        {
            // Stops below top, so top's own name and components are not tested.
            for (Transform t = part; t != null && t != top; t = t.parent)
            {
                if (t.name.StartsWith("FA_", System.StringComparison.Ordinal))
                    if (!lips || (!t.name.StartsWith("FA_CalderaLip", System.StringComparison.Ordinal) &&
                                  !t.name.StartsWith("FA_GloomLip", System.StringComparison.Ordinal))) return false;
                if (t.GetComponent<PropSpawner>() != null || t.GetComponent<DecorSpawner>() != null ||
                    t.GetComponent<DesertRockSpawner>() != null) return false;
            }
            return true;
        }

        static bool Shows(Collider one)
        {
            // Matched by type name. A terrain collider is taken as visible without a renderer
            // check.
            if (one.GetType().Name == "TerrainCollider") return true;
            // GetComponentInChildren also checks the collider's own object, so a renderer on the
            // same object counts.
            if (one.GetComponentInChildren<Renderer>(false) != null) return true;
            Transform p = one.transform.parent;
            return p != null && p.GetComponent<Renderer>() != null;
        }

        // --- surfaces ---------------------------------------------

        static bool Over(FinalAscentShoreMid.Plan p, int i, int j) =>
            !float.IsNaN(p.Prev[i, j]) && (float.IsNaN(p.Beach[i, j]) || p.Prev[i, j] > p.Beach[i, j] + OverBeach);

        /// <summary>
        /// Finds one column's edge. It starts at the last row short of the crest and walks toward
        /// -z to the first row over the beach, then walks further back while the ground behind
        /// rises more than SteepRise per row, taking the top of that face. The rest of the run of
        /// over-rows behind must be at least TopRows rows long. Otherwise the search resumes behind
        /// that run, so small fragments are skipped.
        /// </summary>
        static bool EdgeOf(FinalAscentShoreMid.Plan p, FinalAscentShoreMid.Probe probe, int i, ref int low)
        {
            float x = p.X(i);
            int first = p.Nz - 1;
            for (; first >= 0 && p.Z(first) > p.Crest.z - CrestKeep; first--) {}

            int bottom = -1;
            while (first >= 0)
            {
                int row = first;
                for (; row >= 0 && !Over(p, i, row); row--) {}
                if (row < 0) return false;

                bottom = row;
                for (; bottom > 0 && Over(p, i, bottom - 1) && p.Prev[i, bottom - 1] - p.Prev[i, bottom] > SteepRise; bottom--) {}
                int at = bottom;
                for (; at > 0 && Over(p, i, at - 1); at--) {}
                if (bottom - at >= TopRows) break;

                first = at - 1;
                bottom = -1;
            }
            if (bottom < 0) return false;

            float top = p.Prev[i, bottom];
            float edge = p.Z(bottom);
            float hang = edge + SteepRise;
            // Three bisection passes between the edge row and SteepRise beyond it narrow the edge
            // z to 0.25 m. A midpoint counts as solid only if its previous ground is over the
            // beach and within 1 m of the edge top.
            for (int pass = 0; pass < 3; pass++)
            {
                float mid = (edge + hang) / 2f;
                Down(probe, x, mid, out float beach, out float prev, out _);
                bool solid = !float.IsNaN(prev) && (float.IsNaN(beach) || prev > beach + OverBeach) && prev >= top - 1f;
                if (solid) edge = mid;
                else hang = mid;
            }

            float foot = float.NaN;
            // The foot is the first beach corner past the edge with no previous ground over it. A
            // column without one has no edge.
            for (int j = bottom + 1; j < p.Nz; j++)
                if (!float.IsNaN(p.Beach[i, j]) && !Over(p, i, j)) { foot = p.Beach[i, j]; break; }
            if (float.IsNaN(foot)) return false;

            // Columns too shallow to count are tallied in low for the log.
            if (top - foot < LeastDrop) { low++; return false; }

            // Probes for face in 2 m steps down from 1.5 m under the top, staying above foot +
            // OverBeach. under ends at the lowest height still backed by face. For top 20 and foot
            // 10 it tries 18.5, 16.5, 14.5 and 12.5; if face stops after 16.5, under is 16.5 >
            // 12.5, so the column hangs. With no face at all, under stays at top.
            float under = top;
            for (float z = top - 1.5f; z > foot + OverBeach; z -= 2f)
            {
                if (!FaceAt(probe, x, z, edge)) break;
                under = z;
            }

            p.Row[i] = bottom;
            p.EdgeZ[i] = edge;
            p.EdgeY[i] = top;
            p.Foot[i] = foot;
            p.Hangs[i] = under > foot + HangGap;
            return true;
        }

        /// <summary>
        /// Sets On for every column and returns how many have an edge; low counts those rejected as
        /// too shallow.
        /// </summary>
        static int Edges(FinalAscentShoreMid.Plan p, FinalAscentShoreMid.Probe probe, out int low)
        {
            low = 0;
            int count = 0;
            for (int i = 0; i < p.Nx; i++)
            {
                p.On[i] = EdgeOf(p, probe, i, ref low);
                if (p.On[i]) count++;
            }
            return count;
        }

        // Is there previous-ground face at this height just behind the edge.
        static bool FaceAt(FinalAscentShoreMid.Probe probe, float x, float y, float edgeZ)
        {
            // Casts 16 m toward -z from FaceFront in front of the edge, so the ray ends 4 m behind
            // it. Only previous-ground hits no more than FaceBehind behind the edge count.
            int found;
            RaycastHit[] hits = Cast(new Vector3(x, y, edgeZ + FaceFront), Vector3.back, 16f, out found);
            for (int i = 0; i < found; i++)
                if (hits[i].point.z >= edgeZ - FaceBehind && KindOf(probe, hits[i].collider) == 2) return true;
            return false;
        }

        // Short gaps between edge columns are bridged by interpolation.
        static void Mend(FinalAscentShoreMid.Plan p)
        {
            // Bridges at most TopRows missing columns between two edge columns. For On at 4 and 7
            // with 5 and 6 off, column 5 takes 1/3 of the way from 4 to 7. A gap touching the
            // first or last column is not bridged. Row is recomputed from the interpolated EdgeZ.
            for (int i = 1; i < p.Nx - 1; i++)
            {
                if (p.On[i] || !p.On[i - 1]) continue;
                int end = i;
                for (; end < p.Nx && !p.On[end] && end - i < TopRows; end++) {}
                if (end >= p.Nx || !p.On[end]) continue;

                int start = i - 1;
                for (int k = i; k < end; k++)
                {
                    float f = (float)(k - start) / (end - start);
                    p.On[k] = true;
                    p.EdgeZ[k] = Mathf.Lerp(p.EdgeZ[start], p.EdgeZ[end], f);
                    p.EdgeY[k] = Mathf.Lerp(p.EdgeY[start], p.EdgeY[end], f);
                    p.Foot[k] = Mathf.Lerp(p.Foot[start], p.Foot[end], f);
                    p.Hangs[k] = p.Hangs[start] || p.Hangs[end];
                    p.Row[k] = Mathf.Clamp(Mathf.FloorToInt((p.EdgeZ[k] - p.Z0) / Step), 0, p.Nz - 1);
                }
                // Continues after the right end of the bridged gap.
                i = end;
            }
        }

        // --- the sand surface -------------------------------------

        static float Wave(FinalAscentShoreMid.Plan p, float u, float v, uint salt) =>
            FinalAscentSummitScree.Noise(u, v, p.Seed ^ salt);

        /// <summary>
        /// Eases the lane's x from Camp.x to Crest.x as z runs from Camp.z to 91.25 m beyond it,
        /// clamped outside that span. The meander term is added on top.
        /// </summary>
        static float LaneAt(FinalAscentShoreMid.Plan p, float z)
        {
            float mix = Mathf.Clamp01((z - p.Camp.z) / 91.25f);
            return Mathf.Lerp(p.Camp.x, p.Crest.x, mix) +
                PathMeander * FinalAscentExitLip.Signed(z / 23f, 0.7f, p.Seed ^ MeanderSalt);
        }

        // The path's weight: 1 over its core, easing out beside it.
        static float PathShare(FinalAscentShoreMid.Plan p, float x, float z)
        {
            // The core half-width varies along z around PathCore by up to PathCoreVar times the
            // noise.
            float core = PathCore + PathCoreVar * Wave(p, z / 17f, 1.9f, CoreSalt);
            return 1f - FinalAscentExitLip.Smooth((Mathf.Abs(x - LaneAt(p, z)) - core) / PathBlend);
        }

        static int LaneColumn(FinalAscentShoreMid.Plan p)
        {
            // Picks the edge column closest to the lane at its own edge z. It returns -1 when even
            // the closest lies more than PathCore off.
            int best = -1;
            float bestGap = float.MaxValue;
            for (int i = 0; i < p.Nx; i++)
                if (p.On[i])
                {
                    float gap = Mathf.Abs(p.X(i) - LaneAt(p, p.EdgeZ[i]));
                    if (gap < bestGap) { bestGap = gap; best = i; }
                }
            return bestGap <= PathCore ? best : -1;
        }

        static void Shape(FinalAscentShoreMid.Plan p)
        {
            // Per edge column, hang averages over the edge columns within TopRows either side: a
            // hanging column counts 1, any other a noise-varied apron share. over is the fraction
            // of them that hang.
            for (int i = 0; i < p.Nx; i++)
            {
                if (!p.On[i]) continue;
                float x = p.X(i);
                float hang = 0f, over = 0f;
                int seen = 0;
                for (int j = Mathf.Max(0, i - TopRows); j <= Mathf.Min(p.Nx - 1, i + TopRows); j++)
                    if (p.On[j])
                    {
                        float at = p.X(j);
                        hang += p.Hangs[j] ? 1f : ApronShare + ApronShareVar *
                            (0.65f * Wave(p, at / 41f, 0.3f, ShareSalt) + ThinRelief * Wave(p, at / 13f, 1.7f, ShareSalt));
                        over += p.Hangs[j] ? 1f : 0f;
                        seen++;
                    }
                hang /= seen;
                over /= seen;

                float path = PathShare(p, x, p.EdgeZ[i]);
                float side = Side(p, i);
                p.Weight[i] = side;
                float lowEnd = p.EdgeY[i] - HangTuck - HangTuckVar * Wave(p, x / PathBlend, StepFall, TuckSalt);
                // Off the path the top sits hang of the way from foot to just below the edge; on
                // the path it sits HangTuck under the edge. side then pulls it toward Foot -
                // SteepRise at the grid's sides. With foot 10, edge 20, hang 0.5, path 0 and side
                // 1, the top is about 15.
                float top = Mathf.Lerp(p.Foot[i] + hang * (lowEnd - p.Foot[i]), p.EdgeY[i] - HangTuck, path);
                p.Top[i] = Mathf.Lerp(p.Foot[i] - SteepRise, top, side);

                // Off the path the scree drops about 0.6 m per m and on it about 0.4 before noise.
                // Length = Drop / rate, so a drop of 11.5 runs about 19.2 m on scree and 28.75 m
                // on the path.
                float fallRate = Mathf.Lerp(ScreeFall + ScreeFallVar * Wave(p, x / 27f, 0.9f, FallSalt),
                    PathFall + PathFallVar * Wave(p, x / 19f, 3.1f, FallSalt), path);
                p.Drop[i] = Mathf.Max(0.5f, p.Top[i] - p.Foot[i] + ToeSink);
                p.Length[i] = Mathf.Max(Step, p.Drop[i] / fallRate);
                p.Ease[i] = path;
                // Lift is how far the rock may rise above the previous ground near the edge: about
                // -Tuck where nothing hangs and a positive drape where it does. It fades to -Tuck
                // at the sides and on the path.
                float lift = Mathf.Lerp(-Tuck, DrapeLift + DrapeLiftVar * Wave(p, x / 15f, 1.3f, LiftSalt), over);
                p.Lift[i] = Mathf.Lerp(-Tuck, lift, side * (1f - path));
                p.Reach[i] = DrapeReach + DrapeReachVar * Wave(p, x / 17f, 4.4f, ReachSalt);
            }

            // The drifts: each column's toe is where the talus last stands over
            // the beach, and a mound of varying height and run grows from there.
            for (int i = 0; i < p.Nx; i++)
            {
                p.Toe[i] = float.NaN;
                p.Drift[i] = 0f;
                float x = p.X(i);
                int run = -1;
                // Walks rows from the far end toward the edge and stops at the first corner where
                // the talus stands over the beach.
                for (int k = p.Nz - 1; k >= 0 && run < 0; k--)
                {
                    float beach = p.Beach[i, k];
                    float under = float.IsNaN(beach) ? float.NaN : TalusBase(p, x, p.Z(k), out _, out _, out _);
                    if (!float.IsNaN(under) && under > beach) run = k;
                }
                if (run >= 0)
                {
                    float high = p.Z(run), low = p.Beach[i, run];
                    // Refines the toe in 0.5 m steps toward the next row while the talus still
                    // clears the interpolated beach.
                    for (float z = high + 0.5f; run + 1 < p.Nz && z < p.Z(run + 1); z += 0.5f)
                    {
                        float beach = BeachAlong(p, i, z);
                        float under = float.IsNaN(beach) ? float.NaN : TalusBase(p, x, z, out _, out _, out _);
                        if (float.IsNaN(under) || under <= beach) break;
                        high = z;
                        low = beach;
                    }
                    p.Toe[i] = high;
                    p.ToeY[i] = low;
                    float rise = DriftHigh + DriftHighVar * (0.7f * Wave(p, x / 26f, 0.6f, DriftSalt)
                        + 0.3f * Wave(p, x / 8f, 2.9f, DriftSalt));
                    float side = Side(p, i);
                    // The drift height is reduced by up to DriftOnPath on the path and fades out
                    // at the grid's sides.
                    p.Drift[i] = rise * side * (1f - DriftOnPath * PathShare(p, x, high));
                    p.Run[i] = DriftRun + DriftRunVar * Wave(p, x / 33f, 5.2f, RunSalt);
                }
            }
        }

        /// <summary>
        /// Weight of column i by its distance in metres to the nearer side of the grid, passed
        /// through Smooth over SideFade.
        /// </summary>
        static float Side(FinalAscentShoreMid.Plan p, int i) =>
            FinalAscentExitLip.Smooth(Mathf.Min(i, p.Nx - 1 - i) * Step / SideFade);

        static float BeachAlong(FinalAscentShoreMid.Plan p, int i, float z)
        {
            // Linear interpolation between the two rows around z, clamped to the grid; a NaN beach
            // at either row gives NaN.
            float at = Mathf.Clamp((z - p.Z0) / Step, 0f, p.Nz - 1);
            int j = Mathf.Min(Mathf.FloorToInt(at), p.Nz - 2);
            return Mathf.Lerp(p.Beach[i, j], p.Beach[i, j + 1], at - j);
        }

        static float BeachAt(FinalAscentShoreMid.Plan p, float x, float z)
        {
            // Bilinear beach height, clamped at the grid's borders.
            float at = Mathf.Clamp((x - p.X0) / Step, 0f, p.Nx - 1);
            int i = Mathf.Min(Mathf.FloorToInt(at), p.Nx - 2);
            return Mathf.Lerp(BeachAlong(p, i, z), BeachAlong(p, i + 1, z), at - i);
        }

        // The highest of the edge columns' falls at this point.
        static float TalusBase(FinalAscentShoreMid.Plan p, float x, float z, out float drop, out float path, out float reach)
        {
            // Takes the highest fall from any nearby edge column. height is never negative, so a
            // candidate never exceeds its column's Top, and a column whose Top does not beat the
            // best so far is skipped without loss.
            path = PathShare(p, x, z);
            drop = 0f;
            reach = 0f;
            float best = float.NaN;
            int lead = Mathf.RoundToInt((x - p.X0) / Step);
            for (int k = Mathf.Max(0, lead - Spread); k <= Mathf.Min(p.Nx - 1, lead + Spread); k++)
            {
                if (!p.On[k]) continue;
                if (!float.IsNaN(best) && p.Top[k] <= best) continue;    // a lower one rides under it

                float ahead = x - p.X(k);
                float behind = z - p.EdgeZ[k];
                // Distance behind the edge counts double, so the fall drops twice as fast back
                // under the previous ground.
                behind = behind < 0f ? 2f * behind : behind;
                float ground = Mathf.Sqrt(ahead * ahead + behind * behind);
                // On the path the distance is eased quadratically over the first PathEase metres.
                // At 3 m both forms give 1.5, so they join without a jump.
                float curved = ground < PathEase ? ground * ground / (2f * PathEase) : ground - PathEase / 2f;
                float fall = Mathf.Lerp(ground, curved, p.Ease[k]) / p.Length[k];
                // The profile reaches the full Drop at fall 1 with slope 0.7 and keeps that slope
                // beyond. For Top 20, Drop 11.5, Length 19.2 and ground 9.6, fall is 0.5 and
                // height is 11.5 × 0.575 ≈ 6.61, so the candidate is about 13.4.
                float height = fall <= 1f ? p.Drop[k] * (1.3f * fall - 0.3f * fall * fall) : p.Drop[k] * (1f + 0.7f * (fall - 1f));
                float candidate = p.Top[k] - height;
                if (float.IsNaN(best) || candidate > best) { best = candidate; drop = height; reach = ground; }
            }
            return best;
        }

        // The talus with its relief: scree plates and ridges off the path,
        // terraced steps on it.
        static float TalusAt(FinalAscentShoreMid.Plan p, float x, float z, float beach)
        {
            float r = TalusBase(p, x, z, out float drop, out float path, out float reach);
            if (float.IsNaN(r)) return r;

            // Relief is thin (ThinRelief) where the talus barely clears the beach and grows with
            // its height over the beach, scaled by Smooth over ThickRelief.
            float detail = float.IsNaN(beach) ? 1f : ThinRelief + 0.65f * FinalAscentExitLip.Smooth((r - beach) / ThickRelief);
            float grain = FinalAscentExitLip.Signed(x / 3.5f, z / 3.5f, p.Seed ^ GrainSalt);
            float ridge = 1f - 4f * Mathf.Abs(Wave(p, x / 9f, z / 26f, RidgeSalt) - 0.5f);
            float cliff = ScreeRidge * ridge + FinalAscentExitLip.Plate(x, z, p.Seed ^ BlockSalt, 6f, 5f, ScreeBlock, 0.18f, 0.08f) + ScreeGrain * grain;
            float steps = drop / StepFall + ThinRelief * FinalAscentExitLip.Signed(x / 6f, 0.4f, p.Seed ^ StepSalt);
            // On the path the relief comes from Terrace applied to the drop counted in StepFall
            // units, giving stepped terraces. Off the path it is ridges, plates and grain.
            float stair = -StepFall * (FinalAscentExitLip.Terrace(steps, 0.5f) - steps)
                + FinalAscentExitLip.Plate(x, z, p.Seed ^ PathBlockSalt, 5f, 4f, 0.3f, 0.08f, 0.1f) + DriftClimb * grain;
            // The relief is faded in by distance from the edge through Smooth(reach / Step), then
            // blended between cliff and stair by the path weight.
            return r + FinalAscentExitLip.Smooth(reach / Step) * detail * ((1f - path) * cliff + path * stair);
        }

        // The drifted sand: flat behind the toe, then decaying over the run
        // into the beach.
        static float SandAt(FinalAscentShoreMid.Plan p, float x, float z, float toe, float toeY, float high, float run, float beach)
        {
            // No sand where the drift is too low, the column has no toe, the beach is missing, or
            // the point is more than DriftBack behind the toe.
            if (high <= Shown || float.IsNaN(toe) || float.IsNaN(beach) || z < toe - DriftBack) return float.NaN;

            float ripple = DriftRipple * FinalAscentExitLip.Signed(x / PathCore, z / 3.5f, p.Seed ^ RippleSalt);
            // Behind the toe the sand is a flat top at toe height plus drift, rising DriftClimb
            // per metre further back.
            if (z < toe) return toeY + high + DriftClimb * (toe - z) + ripple;

            float drift = high * (1f - FinalAscentExitLip.Smooth((z - toe) / run));
            // Past the toe the drift shrinks over run. Where it thins below DiveSpan, the surface
            // is pulled down by up to DriftDive.
            return beach + drift + ripple * FinalAscentExitLip.Smooth(drift / DriftHigh) - DriftDive * (1f - FinalAscentExitLip.Smooth(drift / DiveSpan));
        }

        static float SandAt(FinalAscentShoreMid.Plan p, float x, float z, float beach)
        {
            float at = (x - p.X0) / Step;
            int i = Mathf.FloorToInt(at);
            // Needs a toe on both neighbouring columns; outside the grid, or with either toe
            // missing, there is no sand.
            if (i < 0 || i + 1 >= p.Nx || float.IsNaN(p.Toe[i]) || float.IsNaN(p.Toe[i + 1])) return float.NaN;

            float f = at - i;
            return SandAt(p, x, z, Mathf.Lerp(p.Toe[i], p.Toe[i + 1], f), Mathf.Lerp(p.ToeY[i], p.ToeY[i + 1], f),
                Mathf.Lerp(p.Drift[i], p.Drift[i + 1], f), Mathf.Lerp(p.Run[i], p.Run[i + 1], f), beach);
        }

        // The rock and sand heights at every grid corner.
        static void Corners(FinalAscentShoreMid.Plan p, out float[,] rock, out float[,] drift)
        {
            rock = new float[p.Nx, p.Nz];
            drift = new float[p.Nx, p.Nz];
            for (int i = 0; i < p.Nx; i++)
            {
                float x = p.X(i);
                bool on = p.On[i];
                for (int j = 0; j < p.Nz; j++)
                {
                    rock[i, j] = float.NaN;
                    drift[i, j] = float.NaN;
                    float beach = p.Beach[i, j];
                    if (float.IsNaN(beach)) continue;

                    // Rock is sampled only from Reach + Step behind the edge onward, and sand only
                    // from one Step behind it. Columns without an edge are sampled everywhere with
                    // a beach.
                    float z = p.Z(j), cap = p.Prev[i, j];
                    bool solid = on && z <= p.EdgeZ[i];
                    if (!on || z >= p.EdgeZ[i] - p.Reach[i] - Step)
                    {
                        float under = TalusAt(p, x, z, beach);
                        if (solid && !float.IsNaN(under))
                        {
                            // behind the edge the rock drapes just under the previous ground
                            float across = p.EdgeZ[i] - z;
                            // Behind the edge the rock is at least Top rising 2 m per metre back.
                            // It is capped by a ceiling set from the previous ground, between cap
                            // - Tuck and cap + Lift by Smooth(across / Reach). Where no previous
                            // ground was hit, that corner gets no rock.
                            under = float.IsNaN(cap) ? float.NaN : Mathf.Min(
                                Mathf.Max(under, p.Top[i] + 2f * across), cap - Tuck + (Tuck + p.Lift[i]) * (1f - FinalAscentExitLip.Smooth(across / p.Reach[i])));
                        }
                        rock[i, j] = float.IsNaN(under) ? under : FinalAscentExitLip.Snap(under);
                    }
                    if (!on || z >= p.EdgeZ[i] - Step)
                    {
                        float over = SandAt(p, x, z, p.Toe[i], p.ToeY[i], p.Drift[i], p.Run[i], beach);
                        if (solid && !float.IsNaN(over)) over = float.IsNaN(cap) ? float.NaN : Mathf.Min(over, cap - Tuck);
                        drift[i, j] = float.IsNaN(over) ? over : FinalAscentExitLip.Snap(over);
                    }
                }
            }
        }

        // A cell is laid where all four corners exist and at least one stands
        // more than 5 cm over the beach, the previous ground and the layer below.
        static bool[,] Cells(FinalAscentShoreMid.Plan p, float[,] h, float[,] over)
        {
            // Corners are taken in the order (i, j), (i+1, j), (i, j+1), (i+1, j+1); any NaN
            // corner drops the cell.
            bool[,] laid = new bool[p.Nx - 1, p.Nz - 1];
            for (int i = 0; i < p.Nx - 1; i++)
                for (int j = 0; j < p.Nz - 1; j++)
                {
                    bool all = true;
                    bool raised = false;
                    for (int c = 0; c < 4 && all; c++)
                    {
                        int ci = i + (c & 1), cj = j + (c >> 1);
                        float height = h[ci, cj];
                        if (float.IsNaN(height)) { all = false; break; }

                        float floor = p.Beach[ci, cj];
                        if (!float.IsNaN(p.Prev[ci, cj])) floor = Mathf.Max(floor, p.Prev[ci, cj]);
                        if (over != null && !float.IsNaN(over[ci, cj])) floor = Mathf.Max(floor, over[ci, cj]);
                        raised |= height > floor + 0.05f;
                    }
                    laid[i, j] = all && raised;
                }
            return laid;
        }

        // --- the meshes, one per surface --------------------------

        static int Lay(FinalAscentShoreMid.Plan p, float[,] h, bool[,] laid, Transform holder, string name, Material look, ref uint print, out int triangles)
        {
            triangles = 0;
            // Maps each grid corner to its vertex index, so neighbouring cells share vertices and
            // normals.
            int[,] at = new int[p.Nx, p.Nz];
            for (int i = 0; i < p.Nx; i++)
                for (int j = 0; j < p.Nz; j++)
                    at[i, j] = -1;

            List<Vector3> verts = new List<Vector3>(), normals = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tris = new List<int>();
            int cells = 0;

            for (int i = 0; i < p.Nx - 1; i++)
                for (int j = 0; j < p.Nz - 1; j++)
                {
                    if (!laid[i, j]) continue;
                    cells++;
                    // Folds the cell's indices and its first corner's height, in 1/16 m, into the
                    // fingerprint, so a change in layout or height changes the logged print.
                    print = FinalAscentSummitScree.Fold(FinalAscentSummitScree.Fold(print, i * 4096 + j), Mathf.RoundToInt(h[i, j] * 16f));
                    int a = Vertex(p, h, at, i, j, verts, normals, uv);
                    int b = Vertex(p, h, at, i + 1, j, verts, normals, uv);
                    int c = Vertex(p, h, at, i + 1, j + 1, verts, normals, uv);
                    int d = Vertex(p, h, at, i, j + 1, verts, normals, uv);
                    tris.AddRange(new[] { a, d, c, a, c, b });

                    // A skirt is hung on each side of the cell that has no laid neighbour or lies
                    // on the grid border.
                    if (i == 0 || !laid[i - 1, j]) Skirt(verts, normals, uv, tris, Point(p, h, i, j + 1), Point(p, h, i, j));
                    if (i + 1 >= p.Nx - 1 || !laid[i + 1, j]) Skirt(verts, normals, uv, tris, Point(p, h, i + 1, j), Point(p, h, i + 1, j + 1));
                    if (j == 0 || !laid[i, j - 1]) Skirt(verts, normals, uv, tris, Point(p, h, i, j), Point(p, h, i + 1, j));
                    if (j + 1 >= p.Nz - 1 || !laid[i, j + 1]) Skirt(verts, normals, uv, tris, Point(p, h, i + 1, j + 1), Point(p, h, i, j + 1));
                }
            // With nothing laid, no mesh or object is created and 0 is returned.
            if (tris.Count == 0) return 0;

            // 32-bit indices let one surface exceed 65,535 vertices.
            Mesh mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Passing false keeps a readable copy of the mesh data.
            mesh.UploadMeshData(false);

            // On the terrain layer with a MeshCollider, so later probes and walking treat the mesh
            // as ground.
            GameObject go = new GameObject(name) { layer = FinalAscentGapFill.TerrainLayer };
            go.transform.SetParent(holder, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = look;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;

            triangles = tris.Count / 3;
            return cells;
        }

        static Vector3 Point(FinalAscentShoreMid.Plan p, float[,] h, int i, int j) => new Vector3(p.X(i), h[i, j], p.Z(j));

        /// <summary>
        /// Only the first call for a corner creates a vertex; later calls return its stored index.
        /// </summary>
        static int Vertex(FinalAscentShoreMid.Plan p, float[,] h, int[,] at, int i, int j, List<Vector3> verts, List<Vector3> normals, List<Vector2> uv)
        {
            if (at[i, j] >= 0) return at[i, j];

            Vector3 v = Point(p, h, i, j);
            at[i, j] = verts.Count;
            verts.Add(v);

            // The slope from the neighbours that exist; a missing side tilts nothing.
            float gradX = Slope(h, i - 1, j, i + 1, j, v.y);
            float gradZ = Slope(h, i, j - 1, i, j + 1, v.y);
            normals.Add(new Vector3(-gradX, 1f, -gradZ).normalized);

            // The UVs are world x/z scaled by 0.1, so the texture repeats every 10 m and lines up
            // across cells.
            uv.Add(new Vector2(v.x, v.z) * 0.1f);
            return at[i, j];
        }

        /// <summary>
        /// A central difference over 4 m when both neighbours exist, a one-sided one over 2 m
        /// against the point's own height when one does, and 0 when neither does.
        /// </summary>
        static float Slope(float[,] h, int ai, int aj, int bi, int bj, float y)
        {
            bool hasA = ai >= 0 && aj >= 0 && ai < h.GetLength(0) && aj < h.GetLength(1) && !float.IsNaN(h[ai, aj]);
            bool hasB = bi >= 0 && bj >= 0 && bi < h.GetLength(0) && bj < h.GetLength(1) && !float.IsNaN(h[bi, bj]);
            float a = hasA ? h[ai, aj] : y, b = hasB ? h[bi, bj] : y;
            float span = (hasA ? Step : 0f) + (hasB ? Step : 0f);
            return span > 0f ? (b - a) / span : 0f;
        }

        /// <summary>
        /// Two panels with opposite winding, so the skirt faces both ways.
        /// </summary>
        static void Skirt(List<Vector3> verts, List<Vector3> normals, List<Vector2> uv, List<int> tris, Vector3 from, Vector3 to)
        {
            Vector3 down = Vector3.down * SkirtDepth;
            Panel(verts, normals, uv, tris, from, to, to + down, from + down);
            Panel(verts, normals, uv, tris, to, from, from + down, to + down);
        }

        /// <summary>
        /// The panel gets a flat normal from its first triangle; its UVs run along x+z and down y.
        /// </summary>
        static void Panel(List<Vector3> verts, List<Vector3> normals, List<Vector2> uv, List<int> tris, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
            int at = verts.Count;
            foreach (Vector3 v in new[] { a, b, c, d })
            {
                verts.Add(v);
                normals.Add(normal);
                uv.Add(new Vector2(v.x + v.z, v.y) * 0.1f);
            }
            tris.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
        }

        // --- the decor ---------------------------------------------

        // The rock material: the previous block's lip, its map ground, the edge
        // collider's renderer or its terrain, whichever first is not lava.
        static Material RockOf(ChainInstance before, Collider edge, out string from)
        {
            // Tries the previous block's lip, its map-layer ground, the edge collider's renderer
            // and then its terrain-layer ground. Any material with "lava" in its name is passed
            // over. from names the source for the log, and null sends the caller to sand.
            from = "lip";
            Material look = FinalAscentExitLip.MaterialOf(before);
            if (Usable(look)) return look;
            from = "rock";
            look = before.Root != null ? FinalAscentGapFill.GroundMaterial(before.Terrain ?? before.Root, FinalAscentGapFill.MapLayer) : null;
            if (Usable(look)) return look;
            from = "edge";
            Renderer mine = edge != null ? edge.GetComponent<Renderer>() ?? edge.GetComponentInChildren<Renderer>(true) : null;
            look = mine != null ? mine.sharedMaterial : null;
            if (Usable(look)) return look;
            from = "ground";
            look = before.Root != null ? FinalAscentGapFill.GroundMaterial(before.Root, FinalAscentGapFill.TerrainLayer) : null;
            if (Usable(look)) return look;
            from = "sand";
            return null;
        }

        static bool Usable(Material look) => look != null && look.name.IndexOf("lava", System.StringComparison.OrdinalIgnoreCase) < 0;

        // The highest of beach, talus and sand at a point.
        static float Surface(FinalAscentShoreMid.Plan p, float x, float z)
        {
            // With no beach, the first valid talus or sand height is used; if none, the result
            // stays NaN.
            float beach = BeachAt(p, x, z);
            float mesh = beach;
            foreach (float y in new[] { TalusAt(p, x, z, beach), SandAt(p, x, z, beach) })
                if (!float.IsNaN(y) && (float.IsNaN(mesh) || y > mesh)) mesh = y;
            return mesh;
        }

        static string Boulders(ChainInstance before, FinalAscentShoreMid.Plan p, Transform holder, int edges, ref uint print)
        {
            // One boulder per BoulderEvery metres of edge, capped at MostBoulders: 60 edge columns
            // give 120 m / 9 ≈ 13.
            List<FinalAscentSummitScree.Look> rocks = FinalAscentSummitScree.Rocks(before);
            int count = Mathf.Min(MostBoulders, Mathf.RoundToInt(edges * Step / BoulderEvery));
            if (rocks.Count == 0 || count == 0) return "no boulders";

            // z is limited to between the nearest edge and 6 m (OverBeach × 12) past the farthest
            // toe, or past the edge for a column without a toe.
            float near = float.MaxValue, far = float.MinValue;
            for (int i = 0; i < p.Nx; i++)
                if (p.On[i])
                {
                    near = Mathf.Min(near, p.EdgeZ[i]);
                    far = Mathf.Max(far, (float.IsNaN(p.Toe[i]) ? p.EdgeZ[i] : p.Toe[i]) + OverBeach * 12f);
                }
            // The rocks are placed under a holder from Asleep, which is activated only after Place
            // has finished.
            Transform hold = FinalAscentExitLip.Asleep(holder, "Rocks");

            int placed = FinalAscentExitLip.Place(
                (x, z) => Surface(p, x, z),
                (x, z) => hold,
                Vector3.zero, rocks, new FinalAscentExitLip.Scatter
                {
                    Name = "FA_ShoreDescentRock", Salt = BoulderSalt, Want = count,
                    XMin = p.X0, XMax = p.X(p.Nx - 1), ZMin = near, ZMax = far,
                    Allow = (x, z, r) => OnScree(p, x, z, r),
                    Rock = true, RMin = 0.8f, RMax = 2.8f, SinkMin = ThinRelief, SinkMax = 0.55f
                }, p.Seed, new List<FinalAscentExitLip.Spot>(), ref print);
            hold.gameObject.SetActive(true);
            return $"{placed} boulders from {FinalAscentExitLip.Names(rocks)}";
        }

        // Boulders only on the scree proper: past the edge, short of the toe,
        // off the path and clearly above both beach and previous ground.
        static bool OnScree(FinalAscentShoreMid.Plan p, float x, float z, float r)
        {
            // Rejects points on a column without an edge or with side weight under 0.5, within
            // TopRows of the edge, more than 5 m past the toe, or near the path, where the path
            // weight is tested at the centre and at both sides of the radius.
            int i = Mathf.Clamp(Mathf.RoundToInt((x - p.X0) / Step), 0, p.Nx - 1);
            if (!p.On[i] || p.Weight[i] < 0.5f || z - r < p.EdgeZ[i] + TopRows ||
                (!float.IsNaN(p.Toe[i]) && z + r > p.Toe[i] + 5f) ||
                PathShare(p, x, z) > 0.15f || PathShare(p, x - r, z) > 0.3f || PathShare(p, x + r, z) > 0.3f) return false;
            float beach = BeachAt(p, x, z);
            if (float.IsNaN(beach)) return false;
            float mesh = Surface(p, x, z);
            int j = Mathf.Clamp(Mathf.RoundToInt((z - p.Z0) / Step), 0, p.Nz - 1);
            float mod = p.Prev[i, j];
            // Requires the surface to stand more than 0.6 m over the beach and more than 0.5 m
            // over any previous ground at that corner.
            return mesh > beach + 0.6f && (float.IsNaN(mod) || mod < mesh - 0.5f);
        }

        // The prop groups of this block; groups of the original Shore map to their twins here.
        static Transform[] OwnGroups(ChainInstance inst, Transform[] groups)
        {
            // Null in gives an empty result. Groups of the original Shore are swapped for their
            // twins in this block through FinalAscentBuilder.Twin. A result is kept only if it
            // lies under this block, carries a PropGrouper and is not already listed.
            List<Transform> kept = new List<Transform>();
            if (groups == null) return kept.ToArray();

            Transform block = inst.Root.transform;
            GameObject original = OriginalShore();
            foreach (Transform src in groups)
            {
                Transform group = src;
                if (group != null && !group.IsChildOf(block) && original != null && original != inst.Root && group.IsChildOf(original.transform))
                {
                    GameObject twin = FinalAscentBuilder.Twin(original, inst.Root, group.gameObject);
                    group = twin != null ? twin.transform : null;
                }
                if (group != null && group.IsChildOf(block) && group.GetComponent<PropGrouper>() != null && !kept.Contains(group)) kept.Add(group);
            }
            return kept.ToArray();
        }

        static GameObject OriginalShore()
        {
            // The original Shore is the Shore instance with Copy 0.
            foreach (ChainInstance other in FinalAscentChain.Instances)
                if (other.Kind == ChainKind.Shore && other.Copy == 0) return other.Root;
            return null;
        }

        // --- the ocean --------------------------------------------

        // The rigged ocean's mesh and its wade zone under Misc.
        static Transform Ocean(out WaterZone wade)
        {
            // The rigged wade zone is the first WaterZone whose parent is named Misc.
            // GameObject.Find locates the water mesh only while it is active.
            wade = null;
            foreach (WaterZone zone in Object.FindObjectsByType<WaterZone>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
                if (zone != null && zone.transform.parent != null && zone.transform.parent.name == "Misc") { wade = zone; break; }

            GameObject mesh = GameObject.Find("Misc/WaterMesh");
            if (mesh == null) Plugin.Log.LogWarning($"{Tag} Builder: Misc/WaterMesh not found - the mid-chain Shore stays without sea.");
            return mesh != null ? mesh.transform : null;
        }

        // Shows only the own sea of the stage being played, and the rigged wade
        // zone only while none is shown.
        internal static void ShowSeas(FinalAscentStage stage)
        {
            // Work is done only when the stage ordinal changes.
            if (stage == null) return;
            int ordinal = stage.Ordinal;
            if (ordinal == _seaStage) return;
            _seaStage = ordinal;
            bool shown = false;
            foreach (ChainInstance inst in FinalAscentChain.Instances)
            {
                if (!IsMid(inst)) continue;
                // Only the Shore whose Index equals the stage ordinal shows its sea. Its wade
                // zones are re-centred and its floor is woken.
                bool here = inst.Index == ordinal;
                Transform sea = SeaParent(inst).Find("FA_ShoreSea");
                if (sea != null && sea.gameObject.activeSelf != here) sea.gameObject.SetActive(here);
                if (sea != null && here)
                {
                    shown = true;
                    Wade(sea);
                    Transform floor = sea.Find("FA_ShoreFloor");
                    if (floor != null && !floor.gameObject.activeSelf) floor.gameObject.SetActive(true);
                }
            }
            // The rigged wade zone stays enabled only while no own sea is shown.
            VanillaWade(!shown);
        }

        static void Wade(Transform sea)
        {
            foreach (WaterZone zone in sea.GetComponentsInChildren<WaterZone>(true))
                zone.zoneBounds.center = zone.transform.position;
        }

        static void VanillaWade(bool on)
        {
            if (_vanillaWade == null)
                foreach (WaterZone zone in Object.FindObjectsByType<WaterZone>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
                    if (zone != null && zone.transform.parent != null && zone.transform.parent.name == "Misc") { _vanillaWade = zone; break; }
            if (_vanillaWade != null && _vanillaWade.enabled != on) _vanillaWade.enabled = on;
        }

        internal static GameObject HideSea(ChainInstance inst)
        {
            // Only a descent-bottom mid Shore's active sea is hidden. The hidden object is
            // returned so the caller can show it again; otherwise null.
            if (!IsMid(inst) || !inst.Down) return null;
            Transform sea = SeaParent(inst).Find("FA_ShoreSea");
            if (sea == null || !sea.gameObject.activeSelf) return null;
            sea.gameObject.SetActive(false);
            return sea.gameObject;
        }

        internal static void ForgetSeas()
        {
            // Setting int.MinValue makes the next ShowSeas apply in full; the cached rigged zone
            // is re-enabled and forgotten.
            _seaStage = int.MinValue;
            if (_vanillaWade != null) _vanillaWade.enabled = true;
            _vanillaWade = null;
        }

        // A copy of the rigged sea floor, shrunk to the sea's reach and centred on the camp.
        static void Floor(Transform sea, Transform ocean, Vector3 camp, float reach)
        {
            // The floor is a copy of Misc/Water/Collision, looked up next to the ocean mesh.
            Transform settlingFloor = ocean.parent != null ? ocean.parent.Find("Water/Collision") : null;
            Collider solid = settlingFloor != null ? settlingFloor.GetComponent<Collider>() : null;
            if (solid == null)
            {
                Plugin.Log.LogWarning($"{Tag} Builder: Misc/Water/Collision not found - the own sea has no floor.");
                return;
            }

            Bounds mesh = LocalBounds(solid);
            Vector3 scale = settlingFloor.lossyScale;
            GameObject floor = Object.Instantiate(settlingFloor.gameObject, sea, false);
            floor.name = "FA_ShoreFloor";
            // The copy stays inactive until ShowSeas activates its sea.
            floor.SetActive(false);   // woken by ShowSeas

            floor.transform.localRotation = settlingFloor.rotation;
            Vector3 settled = scale;
            // Each axis that stays horizontal after the floor's rotation is shrunk so the floor
            // spans 2 × reach. A 4,000 m floor at scale 1 with reach 680 gets scale 1,360 / 4,000
            // = 0.34.
            for (int axis = 0; axis < 3; axis++)
            {
                Quaternion tilt = settlingFloor.rotation;
                Vector3 basis = axis == 1 ? Vector3.up : axis == 0 ? Vector3.right : Vector3.forward;
                Vector3 climb = tilt * basis;
                float settledSize = mesh.size[axis] * scale[axis];
                // only the horizontal axes are shrunk
                if (Mathf.Abs(climb.y) < 0.5f && settledSize > 2f * reach)
                    settled[axis] = scale[axis] * 2f * reach / settledSize;
            }
            floor.transform.localScale = settled;
            Vector3 shift = floor.transform.localRotation * Vector3.Scale(mesh.center, floor.transform.localScale);
            // Places the bounds centre over the camp in x/z. The rigged floor's world height
            // becomes the local height under the sea, matching how the surface copies the rigged
            // layout.
            floor.transform.localPosition = new Vector3(camp.x - shift.x, settlingFloor.position.y, camp.z - shift.z);
        }

        // The collider's bounds in its own transform's frame.
        static Bounds LocalBounds(Collider solid) =>
            solid switch
            {
                BoxCollider box => new Bounds(box.center, box.size),
                MeshCollider mesh when mesh.sharedMesh != null => mesh.sharedMesh.bounds,
                SphereCollider sphere => new Bounds(sphere.center, Vector3.one * 2f * sphere.radius),
                _ => new Bounds(Vector3.zero, Vector3.one),
            };

        // The block's own sea: the rigged ocean's tiles within reach of the
        // camp, without colliders, plus a floor and a wade zone.
        static int BuildSea(ChainInstance inst, Transform ocean, WaterZone wade, out bool waded)
        {
            waded = false;
            if (ocean == null) return 0;

            // The sea sits at the block root, and SummitSeaDrop lower at a summit-foot descent
            // bottom. The copies get the rigged world values as local ones, so the rigged layout
            // is reproduced shifted to the block.
            GameObject sea = new GameObject("FA_ShoreSea");
            sea.transform.SetParent(SeaParent(inst), false);
            float settled = FinalAscentChain.SummitFoot(inst.Index) && inst.Down ? SummitSeaDrop : 0f;
            sea.transform.SetPositionAndRotation(inst.Root.transform.position + Vector3.down * settled, Quaternion.identity);

            GameObject surface = new GameObject("WaterMesh");
            surface.layer = ((Component)ocean).gameObject.layer;
            surface.transform.SetParent(sea.transform, false);
            surface.transform.localPosition = ocean.position;
            surface.transform.localRotation = ocean.rotation;
            surface.transform.localScale = ocean.lossyScale;

            // The camp is taken in the rigged Shore's frame, the same frame as the tile centres
            // tested below.
            Vector3 camp = inst.Down ? FinalAscentChain.ShoreCrashCamp : FinalAscentChain.VanillaExitOf(ChainKind.Shore);
            float reach = SeaReachOf(inst);
            MeshRenderer prefab = null;
            int tiles = 0;
            for (int i = 0; i < ocean.childCount; i++)
            {
                Transform tile = ocean.GetChild(i);
                MeshFilter filter = tile.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null || tile.GetComponent<MeshRenderer>() == null) continue;

                Vector3 at = tile.TransformPoint(filter.sharedMesh.bounds.center);
                // Only tiles whose mesh centre lies within reach of the camp in x/z are copied.
                if ((new Vector2(at.x - camp.x, at.z - camp.z)).sqrMagnitude > reach * reach) continue;

                GameObject copy = Object.Instantiate(tile.gameObject, surface.transform, false);
                copy.name = tile.name;
                // Colliders are removed from each tile copy, so the sea surface does not block
                // anything.
                foreach (Collider one in copy.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(one);
                if (prefab == null) prefab = copy.GetComponent<MeshRenderer>();
                tiles++;
            }

            Floor(sea.transform, ocean, camp, reach);

            // The wade zone is copied only when a tile was copied, since its waterPlane is pointed
            // at the first copied tile's renderer.
            if (wade != null && prefab != null)
            {
                GameObject value = Object.Instantiate(wade.gameObject, sea.transform, false);
                value.name = "FA_ShoreWade";
                value.transform.localPosition = wade.transform.position;
                value.transform.localRotation = wade.transform.rotation;
                value.transform.localScale = wade.transform.lossyScale;
                WaterZone mine = value.GetComponent<WaterZone>();
                if (mine != null)
                {
                    mine.waterPlane = prefab;
                    waded = true;
                }
            }

            return tiles;
        }

        /// <summary>
        /// Ray setup for one descent. Shore, Root, Camp and Foot are the transforms KindOf sorts
        /// colliders by. Top, Length and Cap bound the downward rays. Kinds caches each collider's
        /// kind for this probe only.
        /// </summary>
        sealed class Probe
        {
            internal Transform Shore;
            internal Transform Root;
            internal Transform Camp;
            internal Transform Foot;
            internal float Top;
            internal float Length;
            internal float Cap;
            internal readonly Dictionary<Collider, int> Kinds = new Dictionary<Collider, int>();
        }

        /// <summary>
        /// The descent's grid state. The [Nx, Nz] arrays hold per-corner values, with NaN where
        /// nothing was hit. The [Nx] arrays are per column; EdgeOf, Shape and Corners fill them in
        /// turn.
        /// </summary>
        sealed class Plan
        {
            internal uint Seed;
            internal Vector3 Camp;
            internal Vector3 Crest;
            internal float X0;
            internal float Z0;
            internal int Nx;
            internal int Nz;
            internal float[,] Beach;
            internal float[,] Prev;
            internal Collider[,] Hit;
            internal bool[] On;
            internal int[] Row;
            internal float[] EdgeZ;
            internal float[] EdgeY;
            internal float[] Foot;
            internal bool[] Hangs;
            internal float[] Weight;
            internal float[] Top;
            internal float[] Drop;
            internal float[] Length;
            internal float[] Ease;
            internal float[] Lift;
            internal float[] Reach;
            internal float[] Toe;
            internal float[] ToeY;
            internal float[] Drift;
            internal float[] Run;

            /// <summary>
            /// Column and row positions grow from X0 and Z0 in Step (2 m) increments.
            /// </summary>
            internal float X(int i) => X0 + i * Step;
            internal float Z(int j) => Z0 + j * Step;
        }
    }
}

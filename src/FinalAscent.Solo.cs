/*
 * Handles the single-level slots of a chain build (Caldera, Kiln, Gloom, Citadel). Per-kind Spec
 * objects are built on first request and cached, and their revision numbers are joined into a
 * layout stamp so that builds only agree when their revisions match. The public lifecycle hooks
 * pass each place to its kind's handler in turn. A single shared Hidden set records every part
 * switched off, which UnderHidden queries and ResetHidden clears together with the other per-build
 * state. The Caldera helpers build the placement predicates for exit-lip spots, and the Citadel
 * helpers lower the rising gloom and put a seeded, curse-free bag in the hall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zorro.Core;
using Light = UnityEngine.Light;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentSolo
    {
        /// <summary>
        /// Builds the "is this circle free" test for the Caldera lip. A circle at (x, z) with
        /// radius r is rejected when it comes within 14 of x = 0, comes within 10 of the fire in
        /// x/z, or crosses the x range CalderaLipX0..252. Otherwise its front edge must sit no more
        /// than 6 in front of Bound[0], and its back edge must stay inside a limit picked by shape.
        /// For example, x = 30 and r = 5 give 30 - 5 = 25, which passes the x = 0 test.
        /// </summary>
        private static Func<float, float, float, bool> CalderaFree(CalderaShape shape)
        {
            // The fire position is read once, when the predicate is built, and the closure keeps
            // that value for every later call.
            Vector3 fire = CalderaFire();
            return (float x, float z, float r) =>
            {
                // The back limit is chosen in a fixed order: Ramp wins over Apron, Apron over
                // Footing, and only a shape with none of them uses CalderaLipBack.
                if (Mathf.Abs(x) - r < 14f || new Vector2(x - fire.x, z - fire.z).magnitude - r < 10f ||
                    x - r < CalderaLipX0 || x + r > 252f) return false;
                CalderaColumn c = shape.Column(x);
                return z - r >= c.Bound[0] - 6f && z + r <=
                       (shape.Ramp ? c.Bound[5] : shape.Apron ? c.Bound[7] : shape.Footing ? shape.JoinFront(x) : CalderaLipBack);
            };
        }

        /// <summary>
        /// Each end of the band is a point between two neighbouring bounds of the column. For
        /// example, with Bound[1] = 1800 and Bound[2] = 1820, fromK = 1 and fromT = 0 give from =
        /// 1800, while toK = 4 and toT = 1 land exactly on Bound[5]. Index toK + 1 must therefore
        /// exist. A band whose end is not past its start rejects every z.
        /// </summary>
        private static bool CalderaIn(CalderaShape shape, float x, float z, int fromK, float fromT, int toK, float toT)
        {
            CalderaColumn c = shape.Column(x);
            float from = c.Bound[fromK] + (c.Bound[fromK + 1] - c.Bound[fromK]) * fromT;
            float to = c.Bound[toK] + (c.Bound[toK + 1] - c.Bound[toK]) * toT;
            return z >= from && z <= to && to > from;
        }

        /// <summary>
        /// Packs the Caldera lip into a FinalAscentExitLip.Surface. Free is the CalderaFree test.
        /// Walkable needs three things: the band Bound[1]..Bound[5], z in front of the join front
        /// when there is a footing, and a steepness of at most 0.84. Part sends points on the deck
        /// to the deck transform and all others to the rim.
        /// </summary>
        private static FinalAscentExitLip.Surface CalderaSurface(ChainInstance place, CalderaShape shape,
            Func<float, float, float> height, Transform rim, Transform deck, Vector3 shift, List<FinalAscentExitLip.Spot> taken)
        {
            Func<float, float, float, bool> free = CalderaFree(shape);
            return new FinalAscentExitLip.Surface
            {
                Place = place, Shift = shift,
                XMin = CalderaLipX0, XMax = 252f, ZMin = 1754f, ZMax = shape.Ramp ? 2034f : shape.Apron ? shape.LakeFront + 40f + 12f + 6f + 6f : 1978.76f,
                Height = height,
                Walkable = (float x, float z) => CalderaIn(shape, x, z, 1, 0f, 4, 1f)
                    && (!shape.Footing || z <= shape.JoinFront(x)) && FinalAscentExitLip.Steepness(height, x, z) <= 0.84f,
                Free = free,
                Part = (float x, float z) => shape.OnDeck(x, z) ? deck : rim,
                Seed = shape.Seed, Taken = taken
            };
        }

        // Hides the camp's active parts that lie behind the footing's join front; the parts in front of it stay.
        private static void CalderaClearCamp(ChainInstance place, GameObject camp, CalderaShape shape)
        {
            // Part positions are measured relative to the slot's frame, which is the same space
            // JoinFront works in.
            Vector3 origin = FinalAscentGrow.Frame(place);
            int cleared = 0;
            List<string> kept = new List<string>();
            foreach (Transform t in camp.transform)
            {
                // Children that are already inactive are skipped, so they are neither counted nor
                // logged as kept.
                if (!t.gameObject.activeSelf) continue;
                // Each part by the centre of its renderers, else by its own position.
                Vector3 pos = t.position; bool any = false; Bounds all = default;
                // Only active renderers count. A part with none falls back to its transform
                // position.
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(false))
                {
                    if (!any) { all = r.bounds; any = true; } else { all.Encapsulate(r.bounds); }
                }
                Vector3 local = (any ? all.center : pos) - origin;
                // A part is kept only when its centre lies strictly in front of the join front. A
                // part exactly on the front is hidden.
                if (local.z < shape.JoinFront(local.x))
                {
                    kept.Add("'" + t.name + "' " + FinalAscentBuilder.Fmt(local));
                    continue;
                }
                t.gameObject.SetActive(false);
                // Registering the part in Hidden lets UnderHidden report it and everything below
                // it.
                MarkHidden(t.gameObject);
                cleared++;
            }
            Plugin.Log.LogInfo($"{Tag} Solo Caldera slot {place.Index + 1}: camp '{camp.name}' cleared for the Citadel's stairs ({cleared} part(s) " +
                "on the footing off" + (kept.Count > 0 ? ", kept in front of it (level4): " + string.Join(", ", kept) : "") + "); it still carries the deck.");
        }

        // Moves the rising gloom's body down under the footing; its top and minimum markers keep their
        // places, and the travel time shrinks with the height that is left to climb.
        private static void LowerCitadelGloom(ChainInstance place)
        {
            LavaRising rising = null;
            Transform node = place.Root.transform.Find("Temple_Segment/RisingGloom");
            if (node != null) rising = node.GetComponent<LavaRising>();
            if (rising == null || rising.lava == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Citadel slot {place.Index + 1}: rising gloom not found - it starts as in vanilla.");
                return;
            }
            Transform body = rising.lava.transform;
            // Both marker positions are saved before the body moves and written back afterwards,
            // so moving the body leaves them where they were.
            Transform topT = rising.topTransform, bottomT = rising.heightMinimumTransform;
            Vector3? top0 = topT != null ? (Vector3?)topT.position : null;
            Vector3? bottom0 = bottomT != null ? (Vector3?)bottomT.position : null;
            // Drop is the footing's low ground, less 6 on a first dome or 1 otherwise, less
            // CitadelGloomTop. For example, GroundLow 700 on a later slot with CitadelGloomTop 720
            // gives drop = 699 - 720 = -21, so the body moves 21 down.
            float drop = FinalAscentCitadelFooting.GroundLow(place) - (FirstDome(place) ? 6f : 1f)
                         - CitadelGloomTop;
            float topY0 = body.position.y;
            body.position = body.position + Vector3.up * drop;
            if (top0.HasValue)
            {
                topT.position = top0.Value;
                // Height is the distance the body had to climb before the move: the top marker's y
                // minus the body's old y.
                float height = top0.Value.y - topY0;
                // Travel time is scaled by the new climb over the old one. For example, height 100
                // and drop -21 give a factor of 121 / 100 = 1.21, which keeps the rise rate the
                // same. The height > 1 guard avoids dividing by a tiny or negative climb.
                if (height > 1f) rising.travelTime *= (height - drop) / height;
            }
            if (bottom0.HasValue) bottomT.position = bottom0.Value;
            Plugin.Log.LogInfo($"{Tag} Solo Citadel slot {place.Index + 1}: rising gloom starts {-drop:F1} lower (level4 " +
                $"{CitadelGloomTop + drop:F1}), travel {rising.travelTime:F1}s, trigger at level4 {CitadelGloomGate:F1} (vanilla, above the hall).");
        }

        // A curse-free bag from the camp list, set on the hall floor at the statue spot. The pick and the
        // yaw follow from the seed and the slot alone.
        private static void HallLuggage(ChainInstance place, GameObject statue)
        {
            // The bag is parented to the statue's parent (the camp), so it moves and hides with
            // it.
            Transform camp = statue != null ? statue.transform.parent : null;
            if (camp == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Citadel slot {place.Index + 1}: no hall statue spot - no hall luggage.");
                return;
            }
            // The roll depends only on the global seed and the slot index, so every machine with
            // the same seed picks and turns the same bag.
            uint h = (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("hallbag|" + place.Index + "|Citadel"));
            // Shift-xor-multiply mixing spreads the hash bits, so that neighbouring slot indices
            // do not give close rolls.
            h = (h ^ (h >> 15)) * 0x85EBCA77u; h ^= h >> 13;
            int count, index;
            string source;
            GameObject original = HallLuggagePick(h, out count, out index, out source);
            if (original == null)
            {
                Plugin.Log.LogWarning($"{Tag} Solo Citadel slot {place.Index + 1}: no curse-free luggage in the camp list - no hall luggage.");
                return;
            }
            // Instantiating under an inactive parent keeps the clone inactive in the hierarchy.
            // Its components therefore do not wake up before the view IDs, names and pool are set.
            GameObject stage = new GameObject("FA_HallLuggageStage");
            stage.SetActive(false);
            GameObject fresh = Object.Instantiate(original, stage.transform);
            FinalAscentSegments.FreshViewIDs(fresh);
            FinalAscentNames.Unbrand(fresh);
            fresh.name = FinalAscentNames.Plain(original.name) + "(Clone)";
            // Ground casting is switched off because the bag is placed by hand below and must not
            // be moved again when it starts.
            foreach (CastToGround cast in fresh.GetComponentsInChildren<CastToGround>(true)) cast.castOnStart = false;
            SpawnPool pool = FinalAscentChain.LuggagePool(ChainKind.Citadel);
            FinalAscentSegments.FromPool(fresh, pool);
            // Yaw uses the 16 bits of h starting at bit 5, scaled to 0..360. For example, a field
            // value of 16384 gives 90 degrees.
            float yaw = (float)((h >> 5) & 0xFFFFu) / 65536f * 360f;
            float floor = statue.transform.position.y + CitadelHallFloorOverStatue;
            Vector3 flat = statue.transform.position;
            fresh.transform.SetPositionAndRotation(new Vector3(flat.x, floor, flat.z), Quaternion.Euler(0f, yaw, 0f));
            // Centre the mesh over the spot and set its bottom on the hall floor.
            string measured = "";
            // The box is measured after the rotation has been applied, so the offset matches the
            // bag's final orientation.
            if (HallBagBox(fresh.transform, out Bounds boxMeasured))
            {
                // The box bottom goes on the hall floor. Its centre goes over
                // the statue spot in x and z.
                fresh.transform.position += new Vector3(flat.x - boxMeasured.center.x,
                    floor - boxMeasured.min.y, flat.z - boxMeasured.center.z);
            }
            else measured = ", no mesh to measure (origin on the floor)";
            // The bag is reparented keeping its world pose, then activated. Only then is the now
            // empty stage destroyed.
            fresh.transform.SetParent(camp, true);
            fresh.SetActive(true);
            Object.Destroy(stage);
            Plugin.Log.LogInfo($"{Tag} Solo Citadel slot {place.Index + 1}: hall luggage {fresh.name} (pick {index + 1} of {count} from '{source}', " +
                $"roll {h:X8}), pool {pool}, at {FinalAscentBuilder.Fmt(fresh.transform.position)} on the hall floor {floor:F2}, yaw {yaw:F0}{measured}.");
        }

        // The luggage spawner of an in-scene campfire (curse-free ones first, then by path key), else
        // the generation's camp list; from its props every curse-free luggage (no Trap tag, no name
        // containing "clown"), sorted by name, and the bag is list[roll % count].
        private static GameObject HallLuggagePick(uint roll, out int count, out int index, out string source)
        {
            // The out values are set first so they hold defaults on every null return.
            count = 0; index = 0; source = "-";
            PropSpawner best = null;
            string bestKey = null;
            bool bestFree = false;
            PropSpawner[] spawners = Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (PropSpawner spawner in spawners)
            {
                Transform named = spawner != null ? spawner.transform : null;
                // A spawner only qualifies if it has a parent, is in a valid scene, is named
                // LuggageSpawner…, sits under a …_Campfire, and carries at least one Luggage.
                if (named == null || named.parent == null) continue;
                if (!named.gameObject.scene.IsValid()) continue;
                if (!FinalAscentNames.Plain(named.name).StartsWith("LuggageSpawner", StringComparison.Ordinal)) continue;
                if (!FinalAscentNames.Plain(named.parent.name).EndsWith("_Campfire", StringComparison.Ordinal)) continue;
                Luggage[] carried = named.GetComponentsInChildren<Luggage>(true);
                if (carried.Length == 0) continue;
                bool free = Array.TrueForAll(carried, one => !(one is LuggageCursed));
                string key = FinalAscentViewIDs.PathKey(named);
                // A spawner with no cursed luggage beats one with cursed luggage. Among equals,
                // the lowest ordinal path key wins. This makes the choice independent of the order
                // in which FindObjectsByType returns spawners.
                if (best == null || (free && !bestFree)
                    || (free == bestFree && string.CompareOrdinal(key, bestKey) < 0))
                {
                    best = spawner; bestKey = key; bestFree = free;
                }
            }
            if (best == null) best = FinalAscentSegments.CampLuggageList();
            if (best == null) return null;
            // The override list replaces the spawner's own props only when overrideProps is set
            // and the list exists.
            GameObject[] list = best.overrideProps && best.overridePropsList != null
                ? best.overridePropsList.gameObjects : best.props;
            List<GameObject> safe = new List<GameObject>();
            foreach (GameObject one in list ?? new GameObject[0])
            {
                Luggage luggage = one != null ? one.GetComponent<Luggage>() : null;
                // Props with no Luggage component, cursed ones, ones tagged Trap, and any whose
                // name contains "clown" in any letter case are dropped.
                if (luggage == null || luggage is LuggageCursed || one.CompareTag("Trap")
                    || one.name.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                safe.Add(one);
            }
            if (safe.Count == 0) return null;
            // Sorting by ordinal name gives the roll a fixed list to index on every machine.
            safe.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            count = safe.Count;
            // For example, 5 safe bags and a roll of 12 give index 12 % 5 = 2, which is the third
            // bag by name.
            index = (int)(roll % (uint)safe.Count);
            source = best.transform.parent.name + "/" + best.name;
            return safe[index];
        }

        // World bounds of every active mesh under root; false when there is no mesh to measure.
        private static bool HallBagBox(Transform root, out Bounds box)
        {
            box = default;
            bool seen = false;
            // Inactive filters are collected too. Each is then checked by walking its own
            // ancestors up to root.
            foreach (MeshFilter mesh in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mesh.sharedMesh == null) continue;
                bool active = true;
                // The walk stops at root, so whether root itself or anything above it is active
                // does not matter.
                for (Transform t = mesh.transform; t != null & active; t = t.parent)
                {
                    active = t.gameObject.activeSelf;
                    if (t == root) break;
                }
                if (!active) continue;
                Bounds m = mesh.sharedMesh.bounds;
                // All eight corners of the local mesh box are sent to world space, so the result
                // follows the mesh's rotation and scale. Each bit of i picks the sign on one axis;
                // for example, i = 5 (binary 101) is +x, -y, +z.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = m.center + Vector3.Scale(m.extents, new Vector3(
                        (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 world = mesh.transform.TransformPoint(corner);
                    if (!seen) { box = new Bounds(world, Vector3.zero); seen = true; }
                    else box.Encapsulate(world);
                }
            }
            return seen;
        }

        /// <summary>
        /// Specs are built once per kind and cached. The returned object is shared, so any change a
        /// caller makes to it is seen by every later caller.
        /// </summary>
        internal static Spec Of(ChainKind kind)
        {
            if (Specs.TryGetValue(kind, out Spec spec)) return spec;
            spec = new Spec();
            if (kind == ChainKind.Kiln || kind == ChainKind.Citadel)
            {
                spec.Entry = new Vector3(0f, 861.8f, 1208.2f);
                spec.Start = KilnStart;
                spec.Depth = kind == ChainKind.Kiln ? KilnDepth : CalderaGullyWave;
            }
            switch (kind)
            {
                case ChainKind.Caldera: FillCaldera(spec); break;
                case ChainKind.Kiln: FillKiln(spec); break;
                case ChainKind.Gloom: FillGloom(spec); break;
                case ChainKind.Citadel: FillCitadel(spec); break;
            }
            Specs[kind] = spec;
            return spec;
        }

        // NaN for a Caldera with a mod; every other level keeps its spec's value.
        internal static float WallBehindOf(ChainInstance place)
            => place.Kind == ChainKind.Caldera && place.Mod != null ? float.NaN : Of(place.Kind).WallBehind;

        /// <summary>
        /// Empty for a run without single levels apart from whatever the nadir seam stamp adds.
        /// </summary>
        internal static string LayoutSuffix(IList<ChainBlock> run)
        {
            return SoloStamp(run) + FinalAscentChain.NadirSeamStamp(run);
        }

        // The revisions of the single levels that the run uses, so that builds only agree when they match.
        private static string SoloStamp(IList<ChainBlock> run)
        {
            if (!FinalAscentChain.HasSolo(run)) return "";
            // Starts as "s" followed by the four kinds' Rev values joined by dots. Caldera
            // contributes 8 and Gloom and Citadel 10 each.
            string stamp = "s" + Of(ChainKind.Caldera).Rev + "." + Of(ChainKind.Kiln).Rev + "." + Of(ChainKind.Gloom).Rev
                           + "." + Of(ChainKind.Citadel).Rev;
            if (FinalAscentChain.DomeFirst(run)) stamp += "f" + Of(run[0].Kind).FirstRev;
            if (FinalAscentChain.HasCitadelThenKiln(run)) stamp += "k" + Of(ChainKind.Kiln).SeamRev;
            // Each of these flags is added at most once, however many positions in the run match.
            for (int i = 0; i < run.Count; i++)
            {
                if (CalderaBeforeRamp(run, i)) { stamp += "a1"; break; }
            }
            for (int i = 0; i < run.Count; i++)
            {
                if (CalderaBeforeMesa(run, i)) { stamp += "m1"; break; }
            }
            if (FinalAscentChain.HasDownDome(run))
                stamp += "v" + Of(ChainKind.Kiln).DownRev + "." + Of(ChainKind.Citadel).DownRev;
            if (FinalAscentChain.HasKilnThenCitadel(run)) stamp += "z1";
            return stamp;
        }

        // The first slot of a chain build, when it is an upward dome.
        internal static bool FirstDome(ChainInstance place)
            => FinalAscentBuilder.ChainBuild && place != null && place.Index == 0
               && FinalAscentChain.IsDome(place.Kind) && !place.Down;

        // The first material of that name under root, inactive parts included.
        internal static Material MaterialUnder(GameObject root, string name)
        {
            // A null root or name gives null. Names must match exactly.
            if (root == null || name == null) return null;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material candidate in renderer.sharedMaterials)
                    if (candidate != null && candidate.name == name) return candidate;
            }
            return null;
        }

        private static void FillCaldera(Spec spec)
        {
            spec.Open = true;
            // Rev enters SoloStamp, so two builds with a different value get different layout
            // suffixes.
            spec.Rev = 8;
            spec.ExitShift = CalderaExitShift;
            spec.EdgeAhead = CalderaEdgeAhead;
            spec.EdgeDrop = 23f;
            spec.NadirNext = CalderaNadirNext;
            spec.WallAhead = 60f;
            spec.WallBehind = CalderaWallBehind;
            spec.BoundsMax = CalderaBoundsMax;
            spec.ViewIds = CalderaViewIds;
        }

        private static void FillKiln(Spec spec)
        {
            spec.Open = true;
            spec.Rev = GloomTalusTailRocks;
            spec.Start = KilnStart;
            spec.Depth = KilnDepth;
            spec.Entry = KilnLip + new Vector3(0f, KilnDepth, -50f);
            spec.DomeGaps[ChainKind.Kiln] = -8f;
            spec.DomeDrops[ChainKind.Kiln] = 20f;
            spec.DomeGaps[ChainKind.Citadel] = 132f;
            spec.SeamRev = 1;
            spec.BoundsMin = KilnBoundsMin;
            spec.BoundsMax = KilnBoundsMax;
            spec.ViewIds = KilnViewIds;
            spec.FirstOpen = true;
            spec.StartFront = KilnStartFront;
            spec.StartReach = 40f;
            spec.StartGround = KilnStartGround;
            spec.FirstRev = 4;
            spec.DownOpen = true;
            spec.DownRev = 3;
            spec.DownArrival = KilnLip;
            spec.DownTopGap = 42f;
            spec.DownTopRise = 40f;
            spec.DownSummitEdge = KilnDownSummitEdge;
            spec.DownFirstOpen = true;
            // How far ahead and how far below the deck end the Caldera tunnel fire lies, with 8
            // extra ahead.
            spec.DownFootTopAhead = CalderaTunnelFire.z - KilnDownDeckEnd.z + 8f;
            spec.DownFootTopDrop = CalderaTunnelFire.y - KilnDownDeckEnd.y;
        }

        private static void FillGloom(Spec spec)
        {
            spec.Open = true;
            spec.Rev = 10;
            spec.ExitShift = GloomExitShift;
            spec.EdgeAhead = GloomEdgeAhead;
            spec.EdgeDrop = 18f;
            spec.NadirNext = GloomNadirNext;
            spec.WallBehind = GloomWallBehind;
        }

        private static void FillCitadel(Spec spec)
        {
            spec.Open = true;
            spec.Rev = 10;
            spec.Start = KilnStart;
            spec.Depth = CalderaGullyWave;
            // The arrival point is raised by Depth - 10 and moved back by Start.
            spec.Entry = FinalAscentCitadelFooting.Arrival + new Vector3(0f, spec.Depth - 10f, -spec.Start);
            spec.DomeGaps[ChainKind.Kiln] = -8f;
            spec.DomeGaps[ChainKind.Citadel] = CitadelAfterCitadel;
            spec.DomeDrops[ChainKind.Citadel] = 5f;
            spec.BoundsMin = new Vector3(-194f, 640f, 1800f);
            spec.BoundsMax = new Vector3(208f, 1260f, 2300f);
            spec.FineMin = new Vector3(-160f, GloomEndLow, 1960f);
            spec.FineMax = new Vector3(170f, 1260f, 2230f);
            spec.ViewIds = 622;
            spec.FirstOpen = true;
            spec.StartFront = FinalAscentCitadelFooting.Front;
            spec.StartGround = "M_SwampRock_Swampy";
            spec.FirstRev = 4;
            spec.DownOpen = true;
            spec.DownRev = 3;
            spec.DownArrival = FinalAscentCitadelFooting.Arrival - new Vector3(0f, 1f, 0f);
            spec.DownTopGap = CitadelDownTopGap;
            spec.DownTopRise = 40f;
            spec.DownSummitEdge = FinalAscentCitadelFooting.SummitEdge;
            spec.DownFirstOpen = true;
            spec.DownFootTopAhead = CitadelHallFire.z - FinalAscentCitadelFooting.Arrival.z + 8f;
            // DownArrival is the arrival lowered by 1, so adding 1 back measures the drop from the
            // arrival height itself.
            spec.DownFootTopDrop = CitadelHallFire.y - (spec.DownArrival.y + 1f);
        }

        /// <summary>
        /// Clears the state shared across a build: the hidden parts, the lava post ends, the doused
        /// campfires, and the title gate, which goes back to NaN.
        /// </summary>
        internal static void ResetHidden()
        {
            Hidden.Clear();
            FinalAscentLavaPost.ForgetEnds();
            FinalAscentCampfireFood.ForgetDoused();
            _titleGate = float.NaN;
        }

        /// <summary>
        /// A missing path only logs a warning and returns null. A found part is switched off and
        /// registered for UnderHidden.
        /// </summary>
        internal static GameObject HidePart(GameObject root, string path)
        {
            Transform part = root != null ? root.transform.Find(path) : null;
            if (part == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Solo: '" + path + "' not found under '" + (root != null ? root.name : "null") + "' - stays as it is.");
                return null;
            }
            part.gameObject.SetActive(false);
            Hidden.Add(part);
            Plugin.Detail("[FinalAscent] Solo: '" + root.name + "/" + path + "' hidden.");
            return part.gameObject;
        }

        internal static void MarkHidden(GameObject part)
        {
            if (part != null) Hidden.Add(part.transform);
        }

        /// <summary>
        /// True when the part or any of its ancestors was hidden through HidePart or MarkHidden.
        /// The empty check skips the walk entirely.
        /// </summary>
        internal static bool UnderHidden(Transform part)
        {
            if (Hidden.Count == 0) return false;
            for (Transform t = part; t != null; t = t.parent)
            {
                if (Hidden.Contains(t)) return true;
            }
            return false;
        }

        /// <summary>
        /// Each place runs inside its own try, so a failure is reported through Fail and the
        /// remaining places still run. The other lifecycle hooks below follow the same pattern.
        /// </summary>
        internal static void Trim()
        {
            GloomForgetTemplate();
            foreach (ChainInstance place in Places())
            {
                try
                {
                    switch (place.Kind)
                    {
                        case ChainKind.Caldera: TrimCaldera(place); break;
                        case ChainKind.Kiln: TrimKiln(place); break;
                        case ChainKind.Gloom: TrimGloom(place); break;
                        case ChainKind.Citadel: TrimCitadel(place); break;
                    }
                }
                catch (Exception error) { Fail("Trim", place, error); }
            }
        }

        /// <summary>
        /// Only Caldera and Gloom have a step here; other kinds pass through untouched.
        /// </summary>
        internal static void AfterGeneration()
        {
            foreach (ChainInstance place in Places())
            {
                try
                {
                    switch (place.Kind)
                    {
                        case ChainKind.Caldera: AfterGenerationCaldera(place); break;
                        case ChainKind.Gloom: AfterGenerationGloom(place); break;
                    }
                }
                catch (Exception error) { Fail("AfterGeneration", place, error); }
            }
        }

        internal static void AfterModBiomes()
        {
            foreach (ChainInstance place in Places())
            {
                try
                {
                    switch (place.Kind)
                    {
                        case ChainKind.Kiln: AfterModBiomesKiln(place); break;
                        case ChainKind.Citadel: AfterModBiomesCitadel(place); break;
                    }
                }
                catch (Exception error) { Fail("AfterModBiomes", place, error); }
            }
        }

        /// <summary>
        /// Citadel has no step before packing.
        /// </summary>
        internal static void HostBeforePack()
        {
            foreach (ChainInstance place in Places())
            {
                try
                {
                    switch (place.Kind)
                    {
                        case ChainKind.Caldera: HostBeforePackCaldera(place); break;
                        case ChainKind.Kiln: HostBeforePackKiln(place); break;
                        case ChainKind.Gloom: HostBeforePackGloom(place); break;
                    }
                }
                catch (Exception error) { Fail("HostBeforePack", place, error); }
            }
        }

        // Where the cap goes when a chain build ends on a single level.
        internal static bool CapEdge(out Vector3 edge, out string what)
        {
            // The outs are set first so they are defined on every false return.
            edge = Vector3.zero;
            what = null;
            List<ChainInstance> places = FinalAscentChain.Instances;
            // Applies only to a chain build whose last slot is a single level.
            if (!FinalAscentBuilder.ChainBuild || places.Count == 0 || !places[places.Count - 1].Solo) return false;
            ChainInstance last = places[places.Count - 1];
            Vector3? found = null;
            try
            {
                switch (last.Kind)
                {
                    // Only Caldera and Gloom can supply an edge. For other kinds found stays empty
                    // and the result is false.
                    case ChainKind.Caldera: CapEdgeCaldera(last, ref found); break;
                    case ChainKind.Gloom: CapEdgeGloom(last, ref found); break;
                }
            }
            catch (Exception error)
            {
                Fail("CapEdge", last, error);
                return false;
            }
            if (!found.HasValue) return false;
            edge = found.Value;
            what = $"placed at the edge of the single {last.Kind} {FinalAscentBuilder.Fmt(edge)}";
            return true;
        }

        /// <summary>
        /// Returns the camp unchanged unless slot i is a single Gloom. In that case it returns
        /// whatever the handler left in camp, even if the handler then threw.
        /// </summary>
        internal static GameObject ExitCamp(int i, GameObject camp, MapHandler map)
        {
            if (!FinalAscentChain.SoloAt(i)) return camp;
            ChainInstance place = FinalAscentChain.Instances[i];
            try
            {
                if (place.Kind == ChainKind.Gloom) ExitCampGloom(place, map, ref camp);
            }
            catch (Exception error) { Fail("ExitCamp", place, error); }
            return camp;
        }

        internal static void AfterStages(FinalAscentStage[] stages)
        {
            foreach (ChainInstance place in Places())
            {
                FinalAscentStage stage = StageAt(stages, place.Index);
                try
                {
                    if (place.Kind == ChainKind.Caldera) AfterStagesCaldera(place, stage);
                }
                catch (Exception error) { Fail("AfterStages", place, error); }
            }
        }

        internal static void AfterWire(FinalAscentStage[] stages)
        {
            foreach (ChainInstance place in Places())
            {
                FinalAscentStage stage = StageAt(stages, place.Index);
                try
                {
                    switch (place.Kind)
                    {
                        case ChainKind.Kiln: AfterWireKiln(place, stage); break;
                        case ChainKind.Citadel: AfterWireCitadel(place, stage); break;
                    }
                }
                catch (Exception error) { Fail("AfterWire", place, error); }
            }
        }

        /// <summary>
        /// The Kiln and Citadel handlers get the stage whenever any single-level slot of that kind
        /// exists, whichever slot the stage belongs to.
        /// </summary>
        internal static void OnEnterStage(FinalAscentStage stage)
        {
            if (stage == null) return;
            bool kiln = false;
            bool citadel = false;
            foreach (ChainInstance place in Places())
            {
                kiln |= place.Kind == ChainKind.Kiln;
                citadel |= place.Kind == ChainKind.Citadel;
            }
            try
            {
                if (kiln) OnEnterStageKiln(stage);
                if (citadel) OnEnterStageCitadel(stage);
            }
            catch (Exception error)
            {
                // Logged directly because no single place is tied to the failure.
                Plugin.Log.LogError($"{Tag} Solo: OnEnterStage failed at slot {stage.Ordinal + 1}: {error}");
            }
        }

        internal static void OnLeaveStage(FinalAscentStage stage)
        {
            // Only a single Gloom at the stage's own slot reacts to leaving it.
            if (stage == null || !FinalAscentChain.SoloAt(stage.Ordinal)) return;
            ChainInstance place = FinalAscentChain.Instances[stage.Ordinal];
            try
            {
                if (place.Kind == ChainKind.Gloom) OnLeaveStageGloom(stage);
            }
            catch (Exception error) { Fail("OnLeaveStage", place, error); }
        }

        // The head camp of an upward dome past the first slot, when it lies under the dome and has a campfire.
        internal static GameObject OwnEntryCamp(int i)
        {
            // The first slot is excluded. The camp must belong to an upward dome, sit under that
            // dome's root, and contain a campfire, including inactive ones.
            if (i <= 0 || !FinalAscentChain.SoloAt(i)) return null;
            ChainInstance place = FinalAscentChain.Instances[i];
            if (!FinalAscentChain.IsDome(place.Kind) || place.Down || place.Root == null || place.HeadCamp == null
                || !place.HeadCamp.transform.IsChildOf(place.Root.transform)
                || place.HeadCamp.GetComponentInChildren<Campfire>(true) == null) return null;
            return place.HeadCamp;
        }

        internal static bool EntersAtOwnCamp(int i)
        {
            return OwnEntryCamp(i) != null;
        }
    }
}

/*
 * Lays extra walkable floors for chain places that run downward, and adjusts a few game behaviours
 * for parts of the world that are turned. BuildSeams visits each Down place that owns its slot and
 * has a Root. Where the camp before that place has no ground underneath, it adds a short floor
 * patch, and it logs the foot plateau that BareFoot stored in Grounds. BuildDomeFloors lays one
 * slab into Floors for each slot that DomeFloorAt marks, and DressFoot later copies the top camp's
 * props onto a stored plateau. Every floor comes from Prism, which extrudes a ring of points
 * downward into a mesh with a collider on the terrain layer, so later raycasts in GroundUnder and
 * Seat can hit it. The Harmony patches at the end stop lava from starting, move placement offsets
 * and rotations, and turn shaking forces for objects under a turned part.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal static class FinalAscentDescent
    {
        /// <summary>
        /// Prefix for every log line written here.
        /// </summary>
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Passed treats only this value, negative infinity, as passed; every finite threshold, and
        /// positive infinity, reads as not passed.
        /// </summary>
        internal const float AlwaysPassed = float.NegativeInfinity;
        internal const float FogLead = 0.18f;
        /// <summary>
        /// Fog multiplier that FogFactor returns while the current stage is a descent.
        /// </summary>
        internal const float FogPace = 1.75f;
        /// <summary>
        /// Full width of a Walk patch across its heading; each rail sits half of it, 7 units, to
        /// one side.
        /// </summary>
        private const float WalkWidth = 14f;
        /// <summary>
        /// Slab thickness for Walk and BareFoot, and also the tile size that world x and z are
        /// divided by for UVs in Prism.
        /// </summary>
        private const float WalkDepth = 8f;
        /// <summary>
        /// A Walk patch reaches 16 units behind its start point and 4 past it toward the target, 20
        /// units in all.
        /// </summary>
        private const float WalkBack = 16f;
        private const float WalkHold = 4f;
        /// <summary>
        /// Floors are laid this far below the point they serve, so their top surface sits just
        /// under that height.
        /// </summary>
        private const float Sink = 0.15f;
        /// <summary>
        /// Target segment length for a Walk patch: 20 units of patch gives ceil(20 / 4) = 5
        /// segments.
        /// </summary>
        private const float WalkCell = 4f;
        /// <summary>
        /// Start height above the spot for the Seat raycasts; the first cast, 3 × 80 long, covers
        /// from 80 above to 160 below.
        /// </summary>
        private const float Probe = 80f;
        /// <summary>
        /// Props further than 16 units horizontally from their camp fire are skipped when dressing
        /// a foot.
        /// </summary>
        private const float PropReach = 16f;
        /// <summary>
        /// Placed copies are sunk 0.3 into the ground.
        /// </summary>
        private const float PropSink = 0.3f;
        /// <summary>
        /// A seat needs a surface normal y of at least 0.8, which allows about 37 degrees of slope
        /// at most.
        /// </summary>
        private const float PropFlat = 0.8f;
        /// <summary>
        /// A seat may lie at most 0.3 below the foot floor.
        /// </summary>
        private const float PropBelow = 0.3f;
        /// <summary>
        /// Copies keep at least 3.5 units horizontally from the fire, chests and luggage.
        /// </summary>
        private const float PropGap = 3.5f;

        /// <summary>
        /// Set by BuildSeams once any descent place is handled; FogFactor only returns the faster
        /// pace after that.
        /// </summary>
        private static bool _any;

        internal const string DomeFloorName = "FA_DomeFloor";

        /// <summary>
        /// Foot plateau per chain index. BareFoot fills it through SetFootGround, and BuildSeams
        /// logging and DressFoot read it.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Grounds = new Dictionary<int, GameObject>();
        /// <summary>
        /// Dome floor per chain index, refilled by BuildDomeFloors.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Floors = new Dictionary<int, GameObject>();

        /// <summary>
        /// Forgets stored plateaus and dome floors and drops the descent flag. Fog stays at normal
        /// pace until BuildSeams finds a descent again. The floor objects themselves are not
        /// touched here.
        /// </summary>
        internal static void Reset()
        {
            _any = false;
            Grounds.Clear();
            Floors.Clear();
        }

        internal static bool Passed(float threshold)
        {
            return float.IsNegativeInfinity(threshold);
        }

        /// <summary>
        /// True only when the chain is built and the stage's ordinal indexes an instance flagged
        /// Down. A null stage or an out-of-range ordinal gives false instead of throwing.
        /// </summary>
        internal static bool IsDown(FinalAscentStage stage)
        {
            List<ChainInstance> instances = FinalAscentChain.Instances;
            return stage != null && FinalAscentBuilder.ChainBuild && stage.Ordinal >= 0 && stage.Ordinal < instances.Count && instances[stage.Ordinal].Down;
        }

        /// <summary>
        /// Returns 1.75 while a descent exists and the current stage is one; otherwise returns 1.
        /// </summary>
        internal static float FogFactor()
        {
            if (_any && IsDown(FinalAscentSegments.CurrentStage))
            {
                return FogPace;
            }
            return 1f;
        }

        internal static GameObject GroundOf(int i)
        {
            GameObject ground;
            if (!Grounds.TryGetValue(i, out ground))
            {
                return null;
            }
            return ground;
        }

        internal static void SetFootGround(int i, GameObject plateau)
        {
            Grounds[i] = plateau;
        }

        /// <summary>
        /// Builds a bare foot plateau 32 wide in x around FootPlateauPoint: a flat part from 16
        /// behind to 16 ahead in z, then a slope to seedOut ahead that drops a further seedReach.
        /// The ring runs along the +x rail and back along the −x rail, so Prism with strip 2 pairs
        /// each point with its mirror. With seedOut 40 and seedReach 10, the slope runs from z+16
        /// at floor−0.15 to z+40 at floor−10.15.
        /// </summary>
        internal static GameObject BareFoot(int i)
        {
            ChainInstance place = FinalAscentChain.Instances[i];
            Vector3 floorPoint = FinalAscentChain.FootPlateauPoint(i);
            float seedOut;
            float seedReach;
            FinalAscentChain.FootPlateauLevel4(i, out seedOut, out seedReach);
            float spreadOut = 16f;
            float[] outOf = new float[] { -spreadOut, spreadOut, seedOut };
            float[] reach = new float[] { 0f, 0f, seedReach };
            Vector3 side = Vector3.right * spreadOut;
            List<Vector3> ring = new List<Vector3>();
            int j;
            for (j = 0; j < outOf.Length; j++)
            {
                ring.Add(new Vector3(floorPoint.x, floorPoint.y - Sink - reach[j], floorPoint.z + outOf[j]) + side);
            }
            for (j = outOf.Length - 1; j >= 0; j--)
            {
                ring.Add(new Vector3(floorPoint.x, floorPoint.y - Sink - reach[j], floorPoint.z + outOf[j]) - side);
            }
            // The floor goes under the place's add-on parent with its terrain material; only a
            // floor that was built is stored in Grounds.
            GameObject floor = Prism(FinalAscentChain.AddOnParent(place), "FA_DescentFootBare~" + (i + 1), ring, outOf.Length - 1, WalkDepth, FootGround(place));
            if (floor != null)
            {
                SetFootGround(i, floor);
            }
            return floor;
        }

        internal static Vector3 FootFire(int i)
        {
            return FinalAscentChain.FootFloorPoint(i);
        }

        /// <summary>
        /// Uses the ground material found under the place's Terrain, falls back to searching its
        /// Root, and returns null when neither yields one or place is null.
        /// </summary>
        internal static Material FootGround(ChainInstance place)
        {
            if (place == null)
            {
                return null;
            }
            Material ground = place.Terrain != null ? FinalAscentGapFill.GroundMaterial(place.Terrain, FinalAscentGapFill.TerrainLayer) : null;
            if (ground == null)
            {
                if (!(place.Root != null))
                {
                    return null;
                }
                ground = FinalAscentGapFill.GroundMaterial(place.Root, FinalAscentGapFill.TerrainLayer);
            }
            return ground;
        }

        /// <summary>
        /// Handles only Down places that own their slot and have a Root, and each of them sets
        /// _any. Dome slots are only logged. Nadir slots may get a patch at the rim before the
        /// summit. Other kinds may get a patch at the camp before the top, and their foot plateau
        /// is logged.
        /// </summary>
        internal static void BuildSeams()
        {
            List<ChainInstance> instances = FinalAscentChain.Instances;
            for (int i = 0; i < instances.Count; i++)
            {
                ChainInstance place = instances[i];
                if (!place.Down || place.Owner != place.Index || place.Root == null)
                {
                    continue;
                }
                _any = true;
                if (FinalAscentChain.IsDome(place.Kind))
                {
                    Plugin.Log.LogInfo(Tag + " Descent slot " + (i + 1) + " " + place.Kind + ": top camp at " + FinalAscentBuilder.Fmt(place.Top) + ", "
                        + "bottom camp at " + FinalAscentBuilder.Fmt(place.Exit) + ", no floor patch or foot plateau (dome)"
                        + (DomeFloorOf(i) != null ? ", dome floor '" + DomeFloorOf(i).name + "'." : ".") + "");
                    continue;
                }
                if (place.Kind == ChainKind.Nadir)
                {
                    // The camp before this slot is the previous place's exit, or the start entry
                    // for slot 0, moved to the floor height recorded before this slot.
                    Vector3 rimFloor = i > 0 ? FinalAscentChain.ExitAt(i - 1) : FinalAscentChain.StartEntry();
                    rimFloor.y = FinalAscentChain.FloorBefore(i);
                    Vector3 summit = place.Top;
                    // No patch is built for slot 0, or when GroundUnder already finds ground near
                    // that floor; Walk uses summit only to pick a heading.
                    bool summitGround = i > 0 && !GroundUnder(rimFloor);
                    GameObject summitLeg = summitGround ? Walk(FinalAscentChain.AddOnParent(place), "FA_DescentCampFloor~" + (i + 1), rimFloor, summit, FootGround(place)) : null;
                    Plugin.Log.LogInfo(Tag + " Descent slot " + (i + 1) + " Nadir: camp before at floor " + FinalAscentBuilder.Fmt(rimFloor) + ", summit slab "
                        + "at " + FinalAscentBuilder.Fmt(summit) + " (" + (summit.z - rimFloor.z).ToString("F1") + " ahead, " + (rimFloor.y - summit.y).ToString("F1") + " lower), "
                        + "floor patch " + (!summitGround ? "not needed" : (summitLeg != null ? "built" : "MISSING"))
                        + "; island camp at " + FinalAscentBuilder.Fmt(place.Exit) + ", no foot plateau.");
                    continue;
                }
                Material floor = FootGround(place);
                Transform parent = FinalAscentChain.AddOnParent(place);
                Vector3 entry = i > 0 ? FinalAscentChain.ExitAt(i - 1) : FinalAscentChain.StartEntry();
                entry.y = FinalAscentChain.FloorBefore(i);
                Vector3 top = place.Top;
                // Top is raised by the kind's camp floor offset, so the logged drop is measured
                // from camp floor to camp floor.
                top.y += FinalAscentChain.CampFloorOf(place.Kind);
                bool exitGround = i > 0 && !GroundUnder(entry);
                GameObject leg = exitGround ? Walk(parent, "FA_DescentCampFloor~" + (i + 1), entry, top, floor) : null;
                Vector3 fire = FinalAscentChain.FootFloorPoint(i);
                Vector3 plateauPoint = FinalAscentChain.FootPlateauPoint(i);
                float level4Out;
                float level4Reach;
                FinalAscentChain.FootPlateauLevel4(i, out level4Out, out level4Reach);
                GameObject plateau = GroundOf(i);
                // Without a plateau, a Shore place whose foot is a summit bridge is expected to
                // have none; any other case is logged as missing.
                string footNote = plateau == null ? (FinalAscentChain.SummitFoot(i) && place.Kind == ChainKind.Shore ? "summit bridge from its waterline, no plateau" : "NO foot plateau") : (place.Kind == ChainKind.Shore ? "sea-floor plateau '" + plateau.name + "', pad at " + FinalAscentBuilder.Fmt(plateauPoint) + ", " : "plateau '" + plateau.name + "', ")
                    + "drop to " + level4Out.ToString("F0") + " ahead, " + level4Reach.ToString("F0") + " down";
                Plugin.Log.LogInfo(Tag + " Descent slot " + (i + 1) + " " + place.Kind + ": camp before at floor " + FinalAscentBuilder.Fmt(entry) + ", "
                    + "top camp at " + FinalAscentBuilder.Fmt(place.Top) + " (" + (top.z - entry.z).ToString("F1") + " ahead, floor " + (entry.y - top.y).ToString("F1") + " lower), "
                    + "floor patch " + (!exitGround ? "not needed (ground there)" : (leg != null ? "built" : "MISSING"))
                    + "; foot camp at " + FinalAscentBuilder.Fmt(place.Exit) + ", "
                    + "floor " + fire.y.ToString("F1") + ": " + footNote + ".");
            }
            // Pushes the new floor transforms into the physics scene, so raycasts made right after
            // this can hit them.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Strips a prop copy down to static geometry. If the copy's root itself carries a
        /// PhotonView or Item, it returns false and leaves the copy for the caller to destroy.
        /// Otherwise it destroys networked and item children whole, removes every MonoBehaviour,
        /// then removes rigidbodies and trigger colliders, keeping solid colliders and renderers.
        /// </summary>
        private static bool Inert(GameObject copy)
        {
            if (copy.GetComponent<Photon.Pun.PhotonView>() != null || copy.GetComponent<Item>() != null)
            {
                return false;
            }
            Photon.Pun.PhotonView[] views = copy.GetComponentsInChildren<Photon.Pun.PhotonView>(true);
            if (views != null)
            {
                foreach (Photon.Pun.PhotonView view in views)
                {
                    if (view != null)
                    {
                        UnityEngine.Object.DestroyImmediate(view.gameObject);
                    }
                }
            }
            Item[] items = copy.GetComponentsInChildren<Item>(true);
            if (items != null)
            {
                foreach (Item item in items)
                {
                    if (item != null)
                    {
                        UnityEngine.Object.DestroyImmediate(item.gameObject);
                    }
                }
            }
            // Runs up to three passes, each collecting the behaviours again, so any that survive
            // one pass get another try; a pass that finds none ends the loop.
            for (int pass = 0; pass < 3; pass++)
            {
                MonoBehaviour[] behaviours = copy.GetComponentsInChildren<MonoBehaviour>(true);
                if (behaviours == null || behaviours.Length == 0)
                {
                    break;
                }
                for (int i = behaviours.Length - 1; i >= 0; i--)
                {
                    if (behaviours[i] != null)
                    {
                        UnityEngine.Object.DestroyImmediate(behaviours[i]);
                    }
                }
            }
            foreach (Rigidbody rigidbody in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rigidbody);
            }
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null && collider.isTrigger)
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }
            }
            // Names are passed through Plain and lose the "(Clone)" suffix.
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
            {
                UnityEngine.Object tObj = t as UnityEngine.Object;
                tObj.name = FinalAscentNames.Plain(tObj.name).Replace("(Clone)", "").TrimEnd();
            }
            return true;
        }

        /// <summary>
        /// Copies the top camp's props onto this place's foot plateau. Each prop keeps its
        /// horizontal offset from the camp fire but is moved relative to FootFire; for example, a
        /// prop 5 east of the top fire is tried 5 east of the foot fire. Returns a status line for
        /// the log. It needs a stored plateau, a Props child in top and a fire from FireOf; if any
        /// is missing, it returns the reason without building anything.
        /// </summary>
        internal static string DressFoot(ChainInstance place, GameObject top, GameObject foot, GameObject next)
        {
            GameObject plateau;
            if (!Grounds.TryGetValue(place.Index, out plateau) || plateau == null)
            {
                return "no plateau to dress";
            }
            Transform props = null;
            Transform[] tops = top != null ? top.GetComponentsInChildren<Transform>(true) : new Transform[0];
            foreach (Transform t in tops)
            {
                if (FinalAscentNames.Plain(t.name) == "Props")
                {
                    props = t;
                    break;
                }
            }
            Vector3? fire = FinalAscentSegments.FireOf(top);
            if (props == null || !fire.HasValue)
            {
                return "no camp props";
            }
            Vector3 fireAt = FootFire(place.Index);
            float floor = FinalAscentChain.FootFloorAt(place.Index);
            // Spots to keep clear: the foot fire, plus every respawn chest and every luggage under
            // foot.
            List<Vector3> clear = new List<Vector3> { fireAt };
            RespawnChest[] chests = foot != null ? foot.GetComponentsInChildren<RespawnChest>(true) : new RespawnChest[0];
            foreach (RespawnChest chest in chests)
            {
                clear.Add(chest.transform.position);
            }
            Luggage[] luggages = foot != null ? foot.GetComponentsInChildren<Luggage>(true) : new Luggage[0];
            foreach (Luggage luggage in luggages)
            {
                clear.Add(luggage.transform.position);
            }
            // Copies are made under an inactive staging object, so their behaviours stay dormant
            // while Inert strips them; staging is destroyed after all props are handled.
            GameObject staging = new GameObject("FA_FootStaging");
            staging.SetActive(false);
            staging.transform.SetParent(plateau.transform, false);
            GameObject props2 = new GameObject("FA_FootDress");
            props2.transform.SetParent(plateau.transform, false);
            // Makes the plateau colliders current before Seat casts against them.
            Physics.SyncTransforms();
            int placed = 0;
            int fouled = 0;
            int capped = 0;
            // Props holds groups and each group holds the props; only this second level is copied.
            foreach (Transform group in props)
            {
                foreach (Transform t in group)
                {
                    Vector3 offset = t.position - fire.Value;
                    offset.y = 0f;
                    Vector3 spot = fireAt + offset;
                    // The cheap distance and crowding checks run first; Seat then supplies the
                    // ground point at.
                    if (offset.magnitude > PropReach || Crowded(spot, clear) || !Seat(spot, floor, plateau.transform, place.Root, next, out Vector3 at))
                    {
                        fouled++;
                        continue;
                    }
                    GameObject copy = UnityEngine.Object.Instantiate(t.gameObject, staging.transform);
                    // Bouncy parts are recorded before Inert strips the copy. Those that still
                    // have a collider afterwards get Bounce again, and each counts as a bounce
                    // cap.
                    List<GameObject> bouncers = new List<GameObject>();
                    foreach (CollisionModifier cm in copy.GetComponentsInChildren<CollisionModifier>(true))
                    {
                        if (FinalAscentShroomTrees.Bouncy(cm))
                        {
                            bouncers.Add(cm.gameObject);
                        }
                    }
                    if (!Inert(copy))
                    {
                        UnityEngine.Object.DestroyImmediate(copy);
                        fouled++;
                        continue;
                    }
                    foreach (GameObject bouncy in bouncers)
                    {
                        if (bouncy != null && bouncy.GetComponent<Collider>() != null)
                        {
                            FinalAscentShroomTrees.Bounce(bouncy, FinalAscentNames.Plain(t.name));
                            capped++;
                        }
                    }
                    // The copy sits 0.3 below the seat with the source's rotation. Its local scale
                    // takes the source's world scale, and the move to props2 keeps the world pose.
                    copy.transform.SetPositionAndRotation(at + Vector3.down * PropSink, t.rotation);
                    copy.transform.localScale = t.lossyScale;
                    copy.transform.SetParent(props2.transform, true);
                    placed++;
                }
            }
            UnityEngine.Object.DestroyImmediate(staging);
            // With 5 placed and 3 fouled, the result reads "dressed with 5 of 8 camp props".
            return "dressed with " + placed + " of " + (placed + fouled) + " camp props" + (capped > 0 ? " (" + capped + " bounce caps)" : "") + "";
        }

        /// <summary>
        /// Horizontal test only: a squared x/z distance under 3.5² = 12.25 to any clear point
        /// counts as crowded, whatever the heights.
        /// </summary>
        private static bool Crowded(Vector3 spot, List<Vector3> clear)
        {
            foreach (Vector3 clearPoint in clear)
            {
                if (new Vector2(clearPoint.x - spot.x, clearPoint.z - spot.z).sqrMagnitude < PropGap * PropGap)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds where a prop can stand on the plateau own and returns that ground point in at. It
        /// fails when the ground is steep, too low, or overlapped by geometry from place or next.
        /// </summary>
        private static bool Seat(Vector3 spot, float floor, Transform own, GameObject place, GameObject next, out Vector3 at)
        {
            at = spot;
            bool found = false;
            RaycastHit hit = default;
            // Keeps the highest terrain-layer hit that belongs to own, so other terrain below or
            // above the spot is ignored.
            foreach (RaycastHit down in Physics.RaycastAll(spot + Vector3.up * Probe, Vector3.down, 3f * Probe, 1 << FinalAscentGapFill.TerrainLayer, QueryTriggerInteraction.Ignore))
            {
                if (down.collider != null && down.collider.transform.IsChildOf(own) && (!found || down.point.y > hit.point.y))
                {
                    hit = down;
                    found = true;
                }
            }
            // Rejects a missing hit, a normal y under 0.8, or ground more than 0.3 below the foot
            // floor.
            if (!found || hit.normal.y < PropFlat || hit.point.y < floor - PropBelow)
            {
                return false;
            }
            at = hit.point;
            // A second cast on all layers runs from 80 above the seat down to 0.3 above it. A
            // collider from the place's root or the next place in that column rejects the seat.
            // The plateau, rigidbody bodies and items are skipped.
            RaycastHit[] column = Physics.RaycastAll(hit.point + Vector3.up * Probe, Vector3.down, Probe - PropBelow, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit roof in column)
            {
                Transform hitAt = roof.collider != null ? roof.collider.transform : null;
                if (hitAt == null || hitAt.IsChildOf(own) || roof.collider.attachedRigidbody != null || hitAt.GetComponentInParent<Item>() != null)
                {
                    continue;
                }
                if (place != null && hitAt.IsChildOf(place.transform) || next != null && hitAt.IsChildOf(next.transform))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Counts ground only when a terrain- or map-layer surface is hit, starting 2 above the
        /// point and within 4 units, and lies no lower than 1.5 below the point. For floor y 10, a
        /// hit between 8.5 and 12 counts; a hit at 8 does not.
        /// </summary>
        private static bool GroundUnder(Vector3 floor)
        {
            // Syncs first, so floors built earlier in the same pass are visible to the ray.
            Physics.SyncTransforms();
            int geometry = (1 << FinalAscentGapFill.TerrainLayer) | (1 << FinalAscentGapFill.MapLayer);
            RaycastHit probe;
            return Physics.Raycast(floor + Vector3.up * 2f, Vector3.down, out probe, 4f, geometry, QueryTriggerInteraction.Ignore) && probe.point.y >= floor.y - 1.5f;
        }

        internal static GameObject DomeFloorOf(int i)
        {
            GameObject floor;
            if (!Floors.TryGetValue(i, out floor))
            {
                return null;
            }
            return floor;
        }

        /// <summary>
        /// Slot 0 is skipped because each floor hangs under the previous place's add-on parent.
        /// Each slot that DomeFloorAt marks, and whose place has a Root and owns its slot, gets a
        /// rectangle. The rectangle covers gate to far in z and extends 40 past both in x, with its
        /// top 0.15 below gate height and a depth of 24. Example: gate x 0 and far x 10 give x
        /// −40..50.
        /// </summary>
        internal static void BuildDomeFloors()
        {
            Floors.Clear();
            List<ChainInstance> instances = FinalAscentChain.Instances;
            for (int i = 1; i < instances.Count; i++)
            {
                if (!FinalAscentChain.DomeFloorAt(i))
                {
                    continue;
                }
                ChainInstance place = instances[i];
                if (place.Root == null || place.Owner != place.Index)
                {
                    continue;
                }
                Vector3 gate;
                Vector3 far;
                FinalAscentChain.DomeFloorSpan(i, out gate, out far);
                float farZ = 40f;
                float left = Mathf.Min(gate.x, far.x) - farZ;
                float right = Mathf.Max(gate.x, far.x) + farZ;
                float height = gate.y - Sink;
                // Corners in ring order, so Prism with strip 1 makes a single quad from points 0,
                // 1, 2, 3.
                List<Vector3> ring = new List<Vector3>
                {
                    new Vector3(right, height, gate.z),
                    new Vector3(right, height, far.z),
                    new Vector3(left, height, far.z),
                    new Vector3(left, height, gate.z)
                };
                Material ground = FinalAscentSummitScree.FollowerFloor(place);
                GameObject floor = Prism(FinalAscentChain.AddOnParent(instances[i - 1]), "FA_DomeFloor~" + (i + 1), ring, 1, 24f, ground);
                if (floor != null)
                {
                    Floors[i] = floor;
                }
                Plugin.Log.LogInfo(Tag + " Descent slot " + (i + 1) + " " + place.Kind + ": dome floor after the " + instances[i - 1].Kind + " "
                    + "" + (floor != null ? "laid" : "MISSING") + ", z " + gate.z.ToString("F1") + ".." + far.z.ToString("F1") + ", x " + left.ToString("F1") + ".." + right.ToString("F1") + ", top " + gate.y.ToString("F1") + ", "
                    + "'" + (ground != null ? ground.name : "no material") + "'.");
            }
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Builds a patch 14 wide along the horizontal heading from from to to. It spans from 16
        /// behind from to 4 past it, at from.y − 0.15, however far away to lies. Returns null when
        /// to is under 0.5 away horizontally, since no heading can be taken. With these constants,
        /// steps is 5 and the ring has 12 points, at t −16, −12, −8, −4, 0, 4 on each side.
        /// </summary>
        private static GameObject Walk(Transform parent, string name, Vector3 from, Vector3 to, Material ground)
        {
            Vector3 flat = new Vector3(to.x - from.x, 0f, to.z - from.z);
            float ahead = flat.magnitude;
            if (ahead < 0.5f)
            {
                return null;
            }
            Vector3 along = flat / ahead;
            // The heading turned a right angle in the horizontal plane, scaled to half the width.
            Vector3 side = new Vector3(along.z, 0f, -along.x) * (WalkWidth * 0.5f);
            float span = WalkBack + WalkHold;
            int steps = Mathf.Max(1, Mathf.CeilToInt(span / WalkCell));
            List<Vector3> ring = new List<Vector3>();
            for (int i = 0; i <= steps; i++)
            {
                float t = -WalkBack + i * span / steps;
                ring.Add(Point(from, along, t) + side);
            }
            // The second rail runs backward, so Prism can pair point i with point n−1−i.
            for (int i = steps; i >= 0; i--)
            {
                float t = -WalkBack + i * span / steps;
                ring.Add(Point(from, along, t) - side);
            }
            return Prism(parent, name, ring, steps, WalkDepth, ground);
        }

        private static Vector3 Point(Vector3 from, Vector3 along, float t)
        {
            return new Vector3(from.x + along.x * t, from.y - Sink, from.z + along.z * t);
        }

        /// <summary>
        /// Turns a ring of world points into a slab. The top face is triangulated from the ring,
        /// and each ring edge becomes a wall depth tall. The result gets a MeshRenderer and a
        /// matching MeshCollider. With strip ≥ 0, the ring is read as two rails and quad i joins
        /// points i, i+1, n−2−i and n−1−i; with a negative strip, the top is a fan from point 0.
        /// Top UVs are world x and z divided by 8.
        /// </summary>
        private static GameObject Prism(Transform parent, string name, List<Vector3> ring, int strip, float depth, Material ground)
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            int n = ring.Count;
            foreach (Vector3 v in ring)
            {
                verts.Add(v);
                uvs.Add(new Vector2(v.x, v.z) / WalkDepth);
            }
            if (strip >= 0)
            {
                for (int i = 0; i < strip; i++)
                {
                    int a = i;
                    int b = i + 1;
                    int c = n - 1 - (i + 1);
                    int d = n - 1 - i;
                    Face(tris, verts, a, b, c);
                    Face(tris, verts, a, c, d);
                }
            }
            else
            {
                for (int i = 1; i < n - 1; i++)
                {
                    Face(tris, verts, 0, i, i + 1);
                }
            }
            // Each wall gets four fresh vertices so it shares no normals with the top; its winding
            // is fixed and does not go through Face.
            for (int i = 0; i < n; i++)
            {
                Vector3 p = ring[i];
                Vector3 q = ring[(i + 1) % n];
                int s = verts.Count;
                verts.Add(p);
                verts.Add(q);
                verts.Add(q + Vector3.down * depth);
                verts.Add(p + Vector3.down * depth);
                float len = Vector3.Distance(p, q) / WalkDepth;
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(len, 0f));
                uvs.Add(new Vector2(len, depth / WalkDepth));
                uvs.Add(new Vector2(0f, depth / WalkDepth));
                tris.Add(s);
                tris.Add(s + 1);
                tris.Add(s + 2);
                tris.Add(s);
                tris.Add(s + 2);
                tris.Add(s + 3);
            }
            Mesh mesh = new Mesh { name = name };
            // 16-bit indices stop at 65535 vertices, so larger meshes switch to 32-bit.
            mesh.indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The terrain layer makes these floors visible to GroundUnder and Seat. The object
            // sits at world origin with identity rotation, so the world-space ring points land
            // where given as long as the parent is unscaled.
            GameObject surface = new GameObject(name) { layer = FinalAscentGapFill.TerrainLayer };
            surface.transform.SetParent(parent, false);
            surface.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            surface.transform.localScale = Vector3.one;
            surface.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
            if (ground != null)
            {
                renderer.sharedMaterial = ground;
            }
            surface.AddComponent<MeshCollider>().sharedMesh = mesh;
            return surface;
        }

        /// <summary>
        /// Emits triangle a, b, c, swapping b and c when Cross(b−a, c−a) points downward, so every
        /// top triangle gets the same winding whichever way the ring runs. Nearly vertical
        /// triangles, with y above −0.0001, keep their order.
        /// </summary>
        private static void Face(List<int> tris, List<Vector3> verts, int a, int b, int c)
        {
            if (Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]).y < -0.0001f)
            {
                tris.Add(a);
                tris.Add(c);
                tris.Add(b);
            }
            else
            {
                tris.Add(a);
                tris.Add(b);
                tris.Add(c);
            }
        }
    }

    [HarmonyPatch(typeof(LavaRising), "ReadyToStart")]
    internal static class FinalAscentDescentRiseOff
    {
        /// <summary>
        /// While the mod is active and the chain is built, a LavaRising under a turned part reports
        /// not ready, even when the original check said ready.
        /// </summary>
        private static void Postfix(LavaRising __instance, ref bool __result)
        {
            if (__result && FinalAscent.Active && FinalAscentBuilder.ChainBuild && FinalAscentWorld.UnderTurn(__instance.transform))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(PSM_PlacementOffset), "ModifyObject")]
    internal static class FinalAscentDescentPlacementOffset
    {
        /// <summary>
        /// Skips objects with no offset multiplier, or outside turned parts; the spawner transform
        /// decides when present. Height is rebuilt from the placement's two lerps, and the object
        /// moves back by 2 × height × each multiplier in x and z. For example, height 3 with xMult
        /// 0.5 shifts it 3 units toward −x.
        /// </summary>
        private static void Postfix(PSM_PlacementOffset __instance, GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            if (spawned == null || (__instance.xMult == 0f && __instance.zMult == 0f) || !FinalAscentWorld.AnyTurned || !FinalAscentWorld.UnderTurn(spawnData.spawnerTransform != null ? spawnData.spawnerTransform : spawned.transform))
            {
                return;
            }
            float height = Mathf.Lerp(__instance.minHeight.x, __instance.maxHeight.x, spawnData.placement.x) + Mathf.Lerp(__instance.minHeight.y, __instance.maxHeight.y, spawnData.placement.y);
            spawned.transform.position -= new Vector3(2f * height * __instance.xMult, 0f, 2f * height * __instance.zMult);
        }
    }

    [HarmonyPatch(typeof(PSM_SpecificRotation), "ModifyObject")]
    internal static class FinalAscentDescentSpecificRotation
    {
        /// <summary>
        /// Decides once and keeps the answer in __state. When it applies, the rotation is
        /// multiplied by HalfTurn before the rule runs, and Postfix multiplies it again after, so
        /// the rule works on the turned rotation and its result is turned once more.
        /// </summary>
        private static void Prefix(PSM_SpecificRotation __instance, GameObject spawned, PropSpawner.SpawnData spawnData, out bool __state)
        {
            __state = Turned(__instance, spawned, spawnData);
            if (__state)
            {
                spawned.transform.rotation = FinalAscentChain.HalfTurn * spawned.transform.rotation;
            }
        }

        private static void Postfix(GameObject spawned, bool __state)
        {
            if (__state && spawned != null)
            {
                spawned.transform.rotation = FinalAscentChain.HalfTurn * spawned.transform.rotation;
            }
        }

        /// <summary>
        /// Rules that add rotation or have no blend are left alone, as is anything outside a turned
        /// part; the spawner transform decides when present, otherwise the object itself.
        /// </summary>
        private static bool Turned(PSM_SpecificRotation rule, GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            if (spawned == null || rule.addRotation || rule.blend <= 0f || !FinalAscentWorld.AnyTurned)
            {
                return false;
            }
            return FinalAscentWorld.UnderTurn(spawnData != null && spawnData.spawnerTransform != null ? spawnData.spawnerTransform : spawned.transform);
        }
    }

    [HarmonyPatch]
    internal static class FinalAscentDescentShakyRock
    {
        /// <summary>
        /// Looked up once; if this overload is not found, the transpiler leaves the code unchanged.
        /// </summary>
        private static readonly System.Reflection.MethodInfo AddForce = AccessTools.Method(typeof(Rigidbody), "AddForce", new[] { typeof(Vector3), typeof(ForceMode) });

        /// <summary>
        /// Patches ShakyRock.FixedUpdate and the MoveNext of each nested type whose name contains
        /// RockShake, where those methods exist.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Reflection.MethodBase update = AccessTools.Method(typeof(ShakyRock), "FixedUpdate");
            if (update != null)
            {
                yield return update;
            }
            foreach (System.Type type in typeof(ShakyRock).GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                if (type.Name.Contains("RockShake"))
                {
                    System.Reflection.MethodBase shake = AccessTools.Method(type, "MoveNext");
                    if (shake != null)
                    {
                        yield return shake;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each call to Rigidbody.AddForce(Vector3, ForceMode) with a static call to Push.
        /// The stack already holds rigidbody, force and mode in Push's parameter order, so no other
        /// instruction changes. Labels and exception blocks move across so jumps still land on the
        /// call.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> code)
        {
            System.Reflection.MethodInfo push = AccessTools.Method(typeof(FinalAscentDescentShakyRock), "Push");
            foreach (CodeInstruction instruction in code)
            {
                if (AddForce != null && (instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt || instruction.opcode == System.Reflection.Emit.OpCodes.Call) && Equals(instruction.operand, AddForce))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, push).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                    continue;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Turns the force with FinalAscentChain.Turn for rocks under a turned part, then applies
        /// it with the same force mode.
        /// </summary>
        internal static void Push(Rigidbody rig, Vector3 force, ForceMode mode)
        {
            if (FinalAscentWorld.AnyTurned && FinalAscentWorld.UnderTurn(rig.transform))
            {
                force = FinalAscentChain.Turn(force);
            }
            rig.AddForce(force, mode);
        }
    }
}

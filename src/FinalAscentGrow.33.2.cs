using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent {
    [Serializable]
    internal sealed class FinalAscentRestStand : PropSpawnerMod {
        public FinalAscentGrow.RestDecorPlan Plan;

        private static bool _failed;

        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) {
            // The static flag stops all later stands after the first exception, for every
            // instance, so one bad spawn cannot throw on each later one.
            if (_failed || Plan == null || Plan.Holder == null || spawned == null) return;
            try {
                RespawnChest chest = spawned.GetComponentInChildren<RespawnChest>(true);
                // Only spawns that carry a RespawnChest somewhere below them, inactive children
                // included, get a statue stand.
                if (chest != null) FinalAscentGrow.RestStand(Plan, chest, FinalAscentGrow.RestStatueHolder(chest), null);
            } catch (Exception e) {
                _failed = true;
                Plugin.Log.LogWarning("[FinalAscent] Rest statue stand at the spawn failed and stays off: " + e.Message);
            }
        }
    }

    [Serializable]
    internal sealed class FinalAscentRestPoolLook : PropSpawnerMod {
        public Material Rock;

        private static bool _failed;

        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) {
            if (_failed || spawned == null || Rock == null) return;
            try {
                FinalAscentGrow.RestPaintPool(spawned.transform, Rock);
            } catch (Exception e) {
                _failed = true;
                // Only this spawn-time pass stops after a failure. The message records that the
                // pool look is applied again once generation ends.
                Plugin.Log.LogWarning("[FinalAscent] Rest pool look at the spawn failed and stays off (after generation it runs again): " + e.Message);
            }
        }
    }

    [Serializable]
    internal sealed class FinalAscentRestSink : PropSpawnerMod {
        public float Depth;

        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) {
            // The sink is applied on every call with no guard. A negative Depth raises the object
            // instead.
            if (spawned != null) spawned.transform.position += Vector3.down * Depth;
        }
    }

    [Serializable]
    internal sealed class FinalAscentRestCold : PropSpawnerMod {
        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData) {
            // Inactive children are searched too, so a fire that is still switched off is also
            // made cold.
            Campfire fire = spawned != null ? spawned.GetComponentInChildren<Campfire>(true) : null;
            if (fire != null) FinalAscentRestGrill.Cold(fire);
        }
    }

    [Serializable]
    internal sealed class FinalAscentRestKeepOut : PropSpawnerConstraintPost {
        public Transform Centre;
        public Bounds Top;
        public float Radius;
        public float Above;
        public bool Floor;
        public int Place = -1;

        private static bool _failed;

        public override bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData) {
            // A missing Centre or spawned object lets the prop stand. After one exception every
            // later call lets props stand too.
            if (_failed || Centre == null || spawned == null) return true;
            bool fits;
            try {
                Vector3 local = Centre.InverseTransformPoint(spawned.transform.position);
                // With Radius 20 and a Top box whose extents have magnitude 30, the flat reach is
                // 30 + 60 = 90 units.
                float reach = Mathf.Max(Radius, Top.extents.magnitude) + 60f;
                // Props farther than the larger of Radius and the Top half-diagonal plus 60 units
                // from Centre, measured flat in Centre space, are passed before the costlier
                // intrusion test runs.
                if (local.x * local.x + local.z * local.z > reach * reach || !FinalAscentGrow.RestIntrudes(spawned.transform, Centre.worldToLocalMatrix, Top, Radius, Above, Floor, out fits)) {
                    fits = true;
                } else {
                    // A refused prop is counted against Place under tally slot 2. The pre-spawn
                    // keep-off counts its refusals under slot 0.
                    FinalAscentGrow.RestRefuse(Place, 2);
                    fits = false;
                }
            } catch (Exception e) {
                // The flag is static, so one failure switches the check off for every instance of
                // this constraint.
                _failed = true;
                Plugin.Log.LogWarning("[FinalAscent] Rest keep-out failed and stays off, props stand unchecked - " + e.GetType().Name + ": " + e.Message);
                fits = true;
            }
            return fits;
        }
    }

    [Serializable]
    internal sealed class FinalAscentRestKeepOff : PropSpawnerConstraint {
        public Transform Centre;
        public float Radius;
        public float Below;
        public float Above;
        public bool Box;
        public Vector3 Min;
        public Vector3 Max;
        public int Place = -1;

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData) {
            if (Centre == null || spawnData == null) return true;
            bool held;
            // In box mode the spawn position is tested in Centre's local space against Min and
            // Max, edges included. Otherwise the radius and height test runs around Centre's world
            // position.
            if (Box) {
                Vector3 local = Centre.InverseTransformPoint(spawnData.pos);
                held = local.x >= Min.x && local.x <= Max.x && local.y >= Min.y && local.y <= Max.y && local.z >= Min.z && local.z <= Max.z;
            } else {
                held = FinalAscentRestPause.Inside(Centre.position, Radius, Below, Above, spawnData.pos);
            }
            if (held) FinalAscentGrow.RestRefuse(Place, 0);
            // The constraint passes only when the position lies outside the pause area. The
            // refusal is counted before the rejection is returned.
            return !held;
        }
    }

    internal sealed class FinalAscentLavaFollow : MonoBehaviour {
        private Transform _river;
        private float _low;

        internal void Hold(Transform river, float low) {
            _river = river;
            _low = low;
        }

        private void LateUpdate() {
            // The lava holds at the low height until the builder reports Done. After that it
            // copies the river's local height, and it drops back to low if the river is destroyed.
            float height = _river != null && FinalAscentBuilder.Done ? _river.localPosition.y : _low;
            Vector3 local = transform.localPosition;
            // The position is written only when the height differs, so unchanged frames set
            // nothing.
            if (local.y != height) transform.localPosition = new Vector3(local.x, height, local.z);
        }
    }

    internal sealed class FinalAscentCitadelReach : MonoBehaviour {
        internal Vector3 Home;
        internal float Rise;

        private void Update() {
            Character observed = Character.observedCharacter;
            if (observed == null) return;
            Transform parent = transform.parent;
            // Home is stored in parent space when a parent exists, so the volume moves with its
            // parent.
            Vector3 home = parent != null ? parent.TransformPoint(Home) : Home;
            // The volume follows the observed character's centre height, clamped between home and
            // home plus Rise. A character below home leaves it at home.
            float height = Mathf.Clamp(observed.Center.y, home.y, home.y + Rise);
            transform.position = new Vector3(home.x, height, home.z);
        }
    }

    [HarmonyPatch(typeof(PropSpawner), "TryToSpawn")]
    internal static class FinalAscentGiantPlaced {
        private static void Postfix(PropSpawner __instance, int currentSpawnCount, bool __result) {
            // Giant placement runs only when the spawn succeeded and the ascent is active.
            if (__result && FinalAscent.Active) FinalAscentGrow.GiantPlaced(__instance, currentSpawnCount);
        }
    }

    [HarmonyPatch(typeof(HeightmapMesh), "Generate")]
    internal static class FinalAscentGloomFloorUv {
        private static void Postfix(HeightmapMesh __instance, float[,] heights) {
            // Only heightmap meshes that also carry a SwampMeshGen are passed on. The grid sizes
            // come from the two dimensions of the height array.
            if (!FinalAscent.Active || heights == null || __instance == null) return;
            SwampMeshGen swamp = __instance.GetComponent<SwampMeshGen>();
            if (swamp == null) return;
            FinalAscentGrow.GloomFloorLaid(swamp, __instance, heights.GetLength(0), heights.GetLength(1));
        }
    }

    internal sealed class FinalAscentGloomBedFollow : MonoBehaviour {
        internal float Reach;
        internal Vector3 Home;

        private void LateUpdate() {
            Transform parent = transform.parent;
            if (parent == null || MainCamera.instance == null) return;
            Vector3 home = parent.TransformPoint(Home);
            // The bed slides only along world z, following the camera between home.z and home.z
            // plus Reach. Its x and y stay fixed at home.
            float z = Mathf.Clamp(MainCamera.instance.transform.position.z, home.z, home.z + Reach);
            Vector3 target = new Vector3(home.x, home.y, z);
            if (target != transform.position) transform.position = target;
        }
    }

    internal sealed class FinalAscentKilnReach : MonoBehaviour {
        internal float Rise;

        private void Update() {
            Character observed = Character.observedCharacter;
            Transform parent = transform.parent;
            if (observed == null || parent == null) return;
            Vector3 home = parent.position;
            // Unlike the citadel volume, this one takes its home from the parent's world position
            // and stays idle without a parent.
            transform.position = new Vector3(home.x, Mathf.Clamp(observed.Center.y, home.y, home.y + Rise), home.z);
        }
    }

    internal static partial class FinalAscentGrow {
        private sealed partial class RestSpringPose {
            internal readonly List<Vector3> Inside = new List<Vector3>();
            internal readonly List<Vector3> InsideAt = new List<Vector3>();
            internal readonly List<Vector3> Capys = new List<Vector3>();
        }

        internal sealed class RestCanopy {
            internal Vector3 Centre;
            internal float Lift;
            internal uint Seed;
            /// <summary>
            /// The canopy half sizes default to a 14 by 14 footprint.
            /// </summary>
            internal float HalfX = 7f, HalfZ = 7f;
        }

        internal sealed class RestLinkRule {
            internal float MinSpan;
            internal float MaxSpan;
            internal float Clear;
            internal float Reach;
            internal float Floor;
            internal float SagShare;
            internal float SagMin;
            internal float SagMax;
            internal float Rise;
            internal float Lift = 0.15f;
            internal float Inset = 1.5f;
            internal float Skin = 0.08f;
            internal float Steep = 0.6f;
            internal float Body = 2.2f;
            internal float MinHalf = 0.75f;
            internal int Most = 3;
            /// <summary>
            /// The default Most of 3 caps the links chosen per area. Apart is the spacing that
            /// counts as too close to a chosen link.
            /// </summary>
            internal float Apart = 0.64f;
        }

        internal sealed class RestLink {
            internal int Anchor;
            internal Vector3 From;
            internal Vector3 To;
            internal Vector3 Mid;
            internal float Hang;
            internal float Span;
            internal float Sag;
            internal float Score;
            internal Vector3 FromUp = Vector3.up;
            internal Vector3 ToUp = Vector3.up;
        }

        internal sealed class RestLinkTally {
            internal int Inside;
            internal int Far;
            internal int Low;
            internal int Thin;
            internal int Short;
            internal int Long;
            internal int Steep;
            internal int Blocked;
            internal int Crowded;
            internal int Rim;

            public override string ToString() {
                // The order of the text differs from the field order: the rim count is printed
                // before blocked.
                return string.Format("{0} in the pause area, {1} too far, {2} too low, {3} too thin, {4} too short, {5} too long, ", Inside, Far, Low, Thin, Short, Long)
                    + string.Format("{0} too steep, {1} through the island rim, {2} blocked, {3} too close to a chosen link", Steep, Rim, Blocked, Crowded);
            }
        }

        private sealed class RestStepPlan {
            internal Transform Template;
            internal Vector3 Pivot;
            internal float Scale;
            internal float Heading;
            internal RestLinkAnchor Anchor;
        }

        internal sealed class TongueGrade {
            internal readonly float Radius;
            internal readonly float Side;
            internal readonly int Views;
            internal readonly bool Length;

            internal TongueGrade(float radius, float side, int views, bool length) {
                Radius = radius;
                Side = side;
                Views = views;
                Length = length;
            }
        }

        internal sealed class RestTongue {
            internal Vector3 Root;
            internal uint Seed;
            internal Vector2? Pond;
            internal float Front;
            internal bool Gapped;
            internal bool Closed;
            internal int Grade;
            internal string Touch;
            internal float Closed01;
            internal float Props;
            internal float[] Left;
            internal float[] Right;
            internal Vector3 Out = Vector3.back;
            internal float Reach = 50f;
            internal float Back = 6f;
            internal float Wall = 8f;

            /// <summary>
            /// Grade indexes TongueGrades, so it has to stay within that table's range.
            /// </summary>
            internal float Radius => TongueGrades[Grade].Radius;

            internal float Top => Root.y;

            internal Vector3 Along => Vector3.Cross(Vector3.up, Out).normalized;

            /// <summary>
            /// Sections are at least 4 and about one per 2.5 units along the run. With Reach 50 and
            /// Back 6 that gives ceil(55.5 / 2.5) = 23.
            /// </summary>
            internal int Sections => Mathf.Max(4, Mathf.CeilToInt((Reach - 0.5f + Back) / 2.5f));

            internal float S(int k) {
                // S runs from -Back at k = 0 to Reach - 0.5 at k = Sections. With the defaults
                // that is -6 to 49.5.
                return -Back + (Reach - 0.5f + Back) * k / Sections;
            }
        }

        private sealed class TongueAsk {
            internal float Props;
            internal bool Seat;
            internal float Below = 40f;
            internal float Least = 50f;
            internal float Wall = 8f;
            internal int Fits = int.MaxValue;
        }

        private sealed class TongueSearch {
            internal int Fits;
            internal RestTongue Best;
            internal Vector3 Face;
            internal float X;
            internal float Y;
            internal int Index;
            internal int BestIndex;
            internal int Tried;
            internal int Fitted;
            internal int Length;
            internal int Shape;
            internal int Area;
            internal float Score = float.MaxValue;
            internal string Last = "no wall face from the start side";
            /// <summary>
            /// The five slots follow the order printed by AreaTally: rock, over/under, beside,
            /// cylinder and view.
            /// </summary>
            internal readonly int[] Areas = new int[5];

            internal string AreaTally => string.Format("rock {0}, over/under {1}, beside {2}, cylinder {3}, view {4}", Areas[0], Areas[1], Areas[2], Areas[3], Areas[4]);
        }

        internal sealed class ShoreRow {
            internal readonly string Variant;
            internal readonly string Path;
            internal readonly ShoreClass Class;
            internal readonly float Below;
            internal readonly float Rho;
            internal readonly int Count;
            internal readonly float BelowLow;
            internal readonly float BelowHigh;
            internal readonly float Middle;

            internal ShoreRow(string variant, string path, ShoreClass kind, float below, float rho, int count, float belowLow, float belowHigh, float middle) {
                Variant = variant;
                Path = path;
                Class = kind;
                Below = below;
                Rho = rho;
                Count = count;
                BelowLow = belowLow;
                BelowHigh = belowHigh;
                Middle = middle;
            }
        }

        internal sealed class ShoreJob {
            internal ShoreRow Row;
            internal ShoreAction Action;
            internal float Shift;
            internal float Run;
            internal WindowSplit Window;
            internal int Original;
            internal int Band;
            internal int Top;
        }

        internal sealed class StairShape {
            internal float Break;
            internal float Pitch = 100f;
            internal float LeanShare = 0.125f;
            internal float PitchJitter = 0.3f;
            internal float LedgeJitter = 0.3f;
            internal float LedgeMin = 10f;
            internal float Rise = 4f;
            internal float Round = 5f;
            internal float Crest = 6f;
            internal float Tilt = 3f;
            internal float BreakRampMin = 30f;
            internal float BreakRampMax = 60f;
            internal float BreakWidthMin = 30f;
            internal float BreakWidthMax = 110f;
        }

        internal sealed class StairPlan {
            internal int Steps;
            internal float Height;
            internal float Run;
            internal float Rise;
            internal float Round;
            internal StairShape Shape;
            internal float[] Bound;
            internal float[] Back;
            internal float[] Leans;
            internal float[][] Breaks;

            internal float Pitch => Height / Steps;

            internal float Depth => Run / Steps;

            internal float Lean {
                get {
                    float sum = 0f;
                    for (int j = 1; j <= Steps; j++) sum += Leans[j];
                    // The mean lean skips Leans[0] and averages steps 1 through Steps.
                    return Round16(sum / Steps);
                }
            }

            internal Vector2 Corner(int i) {
                if (i <= 0) return Vector2.zero;
                // Corners alternate. An even i is the foot of step i/2, and an odd i is the inner
                // corner of step (i+1)/2, Rise short of that foot, at the previous foot's depth
                // plus the step's lean. For i = 3 the corner is on step 2.
                int step = (i + 1) / 2;
                Vector2 foot = Foot(step);
                if ((i & 1) != 1) return foot;
                return new Vector2(foot.x - Rise, Foot(step - 1).y + Leans[step]);
            }

            internal Vector2 Foot(int j) {
                if (j <= 0) return Vector2.zero;
                // Interior feet come from Bound and Back. The last foot is always the full
                // (Height, Run), so Bound[Steps] is never read here.
                if (j < Steps) return new Vector2(Bound[j], Back[j]);
                return new Vector2(Height, Run);
            }

            internal float BandZ(int j) {
                // Out-of-range indices are clamped to 1..Steps, so BandZ never reads Leans[0].
                j = Mathf.Clamp(j, 1, Steps);
                return Round16(Foot(j - 1).y + Leans[j] * 0.5f);
            }

            internal int StepAt(float rise) {
                int step = 1;
                while (step < Steps && rise >= Bound[step]) step++;
                return step;
            }

            internal float FaceZ(float rise) {
                int step = StepAt(rise);
                Vector2 below = Foot(step - 1);
                float face = Foot(step).x - below.x - Rise;
                // The share runs from the step's foot to Rise below the next foot. A face of zero
                // or less gives share 0.
                float share = face > 0f ? Mathf.Clamp01((rise - below.x) / face) : 0f;
                return Round16(below.y + Leans[step] * share);
            }

            internal float Jog(int j, float s, float length) {
                // The first and last step boundaries and steps without break data never jog.
                if (Breaks == null || j <= 0 || j >= Steps || Breaks[j] == null) return 0f;
                float[] breaks = Breaks[j];
                float sum = 0f;
                // Breaks come in groups of four: centre share of the length, half width, ramp and
                // amount. A trailing partial group is ignored.
                for (int k = 0; k + 3 < breaks.Length; k += 4) {
                    float centre = breaks[k] * length;
                    float half = breaks[k + 1];
                    float ramp = breaks[k + 2];
                    float distance = Mathf.Abs(s - centre) - half;
                    sum += breaks[k + 3] * (1f - FinalAscentExitLip.Smooth(distance / ramp));
                }
                // The summed jog is capped at 30 % of the shorter neighbouring step height.
                float limit = 0.3f * Mathf.Min(Bound[j] - Bound[j - 1], Foot(j + 1).x - Bound[j]);
                // The jog fades to zero within 40 units of either path end.
                return Mathf.Clamp(sum, -limit, limit) * FinalAscentExitLip.Smooth(Mathf.Min(s, length - s) / 40f);
            }

            internal float JogAt(float rise, float s, float length) {
                if (Breaks == null) return 0f;
                int step = StepAt(rise);
                float bottom = Foot(step - 1).x;
                float face = Foot(step).x - bottom - Rise;
                // A face of zero or less blends fully to the upper step's jog.
                float share = face > 0f ? Mathf.Clamp01((rise - bottom) / face) : 1f;
                float low = Jog(step - 1, s, length);
                float high = Jog(step, s, length);
                return low + (high - low) * FinalAscentExitLip.Smooth(share);
            }
        }

        internal sealed class StairPath {
            internal float[] Crest;
            internal float[] Foot;
            internal readonly List<Vector2> P = new List<Vector2>();
            internal readonly List<Vector2> T = new List<Vector2>();
            internal readonly List<float> S = new List<float>();

            internal float Length => S.Count <= 0 ? 0f : S[S.Count - 1];
        }

        internal sealed class StairLedges {
            internal StairPlan Plan;
            internal RibbonGrid Grid;
            internal Vector3 RootAtHook;
            internal float Length;
            internal float[] From;
            internal float[] To;
            internal Rect[] Box;
            internal int Faces;
            internal readonly List<Dictionary<long, List<int>>> Cells = new List<Dictionary<long, List<int>>>();
            internal readonly List<Vector3> Keep = new List<Vector3>();

            internal bool Look(int j, float x, float z, out float y, out float s, out float sx) {
                y = s = sx = float.NaN;
                List<int> cell;
                // Step 0 and steps beyond the cell list never match, so every query answers false
                // or NaN.
                if (j < 1 || j >= Cells.Count || !Cells[j].TryGetValue(LedgeKey(x, z), out cell)) return false;
                foreach (int packed in cell) {
                    // Cell entries pack the column above AlpineFlankColumns bits and the row into
                    // the low 12 bits, so rows must stay below 4096.
                    int column = packed >> AlpineFlankColumns;
                    int row = packed & 4095;
                    // Each grid quad is tested as two triangles that share the a to c diagonal.
                    if (Tri(column, row, column + 1, row, column + 1, row + 1, x, z, out y, out s, out sx)
                        || Tri(column, row, column + 1, row + 1, column, row + 1, x, z, out y, out s, out sx)) return true;
                }
                return false;
            }

            private bool Tri(int ca, int ra, int cb, int rb, int cc, int rc, float x, float z, out float y, out float s, out float sx) {
                y = s = sx = float.NaN;
                Vector3 a = Grid.P[ca, ra];
                Vector3 b = Grid.P[cb, rb];
                Vector3 c = Grid.P[cc, rc];
                float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                // Triangles with near-zero area in x,z are skipped to avoid dividing by almost
                // nothing.
                if (Mathf.Abs(det) < 1e-06f) return false;
                float wa = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / det;
                float wb = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / det;
                float wc = 1f - wa - wb;
                // A small negative tolerance lets points on a shared edge hit one of the
                // triangles.
                if (wa < -0.0001f || wb < -0.0001f || wc < -0.0001f) return false;
                y = wa * a.y + wb * b.y + wc * c.y;
                s = wa * Grid.RowS[ra] + wb * Grid.RowS[rb] + wc * Grid.RowS[rc];
                sx = wa * Grid.S[ca] + wb * Grid.S[cb] + wc * Grid.S[cc];
                return true;
            }

            internal float Height(int j, float x, float z) {
                float y, s, sx;
                if (!Look(j, x, z, out y, out s, out sx)) return float.NaN;
                return y;
            }

            internal bool Free(int j, float x, float z, float r) {
                float y, s, sx;
                if (!Look(j, x, z, out y, out s, out sx)) return false;
                foreach (Vector3 keep in Keep) {
                    float dx = x - keep.x;
                    // Keep entries hold x in x, z in y and a radius in z.
                    float dz = z - keep.y;
                    if (dx * dx + dz * dz < (keep.z + r) * (keep.z + r)) return false;
                }
                // The circle must lie within the step's From..To span along s and at least 8 units
                // inside both ends of the cross run.
                if (s - r >= From[j] && s + r <= To[j] && sx - r >= 8f) return sx + r <= Length - 8f;
                return false;
            }
        }

        internal sealed class WindowSplit {
            internal int Original;
            internal int Top;
            internal float Pitch;
            internal readonly List<BandTile> Bands = new List<BandTile>();
        }

        internal sealed class WindowTiles {
            internal PropSpawner Top;
            internal readonly List<PropSpawner> Bands = new List<PropSpawner>();
        }

        internal sealed class TrunkKind {
            internal readonly string Mesh;
            internal readonly int Axis;
            internal readonly float Low;
            internal readonly float High;
            internal readonly long Known;

            internal TrunkKind(string mesh, int axis, float low, float high, long known) {
                Mesh = mesh;
                Axis = axis;
                Low = low;
                High = high;
                Known = known;
            }
        }

        internal sealed class TreeMesh {
            internal string Name;
            internal Vector3[] V;
            internal Vector3[] N;
            internal Vector4[] T;
            internal Color[] C;
            internal readonly Vector2[][] Uv = new Vector2[4][];
            internal readonly List<int[]> Sub = new List<int[]>();
        }

        internal readonly struct SpawnerRow {
            internal readonly string Path;
            internal readonly ForestRole Role;
            internal readonly float F;
            internal readonly float Rho;
            internal readonly float Fa;
            internal readonly float Fb;
            internal readonly float Y50;

            internal SpawnerRow(string path, ForestRole role, float f, float rho, float fa, float fb, float y50) {
                Path = path;
                Role = role;
                F = f;
                Rho = rho;
                Fa = fa;
                Fb = fb;
                Y50 = y50;
            }
        }

        internal sealed class ForestLayout {
            internal ChainKind Kind;
            internal string Segment;
            internal string Wall;
            internal string Camp;
            internal string CampWall;
            internal string Statue;
            internal string Zone;
            internal float Cut;
            internal float StatueShare;
            internal float StatueMedian;
            internal int ContourPoints;
            internal float ContourLength;
            internal bool RemapFoot;
            internal string[] MoreZones;
            internal string[] Canopy;
            internal SpawnerRow[] Table;
            private Dictionary<string, SpawnerRow> _rows;

            internal Dictionary<string, SpawnerRow> Rows {
                get {
                    if (_rows == null) {
                        Dictionary<string, SpawnerRow> rows = new Dictionary<string, SpawnerRow>(StringComparer.Ordinal);
                        // Later rows with the same path overwrite earlier ones. The dictionary is
                        // built once on first read, so later edits to Table are not seen.
                        foreach (SpawnerRow row in Table) rows[row.Path] = row;
                        _rows = rows;
                    }
                    return _rows;
                }
            }
        }

        private sealed class ForestSpawner {
            internal PropSpawner Spawner;
            internal SpawnerRow? Row;
        }

        internal enum AlpineBand {
            Below,
            StraddleLow,
            Inside,
            StraddleHigh,
            Above,
            Both,
        }

        internal enum AlpineSide {
            Below,
            Straddle,
            Above,
        }

        internal struct BandTile {
            internal int Index;
            internal float Shift;
            internal float Min;
            internal float Max;
            internal int Count;
        }

        internal struct CitadelFeatureSlot {
            internal int Slice;
            internal float Base;
            internal int Turn;
        }

        internal struct CitadelRingSlot {
            internal int Course;
            internal float Base;
            internal float Pick;
            internal float Cut;
        }

        internal struct CutPoint {
            internal Vector3 P;
            internal Vector3 N;
            internal Color C;
            internal Vector2 U;
        }

        internal enum ForestRole {
            Foot,
            Top,
            Body,
            Big,
        }

        private struct GiantMark {
            internal int Spawner;
            internal Vector3 Base;
            internal float Reach;
        }

        private enum GiantRole {
            Roots,
            Tropics,
            Gloom,
        }

        internal struct HullAdd {
            internal int A;
            internal int B;
            internal int C;
            internal float U;
            internal Vector3 Point;
        }

        internal struct HullTee {
            internal int Part;
            internal int Sub;
            internal int Tri;
            internal int Edge;
            internal float U;
            internal Vector3 Point;
        }

        internal struct KilnRidge {
            internal float Angle;
            internal bool Gully;
            internal float Amp;
            internal float Half;
            internal float Start;
            internal float End;
            internal float Ramp;
            internal float Drift;
            internal float Wave;
            internal uint Seed;
        }

        internal struct KilnRockSpot {
            internal Vector3 At;
            internal Vector3 Normal;
            internal float Yaw;
            internal uint Pick;
            internal bool Lava;
        }

        internal struct LineTile {
            internal int Index;
            internal float Shift;
            internal float Share;
            internal int Count;
        }

        internal enum MesaRole {
            Foot,
            Top,
            Statue,
            Stack,
            Split,
        }

        internal struct NadirPiece {
            internal Vector3 Shift;
            internal float Height;
            internal int Count;
        }

        internal struct RestClump {
            internal Vector3 Bottom;
            internal float Size;
            internal int Yaw;
        }

        internal struct RestLinkAnchor {
            internal float X;
            internal float Z;
            internal float Top;
            internal float Half;
            internal float Cx;
            internal float Cz;
            internal float R;
            internal float Low;
            internal float Pull;
            internal Vector3 Up;
            internal int Id;
        }

        internal struct RestLookPart {
            internal Mesh Mesh;
            internal Material[] Look;
            internal Matrix4x4 Rel;
        }

        internal struct ShelfPick {
            internal float Height;
            internal float Angle;
            internal int Scale;
        }

        internal enum ShoreAction {
            None,
            Foot,
            Statue,
            Top,
            Window,
            Band,
            Split,
        }

        internal enum ShoreClass {
            Statue,
            Top,
            Body,
            Foot,
        }

        internal struct SquashSplit {
            internal bool Foot;
            internal int Original;
            internal int Band;
            internal float BandShift;
            internal float BandMin;
            internal float BandMax;
            internal int Top;
            internal float TopMin;
        }

        internal enum StackExtent {
            None,
            AreaY,
            LineHeight,
        }
    }
}

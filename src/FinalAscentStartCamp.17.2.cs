/*
 * Holds the shared static state and helper types for building the start camp: layer indices, fixed
 * coordinate tables, and lists that the rest of the partial class fills and reads. StartPrint
 * folds placed pieces into one hash per section letter and renders them as text, so a client's
 * line can be compared with the host's. The small sealed classes are plain data holders for plans,
 * records and mesh runs. LayerPass first divides the play area into 4 m cells, sorted by zone into
 * categories. It then runs each layer run over those cells and logs the counts and per-category
 * densities.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>
        /// Resolved once, when the class's static fields initialize; every later use reads the
        /// stored int and does not call LayerOf again.
        /// </summary>
        private static readonly int TerrainLayer = LayerOf("Terrain", 20);
        private static readonly int MapLayer = LayerOf("Map", 21);
        private static readonly Vector3 VanillaBed = new Vector3(19.8f, 1.775f, -374f);
        private static readonly List<GameObject> Extras = new List<GameObject>();
        /// <summary>
        /// Shared static buffers of 256 and 64 entries, reused by every caller. A caller must
        /// finish reading one before anything else fills it again.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[256];
        private static readonly Collider[] Around = new Collider[64];
        /// <summary>
        /// Both bounds start as NaN, so any comparison against them is false until real values are
        /// stored.
        /// </summary>
        private static float _runFrom = float.NaN;
        private static float _runTo = float.NaN;
        private static readonly bool BackWallOn = true;
        private static readonly List<Vector3> Footprint = new List<Vector3>();
        private static readonly FieldInfo FogSphereField = AccessTools.Field(typeof(OrbFogHandler), "sphere");
        private static readonly bool ForceKitFallback = false;
        private static readonly string[] Camp0KitBags = new string[]{"LuggageSmall", "LuggageSmall (2)"};
        private static readonly Vector2[] Camp0Spots = new Vector2[]{new Vector2(12f, 26f), new Vector2(14f, 28f), new Vector2(14f, 24f), new Vector2(16f, 26f), new Vector2(10f, 28f), new Vector2(18f, 28f)};
        private static readonly string[] Camp0Groups = new string[]{"FA_StartKit", "FA_StartLandmarks", "FA_StartLayers", "FA_StartScatter", "FA_StartStyle", "FA_StartMod"};
        /// <summary>
        /// Plans are attached to a Field instance without keeping it alive. When the Field is
        /// collected, its plan goes with it, and a new Field gets no plan until one is added.
        /// </summary>
        private static readonly ConditionalWeakTable<FinalAscentStartCamp.Field, Camp0Plan> Camp0Plans = new ConditionalWeakTable<FinalAscentStartCamp.Field, Camp0Plan>();
        private static readonly List<Camp0Record> Camp0Bags = new List<Camp0Record>();
        private static readonly bool MarkTestOn = false;
        private static readonly StartLandmark MarkTest = new StartLandmark{Names = new []{"RockFinal", "RockFinal_Desert", "RockFinalSmall", "Rock_Round2", "Rock_Round.010", "Bl_Rock39"}, ScaleMin = 0.04f, ScaleMax = 0.06f, Footprint = 8f, Pedestal = 8f};
        private static readonly string[] MarkGlowGroups = new []{"FA_StartLandmarks", "FA_StartLayers", "FA_StartScatter", "FA_StartStyle", "FA_StartMod"};
        /// <summary>
        /// Sixteen unit vectors spaced 22.5 degrees apart, starting at +x and turning toward the
        /// positive second component. The entry at index 4 is (0, 1) and the entry at index 8 is
        /// (-1, 0).
        /// </summary>
        private static readonly Vector2[] MarkDir = new []{new Vector2(1, 0), new Vector2(0.92388f, 0.38268f), new Vector2(0.70711f, 0.70711f), new Vector2(0.38268f, 0.92388f), new Vector2(0, 1), new Vector2(-0.38268f, 0.92388f), new Vector2(-0.70711f, 0.70711f), new Vector2(-0.92388f, 0.38268f), new Vector2(-1, 0), new Vector2(-0.92388f, -0.38268f), new Vector2(-0.70711f, -0.70711f), new Vector2(-0.38268f, -0.92388f), new Vector2(0, -1), new Vector2(0.38268f, -0.92388f), new Vector2(0.70711f, -0.70711f), new Vector2(0.92388f, -0.38268f)};
        private static readonly List<MarkSlot> MarkSlots = new List<MarkSlot>();
        private static readonly List<MarkPad> MarkPads = new List<MarkPad>();
        private static readonly List<MarkMade> MarkPlaced = new List<MarkMade>();
        private static readonly List<Spot> MarkOwn = new List<Spot>();
        private static readonly bool LayerProbe = false;
        private static readonly HashSet<string> TailKeys = new HashSet<string>{"band", "below", "pool", "scan", "waters"};
        private static readonly HashSet<string> Strangers = new HashSet<string>();
        private static readonly List<Transform> PlateRoots = new List<Transform>();
        private static readonly Vector3 NadirWreckShift = new Vector3(-12f, 730.9f, 544f);
        private static readonly Vector3 PlaneCentre = FinalAscentGrow.ShoreCrashSite;
        internal static readonly Vector3 NadirSpawnCentre = new Vector3(0, 731.5f, 158);
        private static readonly Vector3[] NadirSpawns = new []{new Vector3(-1.5f, 730.7f, 152.4f), new Vector3(5.5f, 730.3f, 150.3f), new Vector3(2.2f, 729.9f, 150.6f), new Vector3(-4.2f, 730.4f, 150.2f)};
        private static readonly FieldInfo NadirSceneView = AccessTools.Field(typeof(PhotonView), "sceneViewId");
        private static readonly Vector4[] WreckParts = new []{new Vector4(0.4f, -394.1f, 22.1f, -374.6f), new Vector4(24.2f, -375.5f, 34.7f, -368.4f), new Vector4(9.4f, -366f, 11.5f, -360.9f), new Vector4(11.1f, -371.6f, 18f, -364.6f), new Vector4(22.9f, -368.6f, 25f, -367f)};
        private static readonly Vector2[] NadirShore = new []{new Vector2(37.7f, 200.8f), new Vector2(36.4f, 197f), new Vector2(35f, 187.2f), new Vector2(35.6f, 183.6f), new Vector2(37.7f, 180f), new Vector2(37.5f, 169.5f), new Vector2(36.1f, 166.3f), new Vector2(28.6f, 159.3f), new Vector2(21.2f, 139.7f), new Vector2(19.2f, 138.4f), new Vector2(14.6f, 139.1f), new Vector2(9.2f, 144.7f), new Vector2(2.7f, 147.7f), new Vector2(-0.3f, 147.5f), new Vector2(-4.7f, 146f), new Vector2(-10.2f, 147.3f), new Vector2(-14.7f, 151.7f), new Vector2(-18.5f, 156.9f), new Vector2(-22.9f, 160.6f), new Vector2(-25.9f, 165.4f), new Vector2(-27.7f, 170.5f), new Vector2(-29.3f, 179.9f), new Vector2(-28.3f, 191.7f), new Vector2(-29.2f, 202.8f)};
        private static readonly Vector2 NadirInside = new Vector2(3f, 186f);
        private static readonly int EdgeLayer = LayerOf("OnlyCollideWithCharacter", 9);
        /// <summary>
        /// Keyed by Field in the same weak way as Camp0Plans, so each Field carries at most one
        /// PathPlan.
        /// </summary>
        private static readonly ConditionalWeakTable<FinalAscentStartCamp.Field, PathPlan> PathPlans = new ConditionalWeakTable<FinalAscentStartCamp.Field, PathPlan>();
        private static readonly List<Transform> RazedRidges = new List<Transform>();
        private static readonly FieldInfo WobbleStartPos = AccessTools.Field(typeof(WobbleSpinBounce), "startPos");
        private static readonly Vector2[] FanNormalSpots = new []{new Vector2(0f, 8f), new Vector2(0.9f, 11.95f), new Vector2(-1.05f, 15.95f), new Vector2(2f, 19.9f), new Vector2(-3.15f, 19.75f), new Vector2(3.2f, 15.7f), new Vector2(-4.65f, 11.05f), new Vector2(4.85f, 10.95f), new Vector2(-5.4f, 15.05f), new Vector2(6.15f, 19.05f), new Vector2(7.15f, 14.3f), new Vector2(-8.05f, 18.3f), new Vector2(-8.5f, 8.5f), new Vector2(8.5f, 8.5f), new Vector2(9.9f, 17.35f), new Vector2(-10.35f, 12.2f), new Vector2(10.65f, 11.95f), new Vector2(-14.15f, 14.15f), new Vector2(14.15f, 14.15f)};
        private static readonly Vector2[] FanMegaSpots = new []{new Vector2(0f, 8f), new Vector2(0.55f, 16f), new Vector2(2.35f, 11.75f), new Vector2(-2.6f, 19.85f), new Vector2(3.05f, 19.75f), new Vector2(-4.1f, 15.45f), new Vector2(-4.6f, 11.1f), new Vector2(5.2f, 15.15f), new Vector2(-7.7f, 18.45f), new Vector2(-8.35f, 13.65f), new Vector2(8.4f, 8.55f), new Vector2(-8.5f, 8.5f), new Vector2(8.8f, 17.95f), new Vector2(9.2f, 13.1f), new Vector2(13.4f, 14.85f), new Vector2(-13.7f, 14.55f)};
        private static readonly Vector2[] FanSpareSpots = new []{new Vector2(16.95f, 16.95f), new Vector2(-16.95f, 16.95f), new Vector2(12f, 20.8f), new Vector2(-12f, 20.8f), new Vector2(20.8f, 12f), new Vector2(-20.8f, 12f), new Vector2(8.6f, 22.4f)};
        private static readonly Vector4[] FanKeep = new []{new Vector4(-10.9f, 7.6f, -8.2f, 13.7f), new Vector4(-8.8f, 6.6f, -6.8f, 9.4f), new Vector4(-5.5f, 7.9f, -3.4f, 9.3f), new Vector4(-4.4f, 6f, -1.7f, 8.1f), new Vector4(-7.8f, 2.3f, -5.5f, 4.6f), new Vector4(3f, 5.3f, 5.3f, 7.1f), new Vector4(4.2f, -2f, 15.5f, 4.2f), new Vector4(-19.6f, -20.3f, 5.1f, 0.2f)};
        /// <summary>
        /// Parallel to FanKeep: entry i gives the FanKeepName index for box i. For example,
        /// FanKeep[6] has kind 2, which reads as "cabin".
        /// </summary>
        private static readonly int[] FanKeepKind = new []{0, 1, 1, 1, 1, 1, 2, 2};
        private static readonly string[] FanKeepName = new []{"fire", "luggage", "cabin", "ground"};
        /// <summary>
        /// Parallel to CabinRadius: the cabin at (8, 1.2) pairs with radius 2, and the one at (-9,
        /// -9) pairs with radius 5.
        /// </summary>
        private static readonly Vector2[] Cabins = new []{new Vector2(8f, 1.2f), new Vector2(-9f, -9f)};
        private static readonly float[] CabinRadius = new []{2f, 5f};
        private static readonly bool ExtraBanks = true;
        private static readonly Assembly[] ModGameCode = new Assembly[]{typeof(Character).Assembly, typeof(PhotonView).Assembly};

        /// <summary>
        /// Accumulates one running hash per section letter. Both sides must add the same values in
        /// the same order for their Text results to match.
        /// </summary>
        internal sealed class StartPrint
        {
            /// <summary>
            /// Each letter owns one hash slot, in this order. Text prints the sections in the same
            /// order, so reordering the letters changes every printed fingerprint.
            /// </summary>
            internal const string Sections = "grdlkswxym";
            private readonly uint[] _hash = new uint[Sections.Length];
            internal StartPrint()
            {
                // Every slot starts from the same seed that Text uses for the combined value, so
                // an untouched section prints the seed itself.
                for (int i = 0; i < Sections.Length; i++) _hash[i] = 2166136261u;
            }

            internal void Add(char section, int value)
            {
                int at = Sections.IndexOf(section);
                // An unknown letter falls into the 'x' slot (index 7) and is not dropped, so it
                // still changes the fingerprint.
                at = at >= 0 ? at : Sections.IndexOf('x');
                _hash[at] = FinalAscentSummitScree.Fold(_hash[at], value);
            }

            /// <summary>
            /// Quantizes to sixteenths before hashing, so tiny float differences between machines
            /// do not change the hash. For example, 1.03 becomes RoundToInt(16.48) = 16, the same
            /// as 1.0.
            /// </summary>
            internal void At(char section, float value) { Add(section, Mathf.RoundToInt(value * 16f)); }

            internal void Rock(uint hash, Vector3 at, float r, float yaw, float scale)
            {
                // The radius is hashed at the same 1/16 resolution as the position. Yaw is hashed
                // in quarters, and scale is multiplied by SkirtStone before rounding.
                Add('r', (int)hash);
                At('r', at.x); At('r', at.y); At('r', at.z); At('r', r);
                Add('r', Mathf.RoundToInt(yaw * 4f)); Add('r', Mathf.RoundToInt(scale * SkirtStone));
            }

            internal void Piece(char section, uint hash, Vector3 at, float yaw, float scale, GameObject made)
            {
                Add(section, (int)hash);
                At(section, at.x); At(section, at.y); At(section, at.z);
                Add(section, Mathf.RoundToInt(yaw * 4f)); Add(section, Mathf.RoundToInt(scale * SkirtStone));
                Add(section, Flags(made));
            }

            /// <summary>
            /// Packs the observable traits of a placed object into bits: 1 for a non-trigger
            /// collider, 2 for a shadow-casting renderer, 4 if active itself, 8 for a climb
            /// modifier, 16 for water, Chunk for a status emitter or field, 64 for audio, and 128
            /// for a collision modifier. A null object yields 0.
            /// </summary>
            internal static int Flags(GameObject made)
            {
                if (made == null) return 0;
                int bits = 0;
                // Inactive children count too (includeInactive true), and the loop stops at the
                // first solid collider because one is enough to set the bit.
                foreach (Collider c in made.GetComponentsInChildren<Collider>(true)) if (!c.isTrigger) { bits |= 1; break; }
                foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
                    if (r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off) { bits |= 2; break; }
                bits |= made.activeSelf ? 4 : 0;
                bits |= made.GetComponentInChildren<ClimbModifierSurface>(true) != null ? 8 : 0;
                bits |= made.GetComponentInChildren<WaterZone>(true) != null ? 16 : 0;
                bits |= made.GetComponentInChildren<StatusEmitter>(true) != null || made.GetComponentInChildren<StatusField>(true) != null ? Chunk : 0;
                bits |= made.GetComponentInChildren<AudioSource>(true) != null ? 64 : 0;
                bits |= made.GetComponentInChildren<CollisionModifier>(true) != null ? 128 : 0;
                return bits;
            }

            internal static uint HashOf(GameObject source)
            {
                // A null source hashes the string "-", so a missing object still adds a fixed
                // value rather than throwing.
                return (uint)FinalAscentGeneration.StableHash(source != null ? FinalAscentNames.Plain(source.name) : "-");
            }

            internal string Text()
            {
                // The combined value folds the ten section hashes in Sections order, so the first
                // field changes whenever any section does.
                uint all = 2166136261u;
                foreach (uint s in _hash) all = FinalAscentSummitScree.Fold(all, (int)s);
                // Capacity is 8 hex digits plus 11 characters per section (';', letter, '=', 8 hex
                // digits), 118 in all, so the builder never grows.
                StringBuilder sb = new StringBuilder(8 + Sections.Length * 11);
                sb.Append(all.ToString("X8"));
                for (int i = 0; i < Sections.Length; i++)
                    sb.Append(';').Append(Sections[i]).Append('=').Append(_hash[i].ToString("X8"));
                return sb.ToString();
            }

            // the comma-led clause for a client's own log line, '-' for the host's until the message arrives
            internal static string Compare(string told, string mine)
            {
                // The host passes "-" for its own line, which yields an empty clause.
                if (told == "-") return "";   // the host's own line: nothing arrived, nothing to compare
                if (told == mine) return ", as on the host";
                string[] host = told.Split(';');
                string[] me = mine.Split(';');
                List<string> differ = new List<string>();
                // Each of this side's "letter=hash" entries is looked up verbatim among the host's
                // entries. A host string without ';' skips the loop and reports a mismatch with no
                // section list. For example, if only r differs, the clause ends " in r".
                for (int i = 1; i < me.Length && host.Length > 1; i++)
                    if (Array.IndexOf(host, me[i]) < 0) differ.Add(me[i].Substring(0, 1));
                // host[0] is the host's combined hash, so the log shows which overall fingerprint
                // it disagreed with.
                return ", MISMATCH (host " + host[0] + ")" + (differ.Count > 0 ? " in " + string.Join(", ", differ) : "");
            }

        }
        private sealed class EdgePlan
        {
            internal FinalAscentStartCamp.Form Of;
            internal bool[] Open;
            internal bool[] Lip;
            internal bool[] Noisy;
            internal float[] End;
            internal int[] Row;
            internal float[] Below;
            internal float[] LavaTop;
            internal float[] LavaFace;
            internal bool LavaRead;
            internal bool[] Scree;
            internal int[] Top;
            internal float[] Foot;
            internal float[] Tan;
            internal bool[] Dive;
            internal bool[] Term;
            internal int Filled;
            internal int Cliffs;
            internal int LoneFronts;
        }
        /// <summary>
        /// Outer is a column of ScreeRun.P. Edge holds the points that continue past the grid's
        /// last row, which Corner reads for indices beyond Rows.
        /// </summary>
        private sealed class Shoulder
        {
            internal int Outer;
            internal Vector3[] Edge;
            internal Vector3[] Up;
            internal List<int> Tris;
        }
        private sealed class Fan
        {
            internal int Tip;
            internal Vector3[] Edge;
            internal Vector3[] Up;
        }
        private sealed class ScreeRun
        {
            internal int Rows;
            internal Vector3[,] P;
            internal Shoulder Left;
            internal Shoulder Right;
            internal readonly List<Fan> Fans = new List<Fan>();
            internal bool[] Dive;
            internal float[] Lava;
            /// <summary>
            /// Rows 0..Rows come from the grid column; higher k reads Edge offset by Rows + 1. With
            /// Rows = 8, k = 9 gives Edge[0].
            /// </summary>
            internal Vector3 Corner(Shoulder s, int k)
            {
                if (k > Rows) return s.Edge[k - Rows - 1];
                return P[s.Outer, k];
            }

            /// <summary>
            /// Interpolates bilinearly inside the quad between columns i and i+1: v runs along the
            /// rows and u runs across. The caller must keep i + 1 inside P's first dimension.
            /// </summary>
            internal Vector3 At(int i, float u, float v)
            {
                float along = v * Rows;
                // Clamping to Rows - 1 lets v = 1 land on the last row. With Rows = 8: along = 8,
                // k = 7, w = 1, so a and b are the row-8 points. v = 0.5 gives k = 4 and w = 0.
                int k = Mathf.Clamp(Mathf.FloorToInt(along), 0, Rows - 1);
                float w = along - k;
                Vector3 a = P[i, k] + (P[i, k + 1] - P[i, k]) * w;
                Vector3 b = P[i + 1, k] + (P[i + 1, k + 1] - P[i + 1, k]) * w;
                return a + (b - a) * u;
            }

        }
        /// <summary>
        /// BagT has one slot for each of the two Camp0KitBags names. It and the other index fields
        /// start at -1 until assigned.
        /// </summary>
        private sealed class Camp0Plan
        {
            internal float Side;
            internal Vector2 Stack;
            internal bool Cap;
            internal int KeepFrom;
            internal int KeepTo;
            internal readonly int[] BagT = new int[] {-1, -1};
            internal int StackT = -1;
            internal int StackKeep = -1;
            internal readonly List<Camp0Supply> Supplies = new List<Camp0Supply>();
        }
        private sealed class Camp0Supply
        {
            internal int Def;
            internal int Index;
            internal int T;
            internal float X, Z;
            internal float R;
        }
        private sealed class Camp0Record
        {
            internal GameObject Bag;
            internal string Label;
            internal bool Sleeper;
            internal bool Climb;
            internal SpawnPool Pool;
            internal Vector3 At;
            internal float Stack;
        }
        private sealed class Camp0Tally
        {
            internal int Sleepers, Clones, Missing, Bushes, Items, Dropped;
            /// <summary>
            /// These defaults stay in a tally for any part that never sets them, so a log line
            /// reading one still has text.
            /// </summary>
            internal string Practice = "no practice planned";
            internal string Supplies = "none";
        }
        private sealed class MarkSlot
        {
            internal StartLandmark Def;
            internal bool Grove;
            internal int Copy;
            internal float X, Z;
            internal bool Fits, Lane;
            internal MarkPad Pad;
            internal bool Stood;
        }
        private sealed class MarkPad
        {
            internal float X, Z;
            internal float Flat, Rim;
            internal float CutRadius, CutDepth;
            /// <summary>
            /// NaN marks a pad height that has not yet been measured; NaN compares false with every
            /// number.
            /// </summary>
            internal float Height = float.NaN;
        }
        private sealed class MarkMade
        {
            internal GameObject Root;
            internal float Scale;
            internal bool Main;
        }
        private sealed class MarkScan
        {
            /// <summary>
            /// Both indices start at -1 until a match is stored.
            /// </summary>
            internal int Oasis = -1, Onsen = -1;
            internal readonly List<Vector3> Discs = new List<Vector3>();
        }
        internal sealed class Drift
        {
            internal int Edges, Gaps, Covered;
            internal readonly List<Vector3> Verts = new List<Vector3>(), Normals = new List<Vector3>();
            internal readonly List<int> Tris = new List<int>();
            internal readonly List<DriftWall> Curtains = new List<DriftWall>();
            internal readonly List<Spot> Discs = new List<Spot>();
            /// <summary>
            /// The bounds start at opposite infinities, so the first vertex checked replaces both
            /// with its own height.
            /// </summary>
            internal float Low = float.PositiveInfinity, High = float.NegativeInfinity, Reach;
            internal string Note = "";
        }
        private sealed partial class LayerPass
        {
            /// <summary>
            /// Cells are 4 m squares, so CellArea is 16 m²; Density divides by this.
            /// </summary>
            private const float CellSize = 4f;
            private const float CellArea = CellSize * CellSize;
            private const int Cats = 10;
            private const int CatFill = 7;
            private const int CatPathNear = 8;
            private const int CatPathFar = 9;
            private const float PlayInset = 2f;
            private const float CrestRows = 8f;
            private const float FrontGap = 3f;
            private const float TroughHalf = 4f;
            private const float LaneLow = 12f;
            private const float LaneMid = 18f;
            private const float LowHeight = 1.5f;
            private const float SightHeight = 6f;
            private const float HullCover = 3f;
            private const float HullSolid = 8f;
            private const float CoverSize = LowHeight;
            private const float FanReach = 26f;
            private const float FillSpan = 72f;
            /// <summary>
            /// C# constants may refer to ones declared later, so this evaluates to 0.4 - 0.1 = 0.3.
            /// </summary>
            private const float FillOpenMin = FillOpenFrom - 0.1f;
            private const float FillOpenFrom = 0.4f;
            private const float FillOpenSpan = 1.2f;
            private const float CentreOff = 0.25f;
            private const float Seat = 0.15f;
            private const float FlatNormal = 0.82f;
            private const float SteepNormal = 0.6f;
            private const int MostHeavy = 28;
            private const int MostBig = 22;
            private const int Attempts = 12;
            private const int GroupTries = 24;
            private const float SkylineCrowd = 0.4f;
            private const float CoverCrowd = 0.5f;
            private const float TrunkHard = 0.3f;
            private const float DefaultLow = 0.85f;
            private const float DefaultHigh = 1.2f;
            private const float BackFrom = 14f;
            private const float BackTo = 32f;
            private const float BermFrom = 4f;
            private const float BermTo = 26f;
            private const float SkylineFront = 8f;
            private readonly FinalAscentStartPlot _p;
            private readonly FinalAscentStartStyle _style;
            private int _heavy, _big, _tick, _runs, _skipped, _copies;
            private bool _defaults, _bedCover, _halt;
            /// <summary>
            /// Parallel coordinate lists: a cell's index is its position in both, and _byCat holds
            /// those indices grouped by category.
            /// </summary>
            private readonly List<float> _cx = new List<float>(), _cz = new List<float>();
            private readonly List<int>[] _byCat = new List<int>[Cats];
            private readonly int[] _placedCat = new int[Cats];
            private readonly Dictionary<string, List<FinalAscentSummitScree.Look>> _templates = new Dictionary<string, List<FinalAscentSummitScree.Look>>();
            /// <summary>
            /// Ordinal sorting fixes the order Report prints the extra kinds in, independent of
            /// culture.
            /// </summary>
            private readonly SortedDictionary<string, int> _kinds = new SortedDictionary<string, int>(StringComparer.Ordinal);
            private readonly List<string> _counts = new List<string>();
            internal LayerPass(FinalAscentStartPlot p)
            {
                _p = p;
                _style = p.Style;
                // Every category list must exist before BuildCells indexes _byCat.
                for (int i = 0; i < Cats; i++) _byCat[i] = new List<int>();
            }

            internal int PlantsPlaced
            {
                get
                {
                    int n = 0;
                    // Counts copies of every kind except "rock", so a pass that placed only rocks
                    // reports zero plants.
                    foreach (KeyValuePair<string, int> kv in _kinds) n += kv.Key == "rock" ? 0 : kv.Value;
                    return n;
                }
            }

            /// <summary>
            /// Copies placed in front-fill cells only.
            /// </summary>
            internal int FillPlaced { get { return _placedCat[CatFill]; } }
            /// <summary>
            /// Cells must be built before any run, because the runs work on the category lists
            /// BuildCells fills. Each run adds one summary entry to _counts for Report.
            /// </summary>
            internal void Execute()
            {
                BuildCells();
                foreach (LayerRun run in BuildRuns())
                {
                    // _halt is cleared per run, so a stop in one run never carries into the next.
                    _halt = false;
                    // Skyline takes precedence over Grove. A run flagged as both is handled only
                    // as a skyline.
                    if (run.Skyline) Skyline(run);
                    else if (run.Grove) Groves(run);
                    else Scatter(run);
                    _runs++;
                    // Long labels are cut and given an ellipsis, so one summary entry stays short
                    // in the log.
                    string label = run.Label.Length > CrestRocksMost ? run.Label.Substring(0, 27) + "..." : run.Label;
                    _counts.Add(string.Format("#{0} {1} {2} (stand {3}, slope {4}, crowd {5}, ", run.Index, label, run.Placed, run.Stand, run.Slope, run.Crowd)
                        + string.Format("budget {0}{1})", run.Budget, run.Decor > 0 ? ", decor " + run.Decor.ToString() : ""));
                }
            }

            internal void Report()
            {
                CultureInfo en = CultureInfo.InvariantCulture;
                List<string> parts = new List<string>();
                // The four main kinds print first in this order, and "plant" and "rock" are
                // pluralized. A kind with a zero or missing count is left out.
                foreach (string k in new []{"plant", "cover", "tall", "rock"})
                {
                    int n;
                    _kinds.TryGetValue(k, out n);
                    if (n > 0) parts.Add((k == "plant" || k == "rock" ? k + "s" : k) + " " + n.ToString("N0", en));
                }
                // Any other kind follows in ordinal order, printed under its own key.
                foreach (KeyValuePair<string, int> rest in _kinds)
                    if (rest.Key != "plant" && rest.Key != "cover" && rest.Key != "tall" && rest.Key != "rock") parts.Add(rest.Key + " " + rest.Value.ToString("N0", en));
                // For example, one default run reads "1 default layer", while three plain runs
                // read "3 layers"; zero runs also take the plural.
                string layerer = _runs.ToString() + (_defaults ? " default layer" : " layer") + (_runs == 1 ? "" : "s");
                string cover = _defaults ? (_bedCover ? string.Format(", bed cover from {0:F0} m off the hull", HullCover) : ", no bed cover") : "";
                string skip = _skipped > 0 ? ", " + _skipped.ToString() + " skipped" : "";
                Plugin.Log.LogInfo(string.Format("{0} Start layers {1}: {2}, {3} copies ", Tag, _style.Kind, layerer, _copies.ToString("N0", en))
                    + "(" + (parts.Count > 0 ? string.Join(", ", parts) : "none") + ")" + cover + skip
                    + ", legacy decor " + (PlantsPlaced > 0 ? "off" : "on") + ".");
                // Each mask selects categories by bit: 1 is category 0, 2 is 1, 4 is 2, 8 is 3 and
                // 16 is 4. The path figure merges the near and far path categories.
                Plugin.Log.LogInfo("[FinalAscent] Start density per 1,000 m2: bed " + Density(en, Chunk)
                    + ", ring " + Density(en, 8) + ", front " + Density(en, 16) + ", field " + Density(en, 4)
                    + ", path " + Density(en, (1 << CatPathNear) | (1 << CatPathFar)) + ", berm " + Density(en, 2) + ", back " + Density(en, 1)
                    + ", front fill " + Density(en, 1 << CatFill) + " (layer copies only).");
                if (_counts.Count > 0)
                    Plugin.Log.LogInfo("[FinalAscent] Start layer copies: " + string.Join(", ", _counts) + ".");
            }
            /// <summary>
            /// Sums the cells and the placed copies over the masked categories and scales to 1,000
            /// m². For example, 10 cells (160 m²) holding 4 copies give 4 × 1000 / 160 = 25.0. A
            /// mask with no cells prints "-".
            /// </summary>
            private string Density(CultureInfo en, int mask)
            {
                int n = 0, made = 0;
                for (int c = 0; c < Cats; c++) if ((mask & (1 << c)) != 0) { n += _byCat[c].Count; made += _placedCat[c]; }
                if (n <= 0) return "-";
                return (made * 1000f / (n * CellArea)).ToString("F1", en);
            }

            /// <summary>
            /// Returns -1 for cells that take no copies. Otherwise the result is an index into
            /// _byCat, so zone values cast to int must stay below Cats.
            /// </summary>
            private int CatOf(float x, float z)
            {
                StartZone z0 = _p.ZoneAt(x, z);
                if (z0 == StartZone.Fill)
                {
                    if (!FillCell(x, z)) return -1;
                    return CatFill;
                }
                if (z0 == StartZone.PathEdge)
                {
                    float d = Mathf.Abs(x - _p.PathX(z));
                    // The distance is measured from the path's centre line. For example, d = 2 is
                    // trough and skipped, d = 6 is CatPathNear, and d = 15 is CatPathFar.
                    return d < TroughHalf ? -1 : d < LaneLow ? CatPathNear : CatPathFar;
                }
                return (int)z0;
            }

            /// <summary>
            /// Walks columns across x from 16 m inside each side. In each column it goes from Z0 +
            /// 8 toward the back, stopping 3 m short of that column's front. Cells that are not
            /// laid, or whose category is -1, are skipped; each kept cell's index goes into its
            /// category list.
            /// </summary>
            private void BuildCells()
            {
                float left = _p.Left + 14f, right = _p.Right - 14f, side = left + PlayInset, other = right - PlayInset;
                float front = _p.Z0 + CrestRows;
                // Despite the names, rows counts x columns and cols counts z steps. With Left =
                // -50 and Right = 50, side = -34, other = 34, and rows = 68 / 4 = 17, centred at
                // -32 through 32.
                int rows = (int)((other - side) / CellSize), cols = (int)((_p.Zf - front) / CellSize);
                for (int i = 0; i < rows; i++)
                {
                    float x = side + (i + 0.5f) * CellSize;
                    float floor = _p.FrontAt(x) - FrontGap;
                    for (int k = 0; k < cols; k++)
                    {
                        float z = front + (k + 0.5f) * CellSize;
                        // The front moves per column, so the walk breaks rather than continuing.
                        // Every later z in the column would also be past it.
                        if (z >= floor) break;
                        if (!_p.Laid(x, z)) continue;
                        int cat = CatOf(x, z);
                        if (cat < 0) continue;
                        _byCat[cat].Add(_cx.Count);
                        _cx.Add(x);
                        _cz.Add(z);
                    }
                    // Called once per x column, not per cell.
                    Tick();
                }
                // The front fill cells are added after the main grid, so their indices follow the
                // grid's in _cx and _cz.
                BuildFillCells();
            }

            /// <summary>
            /// Uses the same 16 m side inset as BuildCells. A cell also needs z at or past that x's
            /// fill start, and a fill height that is not NaN.
            /// </summary>
            private bool FillCell(float x, float z)
            {
                return x >= _p.Left + 14f + PlayInset && x <= _p.Right - 14f - PlayInset && z >= _p.FillStart(x) && !float.IsNaN(_p.FillHeight(x, z));
            }
        }
    }
}

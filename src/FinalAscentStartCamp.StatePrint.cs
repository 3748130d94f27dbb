/*
 * Part of a static class that lays out a start area: it holds fixed tables of positions,
 * directions and boxes, places single pieces of a mod start style, rings a grove around the first
 * landmark slot, plans the front edge of a field, and fingerprints what was placed. A piece's path
 * runs through ModTry, which checks the budget bucket, zone, guard, standing room and slope and
 * finds ground height, then through ModPut, which copies the template, strips colliders or
 * shadows, counts it against the budget and records it. Each placed piece is added to plot.Spots
 * so later tries see it as occupied. StartPrint folds every placement into per-section hashes, so
 * host and client text match only when the same values are added in the same order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        private static readonly int TerrainLayer = LayerOf("Terrain", 20);
        private static readonly int MapLayer = LayerOf("Map", 21);
        private static readonly Vector3 VanillaBed = new Vector3(19.8f, 1.775f, -374f);
        private static readonly List<GameObject> Extras = new List<GameObject>();
        private static readonly RaycastHit[] Hits = new RaycastHit[256];
        private static readonly Collider[] Around = new Collider[64];
        private static float _runFrom = float.NaN;
        private static float _runTo = float.NaN;
        private static readonly bool BackWallOn = true;
        private static readonly List<Vector3> Footprint = new List<Vector3>();
        private static readonly FieldInfo FogSphereField = AccessTools.Field(typeof(OrbFogHandler), "sphere");
        private static readonly Dictionary<int, FootCtx> Feet = new Dictionary<int, FootCtx>();
        private static readonly bool ForceKitFallback = false;
        private static readonly string[] Camp0KitBags = { "LuggageSmall", "LuggageSmall (2)" };

        private static readonly Vector2[] Camp0Spots =
        {
            new Vector2(12f, 26f), new Vector2(14f, 28f), new Vector2(14f, 24f),
            new Vector2(16f, 26f), new Vector2(10f, 28f), new Vector2(18f, 28f)
        };

        private static readonly string[] Camp0Groups =
            { "FA_StartKit", "FA_StartLandmarks", "FA_StartLayers", "FA_StartScatter", "FA_StartStyle", "FA_StartMod" };

        /// <summary>
        /// Plans keyed weakly by Field: an entry is kept only while its Field object is still
        /// reachable, so no explicit removal is needed when a field is dropped.
        /// </summary>
        private static readonly ConditionalWeakTable<Field, Camp0Plan> Camp0Plans =
            new ConditionalWeakTable<Field, Camp0Plan>();

        private static readonly List<Camp0Record> Camp0Bags = new List<Camp0Record>();
        private static readonly bool MarkTestOn = false;

        private static readonly StartLandmark MarkTest = new StartLandmark
        {
            Names = new[] { "RockFinal", "RockFinal_Desert", "RockFinalSmall", "Rock_Round2", "Rock_Round.010", "Bl_Rock39" },
            ScaleMin = 0.04f,
            ScaleMax = 0.06f,
            Footprint = 8f,
            Pedestal = 8f
        };

        private static readonly string[] MarkGlowGroups =
            { "FA_StartLandmarks", "FA_StartLayers", "FA_StartScatter", "FA_StartStyle", "FA_StartMod" };

        // Sixteen compass directions, counter-clockwise from +x.
        private static readonly Vector2[] MarkDir =
        {
            new Vector2(1f, 0f), new Vector2(0.92388f, 0.38268f), new Vector2(0.70711f, 0.70711f),
            new Vector2(0.38268f, 0.92388f), new Vector2(0f, 1f), new Vector2(-0.38268f, 0.92388f),
            new Vector2(-0.70711f, 0.70711f), new Vector2(-0.92388f, 0.38268f), new Vector2(-1f, 0f),
            new Vector2(-0.92388f, -0.38268f), new Vector2(-0.70711f, -0.70711f), new Vector2(-0.38268f, -0.92388f),
            new Vector2(0f, -1f), new Vector2(0.38268f, -0.92388f), new Vector2(0.70711f, -0.70711f),
            new Vector2(0.92388f, -0.38268f)
        };

        private static readonly List<MarkSlot> MarkSlots = new List<MarkSlot>();
        private static readonly List<MarkPad> MarkPads = new List<MarkPad>();
        private static readonly List<MarkMade> MarkPlaced = new List<MarkMade>();
        private static readonly List<Spot> MarkOwn = new List<Spot>();
        private static readonly bool LayerProbe = false;

        private static readonly HashSet<string> TailKeys =
            new HashSet<string> { "band", "below", "pool", "scan", "top", "waters" };

        private static readonly HashSet<string> Strangers = new HashSet<string>();
        private static readonly List<Transform> PlateRoots = new List<Transform>();
        private static readonly Vector3 NadirWreckShift = new Vector3(-12f, 730.9f, 544f);
        private static readonly Vector3 PlaneCentre = FinalAscentGrow.ShoreCrashSite;
        internal static readonly Vector3 NadirSpawnCentre = new Vector3(0f, 731.5f, 158f);

        /// <summary>
        /// Four spawn positions, each within about ten metres of NadirSpawnCentre and one to two
        /// metres below its height.
        /// </summary>
        private static readonly Vector3[] NadirSpawns =
        {
            new Vector3(-1.5f, 730.7f, 152.4f), new Vector3(5.5f, 730.3f, 150.3f),
            new Vector3(2.2f, 729.9f, 150.6f), new Vector3(-4.2f, 730.4f, 150.2f)
        };

        private static readonly FieldInfo NadirSceneView = AccessTools.Field(typeof(PhotonView), "sceneViewId");

        private static readonly Vector4[] WreckParts =
        {
            new Vector4(0.4f, -394.1f, 22.1f, -374.6f), new Vector4(24.2f, -375.5f, 34.7f, -368.4f),
            new Vector4(9.4f, -366f, 11.5f, -360.9f), new Vector4(11.1f, -371.6f, 18f, -364.6f),
            new Vector4(22.9f, -368.6f, 25f, -367f)
        };

        /// <summary>
        /// Twenty-four (x, z) points given in sequence.
        /// </summary>
        private static readonly Vector2[] NadirShore =
        {
            new Vector2(37.7f, 200.8f), new Vector2(36.4f, 197f), new Vector2(35f, 187.2f),
            new Vector2(35.6f, 183.6f), new Vector2(37.7f, 180f), new Vector2(37.5f, 169.5f),
            new Vector2(36.1f, 166.3f), new Vector2(28.6f, 159.3f), new Vector2(21.2f, 139.7f),
            new Vector2(19.2f, 138.4f), new Vector2(14.6f, 139.1f), new Vector2(9.2f, 144.7f),
            new Vector2(2.7f, 147.7f), new Vector2(-0.3f, 147.5f), new Vector2(-4.7f, 146f),
            new Vector2(-10.2f, 147.3f), new Vector2(-14.7f, 151.7f), new Vector2(-18.5f, 156.9f),
            new Vector2(-22.9f, 160.6f), new Vector2(-25.9f, 165.4f), new Vector2(-27.7f, 170.5f),
            new Vector2(-29.3f, 179.9f), new Vector2(-28.3f, 191.7f), new Vector2(-29.2f, 202.8f)
        };

        private static readonly Vector2 NadirInside = new Vector2(3f, 186f);
        private static readonly int EdgeLayer = LayerOf("OnlyCollideWithCharacter", 9);

        private static readonly TopGroup[] TopGroups =
        {
            new TopGroup(new Vector2(-10.2f, -11.4f), new Vector2(8f, 435f), -42f, 0.3f, new Vector2(-6.92f, -7.81f)),
            new TopGroup(new Vector2(9.9f, 1.1f), new Vector2(1.5f, 422f), -75f, 0.3f, null),
            new TopGroup(new Vector2(-9.4f, 10.6f), new Vector2(15.5f, 427.5f), -115f, 0f, null)
        };

        /// <summary>
        /// Three probe heights spaced 0.9 apart.
        /// </summary>
        private static readonly float[] TopProbeHeights = { 0.3f, 1.2f, 2.1f };
        private static readonly FieldInfo WobbleStartRot = AccessTools.Field(typeof(WobbleSpinBounce), "startRot");

        private static readonly ConditionalWeakTable<Field, PathPlan> PathPlans =
            new ConditionalWeakTable<Field, PathPlan>();

        private static readonly List<Transform> RazedRidges = new List<Transform>();
        private static readonly FieldInfo WobbleStartPos = AccessTools.Field(typeof(WobbleSpinBounce), "startPos");

        /// <summary>
        /// Nineteen (x, z) offsets; like the two tables after it, every second coordinate is at
        /// least 8, so all points lie on one side of the origin.
        /// </summary>
        private static readonly Vector2[] FanNormalSpots =
        {
            new Vector2(0f, 8f), new Vector2(0.9f, 11.95f), new Vector2(-1.05f, 15.95f), new Vector2(2f, 19.9f),
            new Vector2(-3.15f, 19.75f), new Vector2(3.2f, 15.7f), new Vector2(-4.65f, 11.05f),
            new Vector2(4.85f, 10.95f), new Vector2(-5.4f, 15.05f), new Vector2(6.15f, 19.05f),
            new Vector2(7.15f, 14.3f), new Vector2(-8.05f, 18.3f), new Vector2(-8.5f, 8.5f), new Vector2(8.5f, 8.5f),
            new Vector2(9.9f, 17.35f), new Vector2(-10.35f, 12.2f), new Vector2(10.65f, 11.95f),
            new Vector2(-14.15f, 14.15f), new Vector2(14.15f, 14.15f)
        };

        private static readonly Vector2[] FanMegaSpots =
        {
            new Vector2(0f, 8f), new Vector2(0.55f, 16f), new Vector2(2.35f, 11.75f), new Vector2(-2.6f, 19.85f),
            new Vector2(3.05f, 19.75f), new Vector2(-4.1f, 15.45f), new Vector2(-4.6f, 11.1f),
            new Vector2(5.2f, 15.15f), new Vector2(-7.7f, 18.45f), new Vector2(-8.35f, 13.65f),
            new Vector2(8.4f, 8.55f), new Vector2(-8.5f, 8.5f), new Vector2(8.8f, 17.95f), new Vector2(9.2f, 13.1f),
            new Vector2(13.4f, 14.85f), new Vector2(-13.7f, 14.55f)
        };

        /// <summary>
        /// Seven spare offsets, from 12 to about 22.4 out along the second coordinate.
        /// </summary>
        private static readonly Vector2[] FanSpareSpots =
        {
            new Vector2(16.95f, 16.95f), new Vector2(-16.95f, 16.95f), new Vector2(12f, 20.8f),
            new Vector2(-12f, 20.8f), new Vector2(20.8f, 12f), new Vector2(-20.8f, 12f), new Vector2(8.6f, 22.4f)
        };

        private static readonly Vector4[] FanKeep =
        {
            new Vector4(-10.9f, 7.6f, -8.2f, 13.7f), new Vector4(-8.8f, 6.6f, -6.8f, 9.4f),
            new Vector4(-5.5f, 7.9f, -3.4f, 9.3f), new Vector4(-4.4f, 6f, -1.7f, 8.1f),
            new Vector4(-7.8f, 2.3f, -5.5f, 4.6f), new Vector4(3f, 5.3f, 5.3f, 7.1f),
            new Vector4(4.2f, -2f, 15.5f, 4.2f), new Vector4(-19.6f, -20.3f, 5.1f, 0.2f)
        };

        /// <summary>
        /// One entry per FanKeep box (eight each); its values 0 to 2 stay inside FanKeepName's four
        /// names.
        /// </summary>
        private static readonly int[] FanKeepKind = { 0, 1, 1, 1, 1, 1, 2, 2 };
        private static readonly string[] FanKeepName = { "fire", "luggage", "cabin", "ground" };
        /// <summary>
        /// Cabins and CabinRadius are parallel, two entries each, with radius 2 for the first cabin
        /// and 5 for the second.
        /// </summary>
        private static readonly Vector2[] Cabins = { new Vector2(8f, 1.2f), new Vector2(-9f, -9f) };
        private static readonly float[] CabinRadius = { 2f, 5f };
        private static readonly bool ExtraBanks = true;

        /// <summary>
        /// The assemblies of Character and PhotonView, that is, the game's own code and Photon's.
        /// </summary>
        private static readonly Assembly[] ModGameCode =
            { typeof(Character).Assembly, typeof(PhotonView).Assembly };

        // One try of one mod layer at (x, z): 1 placed, 0 skipped, -1 the bucket's budget is spent.
        private static int ModTry(ModRun run, FinalAscentStartModStyle style, FinalAscentStartModStyle.ModLayer layer,
            uint seed, int tryIndex, ref float x, float z, Transform own)
        {
            // The budget is checked before any other work, so a spent bucket ends the caller's
            // tries at once with -1 rather than counting as a skip.
            string bucket = ModBucket(layer.Kind);
            if (!FinalAscentStartBudget.Fits(bucket)) return -1;
            PlateauPlot plot = run.Plot;
            Field field = plot.F;
            FinalAscentSummitScree.Look look = layer.Look;
            TfaStartZone zone = ModZone(run, x, z, 0f);
            // Zones are flags: a layer allowed in several zones passes when any one of them
            // matches the zone found at (x, z).
            if ((zone & layer.Zones) == 0) return 0;

            bool rock = layer.Kind == TfaStartKind.Rock;
            bool cover = layer.Kind == TfaStartKind.Cover;
            bool tall = layer.Kind == TfaStartKind.Tall;
            // Scale is a linear blend between the layer's bounds; a roll of 0.5 with bounds 0.8
            // and 1.2 gives 1.0.
            float scale = layer.ScaleMin + (layer.ScaleMax - layer.ScaleMin) * FinalAscentSummitScree.Roll(seed, 4);
            float radius = (layer.Radius > 0f ? layer.Radius : look.Radius) * scale;
            // Rocks in the open field are capped at style.RockMax and scale shrinks by the same
            // ratio, so look and footprint stay in step: a radius of 6 with RockMax 4 scales by
            // 4/6 to radius 4.
            if (rock && zone == TfaStartZone.Field && radius > style.RockMax)
            {
                scale *= style.RockMax / radius;
                radius = style.RockMax;
            }
            float height = look.Tall * scale;
            if (ModGuard(plot, x, z, radius) != 0) return 0;

            float ground;
            // Front-zone pieces use the fill height, and are refused where it is NaN or within 12
            // m plus their radius of the path's x at the field's far row.
            if (zone == TfaStartZone.Front)
            {
                ground = plot.FillHeight(x, z);
                if (float.IsNaN(ground) || Mathf.Abs(x - PathX(field, field.Zf)) < 12f + radius) return 0;
            }
            else
            {
                if (!ModStands(plot, x, z, radius, height, cover)) return 0;
                // Pieces taller than 6 m inside the sight cone are moved sideways; the new x must
                // pass the cone, zone, guard and standing checks again, and is written back
                // through the ref parameter.
                if (height > 6f && InSightCone(field, x, z, radius))
                {
                    float moved = OutOfSightCone(field, x, z, radius, plot.Seed, tryIndex);
                    if (float.IsNaN(moved) || InSightCone(field, moved, z, radius) ||
                        (ModZone(run, moved, z, 0f) & layer.Zones) == 0 || ModGuard(plot, moved, z, radius) != 0 ||
                        !ModStands(plot, moved, z, radius, height, cover))
                        return 0;
                    x = moved;
                }
                ground = plot.MeshHeight(x, z, out Vector3 normal);
                // Slope limit: tall pieces and anything over 6 m need a normal with y of at least
                // 0.6; the rest use ModFlat.
                if (normal.y < (tall || height > 6f ? 0.6f : ModFlat)) return 0;
                // Rocks wider than 1.5 m sit at the lowest ground within half their radius, so no
                // edge floats over a dip.
                if (rock && radius > 1.5f) ground = Mathf.Min(ground, plot.Lowest(x, z, 0.5f * radius));
            }

            // Tall pieces claim only 40% of their radius and cover 50% when checking for free
            // room, so they may stand closer to neighbours than rocks and plants.
            float free = tall ? 0.4f : cover ? 0.5f : 1f;
            if (!plot.IsFree(x, z, radius * free, rock)) return 0;
            // A negative layer Sink means unset: rocks then sink 0.35 plus a rolled share of
            // FieldSeeds, tall pieces 0.05, others 0, each as a fraction of height.
            float sink = layer.Sink >= 0f ? layer.Sink
                : rock ? 0.35f + FieldSeeds * FinalAscentSummitScree.Roll(seed, 9)
                : tall ? 0.05f : 0f;
            // Final y drops 0.15 below ground, then the sink share of height, then the look's
            // scaled lower offset.
            float y = ground - 0.15f - sink * height - look.Low * scale;
            float tilt = 0f;
            Vector3 axis = Vector3.right;
            if (layer.Tilt > 0f)
            {
                tilt = layer.Tilt * FinalAscentSummitScree.Roll(seed, 6);
                // Tilt axis is one of the sixteen compass directions; the & 15 keeps the index in
                // range even if the roll times 16 reaches 16.
                Vector2 dir = MarkDir[(int)(FinalAscentSummitScree.Roll(seed, 7) * 16f) & 15];
                axis = new Vector3(dir.x, 0f, dir.y);
            }
            // Cover never casts shadows. TfaShadow.On forces them, and the default value means
            // automatic: rocks of radius 3 or more, or plants whose look is Big.
            bool shadow = !cover && (layer.Shadows == TfaShadow.On ||
                                     layer.Shadows == default(TfaShadow) &&
                                     (rock ? radius >= 3f : layer.Kind == TfaStartKind.Plant && look.Big));
            // Cover pieces are passed as not solid, so ModPut strips their colliders. A null
            // result is a skip while the bucket still fits, and -1 once it is spent.
            if (ModPut(run, look.Source, layer.Turn, layer.Size,
                    (rock ? "FA_StartModRock_" : "FA_StartModLayer_") + look.Name, new Vector3(x, y, z),
                    FinalAscentSummitScree.Roll(seed, 5) * 360f, tilt, axis, scale, layer.Keep, !cover, shadow,
                    bucket, own) == null)
                return FinalAscentStartBudget.Fits(bucket) ? 0 : -1;

            // Hard pieces record only 30% of their radius as taken; others record the same reduced
            // radius used in the free-room check.
            bool hard = !cover && !rock && (tall || height >= 6f);
            plot.Spots.Add(new Spot { X = x, Z = z, R = radius * (hard ? 0.3f : free), Rock = rock, Hard = hard });
            return 1;
        }

        // Inside the plateau, clear of the hull and kept off the path by height.
        private static bool ModStands(PlateauPlot plot, float x, float z, float radius, float height, bool cover)
        {
            // Keeps 15 m from the plateau's left and right edges, 8 m past Z0 and 3 m behind the
            // front at x (counting half the radius), on laid ground only.
            if (x < plot.Left + 14f + 1f || x > plot.Right - 14f - 1f || z < plot.Z0 + 8f ||
                z + 0.5f * radius > plot.FrontAt(x) - 3f || !plot.Laid(x, z))
                return false;
            if (ModHullGap(plot, x, z) < (cover ? 6f : 14f)) return false;
            // Along the path band, from 20 m past the anchor to Zf, clearance grows with height:
            // under 4 m off the path nothing stands, under 12 m nothing over 1.5 m tall, under 18
            // m nothing over 6 m.
            if (z >= plot.Anchor.z + 20f && z <= plot.Zf)
            {
                float off = Mathf.Abs(x - plot.PathX(z));
                if (off < 4f || off < 12f && height > 1.5f || off < 18f && height > 6f) return false;
            }
            return true;
        }

        private static float ModHullGap(PlateauPlot plot, float x, float z)
        {
            // A minimum x above the maximum marks an empty hull box, which is treated as
            // infinitely far away.
            if (plot.HullMin.x > plot.HullMax.x) return float.MaxValue;
            // Distance from the point to the hull's axis-aligned box in x and z, zero inside; with
            // a hull from (0, 0) to (10, 5) and the point (13, 9), dx 3 and dz 4 give 5.
            float dx = Mathf.Max(Mathf.Max(plot.HullMin.x - x, 0f), x - plot.HullMax.x);
            float dz = Mathf.Max(Mathf.Max(plot.HullMin.y - z, 0f), z - plot.HullMax.y);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static string ModBucket(TfaStartKind kind)
        {
            // Budget bucket per kind; Plant and any other kind share "plant".
            switch (kind)
            {
                case TfaStartKind.Rock: return "rock";
                case TfaStartKind.Cover: return "cover";
                case TfaStartKind.Tall: return "tall";
                default: return "plant";
            }
        }

        private static GameObject ModPut(ModRun run, GameObject source, Quaternion baseTurn, Vector3 baseSize,
            string name, Vector3 at, float yaw, float tilt, Vector3 axis, float scale, string[] keep, bool solid,
            bool shadow, string bucket, Transform group)
        {
            PlateauPlot plot = run.Plot;
            // Allow is checked before copying and Count only after the copy is posed, so a refused
            // or failed copy never counts against the bucket.
            if (source == null || !FinalAscentStartBudget.Allow(bucket)) return null;
            GameObject made = ModCopy(source, group, name, keep, true, new ModTally());
            if (made == null)
            {
                // Warned once per style id and template name, so a bad template does not repeat
                // its message on every try.
                FinalAscentModBiomes.WarnOnce("startroot|" + run.Id + "|" + source.name,
                    "Start style '" + run.Id + "': template '" + source.name +
                    "' has a network, body or item root - not copied.");
                return null;
            }
            // Colliders are destroyed at once, including those on inactive children, so the
            // print's flags read later already see them gone.
            if (!solid)
                foreach (Collider c in made.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(c);
            if (!shadow)
                foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
                    r.shadowCastingMode = ShadowCastingMode.Off;
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            // Yaw turns about the vertical axis first, then the tilt about the horizontal axis is
            // applied on top; the template's own base rotation comes last, innermost.
            if (tilt != 0f && axis.sqrMagnitude > 0f) turn = Quaternion.AngleAxis(tilt, axis) * turn;
            made.transform.SetPositionAndRotation(at, turn * baseTurn);
            made.transform.localScale = baseSize * scale;
            FinalAscentStartBudget.Count(bucket, made, source);
            // Each placed piece adds its template hash, position, yaw, scale and flags to the 'm'
            // section, then its tilt in quarter degrees.
            plot.Print.Piece('m', StartPrint.HashOf(source), at, yaw, scale, made);
            plot.Print.Add('m', Mathf.RoundToInt(tilt * 4f));
            return made;
        }

        // A small ring of plants and tall pieces around the first landmark slot.
        private static int ModGrove(ModRun run, FinalAscentStartModStyle style, Transform own)
        {
            // Needs a mark that asks for a grove, a first landmark slot and at least one plant or
            // tall layer; otherwise a 0 is still added to the print so the section keeps the same
            // number of entries.
            FinalAscentStartModStyle.ModMark mark = style.Mark;
            MarkSlot slot = mark != null && mark.Grove ? MarkFirst(true) : null;
            List<FinalAscentStartModStyle.ModLayer> layers = style.ModLayers.FindAll(
                l => l.Kind == TfaStartKind.Plant || l.Kind == TfaStartKind.Tall);
            PlateauPlot plot = run.Plot;
            if (slot == null || layers.Count == 0)
            {
                plot.Print.Add('m', 0);
                return 0;
            }

            const uint salt = 32560u;
            // Between 3 and 7 pieces for rolls below 1, at most 12. The start direction is one of
            // sixteen.
            int count = Mathf.Min(12, 3 + (int)(plot.Roll(salt, ModDressMost, 0) * 5f));
            int start = (int)(plot.Roll(salt, ModDressMost, 1) * 16f) & 15;
            int placed = 0;
            for (int i = 0; i < count; i++)
            {
                // Each piece rolls with its own index from 401 up, so one piece's rolls don't
                // shift another's.
                int index = 401 + i;
                FinalAscentStartModStyle.ModLayer layer =
                    layers[Mathf.Min(layers.Count - 1, (int)(plot.Roll(salt, index, 0) * layers.Count))];
                // Pieces spread evenly round the compass by integer steps: with 5 pieces the
                // offsets from start are 0, 3, 6, 9 and 12.
                Vector2 dir = MarkDir[(start + i * 16 / count) & 15];
                // Reach runs from 6 times MarkPartNear out to 6 m from the slot.
                float reach = 6f * (MarkPartNear + (1f - MarkPartNear) * plot.Roll(salt, index, 1));
                float px = slot.X + dir.x * reach;
                float pz = slot.Z + dir.y * reach;
                float scale = layer.ScaleMin + (layer.ScaleMax - layer.ScaleMin) * plot.Roll(salt, index, 2);
                float radius = (layer.Radius > 0f ? layer.Radius : layer.Look.Radius) * scale;
                if (!MarkPartFits(plot, slot, px, pz, radius)) continue;
                float y = plot.MeshHeight(px, pz, out Vector3 _) - 0.15f - layer.Look.Low * scale;
                bool shadow = layer.Shadows == TfaShadow.On ||
                              layer.Shadows == default(TfaShadow) && layer.Kind == TfaStartKind.Plant &&
                              layer.Look.Big;
                // Grove pieces are solid and untilted, and draw on the "landmarks" bucket rather
                // than their own kind's bucket.
                if (ModPut(run, layer.Source, layer.Turn, layer.Size, "FA_StartModGrove_" + layer.Look.Name,
                        new Vector3(px, y, pz), plot.Roll(salt, index, 3) * 360f, 0f, Vector3.up, scale, layer.Keep,
                        true, shadow, "landmarks", own) == null)
                    continue;
                plot.Spots.Add(new Spot { X = px, Z = pz, R = radius, Rock = false, Hard = false });
                placed++;
            }
            // The placed count, not the planned count, goes into the print.
            plot.Print.Add('m', placed);
            return placed;
        }

        // The planned front edge per column corner, kept back from open water.
        private static float[] PlannedFront(Field f, uint seed)
        {
            // Returns Nx + 1 values, one per corner between columns; a corner takes its z from one
            // of its two neighbouring columns' front cells.
            int columns = f.Nx;
            int[] cells = FrontCells(f, false);
            float[] front = new float[columns + 1];
            for (int d = 0; d <= columns; d++)
            {
                int left = d > 0 ? cells[d - 1] : -1;
                int right = d < columns ? cells[d] : -1;
                // The left column wins when the right has no front cell, has a higher cell index,
                // or has the same index with no greater own height; a corner with neither
                // neighbour gets positive infinity.
                int column = left >= 0 && (right < 0 || left < right ||
                                           left == right && f.Own[d - 1, left] >= f.Own[d, right]) ? d - 1
                    : right >= 0 ? d : -1;
                if (column < 0)
                {
                    front[d] = float.PositiveInfinity;
                    continue;
                }
                // The edge z is used only when known and no more than 8 m behind the cell's z. Its
                // height is the edge height plus 0.25, otherwise the cell's own height minus 0.4.
                bool edge = !float.IsNaN(f.EdgeZ[d]) && f.EdgeZ[d] >= f.Z(cells[column]) - 8f;
                float z = edge ? f.EdgeZ[d] : f.Z(cells[column]);
                float y = edge ? f.EdgeY[d] + 0.25f : f.Own[column, cells[column]] - 0.4f;
                float x = f.CornerX(d);
                // Near low open water (within 4 m of its span, below WaterTop + 0.6), a front
                // closer than WaterNear + 8 is pushed back to at least WaterNear + 2 plus six
                // times a noise value that varies with x.
                if (!float.IsNaN(f.WaterTop) && x >= f.WaterLeft - 4f && x <= f.WaterRight + 4f &&
                    y < f.WaterTop + 0.6f && z <= f.WaterNear + 2f + 6f)
                    z = Mathf.Max(z, f.WaterNear + 2f + 6f * FinalAscentSummitScree.Noise(x / 22f, 0.5f, seed ^ 47692u));
                front[d] = z;
            }
            return front;
        }

        /// <summary>
        /// A fingerprint of a start layout: ten section hashes plus a root that folds them all,
        /// written as text to compare between host and client.
        /// </summary>
        internal sealed class StartPrint
        {
            /// <summary>
            /// Ten section letters, one hash each; letters outside this set are folded into 'x'.
            /// </summary>
            internal const string Sections = "grdlkswxym";
            private readonly uint[] _hash = new uint[Sections.Length];

            internal StartPrint()
            {
                // Every section starts from the same value, so two prints fed identical calls give
                // identical text.
                for (int k = 0; k < _hash.Length; k++) _hash[k] = 2166136261u;
            }

            internal void Add(char section, int value)
            {
                int i = Sections.IndexOf(section);
                i = i >= 0 ? i : Sections.IndexOf('x');
                _hash[i] = FinalAscentSummitScree.Fold(_hash[i], value);
            }

            // In 16ths.
            internal void At(char section, float value) => Add(section, Mathf.RoundToInt(value * 16f));

            /// <summary>
            /// Position, radius and scale go in as quantized integers and yaw in quarter degrees,
            /// so float noise does not upset comparison.
            /// </summary>
            internal void Rock(uint hash, Vector3 at, float r, float yaw, float scale)
            {
                Add('r', (int)hash);
                At('r', at.x);
                At('r', at.y);
                At('r', at.z);
                At('r', r);
                Add('r', Mathf.RoundToInt(yaw * 4f));
                Add('r', Mathf.RoundToInt(scale * SkirtStone));
            }

            internal void Piece(char section, uint hash, Vector3 at, float yaw, float scale,
                GameObject made)
            {
                Add(section, (int)hash);
                At(section, at.x);
                At(section, at.y);
                At(section, at.z);
                Add(section, Mathf.RoundToInt(yaw * 4f));
                Add(section, Mathf.RoundToInt(scale * SkirtStone));
                Add(section, Flags(made));
            }

            internal static int Flags(GameObject made)
            {
                // Bits: 1 a non-trigger collider, 2 a shadow-casting renderer, 4 active itself, 8
                // a climb modifier, 16 a water zone, Chunk a status emitter or field, 64 audio,
                // 128 a collision modifier; inactive children are included.
                if (made == null) return 0;
                int bits = 0;
                foreach (Collider c in made.GetComponentsInChildren<Collider>(true))
                {
                    if (c.isTrigger) continue;
                    bits |= 1;
                    break;
                }
                foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
                    if (r.shadowCastingMode != ShadowCastingMode.Off) { bits |= 2; break; }
                bits |= made.activeSelf ? 4 : 0;
                bits |= made.GetComponentInChildren<ClimbModifierSurface>(true) != null ? 8 : 0;
                bits |= made.GetComponentInChildren<WaterZone>(true) != null ? 16 : 0;
                bits |= made.GetComponentInChildren<StatusEmitter>(true) != null ||
                        made.GetComponentInChildren<StatusField>(true) != null ? Chunk : 0;
                bits |= made.GetComponentInChildren<AudioSource>(true) != null ? 64 : 0;
                bits |= made.GetComponentInChildren<CollisionModifier>(true) != null ? 128 : 0;
                return bits;
            }

            /// <summary>
            /// Hashed by plain name, so two copies of the same template give the same value; a null
            /// source hashes "-".
            /// </summary>
            internal static uint HashOf(GameObject source) =>
                (uint)FinalAscentGeneration.StableHash(
                        source != null ? FinalAscentNames.Plain(source.name) : "-");

            internal string Text()
            {
                // The root folds all ten sections in order, so any section change changes it too.
                uint root = 2166136261u;
                foreach (uint h in _hash) root = FinalAscentSummitScree.Fold(root, (int)h);
                // The capacity fits the text exactly: 8 hex digits for the root plus 11 characters
                // (";", letter, "=", 8 digits) per section, 118 in all.
                StringBuilder text = new StringBuilder(8 + Sections.Length * 11);
                text.Append(root.ToString("X8"));
                for (int k = 0; k < Sections.Length; k++)
                    text.Append(';').Append(Sections[k]).Append('=').Append(_hash[k].ToString("X8"));
                return text.ToString();
            }

            // The difference between the host's print and this client's, named by section.
            internal static string Compare(string told, string mine)
            {
                // A told print of "-" yields no remark at all.
                if (told == "-") return "";
                if (told == mine) return ", as on the host";
                string[] a = told.Split(';'), b = mine.Split(';');
                List<string> diffs = new List<string>();
                // Each of this client's section entries (root skipped) missing anywhere in the
                // host's text names its letter: told "A;g=1;r=2" and mine "B;g=1;r=3" give ",
                // MISMATCH (host A) in r". A told print without sections lists no letters.
                for (int k = 1; k < b.Length && a.Length > 1; k++)
                    if (Array.IndexOf(a, b[k]) < 0) diffs.Add(b[k].Substring(0, 1));
                return ", MISMATCH (host " + a[0] + ")" +
                       (diffs.Count > 0 ? " in " + string.Join(", ", diffs) : "");
            }
        }
    }
}

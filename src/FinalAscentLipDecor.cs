/*
 * Scatters copies of the prefabs a block's own prop and decor spawners carry over a surface's open
 * ground, then writes one log line per pass. Dress, Fill and DressKit each fill a Ctx and run the
 * same path: Cells sweeps the grid for open cells, Grow scales the pass cap by area, Sources reads
 * the spawners, Kits turns start-style layers into kits (weight, templates, wanted count), and Run
 * or RunGroves draws spots that Put tests, seats, turns and copies. Cells must run before Grow,
 * Kits and the Ground mesh, because area, caps and the drawn parts all come from the cell list.
 * Every roll comes from the surface seed mixed with a kit salt and a try index, so the same seed
 * draws the same pieces. The spawner scans can be shared across passes through the static cache
 * that CacheScans turns on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    // Decor over the drawn ground of a solo block: the plants, trees and rocks the game's own
    // spawners already carry, copied onto open cells of a surface, sized and turned inside the
    // spawners' ranges and drawn deterministically from the run seed.
    internal static class FinalAscentLipDecor
    {
        /// <summary>
        /// Prefix of every log line the passes write.
        /// </summary>
        const string Tag = "[FinalAscent]";
        /// <summary>
        /// Name of the holder objects the lip pass puts its copies under; with "_" it is also the
        /// copies' name prefix, and its "FA_" start is what Nested looks for when it skips the
        /// mod's own objects.
        /// </summary>
        const string LipHolder = "FA_LipDecor";
        const string FillHolder = "FA_FillDecor";

        // The lip budget: shares of the layer weights, caps per rock/tall/plant/cover and the pass cap.
        const float LipShare = 0.6f;
        /// <summary>
        /// Share of a plant or cover kit's weight that Count turns into wanted pieces; rocks and
        /// tall kits use LipShare instead.
        /// </summary>
        const float LipGreenShare = 0.85f;
        /// <summary>
        /// Per-kind caps in the order MostOf indexes them: rock, tall, plant, cover; each is
        /// multiplied by the pass's CapScale.
        /// </summary>
        static readonly int[] LipCaps = { 24, 6, 30, 90 };
        /// <summary>
        /// Pass cap before Grow; Run and RunGroves stop once Placed reaches it.
        /// </summary>
        const int MostLip = 240;
        /// <summary>
        /// Most the lip pass cap can grow to. For example, 3 ha over the 2 ha reference gives
        /// CapScale 1.5 and round(240 × 1.5) = 360, cut to 280.
        /// </summary>
        const int MostLipCeiling = 280;
        /// <summary>
        /// Reference area in hectares: past it the caps grow, and the lip pass keeps AreaScale at
        /// 1.
        /// </summary>
        const float LipRefHa = 2f;

        // The fill budget, the size caps and the shrink floor below which a piece is turned away.
        const float FillShare = 0.7f;
        /// <summary>
        /// Green share for fill kits, applied to plant and cover kits in Count.
        /// </summary>
        const float FillGreenShare = 0.9f;
        /// <summary>
        /// Fill caps in rock, tall, plant, cover order, as MostOf reads them.
        /// </summary>
        static readonly int[] FillCaps = { 30, 20, 50, 110 };
        const int MostFill = 260;
        const int MostFillCeiling = 360;
        /// <summary>
        /// Height cap in metres for a fill piece; Fits divides it by the template's height to get
        /// the largest scale allowed.
        /// </summary>
        const float FillTallCap = 12f;
        /// <summary>
        /// Radius cap in metres for a fill piece, used in Fits like FillTallCap.
        /// </summary>
        const float FillWideCap = 7f;
        /// <summary>
        /// Fits lets a scale-ranged template through at down to this share of its smallest scale
        /// before turning it away as a giant.
        /// </summary>
        const float FillShrink = 0.45f;
        const float FillRefHa = 2f;
        /// <summary>
        /// Folded into every fill kit's salt in Kits, so fill draws differ from lip draws of the
        /// same layer.
        /// </summary>
        const uint FillSalt = 0xF111DEC0;

        /// <summary>
        /// Caps of the shore band pass, in MostOf's rock, tall, plant, cover order.
        /// </summary>
        static readonly int[] ShoreCaps = { 10, 5, 12, 40 };

        // The shore kit, drawn from the shore block's own spawner groups.
        const float ShoreKitShare = 0.8f;
        /// <summary>
        /// Green share of the shore kit, set by BuildFill when a shore block has no start style.
        /// </summary>
        const float ShoreKitGreenShare = 0.9f;
        /// <summary>
        /// Starting pass cap when a fill uses the shore kit; Grow may raise it up to
        /// MostShoreKitCeiling.
        /// </summary>
        const int MostShoreKit = 300;
        const int MostShoreKitCeiling = 420;

        // Vanilla basalt boulders keep their spawner's scale range, floored at 30% of its top and
        // capped at BasaltTopCap, drawn with the spawner's RandomPow skew.
        const float BasaltFloor = 0.3f;
        /// <summary>
        /// Upper bound on the scale of a vanilla basalt piece, whatever its spawner allows.
        /// </summary>
        const float BasaltTopCap = 2.5f;

        const int SkylinePieces = 6;

        const float TallCap = 15f;          // full height of a piece
        const float WideCap = 8f;           // radius of a piece
        /// <summary>
        /// Also the bucket size of the Ground mesh index and the default Grid of a pass.
        /// </summary>
        const float Cell = 4f;              // sweep grid over the block floor
        /// <summary>
        /// Open widens this disc by the radius being tested, so a piece's whole footprint stays
        /// clear of each camp.
        /// </summary>
        const float CampDisc = 20f;         // stay clear of the camp fires
        const float BackGap = 3f;           // stay off the back edge
        const float DryMargin = 0.6f;       // this far clear of the water is dry land

        // The slope limits for rocks, tall plants and plants.
        const float SteepRock = 0.84f;
        /// <summary>
        /// Slope limit for tall kits, as measured by FinalAscentExitLip.Steepness, unless the kit
        /// carries its own SteepMax.
        /// </summary>
        const float SteepTall = 0.6f;
        /// <summary>
        /// Slope limit for plant kits and flat covers.
        /// </summary>
        const float SteepPlant = 0.7f;
        /// <summary>
        /// Depth every standing piece is pushed below its bed, so no gap shows under it.
        /// </summary>
        const float Seat = 0.15f;
        /// <summary>
        /// Height a flat cover is raised above the ground under its centre before Hover lowers it
        /// again.
        /// </summary>
        const float FlatLift = 0.1f;
        /// <summary>
        /// Most that Hover lowers a flat cover to close the gap under its tilted plane.
        /// </summary>
        const float FlatHoverMost = 0.4f;

        // The share of the ground slope a plant leans with, and the ceiling on how far it leans.
        const float LeanShare = 0.5f;
        /// <summary>
        /// Degrees a plant may lean at most, however steep the ground.
        /// </summary>
        const float LeanMost = 10f;
        /// <summary>
        /// Metres the drawn mesh height may differ from the height function before Trust falls back
        /// to the height function.
        /// </summary>
        const float MeshTrust = 4f;
        // Covers this flat against their radius lie on the ground instead of standing.
        const float FlatShare = 0.4f;
        /// <summary>
        /// Smallest scaled radius that casts a shadow; smaller pieces and every cover have shadows
        /// turned off in Finish.
        /// </summary>
        const float ShadeRock = 1.2f;
        /// <summary>
        /// A cover claims only this share of its reach in Taken and Crowded, so covers may sit
        /// closer together than standing pieces.
        /// </summary>
        const float CoverCrowd = 0.5f;

        // The loose scree drawn from a start style's scree rocks.
        const int ScreeWant = 10;
        /// <summary>
        /// Radius range in metres for scree rocks; Fits divides it by each template's radius to get
        /// a scale range.
        /// </summary>
        const float ScreeRMin = 1.2f;
        const float ScreeRMax = 3.5f;
        /// <summary>
        /// Share of a scree rock's scaled height sunk below its bed, drawn between these bounds.
        /// </summary>
        const float ScreeSinkMin = 0.3f;
        const float ScreeSinkMax = 0.45f;

        // Tries per wanted piece, per grove and per grove member.
        const int TriesPiece = 16;
        /// <summary>
        /// Tries per wanted grove centre in RunGroves.
        /// </summary>
        const int TriesGroup = 10;
        /// <summary>
        /// Tries for each member around a grove centre before that member is given up.
        /// </summary>
        const int TriesMember = 6;

        // Salts folded with the level seed.
        const uint LipSalt = 0x11DEC000;
        /// <summary>
        /// Salt of the scree kit, mixed with LipSalt and, when a scree density is set, the pass
        /// salt.
        /// </summary>
        const uint ScreeSalt = 0x11DE5C2E;
        /// <summary>
        /// Base salt for grove members; the member index is added to it, so each member draws its
        /// own offsets.
        /// </summary>
        const uint MemberSalt = 1760;

        // The swamp water of the gloom block.
        const string SwampWaterPath = "Swamp_Segment/Misc/WaterHazard_Swamp";

        // The arrival rock of the gloom block; the lip keeps this margin clear around it.
        const string ArrivalRockPath = "Swamp_Segment/RockFinalSmall";
        /// <summary>
        /// Metres kept clear on every side of the arrival rock's box by KeepOuts.
        /// </summary>
        const float ArrivalMargin = 3f;

        // The shore band: from DryMargin to ShoreBand above the water.
        const float ShoreBand = 5f;
        /// <summary>
        /// Used both as the shore band's share and as its green share.
        /// </summary>
        const float ShoreShare = 0.8f;
        /// <summary>
        /// Cap of the shore band pass, also the per-kit cap of the Bushes shore group.
        /// </summary>
        const int MostShore = 60;
        /// <summary>
        /// Salt of the shore band pass, folded into every shore kit's salt.
        /// </summary>
        const uint ShoreSalt = 0x5A0E0000;

        /// <summary>
        /// Only plant and cover kits are drawn in the shore band; rocks and tall kits are skipped
        /// in Kits.
        /// </summary>
        static readonly string[] ShoreKinds = { "plant", "cover" };

        // lilypad is water weed: out of water it reads as dead paper.
        static readonly string[] ShoreSkip = { "lilypad" };

        /// <summary>
        /// Base salt of the shore kit groups; each group adds its own offset.
        /// </summary>
        const uint ShoreKitSalt = 0x5A0E1000;
        /// <summary>
        /// The order matters: ShoreSlots takes each group's index as its slot bit and boost index,
        /// so bit 0 is the small plateau rocks, bit 4 the bushes and bit 7 the beach grass.
        /// </summary>
        static readonly ShoreGroup[] ShoreGroups =
        {
            new ShoreGroup
            {
                // Each group is read from spawners whose own name is in Spawners and whose
                // parent's name is in Parents; PerHa, ranges and caps become the layer and kit
                // values ShoreKit and Kits build.
                Parents = new[] { "PlateauRocks" }, Spawners = new[] { "RocksSmall", "RocksBig", "Rocks Flat" }, Kind = "rock",
                PerHa = 36f, RMin = 0.8f, RMax = 3f, SinkMin = 0.25f, SinkMax = 0.45f, TiltMax = 10f, Cap = 44, Salt = ShoreKitSalt,
            },
            new ShoreGroup
            {
                Parents = new[] { "PlateauRocks", "WallRocks" }, Spawners = new[] { "Bassalt", "Bassalt (1)" }, Kind = "rock",
                PerHa = 12f, SinkMin = 0.06f, SinkMax = 0.16f, TiltMax = 4f, Foot = 0.75f, GroupMin = 2, GroupMax = 4, GroupReach = 9f, GroupGap = 24f,
                Steep = 0.7f, Cap = 28, Front = true, Salt = ShoreKitSalt + 3,
            },
            new ShoreGroup
            {
                Parents = new[] { "PlateauRocks", "WallRocks" }, Spawners = new[] { "BassaltClusters", "BassaltClusters (1)" }, Kind = "rock",
                PerHa = 7f, SinkMin = 0.01f, SinkMax = 0.04f, TiltMax = 4f, OnPivot = true, Foot = 0.8f, Steep = 0.55f, Cap = 14, Front = true, Salt = ShoreKitSalt + 4,
            },
            new ShoreGroup
            {
                Parents = new[] { "PlateauProps", "WallProps" }, Spawners = new[] { "Urchins", "Urchins (1)" }, Kind = "plant",
                PerHa = 7f, RMin = 0.45f, RMax = 0.8f, SinkMin = 0.3f, SinkMax = 0.45f, TiltMax = 15f, Spines = true, Salt = ShoreKitSalt + 5,
            },
            new ShoreGroup
            {
                Parents = new[] { "PlateauProps", "WallProps" }, Spawners = new[] { "Bushes" }, Kind = "plant",
                PerHa = 36f, ScaleMin = 0.75f, ScaleMax = 1.05f, SinkMin = 0.01f, SinkMax = 0.03f, OnPivot = true, Foot = 0.6f, Steep = 0.8f, Cap = MostShore, Front = true, Salt = ShoreKitSalt + 1,
            },
            new ShoreGroup
            {
                Parents = new[] { "PlateauProps", "WallProps" }, Spawners = new[] { "Palms", "Oasis Palms", "Trees" }, Kind = "tall",
                PerHa = 22f, ScaleMin = 0.55f, ScaleMax = 0.8f, SinkMax = 0.01f, TiltMax = 5f, OnPivot = true, Foot = 0.2f, Crown = 0.45f,
                GroupMin = 2, GroupMax = 5, GroupReach = 8f, GroupGap = 12f, Steep = 0.72f, Cap = 44, Front = true, Salt = ShoreKitSalt + 6,
            },
            new ShoreGroup
            {
                Parents = new[] { "PlateauProps", "WallProps" }, Spawners = new[] { "Driftwood" }, Kind = "plant",
                PerHa = 14f, ScaleMin = 0.8f, ScaleMax = 1.2f, SinkMin = 0.15f, SinkMax = 0.3f, TiltMax = 6f, Drift = true, Cap = 20, Salt = ShoreKitSalt + 2,
            },
            new ShoreGroup
            {
                Parents = new[] { "PlateauProps" }, Spawners = new[] { "BeachGrass" }, Kind = "cover",
                PerHa = 50f, ScaleMin = 0.8f, ScaleMax = 1.2f, Soft = true, Cap = 110, Salt = ShoreKitSalt + 7,
            },
        };

        /// <summary>
        /// Refusal codes Stands returns; 0 means the spot stands, and Put counts each code in its
        /// own kit tally.
        /// </summary>
        const int RefuseClear = 1;
        const int RefuseSteep = 2;
        const int RefuseWet = 3;

        // The custom-run setting urchin copies follow when they carry no run-settings switch of their own.
        const RunSettings.SETTINGTYPE UrchinSetting = (RunSettings.SETTINGTYPE)1100;

        // The eight directions the ground is sampled in around a piece's seat.
        static readonly Vector2[] Ring =
        {
            new Vector2(1f, 0f), new Vector2(-1f, 0f), new Vector2(0f, 1f), new Vector2(0f, -1f),
            new Vector2(0.70710677f, 0.70710677f), new Vector2(-0.70710677f, 0.70710677f),
            new Vector2(0.70710677f, -0.70710677f), new Vector2(-0.70710677f, -0.70710677f),
        };

        // The exit lip's decor: the block's own start kit drawn over the lip surface.
        internal static void Dress(FinalAscentExitLip.Surface lip)
        {
            // A missing surface, block or any surface function ends the pass with no log line.
            ChainInstance place = lip != null ? lip.Place : null;
            if (place == null || place.Root == null || lip.Height == null || lip.Walkable == null || lip.Free == null || lip.Part == null)
                return;
            // Slot numbers in the log are one-based while Index is zero-based.
            string head = string.Format("{0} Solo {1} slot {2}: lip decor", Tag, place.Kind, place.Index + 1);
            // The lip's own Taken list is reused when it has one, so pieces already on the lip
            // keep new ones away and new ones are added to it.
            Ctx c = new Ctx
            {
                S = lip, Root = place.Root, Taken = lip.Taken != null ? lip.Taken : new List<FinalAscentExitLip.Spot>(),
                Share = LipShare, GreenShare = LipGreenShare, Most = MostLip, Caps = LipCaps,
                HolderName = LipHolder, CopyPrefix = LipHolder + "_",
            };
            // Pass runs Build inside a try and reactivates every holder the pass made, even if
            // Build throws.
            Pass(head, c, Build);
        }

        // Decor over a fill surface: the start kit of the block the surface takes its layers
        // from, placed under the surface's own holder.
        internal static void Fill(FillSurface fill)
        {
            // Fill needs the source block's root, since that is where the spawners are read from;
            // without it nothing runs.
            ChainInstance place = fill != null ? fill.Place : null;
            if (place == null || fill.From == null || fill.From.Root == null || fill.Height == null || fill.Free == null || fill.Holder == null)
                return;
            string head = string.Format("{0} Solo {1} slot {2}: {3} decor", Tag, place.Kind, place.Index + 1, fill.Name);
            // Captured into locals so the lambdas below close over them and not over the fill
            // object.
            Func<float, float, float, bool> free = fill.Free;
            Transform holder = fill.Holder;
            // The fill is wrapped as a surface: Walkable is Free at radius 0, every cell's part is
            // the fill's one holder, and the seed mixes the run seed with a hash of slot index and
            // fill name, so each fill draws differently but repeats under the same run seed.
            FinalAscentExitLip.Surface lip = new FinalAscentExitLip.Surface
            {
                Place = place, Shift = fill.Shift, XMin = fill.XMin, XMax = fill.XMax, ZMin = fill.ZMin, ZMax = fill.ZMax,
                Height = fill.Height, Walkable = (x, z) => free(x, z, 0f), Free = free, Part = (x, z) => holder,
                Seed = (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("filldecor|" + place.Index + "|" + fill.Name)),
                Taken = Existing(fill.Existing, fill.Shift),
            };
            // CellSteep drops cells steeper than rocks may stand on, FrontAll makes tall and plant
            // kits prefer the lower-z of two cells, and Shrink lets oversized templates in at
            // reduced scale.
            Ctx c = new Ctx
            {
                S = lip, Root = fill.From.Root, Taken = lip.Taken, Share = FillShare, GreenShare = FillGreenShare, Most = MostFill,
                Caps = FillCaps, Tall = FillTallCap, Wide = FillWideCap, Shrink = FillShrink, HolderName = FillHolder,
                CopyPrefix = FillHolder + "_", Salt = FillSalt, CellSteep = SteepRock, FrontAll = true,
            };
            // BuildFill needs the fill itself for its shore mask, camps and holder, so it is
            // passed through a lambda.
            Pass(head, c, k => BuildFill(k, fill));
        }

        // One kit from a start block's authored scatter, over a surface the caller built.
        // Returns the outcome line; the caller owns the surface and its From is the place whose
        // layers these are.
        internal static string DressKit(KitPass pass)
        {
            // The caller supplies both the surface and the block whose spawners and style are
            // used.
            ChainInstance place = pass.From;
            FinalAscentExitLip.Surface lip = pass.S;
            if (place == null || place.Root == null || lip == null || lip.Height == null || lip.Walkable == null || lip.Free == null || lip.Part == null)
                return "off: no surface or block";
            // Even is set, so Spot never applies the front bias here, even for kits whose Front is
            // set.
            Ctx c = new Ctx
            {
                S = lip, Root = place.Root, Taken = lip.Taken != null ? lip.Taken : new List<FinalAscentExitLip.Spot>(), Kinds = pass.Kinds,
                Share = pass.Share, GreenShare = pass.GreenShare, Most = pass.Most, Caps = pass.Caps, Tall = pass.Tall, Wide = pass.Wide,
                Shrink = pass.Shrink, Water = pass.Water, CellSteep = SteepRock, Even = true, Dense = pass.Dense, Allow = pass.Allow,
                ShadowMost = pass.ShadowMost, ScreePerHa = pass.ScreePerHa, Grid = pass.Grid, Drop = pass.Drop,
                Salt = pass.Salt, HolderName = pass.HolderName, CopyPrefix = pass.CopyPrefix, Holders = pass.Holders,
            };
            // The caller's camp points are kept clear like the exit in Build.
            c.Fires.AddRange(pass.Camps);
            // The style is looked up from the instance itself here, while Build looks it up by
            // kind.
            FinalAscentStartStyle ss = FinalAscentStartStyles.Of(place);
            StartLayer[] layers = ss != null ? ss.Layers : null;
            // A shore block with no style of its own takes the shore kit from its spawners.
            GameObject terrain = place.Terrain != null && !place.Terrain.transform.IsChildOf(place.Root.transform) ? place.Terrain : null;
            GameObject[] sources = terrain != null ? new[] { place.Root, terrain } : new[] { place.Root };
            string layer = "start kit";
            // Shore kit with drift groups allowed; ShoreKit also fills c.Radii and c.ShoreOf,
            // which Kits reads.
            if (layers == null || layers.Length == 0)
                if (place.Kind == ChainKind.Shore && place.ModId == null) { layers = ShoreKit(c, sources, true); layer = "shore kit"; }
            if (layers == null || layers.Length == 0)
                return string.Format("off: the {0} start style has no layers", place.Kind);
            // Cells must run before the area is known; every later budget rests on it.
            Cells(c);
            // With a density function the area counts the summed densities instead of cells: 100
            // cells at density 0.5 on a 4 m grid give 50 × 16 / 10000 = 0.08 ha.
            float ha = (c.Dense != null ? c.Weighted : c.Cells.Count) * c.Grid * c.Grid / 10000f;
            // AreaScale shrinks fixed counts on small areas: 0.5 ha over a 2 ha reference scales
            // Most-based weights by 0.25.
            c.AreaScale = Mathf.Clamp01(ha / pass.RefHa);
            Grow(c, ha, pass.RefHa, pass.Ceiling);
            c.Sources = Sources(sources);
            // Sources must be set before Kits, since Kits resolves each layer's names against
            // them.
            List<Kit> kits = Kits(c, ss, layers, ha);
            foreach (Kit kit in kits) Run(c, kit);
            // Only run when a shadow limit was given, since Put collects shaded copies only then;
            // the count is replaced by what KeepBiggestShadows returns.
            if (c.Shaded.Count > 0) c.Shadows = FinalAscentStartBudget.KeepBiggestShadows(c.Shaded, c.ShadowMost);
            // The print folds each kit's count and the cell count, so a different open area or
            // outcome changes it.
            foreach (Kit kit in kits) c.Print = FinalAscentSummitScree.Fold(c.Print, kit.Placed);
            c.Print = FinalAscentSummitScree.Fold(c.Print, c.Cells.Count);
            // Results go back on the pass object for the caller to read.
            pass.Placed = c.Placed;
            pass.Shadows = c.Shadows;
            pass.Print = c.Print;
            string caps = (c.Placed >= c.Most ? string.Format(", pass cap {0} reached", c.Most) : "")
                + (c.Urchins > 0 ? string.Format(", {0} urchins ({1} poisonous)", c.Urchins, c.Spiked) : "") + Bounces(c);
            return string.Format("{0} pieces from the {1} {2} of slot {3} on {4:F2} ha ({5}){6}, ", c.Placed, ss.Kind, layer,
                place.Index + 1, ha, Parts(kits), CapNotes(kits)) + string.Format("{0} spawner prefabs{1}", c.Sources.Count, caps);
        }

        // A dressing pass that fails keeps whatever it placed.
        static void Pass(string head, Ctx c, Func<Ctx, string> build)
        {
            // The outcome line is logged only when build returns; on an exception the warning
            // names how many pieces were placed, and those copies stay.
            try { Plugin.Log.LogInfo(head + " " + build(c)); }
            catch (Exception ex) { Plugin.Log.LogWarning(string.Format("{0} failed after {1} pieces ({2}) - those stay.", head, c.Placed, ex.Message)); }
            finally
            {
                // The holders go live again whatever happened.
                foreach (Transform part in c.Holders.Values) if (part != null) part.gameObject.SetActive(true);
            }
        }

        static string Build(Ctx c)
        {
            // Lip build: exit camp, back edge, water and arrival keep-out first, then cells, area,
            // caps, mesh, sources and kits, then the shore band.
            ChainInstance place = c.S.Place;
            // Looks the style up by the block's kind.
            FinalAscentStartStyle ss = FinalAscentStartStyles.Of(place.Kind);
            StartLayer[] layers = ss != null ? ss.Layers : null;
            if (layers == null || layers.Length == 0)
                return "off: the start style has no layers.";
            // The exit is moved into the surface's own coordinates, then kept clear as if it were
            // a camp.
            Vector3 exit = place.Exit - c.S.Shift;
            c.Fires.Add(new Vector2(exit.x, exit.z));
            // Cells and pieces within BackGap of the surface's far z edge are refused by Open.
            c.BackZ = c.S.ZMax - BackGap;
            // Water and the arrival rock keep-out must be known before Cells, which drops wet
            // cells and cells inside keep-outs.
            string water = Waters(c);
            string keep = KeepOuts(c);
            Cells(c);
            // Area from the open cells: 500 cells on the 4 m grid are 500 × 16 / 10000 = 0.8 ha.
            float ha = c.Cells.Count * Cell * Cell / 10000f;
            Grow(c, ha, LipRefHa, MostLipCeiling);
            // The drawn ground is read from the parts under the open cells, so it needs Cells
            // first.
            c.Mesh = Ground.Of(LipParts(c), c.S.Shift);
            c.Sources = Sources(new[] { place.Root });
            List<Kit> kits = Kits(c, ss, layers, ha);
            foreach (Kit kit in kits) Run(c, kit);
            foreach (Kit kit in kits) c.Print = FinalAscentSummitScree.Fold(c.Print, kit.Placed);
            c.Print = FinalAscentSummitScree.Fold(c.Print, c.Cells.Count);
            string line = string.Format("{0} pieces from the {1} start kit on {2:F2} ha ({3}){4}{5}{6}, ", c.Placed, ss.Kind, ha, Parts(kits), CapNotes(kits), water, keep)
                + string.Format("{0} spawner prefabs", c.Sources.Count);
            // The shore band runs after the main kits so it sees their pieces in the shared Taken
            // list.
            string shore = Shore(c);
            return string.Format("{0}{1}{2}, print {3:X8}.", line, shore, Seated(c), c.Print);
        }

        // The pass cap grows with the area past the reference size, up to the ceiling.
        static void Grow(Ctx c, float ha, float refHa, int ceiling)
        {
            // The cap only grows: below the reference area CapScale stays 1. Per-kind caps in
            // MostOf scale by the same factor.
            c.CapScale = Mathf.Max(1f, ha / refHa);
            c.Most = Mathf.Min(ceiling, Mathf.RoundToInt(c.Most * c.CapScale));
        }

        static List<Transform> LipParts(Ctx c)
        {
            // Each part that owns at least one open cell is listed once, in the order the cells
            // were swept.
            List<Transform> parts = new List<Transform>();
            foreach (Vector2 cell in c.Cells)
            {
                Transform part = c.S.Part(cell.x, cell.y);
                if (part != null && !parts.Contains(part)) parts.Add(part);
            }
            return parts;
        }

        static string Seated(Ctx c)
        {
            string caps = (c.Placed >= c.Most ? string.Format(", pass cap {0} reached", c.Most) : "")
                + (c.Urchins > 0 ? string.Format(", {0} urchins ({1} poisonous)", c.Urchins, c.Spiked) : "") + Bounces(c);
            // With no drawn ground every piece was seated on the height function alone, and Over
            // and Under carry nothing.
            if (c.Mesh == null || c.Mesh.Triangles == 0)
                return caps + ", seated on the height function (no drawn ground found)";
            // Over and Under are the largest gaps Note saw between height function and mesh at
            // placed pieces.
            return string.Format("{0}, seated on {1} drawn faces of {2} meshes (height function up to {3:F2} m over, ", caps, c.Mesh.Triangles, c.Mesh.Meshes, c.Over)
                + string.Format("{0:F2} m under them at the pieces)", c.Under);
        }

        // The shore band above the water, dressed from the gloom block's start kit.
        static string Shore(Ctx c)
        {
            // The shore band exists only when the lip is a caldera followed by an unmodded gloom
            // block, and only when Waters found its swamp water.
            ChainInstance gloom = NextGloom(c.S.Place);
            FinalAscentStartStyle ss = gloom != null && gloom.Root != null && !float.IsNaN(c.Water) ? FinalAscentStartStyles.Of(ChainKind.Gloom) : null;
            StartLayer[] layers = ss != null ? ss.Layers : null;
            if (layers == null || layers.Length == 0) return "";
            // The shore pass shares Taken, Holders and Mesh with the lip pass, so its pieces avoid
            // the lip's, go under the same holders and sit on the same ground; its band runs from
            // DryMargin to ShoreBand over the water.
            Ctx k = new Ctx
            {
                S = c.S, Root = gloom.Root, BackZ = c.BackZ, Water = c.Water, BandLow = c.Water + DryMargin, BandHigh = c.Water + ShoreBand,
                Kinds = ShoreKinds, Skip = ShoreSkip, Share = ShoreShare, GreenShare = ShoreShare, Most = MostShore, Caps = ShoreCaps,
                Salt = ShoreSalt, Holders = c.Holders, Taken = c.Taken, Mesh = c.Mesh,
            };
            // Camps and keep-outs of the lip carry over.
            k.Fires.AddRange(c.Fires);
            k.Keep.AddRange(c.Keep);
            // Cells rebuilds the grid with the band filter, so only cells whose height lies in the
            // band remain.
            Cells(k);
            float ha = k.Cells.Count * Cell * Cell / 10000f;
            k.Sources = Sources(new[] { gloom.Root });
            List<Kit> kits = Kits(k, ss, layers, ha);
            foreach (Kit kit in kits) Run(k, kit);
            foreach (Kit kit in kits) k.Print = FinalAscentSummitScree.Fold(k.Print, kit.Placed);
            k.Print = FinalAscentSummitScree.Fold(k.Print, k.Cells.Count);
            // The shore print is folded into the lip print as one number.
            c.Print = FinalAscentSummitScree.Fold(c.Print, (int)k.Print);
            // Counts are merged so the lip's cap line and Seated report both passes; the shore
            // pass has its own cap MostShore.
            c.Placed += k.Placed;
            c.Bounced += k.Bounced;
            c.Over = Mathf.Max(c.Over, k.Over);
            c.Under = Mathf.Max(c.Under, k.Under);
            return string.Format("; shore {0} pieces from the {1} start kit on {2:F2} ha ({3}){4}, ", k.Placed, ss.Kind, ha, Parts(kits), CapNotes(kits))
                + string.Format("{0} spawner prefabs", k.Sources.Count);
        }

        static string BuildFill(Ctx c, FillSurface fill)
        {
            // Fill build: styles, camps, cells, area and caps, the fill holder's mesh, sources and
            // kits, in that order.
            ChainInstance from = fill.From;
            FinalAscentStartStyle ss = FinalAscentStartStyles.Of(from);
            StartLayer[] layers = ss != null ? ss.Layers : null;
            // As in DressKit, a terrain outside the root is scanned as a second root.
            GameObject terrain = from.Terrain != null && !from.Terrain.transform.IsChildOf(from.Root.transform) ? from.Terrain : null;
            GameObject[] sources = terrain != null ? new[] { from.Root, terrain } : new[] { from.Root };
            string layer = "start kit";
            int ceiling = MostFillCeiling;
            if (layers == null || layers.Length == 0)
            {
                // Only an unmodded shore block falls back to the shore kit.
                if (from.Kind == ChainKind.Shore && from.ModId == null)
                {
                    // Driftwood is left out when the fill's own block is a citadel.
                    layers = ShoreKit(c, sources, fill.Place.Kind != ChainKind.Citadel);
                    // The fill's shore mask and boosts are applied to the fresh shore layers.
                    layers = ShoreSlots(c, layers, fill.ShoreMask, fill.ShoreBoost);
                    layer = "shore kit";
                    // The shore kit takes its own shares and a higher cap and ceiling than
                    // ordinary fills.
                    c.Share = ShoreKitShare;
                    c.GreenShare = ShoreKitGreenShare;
                    c.Most = MostShoreKit;
                    ceiling = MostShoreKitCeiling;
                }
            }
            if (layers == null || layers.Length == 0)
                return string.Format("off: the {0} start style of slot {1} has no layers.", from.Kind, from.Index + 1);
            int index = fill.Place.Index;
            // The block before the fill's place, when one exists in the chain.
            ChainInstance before = index > 0 && index - 1 < FinalAscentChain.Instances.Count ? FinalAscentChain.Instances[index - 1] : null;
            // Exits of the previous block, the source block and the fill's own block are all kept
            // clear; a zero exit is taken as none.
            foreach (ChainInstance camp in new[] { before, from, fill.Place })
                if (camp != null && camp.Exit != Vector3.zero)
                    c.Fires.Add(new Vector2(camp.Exit.x - fill.Shift.x, camp.Exit.z - fill.Shift.z));
            // Counted before any piece is placed, so it reports the pieces that already stood
            // under the fill.
            int own = c.Taken.Count;
            Cells(c);
            float ha = c.Cells.Count * Cell * Cell / 10000f;
            c.AreaScale = Mathf.Clamp01(ha / FillRefHa);
            Grow(c, ha, FillRefHa, ceiling);
            // Only the fill's own holder is read as drawn ground.
            c.Mesh = Ground.Of(new List<Transform> { fill.Holder }, fill.Shift);
            c.Sources = Sources(sources);
            List<Kit> kits = Kits(c, ss, layers, ha);
            foreach (Kit kit in kits) Run(c, kit);
            foreach (Kit kit in kits) c.Print = FinalAscentSummitScree.Fold(c.Print, kit.Placed);
            c.Print = FinalAscentSummitScree.Fold(c.Print, c.Cells.Count);
            return string.Format("{0} pieces from the {1} {2} of slot {3} on {4:F2} ha ({5}){6}, ", c.Placed, ss.Kind, layer, from.Index + 1, ha, Parts(kits), CapNotes(kits))
                + string.Format("{0} own pieces and {1} camps kept clear, {2} spawner prefabs{3}, print {4:X8}.", own, c.Fires.Count, c.Sources.Count, Seated(c), c.Print);
        }

        // The shore kit: one layer per shore group whose spawners the roots carry.
        // The shore kit cut to a fill's slots: a layer whose group is one of the first eight and
        // whose bit is off in the mask is dropped, and the rest are scaled by their slot weight.
        static StartLayer[] ShoreSlots(Ctx c, StartLayer[] layers, int mask, float[] boost)
        {
            // With every slot allowed and no boost the layers pass through untouched.
            if (layers == null || (mask == -1 && boost == null)) return layers;
            List<StartLayer> kept = new List<StartLayer>();
            foreach (StartLayer one in layers)
            {
                // A layer's slot is its group's index in ShoreGroups; a layer with no group gets
                // -1 and is kept as is.
                int slot = c.ShoreOf != null && c.ShoreOf.TryGetValue(one, out ShoreGroup group) ? Array.IndexOf(ShoreGroups, group) : -1;
                // Only the first eight slots can be masked off.
                if (slot >= 0 && slot < 8 && mask != -1 && (mask & (1 << slot)) == 0) continue;
                // PerHa is changed on the layer itself; a weight of 2 keeps it, 4 doubles it and 1
                // halves it.
                if (slot >= 0 && boost != null && slot < boost.Length) one.PerHa *= boost[slot] / 2f;
                kept.Add(one);
            }
            return kept.ToArray();
        }

        // The spawner scans of the source roots, kept while CacheScans is on: a flat fills many
        // islands from the same roots, and each scan walks the whole block.
        static bool _cacheScans;
        /// <summary>
        /// Keyed by root object; entries live until the next CacheScans call clears them.
        /// </summary>
        static readonly Dictionary<GameObject, PropSpawner[]> PropScans = new Dictionary<GameObject, PropSpawner[]>();
        static readonly Dictionary<GameObject, DecorSpawner[]> DecorScans = new Dictionary<GameObject, DecorSpawner[]>();

        /// <summary>Turns the scan cache on or off; turning it off (or on afresh) forgets every kept scan.</summary>
        internal static void CacheScans(bool on)
        {
            // Both caches are emptied on every call, whether turning on or off.
            _cacheScans = on;
            PropScans.Clear();
            DecorScans.Clear();
        }

        static PropSpawner[] PropsUnder(GameObject root)
        {
            // Inactive children are included, so hidden spawners are found too.
            if (!_cacheScans) return root.GetComponentsInChildren<PropSpawner>(true);
            if (!PropScans.TryGetValue(root, out PropSpawner[] found)) PropScans[root] = found = root.GetComponentsInChildren<PropSpawner>(true);
            return found;
        }

        static DecorSpawner[] DecorsUnder(GameObject root)
        {
            if (!_cacheScans) return root.GetComponentsInChildren<DecorSpawner>(true);
            if (!DecorScans.TryGetValue(root, out DecorSpawner[] found)) DecorScans[root] = found = root.GetComponentsInChildren<DecorSpawner>(true);
            return found;
        }

        static StartLayer[] ShoreKit(Ctx c, GameObject[] roots, bool drift)
        {
            // Spawners and their shown flags are kept in two parallel lists with matching indices.
            List<PropSpawner> spawners = new List<PropSpawner>();
            List<bool> shown = new List<bool>();
            foreach (GameObject root in roots)
            {
                Transform top = root.transform;
                foreach (PropSpawner spawner in PropsUnder(root))
                {
                    // Spawners under the mod's holders or inside another spawner are left out.
                    if (spawner != null && !Nested(spawner.transform, top))
                    {
                        spawners.Add(spawner);
                        shown.Add(Shown(spawner.transform, top));
                    }
                }
            }
            List<StartLayer> layers = new List<StartLayer>();
            // Replaced on every call; Kits reads them to give each shore layer its radius range,
            // cap, slope and front bias.
            c.Radii = new Dictionary<StartLayer, Vector2>();
            c.ShoreOf = new Dictionary<StartLayer, ShoreGroup>();
            foreach (ShoreGroup group in ShoreGroups)
            {
                // Groups marked Drift are skipped when drift is off.
                if (group.Drift && !drift) continue;
                string[] names = ShoreNames(spawners, shown, group);
                // A group whose spawners are absent gives no layer.
                if (names.Length == 0) continue;
                // Soft groups neither cast shadows nor keep colliders, since Finish strips
                // colliders from layers that are not solid.
                StartLayer layer = new StartLayer
                {
                    Names = names, Kind = group.Kind, PerHa = group.PerHa, ScaleMin = group.ScaleMin, ScaleMax = group.ScaleMax,
                    SinkMin = group.SinkMin, SinkMax = group.SinkMax, TiltMax = group.TiltMax, OnPivot = group.OnPivot, Foot = group.Foot,
                    Crown = group.Crown, GroupMin = group.GroupMin, GroupMax = group.GroupMax, GroupReach = group.GroupReach,
                    GroupGap = group.GroupGap, Shadow = !group.Soft, Solid = !group.Soft, Salt = group.Salt,
                };
                layers.Add(layer);
                c.ShoreOf[layer] = group;
                // Groups without a radius range keep the scale range instead.
                if (group.RMax > 0f) c.Radii[layer] = new Vector2(group.RMin, group.RMax);
            }
            return layers.ToArray();
        }

        // The prefab names of a group's spawners, the shown ones first and the hidden ones only if none are shown.
        static string[] ShoreNames(List<PropSpawner> spawners, List<bool> shown, ShoreGroup group)
        {
            List<string> names = new List<string>();
            // Shown spawners are read first; hidden ones are read only when no shown spawner gave
            // a name.
            foreach (bool visible in new[] { true, false })
            {
                for (int i = 0; i < spawners.Count; i++)
                {
                    PropSpawner spawner = spawners[i];
                    Transform parent = spawner.transform.parent;
                    // A spawner needs a parent, since the group matches on the parent's name as
                    // well.
                    if (shown[i] != visible || parent == null) continue;
                    if (Array.IndexOf(group.Spawners, spawner.name) < 0 || Array.IndexOf(group.Parents, parent.name) < 0) continue;
                    ShoreAdd(names, spawner.props);
                    if (spawner.overridePropsList != null) ShoreAdd(names, spawner.overridePropsList.gameObjects);
                }
                // Names found among shown spawners end the search.
                if (names.Count > 0) break;
            }
            // Ordinal sorting keeps the name order, and so the kit label, independent of scan
            // order.
            names.Sort(StringComparer.Ordinal);
            return names.ToArray();
        }

        static void ShoreAdd(List<string> names, GameObject[] prefabs)
        {
            if (prefabs == null) return;
            foreach (GameObject prefab in prefabs)
            {
                // Prefabs with a network view, a rigidbody or an item component are skipped.
                if (prefab == null || prefab.GetComponent<PhotonView>() != null || prefab.GetComponent<Rigidbody>() != null || prefab.GetComponent<Item>() != null)
                    continue;
                // Names are stored plain and without duplicates.
                string name = FinalAscentStartPool.Plain(prefab.name);
                if (!names.Contains(name)) names.Add(name);
            }
        }

        // The pieces already under a holder, kept clear as rocks.
        static List<FinalAscentExitLip.Spot> Existing(Transform holder, Vector3 shift)
        {
            List<FinalAscentExitLip.Spot> spots = new List<FinalAscentExitLip.Spot>();
            if (holder == null) return spots;
            // Each direct child of the holder becomes one spot at its box centre, with radius the
            // larger of the box's half-width in x and z.
            foreach (Transform part in holder)
            {
                Bounds box;
                // A child with no mesh gives no box and no spot.
                if (BoxOf(part, shift, out box))
                    spots.Add(new FinalAscentExitLip.Spot { X = box.center.x, Z = box.center.z, R = Mathf.Max(box.extents.x, box.extents.z), Rock = true });
            }
            return spots;
        }

        static bool BoxOf(Transform part, Vector3 shift, out Bounds box)
        {
            bool any = false;
            box = default(Bounds);
            // Inactive children count, so hidden meshes still add to the box.
            foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                Bounds local = filter.sharedMesh.bounds;
                Matrix4x4 toWorld = filter.transform.localToWorldMatrix;
                // All eight corners of each local mesh box are moved to world space, so a turned
                // piece gets a box that holds it whole.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                    // The shift moves the corner into the surface's coordinates, the frame every
                    // spot uses.
                    Vector3 point = toWorld.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, sign)) - shift;
                    if (!any)
                    {
                        box = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else box.Encapsulate(point);
                }
            }
            // False when no child had a mesh; the box is then the default.
            return any;
        }

        static List<Kit> Kits(Ctx c, FinalAscentStartStyle style, StartLayer[] layers, float ha)
        {
            List<Kit> found = new List<Kit>();
            Dictionary<string, Kit> byKey = new Dictionary<string, Kit>(StringComparer.Ordinal);
            // Layers become kits in order; each duplicate kind and name list folds into one kit.
            for (int i = 0; i < layers.Length; i++)
            {
                StartLayer layer = layers[i];
                if (layer == null || layer.Names == null || layer.Names.Length == 0) continue;
                // A layer with no kind is tall when it has spacing and a plant otherwise.
                string kind = !string.IsNullOrEmpty(layer.Kind) ? layer.Kind : layer.Spacing > 0f ? "tall" : "plant";
                if (c.Kinds != null && Array.IndexOf(c.Kinds, kind) < 0) continue;
                // A layer naming any skipped prefab is dropped whole.
                if (Skipped(layer.Names, c.Skip)) continue;
                string label = string.Join("/", layer.Names);
                float weight = Weight(layer, ha, c.AreaScale);
                // A layer's own salt wins, else one from its index; both are mixed with LipSalt
                // and the pass salt, so two passes over the same layers draw apart.
                uint salt = ((layer.Salt != 0u ? layer.Salt : 0x5D10u + (uint)i) ^ LipSalt) ^ c.Salt;
                Kit kit;
                // When a later layer has the same kind and names, the heavier weight wins and
                // takes its layer and salt; the lighter one adds nothing.
                if (byKey.TryGetValue(kind + "|" + label, out kit))
                {
                    if (weight > kit.Weight)
                    {
                        kit.Layer = layer;
                        kit.Weight = weight;
                        kit.Salt = salt;
                    }
                    continue;
                }
                kit = new Kit { Label = label, Kind = kind, Layer = layer, Weight = weight, Salt = salt };
                Vector2 radii;
                // Radius ranges come only from shore groups.
                if (c.Radii != null && c.Radii.TryGetValue(layer, out radii))
                {
                    kit.RMin = radii.x;
                    kit.RMax = radii.y;
                }
                ShoreGroup group;
                // A shore group's cap, slope and front bias override the defaults.
                if (c.ShoreOf != null && c.ShoreOf.TryGetValue(layer, out group))
                {
                    kit.Cap = group.Cap;
                    kit.SteepMax = group.Steep;
                    kit.Front = group.Front;
                }
                else if (c.FrontAll)
                    kit.Front = kind == "tall" || kind == "plant";
                // A kit counts as vanilla basalt when any of its names starts with "Basalt ".
                kit.Vanilla = IsBasalt(layer.Names);
                byKey[kind + "|" + label] = kit;
                found.Add(kit);
            }
            // Scree is added only when rocks are allowed in this pass.
            Kit scree = c.Kinds == null || Array.IndexOf(c.Kinds, "rock") >= 0 ? Scree(c, style, found, ha) : null;
            if (scree != null) found.Add(scree);
            // Covers go last, after everything that stands.
            List<Kit> ordered = new List<Kit>();
            // Standing kits come first and covers last, so covers fill around what already stands.
            foreach (bool cover in new[] { false, true })
                foreach (Kit kit in found)
                    if (kit.Cover == cover) ordered.Add(kit);
            foreach (Kit kit in ordered)
            {
                // Resolve must come before Count, since a kit with no templates wants nothing.
                Resolve(c, kit);
                Count(c, kit);
                kit.Material = string.IsNullOrEmpty(kit.Layer.Material) ? null : MaterialNamed(c, kit.Layer.Material);
            }
            return ordered;
        }

        static float Weight(StartLayer layer, float ha, float scale)
        {
            // Per-hectare density times area, capped by Most scaled to area when Most is set:
            // PerHa 36 on 0.8 ha is 28.8, and with Most 20 at AreaScale 0.4 the weight is 8.
            if (layer.PerHa > 0f)
                return layer.Most <= 0 ? layer.PerHa * ha : Mathf.Min(layer.PerHa * ha, layer.Most * scale);
            // With no density, the count is Most, or 6 for a spaced layer; a grove layer
            // multiplies it by the mean group size: Most 4 with groups of 2 to 4 gives 4 × 0.5 × 6
            // = 12, before the area scale.
            int most = layer.Most > 0 ? layer.Most : layer.Spacing > 0f ? 6 : 0;
            return scale * (layer.GroupMax > 1 && layer.Spacing <= 0f ? most * 0.5f * (Mathf.Max(1, layer.GroupMin) + layer.GroupMax) : most);
        }

        static void Count(Ctx c, Kit kit)
        {
            // Plants and covers use the green share, rocks and tall kits the plain share.
            float share = kit.Kind == "plant" || kit.Cover ? c.GreenShare : c.Share;
            // Weight 8.33 at share 0.6 gives round(5.0) = 5 wanted pieces.
            int want = Mathf.RoundToInt(kit.Weight * share);
            // A kit of weight 2 or more keeps at least one piece even when its share rounds to
            // zero.
            if (want == 0 && kit.Weight >= 2f) want = 1;
            // The kind cap also bounds the want, and a kit with no template wants nothing.
            kit.Want = kit.Looks.Count == 0 ? 0 : Mathf.Min(want, MostOf(c, kit));
            if (kit.Grove && kit.Want > 0)
            {
                // Groves split the want by the mean group size: 9 wanted with groups of 2 to 5
                // (mean 3.5) gives ceil(2.57) = 3 groves.
                float mean = 0.5f * (Mathf.Max(1, kit.Layer.GroupMin) + kit.Layer.GroupMax);
                kit.Groups = Mathf.Max(1, Mathf.CeilToInt(kit.Want / mean));
            }
        }

        static bool Skipped(string[] names, string[] skip)
        {
            // A null skip list skips nothing.
            if (skip == null) return false;
            foreach (string name in names)
                if (name != null && Array.IndexOf(skip, name) >= 0) return true;
            return false;
        }

        static int MostOf(Ctx c, Kit kit)
        {
            // A kit's own cap wins; otherwise the pass cap for its kind, scaled by CapScale: the
            // plant cap 30 at CapScale 1.4 gives 42.
            int cap = kit.Cap > 0 ? kit.Cap : c.Caps[kit.Rock ? 0 : kit.Kind == "tall" ? 1 : kit.Cover ? 3 : 2];
            return Mathf.RoundToInt(cap * c.CapScale);
        }

        static bool IsBasalt(string[] names)
        {
            // Matching is ordinal and case-sensitive, and the space after "Basalt" is part of the
            // prefix.
            foreach (string name in names)
                if (name != null && name.StartsWith("Basalt ", StringComparison.Ordinal)) return true;
            return false;
        }

        // The style's scree rocks as a kit of their own, unless the layers already carry them all and no scree density is asked for.
        static Kit Scree(Ctx c, FinalAscentStartStyle style, List<Kit> kits, float ha)
        {
            // A style with no scree rocks gives no scree kit.
            string[] rocks = style.ScreeRocks;
            if (rocks == null || rocks.Length == 0) return null;
            // The scree kit is dropped only when every scree rock already appears in some rock kit
            // and no scree density was asked for.
            bool covered = true;
            foreach (string rock in rocks)
            {
                bool has = false;
                foreach (Kit kit in kits)
                    has |= kit.Rock && Array.IndexOf(kit.Layer.Names, rock) >= 0;
                covered &= has;
            }
            if (covered && c.ScreePerHa <= 0f) return null;
            // Scree is a rock kit with sunk, shadowed, solid pieces, tilted and painted as the
            // style's rocks are.
            return new Kit
            {
                Label = string.Join("/", rocks) + " scree", Kind = "rock",
                Layer = new StartLayer
                {
                    Names = rocks, Kind = "rock", SinkMin = ScreeSinkMin, SinkMax = ScreeSinkMax, TiltMax = style.RockTiltMax,
                    Shadow = true, Solid = true, Material = style.RockMaterial, Salt = ScreeSalt,
                },
                Weight = c.ScreePerHa > 0f ? c.ScreePerHa * ha / c.Share : ScreeWant * c.AreaScale / c.Share,
                Salt = ScreeSalt ^ LipSalt ^ (c.ScreePerHa > 0f ? c.Salt : 0u),
                RMin = ScreeRMin, RMax = Mathf.Max(ScreeRMin, Mathf.Min(ScreeRMax, style.RockMax)),
            };
        }

        static void Resolve(Ctx c, Kit kit)
        {
            // Templates are kept by look key, so a prefab named twice or offered by two names
            // counts once.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string name in kit.Layer.Names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                foreach (Source source in c.Sources)
                {
                    // Each name may match many sources through a trailing "*".
                    if (!Listed(source.Name, name)) continue;
                    FinalAscentSummitScree.Look look;
                    // Each prefab is measured once per pass, in the turn its spawner gives it.
                    if (!c.Measured.TryGetValue(source.Prefab, out look))
                    {
                        look = FinalAscentSummitScree.LookOf(source.Prefab, Matrix4x4.Rotate(source.Turn));
                        c.Measured[source.Prefab] = look;
                    }
                    if (look == null || !seen.Add(look.Key)) continue;
                    Vector2 range;
                    string giant;
                    // A template too big for the caps is logged as a giant and left out.
                    if (!Fits(c, kit, look, source, out range, out giant))
                    {
                        kit.Giants.Add(giant);
                        continue;
                    }
                    // Templates allowed in only at reduced scale are noted as shrunk.
                    if (giant.Length > 0) kit.Shrunk.Add(giant);
                    kit.Looks.Add(look);
                    kit.From[look] = source;
                    kit.Range[look] = range;
                }
            }
        }

        // The scale range a template is drawn in, inside the size caps; a piece too big even at
        // its smallest scale is turned away.
        static bool Fits(Ctx c, Kit kit, FinalAscentSummitScree.Look look, Source from, out Vector2 range, out string giant)
        {
            StartLayer layer = kit.Layer;
            // Vanilla basalt keeps its spawner's range and skips the size caps: spawner 0.8 to 2.0
            // and a layer with no scales gives top min(2.5, 2.0) = 2.0 and bottom max(0.8, 0.3 ×
            // 2.0) = 0.8.
            if (kit.Vanilla && from.ScaleHigh > 0.01f)
            {
                float top = Mathf.Min(BasaltTopCap, Mathf.Max(from.ScaleHigh, layer.ScaleMax));
                float bottom = Mathf.Min(top, Mathf.Max(Mathf.Max(from.ScaleLow, BasaltFloor * from.ScaleHigh), layer.ScaleMin));
                range = new Vector2(Mathf.Max(0.01f, bottom), top);
                giant = "";
                return true;
            }
            float min, max;
            // A radius range becomes a scale range against the template's own radius: 0.8 to 3 m
            // on a 2 m template is 0.4 to 1.5.
            if (kit.RMax > 0f)
            {
                min = kit.RMin / look.Radius;
                max = kit.RMax / look.Radius;
            }
            else if (layer.HeightMax > 0f && look.Tall > 0.01f)
            {
                min = (layer.HeightMin > 0f ? Mathf.Min(layer.HeightMin, layer.HeightMax) : layer.HeightMax) / look.Tall;
                max = layer.HeightMax / look.Tall;
            }
            else if (layer.ScaleMax > 0f)
            {
                min = Mathf.Max(0.01f, Mathf.Min(layer.ScaleMin, layer.ScaleMax));
                max = Mathf.Max(layer.ScaleMin, layer.ScaleMax);
            }
            else
            {
                min = 1f;
                max = 1f;
            }
            // A template set on its pivot is measured from its pivot, so the part below the pivot
            // counts toward its height.
            float height = Mathf.Max(0.01f, layer.OnPivot ? look.Low + look.Tall : look.Tall);
            float width = Mathf.Max(0.01f, look.Radius);
            // Largest scale inside both caps: a 20 m high template under a 12 m cap fits to 0.6, a
            // 5 m radius under 7 m to 1.4, so fit is 0.6.
            float fit = Mathf.Min(c.Tall / height, c.Wide / width);
            // The top of the range is cut to the fit; the bottom stays.
            range = new Vector2(min, Mathf.Min(max, fit));
            // Passes whole when even the smallest scale fits.
            if (fit >= min)
            {
                giant = "";
                return true;
            }
            // Only scale-ranged templates may shrink: min 1, max 1.3 and fit 0.6 under Shrink 0.45
            // give the range max(0.45, 0.6 / 1.3 = 0.46) to 0.6.
            if (kit.RMax <= 0f && layer.HeightMax <= 0f && layer.ScaleMax > 0f && c.Shrink > 0f && fit >= c.Shrink * min)
            {
                range = new Vector2(Mathf.Max(c.Shrink * min, fit * min / max), fit);
                giant = string.Format("{0} {1:F2}-{2:F2} (start {3:F2})", look.Name, range.x, range.y, min);
                return true;
            }
            // Reports the height and radius the template would have at its smallest scale.
            giant = string.Format("{0} {1:F0} m high, r {2:F0} m", look.Name, height * min, width * min);
            return false;
        }

        static bool Listed(string name, string pattern)
        {
            // Without a trailing "*" the names must match exactly.
            if (!pattern.EndsWith("*", StringComparison.Ordinal)) return name == pattern;
            return name.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.Ordinal);
        }

        // Every prefab the roots' spawners carry, the shown spawners first.
        static List<Source> Sources(GameObject[] roots)
        {
            List<Source> found = new List<Source>();
            HashSet<GameObject> seen = new HashSet<GameObject>();
            // Each root is scanned once up front so both shown and hidden passes reuse the arrays.
            PropSpawner[][] props = new PropSpawner[roots.Length][];
            DecorSpawner[][] decors = new DecorSpawner[roots.Length][];
            for (int i = 0; i < roots.Length; i++)
            {
                props[i] = PropsUnder(roots[i]);
                decors[i] = DecorsUnder(roots[i]);
            }
            // Shown spawners offer first, so a prefab carried by both kinds takes a shown
            // spawner's turn, scale and paint.
            foreach (bool shown in new[] { true, false })
            {
                for (int i = 0; i < roots.Length; i++)
                {
                    Transform top = roots[i].transform;
                    foreach (PropSpawner spawner in props[i])
                    {
                        // Nested spawners and those whose shown state is not this round's are
                        // skipped.
                        if (spawner == null || Nested(spawner.transform, top) || Shown(spawner.transform, top) != shown) continue;
                        // A prop spawner's own list and its override list both count.
                        Offer(found, seen, spawner.props, spawner, null);
                        if (spawner.overridePropsList != null) Offer(found, seen, spawner.overridePropsList.gameObjects, spawner, null);
                    }
                    foreach (DecorSpawner decor in decors[i])
                    {
                        if (decor == null || Nested(decor.transform, top) || Shown(decor.transform, top) != shown) continue;
                        Offer(found, seen, decor.props, null, decor);
                    }
                }
            }
            return found;
        }

        static void Offer(List<Source> found, HashSet<GameObject> seen, GameObject[] prefabs, PropSpawner spawner, DecorSpawner decor)
        {
            if (prefabs == null) return;
            foreach (GameObject prefab in prefabs)
            {
                // The seen set makes the first spawner to offer a prefab the one whose settings
                // the prefab keeps.
                if (prefab == null || !seen.Add(prefab)) continue;
                // Networked, physics and item prefabs are not copied as decor.
                if (prefab.GetComponent<PhotonView>() != null || prefab.GetComponent<Rigidbody>() != null || prefab.GetComponent<Item>() != null) continue;
                Quaternion turn;
                // The spawner's fit gives the turn each copy of this prefab gets after its own yaw
                // and tilt.
                FinalAscentStartPool.SpawnerFit(prefab, spawner, decor, out turn);
                float low, high, pow;
                SpawnerScale(prefab, spawner, decor, out low, out high, out pow);
                found.Add(new Source
                {
                    Prefab = prefab, Name = FinalAscentStartPool.Plain(prefab.name), Turn = turn, Paint = PaintOf(spawner),
                    ScaleLow = low, ScaleHigh = high, ScalePow = pow,
                });
            }
        }

        static void SpawnerScale(GameObject prefab, PropSpawner spawner, DecorSpawner decor, out float low, out float high, out float pow)
        {
            float min = 1f;
            float max = 1f;
            pow = 1f;
            if (spawner != null && spawner.modifiers != null)
            {
                foreach (PropSpawnerMod mod in spawner.modifiers)
                {
                    // Every unmuted random-scale modifier multiplies in, and the last one sets the
                    // skew power.
                    if (!(mod is PSM_RandomScale random) || mod.mute) continue;
                    min *= random.minScaleMult * random.globalScaleMult;
                    max *= random.maxScaleMult * random.globalScaleMult;
                    pow = Mathf.Max(random.randomPow, 0.01f);
                }
            }
            else if (decor != null)
            {
                // A decor spawner gives its range directly.
                min = decor.scaleMinMax.x;
                max = decor.scaleMinMax.y;
            }
            // The prefab's own x scale multiplies both ends: 0.8 to 1.2 with global 1.5 on a base
            // of 2 gives 2.4 to 3.6.
            float baseScale = prefab.transform.localScale.x;
            low = baseScale * Mathf.Min(min, max);
            high = baseScale * Mathf.Max(min, max);
        }

        static float Skew(float u, float pow)
        {
            // The power is rounded and clamped to 1 to 4 multiplies, pulling rolls toward the low
            // end: pow 2.6 is three factors, so u = 0.5 gives 0.125.
            int times = Mathf.Clamp(Mathf.RoundToInt(pow), 1, 4);
            float skewed = u;
            for (int i = 1; i < times; i++) skewed *= u;
            return skewed;
        }

        static bool Shown(Transform part, Transform top)
        {
            // A spawner is shown when nothing from it up to, but not including, the root is
            // inactive.
            for (Transform t = part; t != null && t != top; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        // A spawner under one of the mod's own holders or under another spawner is not the level's own.
        static bool Nested(Transform part, Transform top)
        {
            // The spawner itself counts for the "FA_" test, but only its ancestors count for the
            // other-spawner test.
            for (Transform t = part; t != null && t != top; t = t.parent)
            {
                if (t.name.StartsWith("FA_", StringComparison.Ordinal)) return true;
                if (t != part && (t.GetComponent<PropSpawner>() != null || t.GetComponent<DecorSpawner>() != null)) return true;
            }
            return false;
        }

        internal static Material PaintOf(PropSpawner spawner)
        {
            if (spawner == null || spawner.modifiers == null) return null;
            // The first unmuted modifier with a material decides; for a random set the first
            // non-null entry is taken, so the paint does not vary between copies.
            foreach (PropSpawnerMod mod in spawner.modifiers)
            {
                if (mod == null || mod.mute) continue;
                if (mod is PSM_SetMaterial set && set.mat != null) return set.mat;
                if (mod is PSM_SetRandomMaterial random && random.mats != null)
                    foreach (Material mat in random.mats)
                        if (mat != null) return mat;
            }
            return null;
        }

        static Material MaterialNamed(Ctx c, string name)
        {
            Material cached;
            // Misses are cached as null too, so an absent material is searched once per pass.
            if (c.Materials.TryGetValue(name, out cached)) return cached;
            Material found = null;
            // A spawner paint of that name wins over a search of the block.
            foreach (Source source in c.Sources)
            {
                if (source.Paint != null && source.Paint.name == name)
                {
                    found = source.Paint;
                    break;
                }
            }
            // The object cast compares the reference alone and does not go through Unity's
            // overloaded equality.
            if ((object)found == null) found = FinalAscentSolo.MaterialUnder(c.Root ?? c.S.Place.Root, name);
            c.Materials[name] = found;
            return found;
        }

        static string Waters(Ctx c)
        {
            // A gloom block gives its own water; any other block looks to the gloom after it.
            ChainInstance gloom = c.S.Place.Kind == ChainKind.Gloom ? c.S.Place : NextGloom(c.S.Place);
            Transform water = gloom != null && gloom.Root != null ? gloom.Root.transform.Find(SwampWaterPath) : null;
            if (water == null) return "";
            // The water's height is taken in surface coordinates; when none is found Water stays
            // NaN and the wet tests are off.
            c.Water = water.position.y - c.S.Shift.y;
            return string.Format(", water {0:F1}", c.Water);
        }

        static ChainInstance NextGloom(ChainInstance place)
        {
            List<ChainInstance> all = FinalAscentChain.Instances;
            // Only a caldera has a next gloom, and only when that gloom is the chain's next
            // unmodded block.
            ChainInstance next = place.Kind == ChainKind.Caldera && place.Index + 1 < all.Count ? all[place.Index + 1] : null;
            if (next == null || next.Kind != ChainKind.Gloom || next.ModId != null) return null;
            return next;
        }

        static string KeepOuts(Ctx c)
        {
            ChainInstance gloom = NextGloom(c.S.Place);
            Transform rock = gloom != null && gloom.Root != null ? gloom.Root.transform.Find(ArrivalRockPath) : null;
            Bounds box;
            // An inactive arrival rock or one without meshes leaves nothing to keep clear.
            if (rock == null || !rock.gameObject.activeSelf || !BoxOf(rock, c.S.Shift, out box)) return "";
            // The rock's box is grown by the margin on each side and kept as an x,z rectangle.
            Rect keep = Rect.MinMaxRect(box.min.x - ArrivalMargin, box.min.z - ArrivalMargin, box.max.x + ArrivalMargin, box.max.z + ArrivalMargin);
            c.Keep.Add(keep);
            return string.Format(", arrival rock kept clear (x {0:F0}..{1:F0}, z {2:F0}..{3:F0})", keep.xMin, keep.xMax, keep.yMin, keep.yMax);
        }

        // The open cells of the sweep grid: clear, dry, inside the band and not too steep.
        static void Cells(Ctx c)
        {
            FinalAscentExitLip.Surface s = c.S;
            // Whole grid cells only: a 50 m span on a 4 m grid gives 12 columns, centred at XMin +
            // 2, + 6 … + 46.
            int countX = Mathf.FloorToInt((s.XMax - s.XMin) / c.Grid);
            int countZ = Mathf.FloorToInt((s.ZMax - s.ZMin) / c.Grid);
            for (int ix = 0; ix < countX; ix++)
            {
                float x = s.XMin + (ix + 0.5f) * c.Grid;
                for (int iz = 0; iz < countZ; iz++)
                {
                    float z = s.ZMin + (iz + 0.5f) * c.Grid;
                    float y = s.Height(x, z);
                    // Cell centres are tested at radius 0; pieces test their full reach later in
                    // Stands.
                    if (!Open(c, x, z, 0f)) continue;
                    // Written as a negated comparison so a NaN height also counts as wet.
                    if (!float.IsNaN(c.Water) && !(y >= c.Water + DryMargin)) continue;
                    // In the shore pass only cells whose height lies in the band remain.
                    if (!float.IsNaN(c.BandHigh) && !(y >= c.BandLow && y <= c.BandHigh)) continue;
                    // Steepness is checked only when the pass sets a cell slope limit.
                    if (!float.IsInfinity(c.CellSteep) && !(FinalAscentExitLip.Steepness(s.Height, x, z) <= c.CellSteep)) continue;
                    if (c.Dense == null)
                    {
                        c.Cells.Add(new Vector2(x, z));
                        continue;
                    }
                    // A cell with density 0 is dropped; others add their density to the running
                    // sum ByWeight searches.
                    float density = Mathf.Clamp01(c.Dense(x, z));
                    if (density > 0f)
                    {
                        c.Cells.Add(new Vector2(x, z));
                        c.Weighted += density;
                        // Sums stays ascending, one entry per kept cell, matching Cells by index.
                        c.Sums.Add(c.Weighted);
                    }
                }
            }
        }

        static bool Open(Ctx c, float x, float z, float r)
        {
            // The back edge check takes the radius, so a piece must lie wholly before BackZ.
            if (z + r > c.BackZ) return false;
            foreach (Vector2 fire in c.Fires)
            {
                float dx = x - fire.x;
                float dz = z - fire.y;
                // The disc grows by the piece radius: CampDisc 20 and reach 2 refuse anything
                // closer than 22 m.
                if (dx * dx + dz * dz < (CampDisc + r) * (CampDisc + r)) return false;
            }
            foreach (Rect keep in c.Keep)
            {
                // Distance from the point to the rectangle, zero on each axis where the point lies
                // inside its span.
                float dx = Mathf.Max(Mathf.Max(keep.xMin - x, x - keep.xMax), 0f);
                float dz = Mathf.Max(Mathf.Max(keep.yMin - z, z - keep.yMax), 0f);
                // A point inside a keep-out is refused even at radius 0.
                if (dx * dx + dz * dz < r * r || dx == 0f && dz == 0f) return false;
            }
            // The surface has the last word on being free at this radius and walkable.
            return c.S.Free(x, z, r) && c.S.Walkable(x, z);
        }

        static void Run(Ctx c, Kit kit)
        {
            // Nothing runs for a kit that wants nothing, has no template or has no cells.
            if (kit.Want <= 0 || kit.Looks.Count == 0 || c.Cells.Count == 0) return;
            if (kit.Grove)
            {
                RunGroves(c, kit);
                return;
            }
            // Tries are bounded at sixteen per wanted piece; the loop stops early at the kit's
            // want or the pass cap.
            for (int i = 0; i < kit.Want * TriesPiece && kit.Placed < kit.Want && c.Placed < c.Most; i++)
            {
                // The roll seed mixes surface seed, kit salt and try index, so a replay draws the
                // same spot, template and turn.
                uint s = FinalAscentSummitScree.Mix(c.S.Seed, kit.Salt, (uint)i);
                // Even passes ignore a kit's front bias.
                Vector2 at = Spot(c, s, kit.Front && !c.Even);
                if (Put(c, kit, s, at.x, at.y))
                {
                    kit.Placed++;
                    c.Placed++;
                }
            }
        }

        static void RunGroves(Ctx c, Kit kit)
        {
            StartLayer layer = kit.Layer;
            // Groves with no reach spread members up to 6 m from the centre.
            float reach = layer.GroupReach > 0f ? layer.GroupReach : 6f;
            int least = Mathf.Max(1, layer.GroupMin);
            int most = Mathf.Max(least, layer.GroupMax);
            // Groves stop at the kind cap, which may lie above the kit's Want.
            int cap = MostOf(c, kit);
            List<Vector2> centres = new List<Vector2>();
            // Ten tries per grove; the loop ends once the wanted groves grew or a cap is reached.
            for (int i = 0; i < kit.Groups * TriesGroup && kit.Grown < kit.Groups && kit.Placed < cap && c.Placed < c.Most; i++)
            {
                uint s = FinalAscentSummitScree.Mix(c.S.Seed, kit.Salt, (uint)i);
                Vector2 centre = Spot(c, s, kit.Front && !c.Even);
                // A centre too near a grown grove is skipped before any member is tried.
                if (TooClose(centres, centre, layer.GroupGap)) continue;
                // Group size from roll 3: groups of 2 to 5 with roll 0.7 give 2 + (int)(0.7 × 4) =
                // 4 members.
                int size = least + Mathf.Min(most - least, (int)(FinalAscentSummitScree.Roll(s, 3) * (most - least + 1)));
                int grown = 0;
                for (int m = 0; m < size && kit.Placed < cap && c.Placed < c.Most; m++)
                {
                    for (int t = 0; t < TriesMember; t++)
                    {
                        // Member rolls mix the grove seed with member index and try, so members
                        // are drawn independently.
                        uint ms = FinalAscentSummitScree.Mix(s, MemberSalt + (uint)m, (uint)t);
                        float dx = (FinalAscentSummitScree.Roll(ms, 1) * 2f - 1f) * reach;
                        float dz = (FinalAscentSummitScree.Roll(ms, 2) * 2f - 1f) * reach;
                        // Offsets are drawn in a square and those outside the reach disc are
                        // thrown out.
                        if (dx * dx + dz * dz > reach * reach) continue;
                        if (!Put(c, kit, ms, centre.x + dx, centre.y + dz)) continue;
                        kit.Placed++;
                        c.Placed++;
                        grown++;
                        // A member that stands ends its tries.
                        break;
                    }
                }
                // A grove counts, and blocks later centres, only when at least one member stood.
                if (grown > 0)
                {
                    centres.Add(centre);
                    kit.Grown++;
                }
            }
        }

        static bool TooClose(List<Vector2> centres, Vector2 at, float gap)
        {
            foreach (Vector2 centre in centres)
                if ((centre - at).sqrMagnitude < gap * gap) return true;
            return false;
        }

        // A point in a drawn cell; a front kit takes the nearer of two cells.
        static Vector2 Spot(Ctx c, uint s, bool front)
        {
            int last = c.Cells.Count - 1;
            // With a density function cells are drawn by weight, else uniformly; the Min guards a
            // roll of exactly 1.
            Vector2 cell = c.Dense != null
                ? c.Cells[ByWeight(c, FinalAscentSummitScree.Roll(s, 0))]
                : c.Cells[Mathf.Min(last, (int)(FinalAscentSummitScree.Roll(s, 0) * c.Cells.Count))];
            if (front)
            {
                // A front kit draws a second cell and keeps whichever lies at lower z.
                Vector2 other = c.Cells[Mathf.Min(last, (int)(FinalAscentSummitScree.Roll(s, 10) * c.Cells.Count))];
                cell = other.y < cell.y ? other : cell;
            }
            // The spot is jittered anywhere within its cell.
            return new Vector2(cell.x + (FinalAscentSummitScree.Roll(s, 1) - 0.5f) * c.Grid, cell.y + (FinalAscentSummitScree.Roll(s, 2) - 0.5f) * c.Grid);
        }

        static int ByWeight(Ctx c, float u)
        {
            // Finds the first cell whose running sum exceeds the target: sums 0.5, 1.5, 2.0 and u
            // 0.6 give target 1.2 and cell 1.
            float target = u * c.Weighted;
            int low = 0;
            int high = c.Sums.Count - 1;
            while (low < high)
            {
                int mid = (low + high) >> 1;
                if (c.Sums[mid] > target) high = mid;
                else low = mid + 1;
            }
            return low;
        }

        static bool Put(Ctx c, Kit kit, uint s, float x, float z)
        {
            // The template for this spot comes from the kit's resolved looks, drawn from the
            // spot's seed.
            FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(kit.Looks, s, true, true);
            if (look == null) return false;
            StartLayer layer = kit.Layer;
            Vector2 range = kit.Range[look];
            Source from = kit.From[look];
            float u = FinalAscentSummitScree.Roll(s, 4);
            // Vanilla basalt is skewed by its spawner's power, radius kits by u², which favours
            // small pieces, and others by the layer's own skew.
            float scale = range.x + (range.y - range.x) * (kit.Vanilla ? Skew(u, from.ScalePow) : kit.RMax > 0f ? u * u : StartLayer.Skew(u, layer.Pow));
            float tall = look.Tall * scale;
            float radius = look.Radius * scale;
            // A crowned piece is spaced by a share of its radius, so tree trunks can stand closer
            // than their canopies.
            float reach = layer.Crown > 0f ? radius * layer.Crown : radius;
            float room = kit.Cover ? CoverCrowd * reach : reach;
            // A cover no taller than 0.4 of its radius lies flat along the ground.
            bool flat = kit.Cover && look.Tall <= FlatShare * look.Radius;
            // The kit's own slope limit wins; otherwise flat covers and plants use SteepPlant,
            // tall kits SteepTall and rocks SteepRock.
            float steep = kit.SteepMax > 0f ? kit.SteepMax : flat || kit.Kind == "plant" ? SteepPlant : kit.Kind == "tall" ? SteepTall : SteepRock;
            // Crowding is checked before the costlier ground tests.
            if (Crowded(c.Taken, x, z, room, kit.Rock))
            {
                kit.Crowd++;
                return false;
            }
            // The caller's filter gets the kind, spot and unscaled-by-crown radius.
            if (c.Allow != null && !c.Allow(kit.Kind, x, z, radius))
            {
                kit.Clear++;
                return false;
            }
            // A spot must be open at full reach, walkable round about, not too steep and dry.
            int refused = Stands(c, x, z, reach, steep);
            if (refused != 0)
            {
                if (refused == RefuseClear) kit.Clear++;
                if (refused == RefuseSteep) kit.Steep++;
                if (refused == RefuseWet) kit.Wet++;
                return false;
            }
            FinalAscentExitLip.Surface lip = c.S;
            // Ground at the centre, trusting the drawn mesh within MeshTrust of the height
            // function.
            float ground = GroundAt(c, x, z);
            Vector3 normal = Normal(c, x, z);
            float y;
            float lean = 0f;
            Vector3 leanAxis = Vector3.right;
            if (flat)
                y = ground + FlatLift - Hover(c, x, z, ground, normal, 0.8f * radius) - look.Low * scale;
            else
            {
                // The bed is the lowest ground within the foot, or half the reach when no foot is
                // set.
                float bed = Bed(c, x, z, layer.Foot > 0f ? layer.Foot * radius : 0.5f * reach);
                // A piece whose bed falls too far below the centre ground is refused as steep; the
                // Drop test applies to non-rocks and scales with height up to 1 m.
                if (layer.Level > 0f && ground - bed > layer.Level || !kit.Rock && ground - bed > c.Drop * Mathf.Min(1f, tall))
                {
                    kit.Steep++;
                    return false;
                }
                // Sink is a rolled share of the scaled height, zero when no sink range is set.
                float sink = layer.SinkMax > 0f ? layer.SinkMin + (layer.SinkMax - layer.SinkMin) * FinalAscentSummitScree.Roll(s, 9) : 0f;
                // The piece sits at its bed, pushed down by Seat and its sink, and raised by its
                // underside unless it is seated on its pivot.
                y = bed - Seat - sink * tall - (layer.OnPivot ? 0f : look.Low * scale);
                // Only painted-free, non-upright plants and covers lean with the slope.
                if (!kit.Rock && !layer.Upright && string.IsNullOrEmpty(layer.Material))
                    lean = Lean(normal, out leanAxis);
            }
            // A NaN or infinite height counts as a clear refusal.
            if (float.IsNaN(y) || float.IsInfinity(y))
            {
                kit.Clear++;
                return false;
            }
            y = FinalAscentExitLip.Snap(y);
            // Yaw is drawn in quarter-degree steps from 0 to 360.
            float yaw = Mathf.Round(FinalAscentSummitScree.Roll(s, 5) * 1440f) * 0.25f;
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            float tilt = 0f;
            // A flat cover turns to the ground's normal instead of being tilted.
            if (flat)
                turn = Quaternion.FromToRotation(Vector3.up, normal) * turn;
            else if (!layer.Upright && layer.TiltMax > 0f)
            {
                // Tilt is a rolled share of TiltMax in quarter degrees, about a random level axis.
                tilt = Mathf.Round(layer.TiltMax * FinalAscentSummitScree.Roll(s, 6) * 4f) * 0.25f;
                Vector3 axis = new Vector3(FinalAscentSummitScree.Roll(s, 7) * 2f - 1f, 0f, FinalAscentSummitScree.Roll(s, 8) * 2f - 1f);
                turn = Quaternion.AngleAxis(tilt, axis.sqrMagnitude > 0.01f ? axis.normalized : Vector3.right) * turn;
            }
            if (lean > 0f) turn = Quaternion.AngleAxis(lean, leanAxis) * turn;
            // Note only reports the gap between the two grounds; it changes no placement.
            Note(c, x, z);
            // The spawner's turn is applied last, in the piece's own frame.
            turn *= from.Turn;
            bool spiny = Spiny(look);
            // Spiny urchins keep their spine components; other solid pieces flagged SafeBounce
            // keep only bouncy collision modifiers.
            bool bounce = !spiny && layer.Solid && (layer.Keep & StartKeep.SafeBounce) != 0;
            Func<Component, bool> keep = null;
            if (spiny) keep = KeepSpines;
            else if (bounce) keep = KeepBounce;
            // Copies go under a holder made once per part and named for the pass.
            GameObject made = FinalAscentSummitScree.Copy(look.Source, Holder(c, lip.Part(x, z)), c.CopyPrefix + look.Name, keep);
            // Position is moved back out of surface coordinates by the shift.
            made.transform.SetPositionAndRotation(lip.Shift + new Vector3(x, y, z), turn);
            made.transform.localScale = Vector3.one * scale;
            bool shadow = layer.Shadow && !kit.Cover && radius >= ShadeRock;
            if (shadow) c.Shadows++;
            // Shaded copies are kept only when a shadow limit asks for them.
            if (shadow && c.ShadowMost < int.MaxValue) c.Shaded.Add(made);
            // A kit material wins over the spawner's paint.
            Finish(made, kit.Material ?? from.Paint, layer.Solid, shadow);
            if (spiny) Spines(c, made);
            if (bounce) c.Bounced += FinalAscentShroomTrees.Rebounce(made, look.Name);
            // The spot joins Taken with the room it claimed, so later pieces of every kit keep
            // clear.
            c.Taken.Add(new FinalAscentExitLip.Spot { X = x, Z = z, R = room, Rock = kit.Rock });
            float height = (layer.OnPivot ? look.Low + look.Tall : look.Tall) * scale;
            // Low and High track the smallest and largest placed heights for the log.
            kit.Low = Mathf.Min(kit.Low, height);
            kit.High = Mathf.Max(kit.High, height);
            // Hash, position, scale and turn are folded at fixed precision, so the print changes
            // if any placement moves.
            c.Print = FinalAscentSummitScree.Fold(c.Print, (int)look.Hash);
            c.Print = FinalAscentSummitScree.Fold(c.Print, Mathf.RoundToInt(x * 16f));
            c.Print = FinalAscentSummitScree.Fold(c.Print, Mathf.RoundToInt(y * 16f));
            c.Print = FinalAscentSummitScree.Fold(c.Print, Mathf.RoundToInt(z * 16f));
            c.Print = FinalAscentSummitScree.Fold(c.Print, Mathf.RoundToInt(scale * 256f));
            c.Print = FinalAscentSummitScree.Fold(c.Print, Mathf.RoundToInt(yaw * 4f) + Mathf.RoundToInt((tilt + lean) * 4f) * 4096);
            return true;
        }

        static int Stands(Ctx c, float x, float z, float reach, float steep)
        {
            // Open at full reach covers back edge, camps, keep-outs and the surface's own test.
            if (!Open(c, x, z, reach)) return RefuseClear;
            FinalAscentExitLip.Surface s = c.S;
            // Pieces wider than 1.5 m also need walkable ground at 0.6 of their reach in four
            // directions.
            if (reach > 1.5f)
            {
                float d = 0.6f * reach;
                if (!s.Walkable(x + d, z) || !s.Walkable(x - d, z) || !s.Walkable(x, z + d) || !s.Walkable(x, z - d)) return RefuseClear;
            }
            if (FinalAscentExitLip.Steepness(s.Height, x, z) > steep) return RefuseSteep;
            // The lowest ground within half the reach must stand DryMargin over the water.
            if (!float.IsNaN(c.Water) && !(Bed(c, x, z, 0.5f * reach) >= c.Water + DryMargin)) return RefuseWet;
            return 0;
        }

        static bool Spiny(FinalAscentSummitScree.Look look)
        {
            // An urchin counts as spiny only when its prefab holds a collision modifier.
            return look.Name.StartsWith("Urch", StringComparison.Ordinal) && look.Source.GetComponentInChildren<CollisionModifier>(true) != null;
        }

        static bool KeepSpines(Component one)
        {
            // Filter for the copy: these components survive on a spiny copy.
            return one is CollisionModifier || one is ICollisionModifierEvent || one is DisableBasedOnRunSettings;
        }

        static bool KeepBounce(Component one)
        {
            // Only collision modifiers FinalAscentShroomTrees calls bouncy survive.
            return one is CollisionModifier mod && FinalAscentShroomTrees.Bouncy(mod);
        }

        static string Bounces(Ctx c)
        {
            if (c.Bounced <= 0) return "";
            return string.Format(", {0} bounce caps remade", c.Bounced);
        }

        static void Spines(Ctx c, GameObject made)
        {
            c.Urchins++;
            if (made.GetComponentInChildren<CollisionModifier>(true) != null) c.Spiked++;
            // A copy with its own run-setting switch is left to it; the others follow
            // UrchinSetting in custom runs.
            if (made.GetComponentInChildren<DisableBasedOnRunSettings>(true) == null && RunSettings.IsCustomRun && RunSettings.GetValue(UrchinSetting, false) == 0)
                made.SetActive(false);
        }

        static void Finish(GameObject made, Material paint, bool solid, bool shadow)
        {
            foreach (Renderer renderer in made.GetComponentsInChildren<Renderer>(true))
            {
                if (paint != null)
                {
                    // Every material slot of every renderer takes the paint.
                    Material[] mats = renderer.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = paint;
                    renderer.sharedMaterials = mats;
                }
                // Shadows are turned off on every renderer of a piece that should not cast them.
                if (!shadow) renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            // Non-solid pieces lose every collider at once.
            if (!solid)
                foreach (Collider col in made.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.DestroyImmediate(col);
        }

        static Transform Holder(Ctx c, Transform part)
        {
            Transform holder;
            // One holder per part, made on first use and kept in the pass's map.
            if (!c.Holders.TryGetValue(part, out holder))
            {
                holder = FinalAscentExitLip.Asleep(part, c.HolderName);
                c.Holders[part] = holder;
            }
            return holder;
        }

        static bool Crowded(List<FinalAscentExitLip.Spot> taken, float x, float z, float r, bool rock)
        {
            foreach (FinalAscentExitLip.Spot spot in taken)
            {
                float dx = spot.X - x;
                float dz = spot.Z - z;
                // Rock against rock may overlap a quarter of the summed radii, other pairs 15%:
                // two rocks of radius 2 need 3 m between centres.
                float gap = (rock && spot.Rock ? 0.75f : 0.85f) * (r + spot.R);
                if (dx * dx + dz * dz < gap * gap) return true;
            }
            return false;
        }

        static float GroundAt(Ctx c, float x, float z)
        {
            // With no mesh the height function alone is used.
            return Trust(c.S.Height(x, z), c.Mesh != null ? c.Mesh.Top(x, z) : float.NaN);
        }

        // The drawn ground wins unless it strays too far from the height function.
        static float Trust(float shape, float drawn)
        {
            if (float.IsNaN(drawn)) return shape;
            if (float.IsNaN(shape) || float.IsInfinity(shape)) return drawn;
            // Shape 10 and drawn 13 give 13; drawn 15 strays over MeshTrust and gives 10.
            return Mathf.Abs(drawn - shape) > MeshTrust ? shape : drawn;
        }

        // The lowest ground around the pivot.
        static float Bed(Ctx c, float x, float z, float r)
        {
            // Thirteen samples: the centre, eight at full radius and four at half radius.
            float low = GroundAt(c, x, z);
            // A radius under 5 cm samples only the centre.
            if (r < 0.05f) return low;
            for (int i = 0; i < Ring.Length; i++)
            {
                low = Lower(low, GroundAt(c, x + Ring[i].x * r, z + Ring[i].y * r));
                if (i < 4) low = Lower(low, GroundAt(c, x + Ring[i].x * 0.5f * r, z + Ring[i].y * 0.5f * r));
            }
            return low;
        }

        static float Lower(float low, float y)
        {
            // NaN or infinite samples are skipped; a NaN low takes the first real sample.
            if (float.IsNaN(y) || float.IsInfinity(y)) return low;
            if (!float.IsNaN(low) && y >= low) return low;
            return y;
        }

        static Vector3 Normal(Ctx c, float x, float z)
        {
            // Central differences 1 m either side give the slope per metre in x and z.
            float dx = (GroundAt(c, x + 1f, z) - GroundAt(c, x - 1f, z)) * 0.5f;
            float dz = (GroundAt(c, x, z + 1f) - GroundAt(c, x, z - 1f)) * 0.5f;
            // Any bad sample gives straight up.
            if (float.IsNaN(dx) || float.IsNaN(dz) || float.IsInfinity(dx) || float.IsInfinity(dz)) return Vector3.up;
            // The unnormalized normal of a height field is (−dh/dx, 1, −dh/dz).
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        // How far a flat cover's plane stands over the ground around it, capped.
        static float Hover(Ctx c, float x, float z, float centre, Vector3 normal, float r)
        {
            // A near-vertical normal or no centre height gives no hover.
            if (normal.y < 0.1f || float.IsNaN(centre)) return 0f;
            float most = 0f;
            foreach (Vector2 dir in Ring)
            {
                float dx = dir.x * r;
                float dz = dir.y * r;
                float y = GroundAt(c, x + dx, z + dz);
                if (float.IsNaN(y) || float.IsInfinity(y)) continue;
                // The plane's height at each ring point, found from the normal, minus the ground
                // there; the largest gap is kept.
                most = Mathf.Max(most, centre - (normal.x * dx + normal.z * dz) / normal.y - y);
            }
            return Mathf.Min(most, FlatHoverMost);
        }

        static float Lean(Vector3 normal, out Vector3 axis)
        {
            axis = Vector3.right;
            float slope = Mathf.Sqrt(normal.x * normal.x + normal.z * normal.z);
            // Level ground or a near-horizontal normal gives no lean.
            if (slope < 0.001f || normal.y < 0.01f) return 0f;
            // The axis lies level and at right angles to the downhill direction, so leaning about
            // it tips the top downhill.
            axis = new Vector3(normal.z / slope, 0f, -normal.x / slope);
            // Normal (0.2, 0.98, 0) gives slope 0.2 and about 11.5°; half is 5.77°, rounded to
            // 5.75.
            float degrees = Mathf.Atan(slope / normal.y) * Mathf.Rad2Deg;
            return Mathf.Round(Mathf.Min(LeanMost, LeanShare * degrees) * 4f) * 0.25f;
        }

        static void Note(Ctx c, float x, float z)
        {
            float drawn = c.Mesh != null ? c.Mesh.Top(x, z) : float.NaN;
            float shape = c.S.Height(x, z);
            if (float.IsNaN(drawn) || float.IsNaN(shape) || float.IsInfinity(shape)) return;
            // Over is the most the height function lay above the mesh, Under the most below.
            c.Over = Mathf.Max(c.Over, shape - drawn);
            c.Under = Mathf.Max(c.Under, drawn - shape);
        }

        static string Parts(List<Kit> kits)
        {
            List<string> parts = new List<string>();
            foreach (Kit kit in kits)
            {
                // A kit that wanted and placed nothing is named only when it found no template and
                // no giant.
                if (kit.Want <= 0 && kit.Placed == 0)
                {
                    if (kit.Looks.Count == 0 && kit.Giants.Count == 0) parts.Add(kit.Label + " no template");
                    continue;
                }
                StringBuilder line = new StringBuilder(kit.Label);
                line.Append(kit.Cover ? " cover " : " ").Append(kit.Placed);
                // Groves report grown against wanted groves, other kits placed against wanted.
                if (kit.Grove) line.Append(" in ").Append(kit.Grown).Append('/').Append(kit.Groups).Append(" groups");
                else line.Append('/').Append(kit.Want);
                if (kit.Placed > 0) line.Append(string.Format(" ({0:F1}-{1:F1} m)", kit.Low, kit.High));
                // Vanilla kits also report the widest scale range over their templates.
                if (kit.Vanilla && kit.Range.Count > 0)
                {
                    float low = float.MaxValue;
                    float high = 0f;
                    foreach (Vector2 range in kit.Range.Values)
                    {
                        low = Mathf.Min(low, range.x);
                        high = Mathf.Max(high, range.y);
                    }
                    line.Append(string.Format(" [scale {0:F2}-{1:F2}]", low, high));
                }
                // Refusal tallies are shown only for kits that fell short.
                if (kit.Placed < kit.Want)
                    line.Append(string.Format(" [refused: {0} clear, {1} steep, {2} crowd{3}]", kit.Clear, kit.Steep, kit.Crowd,
                        kit.Wet > 0 ? string.Format(", {0} wet", kit.Wet) : ""));
                parts.Add(line.ToString());
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "no kit";
        }

        static string CapNotes(List<Kit> kits)
        {
            List<string> giants = new List<string>();
            List<string> shrunk = new List<string>();
            foreach (Kit kit in kits)
            {
                // Notes are listed once even when several kits share a template.
                foreach (string giant in kit.Giants)
                    if (!giants.Contains(giant)) giants.Add(giant);
                foreach (string small in kit.Shrunk)
                    if (!shrunk.Contains(small)) shrunk.Add(small);
            }
            return (shrunk.Count > 0 ? ", shrunk to the size caps: " + string.Join("; ", shrunk) : "")
                + (giants.Count > 0 ? ", too big at the smallest start scale: " + string.Join("; ", giants) : "");
        }

        // One group of the shore kit: the spawners it is read from and how its pieces are drawn.
        sealed class ShoreGroup
        {
            /// <summary>
            /// Spawner names and their parents' names a spawner must match to join the group.
            /// </summary>
            internal string[] Parents, Spawners;
            internal string Kind;
            /// <summary>
            /// A radius range in metres, used instead of the scale range when RMax is above 0.
            /// </summary>
            internal float PerHa, RMin, RMax;
            internal float ScaleMin, ScaleMax, SinkMin, SinkMax, TiltMax, Foot, Crown;
            internal int GroupMin, GroupMax;
            internal float GroupReach, GroupGap;
            /// <summary>
            /// Soft groups give no shadow and no colliders; Drift groups are skipped when ShoreKit
            /// is called without drift.
            /// </summary>
            internal bool OnPivot, Soft, Drift, Spines;
            /// <summary>
            /// Kit cap that replaces the pass cap for this kind; 0 keeps the pass cap.
            /// </summary>
            internal int Cap;
            /// <summary>
            /// Slope limit that replaces the kind's default; 0 keeps the default.
            /// </summary>
            internal float Steep;
            /// <summary>
            /// Kits from this group take the lower-z of two cells unless the pass is Even.
            /// </summary>
            internal bool Front;
            internal uint Salt;
        }

        sealed class Source
        {
            internal GameObject Prefab;
            internal string Name;
            /// <summary>
            /// The spawner's turn, measured into the template and applied after each copy's own
            /// turn.
            /// </summary>
            internal Quaternion Turn;
            /// <summary>
            /// The spawner's material, used when the kit names none.
            /// </summary>
            internal Material Paint;
            /// <summary>
            /// The spawner's scale range and skew power; Fits uses them only for vanilla basalt.
            /// </summary>
            internal float ScaleLow = 1f;
            internal float ScaleHigh = 1f;
            internal float ScalePow = 1f;
        }

        sealed class Kit
        {
            internal string Label;
            internal string Kind;
            internal StartLayer Layer;
            /// <summary>
            /// Budget before the share; Count turns it into Want.
            /// </summary>
            internal float Weight;
            internal uint Salt;
            internal float RMin;
            internal float RMax;
            internal Material Material;
            /// <summary>
            /// Vanilla basalt kits keep their spawners' scale ranges and skew.
            /// </summary>
            internal bool Vanilla;
            internal int Cap;
            internal float SteepMax;
            internal bool Front;
            /// <summary>
            /// Pieces wanted after share and cap; 0 means the kit does not run.
            /// </summary>
            internal int Want;
            /// <summary>
            /// Groves wanted; set only for grove kits.
            /// </summary>
            internal int Groups;
            internal int Placed;
            internal int Grown;
            /// <summary>
            /// Refusal tallies by reason, shown in the log when a kit falls short.
            /// </summary>
            internal int Clear;
            internal int Steep;
            internal int Crowd;
            internal int Wet;
            /// <summary>
            /// Starts at the largest float so the first placed height replaces it.
            /// </summary>
            internal float Low = float.MaxValue;
            internal float High;
            internal readonly List<FinalAscentSummitScree.Look> Looks = new List<FinalAscentSummitScree.Look>();
            /// <summary>
            /// Per template, the source it came from and the scale range Fits gave it.
            /// </summary>
            internal readonly Dictionary<FinalAscentSummitScree.Look, Source> From = new Dictionary<FinalAscentSummitScree.Look, Source>();
            internal readonly Dictionary<FinalAscentSummitScree.Look, Vector2> Range = new Dictionary<FinalAscentSummitScree.Look, Vector2>();
            internal readonly List<string> Giants = new List<string>();
            internal readonly List<string> Shrunk = new List<string>();

            /// <summary>
            /// A kit with a group size over one and no spacing grows in groves.
            /// </summary>
            internal bool Grove { get { return Layer.GroupMax > 1 && Layer.Spacing <= 0f; } }
            internal bool Cover { get { return Kind == "cover"; } }
            internal bool Rock { get { return Kind == "rock"; } }
        }

        internal sealed class FillSurface
        {
            internal string Name;
            internal ChainInstance Place;
            internal ChainInstance From;
            internal Vector3 Shift;
            internal float XMin;
            internal float XMax;
            internal float ZMin;
            internal float ZMax;
            /// <summary>
            /// Ground height at x, z in surface coordinates.
            /// </summary>
            internal Func<float, float, float> Height;
            /// <summary>
            /// Whether a disc of the given radius at x, z is free; radius 0 also serves as the
            /// walkable test.
            /// </summary>
            internal Func<float, float, float, bool> Free;
            /// <summary>
            /// Every copy of the fill goes under this one holder, whose meshes are also the drawn
            /// ground.
            /// </summary>
            internal Transform Holder;
            /// <summary>
            /// Holder whose existing children are kept clear as rocks.
            /// </summary>
            internal Transform Existing;
            /// <summary>The shore kit slots the fill may use, one bit per slot of the first eight shore groups; -1 for all.</summary>
            internal int ShoreMask = -1;
            /// <summary>Per-slot weights (2 = as authored), null for none; a slot's density is scaled by its weight over 2.</summary>
            internal float[] ShoreBoost;
            /// <summary>Whether the fill carries supplies (the flat's fruit); the flat counts them for its supply gates afterwards.</summary>
            internal bool Supplies;
        }

        internal sealed class KitPass
        {
            internal FinalAscentExitLip.Surface S;
            internal ChainInstance From;
            /// <summary>
            /// Density at x, z; cells at 0 are dropped and others are drawn in proportion.
            /// </summary>
            internal Func<float, float, float> Dense;
            /// <summary>
            /// Last say on a spot, given kind, x, z and radius; false counts as a clear refusal.
            /// </summary>
            internal Func<string, float, float, float, bool> Allow;
            internal string[] Kinds;
            /// <summary>
            /// When above 0, scree is drawn at this density instead of the fixed ScreeWant.
            /// </summary>
            internal float ScreePerHa;
            internal uint Salt;
            /// <summary>
            /// Filled in by DressKit: pieces placed, shadow count and print.
            /// </summary>
            internal int Placed;
            internal int Shadows;
            internal uint Print;
            internal float Share = FillShare;
            internal float GreenShare = FillGreenShare;
            internal int[] Caps = FillCaps;
            internal int Most = MostFill;
            internal int Ceiling = MostFillCeiling;
            internal float RefHa = FillRefHa;
            internal float Tall = FillTallCap;
            internal float Wide = FillWideCap;
            internal float Shrink = FillShrink;
            internal float Water = float.NaN;
            /// <summary>
            /// When below the largest int, shaded copies are collected and thinned to this many.
            /// </summary>
            internal int ShadowMost = int.MaxValue;
            internal float Grid = Cell;
            /// <summary>
            /// Non-rock pieces whose bed lies further below the centre ground than this, times
            /// their height up to 1 m, are refused.
            /// </summary>
            internal float Drop = float.PositiveInfinity;
            internal string HolderName = LipHolder;
            internal string CopyPrefix = LipHolder + "_";
            internal readonly List<Vector2> Camps = new List<Vector2>();
            /// <summary>
            /// Holders shared with the caller; new holders made in the pass are added here.
            /// </summary>
            internal Dictionary<Transform, Transform> Holders = new Dictionary<Transform, Transform>();
        }

        sealed class Ctx
        {
            internal FinalAscentExitLip.Surface S;
            internal GameObject Root;
            internal string[] Kinds;
            internal string[] Skip;
            /// <summary>
            /// Zero means no shrinking: giants are turned away.
            /// </summary>
            internal float Shrink;
            internal Ground Mesh;
            /// <summary>
            /// Largest gaps between height function and mesh seen at placed pieces.
            /// </summary>
            internal float Over;
            internal float Under;
            internal Dictionary<StartLayer, Vector2> Radii;
            internal Dictionary<StartLayer, ShoreGroup> ShoreOf;
            internal bool FrontAll;
            /// <summary>
            /// When set, kits ignore their front bias.
            /// </summary>
            internal bool Even;
            internal Func<float, float, float> Dense;
            /// <summary>
            /// Sum of the densities of kept cells; Sums holds the running totals.
            /// </summary>
            internal float Weighted;
            internal Func<string, float, float, float, bool> Allow;
            internal int Shadows;
            internal float ScreePerHa;
            internal uint Salt;
            internal List<Source> Sources;
            /// <summary>
            /// Spots already claimed, shared with later passes through the same list.
            /// </summary>
            internal List<FinalAscentExitLip.Spot> Taken;
            internal int Placed;
            internal int Urchins;
            internal int Spiked;
            internal int Bounced;
            internal readonly List<Vector2> Fires = new List<Vector2>();
            /// <summary>
            /// Pieces must stay below this z; infinite means no back edge.
            /// </summary>
            internal float BackZ = float.PositiveInfinity;
            /// <summary>
            /// NaN means no water and no wet tests.
            /// </summary>
            internal float Water = float.NaN;
            internal float BandLow = float.NaN;
            internal float BandHigh = float.NaN;
            internal float Share = LipShare;
            internal float GreenShare = LipGreenShare;
            internal int Most = MostLip;
            internal int[] Caps = LipCaps;
            internal float Tall = TallCap;
            internal float Wide = WideCap;
            internal float AreaScale = 1f;
            internal float CapScale = 1f;
            /// <summary>
            /// Infinite means cells are not tested for slope.
            /// </summary>
            internal float CellSteep = float.PositiveInfinity;
            internal readonly List<float> Sums = new List<float>();
            internal int ShadowMost = int.MaxValue;
            internal readonly List<GameObject> Shaded = new List<GameObject>();
            internal float Grid = Cell;
            internal float Drop = float.PositiveInfinity;
            internal string HolderName = LipHolder;
            internal string CopyPrefix = LipHolder + "_";
            internal readonly List<Rect> Keep = new List<Rect>();
            internal readonly List<Vector2> Cells = new List<Vector2>();
            internal Dictionary<Transform, Transform> Holders = new Dictionary<Transform, Transform>();
            internal readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>(StringComparer.Ordinal);
            internal readonly Dictionary<GameObject, FinalAscentSummitScree.Look> Measured = new Dictionary<GameObject, FinalAscentSummitScree.Look>();
            /// <summary>
            /// The print starts from this fixed value and each Fold mixes in one number.
            /// </summary>
            internal uint Print = 2166136261u;
        }

        // The drawn terrain faces under a set of parts, bucketed on the sweep grid, for the top
        // height at a point.
        sealed class Ground
        {
            /// <summary>
            /// Tolerance that lets a point on a shared edge count as inside.
            /// </summary>
            const float Edge = 0.0001f;
            internal int Meshes;
            internal int Triangles;
            /// <summary>
            /// Vertices in surface coordinates; _faces holds three vertex indices per face.
            /// </summary>
            readonly List<Vector3> _at = new List<Vector3>();
            readonly List<int> _faces = new List<int>();
            /// <summary>
            /// Faces indexed by grid cell, keyed by Key.
            /// </summary>
            readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();

            internal static Ground Of(List<Transform> parts, Vector3 shift)
            {
                Ground ground = new Ground();
                HashSet<MeshFilter> seen = new HashSet<MeshFilter>();
                foreach (Transform part in parts)
                {
                    if (part == null) continue;
                    foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>(true))
                    {
                        Mesh mesh = filter != null ? filter.sharedMesh : null;
                        // Only readable meshes on the terrain layer count, and each filter is read
                        // once.
                        if (mesh == null || filter.gameObject.layer != FinalAscentGapFill.TerrainLayer || !mesh.isReadable || !seen.Add(filter)) continue;
                        ground.Add(mesh, filter.transform.localToWorldMatrix, shift);
                    }
                }
                return ground;
            }

            void Add(Mesh mesh, Matrix4x4 to, Vector3 shift)
            {
                int first = _at.Count;
                // All vertices are moved into surface coordinates up front.
                foreach (Vector3 vertex in mesh.vertices) _at.Add(to.MultiplyPoint3x4(vertex) - shift);
                int before = Triangles;
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    // Sub-meshes drawn other than as triangles are skipped.
                    if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                    int[] tris = mesh.GetTriangles(sub);
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        int i0 = first + tris[t];
                        int i1 = first + tris[t + 1];
                        int i2 = first + tris[t + 2];
                        Vector3 a = _at[i0];
                        Vector3 b = _at[i1];
                        Vector3 d = _at[i2];
                        Vector3 cross = Vector3.Cross(b - a, d - a);
                        // Only faces that look up enough count as ground.
                        if (cross.y <= 0.1f * cross.magnitude) continue;
                        int face = _faces.Count;
                        _faces.Add(i0);
                        _faces.Add(i1);
                        _faces.Add(i2);
                        // Each face is listed in every cell its x,z box touches.
                        int x0 = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, d.x)) / Cell);
                        int x1 = Mathf.FloorToInt(Mathf.Max(a.x, Mathf.Max(b.x, d.x)) / Cell);
                        int z0 = Mathf.FloorToInt(Mathf.Min(a.z, Mathf.Min(b.z, d.z)) / Cell);
                        int z1 = Mathf.FloorToInt(Mathf.Max(a.z, Mathf.Max(b.z, d.z)) / Cell);
                        for (int cx = x0; cx <= x1; cx++)
                        {
                            for (int cz = z0; cz <= z1; cz++)
                            {
                                long key = Key(cx, cz);
                                List<int> bucket;
                                if (!_cells.TryGetValue(key, out bucket))
                                {
                                    bucket = new List<int>();
                                    _cells[key] = bucket;
                                }
                                bucket.Add(face);
                            }
                        }
                        Triangles++;
                    }
                }
                // A mesh counts only when it added a face.
                if (Triangles > before) Meshes++;
            }

            internal float Top(float x, float z)
            {
                List<int> bucket;
                // Only faces in the point's cell are tried; no cell gives NaN.
                if (!_cells.TryGetValue(Key(Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell)), out bucket)) return float.NaN;
                float top = float.NaN;
                foreach (int face in bucket)
                {
                    Vector3 a = _at[_faces[face]];
                    Vector3 b = _at[_faces[face + 1]];
                    Vector3 d = _at[_faces[face + 2]];
                    // Barycentric weights in the x,z plane; faces seen edge-on give a near-zero
                    // determinant and are skipped.
                    float det = (b.z - d.z) * (a.x - d.x) + (d.x - b.x) * (a.z - d.z);
                    if (Mathf.Abs(det) < 1e-06f) continue;
                    float wa = ((b.z - d.z) * (x - d.x) + (d.x - b.x) * (z - d.z)) / det;
                    float wb = ((d.z - a.z) * (x - d.x) + (a.x - d.x) * (z - d.z)) / det;
                    float wd = 1f - wa - wb;
                    // Points outside the face, past the edge tolerance, are skipped.
                    if (wa < -Edge || wb < -Edge || wd < -Edge) continue;
                    float y = wa * a.y + wb * b.y + wd * d.y;
                    // Where faces overlap the highest wins.
                    if (float.IsNaN(top) || y > top) top = y;
                }
                return top;
            }

            static long Key(int x, int z)
            {
                // x fills the upper 32 bits and z the lower 32 as unsigned, so negative cells keep
                // distinct keys.
                return (long)x << 32 ^ (uint)z;
            }
        }
    }
}

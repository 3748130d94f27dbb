/*
 * Builds the height of one seeded Gloom terrain shape and holds the plain records used alongside
 * it. GloomShape turns its seed and variant into noise-driven curves: the brink line, plateau top,
 * roughness and where roughness is allowed. It also builds GloomColumn objects on demand, one per
 * x, and caches them. Each column's constructor fixes z bounds that split it into rows, then
 * derives the edge, target and fade values its rows read. Its Y method picks a height formula by
 * row index and variant, then passes the result through the side and end sinks.
 * GloomCampfireFields looks up private Campfire fields once and reports whether all of them were
 * found.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using PEAKLib.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent;

internal static partial class FinalAscentSolo
{
    internal sealed class Spec
    {
        internal int Rev = 1;
        internal bool Open;
        internal int ViewIds = -1;
        internal Vector3 ExitShift;
        internal float EdgeDrop;
        internal float EdgeAhead = 8f;
        /// <summary>
        /// The NaN defaults fail every ordered comparison and compare unequal even to themselves,
        /// so a caller has to test these with float.IsNaN rather than ==.
        /// </summary>
        internal float WallAhead = float.NaN;
        internal float WallBehind = float.NaN;
        internal float StartReach = float.NaN;
        /// <summary>
        /// The collection expression creates an empty dictionary. Only the reference is readonly;
        /// entries can still be added and changed.
        /// </summary>
        internal readonly Dictionary<ChainKind, float> DomeGaps = [];
        internal readonly Dictionary<ChainKind, float> DomeDrops = [];
        internal Vector3 NadirNext, Entry;
        internal float Start, Depth;
        internal Vector3? BoundsMin;
        internal Vector3? BoundsMax;
        internal Vector3? FineMin, FineMax;
        internal bool FirstOpen;
        internal int FirstRev = 1;
        internal Vector3? StartFront;
        internal string? StartGround;
        internal int SeamRev = 1;
    }

    /// <summary>One seeded Gloom shape: its variant, where its lake and neighbours sit, and the
    /// columns grown from it, cached by x.</summary>
    private sealed class GloomShape
    {
        /// <summary>
        /// The seed is XORed with each noise salt, so two shapes that differ only in seed get
        /// independent noise for every feature.
        /// </summary>
        internal readonly uint Seed;
        internal readonly GloomVariant Variant;
        internal readonly float Lake;
        internal readonly Vector3 ToKiln;
        internal readonly Vector3 ToNadir;
        internal readonly float Back;
        private readonly Dictionary<float, GloomColumn> _columns = new();

        internal GloomShape(uint seed, GloomVariant variant, float nextY = 0f, Vector3 toNext = default)
        {
            Seed = seed;
            Variant = variant;
            // The lake level is offset by the next island's height: with nextY 0 the lake sits at
            // 779, and BankFoot four units lower at 775.
            Lake = 779f + nextY;
            // ToKiln is set only for Cone and ToNadir only for Nadir; every other variant gets
            // zero for both, so the offset lookups in ConeTable and Join then use the table
            // unshifted.
            ToKiln = variant == GloomVariant.Cone ? toNext : Vector3.zero;
            ToNadir = variant == GloomVariant.Nadir ? toNext : Vector3.zero;
            if (variant == GloomVariant.Cone)
            {
                // For a cone, Back is the farthest cone end over all lip columns plus 12. ConeEnd
                // already adds 4, so Back lies 16 past the deepest table entry plus the kiln
                // offset.
                float farthest = float.MinValue;
                foreach (float x in GloomLipXs())
                {
                    farthest = Mathf.Max(farthest, ConeEnd(x));
                }
                Back = farthest + 12f;
                return;
            }
            // Sloped variants end at GloomEdgeAhead past the fire, Nadir at 20 past it, and the
            // rest (Last) at GloomLastEdge past it.
            Back = GloomFire.z + (Sloped ? GloomEdgeAhead : variant == GloomVariant.Nadir ? 20f : GloomLastEdge);
        }

        /// <summary>
        /// Only Last differs from Back: it dresses 11 units past its own edge line, GloomFire.z +
        /// GloomLastEdge + 5 + 6.
        /// </summary>
        internal float DressBack => Variant != GloomVariant.Last ? Back : GloomFire.z + GloomLastEdge + 5f + 6f;

        /// <summary>
        /// The array's length becomes the row count of every column built from this shape. Bank and
        /// Talus share one row layout, and Last and Nadir fall through to the break rows.
        /// </summary>
        internal int[] Rows => Variant switch
        {
            GloomVariant.Bank or GloomVariant.Talus => GloomBankRows,
            GloomVariant.Slope => GloomSlopeRows,
            GloomVariant.Cone => GloomConeRows,
            _ => GloomBreakRows,
        };

        internal bool Sloped => Variant == GloomVariant.Slope || Variant == GloomVariant.Bank || Variant == GloomVariant.Talus;

        internal bool LaysBank => Variant == GloomVariant.Bank || Variant == GloomVariant.Talus;

        internal float ConeEnd(float x) => ConeTable(GloomConeBack, x) + 4f;

        internal float ConeTable(short[] table, float x)
        {
            // Indexes the table in 4-unit steps of x, measured from the kiln-shifted origin. For
            // example, an offset of 10 floors to index 2. Offsets before the start or past the end
            // clamp to the first or last entry, so any x is valid.
            int index = Mathf.Clamp(Mathf.FloorToInt((x - ToKiln.x - GloomConeX0) / 4f), 0, table.Length - 1);
            return table[index] + ToKiln.z;
        }

        internal float BankFoot => Lake - 4f;

        internal float Join(float x, out float zFront, out float yFront, out float zEnd, out float yEnd)
            => IslandJoinLip(ToNadir, x, out zFront, out yFront, out zEnd, out yEnd);

        internal float Brink(float x, out float bite, out float shore)
        {
            // The bite feeds a ridged-noise value into Smooth, shifted by 0.6 and scaled by 0.4.
            // The result both cuts the brink back by 2 × bite and is added to the break drop in
            // the Nadir column.
            bite = FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(x / 23f, 2.9f, Seed ^ GloomBrinkSalt ^ 3u) - 0.6f) / 0.4f);
            // The Nadir brink is the sea brink for the neighbour offset plus three noise octaves
            // weighted 0.6, 0.3 and 0.1, scaled by 3.5.
            return SeaBrink(ToNadir, out shore)
                + 3.5f * (0.6f * Signed(x / CalderaGullyWave, 1.3f, GloomBrinkSalt)
                    + 0.3f * Signed(x / 9f, 3.7f, CalderaBrinkSalt)
                    + 0.1f * Signed(x / 4.1f, 5.3f, 45594u))
                - 2f * bite;
        }

        internal float LastBrink(float x, out float bite)
        {
            // open falls as the seat share rises, and it scales both the bite and the whole wavy
            // term. nose blends from the free wave to the rounded outline around the fire.
            float open = 1f - GloomSeatShare(x);
            float nose = GloomNoseShare(x);
            bite = open * (1f - nose) * FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(x / 23f, 2.9f, Seed ^ GloomLastSalt ^ 3u) - 0.6f) / 0.4f);
            float fine = 5f * (0.3f * Signed(x / 9f, 3.7f, 6742u) + 0.1f * Signed(x / 4.1f, 5.3f, 6736u));
            float wave = 3f * Signed(x / CalderaGullyWave, 1.3f, GloomLastSalt) + fine + 6f * Signed(x / CitadelAfterCitadel, 7.7f, 6751u);
            // The second noise coordinate of the ring jitter switches at the fire's x, using 0.5
            // on the left and GloomRelief on the right, so the two sides of the ring vary
            // independently.
            float ring = GloomNoseRing + 0.5f * Signed(x < GloomFire.x ? 0.5f : GloomRelief, 3.1f, 6747u);
            float dx = x - GloomFire.x;
            // A circle of radius ring around the fire's x: with ring 20 and dx 12 the chord is
            // sqrt(400 − 144) = 16, less GloomLastEdge. Past |dx| > ring the root clamps to zero,
            // and the result is floored at −8.
            float round = Mathf.Max(Mathf.Sqrt(Mathf.Max(ring * ring - dx * dx, 0f)) - GloomLastEdge, -8f) + 0.5f * (fine - 1f);
            return GloomFire.z + GloomLastEdge + open * Mathf.Lerp(wave, round, nose) - 2f * bite;
        }

        internal float EndShare(float x, float z) => EndShare(x, z, out _);

        /// <summary>How far the side ends of the last shape sink at (x, z), stepped into
        /// terraces; <paramref name="over"/> is how far past the sink's run the point lies.</summary>
        internal float EndShare(float x, float z, out float over)
        {
            over = 0f;
            // The shape is split at x = 8. Left points measure reach from GloomEndLeft and right
            // points from GloomEndRight, and each side gets its own salt.
            bool left = x < 8f;
            // Reach is positive only past the end line by more than 1.5. Anything closer returns
            // zero with over left at zero.
            float reach = (left ? GloomEndLeft - x : x - GloomEndRight) - 1.5f;
            if (reach <= 0f)
            {
                return 0f;
            }
            uint salt = Seed ^ GloomEndSinkSalt ^ (uint)(left ? 1 : 2);
            // The noise wobbles where the sink starts along z by up to 10 units, so the sink
            // begins only where reach beats this wobble.
            float sink = reach - 10f * (0.75f * FinalAscentSummitScree.Noise(z / CalderaButtressWave, 1.9f, salt)
                + 0.25f * FinalAscentSummitScree.Noise(z / 7f, 6.3f, salt ^ 16u));
            if (sink <= 0f)
            {
                return 0f;
            }
            float run = GloomEndRun + 6f * FinalAscentExitLip.Signed(z / 23f, 4.4f, salt ^ 4u);
            // over records how far the sink extends beyond the noisy run. End lowers the floor by
            // 1.5 × over, so points far outside keep getting lower.
            over = Mathf.Max(0f, sink - run);
            float share = FinalAscentExitLip.Smooth(sink / run);
            float shift = 0.5f * FinalAscentExitLip.Signed(z / 29f, 2.6f, salt ^ 8u);
            // Quantises the share into three terrace steps with a z-dependent phase shift, then
            // maps the result back to the 0–1 scale.
            float stepped = (FinalAscentExitLip.Terrace(share * 3f + shift, 0.6f) - shift) / 3f;
            // The terrace pull is weighted by Smooth of share/0.1 and (1 − share)/0.1, tying it to
            // the share's distance from each end. The final value is clamped to 0–1.
            float blend = FinalAscentExitLip.Smooth(share / 0.1f) * FinalAscentExitLip.Smooth((1f - share) / 0.1f);
            return Mathf.Clamp01(share + (stepped - share) * blend);
        }

        internal GloomColumn Column(float x)
        {
            // The cache is keyed on the exact float x, so only repeat calls with a bit-identical x
            // reuse a column; any other value builds and stores a new one.
            if (!_columns.TryGetValue(x, out GloomColumn column))
            {
                column = new GloomColumn(this, x);
                _columns[x] = column;
            }
            return column;
        }

        internal float[] Columns()
        {
            if (Variant != GloomVariant.Last)
            {
                // Every variant except Last uses the shared lip columns. Last lays its own
                // GloomLastColumns columns 2 units apart, starting at GloomLastX0.
                return GloomLipXs();
            }
            float[] xs = new float[GloomLastColumns];
            for (int i = 0; i < xs.Length; i++)
            {
                xs[i] = GloomLastX0 + i * 2f;
            }
            return xs;
        }

        internal float Height(float x, float z) => Column(x).At(z);

        internal float Signed(float x, float z, uint salt) => FinalAscentExitLip.Signed(x, z, Seed ^ salt);

        internal float ShelfEnd(float x) => GloomShelf + 3f * FinalAscentSummitScree.Noise(x / 23f, 0.8f, Seed ^ GloomShelfSalt);

        internal float CrestAt(float x) => GloomCrest + 4f * Signed(x / 37f, 0.4f, GloomCrestSalt);

        /// <summary>The plateau height at (x, z), flattened down to the fire's seat around the fire.</summary>
        internal float Top(float x, float z)
        {
            float plateau = GloomPlateau
                + GloomRelief * (2f * FinalAscentSummitScree.Noise(x / 60f, z / 60f, Seed) - 1f)
                + GloomReliefFine * Signed(x / 13f, z / 13f, GloomFineSalt);
            // The seat runs linearly from the statue floor height to the fire height as x goes
            // from the statue's x to the fire's x. It is clamped outside that span and set 12
            // below.
            float seat = Mathf.Lerp(GloomStatueFloor.y, GloomFire.y,
                Mathf.Clamp01((x - GloomStatueFloor.x) / (GloomFire.x - GloomStatueFloor.x))) - 12f;
            float distance = new Vector2(x - GloomFire.x, z - GloomFire.z).magnitude;
            // The flat weight takes its input from the distance to the fire, less 18, over an
            // 8-unit span, so it depends only on the horizontal distance from the fire.
            float flat = 1f - FinalAscentExitLip.Smooth((distance - 18f) / 8f);
            if (!Sloped)
            {
                // Non-sloped shapes also flatten a band behind the fire, within about 16 units of
                // its x and starting 2 units past its z. The larger of the two weights wins.
                float behind = (1f - FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 16f) / 6f))
                    * FinalAscentExitLip.Smooth((z - GloomFire.z - 2f) / 4f);
                flat = Mathf.Max(flat, behind);
            }
            return Mathf.Lerp(plateau, seat, flat);
        }

        /// <summary>Swells, knolls, roots and grain laid over the plateau.</summary>
        internal float Rough(float x, float z)
        {
            // Swell and knolls are summed, terraced in 1.8-unit steps, and then the roots and fine
            // grain are added unstepped on top.
            float swell = GloomSwell * Signed(x / GloomEndRun, z / CalderaGullyWave, GloomSwellSalt) + 1.5f * Signed(x / 15f, z / 12f, 24083u);
            float mounds = FinalAscentExitLip.Knolls(x, z, Seed ^ GloomMoundSalt, 13f, -0.35f, GloomMoundHigh, 0.15f);
            float stepped = FinalAscentExitLip.Terrace((swell + mounds) / 1.8f, 0.5f) * 1.8f;
            // Rotates (x, z) by the unit vector (0.8, 0.6), so the root ridges run diagonally.
            // along and across stay perpendicular and keep the same scale.
            float along = 0.8f * x + 0.6f * z;
            float across = 0.8f * z - 0.6f * x;
            float roots = 0.9f * FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(along / CalderaPlateX, across / 26f, Seed ^ GloomRootSalt) - CalderaLedgeShow) / 0.55f)
                + 0.6f * FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(across / 10f, along / GloomNoseReach, Seed ^ GloomRootSalt ^ 1u) - CalderaLedgeShow) / 0.55f);
            return stepped + roots + GloomGrain * Signed(x / 3.5f, z / 3.5f, 38579u);
        }

        /// <summary>How much roughness is allowed at (x, z): none on the path or by the fire.</summary>
        internal float Wild(float x, float z)
        {
            GloomPath(z, out float pathX, out float pathWidth, out _);
            float toFire = FinalAscentExitLip.Smooth((z - GloomFire.z) / 8f);
            // Past the fire's z, the path centre slides toward the fire's x by the same toFire
            // weight that widens the clear half-width toward 14 (sloped) or 18.
            pathX = Mathf.Lerp(pathX, GloomFire.x, toFire);
            // Each side of the path gets its own salt, so the clear band's edge wobbles
            // independently on left and right.
            uint salt = Seed ^ GloomWildSalt ^ (uint)(x < pathX ? 1 : 2);
            float half = Mathf.Lerp(pathWidth - 2f, Sloped ? 14f : 18f, toFire)
                + 3f * FinalAscentSummitScree.Noise(z / 29f, 3.3f, salt)
                + 2f * FinalAscentSummitScree.Noise(z / CalderaPlateX, 5.1f, salt ^ 16u);
            float offPath = FinalAscentExitLip.Smooth((Mathf.Abs(x - pathX) - half) / 12f);
            float ring = 18f + 5f * FinalAscentSummitScree.Noise(x / 13f, z / 13f, Seed ^ GloomWildSalt ^ 32u);
            float offFire = FinalAscentExitLip.Smooth((new Vector2(x - GloomFire.x, z - GloomFire.z).magnitude - ring) / 12f);
            // Roughness needs both off-path and off-fire weights; within about 30 of the fire's x
            // it is further scaled down toward GloomReliefFine.
            return offPath * offFire * Mathf.Lerp(GloomReliefFine, 1f, FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 30f) / KilnStart));
        }
    }

    /// <summary>One x column of a Gloom shape: the bounds of its rows and the height along them.</summary>
    private sealed class GloomColumn : FinalAscentExitLip.Column
    {
        private readonly GloomShape _shape;
        private readonly float _side;
        private readonly float _band;
        private readonly float _plateauEnd;
        private readonly float _edge;
        private readonly float _bankBand;
        private readonly float _bankK;
        private readonly float _foot;
        private readonly float _join;
        private readonly float _target;
        private readonly float _joinEnd;
        private readonly float _breakDrop;
        private readonly float _shore;
        private readonly float _edgeZ;
        private readonly float _fadeRun;
        private readonly float _roll;

        /// <summary>
        /// The base is sized by the variant's row count. The constructor fills Bound[0..2] for
        /// every variant, then the rest by variant, and the later steps read Bound[3..5].
        /// </summary>
        internal GloomColumn(GloomShape shape, float x) : base(x, shape.Rows.Length)
        {
            _shape = shape;
            // _side takes its input from how far x lies beyond 132 units from x = 8. Side uses it
            // to pull the outer columns down to GloomSideLow.
            _side = FinalAscentExitLip.Smooth((Mathf.Abs(x - 8f) - 132f) / 20f);
            _band = 0.5f * shape.Signed(x / KilnDepth, 0.6f, GloomBandSalt);
            // The sloped break line sits 30 below the fire, 12 for the seat plus 18; sloped shapes
            // add rim noise to it further down.
            _edge = GloomFire.y - 12f - 18f;
            Bound[0] = GloomFront;
            Bound[1] = shape.ShelfEnd(x);
            Bound[2] = shape.CrestAt(x);
            float rim = FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 16f) / 16f);
            bool cone = shape.Variant == GloomVariant.Cone;
            if (cone)
            {
                Bound[4] = shape.ConeEnd(x);
                // Splits the cone span between the crest and the cone end in proportion to the two
                // row counts. For example, counts 3 and 1 place Bound[3] three quarters of the way
                // along.
                Bound[3] = Bound[2] + (Bound[4] - Bound[2]) * GloomConeRows[2] / (GloomConeRows[2] + GloomConeRows[3]);
                Bound[5] = Bound[4] + 12f;
            }
            else if (shape.Sloped)
            {
                Bound[3] = GloomFire.z + 16f + rim * 7f * (GloomReliefFine * FinalAscentSummitScree.Noise(x / 23f, 6.3f, shape.Seed ^ GloomEndSalt)
                    + 0.3f * FinalAscentSummitScree.Noise(x / 8f, 2.1f, shape.Seed ^ GloomEndSalt ^ 1u));
                Bound[4] = shape.Back;
            }
            else if (shape.Variant == GloomVariant.Nadir)
            {
                // The join share blends every Nadir bound and target from the brink toward the
                // bridge's front and end points.
                _join = shape.Join(x, out float frontZ, out float frontY, out float endZ, out _joinEnd);
                float brink = shape.Brink(x, out float bite, out _shore);
                // The drop below the joined front is 1.8 times how far the front lies under the
                // plateau, clamped to 8–24. A gap of 5 gives 9, and a gap of 20 gives 24.
                float drop = Mathf.Min(24f, Mathf.Max(8f, 1.8f * (GloomPlateau - frontY)));
                float lip = 7f + 2f * shape.Signed(x / 17f, 5.9f, 45599u);
                Bound[3] = Mathf.Lerp(brink - lip, frontZ - drop, _join);
                Bound[4] = Mathf.Lerp(brink, frontZ, _join);
                Bound[5] = Mathf.Lerp(brink + 20f + 5f * shape.Signed(x / 33f, 0.9f, 45593u), endZ, _join);
                _target = frontY;
                _breakDrop = 40f + 8f * shape.Signed(x / 41f, 2.2f, 45592u) + bite;
                _bankBand = 0.5f * shape.Signed(x / 23f, 3.1f, GloomBankSalt);
                _bankK = 0.55f + 0.3f * FinalAscentSummitScree.Noise(x / 17f, 4.2f, shape.Seed ^ GloomBankSalt);
            }
            else
            {
                // Last uses the cap share as its join, which shortens the fall behind the brink
                // from about 20 down to about 7.
                _join = GloomCapShare(x);
                float brink = shape.LastBrink(x, out float bite);
                float nose = (1f - GloomSeatShare(x)) * GloomNoseShare(x);
                // Where the nose weight is high, the lip row stretches back GloomNoseRun from the
                // brink instead of the usual 7 ± 2.
                Bound[3] = brink - Mathf.Lerp(7f + 2f * shape.Signed(x / 17f, 5.9f, 6741u), GloomNoseRun, nose);
                Bound[4] = brink;
                float fall = 20f + 5f * shape.Signed(x / 33f, 0.9f, 6739u) + 6f * shape.Signed(x / 71f, 2.9f, 6749u);
                Bound[5] = brink + Mathf.Lerp(fall, 7f + 1.5f * shape.Signed(x / 5.3f, 4.4f, 6748u), _join);
                _breakDrop = 40f + 8f * shape.Signed(x / 41f, 2.2f, 6738u) + bite;
                _bankBand = 0.5f * shape.Signed(x / 23f, 3.1f, GloomBankSalt);
                _bankK = 0.55f + 0.3f * FinalAscentSummitScree.Noise(x / 17f, 4.2f, shape.Seed ^ GloomBankSalt);
            }
            if (shape.Sloped)
            {
                float extra = shape.Variant == GloomVariant.Slope || shape.Variant == GloomVariant.Talus
                    ? 0.5f * shape.Signed(x / 9f, 4.9f, GloomBankSalt)
                    : 0f;
                // Sloped edges are jittered only away from the fire (rim). Slope and Talus add a
                // finer second octave, while Bank does not.
                Bound[4] += 4f * rim * (shape.Signed(x / CalderaGullyWave, 1.7f, GloomBankEdgeSalt) + extra);
                _edge += 1.5f * rim * shape.Signed(x / CalderaButtressWave, GloomBands, GloomBankEdgeSalt);
            }
            if (shape.Variant == GloomVariant.Bank)
            {
                // Bank reassigns the bank band and terrace factor and sets the foot at the lake
                // level less 4, so its last row falls from the edge to there.
                Bound[5] = Bound[4] + 26f + 5f * shape.Signed(x / 33f, 0.9f, GloomBankSalt);
                _bankBand = 0.5f * shape.Signed(x / 23f, 3.1f, GloomBankSalt);
                _bankK = 0.55f + 0.3f * FinalAscentSummitScree.Noise(x / 17f, 4.2f, shape.Seed ^ GloomBankSalt);
                _foot = shape.BankFoot;
            }
            else if (shape.Variant == GloomVariant.Talus)
            {
                // Talus takes both the length of its tail and how far it falls from
                // GloomTalusTail, so its foot sits below the edge by that fall instead of at the
                // lake.
                GloomTalusTail(shape, x, out float tail, out float fall);
                Bound[5] = Bound[4] + tail;
                _bankBand = 0.5f * shape.Signed(x / 23f, 3.1f, GloomTalusTailSalt);
                _bankK = 0.55f + 0.3f * FinalAscentSummitScree.Noise(x / 17f, 4.2f, shape.Seed ^ GloomTalusTailSalt);
                _foot = _edge - fall;
            }
            // Order runs after every bound is set and before the edge, fade and plateau values
            // below read Bound, so those reads see the bounds as Order leaves them.
            Order();
            if (cone)
            {
                _edgeZ = Bound[5];
                // For a cone the roughness fades over the last row, from the cone end to the
                // cone's rim. The run is 60% of that row's length, never below 4: a 5-unit row
                // gives 4, not 3.
                _fadeRun = Mathf.Max(0.6f * (Bound[5] - Bound[4]), 4f);
                _plateauEnd = shape.Top(x, Bound[4]);
                return;
            }
            _edgeZ = Bound[4];
            _fadeRun = Mathf.Max(0.6f * (Bound[4] - Bound[3]), 4f);
            float plateau = shape.Top(x, Bound[3]);
            // Last takes the raw plateau height here because its sides are handled by End; the
            // other variants pass it through Side first.
            _plateauEnd = shape.Variant == GloomVariant.Last ? plateau : Side(plateau, Bound[3]);
            if (shape.Variant == GloomVariant.Nadir)
            {
                float dip = 0.6f + 1.8f * FinalAscentSummitScree.Noise(x / 13f, 6.1f, shape.Seed ^ GloomBrinkSalt ^ 6u);
                // The Nadir target ranges from a dip below the lower of the plateau end and the
                // shore (no join) to the bridge front height (full join).
                _target = Mathf.Lerp(Mathf.Min(_plateauEnd, _shore) - dip, _target, _join);
                return;
            }
            if (shape.Variant == GloomVariant.Last)
            {
                float water = FinalAscentSummitScree.Noise(x / GloomWaterScale, 5.7f, shape.Seed ^ GloomLastSalt ^ 9u);
                float nose = GloomNoseShare(x);
                float dip = 0.6f + 1.8f * FinalAscentSummitScree.Noise(x / 13f, 6.1f, shape.Seed ^ GloomLastSalt ^ 6u)
                    + (1f - nose) * 3f * FinalAscentExitLip.Smooth((water - GloomGrain) / 0.4f)
                    + 1.2f * nose;
                // _roll stays low within about 9 units of the fire's x, so the dip and the small
                // wobble of the Last target hold back near the fire.
                _roll = FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 9f) / 10f);
                _target = _plateauEnd - dip * _roll + 0.48000002f * shape.Signed(x / 4.3f, 2.2f, 6746u) * _roll;
            }
        }

        internal override float Y(int k, float t)
        {
            // t runs 0–1 across row k, and z is interpolated linearly between that row's two
            // bounds.
            float z = Bound[k] + (Bound[k + 1] - Bound[k]) * t;
            float y;
            switch (k)
            {
                case 0:
                    y = GloomFoot(X, z);
                    break;
                case 1:
                    y = Bank(t, z);
                    break;
                case 2:
                    y = TopAt(z);
                    break;
                case 3:
                    if (_shape.Variant == GloomVariant.Cone)
                    {
                        y = TopAt(z);
                    }
                    else if (_shape.Variant == GloomVariant.Nadir)
                    {
                        y = _plateauEnd + (_target - _plateauEnd) * FinalAscentExitLip.Smooth(t) + Lift(z);
                    }
                    else if (_shape.Variant == GloomVariant.Last)
                    {
                        // The 4t(1 − t) factor is zero at both ends of the row and 1 at its
                        // middle, so the grain never shifts the row's end heights.
                        y = _plateauEnd + (_target - _plateauEnd) * FinalAscentExitLip.Smooth(t) + Lift(z)
                            + 0.8f * _shape.Signed(X / 6f, z / 6f, 38580u) * _roll * 4f * t * (1f - t);
                    }
                    else
                    {
                        float rim = FinalAscentExitLip.Smooth((Mathf.Abs(X - GloomFire.x) - 16f) / 16f);
                        y = _plateauEnd + (_edge - _plateauEnd) * FinalAscentExitLip.Smooth(t)
                            + 0.8f * _shape.Signed(X / 6f, z / 6f, GloomGrainSalt) * rim * 4f * t * (1f - t)
                            + Lift(z);
                    }
                    break;
                case 4 when _shape.Variant == GloomVariant.Cone:
                    // The cone's last row falls by up to 14 below the plateau end as t crosses the
                    // row.
                    y = _plateauEnd + Lift(z) - 14f * FinalAscentExitLip.Smooth(t);
                    break;
                case 4 when _shape.Variant == GloomVariant.Last:
                    y = _target - _breakDrop * BankShare(t);
                    break;
                case 4 when _shape.Variant == GloomVariant.Nadir:
                    // Unjoined Nadir columns fall off as a stepped bank; fully joined ones run
                    // straight from the target to the bridge end height.
                    y = Mathf.Lerp(_target - _breakDrop * BankShare(t), _target + (_joinEnd - _target) * t, _join);
                    break;
                default:
                    // Bank, Talus and any other variant reaching here fall from the break edge to
                    // _foot along the stepped bank curve.
                    y = _edge - (_edge - _foot) * BankShare(t);
                    break;
            }
            // Side is applied first and End second, so the end sink works on heights the side pull
            // has already lowered.
            return End(Side(y, z), z);
        }

        /// <summary>Lowers the far sides of the column toward the side floor.</summary>
        private float Side(float y, float z)
        {
            // The side pull fades out past the crest over 30 units, so outer columns are pulled
            // down mainly in the front rows.
            float share = _side * (1f - FinalAscentExitLip.Smooth((z - Bound[2]) / 30f));
            return share > 0f ? y + (GloomSideLow - y) * share : y;
        }

        /// <summary>Sinks the side ends of the last shape.</summary>
        private float End(float y, float z)
        {
            if (_shape.Variant != GloomVariant.Last)
            {
                return y;
            }
            // Points beyond the brink use the brink's z for the sink, so the share stops changing
            // behind Bound[4].
            float clamped = Mathf.Min(z, Bound[4]);
            float share = _shape.EndShare(X, clamped, out float over);
            if (share <= 0f)
            {
                return y;
            }
            float nearCrest = 1f - FinalAscentExitLip.Smooth((clamped - GloomCrest - 4f) / 30f);
            float low = Mathf.Lerp(GloomEndLow + 6f * _shape.Signed(clamped / 13f, X < 8f ? 7.3f : 9.1f, 59381u) - 1.5f * over, GloomSideLow, nearCrest);
            // The sink only lowers: heights already at or under the floor are returned unchanged.
            return y > low ? y + (low - y) * share : y;
        }

        private float EndShare(float z) => _shape.EndShare(X, Mathf.Min(z, Bound[4]));

        private float TopAt(float z) => _shape.Top(X, z) + Lift(z);

        private float Lift(float z)
        {
            float wild = _shape.Wild(X, z) * FinalAscentExitLip.Smooth((_edgeZ - z) / _fadeRun);
            float lift = wild > 0f ? wild * _shape.Rough(X, z) : 0f;
            if (_shape.Variant != GloomVariant.Cone)
            {
                return lift;
            }
            // Cone roughness is capped at 6 plus the distance still left to the cone end; for
            // example, z 3 units before Bound[4] allows at most 9.
            return Mathf.Min(lift, 6f + Mathf.Max(0f, Bound[4] - z));
        }

        internal override float Push(int k, float t, float z, float y)
        {
            if (k == 4 && Breaks)
            {
                bool last = _shape.Variant == GloomVariant.Last;
                // For Last, the join's damping of the bluff fades out between t 0.3 and 0.6, so
                // plates come back deeper in that row even on joined columns.
                float join = last ? _join * (1f - FinalAscentExitLip.Smooth((t - 0.3f) / 0.3f)) : _join;
                // Plates and gullies appear only on the breaking row, scaled down near its start
                // by CalderaBluffAt and within 0.15 of its end, and removed where the column
                // joins.
                float share = FinalAscentExitLip.Smooth(t / CalderaBluffAt) * FinalAscentExitLip.Smooth((1f - t) / 0.15f)
                    * (1f - join) * (last ? 1f - EndShare(z) : 1f);
                if (share <= 0f)
                {
                    return 0f;
                }
                return share * (FinalAscentExitLip.Plate(X, y, _shape.Seed ^ GloomBankPlateSalt, 12f, 9f, 2f, 0.18f, CalderaPlateSeam)
                    + 1.6f * _shape.Signed(X / 9f, y / GloomNoseReach, GloomBankGullySalt));
            }
            // Outside the breaking row, only row 1, the bank up from the foot, gets pushed; every
            // other row returns 0.
            if (k != 1)
            {
                return 0f;
            }
            // Bench plates are held off the path and, on Last, off the sunk ends, and scaled by t
            // near both ends of the bank.
            float bench = FinalAscentExitLip.Smooth(t / 0.15f) * FinalAscentExitLip.Smooth((1f - t) / 0.2f)
                * (1f - GloomPathShare(X, z))
                * (_shape.Variant == GloomVariant.Last ? 1f - EndShare(z) : 1f);
            if (bench <= 0f)
            {
                return 0f;
            }
            return bench * FinalAscentExitLip.Plate(X, y, _shape.Seed ^ GloomPlateSalt, 9f, 5f, 1.2f, 0.1f, 0.1f);
        }

        /// <summary>
        /// The breaking row returns a span of 0.06 and every other row returns 0.
        /// </summary>
        internal override float NormalSpan(int k) => k == 4 && Breaks ? 0.06f : 0f;

        private bool Breaks => _shape.LaysBank || _shape.Variant == GloomVariant.Nadir || _shape.Variant == GloomVariant.Last;

        private float BankShare(float t)
        {
            float share = FinalAscentExitLip.Smooth(t);
            // Three terrace steps are laid over the smoothed share, with the column's band offset
            // as phase and _bankK passed to Terrace as its second argument.
            float stepped = (FinalAscentExitLip.Terrace(share * 3f + _bankBand, _bankK) - _bankBand) / 3f;
            float blend = FinalAscentExitLip.Smooth(t / 0.1f) * FinalAscentExitLip.Smooth((1f - t) / 0.1f);
            return share + (stepped - share) * blend;
        }

        private float Bank(float t, float z)
        {
            float foot = GloomFoot(X, z);
            // The top takes its lift at the crest bound, not at z, so the bank meets the row above
            // with the same roughness offset.
            float top = _shape.Top(X, z) + Lift(Bound[2]);
            float path = GloomPathShare(X, z);
            // The rise bulges above a straight line while keeping both ends: t = 0 gives 0, t = 1
            // gives 1, and t = 0.5 gives 0.575.
            float rise = t * (1.3f - 0.3f * t);
            float stepped = (FinalAscentExitLip.Terrace(rise * GloomBands + _band, 0.75f) - _band) / GloomBands;
            float blend = FinalAscentExitLip.Smooth(t / 0.1f) * FinalAscentExitLip.Smooth((1f - t) / 0.15f) * (1f - path);
            float share = rise + (stepped - rise) * blend;
            // The lump term is scaled by 4t(1 − t) and by how far the point is from the path, so
            // it is zero at both ends of the bank and on the path.
            return foot + (top - foot) * share + 1.6f * _shape.Signed(X / 7f, z / 7f, GloomLumpSalt) * 4f * t * (1f - t) * (1f - path);
        }
    }

    private static class GloomCampfireFields
    {
        internal static AccessTools.FieldRef<Campfire, Renderer>? MainRenderer;
        internal static AccessTools.FieldRef<Campfire, float>? StartRate;
        internal static AccessTools.FieldRef<Campfire, Vector2>? StartSize;
        private static bool _tried;

        /// <summary>The campfire look fields, looked up once. A missing field is reported once
        /// and leaves lone fires as they were.</summary>
        internal static bool Ready()
        {
            // The lookup runs only on the first call; later calls just report the stored result,
            // so a failure is logged once.
            if (!_tried)
            {
                _tried = true;
                try
                {
                    MainRenderer = AccessTools.FieldRefAccess<Campfire, Renderer>("mainRenderer");
                    StartRate = AccessTools.FieldRefAccess<Campfire, float>("startRot");
                    StartSize = AccessTools.FieldRefAccess<Campfire, Vector2>("startSize");
                }
                catch (System.Exception x)
                {
                    // A failure on any one name clears all three refs, so Ready returns true only
                    // when every field was found.
                    MainRenderer = null;
                    StartRate = null;
                    StartSize = null;
                    Plugin.Log.LogWarning("[FinalAscent] Solo Gloom: Campfire look fields not found (" + x.Message + ") - lone Gloom fires keep the pyre.");
                }
            }
            return MainRenderer != null && StartRate != null && StartSize != null;
        }
    }

    private enum CalderaTail
    {
        Cliff,
        Ramp,
        Apron,
        Nadir,
    }

    /// <summary>Which kind of Gloom shape is built.</summary>
    private enum GloomVariant
    {
        Slope,
        Last,
        Nadir,
        Bank,
        Cone,
        Talus,
    }

    internal sealed class KilnFallRules
    {
        internal Transform? Own;
        internal float Lake;
        internal bool Start;
        internal Vector3 Low, High;
        internal bool Apron;
        internal FinalAscentKilnBridge.Deck? Bridge;
        internal Vector3 Shift;
    }

    private sealed class Shield
    {
        internal string? Label;
        internal int Own;
        internal readonly List<Collider> Solid = [];
    }
}

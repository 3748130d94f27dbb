/*
 * Builds terrain heights for a gloom area around a campfire from seeded noise. GloomShape supplies
 * the height fields over (x, z): the plateau top, rough lift, wild weight, brink and end shares.
 * GloomColumn caches one column per x, splits it along z into bands at Bound[0..5], and evaluates
 * the height band by band. Its constructor must run fully before Y, Push or NormalSpan are used,
 * because each reads fields the constructor fixes per variant. Small helpers bind Campfire fields
 * by reflection and hold kiln-fall and shield data.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentSolo
    {
        private sealed partial class GloomShape
        {
            internal float Join(float x, out float zFront, out float yFront, out float zEnd, out float yEnd)
            {
                // Delegates to IslandJoinLip with this shape's ToNadir setting; the return value
                // is used by the column as the join weight that blends brink bounds toward join
                // bounds.
                return IslandJoinLip(ToNadir, x, out zFront, out yFront, out zEnd, out yEnd);
            }

            internal float Brink(float x, out float bite, out float shore)
            {
                // Remaps ridged noise so that 0.6 maps to 0 and 1.0 maps to 1 before smoothing, so
                // only the ridge crests bite into the brink.
                bite = FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(x / 23f, 2.9f, Seed ^ GloomBrinkSalt ^ 3u) - 0.6f) / 0.4f);
                float brink = SeaBrink(ToNadir, out shore);
                // The three octave weights 0.6, 0.3 and 0.1 add to 1, so the 3.5 factor below sets
                // the overall wave amplitude.
                float wave = 0.6f * Signed(x / CalderaGullyWave, 1.3f, GloomBrinkSalt)
                    + 0.3f * Signed(x / 9f, 3.7f, CalderaBrinkSalt)
                    + 0.1f * Signed(x / 4.1f, 5.3f, 45594u);
                return brink + 3.5f * wave - 2f * bite;
            }

            internal float LastBrink(float x, out float bite)
            {
                // Away from the seat (open near 1) the brink wanders; where the seat share reaches
                // 1 the offset collapses and the brink sits at GloomFire.z + 21 minus the bite
                // term.
                float open = 1f - GloomSeatShare(x);
                float nose = GloomNoseShare(x);
                bite = open * (1f - nose) * FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(x / 23f, 2.9f, Seed ^ GloomLastSalt ^ 3u) - 0.6f) / 0.4f);
                float fine = 5f * (0.3f * Signed(x / 9f, 3.7f, 6742u) + 0.1f * Signed(x / 4.1f, 5.3f, 6736u));
                float wave = 3f * Signed(x / CalderaGullyWave, 1.3f, GloomLastSalt) + fine + 6f * Signed(x / CitadelAfterCitadel, 7.7f, 6751u);
                // The ring radius gets a different noise sample on each side of the fire, so the
                // two halves of the rounded nose differ.
                float ring = GloomNoseRing + 0.5f * Signed(x < GloomFire.x ? 0.5f : GloomRelief, 3.1f, 6747u);
                float dx = x - GloomFire.x;
                // Traces a circle of radius ring around the fire: at dx = 0 round is ring - 21, so
                // the brink lands at GloomFire.z + ring; past the ring the square root is 0 and
                // round floors at -8, giving GloomFire.z + 13.
                float round = Mathf.Max(Mathf.Sqrt(Mathf.Max(ring * ring - dx * dx, 0f)) - 21f, -8f) + 0.5f * (fine - 1f);
                return GloomFire.z + 21f + open * Mathf.Lerp(wave, round, nose) - 2f * bite;
            }

            internal float EndShare(float x, float z)
            {
                return EndShare(x, z, out _);
            }

            internal float EndShare(float x, float z, out float over)
            {
                // over stays 0 on every early return, so callers can subtract 1.5 * over without
                // checking the share.
                over = 0f;
                bool left = x < 8f;
                // x = 8 splits the left and right ends; depth counts how far x lies past the end
                // line, less a 1.5 margin.
                float depth = (left ? GloomEndLeft - x : x - GloomEndRight) - 1.5f;
                if (depth <= 0f)
                {
                    return 0f;
                }

                uint salt = Seed ^ GloomEndSinkSalt ^ (left ? 1u : 2u);
                // Noise along z moves the sink line by up to ten units, so the end edge wanders
                // instead of staying straight.
                float sunk = depth - 10f * (0.75f * FinalAscentSummitScree.Noise(z / CalderaButtressWave, 1.9f, salt)
                    + 0.25f * FinalAscentSummitScree.Noise(z / 7f, 6.3f, salt ^ 16u));
                if (sunk <= 0f)
                {
                    return 0f;
                }

                float run = GloomEndRun + 6f * FinalAscentExitLip.Signed(z / 23f, 4.4f, salt ^ 4u);
                // over measures how far the point lies past the full-share run; End lowers its
                // target height further by this amount.
                over = Mathf.Max(0f, sunk - run);
                float share = FinalAscentExitLip.Smooth(sunk / run);
                float band = 0.5f * FinalAscentExitLip.Signed(z / 29f, 2.6f, salt ^ 8u);
                // Quantises the share into three terraces offset by a noise band; subtracting band
                // again keeps the steps centred.
                float stepped = (FinalAscentExitLip.Terrace(share * 3f + band, 0.6f) - band) / 3f;
                // blend is 0 near share 0 and share 1 (within 0.1), so the terraces fade out and
                // the result still starts at 0 and ends at 1.
                float blend = FinalAscentExitLip.Smooth(share / 0.1f) * FinalAscentExitLip.Smooth((1f - share) / 0.1f);
                return Mathf.Clamp01(share + (stepped - share) * blend);
            }

            internal GloomColumn Column(float x)
            {
                // Columns are cached by their exact float x, so repeated Height calls for the same
                // x reuse one GloomColumn and its constructor work.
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
                    return GloomLipXs();
                }

                // The Last variant uses evenly spaced columns two units apart: index 3 sits at
                // GloomLastX0 + 6.
                float[] xs = new float[GloomLastColumns];
                for (int i = 0; i < xs.Length; i++)
                {
                    xs[i] = GloomLastX0 + i * 2f;
                }

                return xs;
            }

            internal float Height(float x, float z)
            {
                return Column(x).At(z);
            }

            internal float Signed(float x, float z, uint salt)
            {
                // XORing the shape's Seed into every salt makes all noise fields change together
                // when the seed changes.
                return FinalAscentExitLip.Signed(x, z, Seed ^ salt);
            }

            internal float ShelfEnd(float x)
            {
                return GloomShelf + 3f * FinalAscentSummitScree.Noise(x / 23f, 0.8f, Seed ^ GloomShelfSalt);
            }

            internal float CrestAt(float x)
            {
                return GloomCrest + 4f * Signed(x / 37f, 0.4f, GloomCrestSalt);
            }

            internal float Top(float x, float z)
            {
                // GloomRelief scales the broad noise remapped to a signed range around
                // GloomPlateau, plus fine noise of amplitude 0.7.
                float plateau = GloomPlateau
                    + GloomRelief * (2f * FinalAscentSummitScree.Noise(x / 60f, z / 60f, Seed) - 1f)
                    + 0.7f * Signed(x / 13f, z / 13f, GloomFineSalt);
                // The floor runs in a line from the statue floor height to the fire height along
                // x, sitting 12 units below that line.
                float floor = Mathf.Lerp(GloomStatueFloor.y, GloomFire.y,
                    Mathf.Clamp01((x - GloomStatueFloor.x) / (GloomFire.x - GloomStatueFloor.x))) - 12f;
                float fromFire = new Vector2(x - GloomFire.x, z - GloomFire.z).magnitude;
                // sink is 1 within 18 units of the fire and falls to 0 by about 26, carving a bowl
                // that pulls the top down to the floor.
                float sink = 1f - FinalAscentExitLip.Smooth((fromFire - 18f) / 8f);
                if (!Sloped)
                {
                    // Non-sloped shapes also sink a strip behind the fire: within 16 of the fire's
                    // x and more than 2 beyond its z.
                    float behind = (1f - FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 16f) / 6f))
                        * FinalAscentExitLip.Smooth((z - GloomFire.z - 2f) / 4f);
                    // Max keeps the deeper of the bowl and the strip so where they overlap they
                    // merge instead of adding.
                    sink = Mathf.Max(sink, behind);
                }

                return Mathf.Lerp(plateau, floor, sink);
            }

            internal float Rough(float x, float z)
            {
                float swell = GloomSwell * Signed(x / GloomEndRun, z / CalderaGullyWave, GloomSwellSalt)
                    + 1.5f * Signed(x / 15f, z / 12f, 24083u);
                float mounds = FinalAscentExitLip.Knolls(x, z, Seed ^ GloomMoundSalt, 13f, -0.35f, GloomMoundHigh, 0.15f);
                // Terraces the summed swell and mounds at a scale of 1.8 so the step height is
                // fixed regardless of the input amplitude.
                float terraced = FinalAscentExitLip.Terrace((swell + mounds) / 1.8f, 0.5f) * 1.8f;
                // along and across rotate the axes by a unit rotation (0.8 and 0.6 square-sum to
                // 1), so root ridges run diagonally to the grid.
                float along = 0.8f * x + 0.6f * z;
                float across = 0.8f * z - 0.6f * x;
                float roots = 0.9f * FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(along / CalderaPlateX, across / 26f, Seed ^ GloomRootSalt) - CalderaLedgeShow) / 0.55f)
                    + 0.6f * FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(across / 10f, along / GloomNoseReach, Seed ^ GloomRootSalt ^ 1u) - CalderaLedgeShow) / 0.55f);
                return terraced + roots + GloomGrain * Signed(x / 3.5f, z / 3.5f, 38579u);
            }

            internal float Wild(float x, float z)
            {
                GloomPath(z, out float pathX, out float pathWidth, out _);
                float toFire = FinalAscentExitLip.Smooth((z - GloomFire.z) / 8f);
                // Before the fire the clear lane follows the path; past the fire's z it eases over
                // eight units to the fire's x.
                float centre = Mathf.Lerp(pathX, GloomFire.x, toFire);
                // Each side of the lane gets its own salt so the two edges wobble independently.
                uint salt = Seed ^ GloomWildSalt ^ (x < centre ? 1u : 2u);
                float halfWidth = Mathf.Lerp(pathWidth - 2f, Sloped ? 14f : 18f, toFire)
                    + 3f * FinalAscentSummitScree.Noise(z / 29f, 3.3f, salt)
                    + 2f * FinalAscentSummitScree.Noise(z / CalderaPlateX, 5.1f, salt ^ 16u);
                float offPath = FinalAscentExitLip.Smooth((Mathf.Abs(x - centre) - halfWidth) / 12f);
                float clearing = 18f + 5f * FinalAscentSummitScree.Noise(x / 13f, z / 13f, Seed ^ GloomWildSalt ^ 32u);
                // The fire keeps a clearing of roughly 18 to 23 units where the wild weight fades
                // to 0 over the next 12.
                float offFire = FinalAscentExitLip.Smooth((new Vector2(x - GloomFire.x, z - GloomFire.z).magnitude - clearing) / 12f);
                // Far from the fire's x the weight rises from 0.7 to 1, so distant ground is
                // rougher than ground beside it.
                return offPath * offFire * Mathf.Lerp(0.7f, 1f, FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 30f) / KilnStart));
            }
        }

        private sealed class GloomColumn : FinalAscentExitLip.Column
        {
            /// <summary>
            /// The shape that built this column; every height helper below samples its noise at
            /// this column's X.
            /// </summary>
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

            internal GloomColumn(GloomShape shape, float x) : base(x, shape.Rows.Length)
            {
                _shape = shape;
                // _side ramps from 0 to 1 once |x - 8| passes 132, pulling the outer columns
                // toward GloomSideLow.
                _side = FinalAscentExitLip.Smooth((Mathf.Abs(x - 8f) - 132f) / 20f);
                _band = 0.5f * shape.Signed(x / KilnDepth, 0.6f, GloomBandSalt);
                // Default bank-top height 30 below the fire; sloped shapes add noise to it below.
                _edge = GloomFire.y - 12f - 18f;
                Bound[0] = GloomFront;
                Bound[1] = shape.ShelfEnd(x);
                Bound[2] = shape.CrestAt(x);
                float offFire = FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 16f) / 16f);
                bool cone = shape.Variant == GloomVariant.Cone;
                if (cone)
                {
                    Bound[4] = shape.ConeEnd(x);
                    // Splits the Bound[2]..Bound[4] span in proportion to the row counts of bands
                    // 2 and 3.
                    Bound[3] = Bound[2] + (Bound[4] - Bound[2]) * GloomConeRows[2] / (GloomConeRows[2] + GloomConeRows[3]);
                    Bound[5] = Bound[4] + 12f;
                }
                else if (shape.Sloped)
                {
                    // Sloped bound 3 lies at least 16 beyond the fire; away from the fire it can
                    // spread up to seven units more.
                    Bound[3] = GloomFire.z + 16f + offFire * 7f
                        * (0.7f * FinalAscentSummitScree.Noise(x / 23f, 6.3f, shape.Seed ^ GloomEndSalt)
                           + 0.3f * FinalAscentSummitScree.Noise(x / 8f, 2.1f, shape.Seed ^ GloomEndSalt ^ 1u));
                    Bound[4] = shape.Back;
                }
                else if (shape.Variant == GloomVariant.Nadir)
                {
                    _join = shape.Join(x, out float joinFront, out float joinY, out float joinBack, out _joinEnd);
                    float brink = shape.Brink(x, out float bite, out _shore);
                    // rise is 1.8 times the plateau-to-join drop, kept between 8 and 24: a drop of
                    // 10 gives 18.
                    float rise = Mathf.Min(24f, Mathf.Max(8f, 1.8f * (GloomPlateau - joinY)));
                    float lip = 7f + 2f * shape.Signed(x / 17f, 5.9f, 45599u);
                    // _join blends each bound from the brink layout toward the join layout, so a
                    // full join places the bands at the join points.
                    Bound[3] = Mathf.Lerp(brink - lip, joinFront - rise, _join);
                    Bound[4] = Mathf.Lerp(brink, joinFront, _join);
                    Bound[5] = Mathf.Lerp(brink + 20f + 5f * shape.Signed(x / 33f, 0.9f, 45593u), joinBack, _join);
                    _target = joinY;
                    // The bite deepens the break drop by the same weight it carved into the brink.
                    _breakDrop = 40f + 8f * shape.Signed(x / 41f, 2.2f, 45592u) + 1f * bite;
                    _bankBand = 0.5f * shape.Signed(x / 23f, 3.1f, GloomBankSalt);
                    _bankK = 0.55f + 0.3f * FinalAscentSummitScree.Noise(x / 17f, 4.2f, shape.Seed ^ GloomBankSalt);
                }
                else
                {
                    _join = GloomCapShare(x);
                    float brink = shape.LastBrink(x, out float bite);
                    float nose = (1f - GloomSeatShare(x)) * GloomNoseShare(x);
                    // Near the nose the lip widens from a noisy seven to nine units to
                    // GloomNoseRun.
                    Bound[3] = brink - Mathf.Lerp(7f + 2f * shape.Signed(x / 17f, 5.9f, 6741u), GloomNoseRun, nose);
                    Bound[4] = brink;
                    float apron = 20f + 5f * shape.Signed(x / 33f, 0.9f, 6739u) + 6f * shape.Signed(x / 71f, 2.9f, 6749u);
                    // Where the cap share is high the apron shrinks from about twenty units to
                    // about seven.
                    Bound[5] = brink + Mathf.Lerp(apron, 7f + 1.5f * shape.Signed(x / 5.3f, 4.4f, 6748u), _join);
                    _breakDrop = 40f + 8f * shape.Signed(x / 41f, 2.2f, 6738u) + 1f * bite;
                    _bankBand = 0.5f * shape.Signed(x / 23f, 3.1f, GloomBankSalt);
                    _bankK = 0.55f + 0.3f * FinalAscentSummitScree.Noise(x / 17f, 4.2f, shape.Seed ^ GloomBankSalt);
                }

                if (shape.Sloped)
                {
                    float wobble = shape.Variant == GloomVariant.Slope || shape.Variant == GloomVariant.Talus
                        ? 0.5f * shape.Signed(x / 9f, 4.9f, GloomBankSalt)
                        : 0f;
                    // Bound 4 wobbles along x only away from the fire, so the fire's edge stays
                    // put.
                    Bound[4] += 4f * offFire * (shape.Signed(x / CalderaGullyWave, 1.7f, GloomBankEdgeSalt) + wobble);
                    _edge += 1.5f * offFire * shape.Signed(x / CalderaButtressWave, GloomBands, GloomBankEdgeSalt);
                }

                if (shape.Variant == GloomVariant.Bank)
                {
                    // Bank and Talus overwrite Bound 5 and the bank settings from any branch
                    // above, so these branches must stay after it.
                    Bound[5] = Bound[4] + 26f + 5f * shape.Signed(x / 33f, 0.9f, GloomBankSalt);
                    _bankBand = 0.5f * shape.Signed(x / 23f, 3.1f, GloomBankSalt);
                    _bankK = 0.55f + 0.3f * FinalAscentSummitScree.Noise(x / 17f, 4.2f, shape.Seed ^ GloomBankSalt);
                    _foot = shape.BankFoot;
                }
                else if (shape.Variant == GloomVariant.Talus)
                {
                    GloomTalusTail(shape, x, out float tail, out float drop);
                    Bound[5] = Bound[4] + tail;
                    _bankBand = 0.5f * shape.Signed(x / 23f, 3.1f, GloomTalusTailSalt);
                    _bankK = 0.55f + 0.3f * FinalAscentSummitScree.Noise(x / 17f, 4.2f, shape.Seed ^ GloomTalusTailSalt);
                    // The talus foot sits drop units under the bank edge, which may already
                    // include the sloped noise.
                    _foot = _edge - drop;
                }

                // Order runs once every bound is set and before any value below is derived from
                // the bounds.
                Order();
                if (cone)
                {
                    // Cone columns fade the wild lift toward Bound 5 instead of Bound 4 and skip
                    // the edge targets.
                    _edgeZ = Bound[5];
                    // Fade run is 60% of the last band's width, at least 4: a 5-unit band gives 3,
                    // so 4 is used.
                    _fadeRun = Mathf.Max(0.6f * (Bound[5] - Bound[4]), 4f);
                    _plateauEnd = shape.Top(x, Bound[4]);
                    return;
                }

                _edgeZ = Bound[4];
                _fadeRun = Mathf.Max(0.6f * (Bound[4] - Bound[3]), 4f);
                float top = shape.Top(x, Bound[3]);
                // Last keeps the raw top; other variants apply the side blend so outer columns
                // start low too.
                _plateauEnd = shape.Variant == GloomVariant.Last ? top : Side(top, Bound[3]);
                if (shape.Variant == GloomVariant.Nadir)
                {
                    float dip = 0.6f + 1.8f * FinalAscentSummitScree.Noise(x / 13f, 6.1f, shape.Seed ^ GloomBrinkSalt ^ 6u);
                    // Unjoined nadir columns aim just under the lower of plateau end and shore; as
                    // _join rises the target moves to the join height.
                    _target = Mathf.Lerp(Mathf.Min(_plateauEnd, _shore) - dip, _target, _join);
                }
                else if (shape.Variant == GloomVariant.Last)
                {
                    float water = FinalAscentSummitScree.Noise(x / GloomWaterScale, 5.7f, shape.Seed ^ GloomLastSalt ^ 9u);
                    float nose = GloomNoseShare(x);
                    float dip = 0.6f + 1.8f * FinalAscentSummitScree.Noise(x / 13f, 6.1f, shape.Seed ^ GloomLastSalt ^ 6u)
                        + (1f - nose) * 3f * FinalAscentExitLip.Smooth((water - GloomGrain) / 0.4f)
                        + 1.2f * nose;
                    // _roll is 0 within 9 of the fire's x and 1 past 19, so the dip and grain only
                    // act away from the fire.
                    _roll = FinalAscentExitLip.Smooth((Mathf.Abs(x - GloomFire.x) - 9f) / 10f);
                    _target = _plateauEnd - dip * _roll + 0.48000002f * shape.Signed(x / 4.3f, 2.2f, 6746u) * _roll;
                }
            }

            internal override float Y(int k, float t)
            {
                // t runs 0 to 1 across band k, so z moves linearly from Bound[k] to Bound[k + 1].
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
                            // Eases from the plateau end to the target across the band, with wild
                            // lift on top.
                            y = _plateauEnd + (_target - _plateauEnd) * FinalAscentExitLip.Smooth(t) + Lift(z);
                        }
                        else if (_shape.Variant == GloomVariant.Last)
                        {
                            // The 4t(1 - t) factor is 0 at both band ends and 1 at the middle, so
                            // the grain never moves the seams.
                            y = _plateauEnd + (_target - _plateauEnd) * FinalAscentExitLip.Smooth(t) + Lift(z)
                                + 0.8f * _shape.Signed(X / 6f, z / 6f, 38580u) * _roll * 4f * t * (1f - t);
                        }
                        else
                        {
                            float offFire = FinalAscentExitLip.Smooth((Mathf.Abs(X - GloomFire.x) - 16f) / 16f);
                            y = _plateauEnd + (_edge - _plateauEnd) * FinalAscentExitLip.Smooth(t)
                                + 0.8f * _shape.Signed(X / 6f, z / 6f, GloomGrainSalt) * offFire * 4f * t * (1f - t)
                                + Lift(z);
                        }
                        break;
                    case 4:
                        if (_shape.Variant == GloomVariant.Cone)
                        {
                            y = _plateauEnd + Lift(z) - 14f * FinalAscentExitLip.Smooth(t);
                        }
                        else if (_shape.Variant == GloomVariant.Last)
                        {
                            y = _target - _breakDrop * BankShare(t);
                        }
                        else if (_shape.Variant == GloomVariant.Nadir)
                        {
                            // Blends a stepped drop below the target with a straight ramp to the
                            // join end height by the join weight.
                            y = Mathf.Lerp(_target - _breakDrop * BankShare(t), _target + (_joinEnd - _target) * t, _join);
                        }
                        else
                        {
                            y = _edge - (_edge - _foot) * BankShare(t);
                        }
                        break;
                    default:
                        y = _edge - (_edge - _foot) * BankShare(t);
                        break;
                }

                // Every band passes through the side blend and then the end sink, in that order.
                return End(Side(y, z), z);
            }

            private float Side(float y, float z)
            {
                // The side weight fades out over 30 units past the crest bound, so only the front
                // of outer columns drops.
                float weight = _side * (1f - FinalAscentExitLip.Smooth((z - Bound[2]) / 30f));
                // Written as a negated comparison so a NaN weight also returns y unchanged.
                if (!(weight > 0f))
                {
                    return y;
                }

                return y + (GloomSideLow - y) * weight;
            }

            private float End(float y, float z)
            {
                if (_shape.Variant != GloomVariant.Last)
                {
                    return y;
                }

                // z is clamped at Bound[4] so bands beyond the edge reuse the edge's end share.
                float clamped = Mathf.Min(z, Bound[4]);
                float share = _shape.EndShare(X, clamped, out float over);
                if (share <= 0f)
                {
                    return y;
                }

                // Near the crest the low target eases toward GloomSideLow; farther back it uses
                // GloomEndLow with noise, lowered by 1.5 per unit of over.
                float nearCrest = 1f - FinalAscentExitLip.Smooth((clamped - GloomCrest - 4f) / 30f);
                float low = Mathf.Lerp(GloomEndLow + 6f * _shape.Signed(clamped / 13f, X < 8f ? 7.3f : 9.1f, 59381u) - 1.5f * over,
                    GloomSideLow, nearCrest);
                // The end only lowers ground: heights already at or below the target pass through.
                if (!(y > low))
                {
                    return y;
                }

                return y + (low - y) * share;
            }

            private float EndShare(float z)
            {
                return _shape.EndShare(X, Mathf.Min(z, Bound[4]));
            }

            private float TopAt(float z)
            {
                return _shape.Top(X, z) + Lift(z);
            }

            private float Lift(float z)
            {
                // The wild weight fades out before _edgeZ over _fadeRun, so the lift reaches 0 at
                // the edge.
                float wild = _shape.Wild(X, z) * FinalAscentExitLip.Smooth((_edgeZ - z) / _fadeRun);
                float lift = wild > 0f ? wild * _shape.Rough(X, z) : 0f;
                if (_shape.Variant != GloomVariant.Cone)
                {
                    return lift;
                }

                // Cone lift is capped at 6 plus the distance left to Bound 4, keeping it from
                // piling up at the cone rim.
                return Mathf.Min(lift, 6f + Mathf.Max(0f, Bound[4] - z));
            }

            internal override float Push(int k, float t, float z, float y)
            {
                if (k == 4 && Breaks)
                {
                    bool last = _shape.Variant == GloomVariant.Last;
                    // For Last the join's shielding fades between t of 0.3 and 0.6, so plates
                    // return lower on the break.
                    float joined = last ? _join * (1f - FinalAscentExitLip.Smooth((t - 0.3f) / 0.3f)) : _join;
                    // Plates are faded in from the band start and out over the last 0.15, and
                    // damped by the join and, for Last, by the end share.
                    float share = FinalAscentExitLip.Smooth(t / CalderaBluffAt)
                        * FinalAscentExitLip.Smooth((1f - t) / 0.15f)
                        * (1f - joined)
                        * (last ? 1f - EndShare(z) : 1f);
                    if (share <= 0f)
                    {
                        return 0f;
                    }

                    return share * (FinalAscentExitLip.Plate(X, y, _shape.Seed ^ GloomBankPlateSalt, 12f, 9f, 2f, 0.18f, CalderaPlateSeam)
                        + 1.6f * _shape.Signed(X / 9f, y / GloomNoseReach, GloomBankGullySalt));
                }

                if (k != 1)
                {
                    return 0f;
                }

                // Band 1 faces get smaller plates, kept off path ground and the end sink.
                float face = FinalAscentExitLip.Smooth(t / 0.15f)
                    * FinalAscentExitLip.Smooth((1f - t) / 0.2f)
                    * (1f - GloomPathShare(X, z))
                    * (_shape.Variant == GloomVariant.Last ? 1f - EndShare(z) : 1f);
                if (face <= 0f)
                {
                    return 0f;
                }

                return face * FinalAscentExitLip.Plate(X, y, _shape.Seed ^ GloomPlateSalt, 9f, 5f, 1.2f, 0.1f, 0.1f);
            }

            internal override float NormalSpan(int k)
            {
                // Only the breaking band 4 reports a non-zero normal span.
                if (k != 4 || !Breaks)
                {
                    return 0f;
                }

                return 0.06f;
            }

            private bool Breaks
            {
                get
                {
                    // Bands break whenever the shape lays a bank or is a Nadir or Last variant.
                    return _shape.LaysBank
                        || _shape.Variant == GloomVariant.Nadir
                        || _shape.Variant == GloomVariant.Last;
                }
            }

            private float BankShare(float t)
            {
                float smooth = FinalAscentExitLip.Smooth(t);
                // Same terrace-and-blend scheme as EndShare, with per-column band and step
                // sharpness.
                float stepped = (FinalAscentExitLip.Terrace(smooth * 3f + _bankBand, _bankK) - _bankBand) / 3f;
                float blend = FinalAscentExitLip.Smooth(t / 0.1f) * FinalAscentExitLip.Smooth((1f - t) / 0.1f);
                // blend is 0 within 0.1 of either end, so the result still starts at 0 and ends at
                // 1.
                return smooth + (stepped - smooth) * blend;
            }

            private float Bank(float t, float z)
            {
                float foot = GloomFoot(X, z);
                // Lift is sampled at the crest bound so the bank climbs to one fixed lifted top.
                float top = _shape.Top(X, z) + Lift(Bound[2]);
                float path = GloomPathShare(X, z);
                // rise runs 0 at t = 0 and 1 at t = 1 but is steeper at the foot: t = 0.5 gives
                // 0.575.
                float rise = t * (1.3f - 0.3f * t);
                float stepped = (FinalAscentExitLip.Terrace(rise * GloomBands + _band, 0.75f) - _band) / GloomBands;
                // Terraces and lumps are scaled by 1 - path, so the path climbs a smooth ramp.
                float blend = FinalAscentExitLip.Smooth(t / 0.1f) * FinalAscentExitLip.Smooth((1f - t) / 0.15f) * (1f - path);
                float share = rise + (stepped - rise) * blend;
                return foot + (top - foot) * share
                    + 1.6f * _shape.Signed(X / 7f, z / 7f, GloomLumpSalt) * 4f * t * (1f - t) * (1f - path);
            }
        }

        private static class GloomCampfireFields
        {
            internal static AccessTools.FieldRef<Campfire, Renderer> MainRenderer;
            internal static AccessTools.FieldRef<Campfire, float> StartRate;
            internal static AccessTools.FieldRef<Campfire, Vector2> StartSize;
            private static bool _tried;

            internal static bool Ready()
            {
                // _tried is set before the lookup, so a failed binding is not attempted again;
                // Ready then keeps returning false.
                if (!_tried)
                {
                    _tried = true;
                    try
                    {
                        MainRenderer = AccessTools.FieldRefAccess<Campfire, Renderer>("mainRenderer");
                        StartRate = AccessTools.FieldRefAccess<Campfire, float>("startRot");
                        StartSize = AccessTools.FieldRefAccess<Campfire, Vector2>("startSize");
                    }
                    catch (Exception e)
                    {
                        // Clears all three so a partial binding never passes the Ready check.
                        MainRenderer = null;
                        StartRate = null;
                        StartSize = null;
                        Plugin.Log.LogWarning("[FinalAscent] Solo Gloom: Campfire look fields not found (" + e.Message + ") - lone Gloom fires keep the pyre.");
                    }
                }

                // Callers should use the field refs only when this returns true; all three must be
                // bound.
                return MainRenderer != null && StartRate != null && StartSize != null;
            }
        }

        internal sealed class KilnFallRules
        {
            internal Transform Own;
            internal float Lake;
            internal bool Start;
            internal Vector3 Low;
            internal Vector3 High;
            internal bool Apron;
            internal FinalAscentKilnBridge.Deck Bridge;
            internal Vector3 Shift;
        }

        private sealed class Shield
        {
            internal string Label;
            internal int Own;
            /// <summary>
            /// Starts empty; colliders are added to this list rather than replacing it.
            /// </summary>
            internal readonly List<UnityEngine.Collider> Solid = new List<UnityEngine.Collider> { };
        }

        private enum CalderaTail
        {
            Cliff = 0,
            Ramp = 1,
            Apron = 2,
            Nadir = 3,
        }

        /// <summary>
        /// Picks the branches taken in GloomColumn's constructor and in Y, End and Push.
        /// </summary>
        private enum GloomVariant
        {
            Slope = 0,
            Last = 1,
            Nadir = 2,
            Bank = 3,
            Cone = 4,
            Talus = 5,
        }
    }
}

/*
 * Builds height profiles for caldera terrain. Each CalderaColumn takes one x across the rim,
 * splits its depth z into bands held in Bound, and returns a height for any band k at a fraction t
 * along it. The constructor reads noise and the shape's curves in a fixed order, because later
 * values are computed through Own and Graph from earlier ones: deck end, then edge, then drop,
 * then cliff run, then apron step. Y adds rough detail to bands 1 to 4, and Push adds rock relief
 * on the face, scarp and cliff. CalderaJoin and Spec are plain holders of settings, and GloomShape
 * picks rows, lake height and back limit per variant.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Zorro.Core;
using Newtonsoft.Json;

namespace TrueFinalAscent {
internal static partial class FinalAscentSolo {

    private sealed partial class CalderaShape {
    /// <summary>
    /// Multiplies RollDepth(x) by a weight whose Smooth argument is 0 at z = JoinBack(x) - 2 and 1
    /// at z = JoinBack(x), so the roll comes in over the two units that end at the join's back
    /// line.
    /// </summary>
    internal float JoinRoll(float x, float z) => RollDepth(x) * FinalAscentExitLip.Smooth((z - JoinBack(x) + 2f) / 2f);
    /// <summary>
    /// Gives 0.4 where the Smooth term is 0 and 0.4 * 2.5 = 1.0 where it is 1. The term starts 15
    /// units inside CalderaHornFrom and changes over BehindBand.
    /// </summary>
    internal static float RollDepth(float x) => 0.4f * (1f + 1.5f * FinalAscentExitLip.Smooth((Mathf.Abs(x) - CalderaHornFrom + 15f) / BehindBand));
    }

    /// <summary>
    /// One terrain column at a fixed X. Bound[k] and Bound[k + 1] give the z span of band k. Own
    /// shapes each band, Graph blends near columns toward the corridor cut, and Y adds the shaped
    /// noise.
    /// </summary>
    private sealed class CalderaColumn : FinalAscentExitLip.Column {
        private readonly CalderaShape _shape;
        private readonly bool _near;
        private readonly float _rampTo, _crest, _crestEnd, _deck, _deckEnd, _edge;
        private readonly float _calm, _far, _lane, _path, _bump, _band;
        private readonly float _drop;
        /// <summary>
        /// The cliff profile has exactly twelve points: start, roll top, four riser and ledge
        /// pairs, a last riser and the toe. These three arrays hold its z, its share of the drop
        /// and its segment kind.
        /// </summary>
        private readonly float[] _cliffZ = new float[12], _cliffS = new float[12];
        private readonly byte[] _cliffKind = new byte[12];
        private int _cliffN;
        private const byte CliffRoll = 0, CliffRiser = 1, CliffLedge = 2, CliffToe = 3;
        private readonly float _island, _shore, _cliffRun, _tuck;
        internal readonly float Join, JoinFrom;
        private readonly float _fineRun;
        private readonly float _scarpAt, _scarpRun, _scarpBand, _scarpK;
        private readonly float _bluff, _bluffAt, _bluffBand;
        private readonly float _apronStep, _apronEnd;
        private readonly float _faceRock;
        private readonly float _top;
        /// <summary>
        /// Chute offset used by CliffPoint. It is not readonly because CliffProfile sets it before
        /// placing any point.
        /// </summary>
        private float _chute;
        /// <summary>
        /// Field order matters here. Own(1), Graph(3), _edge, _drop, CliffProfile and Graph(6) each
        /// read values set earlier in this constructor.
        /// </summary>
        internal CalderaColumn(CalderaShape shape, float x) : base(x, shape.Rows.Length) {
            _shape = shape;
            uint seed = shape.Seed;
            // Only columns with |x| under 60 take the corridor blend in Graph.
            _near = Mathf.Abs(x) < 60f;
            _rampTo = CalderaRampTo - 5f * FinalAscentSummitScree.Noise(x / 9f, 3.3f, seed ^ CalderaCorridorSalt);
            _crest = shape.Crest(x);
            _calm = 1f - shape.Horn(x);
            _faceRock = FinalAscentExitLip.Smooth((Mathf.Abs(x) - 8f) / 6f);
            _band = CalderaLedgeShow * shape.Signed(x / 40f, 0.5f, CalderaBandSalt);
            // Weights by distance d from the shifted tunnel x. _far rises from d = 30 to 60, _lane
            // from 16 to 32 and _path from 6 to 16, with _path held at 0 on footings. _bump rises
            // from 2 to 8 and is damped wherever _path applies.
            float shift = FinalAscentSolo.CalderaTunnelFire.x + FinalAscentSolo.CalderaExitShift.x;
            _far = FinalAscentExitLip.Smooth((Mathf.Abs(x - shift) - 30f) / 30f);
            _lane = FinalAscentExitLip.Smooth((Mathf.Abs(x - shift) - 16f) / 16f);
            _path = shape.Footing ? 0f : FinalAscentExitLip.Smooth((Mathf.Abs(x - shift) - 6f) / 10f);
            _bump = FinalAscentExitLip.Smooth((Mathf.Abs(x - shift) - 2f) / 6f) * (1f - _path);
            _scarpAt = 0.15f + 0.3f * FinalAscentSummitScree.Noise(x / 38f, 0.6f, seed ^ CalderaScarpAtSalt);
            _scarpRun = (1f - _scarpAt) * (0.55f + CalderaLedgeShow * FinalAscentSummitScree.Noise(x / 21f, 2.2f, seed ^ CalderaScarpRunSalt));
            _scarpBand = 0.5f * FinalAscentSummitScree.Noise(x / KilnDepth, 1.1f, seed ^ CalderaScarpBandSalt);
            _scarpK = 0.5f + 0.4f * FinalAscentSummitScree.Noise(x / 17f, 2.9f, seed ^ CalderaScarpBandSalt ^ 1u);
            _bluff = FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(x / CalderaCliffDeepest, 3.3f, seed ^ CalderaBluffSalt) - GloomGrain) / 0.3f);
            _bluffAt = CalderaBluffAt + 0.3f * FinalAscentSummitScree.Noise(x / 33f, 0.8f, seed ^ CalderaBluffAtSalt);
            _bluffBand = 0.6f * FinalAscentSummitScree.Noise(x / 29f, 1.9f, seed ^ CalderaBluffBandSalt);
            // Bands 0 to 3 start at the shape's front. Band 0 spans the shape's width, band 1
            // spans 6 units and band 2 spans 10.
            Bound[0] = shape.Front(x);
            Bound[1] = Bound[0] + shape.Width(x);
            Bound[2] = Bound[1] + 6f;
            Bound[3] = Bound[2] + 10f;
            float drop, cliff, shore, tuck;
            // The island weight returned here blends the cliff between its own profile and the
            // drop, cliff, shore and tuck values given by the shape.
            _island = shape.Join(x, out drop, out cliff, out shore, out tuck);
            // Lane bite is 0 on ramps and footings, and it shrinks as the island weight grows.
            float lane = shape.Ramp || shape.Footing ? 0f : _lane * shape.Gully(x) * (1f - _island);
            if (shape.Footing) {
                Join = shape.JoinLine(x, Bound[3]);
                // The start of the fine join is kept at least one unit past Bound[2].
                JoinFrom = Mathf.Max(Join - shape.JoinRun(x), Bound[2] + 1f);
                _fineRun = 6f + 2f * FinalAscentSolo.CalderaShape.JoinOff(x) * shape.Signed(x / CalderaButtressWave, 6.1f, 28697u);
                Bound[4] = Join;
                Bound[5] = Join + 8f;
            } else {
                Bound[4] = shape.Ramp ? CalderaRampFrom : CalderaLipSlope;
                // Off the ramp, the back edge wobbles by up to 4 * _lane through three octaves
                // weighted 0.6, 0.3 and 0.1, and it is pulled 7 units forward at full lane bite.
                Bound[5] = shape.Ramp ? shape.RampEnd(x)
                    : CalderaLipBack + _lane * 4f * (0.6f * shape.Signed(x / 37f, 5.3f, CalderaEdgeSalt)
                        + 0.3f * shape.Signed(x / 13f, 2.2f, CalderaNotchSalt) + 0.1f * shape.Signed(x / 4.3f, 8.1f, 60780u))
                    - 7f * lane;
                if (shape.Nadir) {
                    float brink = FinalAscentSolo.SeaBrink(shape.ToNadir, out _shore) + 2f * (0.6f * shape.Signed(x / 37f, 5.3f, CalderaEdgeSalt) + 0.4f * shape.Signed(x / 13f, 2.2f, CalderaNotchSalt));
                    // At Nadir, the back edge moves from the noisy sea brink toward the island's
                    // drop as _island goes from 0 to 1.
                    Bound[5] = Mathf.Lerp(brink, drop, _island);
                }
            }
            // Fills every later bound with Bound[5], so each slot has a value before Order runs.
            for (int k = 6; k < Bound.Length; k++) {
                Bound[k] = Bound[5];
            }
            Order();
            _top = 1f - shape.Horn(x);
            // Band 1 height at t = 1. It needs _crest and the bounds already set.
            _crestEnd = Own(1, 1f);
            _deck = Mathf.Min(_crestEnd, CalderaLipDeck);
            // Band 3 runs through Graph, so _deck, _far, and on footings Join and _fineRun must
            // already hold values.
            _deckEnd = Graph(3, 1f);
            // On footings the edge sits 23 below the deck end. Otherwise it is the lower of
            // CalderaLipEdge and the deck end, lowered by noise in lane areas.
            _edge = shape.Footing ? _deckEnd - 23f : Mathf.Min(CalderaLipEdge, _deckEnd)
                - (shape.Ramp ? 0f : _lane * (2f * FinalAscentSummitScree.Noise(x / CalderaButtressWave, 4.1f, seed ^ CalderaNotchSalt)
                    + 1.5f * FinalAscentSummitScree.Noise(x / 6f, CalderaCliffRib, seed ^ CalderaNotchSalt ^ 1u) + 3f * FinalAscentSummitScree.Noise(x / GloomWaterScale, 5.7f, seed ^ CalderaBrinkSalt)) + 3.5f * lane);
            if (shape.Nadir) {
                _edge = Mathf.Lerp(_shore - 0.5f - 1.5f * FinalAscentSummitScree.Noise(x / 6f, CalderaCliffRib, seed ^ CalderaNotchSalt ^ 1u), cliff, _island);
            }

            // The island's cliff height less its tuck, which gives band 5 a straight fall when
            // _island is 1.
            _tuck = cliff - tuck;
            // Ramps stop here with no cliff profile. Own band 5 for ramps never calls CliffShare,
            // so the empty profile is not read.
            if (shape.Ramp) {
                _drop = 0;
                Bound[6] = Bound[5] + 8f;
                return;
            }

            // _drop has to be set before CliffProfile, which divides by it. The apron case clamps
            // it to the range 20 to CalderaCliffDeepest.
            _drop = shape.Apron ? Mathf.Clamp(_edge - shape.ApronHeight(x, Bound[5] + 7f, Bound[5] + 7f), 20f, CalderaCliffDeepest) : 42f * (CalderaKnollHigh + 0.3f * FinalAscentSummitScree.Noise(x / 47f, 0.4f, seed ^ CalderaDropSalt));
            _cliffRun = CliffProfile(seed, lane);
            // Band 5 is as long as the cliff run, blended toward shore - drop on islands.
            Bound[6] = Bound[5] + Mathf.Lerp(_cliffRun, shore - drop, _island);
            if (shape.Apron) {
                // The apron needs at least 6 units, and its tail adds between 6 and 12 more as the
                // noise goes from 0 to 1.
                Bound[7] = Mathf.Max(Bound[6] + 6f, shape.ApronEnd(x));
                Bound[8] = Bound[7] + 6f + 6f * FinalAscentSummitScree.Noise(x / 15f, 6.6f, seed ^ CalderaApronEndSalt);
                // The step that makes apron band 6 start at the foot of the cliff, _edge - _drop.
                // Own band 6 fades this step out over 4 units.
                _apronStep = _edge - _drop - shape.ApronHeight(x, Bound[6], Bound[6]);
                _apronEnd = Graph(6, 1f);
            }
        }

        internal float Deck {
            get {
                return _deck;
            }
        }

        // The sea-cliff profile between the floor and the water.
        private float CliffProfile(uint seed, float bite) {
            // The profile is stored as points of horizontal run and share of _drop fallen, each
            // point tagged with the kind of segment that ends there. The run added per segment is
            // that segment's share times _drop times a small slope factor.
            float g = _shape.Gully(X);
            float depth = 0.6f * _shape.Buttress(X);
            float resist = 4f * (1f + FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(X / 53f, 0.8f, seed ^ CalderaRollSalt ^ 2u) - 0.55f) / 0.3f));
            // The share taken by the top roll, capped at 0.25. For example, with _drop = 30,
            // resist = 4 and noise 0.5: (1.5 + 2) / 30 ≈ 0.117.
            float top = Mathf.Min((1.5f + resist * FinalAscentSummitScree.Noise(X / CalderaPlateX, 1.3f, seed ^ CalderaRollSalt)) / _drop, 0.25f);
            float bottom = 0.1f + 0.24f * (0.6f * FinalAscentSummitScree.Noise(X / 15f, 2.4f, seed ^ CalderaToeSalt)
                + 0.4f * _shape.GullyFan(X));
            float high = 1f - bottom;
            float run = 0f, share = 0f;
            _cliffN = 0;
            // The chute has to be set before the first CliffPoint, because every stored z includes
            // it.
            _chute = 5.25f * bite;
            CliffPoint(0f, 0f, CliffRoll);
            run += top * _drop * (0.6f + 0.6f * FinalAscentSummitScree.Noise(X / 23f, 2.6f, seed ^ CalderaRollSalt ^ 1u));
            share = top;
            CliffPoint(run, share, CliffRoll);
            // k = 0 to 3 each add a riser and a ledge, and k = 4 adds only the last riser.
            // Together with the start, roll top and toe points, this fills all twelve slots.
            for (int k = 0; k <= 4; k++) {
                float width = 0.5f * FinalAscentSummitScree.Noise(X / 13f, 2.1f + 1.9f * k, seed ^ CalderaRiserSalt)
                    + 0.5f * FinalAscentSummitScree.Noise(X / 23f, 0.9f + 1.3f * k, seed ^ CalderaRiserSalt ^ 3u);
                float rise = (0.02f + 0.1f * width) * (1f + depth * (0.3f + 0.7f * share));
                // The last riser takes whatever share is left up to high, which is 1 minus the toe
                // share.
                if (k == 4) {
                    float left = Mathf.Max(high - share, 0f);
                    run += left * _drop * rise;
                    share += left;
                    CliffPoint(run, share, CliffRiser);
                    break;
                }
                // The target share after riser k is spaced evenly from top toward high, then
                // pushed by up to 0.13 of signed noise.
                float beat = top + (high - top) * (k + 1f) / 5f
                    + 0.1f * FinalAscentExitLip.Signed(X / (KilnDepth + CalderaPlateX * k), 1.7f + GloomBands * k, seed ^ CalderaLedgeSalt)
                    + 0.03f * FinalAscentExitLip.Signed(X / 9f, 0.6f + 2.9f * k, seed ^ CalderaLedgeSalt ^ 1u);
                // The clamp keeps the share from falling, and it stops each riser short of high -
                // 0.04.
                float next = Mathf.Clamp(beat, share, Mathf.Max(share, high - 0.04f));
                // Ledge width weight. It is gated by noise, reduced in gullies, and made 0 when
                // the riser target sits too close to the current share or to high.
                float tail = FinalAscentExitLip.Smooth((FinalAscentSummitScree.Noise(X / (21f + 5f * k), 0.7f + 1.9f * k, seed ^ CalderaLedgeShowSalt) - CalderaLedgeShow) / 0.2f) * (1f - g)
                    * FinalAscentExitLip.Smooth((beat - share - 0.02f) / CalderaLedgeFall) * FinalAscentExitLip.Smooth((high - 0.04f - beat) / CalderaLedgeFall);
                run += (next - share) * _drop * rise;
                share = next;
                CliffPoint(run, share, CliffRiser);
                float deep = FinalAscentExitLip.Smooth(FinalAscentExitLip.Smooth(FinalAscentSummitScree.Noise(X / 21f, 0.4f + 1.3f * k, seed ^ CalderaLedgeDeepSalt)));
                // A ledge adds flat run, plus a small extra fall that can be up to
                // CalderaLedgeFall times the noise.
                run += tail * (0.3f + CalderaLedgeVar * deep);
                share += tail * CalderaLedgeFall * FinalAscentSummitScree.Noise(X / CalderaGullyWave, 3.1f + 1.7f * k, seed ^ (CalderaLedgeDeepSalt ^ 2u));
                CliffPoint(run, share, CliffLedge);
            }
            // The toe finishes the fall to share 1 and adds 2.1 * bite extra run.
            run += (1f - share) * _drop * (0.7f + 0.6f * FinalAscentSummitScree.Noise(X / 17f, 5.5f, seed ^ (CalderaToeSalt ^ 1u)))
                + 2.1f * bite;
            CliffPoint(run, 1f, CliffToe);
            // The last stored z is the full horizontal length of the cliff, including the chute.
            return _cliffZ[_cliffN - 1];
        }

        private void CliffPoint(float z, float share, byte kind) {
            // The offset grows as share * (2 - share). Share 0 adds nothing, 0.5 adds 0.75 *
            // _chute and 1 adds the whole chute.
            _cliffZ[_cliffN] = z + _chute * share * (2f - share);
            _cliffS[_cliffN] = share;
            _cliffKind[_cliffN++] = kind;
        }

        private static float Signed(float x, float z, uint seed) {
            return FinalAscentExitLip.Signed(x, z, seed);
        }

        /// <summary>
        /// Detail applies only to bands 1 to 4, and only when the horn leaves _top above 0. Other
        /// bands return the plain Graph height.
        /// </summary>
        internal override float Y(int k, float t) {
            float a = Graph(k, t);
            if (k < 1 || k > 4 || _top <= 0f) {
                return a;
            }
            float z = Bound[k] + (Bound[k + 1] - Bound[k]) * t;
            // Shake is scaled by the horn share, the shape's wildness at this point and Fade along
            // z.
            float shake = _top * _shape.Wild(X, z) * Fade(z);
            if (shake <= 0f) {
                return a;
            }
            // Footings keep the coarse detail everywhere. On bands 1 to 3, the fine remainder is
            // faded out toward Join by JoinFine, and dips fade from 8 units earlier.
            if (_shape.Footing) {
                float coarse = _shape.Coarse(X, z);
                if (k == 4) {
                    return a + shake * coarse;
                }
                float detail = _shape.Rough(X, z) - coarse;
                return a + shake * (coarse + detail * (1f - JoinFine(z, detail < 0f)));
            }
            if (k == 4) {
                // On the back band, Settle lowers the detail where the path or the ramp lane takes
                // over.
                shake *= 1f - Settle(t);
            }
            return a + shake * _shape.Rough(X, z);
        }

        /// <summary>
        /// Spacing uses the height without noise detail.
        /// </summary>
        internal override float Spacing(int k, float t) {
            return Graph(k, t);
        }

        /// <summary>
        /// Rises from 0 at join - _fineRun to 1 at join. A hollow moves the join 8 units closer.
        /// </summary>
        private float JoinFine(float z, bool hollow) {
            float join = hollow ? Join - 8f : Join;
            return FinalAscentExitLip.Smooth((z - join + _fineRun) / _fineRun);
        }

        /// <summary>
        /// The weight rises over the 3 units after Bound[1]. Ramps then fade out over 15% of band 4
        /// (at least 1 unit) past Bound[4], and other shapes fade toward Bound[5] over 55% (at
        /// least 4). For example, a 20-unit band 4 gives an 11-unit fade.
        /// </summary>
        private float Fade(float z) {
            float near = FinalAscentExitLip.Smooth((z - Bound[1]) / 3f);
            float span = Bound[5] - Bound[4];
            return _shape.Ramp
                ? near * (1f - FinalAscentExitLip.Smooth((z - Bound[4]) / Mathf.Max(0.15f * span, 1f)))
                : near * FinalAscentExitLip.Smooth((Bound[5] - z) / Mathf.Max(0.55f * span, 4f));
        }

        /// <summary>
        /// Off the ramp, _path settles the back band, starting one CalderaBluffAt width before
        /// _scarpAt. On the ramp, it settles only where the lane and bluff apply and band 4 is
        /// steep enough.
        /// </summary>
        private float Settle(float t) {
            if (!_shape.Ramp) {
                return _path * FinalAscentExitLip.Smooth((t - _scarpAt + CalderaBluffAt) / CalderaBluffAt);
            }
            float lane = _shape.RampLaneAt(X, Bound[4] + (Bound[5] - Bound[4]) * t) * _bluff;
            return lane > 0f ? lane * FinalAscentExitLip.Smooth((Steep(4, t) - CalderaLedgeShow) / GloomGrain) : 0f;
        }

        /// <summary>
        /// For near columns on bands 0 to 3, the height moves toward the corridor cut by the weight
        /// the shape's Corridor returns. That call gets 1.6 times the gap between the two heights.
        /// </summary>
        private float Graph(int k, float t) {
            float own = Own(k, t);
            if (!_near || k > 3) {
                return own;
            }
            float z = Bound[k] + (Bound[k + 1] - Bound[k]) * t;
            float cut = Cut(k, t, z);
            float near = _shape.Corridor(X, z, 1.6f * Mathf.Abs(own - cut));
            return near <= 0f ? own : own + (cut - own) * near;
        }

        /// <summary>
        /// Band 0 rises 50.6 above CalderaLipFoot along Rise(t). Bands 1 to 3 move from 824.6 to
        /// 828 between CalderaBridgeEnd and _rampTo.
        /// </summary>
        private float Cut(int k, float t, float z) {
            if (k == 0) {
                return CalderaLipFoot + 50.6f * FinalAscentExitLip.Rise(t);
            }
            return 824.6f + (828f - 824.6f) * FinalAscentExitLip.Smooth((z - CalderaBridgeEnd) / (_rampTo - CalderaBridgeEnd));
        }

        /// <summary>
        /// The plain band shapes, without corridor blend or noise detail. z is the point at
        /// fraction t between Bound[k] and Bound[k + 1].
        /// </summary>
        private float Own(int k, float t) {
            float z = Bound[k] + (Bound[k + 1] - Bound[k]) * t;
            switch (k) {
                case 0:
                    // The face climbs from the lip foot to the crest by FaceShare, which terraces
                    // its middle.
                    return CalderaLipFoot + (_crest - CalderaLipFoot) * FaceShare(t);
                case 1: {
                    // Crest grain of up to 0.8, brought in over the first 30% of the band.
                    float crest = 0.8f * _shape.Grain(X, z, CalderaGrainSalt)
                        * FinalAscentExitLip.Smooth(t / .3f);
                    return _crest + crest;
                }
                case 2:
                    return _crestEnd + (_deck - _crestEnd) * FinalAscentExitLip.Smooth(t);
                case 3:
                    // Deck wave of up to 2, only away from the tunnel (_far) and brought in over
                    // the 6 units after Bound[3].
                    float deckWave = 2f * _shape.Grain(X, z, 38565u) * _far * FinalAscentExitLip.Smooth((z - Bound[3]) / 6f);
                    if (_shape.Footing) {
                        // On footings the deck wave fades toward Join, and the deck rolls down by
                        // RollDepth over the 2 units before Join.
                        return _deck + deckWave * (1f - JoinFine(z, true)) - FinalAscentSolo.CalderaShape.RollDepth(X) * FinalAscentExitLip.Smooth((z - Join + 2f) / 2f);
                    }
                    return _deck + deckWave;
                case 4:
                    return _shape.Ramp ? RampY(t, z) : BackY(t, z);
                case 5:
                    if (_shape.Ramp) {
                        return CalderaRampFoot - 6f * t;
                    }
                    if (_island > 0f) {
                        // Islands blend the profile, read over t times _cliffRun, with a straight
                        // fall of _tuck * t.
                        return _edge - Mathf.Lerp(_drop * CliffShare(_cliffRun * t, z), _tuck * t, _island);
                    }
                    // Otherwise the height falls by _drop times the profile share at the distance
                    // past Bound[5].
                    return _edge - _drop * CliffShare(z - Bound[5], z);
                case 6:
                    // Apron height plus the cliff-foot step, which fades out over 4 units after
                    // Bound[6].
                    return _shape.ApronHeight(X, z, Bound[6]) + _apronStep * (1f - FinalAscentExitLip.Smooth((z - Bound[6]) / 4f));
                default:
                    // The last band eases from the apron end down to 4 below the lava level.
                    return _apronEnd + (_shape.Lava - 4f - _apronEnd) * FinalAscentExitLip.Smooth(t);
            }
        }

        internal override bool Level(int k) {
            return k == 5 && !_shape.Ramp;
        }

        internal override float Stretch(int k) {
            return k == 5 && !_shape.Ramp ? 4f : 1f;
        }

        /// <summary>
        /// Relief pushed out from the surface at height y. It covers the face (band 0), the scarp
        /// on band 4, and the non-ramp cliff (band 5). Every other case returns 0.
        /// </summary>
        internal override float Push(int k, float t, float z, float y) {
            if (k == 0) {
                // Windowed to t between 0.08 and 0.9, and scaled by the horn calm and the face
                // rock weight.
                float face = FinalAscentExitLip.Smooth(t / 0.08f) * FinalAscentExitLip.Smooth((1f - t) / 0.1f) * _calm * _faceRock;
                if (face <= 0f) {
                    return 0f;
                }
                float plate = FinalAscentExitLip.Plate(X, y, _shape.Seed ^ CalderaPlateSalt, CalderaPlateX, 9f, 2.6f, CalderaPlateTilt, CalderaPlateSeam);
                float rib = 1.8f * _shape.Signed(X / 12f, y / 20f, CalderaRibSalt);
                return face * (plate + rib + 0.7f * _shape.Grain(X, y, 38567u));
            }
            if (k == 4) {
                // Scarp relief needs the path, or the ramp lane with bluff. It is damped by the
                // horn, and band 4 must be wider than 8 units before it comes in.
                float scarp = (_shape.Ramp ? _shape.RampLaneAt(X, z) * _bluff : _path) * (1f - _shape.Horn(X))
                    * FinalAscentExitLip.Smooth((Bound[5] - Bound[4] - 8f) / 12f);
                if (scarp <= 0f) {
                    return 0f;
                }
                // Starts once Steep passes 0.8 and is windowed near both ends of the band.
                float steep = scarp * FinalAscentExitLip.Smooth((Steep(4, t) - 0.8f) / 0.8f) * FinalAscentExitLip.Smooth(t / CalderaLedgeFall)
                    * FinalAscentExitLip.Smooth((1f - t) / (_shape.Ramp ? 0.1f : CalderaLedgeFall));
                if (steep <= 0f) {
                    return 0f;
                }
                float plate = FinalAscentExitLip.Plate(X, y, _shape.Seed ^ (_shape.Ramp ? 45554u : 23724u), 9f, 7f, 2.2f, 0.2f, CalderaPlateSeam);
                float rib = CalderaCliffRib * _shape.Signed(X / 10f, y / 14f, CalderaScarpRibSalt);
                return steep * (plate + rib + 0.6f * _shape.Grain(X, y, 38568u));
            }
            if (k == 5 && !_shape.Ramp) {
                // The cliff wall needs a slope past 8 and stays 0.04 clear of each end. It is
                // switched off on islands.
                float wall = FinalAscentExitLip.Smooth(t / 0.04f) * FinalAscentExitLip.Smooth((1f - t) / 0.04f)
                    * FinalAscentExitLip.Smooth((Steep(5, t) - 8f) / 6f) * (1f - _island);
                if (wall <= 0f) {
                    return 0f;
                }
                float rib = CalderaCliffRib * (0.6f * _shape.Signed(X / 6f, y / 7f, CalderaCliffRibSalt) + 0.4f * _shape.Signed(X / 17f, y / 13f, 49442u));
                float chip = _shape.Signed(X / 5f, y / 6f, 49441u);
                float plate = FinalAscentExitLip.Plate(X, y, _shape.Seed ^ CalderaCliffPlateSalt, 9f, 7f, 1.2f, 0.15f, 0.06f);
                return wall * (rib + chip + plate + 0.5f * _shape.Grain(X, y, 38566u));
            }
            return 0f;
        }

        internal override float NormalSpan(int k) {
            return k == 4 || (k == 5 && _shape.Ramp) ? 0.06f : 0f;
        }

        /// <summary>
        /// Central difference over ±0.01 of t, clamped to [0, 1], using heights without detail. It
        /// is positive where the ground falls as z grows, and runs under 0.001 return 0.
        /// </summary>
        private float Steep(int k, float t) {
            float lo = Mathf.Max(0f, t - 0.01f);
            float hi = Mathf.Min(1f, t + 0.01f);
            float run = (Bound[k + 1] - Bound[k]) * (hi - lo);
            return run > 0.001f ? (Graph(k, lo) - Graph(k, hi)) / run : 0f;
        }

        private float FaceShare(float t) {
            // u rises from 0 to 1, with slope 1.25 at the foot and 0.75 at the crest.
            float u = t * (1.25f - 0.25f * t);
            // Terraces u into four steps, shifted by the band noise, and the hump blends them in
            // only mid-face.
            float straight = (FinalAscentExitLip.Terrace(u * 4f + _band, 0.8f) - _band) / 4f;
            float hump = FinalAscentExitLip.Smooth(t / CalderaBluffAt) * FinalAscentExitLip.Smooth((1f - t) / 0.15f) * _calm;
            return u + (straight - u) * hump;
        }

        private float BackY(float t, float z) {
            if (_shape.Footing) {
                // Footings use half a linear and half a smooth fall from deck end to edge.
                return _deckEnd + (_edge - _deckEnd) * (0.5f * t + 0.5f * FinalAscentExitLip.Smooth(t));
            }
            // A grain bulge of 4t(1 - t), peaking at mid-band, added in lane areas.
            float y = _deckEnd + (_edge - _deckEnd) * FinalAscentExitLip.Smooth(t)
                + 1.3f * _shape.Grain(X, z, 38564u) * _lane * 4f * t * (1f - t);
            if (_bump > 0f) {
                y += _bump * 4f * t * (1f - t) * FinalAscentExitLip.Plate(X, z, _shape.Seed ^ CalderaPathSalt, 7f, 5f, 0.6f, CalderaLedgeFall, 0.3f);
            }

            if (_path <= 0f) {
                return y;
            }
            // Walk profile: a banded scarp with grain that dies out past the scarp, then a plate
            // bench near the end. _path blends it over the plain back.
            float sag = 1f - FinalAscentExitLip.Smooth((t - _scarpAt) / _scarpRun);
            float bench = FinalAscentExitLip.Smooth((t - _scarpAt - _scarpRun) / 0.04f) * FinalAscentExitLip.Smooth((1f - t) / 0.06f);
            float walk = _deckEnd + (_edge - _deckEnd) * ScarpShare(t) + 1.2f * _shape.Grain(X, z, 38569u) * sag * FinalAscentExitLip.Smooth(t / 0.2f)
                + bench * FinalAscentExitLip.Plate(X, z, _shape.Seed ^ CalderaBenchSalt, 9f, 6f, 1f, 0.1f, CalderaBluffAt);
            return y + (walk - y) * _path;
        }

        private float ScarpShare(float t) {
            // Half of the length left after the scarp is given to a smooth settle, and the rest of
            // the share comes from the banded scarp. For example, _scarpAt = 0.3 and _scarpRun =
            // 0.5 leave detail = 0.2, so band = 0.1.
            float detail = 1f - _scarpAt - _scarpRun;
            float band = 0.5f * detail;
            float broken = Banded((t - _scarpAt) / _scarpRun, _scarpBand, _scarpK);
            float settled = detail > 0.001f ? FinalAscentExitLip.Smooth((t - _scarpAt - _scarpRun) / detail) : 0f;
            return (1f - band) * broken + band * settled;
        }

        private static float Banded(float u, float shift, float k) {
            // A smooth rise with three terrace steps, blended in away from both ends by
            // CalderaBluffAt windows.
            float plain = FinalAscentExitLip.Smooth(u);
            float band = (FinalAscentExitLip.Terrace(plain * 3f + shift, k) - shift) / 3f;
            return plain + (band - plain) * FinalAscentExitLip.Smooth(u / CalderaBluffAt) * FinalAscentExitLip.Smooth((1f - u) / CalderaBluffAt);
        }

        private float CliffShare(float d, float z) {
            // Past the last point the final share is returned. Otherwise the linear scan finds the
            // segment whose end lies at or beyond d.
            int last = _cliffN - 1;
            if (d >= _cliffZ[last]) {
                return _cliffS[last];
            }
            int i = 0;
            while (i < last - 1 && d > _cliffZ[i + 1]) {
                i++;
            }
            float step = _cliffZ[i + 1] - _cliffZ[i];
            // Zero-length segments count as done.
            float e = step > 1e-5f ? Mathf.Clamp01((d - _cliffZ[i]) / step) : 1f;
            float lo = _cliffS[i], hi = _cliffS[i + 1];
            switch (_cliffKind[i + 1]) {
                case CliffRoll:
                    // A roll eases in as e squared, and a toe eases out as 1 - (1 - e) squared.
                    return lo + (hi - lo) * e * e;
                case CliffRiser: {
                    // A riser is linear but bent toward Smooth by signed noise, per segment index.
                    float drag = 0.6f * Signed(X / 29f, 0.9f + 1.7f * i, _shape.Seed ^ CalderaRiserSalt ^ 5u);
                    return lo + (hi - lo) * (e + drag * (FinalAscentExitLip.Smooth(e) - e));
                }
                case CliffToe:
                    return lo + (hi - lo) * (1f - (1f - e) * (1f - e));
                default: {
                    // Ledges sag by an undercut that peaks mid-ledge. It shrinks on short ledges
                    // by step / (step + 2), which is 0.5 at step 2, and is turned into a share by
                    // dividing by the drop.
                    float undercut = 0.5f * _shape.Grain(X, z, 38570u) * 4f * e * (1f - e) * step
                        / (step + 2f);
                    return lo + (hi - lo) * e - undercut / Mathf.Max(_drop, 1f);
                }
            }
        }

        private float RampY(float t, float z) {
            const float A = 0.24f;
            // A quadratic start up to A = 0.24, then linear, normalised so the climb reaches 1 at
            // t = 1. At t = A both pieces give 0.12.
            float climb = (t < A ? t * t / (2f * A) : t - A * .5f) / (1f - A * .5f);
            float lane = _shape.RampLaneAt(X, z);
            float roll = climb;
            if (lane > 0f) {
                // In the ramp lane the climb bends toward bite, which also reaches 1 at climb 1,
                // and toward the banded bluff face where _bluff applies.
                float bite = climb * climb * (1.6f - 0.6f * climb);
                float face = 0.8f * Banded((t - _bluffAt) / CalderaBluffRun, _bluffBand, 0.75f)
                    + 0.2f * FinalAscentExitLip.Smooth((t - _bluffAt - CalderaBluffRun) / (1f - _bluffAt - CalderaBluffRun));
                roll += (bite + (face - bite) * _bluff - climb) * lane;
            }
            float top = FinalAscentExitLip.Smooth(t / CalderaBluffAt) * FinalAscentExitLip.Smooth((1f - t) / 0.1f);
            float plate = FinalAscentExitLip.Plate(X, z, _shape.Seed ^ CalderaBlockSalt, 26f,
                16f, Mathf.Lerp(1.2f, 2.6f, lane),
                Mathf.Lerp(0.03f, CalderaBluffAt, lane), Mathf.Lerp(0.2f, 0.08f, lane));
            // Peaks at 1 where the noise is 0.5 and drops by 4 per unit away from it.
            float hide = 1f - 4f * Mathf.Abs(FinalAscentSummitScree.Noise(X / CalderaJoinLaneBlend, z / 150f, _shape.Seed ^ CalderaRidgeSalt) - .5f);
            float push = plate + Mathf.Lerp(1f, 3.5f, lane) * hide + Mathf.Lerp(1.2f, 3f, lane)
                * _shape.Signed(X / KilnStart, z / CalderaCliffDeepest, CalderaLobeSalt);
            // Moves from the deck end to the ramp foot by roll, and adds plate, ridge and lobe
            // noise windowed away from both ends.
            return _deckEnd + (CalderaRampFoot - _deckEnd) * roll
                + (push + 1.2f * _shape.Grain(X, z, 38562u)) * top;
        }

    }

    /// <summary>
    /// Plain holder of join curves as delegates, plus deck height and x and front limits.
    /// </summary>
    internal sealed class CalderaJoin {
        internal Func<float, float, float> Lip;
        internal Func<float, float, float, float> LipLow;
        internal Func<float, float> Back, Front, Sink;
        internal Func<float, float, float, float> Coarse, Fine;
        internal float Deck, XMin, XMax, FrontMin;
        public CalderaJoin() {
        }
    }

    /// <summary>
    /// Plain settings holder. Its revision fields start at 1, ViewIds at -1, and WallAhead,
    /// WallBehind and StartReach at NaN.
    /// </summary>
    internal sealed class Spec {
        internal int Rev = 1;
        internal bool Open;
        internal Vector3 ExitShift;
        internal float EdgeDrop;
        internal float EdgeAhead = 8f;
        internal Vector3 NadirNext;
        internal float WallAhead = float.NaN;
        internal float WallBehind = float.NaN;
        internal readonly Dictionary<ChainKind, float> DomeGaps = new Dictionary<ChainKind, float>();
        internal readonly Dictionary<ChainKind, float> DomeDrops = new Dictionary<ChainKind, float>();
        internal int ViewIds = -1;
        internal float StartReach = float.NaN;
        internal int FirstRev = 1;
        internal Vector3 Entry;
        internal float Start;
        internal float Depth;
        internal int SeamRev = 1;
        internal int DownRev = 1;
        internal Vector3? BoundsMin;
        internal Vector3? BoundsMax;
        internal Vector3? FineMin;
        internal Vector3? FineMax;
        internal bool FirstOpen;
        internal Vector3? StartFront;
        internal string StartGround;
        internal bool DownOpen;
        internal Vector3 DownArrival;
        internal float DownTopGap;
        internal float DownTopRise;
        internal Vector3 DownSummitEdge;
        internal bool DownFirstOpen;
        internal float DownFootTopAhead;
        internal float DownFootTopDrop;
        public Spec() {
        }
    }

    private sealed partial class GloomShape {
        internal readonly uint Seed;
        internal readonly GloomVariant Variant;
        internal readonly float Lake;
        internal readonly Vector3 ToKiln;
        internal readonly Vector3 ToNadir;
        internal readonly float Back;
        private readonly Dictionary<float, GloomColumn> _columns = new Dictionary<float, GloomColumn>();

        /// <summary>
        /// Lake is 779 above nextY. The next-step offset is kept as ToKiln only for Cone and as
        /// ToNadir only for Nadir, and is zero otherwise.
        /// </summary>
        internal GloomShape(uint seed, GloomVariant variant, float nextY = 0f, Vector3 toNext = default) {
            Seed = seed;
            Variant = variant;
            Lake = 779f + nextY;
            ToKiln = variant == GloomVariant.Cone ? toNext : Vector3.zero;
            ToNadir = variant == GloomVariant.Nadir ? toNext : Vector3.zero;
            if (variant == GloomVariant.Cone) {
                float back = float.MinValue;
                // Cone back is the furthest cone end over all lip xs, plus 12.
                foreach (float x in FinalAscentSolo.GloomLipXs()) back = Mathf.Max(back, ConeEnd(x));
                Back = back + 12f;
                return;
            }
            // Other variants set back from the fire z, using the sloped edge offset, 20 for Nadir
            // or 21.
            Back = FinalAscentSolo.GloomFire.z + (Sloped ? GloomEdgeAhead : variant == GloomVariant.Nadir ? 20f : 21f);
        }
        /// <summary>
        /// Last variant dresses to 32 past the fire z. Every other variant uses Back.
        /// </summary>
        internal float DressBack => Variant == GloomVariant.Last ? FinalAscentSolo.GloomFire.z + 21f + 5f + 6f : Back;
        internal int[] Rows => Variant == GloomVariant.Bank || Variant == GloomVariant.Talus ? FinalAscentSolo.GloomBankRows
            : Variant == GloomVariant.Slope ? FinalAscentSolo.GloomSlopeRows : Variant == GloomVariant.Cone ? FinalAscentSolo.GloomConeRows : FinalAscentSolo.GloomBreakRows;
        internal bool Sloped => Variant == GloomVariant.Slope || Variant == GloomVariant.Bank || Variant == GloomVariant.Talus;
        internal bool LaysBank => Variant == GloomVariant.Bank || Variant == GloomVariant.Talus;
        internal float ConeEnd(float x) => ConeTable(FinalAscentSolo.GloomConeBack, x) + 4f;
        internal float ConeTable(short[] table, float x) {
            // Indexes the table in 4-unit steps from GloomConeX0, shifted by ToKiln.x and clamped
            // to its ends. For example, an offset of 10 gives index 2, and ToKiln.z is added to
            // the entry.
            int i = Mathf.Clamp(Mathf.FloorToInt((x - ToKiln.x - FinalAscentSolo.GloomConeX0) / 4f), 0, table.Length - 1);
            return table[i] + ToKiln.z;
        }
        /// <summary>
        /// The bank foot sits 4 below the lake.
        /// </summary>
        internal float BankFoot => Lake - 4f;
    }
}
}

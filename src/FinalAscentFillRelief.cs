/*
 * Builds seeded filler relief that continues the look of a neighbouring land, plus grid helpers
 * the decks use. A chain kind is mapped to a ground kind, and At runs that kind's recipe and
 * multiplies the result by the scale. Each recipe adds noise layers, each read with the seed xored
 * with its own salt so the layers differ from one another. The static helpers work alone: OffLane
 * gives a 0..1 mask that is 0 on a wandering lane, Over gives a height on a triangle, and OnGrid
 * interpolates corner heights on a 4-metre grid.
 */
using System;
using UnityEngine;

namespace TrueFinalAscent {
    // The relief rolled over a fill's ground, by the kind of land it
    // continues, and the lane and grid helpers the decks share.
    internal sealed class FinalAscentFillRelief {
        internal const float LaneHalf = 10f;

        private const float LaneWander = 2.5f;

        private const float LaneBlend = 12f;

        private const float MouthHalf = 30f;

        private const float MouthRun = 16f;

        private const float MouthBlend = 10f;

        private const float RockSwell = 2.8f;

        private const float RockStep = 1.6f;

        private const float RockCrest = 3.4f;

        private const float RockPlate = 1.4f;

        private const float RockLump = 0.8f;

        private const float SwampSwell = 2.8f;

        private const float SwampBank = 1.2f;

        private const float SwampMound = 3f;

        private const float SwampHump = 2.6f;

        private const float SwampHollow = 2f;

        private const float SwampLump = 0.8f;

        private const float ShoreDune = 3.4f;

        private const float ShoreRib = 2.6f;

        private const float ShoreSwell = 1.6f;

        private const float ShoreLump = 0.6f;

        private const float HillSwell = 0.6f;

        private const float HillMound = 0.5f;

        private const float HillRough = 0.65f;

        private const float HillLump = 0.5f;

        private const float HillStep = 2.2f;

        private const float Grain = 0.35f;

        private const uint SwellSalt = 15889u;

        private const uint CrestSalt = 15890u;

        private const uint GroupSalt = 15891u;

        private const uint PlateSalt = 15892u;

        private const uint LumpSalt = 15893u;

        private const uint GrainSalt = 15894u;

        private const uint DuneSalt = 15895u;

        private const uint LaneSalt = 15896u;

        private readonly Ground _ground;

        private readonly uint _seed;

        private readonly float _scale;

        private readonly float _hill;

        private readonly float _rough;

        private readonly int _wind;

        /// <summary>
        /// The dune wind direction comes from the seed here, and only the Shore recipe uses it.
        /// </summary>
        internal FinalAscentFillRelief(Ground ground, uint seed, float scale, float hill, float rough) {
            _ground = ground;
            _seed = seed;
            _scale = scale;
            _hill = hill;
            _rough = rough;
            _wind = FinalAscentStartRelief.Pick(FinalAscentSummitScree.Roll(seed, 7));
        }

        internal Ground Kind {
            get { return _ground; }
        }

        /// <summary>
        /// Any chain kind not listed here, modded or new, falls through to Hills.
        /// </summary>
        internal static Ground GroundOf(ChainKind kind) {
            switch (kind) {
                case ChainKind.Caldera:
                case ChainKind.Kiln:
                case ChainKind.Nadir:
                    return Ground.Rock;
                case ChainKind.Gloom:
                case ChainKind.Citadel:
                    return Ground.Swamp;
                case ChainKind.Shore:
                    return Ground.Shore;
                case ChainKind.Mesa:
                    return Ground.Ledges;
                default:
                    return Ground.Hills;
            }
        }

        internal float At(float x, float z) {
            float height;
            switch (_ground) {
                case Ground.Rock:
                    height = Rock(x, z);
                    break;
                case Ground.Swamp:
                    height = Swamp(x, z);
                    break;
                case Ground.Shore:
                    height = Shore(x, z);
                    break;
                default:
                    // Ledges shares the Hills recipe but turns its swell into terraces.
                    height = Hills(x, z, _ground == Ground.Ledges);
                    break;
            }
            // Scale multiplies the whole sum, so a scale of 0 gives flat ground.
            return _scale * height;
        }

        private float Rock(float x, float z) {
            float swell = RockSwell * Signed(x / 31f, z / 27f, _seed ^ SwellSalt);
            // The swell is divided by RockStep before it is terraced twice and multiplied back
            // afterwards, so each terrace step stands RockStep metres tall.
            float steps = RockStep * FinalAscentExitLip.Terrace(FinalAscentExitLip.Terrace(swell / RockStep, 1f), 1f);
            // The argument is 1 at |signed noise| = 0.2 and 0 at 0.42, so crests run along the
            // zero lines of this noise field.
            float ridge = FinalAscentSummitScree.Smooth((0.42f - Mathf.Abs(Signed(x / 24f, z / 28f, _seed ^ CrestSalt))) / 0.22f);
            float vary = 0.55f + 0.45f * FinalAscentSummitScree.Noise(x / 14f, z / 12f, _seed ^ LumpSalt ^ CrestSalt);
            // Lobe confines the crests to large patches, and vary (0.55 at noise 0, 1 at noise 1)
            // changes their height along each crest.
            float crest = RockCrest * Lobe(x / 47f, z / 43f, GroupSalt, 0.4f, 0.35f) * ridge * vary;
            float plate = FinalAscentExitLip.Plate(x, z, _seed ^ PlateSalt, 12f, 10f, RockPlate, 0.16f, 0.06f);
            return steps + crest + plate + Lumps(x, z, RockLump);
        }

        private float Swamp(float x, float z) {
            float swell = SwampSwell * Signed(x / 34f, z / 29f, _seed ^ SwellSalt);
            float bank = SwampBank * FinalAscentExitLip.Terrace(swell / SwampBank, 0.6f);
            float mound = SwampMound * Lobe(x / 10.5f, z / 9f, CrestSalt, 0.52f, 0.38f);
            float hump = SwampHump * Lobe(x / 21f, z / 18f, GroupSalt, 0.55f, 0.35f);
            // A negative width flips the ramp, so the hollow is 0 at noise 0.4 and reaches full
            // depth at noise 0.1.
            float hollow = SwampHollow * Lobe(x / 15f, z / 13f, PlateSalt, 0.4f, -0.3f);
            return bank + mound + hump - hollow + Lumps(x, z, SwampLump);
        }

        private float Shore(float x, float z) {
            float dune = FinalAscentStartRelief.Dune(x, z, _wind, ShoreDune, 27f, 2.5f, _seed ^ DuneSalt) - 1.36f;
            // Ridge is 1 where the stretched noise crosses zero, and ribs appear only where ridge
            // passes 0.78, reaching full height at 0.98.
            float ridge = 1f - Mathf.Abs(Signed(x / 13f, z / 29f, _seed ^ CrestSalt));
            float rib = ShoreRib * Lobe(x / 40f, z / 40f, GroupSalt, 0.5f, 0.25f)
                * FinalAscentSummitScree.Smooth((ridge - 0.78f) / 0.2f);
            return dune + rib + ShoreSwell * Signed(x / 36f, z / 30f, _seed ^ SwellSalt) + Lumps(x, z, ShoreLump);
        }

        private float Hills(float x, float z, bool ledges) {
            // _hill scales swell and mounds, and _rough scales the mid roughness, so with both at
            // 0 only the lumps and grain remain.
            float swell = HillSwell * _hill * Signed(x / 33f, z / 29f, _seed ^ SwellSalt);
            if (ledges)
                swell = HillStep * FinalAscentExitLip.Terrace(FinalAscentExitLip.Terrace(swell / HillStep, 1f), 1f);
            float mound = HillMound * _hill * Lobe(x / 17f, z / 15f, GroupSalt, 0.5f, 0.4f);
            float rough = HillRough * _rough * Signed(x / 12f, z / 11f, _seed ^ CrestSalt);
            return swell + mound + rough + Lumps(x, z, HillLump);
        }

        /// <summary>
        /// A soft mask: 0 where the noise is at from, 1 at from + width, with Smooth shaping the
        /// ramp between.
        /// </summary>
        private float Lobe(float u, float v, uint salt, float from, float width) {
            return FinalAscentSummitScree.Smooth((FinalAscentSummitScree.Noise(u, v, _seed ^ salt) - from) / width);
        }

        /// <summary>
        /// Every recipe gets the fixed Grain octave on top of its own lump amplitude.
        /// </summary>
        private float Lumps(float x, float z, float amp) {
            return amp * Signed(x / 8.5f, z / 7.5f, _seed ^ LumpSalt)
                + Grain * Signed(x / 4.3f, z / 3.7f, _seed ^ GrainSalt);
        }

        /// <summary>
        /// Maps noise onto a signed range centred on 0, so a noise of 0.5 gives 0.
        /// </summary>
        private static float Signed(float x, float z, uint seed) {
            return 2f * FinalAscentSummitScree.Noise(x, z, seed) - 1f;
        }

        // 0 on a wandering lane around laneX, rising to 1 beyond it; the lane
        // widens toward the mouth when mouthZ is given.
        internal static float OffLane(float x, float z, float laneX, float half, float mouthZ, uint seed) {
            float dx = x - laneX;
            // The second coordinate is fixed per side of the lane (1.3 left, 2.9 right), so each
            // edge wanders along z with its own profile.
            float lane = half + LaneWander * Signed(z / 19f, dx < 0f ? 1.3f : 2.9f, seed ^ LaneSalt);
            // A NaN mouthZ means the lane has no mouth and never widens.
            if (!float.IsNaN(mouthZ))
                lane += (MouthHalf - lane) * FinalAscentSummitScree.Smooth((z - (mouthZ - MouthRun - MouthBlend)) / MouthBlend);
            // Inside the lane the result is 0, and it ramps to 1 over LaneBlend metres beyond the
            // edge.
            return FinalAscentSummitScree.Smooth((Mathf.Abs(dx) - lane) / LaneBlend);
        }

        // The height of triangle abc over (x, z), or negative infinity off it.
        internal static float Over(Vector3 a, Vector3 b, Vector3 c, float x, float z) {
            // det is twice the signed xz-area of the triangle, and a near-zero value marks a
            // degenerate triangle that is treated as missing.
            float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(det) < 1e-06f) return float.NegativeInfinity;
            float wa = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / det;
            float wb = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / det;
            float wc = 1f - wa - wb;
            // The small negative tolerance counts points on an edge or vertex as on the triangle,
            // so neighbouring triangles leave no gaps between them.
            if (!(wa < -0.0001f) && !(wb < -0.0001f) && !(wc < -0.0001f))
                return wa * a.y + wb * b.y + wc * c.y;
            return float.NegativeInfinity;
        }

        // Interpolates corner heights over a 4-metre grid's two triangles per cell.
        internal static float OnGrid(Func<float, float, float> corner, float x0, float z0, float x, float z) {
            float cell = 4f;
            // Worked case: x0 = 0 and x = 6 give column 1, xa = 4, xb = 8 and u = 0.5.
            float column = Mathf.Floor((x - x0) / cell);
            float row = Mathf.Floor((z - z0) / cell);
            float xa = x0 + column * cell;
            float za = z0 + row * cell;
            float xb = x0 + (column + 1f) * cell;
            float zb = z0 + (row + 1f) * cell;
            float u = Mathf.Clamp01((x - xa) / cell);
            float v = Mathf.Clamp01((z - za) / cell);
            float low = corner(xa, za);
            float high = corner(xb, zb);
            // Each cell is split along its diagonal from (xa, za) to (xb, zb). When u ≥ v the
            // point lies in the triangle through the (xb, za) corner, otherwise in the one through
            // (xa, zb). The corner function is called three times per query.
            if (u >= v) {
                float side = corner(xb, za);
                return low + u * (side - low) + v * (high - side);
            }
            float other = corner(xa, zb);
            return low + u * (high - other) + v * (other - low);
        }

        internal enum Ground {
            Rock,
            Swamp,
            Shore,
            Hills,
            Ledges,
        }
    }
}

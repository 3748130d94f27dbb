/*
 * Builds the bridge deck that joins a solo Kiln block to the exit of the block before it. Wanted
 * decides whether a slot gets one, and DeckOf chooses the plan. After any other kind the plan is a
 * ground bank with that land's relief, and after another Kiln it is a rock deck whose near edge
 * follows the previous dome. Build samples the deck's Profile into a field and lays it as a mesh
 * under the Kiln's root, using a material found by Ground. It folds the block shift into a
 * fingerprint, scatters rocks through Dress, logs a summary and then adds decor. Deck holds the
 * plan: a flat top with shoulders, a near dip and relief, snapped at grid corners.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent {
    // The bridge deck a solo Kiln gets from the previous block's exit to its
    // own mouth: a ground bank after any other kind, a rock deck under the
    // previous dome's flank after another Kiln.
    internal static class FinalAscentKilnBridge {
        private const string Tag = "[FinalAscent]";

        internal const string BridgeName = "FA_KilnBridge";

        private const float Top = 826f;

        private const float CoreLeft = -52f;

        private const float CoreRight = 64f;

        // the lane offset and its clearance
        private const float LaneX = 2f;

        private const float LaneFree = 36f;

        private const float NearRun = 8f;

        private const float NearDrop = 4f;

        private const float DeckGrowFrom = 2f;

        private const float DeckGrow = 14f;

        private const float DeckFaceCalm = 9f;

        private const float IntoFace = 4f;

        private const float SkirtFloor = 760f;

        private const float SkirtLeast = 16f;

        private const float RockRMin = 1.5f;

        private const uint RockSalt = 11804014u;

        private const float GroundShoulder = 18f;

        private const float GroundDrop = 12f;

        private const float GroundX0 = -72f;

        private const int GroundNz = 12;

        private const float GroundZ0 = 1766f;

        private const float GroundEdge = 1790f;

        private const int GroundRockWant = 12;

        private const float GroundRockRMax = 3.5f;

        private const float GroundRockFrom = 1784f;

        private const float KilnShoulder = 40f;

        private const float KilnDrop = 44f;

        private const float KilnX0 = -92f;

        private const float KilnZ0 = 1722f;

        private const int KilnNz = 23;

        private const int KilnRockWant = 20;

        private const float KilnRockRMax = 4.5f;

        private const float DecorLane = 14f;

        private const float DecorMouthRun = 16f;

        private const float DecorFaceGap = 1.5f;

        private static readonly short[] GroundFace = { 1804, 1804, 1804, 1804, 1804, 1804, 1804, 1804, 1803, 1804, 1804, 1803, 1803, 1801, 1798, 1795, 1793, 1797, 1798, 1799, 1799, 1797, 1797, 1799, 1801, 1803, 1805, 1806, 1807, 1807, 1807, 1806, 1805, 1803, 1800, 1798, 1795, 1791, 1788 };

        private static readonly short[] KilnNear = { 2121, 2124, 2124, 2120, 2116, 2113, 2110, 2109, 2108, 2108, 2108, 2108, 2108, 2108, 2108, 2110, 2113, 2115, 2117, 2120, 2122, 2125, 2124, 2123, 2122, 2122, 2122, 2122, 2122, 2123, 2124, 2122, 2119, 2117, 2114, 2111, 2108, 2106, 2104, 2103, 2102, 2101, 2101, 2103, 2111, 2119, 2127, 2130, 2126 };

        private static readonly short[] KilnFace = { 1802, 1799, 1800, 1801, 1802, 1803, 1804, 1804, 1804, 1804, 1804, 1804, 1804, 1803, 1804, 1804, 1803, 1803, 1801, 1798, 1795, 1793, 1797, 1798, 1799, 1799, 1797, 1797, 1799, 1801, 1803, 1805, 1806, 1807, 1807, 1807, 1806, 1805, 1803, 1800, 1798, 1796, 1791, 1786, 1785, 1787, 1787, 1790, 1791 };

        /// <summary>
        /// False for the first slot, an out-of-range index, a non-Kiln, a Kiln that is not solo, a
        /// Kiln on Gloom, or a slot after a Citadel or a Nadir.
        /// </summary>
        internal static bool Wanted(IList<ChainBlock> run, int i) {
            if (run == null || i <= 0 || i >= run.Count)
                return false;
            if (run[i].Kind != ChainKind.Kiln || !FinalAscentChain.IsSolo(run, i)
                || FinalAscentSolo.KilnOnGloom(run, i))
                return false;
            if (run[i - 1].Kind == ChainKind.Citadel) return false;
            return run[i - 1].Kind != ChainKind.Nadir;
        }

        internal static Deck DeckOf(ChainInstance place) {
            if (place == null || !Wanted(FinalAscentChain.Run, place.Index)
                || place.Index >= FinalAscentChain.Instances.Count)
                return null;
            ChainInstance before = FinalAscentChain.Instances[place.Index - 1];
            // The seed depends only on the global seed and the slot index, so the same slot gets
            // the same relief each time the global seed repeats.
            uint seed = unchecked((uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash(
                "deck|" + place.Index + "|Kiln")));
            if (before.Kind != ChainKind.Kiln) {
                StartRelief relief = FinalAscentStartStyles.Of(before.Kind).Relief;
                return new Deck { X0 = GroundX0, Z0 = GroundZ0, Nz = GroundNz,
                    Shoulder = GroundShoulder, Drop = GroundDrop, Face = GroundFace,
                    // a modded land's relief is plain hills, else its family's
                    Relief = new FinalAscentFillRelief(before.ModId != null
                        ? FinalAscentFillRelief.Ground.Hills : FinalAscentFillRelief.GroundOf(before.Kind), seed,
                        1f, relief.Hill, relief.Rough),
                    Seed = seed
                };
            }
            // Near rows are stored relative to the previous Kiln. Subtracting this block's z shift
            // relative to the previous one, then adding this block's shift when laying, leaves the
            // near edge at KilnNear plus the previous block's z shift. For example, a difference
            // of 6 turns 2121 into 2115.
            float center = FinalAscentExitLip.Snap(FinalAscentSolo.KilnShift(place).z
                - FinalAscentSolo.KilnShift(before).z);
            float[] near = new float[KilnNear.Length];
            for (int k = 0; k < near.Length; k++) near[k] = KilnNear[k] - center;
            return new Deck { AfterKiln = true, X0 = KilnX0, Z0 = KilnZ0,
                Nz = KilnNz, Shoulder = KilnShoulder, Drop = KilnDrop, Face = KilnFace,
                Near = near, Relief = new FinalAscentFillRelief(FinalAscentFillRelief.Ground.Rock, seed, 1f, 0f, 0f),
                Seed = seed };
        }

        internal static void Build(ChainInstance place) {
            // Slot numbers in the logs are one-based (Index + 1).
            if (place.Root == null || place.Index <= 0
                || place.Index >= FinalAscentChain.Instances.Count) {
                Plugin.Log.LogWarning(string.Format(
                    "{0} Solo Kiln slot {1}: no root or no previous block - no bridge.",
                    Tag, place.Index + 1));
                return;
            }
            ChainInstance before = FinalAscentChain.Instances[place.Index - 1];
            Deck deck = DeckOf(place);
            string from = "";
            // Ground runs only when there is a deck, so from stays empty when the build stops
            // here.
            Material goneLand = deck == null ? null : Ground(before, place, deck, out from);
            if (goneLand == null) {
                Plugin.Log.LogWarning(string.Format(
                    "{0} Solo Kiln slot {1}: no deck or no ground material - no bridge.",
                    Tag, place.Index + 1));
                return;
            }
            Vector3 shift = FinalAscentSolo.KilnShift(place);
            FinalAscentExitLip.Field field = FinalAscentExitLip.Sample(deck.Profile());
            // The fingerprint covers the sampled field and the shift rounded to sixteenths of a
            // metre. Dress folds in more through ref, and the final value is logged in hex.
            uint print = FinalAscentExitLip.Print(field);
            print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(shift.x * 16f));
            print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(shift.y * 16f));
            print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(shift.z * 16f));
            GameObject surface = FinalAscentExitLip.Lay(field, place.Root.transform, NameOf(place), shift,
                goneLand, null, Skirts, out int cells, out int triangles);
            string dressing;
            // A failure while placing rocks is caught, so the laid surface is still logged and
            // decorated, and the error text takes the place of the rock summary.
            try {
                dressing = Dress(before, place, deck, surface.transform, shift, ref print);
            } catch (Exception e) {
                dressing = "no rocks (" + e.Message + ")";
            }
            // Flushes the new transforms to physics before the dome is measured and decor is
            // placed.
            Physics.SyncTransforms();
            float domeDeviation = deck.AfterKiln
                ? FinalAscentBuilder.KilnDomeDeviation(before.Index) : 0f;
            // Only after-Kiln decks measure the dome, and a deviation under 1 m in either
            // direction passes without a warning.
            if (Mathf.Abs(domeDeviation) > 1f)
                Plugin.Log.LogWarning(string.Format(
                    "{0} Solo Kiln slot {1}: the previous dome measured {2:F1} off its plan - the ",
                    Tag, place.Index + 1, domeDeviation)
                    + "bridge's near edge may stand " + (domeDeviation > 0f ? "above" : "deeper under")
                    + " that dome's flank.");
            string nearZ = deck.Near == null ? string.Format("z {0:F1}", deck.Z0 + shift.z)
                : string.Format("near edge z {0:F1}..{1:F1} under the dome flank",
                    Lowest(deck.Near) + shift.z, Highest(deck.Near) + shift.z);
            string relief = deck.Relief == null ? "no" : deck.Relief.Kind.ToString().ToLowerInvariant();
            Plugin.Log.LogInfo(string.Format(
                    "{0} Solo Kiln slot {1}: bridge from the {2} exit to the mouth, {3} cells, ",
                    Tag, place.Index + 1, before.Kind, cells)
                + string.Format("{0} triangles, top {1:F1} with {2} relief off the lane, ",
                    triangles, Top + shift.y, relief)
                + string.Format("x {0:F1}..{1:F1}, {2} to the cone, {3} '{4}', {5}, print {6:X8}.",
                    deck.X0 + shift.x, deck.Right + shift.x, nearZ, from, goneLand.name, dressing, print));
            Decor(before, place, deck, surface.transform, shift);
        }

        private static string NameOf(ChainInstance place) {
            // The first instance keeps the plain name. Copy 1 gives "FA_KilnBridge~2".
            return BridgeName + (place.Copy > 0 ? "~" + (place.Copy + 1) : "");
        }

        /// <summary>
        /// An empty array returns float.MaxValue, and Highest likewise returns MinValue.
        /// </summary>
        private static float Lowest(float[] values) {
            float low = float.MaxValue;
            foreach (float v in values) low = Mathf.Min(low, v);
            return low;
        }

        private static float Highest(float[] values) {
            float high = float.MinValue;
            foreach (float v in values) high = Mathf.Max(high, v);
            return high;
        }

        private static FinalAscentExitLip.Skirt? Skirts(int x, int z, int side, FinalAscentExitLip.Beyond beyond) {
            // Side 3 gets no skirt. Every other open side gets a skirt down to SkirtFloor with at
            // least SkirtLeast of depth.
            if (side == 3) return null;
            return FinalAscentExitLip.Skirt.To(SkirtFloor, SkirtLeast);
        }

        private static Material Ground(ChainInstance before, ChainInstance place,
            Deck deck, out string from) {
            // Fallback order: an after-Kiln deck tries the previous cone's rock, then this
            // block's. Next comes a Gloom predecessor's material. Ground decks then try the
            // largest mesh by terrain layer, map layer and root. The last resort is any mesh under
            // this block's VolcanoModel.
            if (deck.AfterKiln) {
                from = "cone rock";
                Material cone = (before.Root != null ? FinalAscentSummitScree.ConeRock(before) : null)
                    ?? FinalAscentSummitScree.ConeRock(place);
                if (cone != null) return cone;
            }
            from = string.Format("{0} ground", before.Kind);
            Material land = before.Kind == ChainKind.Gloom
                ? FinalAscentExitLip.MaterialOf(before) : null;
            // An after-Kiln deck with no cone material skips the terrain search and goes straight
            // to the volcano model.
            if (land == null && !deck.AfterKiln) {
                // the previous block's terrain, else its map layer, else its root's terrain
                land = Largest(before.Terrain, FinalAscentGapFill.TerrainLayer)
                    ?? Largest(before.Terrain, FinalAscentGapFill.MapLayer)
                    ?? Largest(before.Root, FinalAscentGapFill.TerrainLayer);
            }
            if (land == null) {
                Transform model = place.Root.transform.Find("VolcanoModel");
                land = model != null ? Largest(model.gameObject, -1) : null;
                // from is reset here, so the log names the source that was actually used.
                from = "cone rock";
            }
            return land;
        }

        // The material of the widest visible mesh under a root, on one layer
        // (any layer when negative).
        private static Material Largest(GameObject under, int layer) {
            if (under == null) return null;
            Material best = null;
            float bestArea = 0f;
            foreach (MeshRenderer mr in under.GetComponentsInChildren<MeshRenderer>(true)) {
                Material material = mr.sharedMaterial;
                if (layer >= 0 && mr.gameObject.layer != layer) continue;
                if (material == null || mr.name.Contains("Wall")
                    || material.name.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) >= 0
                    || material.name.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0
                    || mr.GetComponentInParent<RespawnChest>(true) != null
                    || FinalAscentSolo.UnderHidden(mr.transform))
                    continue;
                Vector3 sz = mr.bounds.size;
                float area = sz.x * sz.z;
                if (area > bestArea) { bestArea = area; best = material; }
            }
            return best;
        }

        private static string Dress(ChainInstance before, ChainInstance place,
            Deck deck, Transform holder, Vector3 shift, ref uint print) {
            List<FinalAscentSummitScree.Look> rocks = deck.AfterKiln
                ? FinalAscentSummitScree.ConeRocks(before.Root != null ? before : place)
                : FinalAscentSummitScree.Rocks(before);
            // This seed differs from the deck seed by its "bridge|" prefix, so the rock layout and
            // the relief vary independently.
            uint seed = unchecked((uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash(
                "bridge|" + place.Index + "|Kiln")));
            // The holder stays asleep while rocks are placed and is switched on only after
            // placement.
            Transform hold = FinalAscentExitLip.Asleep(holder, "Dressing");
            List<FinalAscentExitLip.Spot> spots = new List<FinalAscentExitLip.Spot>();
            float left = deck.X0, right = deck.Right;
            int count = FinalAscentExitLip.Place(deck.Height,
                (x, z) => hold, shift, rocks, new FinalAscentExitLip.Scatter {
                Name = "FA_BridgeRock",
                Salt = RockSalt, Want = deck.AfterKiln ? KilnRockWant : GroundRockWant,
                XMin = left, XMax = right,
                ZMin = deck.AfterKiln ? deck.Z0 : GroundRockFrom,
                ZMax = deck.Z0 + deck.Nz * 4f,
                // clear of the lane, inside the deck, past the near run and short of the face
                Allow = (x, z, r) => Mathf.Abs(x - LaneX) - r >= LaneFree
                    && x - r >= left && x + r <= right && deck.Inside(x, z)
                    && z - r >= deck.NearAt(x) + NearRun
                    && z + r <= deck.FaceAt(x),
                Rock = true, RMin = RockRMin, RMax = deck.AfterKiln ? KilnRockRMax : GroundRockRMax,
                SinkMin = 0.35f, SinkMax = 0.5f,
                }, seed, spots, ref print);
            hold.gameObject.SetActive(true);
            return string.Format("{0} rocks from {1}", count, FinalAscentExitLip.Names(rocks));
        }

        // wider clearance close to the face, the decor lane elsewhere
        private static bool OffLane(float x, float z, float r, float face) {
            // Worked case: face 1804, z = 1790 and r = 1 give 1791 > 1788, so the rock is inside
            // the mouth run and needs |x − 2| − 1 ≥ 36. Elsewhere it needs only 14.
            return Mathf.Abs(x - LaneX) - r
                >= (z + r > face - DecorMouthRun ? LaneFree : DecorLane);
        }

        private static void Decor(ChainInstance before, ChainInstance place,
            Deck deck, Transform holder, Vector3 shift) {
            float left = deck.X0, right = deck.Right;
            float from = deck.AfterKiln ? deck.Z0 : GroundRockFrom;
            // Decor reads from the previous block unless this is an after-Kiln deck whose
            // predecessor has no root. Free tests both edges x ± r against the near edge and the
            // face, keeps DecorFaceGap short of the face, and then applies the lane rule.
            FinalAscentLipDecor.Fill(new FinalAscentLipDecor.FillSurface {
                Name = "bridge deck", Place = place, From = deck.AfterKiln && before.Root == null ? place : before,
                Shift = shift,
                XMin = left, XMax = right, ZMin = from, ZMax = deck.Z0 + deck.Nz * 4f,
                Height = deck.Height,
                Free = (x, z, r) => x - r >= left && x + r <= right
                    && z - r >= from && deck.Inside(x, z)
                    && z - r >= Mathf.Max(deck.NearAt(x - r), deck.NearAt(x + r)) + NearRun
                    && z + r <= Mathf.Min(deck.FaceAt(x - r), deck.FaceAt(x + r)) - DecorFaceGap
                    && OffLane(x, z, r, deck.FaceAt(x)),
                Holder = holder, Existing = holder.Find("Dressing") });
        }

        // The deck's plan: 4-metre columns from X0, each ending at its Face
        // row, an optional near edge per column, and the relief rolled over it.
        internal sealed class Deck {
            /// <summary>
            /// Set only for the rock deck that follows another Kiln.
            /// </summary>
            internal bool AfterKiln;
            internal float X0;
            internal float Z0;
            internal int Nz;
            internal float Shoulder;
            internal float Drop;
            /// <summary>
            /// One z value per 4-metre column, which also sets Nx. When Near is set it needs at
            /// least as many entries.
            /// </summary>
            internal short[] Face;
            internal float[] Near;
            internal FinalAscentFillRelief Relief;
            internal uint Seed;

            private Func<float, float, float> _corner;

            internal int Nx {
                get { return Face.Length; }
            }

            internal float Right {
                get { return X0 + Nx * 4f; }
            }

            internal float Shape(float x, float z) {
                // outside is 0 between CoreLeft and CoreRight. At x = −62 it is 10, and the drop
                // ramps toward Drop over Shoulder metres.
                float outside = Mathf.Max(Mathf.Max(CoreLeft - x, x - CoreRight), 0f);
                float shoulder = Drop * FinalAscentExitLip.Smooth(outside / Shoulder);
                // The deck dips up to NearDrop at the near edge and recovers over NearRun metres.
                float near = NearDrop * (1f - FinalAscentExitLip.Smooth((z - NearAt(x)) / NearRun));
                return Top - shoulder - near + Rough(x, z);
            }

            private float Rough(float x, float z) {
                if (Relief == null) return 0f;
                // The lane's mouth is taken at the face line above the lane centre.
                float off = FinalAscentFillRelief.OffLane(x, z, LaneX, FinalAscentFillRelief.LaneHalf,
                    FaceLine(LaneX), Seed);
                if (off <= 0f) return 0f;
                float bump = off * Relief.At(x, z);
                // Relief grows from 10 m past the near edge (NearRun + DeckGrowFrom) over DeckGrow
                // metres.
                float grow = FinalAscentExitLip.Smooth((z - NearAt(x) - NearRun - DeckGrowFrom) / DeckGrow);
                // Raised bumps fade out near the face line. A dip on an after-Kiln deck follows
                // the same grow ramp, while a ground deck's dips fade in from 3 m past GroundEdge.
                if (bump > 0f)
                    return bump * grow * FinalAscentExitLip.Smooth((FaceLine(x) - z - 1f) / DeckFaceCalm);
                return bump * (AfterKiln ? grow : FinalAscentExitLip.Smooth((z - GroundEdge - 3f) / 10f));
            }

            internal float Height(float x, float z) {
                // The corner function is made once and cached. It snaps Shape at grid corners, and
                // OnGrid interpolates between them.
                _corner = _corner ?? ((cx, cz) => FinalAscentExitLip.Snap(Shape(cx, cz)));
                return FinalAscentFillRelief.OnGrid(_corner, X0, Z0, x, z);
            }

            internal bool Inside(float x, float z) {
                int column = Mathf.FloorToInt((x - X0) / 4f);
                // A point counts as inside up to IntoFace metres past its column's face row.
                return column >= 0 && column < Nx && z >= Z0 && z >= NearAt(x) && z <= Face[column] + IntoFace;
            }

            internal float NearAt(float x) {
                if (Near == null) return Z0;
                // Near values sit at column centres, X0 + 2 + 4k, and are interpolated between
                // them. Mathf.Lerp clamps its t, so points beyond the end columns take those
                // columns' values.
                float at = (x - X0) / 4f - 0.5f;
                int column = Mathf.FloorToInt(at);
                if (column < 0) return Near[0];
                if (column >= Nx - 1) return Near[Nx - 1];
                return Mathf.Lerp(Near[column], Near[column + 1], at - column);
            }

            internal float FaceAt(float x) {
                // A step value per column, with x clamped to the first or last column.
                return Face[Mathf.Clamp(Mathf.FloorToInt((x - X0) / 4f), 0, Nx - 1)];
            }

            internal float FaceLine(float x) {
                float at = (x - X0) / 4f - 0.5f;
                // This interpolates between column centres like NearAt. The clamp to Nx − 2 plus
                // Lerp's own clamping holds the end values outside the grid.
                int column = Mathf.Clamp(Mathf.FloorToInt(at), 0, Nx - 2);
                return Mathf.Lerp(Face[column], Face[column + 1], at - column);
            }

            internal float TopAt(float x, float z) {
                int column = Mathf.FloorToInt((x - X0) / 4f);
                int row = Mathf.FloorToInt((z - Z0) / 4f);
                // NaN when the cell is off the grid or its centre falls outside the deck,
                // otherwise the snapped grid height.
                if (row < 0 || row >= Nz || column < 0 || column >= Nx
                    || !Inside(X0 + (column + 0.5f) * 4f, Z0 + (row + 0.5f) * 4f))
                    return float.NaN;
                return Height(x, z);
            }

            internal FinalAscentExitLip.Profile Profile() {
                // The profile passes the unsnapped Shape, and Height snaps its corners separately.
                return new FinalAscentExitLip.Profile { X0 = X0, Z0 = Z0, Nx = Nx, Nz = Nz,
                    Height = Shape, Inside = Inside };
            }
        }
    }
}

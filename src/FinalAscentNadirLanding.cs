/*
 * Builds a landing below the walkway tip for each chain slot that follows a Nadir slot on a
 * different root. BuildOne samples the slot's own ground on a grid in front of the tip. Shape then
 * either reports the tip already flush or refuses with a note, or it builds a crest heightfield
 * and an underside, which Bury, Underside and Triangulate refine in that order. A refused shape is
 * handed to FinalAscentNadirWall. A shaped one is laid as a mesh with a collider and registered
 * with FinalAscentNadirLips, with its edge rows and walk path. The Landing object carries the data
 * from Shape through Lay and Laid, and the static Hits buffer is shared by every ground probe.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentNadirLanding
    {
        /// <summary>
        /// Prefix for the log lines written here.
        /// </summary>
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Name given to both the mesh and its GameObject; Own rejects any collider under an object
        /// whose name starts with it, so a landing laid earlier is never sampled as ground.
        /// </summary>
        internal const string Name = "FA_NadirLanding";

        /// <summary>
        /// GroundAt casts from Over plus one metre above the walkway height and accepts hits up to
        /// Over above it and down to Deep below it.
        /// </summary>
        private const float Over = 30f;
        private const float Deep = 70f;

        /// <summary>
        /// Grid spacing in metres; U and V turn column and row indices into offsets from the tip on
        /// this spacing.
        /// </summary>
        internal const float Step = 2f;
        /// <summary>
        /// Column Side is the centreline, so the Columns columns span u from -32 to +32.
        /// </summary>
        internal const int Side = 16;
        internal const int Columns = Side * 2 + 1;
        /// <summary>
        /// Row Behind is v = 0, so row 0 lies 12 m behind the tip and row 39 lies 66 m past it.
        /// </summary>
        internal const int Behind = 6;      // rows at z = its tip - Behind*Step
        internal const int Rows = 40;       // rows marching nadirward from the walkway end

        /// <summary>
        /// The crest starts this far below the walkway height at the tip; every surface value is
        /// -TopDrop minus the profile drop.
        /// </summary>
        internal const float TopDrop = 0.25f;

        /// <summary>
        /// Flush treats the tip as already on its ground when no cell next to it lies more than
        /// this below the walkway.
        /// </summary>
        private const float FlushStep = 0.3f;
        /// <summary>
        /// Run limits for the straight search and the lean searches, the comfortable drop-per-metre
        /// and the steepest fallback, the bonus a lean needs to beat straight, the lateral lean,
        /// its easing distance, and the profile's linear share, extra dive and run-out.
        /// </summary>
        private const float MaxRun = 40f, MaxSideRun = 24f, Comfort = 0.37f, Steepest = 0.65f,
            SideGain = 4f, Lean = 0.47f, Bend = 8f, Linear = 0.4f, Dive = 2.5f, RunOut = 6f;

        /// <summary>
        /// Centreline wander amplitude, then the half-width terms: base, widening along the run,
        /// coarse and fine noise, a floor past the tip and a tighter floor at the tip.
        /// </summary>
        private const float Wander = 1.8f, HalfWidth = 5f, Widen = 2.5f, WidthVar = 2f,
            WidthFine = 0.8f, WidthLeast = 3f, TipHalf = 3.5f, PathHalf = 2.5f;

        /// <summary>
        /// Crown spill and the rim behind the tip: the base distance, its coarse and fine noise,
        /// the bump under the walkway and its half-width, and the noise on the far end.
        /// </summary>
        private const float Crown = 0.45f, CrownVar = 0.4f, Back = 1.5f, BackVar = 3f,
            BackFine = 0.8f, WalkBack = 4f, WalkHalf = 2.5f, EndVar = 3f;

        internal const float BrinkRound = 2f;
        private const float Brink = BrinkRound, Slope = 1f, SlopeVar = 0.6f;

        private const float BackSteep = 0.8f;

        /// <summary>
        /// The flank steepens from the hip slope to Cliff starting CliffFrom out over CliffRamp,
        /// then to Wall over WallRamp.
        /// </summary>
        private const float Cliff = 2.6f, CliffFrom = 4f, CliffRamp = 6f,
            Wall = 5f, WallFrom = 4f, WallRamp = 8f;
        /// <summary>
        /// Rib and facet amplitudes that shift the edge distance outside the strip; Apron is the
        /// slope that flanks fade to where their ground is close.
        /// </summary>
        private const float RibOut = 1.6f, RibFine = 0.6f, Facet = 1.2f, Apron = 0.45f;

        // Within SoftDepth of its ground the flank shaping fades out over SoftRamp.
        private const float SoftDepth = 1.5f, SoftRamp = 6f;

        /// <summary>
        /// Shore landings with no mod id use these dune values in place of the rock slope, cliff,
        /// wall and ribs.
        /// </summary>
        private const float DuneSlope = 0.55f;
        private const float DuneSlopeVar = 0.3f;
        private const float DuneCliff = 1.1f;
        private const float DuneRib = 0.5f;

        /// <summary>
        /// Share of the relief noise kept on the path itself; away from the path the full relief
        /// applies.
        /// </summary>
        private const float PathShare = 0.22f, ReliefIn = 4f;

        /// <summary>
        /// Relief scale for a Citadel slot that builds a footing.
        /// </summary>
        private const float FootingRelief = 0.6f;

        /// <summary>
        /// Amplitude of the stony noise added outside the strip.
        /// </summary>
        private const float Grain = 0.4f, Beside = 1.2f;
        /// <summary>
        /// Mean crest slope below which a cell reads as ground, and the noise that varies this
        /// threshold.
        /// </summary>
        private const float GroundSteep = 0.84f, GroundWander = 0.15f;
        /// <summary>
        /// A resting underside reaches Sink below its ground and is never thinner than MinThick.
        /// </summary>
        private const float Sink = 2f, MinThick = 1.5f;
        private const float Grow = 1.0f, Hide = 1.0f;
        /// <summary>
        /// Ground more than this below the crest does not count as resting support, and Depths caps
        /// depths at this value.
        /// </summary>
        private const float MaxRest = 40f;
        /// <summary>
        /// A hanging underside reaches 14 m plus up to 8 m of noise below the surface, rising 0.35
        /// m per metre of edge distance.
        /// </summary>
        private const float Hang = 14f, HangVar = 8f, HangRise = 0.35f;
        /// <summary>
        /// Each salt is XORed into the landing seed, so each noise field gets its own seed.
        /// </summary>
        private const uint ReliefSalt = 662785u, WanderSalt = 662786u, WidthSalt = 662787u,
            CrownSalt = 662788u, BackSalt = 662789u, SlopeSalt = 662790u, PlateSalt = 662791u,
            RibSalt = 662792u, HangSalt = 662793u;

        /// <summary>
        /// Shared by every GroundAt call; RaycastNonAlloc reports at most this many hits per cast.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        /// <summary>
        /// Meet tries the leans in this order: straight first, then each side.
        /// </summary>
        private static readonly float[] Leans = { 0f, -Lean, Lean };
        /// <summary>
        /// Lane samples the ground at these lateral offsets from the lane centre.
        /// </summary>
        private static readonly float[] Lanes = { -3f, 0f, 3f };

        /// <summary>
        /// Slot i qualifies only while ChainBuild is set, only when it has a predecessor, only when
        /// that predecessor is a Nadir slot, and only when both slots have a root and the roots are
        /// different objects.
        /// </summary>
        internal static bool Wanted(int i)
        {
            List<ChainInstance> chain = FinalAscentChain.Instances;
            if (!FinalAscentBuilder.ChainBuild || i <= 0 || i >= chain.Count) return false;
            ChainInstance from = chain[i - 1], next = chain[i];
            return from.Kind == ChainKind.Nadir
                   && from.Root != null && next.Root != null
                   && !ReferenceEquals(next.Root, from.Root);
        }

        internal static void Build()
        {
            // Transforms are synced before any raycast, so the probes see the colliders where they
            // now stand.
            Physics.SyncTransforms();
            // The lip registry is cleared, so only the landings made in this pass are registered.
            FinalAscentNadirLips.Clear();

            List<ChainInstance> chain = FinalAscentChain.Instances;
            List<string> notes = new List<string>();
            for (int i = 1; i < chain.Count; i++)
            {
                if (!Wanted(i)) continue;
                FinalAscentKeepAlive.Tick();
                // A slot that throws is logged and skipped; the rest of the chain is still built.
                try { notes.Add(BuildOne(i, chain[i])); }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"{Tag} Nadir landing of slot {i + 1} failed - the walkway ends in the air: {ex}");
                }
            }
            // The ground, and with it the flush measure, reads the colliders as they stand.
            Physics.SyncTransforms();
            if (notes.Count > 0)
                Plugin.Log.LogInfo($"[FinalAscent] Builder: Nadir landings: {string.Join("; ", notes)}.");
        }

        /// <summary>
        /// The walk end is offset from the Nadir camp and applied to the exit of slot i-1, which
        /// gives the world point where the walkway stops; every grid sample is taken relative to
        /// it.
        /// </summary>
        private static string BuildOne(int i, ChainInstance next)
        {
            // The walkway's far end.
            Vector3 tip = FinalAscentChain.ExitAt(i - 1) - FinalAscentChain.NadirCamp
                          + FinalAscentChain.NadirWalkEnd;
            // Each cell holds its ground height relative to the tip, snapped, or NaN where no
            // ground belonging to this slot was hit.
            float[,] ground = new float[Columns, Rows];
            for (int c = 0; c < Columns; c++)
            for (int r = 0; r < Rows; r++)
            {
                float g = GroundAt(next, tip.x + U(c), tip.z + V(r), tip.y);
                ground[c, r] = float.IsNaN(g) ? float.NaN : FinalAscentExitLip.Snap(g - tip.y);
            }

            // The seed comes from the world seed and a hash of the slot number, so one world seed
            // gives each slot its own landing shape.
            uint seed = (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("nadirlanding|" + i));
            // Only Shore slots with no mod id take the sandy dune rules.
            Landing l = Shape(ground, ReliefFor(i, next, seed),
                              next.Kind == ChainKind.Shore && next.ModId == null, seed);
            // Without both materials nothing is built and the slot is reported as having none.
            if (!FinalAscentNadirLook.Pick(i, next, out Material ground0, out Material rock,
                                           out string look))
                return $"{next.Kind} slot {i + 1}: no ground or rock material - none";

            Transform parent = FinalAscentChain.AddOnParent(next);
            // A note on a shape that is not flush means Shape refused (no ground in reach, or too
            // steep); the wall builder gets that note and builds in place of the tongue.
            if (l.Note != null && !l.Flush)
                return FinalAscentNadirWall.Build(i, next, parent, tip, seed, l.Note, ground0, rock,
                                                  look, false, null);
            // This message stands only when the tip is flush and no tongue is laid.
            string made = $"{next.Kind} slot {i + 1}: no tongue ({l.Note})";

            FinalAscentNadirLips.Laid laid = null;
            if (!l.Flush)
            {
                // The mesh is laid first; Laid needs the new object as the body of the lip record.
                int tris = Lay(parent, tip, l, ground0, rock, out GameObject go);
                laid = Laid(i, next, tip, l, ground, go, ground0, rock);
                FinalAscentNadirLips.Add(laid);
                string lean = l.Lean == 0f ? "straight" : l.Lean < 0f ? "left" : "right";
                made = $"{next.Kind} slot {i + 1}: {lean}, {l.Run:F0} long, {l.Drop:F1} down to its ground, crest "
                       + $"{2f * l.WidthLeast:F0}..{2f * l.WidthMost:F0} wide, {tris} triangles, from the walkway tip {FinalAscentBuilder.Fmt(tip)}, "
                       + $"'{ground0.name}'/'{rock.name}' ({look}), print {l.Print:X8}";
            }

            // The closing wall is built in every case; it gets the landing only when a tongue was
            // laid.
            string closed = FinalAscentNadirWall.Build(i, next, parent, tip, seed, null, ground0, rock, look,
                                                       true, l.Flush ? null : l);
            IReadOnlyList<FinalAscentNadirLips.Laid> all = FinalAscentNadirLips.All;
            // When the wall call registered a lip after ours, the two are paired: each records the
            // other, the wall lip takes our path list itself rather than a copy, and its bounds
            // are recomputed.
            if (laid != null && all.Count > 0 && !ReferenceEquals(all[all.Count - 1], laid))
            {
                FinalAscentNadirLips.Laid side = all[all.Count - 1];
                laid.Sibling = side;
                side.Sibling = laid;
                side.Path = laid.Path;
                FinalAscentNadirLips.Bound(side, null);
            }
            return $"{made}; {closed}";
        }

        // ----- Shape: the walkway's own grammar, walked nadirward -----

        // The ground standing over (x, z), within a band above the walkway and far below it. The
        // whole hit set is sampled and the shallowest accepted point taken.
        internal static float GroundAt(ChainInstance next, float x, float z, float walk, float deep = Deep)
        {
            // The highest accepted hit wins; the result stays NaN when no hit passes every test.
            float best = float.NaN;
            // With walk = 10 and the default deep of 70, the ray starts at 41 and runs 101 m down
            // to -60, hitting only the terrain and map layers and ignoring triggers.
            int hits = Physics.RaycastNonAlloc(new Vector3(x, walk + Over + 1f, z), Vector3.down, Hits,
                Over + deep + 1f, (1 << FinalAscentGapFill.TerrainLayer) | (1 << FinalAscentGapFill.MapLayer),
                QueryTriggerInteraction.Ignore);
            for (int k = 0; k < hits; k++)
            {
                float y = Hits[k].point.y;
                // Hits outside the band from walk - deep to walk + Over are dropped.
                if (y < walk - deep || y > walk + Over) continue;
                if (!float.IsNaN(best) && y <= best) continue;
                // Ownership is tested only for a hit that would raise the best height.
                if (!Own(Hits[k].collider, next)) continue;
                best = y;
            }
            return best;
        }

        private static bool Own(Collider hit, ChainInstance next)
        {
            // A collider that FinalAscentNadirFront accepts counts as own ground before any other
            // test.
            if (FinalAscentNadirFront.Fixed(hit, next)) return true;
            if (hit == null || next == null || next.Root == null || hit.name.Contains("Wall")) return false;
            int layer = hit.gameObject.layer;
            Transform onto = hit.transform, root = next.Root.transform;
            Transform core = next.Terrain != null ? next.Terrain.transform : null;
            // The hit has to be on the terrain or map layer, under the slot root or its terrain,
            // not on a non-kinematic rigidbody, and not under Lava.
            if ((layer != FinalAscentGapFill.TerrainLayer && layer != FinalAscentGapFill.MapLayer)
                || (!onto.IsChildOf(root) && (core == null || !onto.IsChildOf(core)))
                || (hit.attachedRigidbody != null && !hit.attachedRigidbody.isKinematic)
                || hit.GetComponentInParent<Lava>() != null) return false;
            // Our fill alone: no earlier landing and nothing under water.
            bool ours = false;
            // The walk runs from the hit's own transform up to, but not including, the root or
            // terrain; any ancestor named like a landing or containing "Water" rejects the hit,
            // and at least one "FA_" ancestor is needed to accept it.
            for (Transform walk = onto; walk != null && walk != root && walk != core; walk = walk.parent)
            {
                if (walk.name.StartsWith(Name, StringComparison.Ordinal)
                    || walk.name.IndexOf("Water", StringComparison.Ordinal) >= 0) return false;
                ours |= walk.name.StartsWith("FA_", StringComparison.Ordinal);
            }
            return ours;
        }

        private static FinalAscentFillRelief ReliefFor(int i, ChainInstance next, uint seed)
        {
            // Mod slots use hill ground with the plain relief at full scale; Citadel footings use
            // rock ground at FootingRelief scale; Kiln and Citadel use the plain relief; every
            // other kind uses its style's relief, or the plain relief when the style has none.
            ChainKind s = next.Kind;
            StartRelief house = FinalAscentStartStyles.PlainRelief;
            if (next.ModId != null) return new FinalAscentFillRelief(FinalAscentFillRelief.Ground.Hills,
                seed ^ ReliefSalt, 1f, house.Hill, house.Rough);
            if (s == ChainKind.Citadel && FinalAscentSolo.BuildsFooting(i))
                return new FinalAscentFillRelief(FinalAscentFillRelief.Ground.Rock, seed ^ ReliefSalt,
                    FootingRelief, house.Hill, house.Rough);
            StartRelief relief = s is ChainKind.Kiln or ChainKind.Citadel
                ? house
                : FinalAscentStartStyles.Of(s).Relief ?? house;
            return new FinalAscentFillRelief(FinalAscentFillRelief.GroundOf(s), seed ^ ReliefSalt,
                1f, relief.Hill, relief.Rough);
        }

        /// <summary>
        /// Column 0 maps to u = -32 and row 39 maps to v = 66.
        /// </summary>
        internal static float U(int c) => (c - Side) * Step;
        internal static float V(int r) => (r - Behind) * Step;

        internal static Landing Shape(float[,] ground, FinalAscentFillRelief relief, bool sandy, uint seed)
        {
            Landing l = new Landing();
            // A flush tip returns at once with no heightfield; BuildOne then lays no tongue and
            // only closes with the wall.
            if (Flush(ground))
            {
                l.Flush = true;
                l.Note = "the walkway runs onto its ground";
                return l;
            }
            if (!Meet(ground, out l.Run, out l.Drop, out l.Lean, out bool easy))
            {
                l.Note = $"no ground within {MaxRun:F0} past the walkway tip";
                return l;
            }
            // A run found only through the steep fallback is refused; BuildOne hands the note to
            // the wall builder.
            if (!easy)
            {
                l.Note = $"its ground lies {l.Drop:F1} down {l.Run:F0} past the walkway tip, " +
                         $"steeper than {Comfort:F2} per metre";
                return l;
            }
            l.Seed = seed;
            // Rows cover the run plus run-out, the end noise and 25.2 m more, plus the rows behind
            // the tip, capped at Rows. For a run of 20 this gives ceil(54.2 / 2) + 7 = 35 rows;
            // from a run of 30 upward the cap of 40 applies.
            l.Used = Mathf.Min(Rows, Mathf.CeilToInt((l.Run + RunOut + EndVar + 5.2f + 20f) / Step)
                                     + Behind + 1);
            l.Top = new float[Columns, l.Used];
            l.Under = new float[Columns, l.Used];
            float[,] edge = new float[Columns, l.Used];
            // Depths must be taken before the loop, since the flank fade reads a smoothed depth at
            // every cell.
            float[,] depth = Depths(ground, l);

            for (int r = 0; r < l.Used; r++)
            {
                float v = V(r);
                for (int c = 0; c < Columns; c++)
                {
                    float u = U(c);

                    // e is the distance outside the strip, l0 the signed offset from the
                    // centreline, l1 the half-width on that side, and d0 the part of the distance
                    // that lies behind the rim.
                    float e = Beyond(l, u, v, out float l0, out float l1, out float d0);
                    // Crest widths are tracked only along the run, for the log line.
                    if (v >= 0f && v <= l.Run)
                    {
                        l.WidthLeast = Mathf.Min(l.WidthLeast, l1);
                        l.WidthMost = Mathf.Max(l.WidthMost, l1);
                    }
                    edge[c, r] = e;

                    float surface = -TopDrop - Profile(v, l.Run, l.Drop);
                    // Outside the strip the full crown spill applies; on the strip it grows with
                    // the square of how far a cell lies past the path half-width, as a share of
                    // the rest of the half-width, so the path stays level.
                    float spill = (Crown + CrownVar * FinalAscentSummitScree.Noise(v / 11f, 4.1f, seed ^ CrownSalt))
                                  * (e > 0f ? 1f : Sq(Mathf.Max(0f, Mathf.Abs(l0) - PathHalf) / Mathf.Max(0.5f, l1 - PathHalf)));
                    float along = u * 0.8f + v * 0.6f;
                    // near is 0 where the ground lies close below the crest and rises with the
                    // smoothed depth, so flanks only get steep where there is room to fall.
                    float near = FinalAscentSummitScree.Smooth((depth[c, r] - SoftDepth) / SoftRamp);
                    float into = FinalAscentSummitScree.Noise(along / 9f, 1.7f, seed ^ SlopeSalt);
                    // The extra term adds up to 0.8 where the distance is all behind the rim (d0 =
                    // e), which steepens the back more than the sides.
                    float steep = sandy ? DuneSlope + DuneSlopeVar * into
                                        : Slope + SlopeVar * into + (e > 0f ? 0.8f * d0 * d0 / (e * e) : 0f);
                    float brink = sandy ? DuneCliff : Cliff;
                    float wall = sandy ? DuneCliff : Wall;
                    // With near = 0 the slope, cliff and wall all collapse to Apron.
                    steep = Apron + (steep - Apron) * near;
                    brink = Apron + (brink - Apron) * near;
                    wall = Apron + (wall - Apron) * near;
                    // The cliff begins CliffFrom out, moved by noise over a direction across the
                    // strip's own axis.
                    float into2 = CliffFrom + BackVar * FinalAscentSummitScree.Noise((u * 0.6f - v * 0.8f) / 13f, 3.3f, seed ^ SlopeSalt);
                    if (e > 0f)
                    {
                        // The rib noise is sampled at the flank drop of the unshifted distance, so
                        // the ribs follow height bands.
                        float extra = Flank(e, steep, into2, brink, wall);
                        float shift = sandy ? DuneRib * FinalAscentExitLip.Signed(along / 5f, extra / 3f, seed ^ RibSalt)
                            : (RibOut * FinalAscentExitLip.Signed(along / 6.5f, extra / 17f, seed ^ RibSalt)
                                                 + RibFine * FinalAscentExitLip.Signed(along / Cliff, extra / 7f, seed ^ RibSalt ^ 2u)
                                                 + Facet * FinalAscentExitLip.Plate(along, extra, seed ^ PlateSalt, 9f, 7f, 1f, GroundWander, 0.14f));
                        // Smooth(e / 3) keeps the shift small right at the strip edge, and the
                        // clamp keeps a shifted cell from moving back onto the strip.
                        e = Mathf.Max(0f, e + shift * near * FinalAscentSummitScree.Smooth(e / 3f));
                    }

                    float ground_y = surface - spill - Flank(e, steep, into2, brink, wall);
                    float dx = Mathf.Max(0f, Mathf.Abs(u) - 2f);
                    float dz = Mathf.Max(0f, v);
                    // toBell fades all relief out near the tip and the walkway end, so the crest
                    // meets the walkway cleanly.
                    float toBell = FinalAscentSummitScree.Smooth((Mathf.Sqrt(dx * dx + dz * dz) - 0.5f) / 4f);
                    // Relief is cut to PathShare on the path and grows to full over 5 m past the
                    // path half-width.
                    float roughness = PathShare + (1f - PathShare) * FinalAscentSummitScree.Smooth((Mathf.Abs(l0) - PathHalf) / 5f);
                    float beyond = FinalAscentSummitScree.Smooth((e - 0.5f) / 2.5f);
                    // Outside the strip the relief noise gives way to stony grain, keyed by
                    // height.
                    float stony = Grain * FinalAscentExitLip.Signed(along / 3.3f, ground_y / 3.7f,
                                                                    seed ^ RibSalt ^ 1u);
                    ground_y += toBell * (roughness * (1f - beyond) * relief.At(u, v) + beyond * stony);
                    // Cells up to 1 m past the tip are kept no higher than the walkway: level at
                    // -TopDrop under the walkway half-width, with up to 1.2 m more allowed beside
                    // it.
                    if (v <= 1f) ground_y = Mathf.Min(ground_y, -TopDrop
                                                                + 1.2f * FinalAscentSummitScree.Smooth((Mathf.Abs(u) - WalkHalf) / 3f));

                    l.Top[c, r] = FinalAscentExitLip.Snap(ground_y);
                }
            }

            // Order matters: Bury lowers crest cells, Underside reads the final crest, and
            // Triangulate reads both surfaces.
            Bury(l, ground, edge);
            Underside(l, ground, edge, seed);
            Triangulate(l, sandy, seed);

            // Both surfaces are folded in at 1/16 m resolution into a print, logged with the
            // landing, so two builds can be compared by one number.
            uint h = 2166136261u;
            for (int r = 0; r < l.Used; r++)
                for (int c = 0; c < Columns; c++)
                {
                    h = FinalAscentSummitScree.Fold(h, Mathf.RoundToInt(l.Top[c, r] * 16f));
                    h = FinalAscentSummitScree.Fold(h, Mathf.RoundToInt(l.Under[c, r] * 16f));
                }
            l.Print = h;
            return l;
        }

        // How far below the tongue each column's ground stands, taken as the mean of its 5x5
        // neighbourhood.
        private static float[,] Depths(float[,] ground, Landing l)
        {
            // Depth is the surface height minus the ground, clamped to 0..MaxRest; a missing
            // ground counts as MaxRest.
            float[,] raw = new float[Columns, l.Used];
            for (int r = 0; r < l.Used; r++)
            {
                float surface = -TopDrop - Profile(V(r), l.Run, l.Drop);
                for (int c = 0; c < Columns; c++)
                {
                    float g = ground[c, r];
                    raw[c, r] = float.IsNaN(g) ? MaxRest : Mathf.Clamp(surface - g, 0f, MaxRest);
                }
            }
            float[,] smoothed = new float[Columns, l.Used];
            for (int r = 0; r < l.Used; r++)
                for (int c = 0; c < Columns; c++)
                {
                    float sum = 0f;
                    int n = 0;
                    // The window is clipped at the borders and n counts only the cells inside, so
                    // a corner cell takes the mean of its 3x3 in-grid cells.
                    for (int i = Mathf.Max(c - 2, 0); i <= Mathf.Min(c + 2, Columns - 1); i++)
                        for (int j = Mathf.Max(r - 2, 0); j <= Mathf.Min(r + 2, l.Used - 1); j++)
                        {
                            sum += raw[i, j];
                            n++;
                        }
                    smoothed[c, r] = sum / n;
                }
            return smoothed;
        }

        private static bool Flush(float[,] ground)
        {
            // Only the 3x3 cells around the tip are checked (columns 15..17, rows 5..7); one
            // missing or more than FlushStep below the walkway is enough to fail.
            for (int c = 0; c < Columns; c++)
                for (int r = 0; r < Rows; r++)
                    if (Mathf.Abs(U(c)) <= Step && V(r) >= -Step && V(r) <= Step
                        && (float.IsNaN(ground[c, r]) || ground[c, r] < -FlushStep))
                        return false;
            return true;
        }

        // Straight first, then the two leans at the same ladder.
        private static bool Meet(float[,] ground, out float run, out float drop, out float lean, out bool easy)
        {
            // Straight, left and right are each searched from 2 m out in 2 m steps to their cap;
            // the first step whose slope is comfortable ends that search.
            run = 0f;
            drop = 0f;
            lean = 0f;
            bool any = false;
            easy = false;
            foreach (float test in Leans)
            {
                float cap = test == 0f ? MaxRun : MaxSideRun;
                float comfortRun = -1f, comfortDrop = 0f, steepest = float.MaxValue,
                      fallbackRun = -1f, fallbackDrop = 0f;
                for (float v = Step; v <= cap; v += Step)
                {
                    // The lane centre is taken without wander, so the seed plays no part here.
                    float d = Lane(ground, Centre(v, test, 0u, false), v);
                    if (float.IsNaN(d)) continue;
                    // need is how far the ground lies below the crest start; ground above it gives
                    // need 0, slope 0 and a comfortable meeting at the first step.
                    float need = Mathf.Max(0f, -TopDrop - d);
                    float slope = need / v;
                    if (slope <= Comfort) { comfortRun = v; comfortDrop = need; break; }
                    if (slope < steepest)
                    {
                        steepest = slope;
                        fallbackRun = v;
                        fallbackDrop = need;
                    }
                }

                bool took = comfortRun > 0f;
                // A lean with no comfortable step falls back to its least steep step, but only if
                // that step is no steeper than Steepest.
                float pick = took ? comfortRun : steepest <= Steepest ? fallbackRun : -1f;
                if (pick <= 0f) continue;
                // A lean that challenges a straight result must be more than SideGain shorter;
                // between leans, and for the straight try, no bonus applies.
                float prefer = test == 0f || (any && lean != 0f) ? 0f : SideGain;
                // The first result is kept, a comfortable one replaces a steep one, and otherwise
                // a shorter run of the same kind wins. Example: straight comfortable at 20, left
                // comfortable at 14; 14 < 20 - 4 - 0.01, so left wins, while left at 18 would not.
                if (!any || (took && !easy) || (took == easy && pick < run - prefer - 0.01f))
                {
                    any = true;
                    easy = took;
                    run = pick;
                    drop = took ? comfortDrop : fallbackDrop;
                    lean = test;
                }
            }
            return any;
        }

        // The median of the lane's samples across the row.
        private static float Lane(float[,] ground, float u, float v)
        {
            // The row is the nearest one to v; rows outside the grid give NaN.
            int r = Mathf.RoundToInt(v / Step) + Behind;
            if (r < 0 || r >= Rows) return float.NaN;
            float[] lane = new float[Lanes.Length];
            int n = 0;
            foreach (float du in Lanes)
            {
                int c = Mathf.RoundToInt((u + du) / Step) + Side;
                if (c >= 0 && c < Columns && !float.IsNaN(ground[c, r])) lane[n++] = ground[c, r];
            }
            // At least two of the three samples must exist; with two the lower one is taken, with
            // three the middle one.
            if (n < 2) return float.NaN;
            Array.Sort(lane, 0, n);
            return lane[(n - 1) / 2];
        }

        private static float Centre(float v, float lean, uint seed, bool wander = true)
        {
            // Behind the tip the centreline stays straight at u = 0.
            if (v <= 0f) return 0f;
            // The lateral offset grows as lean times v, eased in over Bend, so the tongue bends
            // away from the walkway and does not kink at the tip.
            float eased = lean * v * FinalAscentSummitScree.Smooth(v / Bend);
            // Wander fades in from 2 m past the tip over 10 m.
            return wander
                ? eased + Wander * FinalAscentExitLip.Signed(v / 19f, 0.8f, seed ^ WanderSalt)
                        * FinalAscentSummitScree.Smooth((v - Step) / 10f)
                : eased;
        }

        // Half the width at v, its own noise scales per side (0 the left).
        private static float Width(float v, uint side, float run, uint seed) =>
            Mathf.Max(HalfWidth
                      + Widen * FinalAscentSummitScree.Smooth(v / Mathf.Max(run, 8f))
                      + WidthVar * FinalAscentExitLip.Signed(v / 13f,
                            1.9f + 3.7f * side, seed ^ WidthSalt)
                      + WidthFine * FinalAscentExitLip.Signed(v / 5f,
                            0.4f + 2.9f * side,
                            seed ^ WidthSalt ^ 1u),
                      v <= Step ? TipHalf : WidthLeast);

        // Signed distance to the strip: positive only past the edge or behind the rim.
        internal static float Beyond(Landing l, float u, float v, out float q, out float w, out float back)
        {
            // The side of the centreline picks which width noise applies, so the two edges wobble
            // independently.
            q = u - Centre(v, l.Lean, l.Seed);
            w = Width(v, q < 0f ? 0u : 1u, l.Run, l.Seed);
            float behind = BackOf(u, l.Seed);
            float end = l.Run + RunOut + EndVar * FinalAscentSummitScree.Noise(u / 9f, 2.3f, l.Seed ^ BackSalt);
            // dx is the distance past the side edge and dv the larger of the distance behind the
            // rim and the distance past the end; the result is zero on the strip. Example: q = 7
            // with w = 5, between rim and end, gives 2.
            float dx = Mathf.Max(0f, Mathf.Abs(q) - w);
            back = Mathf.Max(0f, -v - behind);
            float dv = Mathf.Max(back, Mathf.Max(0f, v - end));
            return Mathf.Sqrt(dx * dx + dv * dv);
        }

        /// <summary>
        /// The rim lies Back behind the tip, moved by coarse and fine noise; under the walkway a
        /// term of up to WalkBack, fading out over WalkBack past WalkHalf, holds it at least that
        /// far back.
        /// </summary>
        internal static float BackOf(float u, uint seed)
            => Mathf.Max(Back + BackVar * FinalAscentSummitScree.Noise(u / 6f, 0.6f, seed ^ BackSalt)
                            + BackFine * FinalAscentExitLip.Signed(u / WalkHalf, 1.4f, seed ^ BackSalt ^ 1u),
                         WalkBack * (1f - FinalAscentSummitScree.Smooth((Mathf.Abs(u) - WalkHalf) / WalkBack)));

        // The landing crest's height at v: the bilinear blend of the four cells around its
        // centreline foot.
        internal static float LaneAt(Landing l, float v, out float centre, out float half)
        {
            // The height is read on the centreline clamped to the lane end, and the half-width on
            // the clamped run, taking the wider side.
            float a = Mathf.Min(v, LaneEnd(l));
            centre = Centre(a, l.Lean, l.Seed);
            float b = Mathf.Min(v, l.Run);
            half = Mathf.Max(Width(b, 0u, l.Run, l.Seed), Width(b, 1u, l.Run, l.Seed));
            float cf = centre / Step + Side, rf = a / Step + Behind;
            // The cell is clamped so that c + 1 and r + 1 stay on the grid; the fractions are
            // clamped to 0..1 to match.
            int c = Mathf.Clamp(Mathf.FloorToInt(cf), 0, Columns - 2);
            int r = Mathf.Clamp(Mathf.FloorToInt(rf), 0, l.Used - 2);
            float pc = Mathf.Clamp01(cf - c), pr = Mathf.Clamp01(rf - r);
            float near = l.Top[c, r] + (l.Top[c + 1, r] - l.Top[c, r]) * pc;
            float far = l.Top[c, r + 1] + (l.Top[c + 1, r + 1] - l.Top[c, r + 1]) * pc;
            return near + (far - near) * pr;
        }

        internal static float LaneEnd(Landing l) => l.Run + RunOut;

        private static float Profile(float v, float run, float drop)
        {
            // No drop behind the tip.
            if (v <= 0f) return 0f;
            if (v < run)
            {
                float t = v / run;
                // Within the run the drop blends a linear share (0.4) with a smoothed share (0.6)
                // of t = v / run.
                return drop * (Linear * t + (1f - Linear) * FinalAscentSummitScree.Smooth(t));
            }
            // Past the run the crest dives up to Dive more over RunOut.
            return drop + Dive * FinalAscentSummitScree.Smooth((v - run) / RunOut);
        }

        // Three regimes: a rounded hip at `slope`, the cliff from `from`, and the wall beyond it.
        private static float Flank(float e, float slope, float from, float cliff, float wall)
        {
            if (e <= 0f) return 0f;
            // m - 1 is 0 at e = 0 and tends to e - 2 far out, so the hip is rounded at the edge
            // and runs at `slope` further out. Example: e = 2 gives m - 1 ≈ 0.83.
            float m = Mathf.Sqrt(e * e + 4f) - 1f;
            // The cliff and wall terms add only their excess over the slope or cliff before them;
            // the wall starts CliffFrom + CliffRamp past `from`.
            return slope * (m - 1f) + Mathf.Max(0f, cliff - slope) * Eased(e - from, CliffRamp)
                   + Mathf.Max(0f, wall - cliff) * Eased(e - from - CliffRamp - CliffFrom, WallRamp);
        }

        private static float Eased(float x, float ramp)
        {
            if (x <= 0f) return 0f;
            float t = x / ramp;
            // Below the ramp the curve is ramp * (t³ - t⁴ / 2); at t = 1 it reaches ramp / 2 with
            // slope 1, matching the linear part after it. Example: ramp 6, x = 3 gives 0.5625.
            return t >= 1f ? ramp / 2f + (x - ramp) : ramp * (t * t * t - t * t * t * t / 2f);
        }

        // One pass in edge order: a column past the strip's edge is marked a cornice when its fill
        // stands above what its inner neighbours can carry.
        private static void Bury(Landing l, float[,] ground, float[,] edge)
        {
            // Cells are flattened to k = r * Columns + c throughout.
            int area = Columns * l.Used;
            int[] order = new int[area];
            float[] deep = new float[area];
            for (int k = 0; k < area; k++)
            {
                order[k] = k;
                deep[k] = Bridged(ground, k % Columns, k / Columns, l.Used);
            }
            // Sorted by edge distance, ties by index, so every inner neighbour of a cell is
            // handled before it.
            Array.Sort(order, (a, b) =>
            {
                int c = edge[a % Columns, a / Columns].CompareTo(edge[b % Columns, b / Columns]);
                return c != 0 ? c : a.CompareTo(b);
            });

            float[] fill = new float[area];
            bool[] cornice = new bool[area];
            foreach (int k in order)
            {
                int c = k % Columns, r = k / Columns;
                float measure = float.IsNaN(ground[c, r]) ? deep[k] : ground[c, r];
                // fill is how far the crest stands above its braced support: +∞ where no support
                // can be found, NaN where the crest lies at or below its ground.
                fill[k] = float.IsNaN(measure) ? float.PositiveInfinity
                    : l.Top[c, r] > measure ? l.Top[c, r] - deep[k] : float.NaN;
                if (edge[c, r] > 0f && !float.IsNaN(fill[k]) && !float.IsPositiveInfinity(fill[k]))
                {
                    float reach = float.NaN;
                    for (int i = Mathf.Max(c - 1, 0); i <= Mathf.Min(c + 1, Columns - 1); i++)
                    for (int j = Mathf.Max(r - 1, 0); j <= Mathf.Min(r + 1, l.Used - 1); j++)
                    {
                        int s = j * Columns + i;
                        if (edge[i, j] < edge[c, r] && !float.IsNaN(fill[s]))
                        {
                            // A neighbour can carry up to its own fill plus 2 m per cell, 2.83 m
                            // on a diagonal; a neighbour with +∞ fill carries anything.
                            float t = Mathf.Max(fill[s], 0f) + 2f * (i != c && j != r ? 1.4142f : 1f);
                            reach = float.IsNaN(reach) ? t : Mathf.Max(reach, t);
                        }
                    }
                    // With no inner neighbour standing, or more fill than they can carry, the cell
                    // becomes a cornice and no longer carries its own outer neighbours.
                    if (float.IsNaN(reach) || fill[k] > reach)
                    {
                        cornice[k] = true;
                        fill[k] = float.NaN;
                    }
                }
            }

            for (int i = 0; i < area; i++)
            {
                int c = i % Columns, r = i / Columns;
                // A cornice with fewer than 6 of its 8 neighbours standing drops to 1 m below its
                // own ground, or below the braced depth when its ground is missing.
                if (cornice[i] && Standing(fill, c, r, l.Used) < 6)
                {
                    float own = float.IsNaN(ground[c, r]) ? deep[i] : ground[c, r];
                    l.Top[c, r] = FinalAscentExitLip.Snap(Mathf.Min(l.Top[c, r], own - 1f));
                }
            }
        }

        // A column's braced depth is what stands around it, along both axes and both diagonals.
        private static float Bridged(float[,] ground, int c, int r, int rows)
        {
            // Along each axis and diagonal, if both sides have ground and the lower side stands
            // higher than the current value, that side takes over. Example: own 0, sides 3 and 5
            // give 3.
            float deepest = ground[c, r];
            int[] dc = { 1, 0, 1, 1 };
            int[] dr = { 0, 1, 1, -1 };
            for (int a = 0; a < 4; a++)
            {
                float g0 = Side2(ground, c, r, dc[a], dr[a], rows);
                float g1 = Side2(ground, c, r, -dc[a], -dr[a], rows);
                if (!float.IsNaN(g0) && !float.IsNaN(g1) && (float.IsNaN(deepest) || Mathf.Min(g0, g1) > deepest))
                    deepest = Mathf.Min(g0, g1);
            }
            return deepest;
        }

        private static float Side2(float[,] ground, int c, int r, int dc, int dr, int rows)
        {
            float deepest = float.NaN;
            // The higher of the cells one and two steps out; NaN when both are off the grid or
            // missing.
            for (int s = 1; s <= 2; s++)
            {
                int i = c + s * dc, j = r + s * dr;
                if (i < 0 || j < 0 || i >= Columns || j >= rows || float.IsNaN(ground[i, j])) continue;
                deepest = float.IsNaN(deepest) ? ground[i, j] : Mathf.Max(deepest, ground[i, j]);
            }
            return deepest;
        }

        private static int Standing(float[] fill, int c, int r, int rows)
        {
            int n = 0;
            // Counts the up to 8 neighbours whose fill is not NaN; infinite fill counts as
            // standing.
            for (int i = Mathf.Max(c - 1, 0); i <= Mathf.Min(c + 1, Columns - 1); i++)
            for (int j = Mathf.Max(r - 1, 0); j <= Mathf.Min(r + 1, rows - 1); j++)
                if ((i != c || j != r) && !float.IsNaN(fill[j * Columns + i])) n++;
            return n;
        }

        // ----- The mass below the crest: where ground stands under the hip, the underside hugs it -----

        private static void Underside(Landing l, float[,] ground, float[,] edge, uint seed)
        {
            // cover is the thickness each cell wants; resting stays 0 except where the mass rests
            // on ground.
            float[,] cover = new float[Columns, l.Used];
            float[,] resting = new float[Columns, l.Used];
            for (int r = 0; r < l.Used; r++)
            {
                float surface = -TopDrop - Profile(V(r), l.Run, l.Drop);
                for (int c = 0; c < Columns; c++)
                {
                    float top = l.Top[c, r], g = ground[c, r];
                    resting[c, r] = 0f;
                    // Ground MaxRest or more below the crest counts as missing.
                    if (float.IsNaN(g) || g <= top - MaxRest)
                    {
                        // No ground of our own within reach of this column: the mass hangs instead.
                        float hang = surface - Hang - HangVar * FinalAscentSummitScree.Noise(U(c) / 9f, V(r) / 9f,
                                                                                              seed ^ HangSalt)
                                     + HangRise * edge[c, r];
                        cover[c, r] = Mathf.Max(0f, top - hang);
                    }
                    else
                    {
                        // Where something stands below: the mass rests on it.
                        resting[c, r] = Mathf.Max(MinThick, top - (g - Sink));
                        // A resting column reaches Sink below its ground, and is never thinner
                        // than MinThick.
                        cover[c, r] = resting[c, r];
                    }
                }
            }

            for (int r = 0; r < l.Used; r++)
                for (int c = 0; c < Columns; c++)
                {
                    float headroom = 0f;
                    // Border cells keep zero headroom, so the underside meets the crest all round
                    // the grid edge and the shell is closed.
                    if (c > 0 && r > 0 && c < Columns - 1 && r < l.Used - 1)
                    {
                        float sum = 0f;
                        for (int i = -1; i <= 1; i++)
                            for (int j = -1; j <= 1; j++)
                                sum += cover[c + i, r + j];
                        // The 3x3 mean smooths the underside, but a resting cell never gets
                        // thinner than its resting need.
                        headroom = Mathf.Max(sum / 9f, resting[c, r]);

                        // The last three columns and rows at each border thin out toward it.
                        int di = Mathf.Min(Mathf.Min(c, Columns - 1 - c), Mathf.Min(r, l.Used - 1 - r));
                        // di counts cells to the nearest border, so headroom is faded by
                        // Smooth(1/3), Smooth(2/3) and Smooth(1) on the inner rings.
                        headroom *= FinalAscentSummitScree.Smooth(di / 3f);
                    }
                    l.Under[c, r] = FinalAscentExitLip.Snap(l.Top[c, r] - headroom);
                }
        }

        // ----- Triangulation and treatment -----

        private static void Triangulate(Landing l, bool sandy, uint seed)
        {
            int cols = Columns, rows = l.Used;
            Vector3[] top = new Vector3[cols * rows], under = new Vector3[cols * rows];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    top[r * cols + c] = new Vector3(U(c), l.Top[c, r], V(r));
                    under[r * cols + c] = new Vector3(U(c), l.Under[c, r], V(r));
                }

            // Crest order; underside order is the reverse. A pinched triangle is left out.
            List<int[]> tris = new List<int[]>();
            // Face normals are summed unnormalised, so larger triangles weigh more in each vertex
            // normal.
            Vector3[] fn = new Vector3[top.Length];
            Vector3[] fb = new Vector3[under.Length];
            for (int r = 0; r + 1 < rows; r++)
                for (int c = 0; c + 1 < cols; c++)
                {
                    int i = r * cols + c, right = i + 1, far = i + cols, far1 = far + 1;
                    // The diagonal alternates by the parity of c + r, giving a checkerboard of
                    // splits.
                    int[][] split = ((c + r) & 1) == 0
                        ? new[] { new[] { i, far, far1 }, new[] { i, far1, right } }
                        : new[] { new[] { i, far, right }, new[] { far, far1, right } };
                    foreach (int[] t in split)
                    {
                        if (Pinched(l, t)) continue;
                        tris.Add(t);
                        Vector3 na = Vector3.Cross(top[t[1]] - top[t[0]], top[t[2]] - top[t[0]]);
                        // The underside takes the reverse winding of the crest, so its normals
                        // face the other way.
                        Vector3 nb = Vector3.Cross(under[t[2]] - under[t[0]], under[t[1]] - under[t[0]]);
                        for (int k = 0; k < 3; k++)
                        {
                            fn[t[k]] += na;
                            fb[t[k]] += nb;
                        }
                    }
                }
            for (int i = 0; i < top.Length; i++)
            {
                fn[i] = Unit(fn[i]);
                fb[i] = Unit(fb[i]);
            }

            // The split into ground and rock uses the crest's groundness, and Builder keeps its
            // own vertices for each.
            float[] ground = Groundness(l, sandy, seed);
            Builder peak = new Builder(l, top, fn);
            foreach (int[] t in tris)
            {
                // A triangle whose corners disagree on ground or rock is cut where the measure
                // crosses zero.
                int cut = -1;
                for (int k = 0; k < 3; k++)
                {
                    bool off = ground[t[k]] >= 0f;
                    // With mixed signs exactly one corner disagrees with the other two; cut marks
                    // that lone corner.
                    if (off != (ground[t[(k + 1) % 3]] >= 0f) && off != (ground[t[(k + 2) % 3]] >= 0f)) cut = k;
                }
                if (cut < 0)
                {
                    peak.Tri(ground[t[0]] >= 0f, Point.At(t[0]), Point.At(t[1]), Point.At(t[2]));
                    continue;
                }
                // The lone corner keeps one triangle and the other two corners form a quad of two
                // triangles. Example: groundness 0.2, -0.3, -0.1 cuts a→b at T = 0.4.
                int a = t[cut], b = t[(cut + 1) % 3], c = t[(cut + 2) % 3];
                Point cb = Point.Cut(a, b, ground), cc = Point.Cut(a, c, ground);
                bool ga = ground[a] >= 0f;
                peak.Tri(ga, Point.At(a), cb, cc);
                peak.Tri(!ga, cb, Point.At(b), Point.At(c));
                peak.Tri(!ga, cb, Point.At(c), cc);
            }

            // Underside vertices are appended after the crest vertices in the same lists and
            // shared through vmap; each underside triangle goes to the rock list.
            int[] vmap = Filled(top.Length);
            foreach (int[] t in tris)
            {
                // Underside triangles of near-zero area are skipped.
                if (Vector3.Cross(under[t[2]] - under[t[0]], under[t[1]] - under[t[0]]).sqrMagnitude <= 1e-8f)
                    continue;
                foreach (int k in new[] { t[0], t[2], t[1] })
                {
                    if (vmap[k] < 0)
                    {
                        vmap[k] = l.Verts.Count;
                        l.Verts.Add(under[k]);
                        l.Normals.Add(fb[k]);
                        // The underside is textured by a side projection, x + z against height, at
                        // 0.1 per metre.
                        l.Uv.Add(new Vector2(under[k].x + under[k].z, under[k].y) * 0.1f);
                    }
                    l.RockTris.Add(vmap[k]);
                }
            }
        }

        // Positive where the crest is flat enough to read as ground, negative where it reads as rock.
        private static float[] Groundness(Landing l, bool sandy, uint seed)
        {
            int rows = l.Used;
            float[] relief = new float[Columns * rows];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < Columns; c++)
                {
                    int i0 = Mathf.Max(c - 1, 0), i1 = Mathf.Min(c + 1, Columns - 1);
                    int j0 = Mathf.Max(r - 1, 0), j1 = Mathf.Min(r + 1, rows - 1);
                    // The crest slope is taken by central differences, one-sided at the grid
                    // border.
                    float dudv = (l.Top[i1, r] - l.Top[i0, r]) / ((i1 - i0) * Step);
                    float dudw = (l.Top[c, j1] - l.Top[c, j0]) / ((j1 - j0) * Step);
                    relief[r * Columns + c] = Mathf.Sqrt(dudv * dudv + dudw * dudw);
                }

            float[] rock = new float[Columns * rows];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < Columns; c++)
                {
                    // Sandy landings read as ground throughout.
                    if (sandy)
                    {
                        rock[r * Columns + c] = 1f;
                        continue;
                    }
                    float sum = 0f;
                    int n = 0;
                    for (int i = Mathf.Max(c - 1, 0); i <= Mathf.Min(c + 1, Columns - 1); i++)
                        for (int j = Mathf.Max(r - 1, 0); j <= Mathf.Min(r + 1, rows - 1); j++)
                        {
                            sum += relief[j * Columns + i];
                            n++;
                        }
                    // Groundness is the noisy threshold minus the mean 3x3 slope. Example: with
                    // zero noise, a slope of 0.5 gives +0.34 (ground) and a slope of 1.0 gives
                    // -0.16 (rock).
                    float drop = GroundSteep + GroundWander * FinalAscentExitLip.Signed(
                        U(c) / 5f, V(r) / 5f, seed ^ CrownSalt ^ 5u) - sum / n;
                    // Exactly zero would leave the side undecided.
                    rock[r * Columns + c] = Mathf.Abs(drop) < 0.001f ? 0.001f : drop;
                }
            return rock;
        }

        // A triangle whose every corner has no thickness between crest and underside.
        private static bool Pinched(Landing l, int[] t)
        {
            foreach (int k in t)
            {
                int c = k % Columns, r = k / Columns;
                // Any corner with more than 1 cm between crest and underside keeps the triangle.
                if (l.Top[c, r] - l.Under[c, r] > 0.01f) return false;
            }
            return true;
        }

        private static int[] Filled(int n)
        {
            int[] map = new int[n];
            for (int i = 0; i < n; i++) map[i] = -1;
            return map;
        }

        /// <summary>
        /// A zero sum falls back to straight up.
        /// </summary>
        private static Vector3 Unit(Vector3 n) => n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;

        private static float Sq(float x) => x * x;

        // ----- Laying -----

        private static int Lay(Transform parent, Vector3 tip, Landing l, Material ground, Material rock, out GameObject made)
        {
            made = null;
            // Two submeshes are made only when the materials differ and some ground triangles
            // exist; otherwise one list holds all triangles.
            bool split = !ReferenceEquals(ground, rock) && l.GroundTris.Count > 0;

            // When split, the ground list itself is used; otherwise a copy is taken, so appending
            // the rock triangles leaves l.GroundTris unchanged.
            List<int> tris = split ? l.GroundTris : new List<int>(l.GroundTris);
            if (!split) tris.AddRange(l.RockTris);
            // With no triangles nothing is created and made stays null.
            if (tris.Count == 0) return 0;

            // 32-bit indices allow more than 65535 vertices.
            Mesh mesh = new Mesh { name = Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(l.Verts);
            mesh.SetNormals(l.Normals);
            mesh.SetUVs(0, l.Uv);
            mesh.subMeshCount = split ? 2 : 1;
            mesh.SetTriangles(tris, 0);
            if (split) mesh.SetTriangles(l.RockTris, 1);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Passing false keeps the mesh readable on the CPU after upload.
            mesh.UploadMeshData(false);

            made = new GameObject(Name) { layer = FinalAscentGapFill.TerrainLayer };
            made.transform.SetParent(parent, false);
            // The vertices are offsets from the tip, so the object sits at the tip with no
            // rotation.
            made.transform.SetPositionAndRotation(tip, Quaternion.identity);
            made.transform.SetAsLastSibling();
            // The vertices are in the walkway's local frame, so a scaled parent would distort the shape.
            if ((made.transform.lossyScale - Vector3.one).sqrMagnitude > 1e-6f)
                Plugin.Log.LogWarning($"{Tag} Nadir landing: parent is scaled {made.transform.lossyScale} - shape distorted.");

            made.AddComponent<MeshFilter>().sharedMesh = mesh;
            made.AddComponent<MeshRenderer>().sharedMaterials = split
                ? new[] { ground, rock }
                : new[] { l.GroundTris.Count > 0 ? ground : rock };
            // The collider uses the render mesh, so the walkable surface matches what is drawn.
            made.AddComponent<MeshCollider>().sharedMesh = mesh;
            // Counts the triangles of both lists, whichever submesh layout was used.
            return (l.GroundTris.Count + l.RockTris.Count) / 3;
        }

        // ----- The lips -----

        private static FinalAscentNadirLips.Laid Laid(int i, ChainInstance next, Vector3 tip, Landing l,
                                                      float[,] ground, GameObject made, Material top, Material rock)
        {
            // Beyond is passed as a closure over this landing, so the lip code can test any offset
            // against the strip.
            FinalAscentNadirLips.Laid laid = new FinalAscentNadirLips.Laid
            {
                Place = i,
                Next = next,
                Form = FinalAscentNadirLips.Form.Tongue,
                Tip = tip,
                Body = made,
                Top = top,
                Rock = rock,
                Seed = l.Seed,
                LaneHalf = PathHalf,
                RimBand = 0f,
                Beyond = (u, v) => Beyond(l, u, v, out _, out _, out _),
                Ground = ground,
                GroundStep = Step,
                GroundSide = Side,
                GroundBehind = Behind,
            };

            // Vertices are in the walkway's local frame and the parent is unscaled.
            List<int> tris = new List<int>(l.GroundTris);
            tris.AddRange(l.RockTris);
            // The index covers crest and underside triangles alike.
            laid.Index(l.Verts, tris);

            // The two edge rows walk the strip's own edge, one metre apart, wherever the centreline
            // is still on the strip.
            float y = -HalfWidth, yEnd = LaneEnd(l) + EndVar;
            List<Vector3> right = new List<Vector3>(), left = new List<Vector3>();
            // Edge points are taken every metre from 5 m behind the tip to 3 m past the lane end,
            // skipping where the centreline itself is off the strip.
            for (float v = y; v <= yEnd; v += 1f)
            {
                float c = Centre(v, l.Lean, l.Seed);
                if (Beyond(l, c, v, out _, out _, out _) > 0f) continue;
                float wl = Width(v, 0u, l.Run, l.Seed), wr = Width(v, 1u, l.Run, l.Seed);
                right.Add(new Vector3(c + wr, 0f, v));
                left.Add(new Vector3(c - wl, 0f, v));
            }

            const float depth = 2f;
            // The brink runs out along the right edge and back along the left, closing a loop;
            // shoulder points sit 2 m further out, with the first and last pushed 2 m along the
            // strip.
            for (int k = 0; k < right.Count; k++)
            {
                laid.Brink.Add(Surface(laid, right[k], 0f, 0f));
                laid.Shoulder.Add(Surface(laid, right[k], depth, k == 0 ? -2f : k == right.Count - 1 ? 2f : 0f));
            }
            for (int k = left.Count - 1; k >= 0; k--)
            {
                laid.Brink.Add(Surface(laid, left[k], 0f, 0f));
                laid.Shoulder.Add(Surface(laid, left[k], -depth, k == 0 ? -2f : k == left.Count - 1 ? 2f : 0f));
            }
            foreach (Vector3 p in laid.Brink)
            {
                laid.Hangs.Add(false);
                // Brink points behind the tip are flagged as back points.
                laid.Back.Add(p.z - tip.z < 0f);
            }

            // The walk path follows the centreline while the crest stands above its ground.
            for (float a = -2f; a <= l.Run + RunOut; a += 1f)
            {
                float c = Centre(a, l.Lean, l.Seed), h = laid.TopAt(tip.x + c, tip.z + a),
                      g = laid.GroundAt(tip.x + c, tip.z + a);
                if (float.IsNaN(h) || (!float.IsNaN(g) && h <= g + 0.05f)) break;
                laid.Path.Add(new Vector3(tip.x + c, h, tip.z + a));
            }
            FinalAscentNadirLips.Bound(laid, l.Verts);
            return laid;
        }

        private static Vector3 Surface(FinalAscentNadirLips.Laid laid, Vector3 at, float du, float dv)
        {
            float x = laid.Tip.x + at.x + du, z = laid.Tip.z + at.z + dv;
            float h = laid.TopAt(x, z);
            // Where no crest height is found, the point falls back to the crest start height.
            return new Vector3(x, float.IsNaN(h) ? laid.Tip.y - TopDrop : h, z);
        }

        internal sealed class Landing
        {
            /// <summary>
            /// Set only when Shape declined to shape: the reason, or the flush message.
            /// </summary>
            internal string Note;
            internal bool Flush;
            internal float Run, Drop, Lean;
            internal uint Seed;
            /// <summary>
            /// WidthLeast starts at the float maximum so the first Min takes any width.
            /// </summary>
            internal float WidthLeast = float.MaxValue, WidthMost;
            /// <summary>
            /// Rows actually shaped; Top and Under are Columns by Used.
            /// </summary>
            internal int Used;
            internal float[,] Top, Under;
            internal uint Print;
            /// <summary>
            /// Verts and the lists after it are created by Builder and filled by Triangulate: crest
            /// vertices first, then underside vertices.
            /// </summary>
            internal List<Vector3> Verts, Normals;
            internal List<Vector2> Uv;
            internal List<int> GroundTris, RockTris;
        }

        private struct Point
        {
            /// <summary>
            /// B is -1 for a plain grid vertex; otherwise the point lies T of the way from A to B.
            /// </summary>
            internal int A, B;
            internal float T;

            internal static Point At(int k) => new Point { A = k, B = -1 };

            internal static Point Cut(int a, int b, float[] lean)
            {
                // The lower index always comes first, so one edge cut from either side gives the
                // same key and the same vertex.
                int i = Mathf.Min(a, b), j = Mathf.Max(a, b);
                return new Point { A = i, B = j, T = lean[i] / (lean[i] - lean[j]) };
            }
        }

        private sealed class Builder
        {
            private readonly Landing _l;
            private readonly Vector3[] _top, _normals;
            /// <summary>
            /// Ground and rock keep separate vertex maps, since their UVs are projected
            /// differently.
            /// </summary>
            private readonly Dictionary<long, int> _ground = new Dictionary<long, int>();
            private readonly Dictionary<long, int> _rock = new Dictionary<long, int>();

            internal Builder(Landing l, Vector3[] top, Vector3[] normals)
            {
                _l = l;
                _top = top;
                _normals = normals;
                // Creating the builder resets the landing's mesh lists.
                l.Verts = new List<Vector3>();
                l.Normals = new List<Vector3>();
                l.Uv = new List<Vector2>();
                l.GroundTris = new List<int>();
                l.RockTris = new List<int>();
            }

            internal void Tri(bool ground, Point a, Point b, Point c)
            {
                Vector3 av = Where(a), bv = Where(b), cv = Where(c);
                // Sliver triangles with a squared cross product under 1e-6 are dropped.
                if (Vector3.Cross(bv - av, cv - av).sqrMagnitude < 1e-6f) return;
                List<int> tris = ground ? _l.GroundTris : _l.RockTris;
                tris.Add(Index(ground, a, av));
                tris.Add(Index(ground, b, bv));
                tris.Add(Index(ground, c, cv));
            }

            private Vector3 Where(Point p) => p.B < 0 ? _top[p.A] : _top[p.A] + (_top[p.B] - _top[p.A]) * p.T;

            private int Index(bool ground, Point p, Vector3 at)
            {
                Dictionary<long, int> map = ground ? _ground : _rock;
                // B + 1 is at most the grid area, far below 1000003, so keys never collide; a
                // plain vertex has key A * 1000003.
                long key = p.A * 1000003L + p.B + 1L;
                if (map.TryGetValue(key, out int existing)) return existing;
                existing = _l.Verts.Count;
                map[key] = existing;
                _l.Verts.Add(at);
                // A cut vertex takes the normal interpolated between its two ends and
                // renormalised.
                _l.Normals.Add(p.B < 0 ? _normals[p.A] : Unit(_normals[p.A] + (_normals[p.B] - _normals[p.A]) * p.T));
                // Ground is projected from above on x and z, and rock from the side on x + z and
                // height, both at 0.1 per metre.
                _l.Uv.Add(ground ? new Vector2(at.x, at.z) * 0.1f : new Vector2(at.x + at.z, at.y) * 0.1f);
                return existing;
            }
        }
    }
}

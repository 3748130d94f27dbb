/*
 * Closes the open front edge of each chain block that follows a Nadir block with generated rock,
 * and clears that block's props from the Nadir podium and exit. Build picks slots through Faces,
 * and BuildOne probes 111 columns around the walkway tip with downward raycasts through Find and
 * Ground. Shape and Section turn the found edges into runs of closed 32-point cross-sections, and
 * Lay turns each run into a mesh with a collider under one holder object. ClearPodium works
 * separately: it collects spawned pieces in two boxes placed relative to the Nadir exit, adds
 * pieces resting on them, and destroys them all. Ground and RestsOn share the static Hits buffer,
 * so each must read its results before the next raycast.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    // The rock face under the Nadir walkway's tip: every column along the next block's open front edge
    // gets one cross-section (cap, face, foot, underside, back), runs of columns are joined into meshes,
    // and the next block's props that stand on the Nadir podium or its exit are cleared.
    internal static class FinalAscentNadirFront
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Column spacing along x: with HalfWidth 220 this gives round(440 / 4) + 1 = 111 columns
        /// from tip.x - 220 to tip.x + 220.
        /// </summary>
        private const float Cell = 4f;
        private const float HalfWidth = 220f;
        /// <summary>
        /// Each column is sampled along z from 100 behind the tip to 140 ahead of it, in steps of
        /// 2, which is 121 samples.
        /// </summary>
        private const float ScanBack = 100f;
        private const float ScanAhead = 140f;
        private const float ScanStep = 2f;
        /// <summary>
        /// Ground hits count only between 110 below and 12 above the tip's height.
        /// </summary>
        private const float Below = 110f;
        private const float Above = 12f;
        private const float InReach = 8f;
        private const float FarReach = 36f;
        /// <summary>
        /// Neighbouring edges further apart than this in z or y start a new run.
        /// </summary>
        private const float JumpZ = 32f;
        private const float JumpY = 18f;
        /// <summary>
        /// Runs of fewer columns than this are dropped.
        /// </summary>
        private const int MinRun = 3;
        private const float TaperColumns = 6f;
        private const float TaperLeast = 0.12f;
        private const float Depth = 40f;
        private const float DepthVar = 40f;
        private const float Lean = -0.08f;
        private const float LeanVar = 0.3f;
        private const float Bulge = 4f;
        private const float BulgeFrom = 0.35f;
        private const float Tuck = 0.25f;
        private const float UnderRise = 0.42f;
        private const float UnderReach = 0.6f;
        private const float Jut = 1.5f;
        private const float JutVar = 6f;
        private const float JutMid = 2.5f;
        private const float JutFine = 1.2f;
        private const float Rise = 0.2f;
        private const float RiseVar = 1.4f;
        private const float ReachLeast = 0.6f;
        private const float CapSink = 1.5f;
        private const float Plate = 2.2f;
        private const float Rib = 1.5f;
        private const float Grain = 0.5f;
        /// <summary>
        /// The five parts have 5 + 16 + 2 + 6 + 2 = 31 rows, and one more row repeats row 0 to
        /// close the loop, giving Rows = 32.
        /// </summary>
        private const int CapRows = 5;
        private const int FaceRows = 16;
        private const int FootRows = 2;
        private const int UnderRows = 6;
        private const int BackRows = 2;
        internal const int Rows = 32;
        /// <summary>
        /// Each noise field XORs its own salt into the seed, so the fields do not share one
        /// pattern.
        /// </summary>
        private const uint DepthSalt = 991297u;
        private const uint LeanSalt = 991298u;
        private const uint BulgeSalt = 991299u;
        private const uint JutSalt = 991300u;
        private const uint RiseSalt = 991301u;
        private const uint GullySalt = 991302u;
        private const uint TuckSalt = 991303u;
        private const uint PlateSalt = 991304u;
        private const uint RibSalt = 991305u;
        private const float SupportLift = 2.5f;
        private const float SupportReach = 3f;
        private const float SupportMargin = 1f;
        private const int SupportRounds = 4;
        /// <summary>
        /// Near grows each box by twice this in size, which is 40 on every side.
        /// </summary>
        private const float PropReach = 40f;
        /// <summary>
        /// Reaches shrinks renderer bounds by twice this in size, which is 1 on every side.
        /// </summary>
        private const float RendererMargin = 1f;
        /// <summary>
        /// Columns within 6 of the tip's x lie under the walkway lane, and their cap is kept 0.5
        /// below the tip's height.
        /// </summary>
        private const float LaneHalf = 6f;
        private const float UnderWalk = 0.5f;

        /// <summary>
        /// Podium and exit boxes in Nadir camp coordinates; ClearPodium shifts them to each Nadir's
        /// exit.
        /// </summary>
        private static readonly Vector3 PodiumMin = new Vector3(-24f, 948f, 390f);
        private static readonly Vector3 PodiumMax = new Vector3(34f, 1030f, 456f);
        private static readonly Vector3 ExitMin = new Vector3(1f, 996f, 452f);
        private static readonly Vector3 ExitMax = new Vector3(15f, 1022f, 468f);
        /// <summary>
        /// Shared hit buffer; any hits beyond 64 in one cast are not seen.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        /// <summary>
        /// Matched as case-insensitive substrings, so a name such as "Plateau" counts because it
        /// contains "plat".
        /// </summary>
        private static readonly string[] RockNames = new string[] { "rock", "stone", "basalt", "bassalt", "boulder", "cliff", "pillar", "plat", "crystal" };

        /// <summary>
        /// Per-column probe result. Z and Y are the edge position, In is the lowest ground up to
        /// InReach past the edge, Far is the lowest ground 12 to 36 past it, and Ceiling caps the
        /// cap height. All of these except Ceiling stay NaN unless Found.
        /// </summary>
        internal struct Edge
        {
            internal float X;
            internal float Z;
            internal float Y;
            internal float In;
            internal float Far;
            internal float Ceiling;
            internal bool Found;
        }

        /// <summary>
        /// True only when slot i follows a Nadir slot, has no ModId, owns itself (Owner equals
        /// Index), and is not Shore, Nadir or Kiln. A Citadel qualifies only if FinalAscentSolo
        /// does not build its footing, and nothing qualifies while ChainBuild is off or for slot 0.
        /// </summary>
        internal static bool Faces(int i)
        {
            List<ChainInstance> instances = FinalAscentChain.Instances;
            if (!FinalAscentBuilder.ChainBuild || i <= 0 || i >= instances.Count)
            {
                return false;
            }
            ChainInstance next = instances[i];
            ChainKind kind = next.Kind;
            return instances[i - 1].Kind == ChainKind.Nadir
                && next.ModId == null
                && next.Owner == next.Index
                && kind != ChainKind.Shore
                && kind != ChainKind.Nadir
                && kind != ChainKind.Kiln
                && (kind != ChainKind.Citadel || !FinalAscentSolo.BuildsFooting(i));
        }

        internal static void Build()
        {
            // Syncs transforms so the raycasts see the current placement of every block; the
            // second sync below registers the new mesh colliders.
            Physics.SyncTransforms();
            List<ChainInstance> instances = FinalAscentChain.Instances;
            List<string> report = new List<string>();
            for (int i = 1; i < instances.Count; i++)
            {
                if (!Faces(i) || instances[i].Root == null)
                {
                    continue;
                }
                // Each slot fails on its own: the error is logged, that slot's edge stays open,
                // and the other slots still build.
                try
                {
                    report.Add(BuildOne(i, instances[i]));
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError(string.Format("{0} Nadir front of slot {1} failed - its front edge stays open: {2}", Tag, i + 1, ex));
                }
            }
            Physics.SyncTransforms();
            if (report.Count > 0)
            {
                Plugin.Log.LogInfo(Tag + " Builder: Nadir fronts: " + string.Join("; ", report) + ".");
            }
        }

        private static string BuildOne(int i, ChainInstance next)
        {
            // The walkway end is carried from Nadir camp space to the exit of the previous slot:
            // exit + (walkEnd - camp).
            Vector3 tip = FinalAscentChain.ExitAt(i - 1) - FinalAscentChain.NadirCamp + FinalAscentChain.NadirWalkEnd;
            if (!FinalAscentNadirLook.Pick(i, next, out Material ground, out Material rock, out string why))
            {
                return string.Format("{0} slot {1}: no ground or rock material - no face", next.Kind, i + 1);
            }

            List<Edge> edges = new List<Edge>();
            int columns = Mathf.RoundToInt(2f * HalfWidth / Cell) + 1;
            for (int c = 0; c < columns; c++)
            {
                edges.Add(Find(next, tip, tip.x - HalfWidth + c * Cell));
            }

            // The seed comes from the global seed and the slot index, so each slot's face differs
            // and the same inputs give the same face again.
            uint seed = (uint)(FinalAscent.Seed ^ FinalAscentGeneration.StableHash("nadirfront|" + i.ToString()));
            List<Vector3[,]> runs = Shape(edges, seed);
            if (runs.Count == 0)
            {
                return string.Format("{0} slot {1}: no open front edge in reach", next.Kind, i + 1);
            }

            Transform parent = FinalAscentChain.AddOnParent(next);
            GameObject holder = new GameObject("FA_NadirFront");
            holder.layer = FinalAscentGapFill.TerrainLayer;
            holder.transform.SetParent(parent, false);
            // Vertices are world positions taken from raycasts, so the holder is placed at the
            // world origin with no rotation.
            holder.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            holder.transform.SetAsLastSibling();

            int triangles = 0;
            int laid = 0;
            // Starting value of the fingerprint over every run's point heights and depths, which
            // is logged as eight hex digits.
            uint print = 2166136261u;
            for (int r = 0; r < runs.Count; r++)
            {
                triangles += Lay(holder.transform, runs[r], string.Format("FA_NadirFront {0}", r), ground, rock);
                // Minus 2 leaves out the two collapsed end columns that Run adds around each run.
                laid += runs[r].GetLength(0) - 2;
                print = Print(print, runs[r]);
            }

            // A run needs at least MinRun found edges, so these ranges are always set by the time
            // they are logged.
            float zMin = float.MaxValue;
            float zMax = float.MinValue;
            float yMin = float.MaxValue;
            float yMax = float.MinValue;
            foreach (Edge edge in edges)
            {
                if (edge.Found)
                {
                    zMin = Mathf.Min(zMin, edge.Z);
                    zMax = Mathf.Max(zMax, edge.Z);
                    // Heights are logged relative to the tip, and the format shows the sign, e.g.
                    // "-6..+2".
                    yMin = Mathf.Min(yMin, edge.Y - tip.y);
                    yMax = Mathf.Max(yMax, edge.Y - tip.y);
                }
            }
            return string.Format("{0} slot {1}: {2} columns in {3} run(s), {4} triangles, edge z {5:F0}..{6:F0} ",
                    next.Kind, i + 1, laid, runs.Count, triangles, zMin, zMax)
                + string.Format("{0:+0;-0}..{1:+0;-0} to the walkway tip {2}, '{3}'/'{4}', print {5:X8}",
                    yMin, yMax, FinalAscentBuilder.Fmt(tip), ground.name, rock.name, print);
        }

        // Scans one column from behind the tip forwards for the first ground after open air and
        // narrows the edge down by bisection.
        private static Edge Find(ChainInstance next, Vector3 tip, float x)
        {
            // Only the first change from open air to ground along the scan counts. If the first
            // sample already hits ground, there is no gap, and the edge is returned unfound.
            Edge edge = new Edge
            {
                X = x,
                Z = float.NaN,
                Y = float.NaN,
                In = float.NaN,
                Far = float.NaN,
                Ceiling = Mathf.Abs(x - tip.x) < LaneHalf ? tip.y - UnderWalk : float.PositiveInfinity
            };
            float low = tip.y - Below;
            float high = tip.y + Above;
            // NaN until a sample misses; a hit before any miss means the column started on ground.
            float lastMiss = float.NaN;
            for (float z = tip.z - ScanBack; z <= tip.z + ScanAhead; z += ScanStep)
            {
                float y = Ground(next, x, z, low, high);
                if (float.IsNaN(y))
                {
                    lastMiss = z;
                    continue;
                }
                if (float.IsNaN(lastMiss))
                {
                    return edge;
                }
                float hit = z;
                float miss = lastMiss;
                // Three halvings shrink the 2-unit bracket to 0.25. For example, with miss 10 and
                // hit 12 the probes go 11, then 11.5 or 10.5, and so on, and hit ends within 0.25
                // of the true edge.
                for (int step = 0; step < 3; step++)
                {
                    float mid = 0.5f * (miss + hit);
                    float midY = Ground(next, x, mid, low, high);
                    if (float.IsNaN(midY))
                    {
                        miss = mid;
                    }
                    else
                    {
                        hit = mid;
                        y = midY;
                    }
                }
                edge.Found = true;
                edge.Z = FinalAscentExitLip.Snap(hit);
                edge.Y = FinalAscentExitLip.Snap(y);
                edge.In = edge.Y;
                // In starts at the edge height and keeps the lowest ground found 2, 4, 6 and 8
                // past the edge.
                for (float ahead = ScanStep; ahead <= InReach; ahead += ScanStep)
                {
                    float inY = Ground(next, x, hit + ahead, low, high);
                    if (!float.IsNaN(inY))
                    {
                        edge.In = Mathf.Min(edge.In, FinalAscentExitLip.Snap(inY));
                    }
                }
                // Far samples 12, 20, 28 and 36 past the edge with the window 40 lower, and stays
                // NaN when none of them hit.
                for (float ahead = 12f; ahead <= FarReach; ahead += 8f)
                {
                    float farY = Ground(next, x, hit + ahead, low - 40f, high);
                    if (!float.IsNaN(farY))
                    {
                        edge.Far = float.IsNaN(edge.Far) ? FinalAscentExitLip.Snap(farY) : Mathf.Min(edge.Far, FinalAscentExitLip.Snap(farY));
                    }
                }
                return edge;
            }
            return edge;
        }

        /// <summary>
        /// Casts one ray from 20 above high down to low and returns the highest hit within [low,
        /// high] on a collider that Fixed accepts, or NaN if there is none.
        /// </summary>
        private static float Ground(ChainInstance next, float x, float z, float low, float high)
        {
            float best = float.NaN;
            int mask = 1 << FinalAscentGapFill.TerrainLayer | 1 << FinalAscentGapFill.MapLayer;
            // Ray length high - low + 20 from high + 20 ends exactly at low.
            int count = Physics.RaycastNonAlloc(new Vector3(x, high + 20f, z), Vector3.down, Hits, high - low + 20f, mask, QueryTriggerInteraction.Ignore);
            for (int h = 0; h < count; h++)
            {
                float y = Hits[h].point.y;
                if (y < low || y > high || !Fixed(Hits[h].collider, next))
                {
                    continue;
                }
                if (float.IsNaN(best) || y > best)
                {
                    best = y;
                }
            }
            return best;
        }

        /// <summary>
        /// Accepts a collider as standing ground of the block. It must be under the block root or
        /// its terrain, on the terrain or map layer, not named with "Wall", not a moving rigidbody
        /// and not under Lava.
        /// </summary>
        internal static bool Fixed(Collider hit, ChainInstance next)
        {
            if (hit == null || next == null || next.Root == null)
            {
                return false;
            }
            Transform at = hit.transform;
            Transform root = next.Root.transform;
            Transform terrain = next.Terrain != null ? next.Terrain.transform : null;
            if (!at.IsChildOf(root) && (terrain == null || !at.IsChildOf(terrain)))
            {
                return false;
            }
            int layer = hit.gameObject.layer;
            if (layer != FinalAscentGapFill.TerrainLayer && layer != FinalAscentGapFill.MapLayer)
            {
                return false;
            }
            if (hit.name.Contains("Wall")
                || (hit.attachedRigidbody != null && !hit.attachedRigidbody.isKinematic)
                || hit.GetComponentInParent<Lava>() != null)
            {
                return false;
            }
            // The walk stops at the root or the terrain. Any ancestor named FA_ is rejected, which
            // also keeps Ground from measuring the faces this class builds, as is any ancestor
            // containing "Water".
            for (Transform t = at; t != null && t != root && t != terrain; t = t.parent)
            {
                if (t.name.StartsWith("FA_", StringComparison.Ordinal) || t.name.IndexOf("Water", StringComparison.Ordinal) >= 0)
                {
                    return false;
                }
                // The first ancestor that sits directly under a spawner decides by its own name:
                // spawned rocks count as ground, and any other spawned prop does not.
                if (t.parent != null && Spawner(t.parent))
                {
                    return Rocky(t.name);
                }
            }
            return true;
        }

        /// <summary>
        /// True for a transform that holds any of the three spawner kinds whose children Fixed
        /// judges by name.
        /// </summary>
        private static bool Spawner(Transform t)
        {
            return t.GetComponent<PropSpawner>() != null
                || t.GetComponent<DecorSpawner>() != null
                || t.GetComponent<DesertRockSpawner>() != null;
        }

        internal static bool Rocky(string name)
        {
            foreach (string rockName in RockNames)
            {
                if (name.IndexOf(rockName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        // Splits the columns into runs of found edges without big jumps and shapes each run.
        internal static List<Vector3[,]> Shape(List<Edge> edges, uint seed)
        {
            List<Vector3[,]> runs = new List<Vector3[,]>();
            int start = -1;
            for (int c = 0; c <= edges.Count; c++)
            {
                bool found = c < edges.Count && edges[c].Found;
                bool joined = found && start >= 0
                    && Mathf.Abs(edges[c].Z - edges[c - 1].Z) <= JumpZ
                    && Mathf.Abs(edges[c].Y - edges[c - 1].Y) <= JumpY;
                if (start >= 0 && !joined)
                {
                    if (c - start >= MinRun)
                    {
                        runs.Add(Run(edges, start, c - 1, seed));
                    }
                    start = -1;
                }
                if (found && start < 0)
                {
                    start = c;
                }
            }
            return runs;
        }

        /// <summary>
        /// Rows gets count + 2 columns: column 0 and column count + 1 are filled by Collapse, and
        /// the real sections sit in 1..count.
        /// </summary>
        private static Vector3[,] Run(List<Edge> edges, int from, int to, uint seed)
        {
            int count = to - from + 1;
            Vector3[,] rows = new Vector3[count + 2, Rows];
            for (int c = 0; c < count; c++)
            {
                // fromEnd counts columns to the nearer end of the run, e.g. 0 and 2 for the first
                // and third columns of ten. Taper blends from TaperLeast towards 1 through
                // Smooth(fromEnd / 6) and scales the section's size and relief.
                float fromEnd = Mathf.Min(c, count - 1 - c);
                float taper = TaperLeast + (1f - TaperLeast) * FinalAscentExitLip.Smooth(fromEnd / TaperColumns);
                Vector3[] section = Section(edges[from + c], taper, seed);
                for (int r = 0; r < Rows; r++)
                {
                    rows[c + 1, r] = section[r];
                }
            }
            // The end points sit half a cell (2 units) beyond the first and last columns along x.
            Collapse(rows, 1, 0, -2f);
            Collapse(rows, count, count + 1, 2f);
            return rows;
        }

        // Closes a run's end: the whole end section collapses to one point below its cap.
        private static void Collapse(Vector3[,] rows, int near, int at, float dx)
        {
            Vector3 sum = Vector3.zero;
            for (int r = 0; r < CapRows; r++)
            {
                sum += rows[near, r];
            }
            Vector3 point = sum * (1f / CapRows) + new Vector3(dx, -CapSink, 0f);
            point = new Vector3(FinalAscentExitLip.Snap(point.x), FinalAscentExitLip.Snap(point.y), FinalAscentExitLip.Snap(point.z));
            for (int r = 0; r < Rows; r++)
            {
                rows[at, r] = point;
            }
        }

        /// <summary>
        /// Every shape value is noise taken at the column's x, and each field uses its own scale
        /// and salt. The rows are built in the order cap, face, foot, underside and back, then
        /// pushed along their normals, then lowered under the walkway lane if needed.
        /// </summary>
        internal static Vector3[] Section(Edge e, float taper, uint seed)
        {
            float x = e.X;
            // Gully grows where the ridged noise rises above 0.62. It cuts jut by the factor 1 -
            // 0.6·gully and rise by 0.4·gully; jut never goes under 0.5 and rise never under 0.15.
            float gully = FinalAscentExitLip.Smooth((FinalAscentExitLip.Ridged(x / 29f, 4.4f, seed ^ GullySalt) - 0.62f) / 0.38f);
            float depth = (Depth + DepthVar * FinalAscentSummitScree.Noise(x / 53f, 0.7f, seed ^ DepthSalt)) * taper;
            float lean = Lean + LeanVar * FinalAscentSummitScree.Noise(x / 37f, 1.9f, seed ^ LeanSalt);
            float bulge = Bulge * (FinalAscentSummitScree.Noise(x / 23f, 3.1f, seed ^ BulgeSalt) - BulgeFrom) * taper;
            float jut = Mathf.Max(0.5f,
                (Jut
                 + JutVar * FinalAscentSummitScree.Noise(x / 41f, 0.4f, seed ^ JutSalt)
                 + JutMid * FinalAscentSummitScree.Noise(x / 11f, 4.4f, seed ^ JutSalt ^ 2u)
                 + JutFine * FinalAscentSummitScree.Noise(x / 4.3f, 2.6f, seed ^ JutSalt ^ 1u))
                * (1f - 0.6f * gully) * taper);
            float rise = Mathf.Max(0.15f, Rise + RiseVar * FinalAscentSummitScree.Noise(x / 11f, 5.2f, seed ^ RiseSalt) - 0.4f * gully);
            float tuck = Tuck * depth * (0.6f + 0.8f * FinalAscentSummitScree.Noise(x / 19f, 6.3f, seed ^ TuckSalt));

            Vector3[] raw = new Vector3[Rows];
            int k = 0;
            // The scan moved towards +z from open air to ground, so the lip lies jut units out
            // over the open side and the cap top stands rise above the edge.
            float top = e.Y + rise;
            float lip = e.Z - jut;
            // Reach is how far behind the edge the cap starts: 60% to 100% of InReach as the noise
            // runs from 0 to 1.
            float reach = InReach * (ReachLeast + (1f - ReachLeast) * FinalAscentSummitScree.Noise(x / 13f, 7.1f, seed ^ JutSalt ^ 3u));

            // Cap: from the ground behind the edge over the lip.
            raw[k++] = new Vector3(x, e.In - CapSink, e.Z + reach);
            raw[k++] = new Vector3(x, Mathf.Min(e.In, e.Y) - 0.35f, e.Z + 0.5f * reach);
            raw[k++] = new Vector3(x, e.Y + 0.55f * rise, e.Z + 1.2f);
            raw[k++] = new Vector3(x, top, e.Z - 0.45f * jut);
            raw[k++] = new Vector3(x, top - 0.5f, lip);

            // Face.
            float faceTop = top - 0.5f;
            for (int w = 1; w <= FaceRows; w++)
            {
                float t = w / (float)FaceRows;
                float drop = 0.9f * depth * t;
                // The face drops 0.9·depth over 16 rows. Lean shifts z by lean·drop, so the base
                // Lean of -0.08 tilts the face out over the open side. The bulge term peaks at t =
                // 0.5, where 4·t·(1 - t) = 1, moving that row bulge units towards -z.
                raw[k++] = new Vector3(x, faceTop - drop, lip + lean * drop - bulge * 4f * t * (1f - t));
            }

            // Foot.
            Vector3 faceEnd = raw[k - 1];
            raw[k++] = new Vector3(x, faceEnd.y - 0.07f * depth, faceEnd.z + 0.5f * tuck);
            // The second foot row sits exactly depth below the edge and is tucked back by tuck
            // under the face.
            raw[k++] = new Vector3(x, e.Y - depth, faceEnd.z + tuck);

            // Underside, rising back towards the cliff.
            Vector3 foot = raw[k - 1];
            // The underside returns at least 0.6·depth behind the edge and at least 6 past the
            // foot, ending 0.42·depth below the edge.
            float underZ = Mathf.Max(e.Z + UnderReach * depth, foot.z + 6f);
            float underY = e.Y - UnderRise * depth;
            if (!float.IsNaN(e.Far))
            {
                // Where there is ground farther on, the underside end drops to 3 below it, but it
                // is always kept at least 2 above the foot.
                underY = Mathf.Min(underY, e.Far - 3f);
            }
            underY = Mathf.Max(underY, foot.y + 2f);
            for (int u = 1; u <= UnderRows; u++)
            {
                float t = u / (float)UnderRows;
                // The height fraction is t·(2 - t)·0.5 + 0.5·t, which is 0.625 at t = 0.5 and 1 at
                // t = 1, so the underside rises fastest near the foot.
                raw[k++] = new Vector3(x,
                    foot.y + (underY - foot.y) * t * (2f - t) * 0.5f + (underY - foot.y) * 0.5f * t,
                    foot.z + (underZ - foot.z) * t);
            }

            // Back, closing the section to its first row.
            Vector3 underEnd = raw[k - 1];
            for (int b = 1; b <= BackRows; b++)
            {
                // The two back rows sit at 1/3 and 2/3 of the way from the underside end to row 0.
                float t = b / 3f;
                raw[k++] = underEnd + (raw[0] - underEnd) * t;
            }
            raw[k] = raw[0];

            Vector3[] section = new Vector3[Rows];
            for (int r = 0; r < Rows; r++)
            {
                // Displacement weights per row: none on cap rows 0 to 3 and on row 31, 0.4 on the
                // lip row, full on the face and foot, 0.6 on the underside, 0.35 on the back. All
                // are scaled by taper.
                float weight = r < 4 ? 0f : r < 5 ? 0.4f : r < 23 ? 1f : r < 29 ? 0.6f : r < 31 ? 0.35f : 0f;
                weight *= taper;
                Vector3 point = raw[r];
                if (weight > 0f)
                {
                    // Rows 0 and 31 are the same point, so neighbours wrap over 31 points: before
                    // is row r - 1 and after is r + 1, with row 0 seeing rows 30 and 1.
                    Vector3 before = raw[(r + Rows - 2) % (Rows - 1)];
                    Vector3 after = raw[(r + 1) % (Rows - 1)];
                    float dz = after.z - before.z;
                    float dy = after.y - before.y;
                    float length = Mathf.Sqrt(dz * dz + dy * dy);
                    if (length > 0.0001f)
                    {
                        // Face and foot rows sample the relief along y and the underside and back
                        // along z, and the push moves the point along (dy, -dz) / length,
                        // perpendicular to its neighbours' chord.
                        float along = r < 23 ? point.y : point.z;
                        float push = FinalAscentExitLip.Plate(x, along, seed ^ PlateSalt, 9f, 7f, Plate, 0.15f, 0.14f)
                            + Rib * FinalAscentExitLip.Signed(x / 11f, along / 9f, seed ^ RibSalt)
                            + Grain * FinalAscentExitLip.Signed(x / 3.3f, along / 3.7f, seed ^ RibSalt ^ 1u);
                        point.z += weight * push * dy / length;
                        point.y -= weight * push * dz / length;
                    }
                }
                if (r > 5 && r <= 22)
                {
                    // Rows 6 to 22 must each sit at least 0.2·depth / 16 below the row above them
                    // (0.5 for depth 40), so the relief cannot fold the face upward.
                    point.y = Mathf.Min(point.y, section[r - 1].y - 0.2f * depth / FaceRows);
                }
                section[r] = new Vector3(FinalAscentExitLip.Snap(point.x), FinalAscentExitLip.Snap(point.y), FinalAscentExitLip.Snap(point.z));
            }
            // Row 31 is set from row 0 after displacement, so the seam between the first and last
            // rows stays exact.
            section[Rows - 1] = section[0];

            // Under the walkway lane the cap stays below the walkway.
            float lift = 0f;
            for (int r = 0; r < CapRows; r++)
            {
                lift = Mathf.Max(lift, section[r].y - e.Ceiling);
            }
            if (lift > 0f)
            {
                lift = Mathf.Ceil(lift * 16f) / 16f;
                for (int r = 0; r < Rows; r++)
                {
                    section[r].y -= lift;
                }
            }
            return section;
        }

        /// <summary>
        /// Folds every point's y and z, rounded to 1/16, into the fingerprint; x is left out.
        /// </summary>
        private static uint Print(uint print, Vector3[,] rows)
        {
            for (int c = 0; c < rows.GetLength(0); c++)
            {
                for (int r = 0; r < Rows; r++)
                {
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(rows[c, r].y * 16f));
                    print = FinalAscentSummitScree.Fold(print, Mathf.RoundToInt(rows[c, r].z * 16f));
                }
            }
            return print;
        }

        /// <summary>
        /// Vertex index is c·Rows + r. Each quad between neighbouring columns and rows becomes two
        /// triangles, and the strips between cap rows 0 to 4 take the ground material. Returns the
        /// triangle count, or 0 when nothing is laid.
        /// </summary>
        private static int Lay(Transform holder, Vector3[,] rows, string name, Material ground, Material rock)
        {
            int columns = rows.GetLength(0);
            List<Vector3> vertices = new List<Vector3>(columns * Rows);
            List<Vector2> uvs = new List<Vector2>(columns * Rows);
            Vector3[] normals = new Vector3[columns * Rows];
            for (int c = 0; c < columns; c++)
            {
                for (int r = 0; r < Rows; r++)
                {
                    Vector3 v = rows[c, r];
                    vertices.Add(v);
                    // Cap rows are mapped from above using x and z, and all other rows from the
                    // side using x + z and y, at 0.1 per unit.
                    uvs.Add(r < CapRows ? new Vector2(v.x, v.z) * 0.1f : new Vector2(v.x + v.z, v.y) * 0.1f);
                }
            }

            List<int> groundTriangles = new List<int>();
            List<int> rockTriangles = new List<int>();
            for (int c = 0; c < columns - 1; c++)
            {
                for (int r = 0; r < Rows - 1; r++)
                {
                    int a = c * Rows + r;
                    int b = a + 1;
                    int d = a + Rows;
                    int e = d + 1;
                    List<int> into = r < 4 ? groundTriangles : rockTriangles;
                    Triangle(vertices, normals, into, a, d, e);
                    Triangle(vertices, normals, into, a, e, b);
                }
            }
            // Normals add up raw cross products, so larger triangles weigh more, and a vertex with
            // no triangle gets straight up.
            for (int n = 0; n < normals.Length; n++)
            {
                normals[n] = normals[n].sqrMagnitude > 1e-12f ? normals[n].normalized : Vector3.up;
            }
            for (int c = 0; c < columns; c++)
            {
                // Rows 0 and 31 are separate vertices at one position, so their normals are
                // averaged to avoid a lighting seam.
                Vector3 seam = (normals[c * Rows] + normals[c * Rows + Rows - 1]).normalized;
                normals[c * Rows] = seam;
                normals[c * Rows + Rows - 1] = seam;
            }

            // Two submeshes are used only when the ground material exists, differs from the rock
            // and has triangles; otherwise everything goes to the rock.
            bool twoMaterials = ground != null && ground != rock && groundTriangles.Count > 0;
            if (!twoMaterials)
            {
                rockTriangles.AddRange(groundTriangles);
                groundTriangles.Clear();
            }
            if (rockTriangles.Count == 0)
            {
                return 0;
            }

            Mesh mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = twoMaterials ? 2 : 1;
            if (twoMaterials)
            {
                mesh.SetTriangles(groundTriangles, 0);
                mesh.SetTriangles(rockTriangles, 1);
            }
            else
            {
                mesh.SetTriangles(rockTriangles, 0);
            }
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Passing false keeps the CPU-side mesh data readable after upload.
            mesh.UploadMeshData(false);

            GameObject piece = new GameObject(name) { layer = FinalAscentGapFill.TerrainLayer };
            piece.transform.SetParent(holder, false);
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<MeshRenderer>().sharedMaterials = twoMaterials ? new Material[] { ground, rock } : new Material[] { rock };
            // The same mesh is used as the collider, so the new rock can be walked on and is hit
            // by later terrain-layer raycasts.
            piece.AddComponent<MeshCollider>().sharedMesh = mesh;
            return (groundTriangles.Count + rockTriangles.Count) / 3;
        }

        private static void Triangle(List<Vector3> vertices, Vector3[] normals, List<int> into, int a, int b, int c)
        {
            // Triangles whose squared cross product is under 1e-6 are skipped; these include every
            // triangle that meets a collapsed end column.
            Vector3 cross = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            if (cross.sqrMagnitude < 1e-06f)
            {
                return;
            }
            into.Add(a);
            into.Add(b);
            into.Add(c);
            normals[a] += cross;
            normals[b] += cross;
            normals[c] += cross;
        }

        /// <summary>
        /// Runs for every slot that follows a Nadir slot and has its own root, no ModId and a kind
        /// other than Shore or Nadir, so it does not use the Faces test.
        /// </summary>
        internal static void ClearPodium()
        {
            List<ChainInstance> instances = FinalAscentChain.Instances;
            List<string> report = new List<string>();
            for (int i = 1; i < instances.Count; i++)
            {
                ChainInstance next = instances[i];
                ChainInstance nadir = instances[i - 1];
                if (nadir.Kind != ChainKind.Nadir || next.Root == null || next.ModId != null || next.Root == nadir.Root
                    || next.Kind == ChainKind.Shore || next.Kind == ChainKind.Nadir)
                {
                    continue;
                }
                try
                {
                    Vector3 offset = FinalAscentChain.ExitAt(i - 1) - FinalAscentChain.NadirCamp;
                    // The offset moves both boxes from Nadir camp coordinates to the exit of the
                    // slot before.
                    Bounds[] boxes = new Bounds[] { Box(PodiumMin + offset, PodiumMax + offset), Box(ExitMin + offset, ExitMax + offset) };
                    report.Add(string.Format("slot {0} ({1}) {2}", i + 1, next.Kind, Clear(next, boxes)));
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError(string.Format("{0} Podium clearing for slot {1} failed: {2}", Tag, i + 1, ex));
                }
            }
            if (report.Count > 0)
            {
                Physics.SyncTransforms();
                Plugin.Log.LogInfo(Tag + " Builder: Nadir podium cleared of the next block's props: " + string.Join("; ", report) + ".");
            }
        }

        private static Bounds Box(Vector3 min, Vector3 max)
        {
            Bounds box = default(Bounds);
            box.SetMinMax(min, max);
            return box;
        }

        /// <summary>
        /// Collects pieces from two sources: colliders inside the boxes that belong to a cleared
        /// spawner's piece, and children of cleared PropSpawners near the boxes whose rendered
        /// bounds reach into one. It then adds pieces resting on those and destroys them all. The
        /// result reads like "4 (SpawnerName 3, OtherName 1; 1 resting on cleared pieces)".
        /// </summary>
        private static string Clear(ChainInstance next, Bounds[] boxes)
        {
            Physics.SyncTransforms();
            Transform root = next.Root.transform;
            // Keyed by piece, so a piece found by several colliders or both sources is counted and
            // destroyed once.
            Dictionary<GameObject, LevelGenStep> doomed = new Dictionary<GameObject, LevelGenStep>();
            int mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysicalExceptCharacter);
            foreach (Bounds box in boxes)
            {
                foreach (Collider hit in Physics.OverlapBox(box.center, box.extents, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                {
                    if (hit != null && hit.transform.IsChildOf(root) && Piece(hit.transform, out GameObject piece, out LevelGenStep step))
                    {
                        doomed[piece] = step;
                    }
                }
            }
            foreach (PropSpawner spawner in root.GetComponentsInChildren<PropSpawner>(false))
            {
                if (!FinalAscentGeneration.WasCleared(spawner))
                {
                    continue;
                }
                for (int c = 0; c < spawner.transform.childCount; c++)
                {
                    GameObject child = spawner.transform.GetChild(c).gameObject;
                    // Near is a cheap check of the piece's position before Reaches tests every
                    // renderer's bounds.
                    if (!doomed.ContainsKey(child) && child.activeInHierarchy && Near(child.transform.position, boxes) && Reaches(child, boxes))
                    {
                        doomed[child] = spawner;
                    }
                }
            }

            int resting = Unsupported(root, doomed);
            SortedDictionary<string, int> counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<GameObject, LevelGenStep> pair in doomed)
            {
                // Entries whose object Unity already treats as destroyed are skipped.
                if (pair.Key == null)
                {
                    continue;
                }
                counts[pair.Value.name] = (counts.TryGetValue(pair.Value.name, out int count) ? count : 0) + 1;
                if (pair.Value is PropSpawner propSpawner)
                {
                    // Only PropSpawner children are passed to Forget before destruction;
                    // DecorSpawner pieces are destroyed without it.
                    FinalAscentWaterfallStubs.Forget(propSpawner, pair.Key);
                }
                UnityEngine.Object.DestroyImmediate(pair.Key);
            }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> pair in counts)
            {
                parts.Add(string.Format("{0} {1}", pair.Key, pair.Value));
            }
            if (doomed.Count != 0)
            {
                return string.Format("{0} ({1}; {2} resting on cleared pieces)", doomed.Count, string.Join(", ", parts), resting);
            }
            return "none";
        }

        // Adds the spawned pieces that rest on pieces already doomed, a few rounds deep.
        private static int Unsupported(Transform root, Dictionary<GameObject, LevelGenStep> doomed)
        {
            if (doomed.Count == 0)
            {
                return 0;
            }
            List<Bounds> supports = new List<Bounds>();
            foreach (GameObject piece in doomed.Keys)
            {
                Supports(piece, supports);
            }

            List<KeyValuePair<GameObject, LevelGenStep>> candidates = new List<KeyValuePair<GameObject, LevelGenStep>>();
            List<LevelGenStep> spawners = new List<LevelGenStep>(root.GetComponentsInChildren<PropSpawner>(false));
            spawners.AddRange(root.GetComponentsInChildren<DecorSpawner>(false));
            foreach (LevelGenStep spawner in spawners)
            {
                if (!FinalAscentGeneration.WasCleared(spawner))
                {
                    continue;
                }
                for (int c = 0; c < spawner.transform.childCount; c++)
                {
                    GameObject child = spawner.transform.GetChild(c).gameObject;
                    if (!doomed.ContainsKey(child) && child.activeInHierarchy)
                    {
                        candidates.Add(new KeyValuePair<GameObject, LevelGenStep>(child, spawner));
                    }
                }
            }

            int added = 0;
            for (int round = 0; round < SupportRounds; round++)
            {
                List<GameObject> fresh = new List<GameObject>();
                foreach (KeyValuePair<GameObject, LevelGenStep> pair in candidates)
                {
                    if (!doomed.ContainsKey(pair.Key) && Over(pair.Key.transform.position, supports) && RestsOn(pair.Key, doomed))
                    {
                        doomed[pair.Key] = pair.Value;
                        fresh.Add(pair.Key);
                    }
                }
                // No new piece in a round means none can follow, so the loop stops early.
                if (fresh.Count == 0)
                {
                    break;
                }
                added += fresh.Count;
                foreach (GameObject piece in fresh)
                {
                    Supports(piece, supports);
                }
            }
            return added;
        }

        private static void Supports(GameObject piece, List<Bounds> boxes)
        {
            foreach (Collider collider in piece.GetComponentsInChildren<Collider>(false))
            {
                boxes.Add(collider.bounds);
            }
        }

        /// <summary>
        /// The position must lie inside a box's xz bounds grown by 1, from 3 below its bottom up to
        /// 2.5 above its top.
        /// </summary>
        private static bool Over(Vector3 at, List<Bounds> boxes)
        {
            foreach (Bounds box in boxes)
            {
                if (at.x >= box.min.x - SupportMargin && at.x <= box.max.x + SupportMargin
                    && at.z >= box.min.z - SupportMargin && at.z <= box.max.z + SupportMargin
                    && at.y >= box.min.y - SupportReach && at.y <= box.max.y + SupportLift)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Casts from 2.5 above the piece's position down 5.5, on the terrain and map layers only.
        /// The nearest hit not on the piece itself must belong to a doomed piece.
        /// </summary>
        private static bool RestsOn(GameObject piece, Dictionary<GameObject, LevelGenStep> doomed)
        {
            Vector3 from = piece.transform.position + Vector3.up * SupportLift;
            int mask = 1 << FinalAscentGapFill.TerrainLayer | 1 << FinalAscentGapFill.MapLayer;
            int count = Physics.RaycastNonAlloc(from, Vector3.down, Hits, SupportLift + SupportReach, mask, QueryTriggerInteraction.Ignore);
            Collider nearest = null;
            float nearestDistance = float.MaxValue;
            for (int h = 0; h < count; h++)
            {
                Collider hit = Hits[h].collider;
                if (hit != null && !hit.transform.IsChildOf(piece.transform) && Hits[h].distance < nearestDistance)
                {
                    nearestDistance = Hits[h].distance;
                    nearest = hit;
                }
            }
            return nearest != null && Piece(nearest.transform, out GameObject under, out LevelGenStep step) && doomed.ContainsKey(under);
        }

        // The spawned piece a transform belongs to, if its spawner has been cleared.
        private static bool Piece(Transform from, out GameObject piece, out LevelGenStep step)
        {
            piece = null;
            step = null;
            Transform t = from;
            for (int depth = 0; t != null && t.parent != null && depth < 5; depth++, t = t.parent)
            {
                LevelGenStep spawner = t.parent.GetComponent<PropSpawner>();
                if (spawner == null)
                {
                    spawner = t.parent.GetComponent<DecorSpawner>();
                }
                if (spawner == null)
                {
                    continue;
                }
                if (!FinalAscentGeneration.WasCleared(spawner))
                {
                    return false;
                }
                piece = t.gameObject;
                step = spawner;
                return true;
            }
            return false;
        }

        private static bool Near(Vector3 at, Bounds[] boxes)
        {
            foreach (Bounds box in boxes)
            {
                Bounds grown = box;
                grown.Expand(2f * PropReach);
                if (grown.Contains(at))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Renderer bounds shrink by 1 on every side before the test, so a renderer 2 or less in
        /// any axis, or one that only touches a box, never counts.
        /// </summary>
        private static bool Reaches(GameObject piece, Bounds[] boxes)
        {
            foreach (Renderer renderer in piece.GetComponentsInChildren<Renderer>(false))
            {
                Bounds shrunk = renderer.bounds;
                shrunk.Expand(-2f * RendererMargin);
                foreach (Bounds box in boxes)
                {
                    if (shrunk.size.x > 0f && shrunk.size.y > 0f && shrunk.size.z > 0f && shrunk.Intersects(box))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}

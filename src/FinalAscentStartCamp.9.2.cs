/*
 * Measures the start field around a camp entry and builds the Nadir start from such a measurement.
 * Most ground probes go through OwnAt, a downward raycast into the shared Hits buffer that keeps
 * only the highest hit on the place's own ground. OwnAt, OnPlate and Busy all read the PlateRoots
 * list that FindPlates fills, so FindPlates must run before any probe that should treat plate
 * slabs as ground. Edges, PastDitch, DamAt and PlateFloor sample 4 m grids of such probes, and the
 * water helpers read mesh bounds and encode planes in sixteenths of a metre. PlaceNadir takes a
 * field line from the host or measures one, decodes it, and chooses spawn spots and kit cells. It
 * then builds the wreck, kit and edge under an inactive holder, sets the anchor, footprint and
 * spawn points, and stores the line with its fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peak;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        // --------------------------------------------------------------------------
        // Measuring the waters: logs every water plane and the gloom fill band of the start field.
        private static void MeasureWaters(StartProbe probe, SortedDictionary<string, string> tail)
        {
            Field f = probe.F;
            WaterPlan plan = WaterPlanOf(f);
            // There is nothing to log when there is no plan, or when the field has no main plane
            // (WaterTop is NaN), no further planes and no gloom band.
            if (plan == null || (float.IsNaN(f.WaterTop) && plan.Extras.Count == 0 && !plan.Banded))
            {
                return;
            }
            // The invariant culture keeps the decimal point a dot whatever the machine's locale,
            // so the log reads the same on every machine.
            CultureInfo c = CultureInfo.InvariantCulture;
            List<string> planes = new List<string>();
            if (!float.IsNaN(f.WaterTop))
            {
                planes.Add("plane y " + f.WaterTop.ToString("F1", c) + " from z " + f.WaterNear.ToString("F1", c) + ", x " + f.WaterLeft.ToString("F0", c) + ".." + f.WaterRight.ToString("F0", c));
            }
            foreach (WaterPlane extra in plan.Extras)
            {
                planes.Add("further plane y " + extra.Top.ToString("F1", c) + " from z " + extra.Near.ToString("F1", c) + ", x " + extra.Left.ToString("F0", c) + ".." + extra.Right.ToString("F0", c));
            }
            if (plan.Banded)
            {
                planes.Add("Gloom fill band y " + plan.BandLow.ToString("F1", c) + ".." + plan.BandHigh.ToString("F1", c));
            }
            Plugin.Log.LogInfo("[FinalAscent] Start waters measured: " + string.Join("; ", planes) + ".");
        }

        // --------------------------------------------------------------------------
        // The scan: the nearest oasis and onsen heat zones and the merged hazard points.
        private static void MeasureScan(StartProbe probe, SortedDictionary<string, string> tail)
        {
            try
            {
                // Without a root there is nothing to search, and tail gets no scan entry.
                Transform root = probe.Place.Root != null ? probe.Place.Root.transform : null;
                if (root == null)
                {
                    return;
                }
                Field f = probe.F;
                // -1 stands for "no heat zone of this twin found" and goes into the line as is.
                int oasis = -1;
                int onsen = -1;
                // The false argument skips inactive emitters. Only emitters whose plain name
                // starts with "heat zone" count, and MarkTwinOf decides whether each one belongs
                // to the oasis or the onsen.
                foreach (StatusEmitter emitter in root.GetComponentsInChildren<StatusEmitter>(false))
                {
                    if (emitter == null || !FinalAscentNames.Plain(emitter.name).StartsWith("heat zone", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string twin = MarkTwinOf(emitter.transform, root);
                    // zEdge is the emitter's distance past the field front Zf in whole metres,
                    // floored at 0. An emitter at z 130 with Zf 100 gives 30, and one at z 90
                    // gives 0. Each twin keeps its smallest, nearest value.
                    int zEdge = Mathf.Max(0, Mathf.RoundToInt(emitter.transform.position.z - f.Zf));
                    if (twin == "oasis")
                    {
                        oasis = oasis < 0 ? zEdge : Mathf.Min(oasis, zEdge);
                    }
                    else if (twin == "onsen")
                    {
                        onsen = onsen < 0 ? zEdge : Mathf.Min(onsen, zEdge);
                    }
                }

                // All four hazard kinds feed one list, so MarkMerge can combine points of
                // different kinds before they are written.
                List<UnityEngine.Vector3> holes = new List<UnityEngine.Vector3>();
                MarkHazards<StickyCactus>(root, f, holes);
                MarkHazards<Scorpion>(root, f, holes);
                MarkHazards<TumbleWeed>(root, f, holes);
                MarkHazards<VenusFlyTrap>(root, f, holes);

                // The line reads "o<oasis>,s<onsen>", then one ";x,y,z" per merged hazard, with x
                // and y rounded and z rounded up.
                string data = "o" + N(oasis) + ",s" + N(onsen);
                foreach (UnityEngine.Vector3 hole in MarkMerge(holes))
                {
                    data += ";" + N(Mathf.RoundToInt(hole.x)) + "," + N(Mathf.RoundToInt(hole.y)) + "," + N(Mathf.CeilToInt(hole.z));
                }
                // Any earlier scan entry in tail is overwritten.
                tail["scan"] = data;
            }
            catch (Exception e)
            {
                // Any exception leaves tail without a scan entry; the warning names what that
                // costs later.
                Plugin.Log.LogWarning("[FinalAscent] Start scan failed (" + e.Message + ") - no doubles rule, no hazard discs.");
            }
        }

        // The highest hazard top (fog walls, gloom fields, lava) over the camp's x span and z reach.
        private static float HazardTop(Transform root, int zf, int wallL, int wallR)
        {
            // NaN means no hazard found yet; Above treats it as empty.
            float top = float.NaN;
            // RunFor(60) is ceil(60 / 0.4 / 4) * 4 = 152, so the z reach runs from zf - 276 to zf
            // + 36.
            float zA = zf - 124 - RunFor(60);
            float zB = zf + 36;
            // The true argument includes inactive objects. Every HighThreshold fog wall counts
            // wherever it stands, without the overlap test the other kinds get, and its top is its
            // height plus 8.
            foreach (ForceFogShaderHeight wall in root.GetComponentsInChildren<ForceFogShaderHeight>(true))
            {
                if (wall.fogType == ForceFogShaderHeight.FogTypes.HighThreshold)
                {
                    top = Above(top, wall.transform.position.y + 8f);
                }
            }
            foreach (StatusFieldGloom field in root.GetComponentsInChildren<StatusFieldGloom>(true))
            {
                Vector3 c = field.transform.position;
                Vector3 h = field.size * 0.5f;
                // The gloom box comes from its centre and half size and is tested against the
                // camp's x span and z reach. Its top is taken as the centre height plus 8, not the
                // box top.
                if (Overlaps(c.x - h.x, c.x + h.x, c.z - h.z, c.z + h.z, wallL, wallR, zA, zB))
                {
                    top = Above(top, c.y + 8f);
                }
            }
            foreach (Lava lava in root.GetComponentsInChildren<Lava>(true))
            {
                // Kiln lava and lava without a mesh renderer are skipped. The renderer's world
                // bounds give the footprint, and a bound with no x width is ignored.
                MeshRenderer mr = lava.isKiln ? null : lava.GetComponentInChildren<MeshRenderer>(true);
                if (mr == null)
                {
                    continue;
                }
                Bounds bd = mr.bounds;
                if (bd.size.x > 0f && Overlaps(bd.min.x, bd.max.x, bd.min.z, bd.max.z, wallL, wallR, zA, zB))
                {
                    // Lava counts at its transform height plus its own height field plus 2.
                    top = Above(top, lava.transform.position.y + lava.height + 2f);
                }
            }
            return top;
        }

        private static int JoinedColumns(float[,] own, int nx, int nz, int z0, int zf)
        {
            bool[] filled = new bool[nx];
            for (int i = 0; i < nx; i++)
            {
                for (int k = 0; k < nz && !filled[i]; k++)
                {
                    float z = z0 + (k + 0.5f) * 4f;
                    filled[i] = z >= zf - 24 && z <= zf + 12 && !float.IsNaN(own[i, k]);
                }
            }
            int joined = 0;
            for (int i = 0; i <= nx; i++)
            {
                joined += ((i > 0 && filled[i - 1]) || (i < nx && filled[i])) ? 1 : 0;
            }
            return joined;
        }

        // The distance the ground needs to run up or down before it clears `lift` at 0.4 - rounded to
        // whole 4 m probe steps.
        private static int RunFor(float lift)
        {
            // The slope is 0.4 rise per metre of run. A lift of 10 needs 25 m, which is 6.25 probe
            // steps, rounded up to 7 steps, so 28.
            return lift <= 0f ? 0 : Mathf.CeilToInt(lift / 0.4f / 4f) * 4;
        }

        /// <summary>
        /// Returns the larger of two heights, with a NaN top meaning "none yet". A NaN y never
        /// replaces an existing top, because the comparison with NaN is false.
        /// </summary>
        private static float Above(float top, float y)
        {
            return float.IsNaN(top) || y > top ? y : top;
        }

        /// <summary>
        /// The ranges are closed, so boxes that only touch at an edge still overlap.
        /// </summary>
        private static bool Overlaps(float x0, float x1, float z0, float z1, float xLow, float xHigh, float zLow, float zHigh)
        {
            return x1 >= xLow && x0 <= xHigh && z1 >= zLow && z0 <= zHigh;
        }

        // The camp's own walls: the widest offset decides them.
        private static void Walls(out int left, out int right)
        {
            // Starting both bounds at 0 keeps the origin inside the span even when every offset
            // lies on one side of it.
            float minX = 0f;
            float maxX = 0f;
            foreach (Vector3 o in FinalAscentBuilder.AllOffsets())
            {
                minX = Mathf.Min(minX, o.x);
                maxX = Mathf.Max(maxX, o.x);
            }
            // Floor and ceiling widen the span outward to whole metres, WallInner beyond the
            // outermost offset on each side.
            left = Mathf.FloorToInt(-WallInner + minX);
            right = Mathf.CeilToInt(WallInner + maxX);
        }

        /// <summary>
        /// Returns the height of the highest own-ground hit on a downward ray of `length` from
        /// `from`, limited to low..high, or NaN if there is none. Triggers are ignored, and hits
        /// beyond the size of the shared Hits buffer are not reported. Colliders outside root do
        /// not count as ground, nor do those named with "Wall", watery ones, or those under a Lava.
        /// Once FindPlates has found tables, map-layer colliders that are not on a plate slab are
        /// also excluded.
        /// </summary>
        private static float OwnAt(Transform root, int mask, Vector3 from, float length, float low, float high)
        {
            int n = Physics.RaycastNonAlloc(from, Vector3.down, Hits, length, mask, QueryTriggerInteraction.Ignore);
            float hit = float.NaN;
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i].collider;
                float y = Hits[i].point.y;
                if (c == null || y < low || y > high || !c.transform.IsChildOf(root)
                    || c.name.Contains("Wall") || Watery(c.transform) || c.GetComponentInParent<Lava>() != null
                    || (PlateRoots.Count > 0 && c.gameObject.layer == MapLayer && !OnPlate(c.transform)))
                {
                    continue;
                }
                if (float.IsNaN(hit) || y > hit)
                {
                    hit = y;
                }
            }
            return hit;
        }

        // Per x column the band edge: the first probe from 24 before the camp origin that hits own ground.
        private static void Edges(Transform root, int mask, float level, float floorLow, int x0, int nx, int zf, float[,] edgeZ, float[,] edgeY)
        {
            // Rays start 60 above level and run 101, so they reach 41 below it; EdgeProbe accepts
            // hits from floorLow up to level + 24.
            float length = 101f;
            float nearest = zf - 24f;
            for (int i = 0; i <= nx; i++)
            {
                // The keep-alive ticks once every 16 columns during this long run of probes.
                if ((i & 15) == 0)
                {
                    FinalAscentKeepAlive.Tick();
                }
                float x = x0 + i * 4f;
                float z = float.NaN;
                // Steps in whole metres from zf - 24 to zf + 16 and stops at the first probe that
                // finds own ground.
                for (float k = nearest; k <= zf + 12f + 4f; k += 1f)
                {
                    if (!float.IsNaN(EdgeProbe(root, mask, level, floorLow, x, k, length)))
                    {
                        z = k;
                        break;
                    }
                }
                // The column is skipped, and its edge cells are left as they were, when nothing is
                // hit or when ground already stands at the first step, since then no edge lies in
                // reach.
                if (float.IsNaN(z) || z <= nearest)
                {
                    continue;
                }
                // The bisection keeps lo at a missing probe and hi at a hitting one. Four halvings
                // shrink the 1 m gap to 1/16 m: a first hit at zf - 10 ends with hi within 0.0625
                // of the true edge between zf - 11 and zf - 10.
                float lo = z - 1f;
                float hi = z;
                for (int k = 0; k < 4; k++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (float.IsNaN(EdgeProbe(root, mask, level, floorLow, x, mid, length)))
                    {
                        lo = mid;
                    }
                    else
                    {
                        hi = mid;
                    }
                }
                edgeZ[i, 0] = hi;
                // The height is probed again at hi, which is known to hit, so edgeY is never NaN
                // for a column that got an edge.
                edgeY[i, 0] = EdgeProbe(root, mask, level, floorLow, x, hi, length);
            }
        }

        private static float EdgeProbe(Transform root, int mask, float level, float floorLow, float x, float z, float length)
        {
            return OwnAt(root, mask, new Vector3(x, level + 60f, z), length, floorLow, level + 24f);
        }

        // The first row with `need` columns whose own ground is dry. May stay unresolved: then the
        // camp origin is returned.
        private static int PastDitch(Transform root, int mask, int cx, int zf, float dry, float top, float reach, float low, float high, int need)
        {
            // Checks 25 rows 2 m apart over zf..zf + 48, each sampled at 25 columns 4 m apart
            // across cx ± 48.
            for (int k = zf; k <= zf + 48; k += 2)
            {
                int dryCols = 0;
                for (int x = cx - 48; x <= cx + 48; x += 4)
                {
                    float ground = OwnAt(root, mask, new Vector3(x, top, k), reach, low, high);
                    // A column counts as dry only when own ground is found at or above `dry`; a
                    // column where no ground is found counts as wet.
                    dryCols += !float.IsNaN(ground) && ground >= dry ? 1 : 0;
                }
                if (dryCols >= need)
                {
                    return k;
                }
            }
            return zf;
        }

        // The padding for one face: the floor's ownership measured on the rows north of an entry.
        private static int DamAt(Transform root, int mask, int cx, int zf, float level, float hazard, float top, float reach, float low, float high, int need, int x0, int nx, bool rise, out float crest)
        {
            // Uses the same 25 rows by 25 columns as PastDitch, so the entry's padding can reach
            // at most 48 m north.
            int rows = 25;
            float[] crestAt = new float[rows];
            List<float> sample = new List<float>();
            crest = float.NegativeInfinity;
            for (int t = 0; t < rows; t++)
            {
                sample.Clear();
                for (int x = cx - 48; x <= cx + 48; x += 4)
                {
                    float ground = OwnAt(root, mask, new Vector3(x, top, zf + 2 * t), reach, low, high);
                    if (!float.IsNaN(ground))
                    {
                        sample.Add(ground);
                    }
                }
                sample.Sort();
                // Sorting ascending and taking element Count - need gives the height that at least
                // `need` columns reach. With need 3 and heights 1, 2, 5, 7, 9 it is 5. Rows with
                // fewer than `need` hits get negative infinity.
                crestAt[t] = sample.Count >= need ? sample[sample.Count - need] : float.NegativeInfinity;
                crest = Mathf.Max(crest, crestAt[t]);
            }
            // Returns -1 when no row had enough ground, or when a rising face's crest stays under
            // level + 12.
            if (float.IsNegativeInfinity(crest) || (rise && crest < level + 12f))
            {
                return -1;
            }
            // limit lies 4 below the lower of crest and hazard; first is the first row whose crest
            // reaches limit.
            float limit = Mathf.Min(crest, hazard) - 4f;
            int first = -1;
            for (int t = 0; t < rows && first < 0; t++)
            {
                if (crestAt[t] >= limit)
                {
                    first = zf + 2 * t;
                }
            }
            if (first < 0)
            {
                return -1;
            }
            // anchor moves to the latest row at which any column centre first reaches limit.
            // Columns that never reach it leave anchor where it is.
            int anchor = first;
            for (int i = 0; i < nx; i++)
            {
                float x = x0 + (i + 0.5f) * 4f;
                for (int t = 0; t < rows; t++)
                {
                    float ground = OwnAt(root, mask, new Vector3(x, top, zf + 2 * t), reach, low, high);
                    if (!float.IsNaN(ground) && ground >= limit)
                    {
                        anchor = Mathf.Max(anchor, zf + 2 * t);
                        break;
                    }
                }
            }
            // The result is anchor - 8, kept within first..first + 24. With first at zf + 6 and
            // anchor at zf + 20 it is zf + 12; with anchor equal to first it is first.
            return Mathf.Clamp(anchor + 4 - 12, first, first + 24);
        }

        // The deck height: the median own ground over the first 24 of the padding, clamped to
        // crest - 8 .. crest.
        private static float PlateFloor(Transform root, int mask, int cx, int zf, float crest, float top, float reach, float low, float high)
        {
            // Samples 6 rows, zf to zf + 20, each at 25 columns, so up to 150 heights.
            List<float> sample = new List<float>();
            for (int z = zf; z < zf + 24; z += 4)
            {
                for (int x = cx - 48; x <= cx + 48; x += 4)
                {
                    float ground = OwnAt(root, mask, new Vector3(x, top, z), reach, low, high);
                    if (!float.IsNaN(ground))
                    {
                        sample.Add(ground);
                    }
                }
            }
            if (sample.Count == 0)
            {
                // With no own ground at all, the middle of the clamp range is used.
                return crest - 4f;
            }
            sample.Sort();
            // Count / 2 takes the upper middle element when the count is even.
            return Mathf.Clamp(sample[sample.Count / 2], crest - 8f, crest);
        }

        private static int FindPlates(Transform root)
        {
            // The list is cleared first, so a failed search leaves it empty, which turns off the
            // plate filter in OwnAt.
            PlateRoots.Clear();
            Transform wings = FinalAscentBuilder.DeepFindPublic(root, PlateSegment);
            // Searches two levels under the found transform, segments and then their direct
            // children, and keeps only active children whose plain name is PlateTable.
            for (int s = 0; wings != null && s < wings.childCount; s++)
            {
                Transform seg = wings.GetChild(s);
                for (int r = 0; r < seg.childCount; r++)
                {
                    Transform table = seg.GetChild(r);
                    if (FinalAscentNames.Plain(table.name) == PlateTable && table.gameObject.activeInHierarchy)
                    {
                        PlateRoots.Add(table);
                    }
                }
            }
            return PlateRoots.Count;
        }

        private static bool OnPlate(Transform part)
        {
            // Only the first table that contains part is examined. The walk goes from part up to
            // the table but not including it, so a part that is the table itself returns false.
            foreach (Transform table in PlateRoots)
            {
                if (table == null || !part.IsChildOf(table))
                {
                    continue;
                }
                for (Transform up = part; up != null && up != table; up = up.parent)
                {
                    if (FinalAscentNames.Plain(up.name).StartsWith(PlateSlab, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                return false;
            }
            return false;
        }

        // Every flat, wide water plane in front of the camp.
        private static List<WaterPlane> WaterFrontPlanes(Transform root, int zf, int x0, int nx)
        {
            List<WaterPlane> planes = new List<WaterPlane>();
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(false))
            {
                // The false argument skips inactive renderers, and disabled renderers are skipped
                // too. A renderer counts as water by its own name or its parent's.
                if (!mr.enabled || !Watery(mr.transform))
                {
                    continue;
                }
                Bounds bd = mr.bounds;
                // Keeps planes thinner than 0.1 m, wider than 20 m in x, and overlapping x0..x0 +
                // nx * 4 by zf - 48..zf + 36.
                if (bd.size.y >= 0.1f || bd.size.x <= 20f
                    || !Overlaps(bd.min.x, bd.max.x, bd.min.z, bd.max.z, x0, x0 + nx * 4f, zf - 24f - 24f, zf + 36f))
                {
                    continue;
                }
                planes.Add(new WaterPlane { Top = bd.max.y, Near = bd.min.z, Far = bd.max.z, Left = bd.min.x, Right = bd.max.x });
            }
            return planes;
        }

        // The main plane is the highest water plane.
        private static int WaterPrimary(List<WaterPlane> planes)
        {
            // The strict comparison keeps the first of equally high planes; an empty list gives
            // -1.
            int primary = -1;
            for (int i = 0; i < planes.Count; i++)
            {
                if (primary < 0 || planes[i].Top > planes[primary].Top)
                {
                    primary = i;
                }
            }
            return primary;
        }

        private static string WaterExtraText(List<WaterPlane> planes, int primary, int baseY, int zf)
        {
            // Returns null unless there is a main plane and at least one other plane.
            if (primary < 0 || planes.Count < 2)
            {
                return null;
            }
            List<WaterPlane> extra = new List<WaterPlane>();
            WaterPlane surface = planes[primary];
            for (int i = 0; i < planes.Count; i++)
            {
                // Planes within 1 m of the main plane on all five bounds, or of a plane already
                // kept, are dropped as duplicates.
                if (i == primary || WaterSamePlane(planes[i], surface))
                {
                    continue;
                }
                bool known = false;
                foreach (WaterPlane kept in extra)
                {
                    known |= WaterSamePlane(planes[i], kept);
                }
                if (!known)
                {
                    extra.Add(planes[i]);
                }
            }
            // Sorts highest first, then nearest, leftmost and rightmost, so the text does not
            // depend on the order in which renderers were found.
            extra.Sort((a, b) =>
            {
                int cmp = b.Top.CompareTo(a.Top);
                cmp = cmp != 0 ? cmp : a.Near.CompareTo(b.Near);
                cmp = cmp != 0 ? cmp : a.Left.CompareTo(b.Left);
                return cmp != 0 ? cmp : a.Right.CompareTo(b.Right);
            });
            if (extra.Count == 0)
            {
                return null;
            }
            List<string> data = new List<string>();
            // At most four planes are written, in sixteenths of a metre. Top is measured above
            // baseY and near is measured past zf, both rounded. Left is floored and right is
            // ceiled, so the span never shrinks. A top at baseY + 2.5 gives 40.
            for (int i = 0; i < extra.Count && i < 4; i++)
            {
                WaterPlane p = extra[i];
                data.Add(N(Mathf.RoundToInt((p.Top - baseY) * 16f))
                    + "," + N(Mathf.RoundToInt((p.Near - zf) * 16f))
                    + "," + N(Mathf.FloorToInt(p.Left * 16f))
                    + "," + N(Mathf.CeilToInt(p.Right * 16f)));
            }
            return string.Join(";", data);
        }

        private static bool WaterSamePlane(WaterPlane a, WaterPlane b)
        {
            return Mathf.Abs(a.Top - b.Top) <= 1f
                && Mathf.Abs(a.Near - b.Near) <= 1f
                && Mathf.Abs(a.Far - b.Far) <= 1f
                && Mathf.Abs(a.Left - b.Left) <= 1f
                && Mathf.Abs(a.Right - b.Right) <= 1f;
        }

        private static float WaterAt(Transform root, Vector3 from, float length, float low)
        {
            // Unlike OwnAt, this casts on the map layer only and includes triggers. It keeps the
            // highest watery hit under root at or above low, with no upper bound, or returns NaN.
            int n = Physics.RaycastNonAlloc(from, Vector3.down, Hits, length, 1 << MapLayer, QueryTriggerInteraction.Collide);
            float hit = float.NaN;
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i].collider;
                float y = Hits[i].point.y;
                if (c == null || y < low || !c.transform.IsChildOf(root) || !Watery(c.transform))
                {
                    continue;
                }
                if (float.IsNaN(hit) || y > hit)
                {
                    hit = y;
                }
            }
            return hit;
        }

        private static bool Watery(Transform part)
        {
            // The match is ordinal and case-sensitive, and it looks only at the part and its
            // direct parent.
            return part.name.Contains("Water") || (part.parent != null && part.parent.name.Contains("Water"));
        }

        private static bool Busy(Transform root, Vector3 ground)
        {
            // The box is 4 by 30 by 4 and spans ground + 0.6 to ground + 30.6.
            Vector3 center = ground + Vector3.up * 15.6f;
            Vector3 half = new Vector3(2f, 15f, 2f);
            int n = Physics.OverlapBoxNonAlloc(center, half, Around, Quaternion.identity, (1 << TerrainLayer) | (1 << MapLayer), QueryTriggerInteraction.Ignore);
            // A full Around buffer means some colliders may not have been reported, so the spot
            // counts as busy.
            if (n >= Around.Length)
            {
                return true;
            }
            for (int i = 0; i < n; i++)
            {
                Collider c = Around[i];
                if (c == null || !c.transform.IsChildOf(root) || Watery(c.transform) || OnPlate(c.transform))
                {
                    continue;
                }
                // Any other own map-layer collider blocks the spot; a terrain-layer collider
                // blocks only when its name contains "Wall".
                if (c.gameObject.layer == MapLayer || c.name.Contains("Wall"))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Roofed(Transform root, int mask, float ground, Vector3 from)
        {
            // Casts 14 m upward from 0.6 above the ground. Any own collider that is neither watery
            // nor a wall roofs the spot, plate parts included.
            int n = Physics.RaycastNonAlloc(new Vector3(from.x, ground + 0.6f, from.z), Vector3.up, Hits, 14f, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i].collider;
                if (c != null && c.transform.IsChildOf(root) && !Watery(c.transform) && !c.name.Contains("Wall"))
                {
                    return true;
                }
            }
            return false;
        }

        // =====================================================================
        // A flat field at the entry: no own ground, no edges, no waters.
        private static string Flat(UnityEngine.Vector3 entry, char letter)
        {
            // level is the entry height rounded to a whole metre, and the front lies 10 past the
            // entry.
            int level = Mathf.RoundToInt(entry.y);
            int front = Mathf.RoundToInt(entry.z) + 10;
            Walls(out int wallL, out int wallR);
            int x0 = wallL - WallMargin;
            // The columns span wallL - WallMargin to wallR + WallMargin, rounded up to whole 4 m
            // columns.
            int nx = Mathf.CeilToInt((wallR + WallMargin - x0) / 4f);
            int nz = 40;
            // The height offset is given in sixteenths of a point 0.3 below the entry, relative to
            // level. For entry.y 12.4, level is 12 and (12.4 - 0.3 - 12) * 16 = 1.6, which rounds
            // to 2. The grids are empty: nx by nz for own ground and nx + 1 by 1 for each edge
            // row.
            return Encode(letter, level, x0, front - Depth, nx, nz, Mathf.RoundToInt(entry.x), front,
                Mathf.RoundToInt((entry.y - 0.3f - level) * 16f), wallL, wallR, '0',
                FinalAscentSummitScree.Empty(nx, nz), 0, FinalAscentSummitScree.Empty(nx + 1, 1), FinalAscentSummitScree.Empty(nx + 1, 1), null, "-", null);
        }

        private static void AddStartMood(ChainInstance place, GameObject holder, float front)
        {
            // Applies only to the first dome when it is a Citadel; the mood front never lies
            // before GloomCampZ shifted by the place's offset.
            if (FinalAscentSolo.FirstDome(place) && place.Kind == ChainKind.Citadel)
            {
                holder.AddComponent<FinalAscentStartMood>().Front = Mathf.Max(front, GloomCampZ + place.Offset.z);
            }
        }

        // =====================================================================
        // The Nadir start.

        internal static Vector3 NadirWreckCentre { get { return PlaneCentre + NadirWreckShift; } }

        private static string PlaceNadir(ChainInstance place)
        {
            // Syncing pushes moved transforms into physics so the probes below see current
            // positions.
            Physics.SyncTransforms();
            UnityEngine.Vector3 o = place.Offset;
            char letter = FinalAscentChain.LetterOf(place.Kind);
            string origin = "from the package";
            // No field from the host: this machine measures it itself.
            string data = _received;
            if (data == null)
            {
                if (FinalAscentDelivery.ClientMode)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Start spot: no Nadir field in the package - this machine measures itself, the spawn points may differ from the host.");
                }
                // A locally measured line gets "|-", so it carries no handed-over fingerprint. A
                // failed measurement leaves an empty string, which then fails to decode and falls
                // back below.
                try { data = MeasureNadir(place, o, letter) + "|-"; }
                catch (Exception e) { data = ""; Plugin.Log.LogError(Tag + " Start spot: measuring the Nadir field failed: " + e); }
                origin = "measured";
            }
            // The field is `field|waters`; without a second word the waters are measured here.
            int cut = data.LastIndexOf('|');
            // cut > 0 means that with no bar, or only a leading one, the whole text is the field
            // and the second word is "-".
            string fieldPart = cut > 0 ? data.Substring(0, cut) : data;
            string waterPart = cut > 0 ? data.Substring(cut + 1) : "-";
            Island nadir = DecodeNadir(fieldPart, letter);
            if (nadir == null)
            {
                Plugin.Log.LogWarning("[FinalAscent] Start spot: Nadir field unreadable or for another biome - vanilla's four void spawn points only.");
                // The fallback is an empty 26 by 26 field at the default Nadir origin shifted by
                // the place offset, decoded again so nadir is never null below.
                fieldPart = EncodeNadir(letter, Mathf.RoundToInt(NadirSeaY + o.y), Mathf.RoundToInt(NadirX0 + o.x), Mathf.RoundToInt(NadirZ0 + o.z), FinalAscentSummitScree.Empty(26, 26), null);
                waterPart = "-";
                origin = "without field (line unreadable)";
                nadir = DecodeNadir(fieldPart, letter);
            }
            UnityEngine.Vector3 wreck = NadirWreckShift + o;
            bool mirrorFans = FanIsMega;
            bool[,] free = NadirFree(nadir, wreck, out int numbered);
            UnityEngine.Vector3[] spawns = VoidSpawns(place, o);
            List<UnityEngine.Vector3> spots = NadirSpots(nadir, free, spawns, wreck, mirrorFans, out int vanilla);
            int boxSpawns = spawns.Length;
            UnityEngine.Vector3 courtHost = NadirCentre(spots);
            // With mirrored fans, anchorSpots is the unmirrored layout. geometry always holds both
            // layouts, so kit cells keep clear of the spots of either.
            List<UnityEngine.Vector3> anchorSpots = mirrorFans ? NadirSpots(nadir, free, spawns, wreck, false, out int hostV) : spots;
            List<UnityEngine.Vector3> geometry = new List<UnityEngine.Vector3>(anchorSpots);
            geometry.AddRange(mirrorFans ? spots : NadirSpots(nadir, free, spawns, wreck, true, out int _));
            int[] kitCells = NadirKitCells(nadir, free, geometry, NadirCentre(anchorSpots));

            // The fingerprint adds ground heights in sixteenths, column by column, then each
            // spot's coordinates. Any change to this order changes the fingerprint that gets
            // compared.
            StartPrint print = new StartPrint();
            for (int i = 0; i < nadir.Nx; i++)
            {
                for (int k = 0; k < nadir.Nz; k++)
                {
                    if (!float.IsNaN(nadir.Ground[i, k]))
                    {
                        print.Add('s', Mathf.RoundToInt(nadir.Ground[i, k] * 16f));
                    }
                }
            }
            foreach (UnityEngine.Vector3 p in spots)
            {
                print.Add('s', Mathf.RoundToInt(p.x * 16f));
                print.Add('s', Mathf.RoundToInt(p.y * 16f));
                print.Add('s', Mathf.RoundToInt(p.z * 16f));
            }
            GameObject holder = new GameObject("FA_StartCamp");
            // The holder stays inactive while it is built, and SetParent with true keeps its world
            // position under the terrain.
            holder.SetActive(false);
            holder.transform.SetParent(place.Terrain.transform, true);
            Holder = holder.transform;
            int shifted = 0;
            int bags = 0;
            List<GameObject> parts = new List<GameObject>();
            List<string> way = new List<string>();
            int lent = 0;
            try
            {
                Transform kitHolder = NewGroup(holder.transform, "FA_StartKit");
                if (_wreck != null)
                {
                    _wreck.SetParent(holder.transform, true);
                    // The wreck is shifted by the wreck offset after being re-parented, so the
                    // shift is in world space.
                    _wreck.position += wreck;
                    shifted = ShiftPhotographs(_wreck, wreck);
                    bags = NadirLiftBags(_wreck);
                }
                else
                {
                    NewGroup(holder.transform, "FA_NoWreck");
                }
                way = PlaceNadirKit(nadir, kitHolder, kitCells, SeedOf(place), print, parts);
                lent = PlaceNadirEdge(holder.transform, o);
            }
            catch (Exception e)
            {
                // A build failure is logged, and the start carries on with whatever parts were
                // already placed.
                Plugin.Log.LogError(Tag + " Start spot: building the Nadir start failed, finishing with what stands: " + e);
            }
            holder.SetActive(true);
            if (_parking != null)
            {
                // The parking object is destroyed only after the holder is active.
                UnityEngine.Object.Destroy(_parking);
                _parking = null;
            }
            // Syncing again lets the spawn placement and support probes below see the built
            // holder.
            Physics.SyncTransforms();
            NadirKitLine(parts, way);

            // Anchor follows the actual spots, while spawn zero follows the unmirrored layout,
            // both 0.6 below their centres.
            Anchor = courtHost - Vector3.up * 0.6f;
            FinalAscentSpawnZero.SetZero(NadirCentre(anchorSpots).y - 0.6f, "Nadir start (" + origin + ")");
            Footprint.Clear();
            // The footprint's first four corners bound the field, whose cells are 2 m each; the
            // last four bound the wreck, all at anchor height.
            Footprint.Add(new Vector3(nadir.X0, Anchor.y, nadir.Z0));
            Footprint.Add(new Vector3(nadir.X0 + nadir.Nx * 2f, Anchor.y, nadir.Z0));
            Footprint.Add(new Vector3(nadir.X0, Anchor.y, nadir.Z0 + nadir.Nz * 2f));
            Footprint.Add(new Vector3(nadir.X0 + nadir.Nx * 2f, Anchor.y, nadir.Z0 + nadir.Nz * 2f));
            WreckBox(wreck, out Vector2 lo, out Vector2 hi);
            Footprint.Add(new Vector3(lo.x, Anchor.y, lo.y));
            Footprint.Add(new Vector3(hi.x, Anchor.y, lo.y));
            Footprint.Add(new Vector3(lo.x, Anchor.y, hi.y));
            Footprint.Add(new Vector3(hi.x, Anchor.y, hi.y));
            // The start is marked active before the spawn points are placed, so it stays active
            // even if placing fails.
            _active = true;
            int placed = 0;
            try
            {
                placed = PlaceNadirSpawns(spots, holder.transform, boxSpawns, mirrorFans, numbered);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Tag + " Start spot: placing the Nadir spawn points failed: " + e);
            }
            string ambience;
            try
            {
                ambience = FinalAscentStartAmbience.Lend(place, holder.transform, Anchor);
            }
            catch (Exception e)
            {
                ambience = "ambience not lent (" + e.Message + ")";
            }
            holder.AddComponent<FinalAscentStartFrames>();
            int solid = 0;
            for (int i = 0; i < nadir.Nx; i++)
            {
                for (int k = 0; k < nadir.Nz; k++)
                {
                    solid += float.IsNaN(nadir.Ground[i, k]) ? 0 : 1;
                }
            }
            int supportTotal = NadirSupport(nadir, wreck, out int support);
            string measured = print.Text();
            // The stored line keeps the host's fingerprint when one was handed over, otherwise
            // this machine's own.
            _line = fieldPart + "|" + (waterPart == "-" ? measured : waterPart);
            // The measured fingerprint against what was handed over.
            string compare = FinalAscentStartCamp.StartPrint.Compare(waterPart, measured);
            // The summary reports the origin, field bounds, dry cell count, wreck shift, adjusted
            // parts, support, spawn points, kit, edge walls, anchor, ambience and the fingerprint
            // comparison.
            return origin + ", field x " + nadir.X0 + ".." + (nadir.X0 + nadir.Nx * 2f).ToString("F0") + " z " + nadir.Z0 + ".." + (nadir.Z0 + nadir.Nz * 2f).ToString("F0") + " (" + solid + " of " + (nadir.Nx * nadir.Nz) + " cells dry and free), wreck moved by " + FinalAscentBuilder.Fmt(wreck)
                + ", " + shifted + " wobble parts adjusted, " + bags + " wreck bags lifted for their ground cast, wreck support: " + support + " of " + supportTotal + " part probe points over dry cells, "
                + placed + " spawn points (" + vanilla + " of vanilla's four moved off wreck or props), " + parts.Count + " kit bags, " + lent + " edge walls, anchor " + FinalAscentBuilder.Fmt(Anchor) + ", " + ambience + ", fingerprint " + measured + compare + ".";
        }
    }
}

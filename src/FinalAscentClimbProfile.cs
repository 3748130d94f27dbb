/*
 * Measures how far along each chain block's path the furthest living hiker has got, keeping the
 * best share in 0..1 per block. A block's path runs from the spawn average or the previous block's
 * exit, through a turned block's top, to its exit, and the last block continues to the summit,
 * whose progress is stored under index count. Track is called per block during the run, Export and
 * Carry move the shares across a reload, and Build turns them into one Slope per block plus a
 * summit leg, in metres. Start and summit points are cached per RunManager instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The Apocalypse graph's journey: how far up each block of the chain the furthest
    /// hiker came, measured along the way from the spawn, block by block, up to the
    /// summit.
    /// </summary>
    internal static class FinalAscentClimbProfile
    {
        /// <summary>
        /// Below this ratio of rise plus fall to horizontal distance, a leg counts as flat and
        /// Measure reports its full 3D length as climbed; 10 up and 5 down over 100 across gives 15
        /// &lt; 25, so flat.
        /// </summary>
        private const float FlatSlope = 0.25f;

        /// <summary>
        /// Block index to the largest share seen; key Count holds the last block's summit leg.
        /// </summary>
        private static readonly Dictionary<int, float> Done = new Dictionary<int, float>();

        /// <summary>
        /// RunManager the cached start and summit belong to; a different instance makes Measured
        /// recompute them.
        /// </summary>
        private static RunManager _for;
        private static bool _measured;
        private static Vector3 _start;
        private static Vector3 _summit;

        private static int Count
        {
            get { return FinalAscentChain.Instances.Count; }
        }

        /// <summary>Forgets what was measured, so the next run starts afresh.</summary>
        internal static void Clear()
        {
            Done.Clear();
            _for = null;
            _measured = false;
        }

        /// <summary>
        /// How far up this block the furthest hiker has come, kept as the most it ever
        /// was. For the run's last block the way goes on up to the summit.
        /// </summary>
        internal static void Track(int place)
        {
            int count = Count;
            if (count == 0 || !FinalAscentBuilder.ChainBuild)
            {
                return;
            }

            // A negative place means the last block, but only once that block already has an
            // entry.
            if (place < 0)
            {
                if (!Done.ContainsKey(count - 1))
                {
                    return;
                }

                place = count - 1;
            }

            // The first time the last block is tracked, the summit is remeasured, since the
            // highest foothold may only be found by then.
            if (place == count - 1 && !Done.ContainsKey(place))
            {
                Measured();
                MeasureSummit();
            }

            List<Vector3> path = PathOf(place);
            // Length is taken before the summit is appended, so it covers the block's own path
            // only; anything past it belongs to the summit leg.
            float length = Length(path);
            if (place == count - 1)
            {
                path.Add(Summit());
            }

            float lead = -1f;
            foreach (Character candidate in Character.AllCharacters)
            {
                // If every character is skipped, lead stays -1 and nothing is raised.
                if (candidate == null || candidate.data == null || candidate.data.dead || candidate.isBot || candidate.isZombie || candidate.isScoutmaster)
                {
                    continue;
                }

                lead = Mathf.Max(lead, Along(path, candidate.Center));
            }

            if (lead < 0f)
            {
                return;
            }

            // Lead 30 on a path 120 long gives 0.25; a near-zero length counts as fully done.
            Raise(place, length > 0.01f ? Mathf.Clamp01(lead / length) : 1f);
            // Progress past the last block's end fills the summit leg: length 120, summit leg 80
            // and lead 160 give (160-120)/80 = 0.5 at index Count.
            if (place == count - 1 && lead > length)
            {
                float over = Length(path) - length;
                Raise(count, over > 0.01f ? Mathf.Clamp01((lead - length) / over) : 1f);
            }
        }

        /// <summary>
        /// Keeps only increases, so Track and Carry can run in any order without lowering a share.
        /// </summary>
        private static void Raise(int place, float share)
        {
            float have;
            if (!Done.TryGetValue(place, out have) || share > have)
            {
                Done[place] = share;
            }
        }

        /// <summary>What it has measured, for the run's wreck to carry home.</summary>
        internal static void Export(List<int> at, List<float> share)
        {
            foreach (KeyValuePair<int, float> kept in Done)
            {
                at.Add(kept.Key);
                share.Add(kept.Value);
            }
        }

        /// <summary>Takes back what was measured earlier in the run.</summary>
        internal static void Carry(List<int> at, List<float> share)
        {
            // Reads pairs up to the shorter list; null lists add nothing, and shares are clamped.
            for (int k = 0; at != null && share != null && k < at.Count && k < share.Count; k++)
            {
                Raise(at[k], Mathf.Clamp01(share[k]));
            }
        }

        /// <summary>The profile as the wreck keeps it: one entry per block, and one more
        /// from the last block up to the summit.</summary>
        internal static List<FinalAscentApoRun.Slope> Build(bool won)
        {
            int count = Count;
            if (count == 0 || !FinalAscentBuilder.ChainBuild)
            {
                return null;
            }

            Measured();
            MeasureSummit();
            // Highest index with any progress, or -1 when nothing was tracked.
            int last = -1;
            foreach (int place in Done.Keys)
            {
                last = Math.Max(last, place);
            }

            List<FinalAscentApoRun.Slope> slopes = new List<FinalAscentApoRun.Slope>(count + 1);
            for (int i = 0; i <= count; i++)
            {
                FinalAscentApoRun.Slope part = Measure(PathOf(i));
                part.at = i;
                part.down = i < count && FinalAscentChain.Instances[i].Down;
                part.flat = i < count && FinalAscentChain.Instances[i].Flat;
                // A win marks every part 1; with nothing tracked all parts get -1; otherwise parts
                // before the furthest count as done, the furthest keeps its share to three places,
                // and later ones get 0.
                part.done = won ? 1 : last < 0 ? -1 : i < last ? 1 : i == last ? Math.Round(Done[i], 3) : 0;
                slopes.Add(part);
            }

            return slopes;
        }

        private static List<Vector3> PathOf(int i)
        {
            List<ChainInstance> chain = FinalAscentChain.Instances;
            // Index Count yields the summit leg, from the last block's exit to the summit.
            List<Vector3> path = new List<Vector3> { i == 0 ? Start() : ExitOf(i - 1) };
            if (i >= chain.Count)
            {
                path.Add(Summit());
                return path;
            }

            // A turned block is walked through its top, unless its path already starts there.
            if (chain[i].Down && path[0] != chain[i].Top)
            {
                path.Add(chain[i].Top);
            }

            path.Add(ExitOf(i));
            return path;
        }

        private static Vector3 ExitOf(int i)
        {
            List<ChainInstance> chain = FinalAscentChain.Instances;
            // An upright dome followed by a turned dome exits at the next block's top, so the next
            // path starts at that top and PathOf does not add it twice.
            if (i + 1 < chain.Count && chain[i + 1].Down && FinalAscentChain.IsDome(chain[i + 1].Kind) && !chain[i].Down && FinalAscentChain.IsDome(chain[i].Kind))
            {
                return chain[i + 1].Top;
            }

            return chain[i].Exit;
        }

        private static void Measured()
        {
            if (_measured && _for == RunManager.Instance)
            {
                return;
            }

            _for = RunManager.Instance;
            _measured = true;
            List<ChainInstance> chain = FinalAscentChain.Instances;
            Vector3 stood = chain[0].Down ? chain[0].Top : chain[0].Exit;
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (SpawnPoint spawn in SpawnPoint.allSpawnPoints)
            {
                if (spawn != null)
                {
                    sum += spawn.transform.position;
                    count++;
                }
            }

            // Without spawn points the start falls back to the first block's top if it is turned,
            // else its exit.
            _start = count > 0 ? (sum / count) : stood;
            MeasureSummit();
        }

        /// <summary>The highest foothold, or without one the summit height above the last
        /// block's exit.</summary>
        private static void MeasureSummit()
        {
            Vector3 exit = FinalAscentChain.Instances[FinalAscentChain.Instances.Count - 1].Exit;
            Vector3? reading = FinalAscentHeights.HighestFootholdPoint();
            _summit = reading.HasValue ? reading.Value : new Vector3(exit.x, FinalAscentHeights.Summit, exit.z);
        }

        private static Vector3 Start()
        {
            Measured();
            // The start keeps the spawns' x and z but takes its height from
            // FinalAscentSpawnZero.Zero.
            return new Vector3(_start.x, FinalAscentSpawnZero.Zero, _start.z);
        }

        private static Vector3 Summit()
        {
            Measured();
            return _summit;
        }

        private static float Length(List<Vector3> path)
        {
            float length = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                length += Vector3.Distance(path[i - 1], path[i]);
            }

            return length;
        }

        /// <summary>How far along the way this point is, on the part of it nearest to it.</summary>
        private static float Along(List<Vector3> path, Vector3 at)
        {
            float nearest = float.MaxValue;
            float along = 0f;
            float passed = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                Vector3 from = path[i - 1]; Vector3 run = path[i] - from; float length = run.magnitude;
                // Projects the point onto each segment, clamped to its ends, and keeps the
                // distance walked to the nearest projection; on (0,0,0)->(10,0,0)->(10,10,0),
                // point (12,6,0) lands on the second segment at t 0.6, giving 16.
                float t = length > 0.01f ? Mathf.Clamp01(Vector3.Dot(at - from, run) / (length * length)) : 0f;
                float sq = (from + run * t - at).sqrMagnitude;
                if (sq < nearest)
                {
                    nearest = sq;
                    along = passed + t * length;
                }

                passed += length;
            }

            return along;
        }

        private static FinalAscentApoRun.Slope Measure(List<Vector3> path)
        {
            float up = 0f, down = 0f, across = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                // Rises and falls are summed separately; across counts horizontal distance only.
                float dy = path[i].y - path[i - 1].y;
                if (dy > 0f) up += dy; else down -= dy;
                across += new Vector2(path[i].x - path[i - 1].x, path[i].z - path[i - 1].z).magnitude;
            }

            // Every field is rounded to whole metres, and non-finite values become 0.
            double Fin(double v) { return double.IsFinite(v) ? v : 0d; }
            float climbed = up + down < FlatSlope * across ? Length(path) : up + down;
            float unit = CharacterStats.unitsToMeters;
            return new FinalAscentApoRun.Slope
            {
                y0 = Fin(Math.Round(path[0].y * unit)),
                y1 = Fin(Math.Round(path[path.Count - 1].y * unit)),
                ascent = Fin(Math.Round(up * unit)),
                descent = Fin(Math.Round(down * unit)),
                length = Fin(Math.Round(across * unit)),
                climbed = Fin(Math.Round(climbed * unit))
            };
        }
    }
}

/*
 * Turns baked volume light marks in the scene into real Unity lights while the darkness level
 * passed as lift is at or above LiftAt. Shade drives the work. After a delay it runs Sweep, which
 * collects every BakedVolumeLight once and classifies them a slice at a time. Once the sweep is
 * done, Plan picks which marks near the viewer should have a lamp once per Budget second and drops
 * the rest, and Build creates the wanted lamps in chunks. Shade then sets each lamp's intensity
 * from the knobs, the lift and a fade-in. Clear retires all lamps by disabling them and queuing
 * them for Bury, which destroys a bounded number per call.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static class FinalAscentDarkBeacons
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Lift below this retires all beacons; at or above it they are planned, built and shown.
        /// </summary>
        private const float LiftAt = 0.02f;
        /// <summary>
        /// Seconds after turning on before the scene scan may begin.
        /// </summary>
        private const float FirstWait = 7.5f;
        /// <summary>
        /// Cap on live beacons in the normal planner; Chunk caps the lamps built per Build call.
        /// </summary>
        private const int Most = 300;
        private const int Chunk = 40;
        private const float Budget = 1f;
        /// <summary>
        /// Marks are built once the viewer is within radius + Margin and, in the normal planner,
        /// dropped only past radius + Margin + Slack, so a 10 m mark appears at 70 m and goes at
        /// 110 m.
        /// </summary>
        private const float Margin = 60f;
        private const float Slack = 40f;
        private const float Far = 400f;
        /// <summary>
        /// Beyond reach but inside Far, only every FarEvery-th mark in sweep order is lit.
        /// </summary>
        private const int FarEvery = 4;
        private const float FadeIn = 3f;
        /// <summary>
        /// Seconds of Stopwatch time that each Sweep call may spend classifying marks.
        /// </summary>
        private const double ScanBudget = 0.002;
        private const int BuryChunk = 60;
        /// <summary>
        /// The lite planner scores already-lit marks at 0.8 of their distance, so they hold their
        /// slot against slightly nearer newcomers; LiteMost is the slot count.
        /// </summary>
        private const float LiteKeep = 0.8f;
        private const int LiteMost = 32;

        /// <summary>
        /// Classification codes stored per mark; they also index the four-count arrays in the
        /// diagnostic groups.
        /// </summary>
        private const byte KindEmitter = 0;
        private const byte KindFill = 1;
        private const byte KindSkip = 2;
        private const byte KindLava = 3;

        /// <summary>
        /// Finished mark list and its parallel kinds; null until a sweep completes and again after
        /// Clear.
        /// </summary>
        private static BakedVolumeLight[] _sweep;
        private static byte[] _kind;
        /// <summary>
        /// In-progress scan list, its kinds and the resume index; the counters below tally kinds
        /// for the closing log.
        /// </summary>
        private static BakedVolumeLight[] _scan;
        private static byte[] _scanKind;
        private static int _scanAt;
        private static int _nFills;
        private static int _nHearths;
        private static int _nLavas;
        private static int _nEmitters;
        private static Dictionary<string, int[]> _scanGroups;
        private static bool _on;
        private static float _start;
        private static float _nextBudget;
        private static int _peak;

        /// <summary>
        /// Live beacons keyed by their mark, with _all holding the same beacons in build order;
        /// Build, Drop and Clear change both together.
        /// </summary>
        private static readonly Dictionary<BakedVolumeLight, Beacon> _lit = new Dictionary<BakedVolumeLight, Beacon>();
        private static readonly List<Beacon> _all = new List<Beacon>();
        /// <summary>
        /// Work lists filled by Plan; Build consumes _want from its end, and Drop empties _drop.
        /// </summary>
        private static readonly List<BakedVolumeLight> _want = new List<BakedVolumeLight>();
        private static readonly List<BakedVolumeLight> _drop = new List<BakedVolumeLight>();
        /// <summary>
        /// Every lamp this class created and has not yet destroyed, including those queued in
        /// _dying, so Owns keeps recognizing lamps until Bury removes them.
        /// </summary>
        private static readonly HashSet<Light> _mine = new HashSet<Light>();
        private static readonly List<Light> _dying = new List<Light>();
        /// <summary>
        /// Scratch for PlanLite: indices and scores of the best marks, kept sorted by ascending
        /// score.
        /// </summary>
        private static readonly int[] _liteIndex = new int[LiteMost];
        private static readonly float[] _liteScore = new float[LiteMost];
        private static readonly HashSet<BakedVolumeLight> _liteKeep = new HashSet<BakedVolumeLight>();

        internal static bool Owns(Light one)
        {
            return one != null && _mine.Contains(one);
        }

        /// <summary>
        /// True while cleared lamps still wait for Bury to destroy them.
        /// </summary>
        internal static bool Busy
        {
            get { return _dying.Count > 0; }
        }

        /// <summary>
        /// Each call first destroys a batch of queued lamps, so retired lights keep going away even
        /// while new ones are being built.
        /// </summary>
        internal static void Shade(float lift)
        {
            // Below the threshold everything is retired once, and later calls only keep burying
            // the queue.
            if (lift < LiftAt)
            {
                if (_on)
                {
                    Clear();
                }
                Bury();
                return;
            }
            Bury();
            float now = Time.unscaledTime;
            // First call after turning on: forget any earlier sweep and wait FirstWait seconds
            // before scanning.
            if (!_on)
            {
                _on = true;
                _sweep = null;
                _scan = null;
                _scanKind = null;
                _start = now + FirstWait;
                _nextBudget = 0f;
            }
            // Sweep may take many calls; until it finishes there is nothing to plan or light.
            if (_sweep == null && now >= _start)
            {
                Sweep();
            }
            if (_sweep == null)
            {
                return;
            }
            // Planning runs at most once per Budget second, while building continues on every call
            // until the want list is empty.
            if (now >= _nextBudget)
            {
                _nextBudget = now + Budget;
                Plan();
            }
            if (_want.Count > 0)
            {
                Build();
            }
            // Lava marks get LavaMarkShare of the common gain.
            float gain = FinalAscentLightKnobs.LightGain * FinalAscentLightKnobs.BeaconGain;
            float lavaGain = gain * FinalAscentLightKnobs.LavaMarkShare;
            for (int i = 0; i < _all.Count; i++)
            {
                Beacon beacon = _all[i];
                if (beacon.Lamp == null)
                {
                    continue;
                }
                // Fade rises from 0 to 1 over FadeIn seconds after a lamp is built and never
                // exceeds lift; e.g. lift 0.5 and a lamp born 1.5 s ago give min(0.5, 0.5) = 0.5,
                // so Power 2 at gain 3 yields intensity 3.
                float fade = Mathf.Min(lift, Mathf.Clamp01((now - beacon.Born) / FadeIn));
                beacon.Lamp.intensity = beacon.Power * (beacon.Lava ? lavaGain : gain) * fade;
            }
        }

        /// <summary>
        /// The first call only fetches the objects, when FinalAscentSceneScan.Spare allows it, and
        /// reports the scan through Took; later calls resume at _scanAt within ScanBudget, and
        /// after the last mark the lists move to _sweep and _kind and a summary is logged.
        /// </summary>
        private static void Sweep()
        {
            if (_scan == null)
            {
                if (!FinalAscentSceneScan.Spare)
                {
                    return;
                }
                _scan = Object.FindObjectsByType<BakedVolumeLight>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                FinalAscentSceneScan.Took();
                _scanKind = new byte[_scan.Length];
                _scanAt = 0;
                _nEmitters = 0;
                _nLavas = 0;
                _nHearths = 0;
                _nFills = 0;
                _scanGroups = Plugin.Diagnosing ? new Dictionary<string, int[]>() : null;
                return;
            }
            // Deadline in Stopwatch ticks: Frequency is ticks per second, so 0.002 gives two
            // milliseconds.
            long deadline = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * ScanBudget);
            int index = _scanAt;
            for (; index < _scan.Length; index++)
            {
                // The clock is read only every eighth index and never before the first mark of the
                // call, so each call classifies at least one mark.
                if (index > _scanAt && (index & 7) == 0 && Stopwatch.GetTimestamp() > deadline)
                {
                    break;
                }
                BakedVolumeLight mark = _scan[index];
                byte kind;
                // Missing, disabled or near-zero-radius marks get no lamp and are not counted.
                if (mark == null || !mark.enabled || mark.radius <= 0.01f)
                {
                    kind = KindSkip;
                }
                else if (mark.GetComponentInParent<Peak.GloomSafeZone>(true) != null
                    || mark.GetComponentInChildren<Peak.GloomSafeZone>(true) != null)
                {
                    // Marks with a GloomSafeZone above or below them in the hierarchy get no lamp
                    // but are counted as safe-zone marks for the log.
                    kind = KindSkip;
                    _nHearths++;
                }
                else if (FinalAscentDarkGlow.Owns(mark.transform))
                {
                    // Marks owned by the dark glow become lava beacons, which Shade dims by
                    // LavaMarkShare.
                    kind = KindLava;
                    _nLavas++;
                }
                else if (mark.intensity <= FinalAscentLightKnobs.BeaconFill && mark.radius >= FinalAscentLightKnobs.BeaconFillRadius)
                {
                    // Weak, wide marks count as fill and get no lamp; both conditions must hold,
                    // intensity at most BeaconFill and radius at least BeaconFillRadius.
                    kind = KindFill;
                    _nFills++;
                }
                else
                {
                    kind = KindEmitter;
                    _nEmitters++;
                }
                _scanKind[index] = kind;
                // Diagnostic grouping by shortened object name, with one count per kind.
                if (mark != null && _scanGroups != null)
                {
                    string group = Short(mark.gameObject.name);
                    int[] counts;
                    if (!_scanGroups.TryGetValue(group, out counts))
                    {
                        counts = new int[4];
                        _scanGroups[group] = counts;
                    }
                    counts[kind]++;
                }
            }
            // Save progress; an unfinished scan resumes here on the next call.
            _scanAt = index;
            if (index < _scan.Length)
            {
                return;
            }
            // Scan complete: publish it as the sweep that Plan reads.
            _sweep = _scan;
            _kind = _scanKind;
            _scan = null;
            _scanKind = null;
            int fills = _nFills;
            int hearths = _nHearths;
            int lavas = _nLavas;
            int emitters = _nEmitters;
            StringBuilder groups = new StringBuilder();
            if (_scanGroups != null)
            {
                List<KeyValuePair<string, int[]>> sorted = new List<KeyValuePair<string, int[]>>(_scanGroups);
                // Groups are ordered by their marks that are not skipped, most first, and only
                // nine are listed before an ellipsis.
                sorted.Sort((x, y) => (y.Value[0] + y.Value[1] + y.Value[3]).CompareTo(x.Value[0] + x.Value[1] + x.Value[3]));
                int shown = 0;
                foreach (KeyValuePair<string, int[]> pair in sorted)
                {
                    if (shown++ >= 9)
                    {
                        groups.Append(" ...");
                        break;
                    }
                    groups.Append(string.Format(" {0}: {1} emitters, {2} fill, {3} lava;", pair.Key, pair.Value[0], pair.Value[1], pair.Value[3]));
                }
                _scanGroups = null;
            }
            Plugin.Log.LogInfo(string.Format("{0} Darkness: {1} light marks in the mountain - {2} emitters, ", Tag, _sweep.Length, emitters)
                + string.Format("{0} fill (strength up to {1:0.#} AND radius from ", fills, FinalAscentLightKnobs.BeaconFill)
                + string.Format("{0:0} m, get nothing), {1} lava ", FinalAscentLightKnobs.BeaconFillRadius, lavas)
                + string.Format("(share x{0:0.##}), {1} at safe zones. ", FinalAscentLightKnobs.LavaMarkShare, hearths)
                + string.Format("Light = mark x{0:0.#}, ", FinalAscentLightKnobs.LightGain * FinalAscentLightKnobs.BeaconGain)
                + (FinalAscentDarkLite.On
                    ? string.Format("LITE VERSION: only the {0} nearest up to {1:0} m.{2}", LiteMost, Far, groups)
                    : string.Format("built when within radius + {0:0} m, up to {1:0} m every {2}th.{3}", Margin, Far, FarEvery, groups)));
        }

        /// <summary>
        /// Trims a trailing " (" suffix so numbered copies share one group, e.g. "Torch (3)" gives
        /// "Torch"; names without it, or starting with it, come back unchanged.
        /// </summary>
        private static string Short(string name)
        {
            int cut = name.IndexOf(" (");
            if (cut <= 0)
            {
                return name;
            }
            return name.Substring(0, cut);
        }

        /// <summary>
        /// Fills _want and _drop around the viewer's center, and changes nothing when there is no
        /// viewer. Lite mode hands off to PlanLite. Otherwise it drops far lit marks, wants near
        /// unlit ones, enforces Most, and fills spare room with distant marks.
        /// </summary>
        private static void Plan()
        {
            Character viewer = FinalAscentViewer.Viewer;
            if (viewer == null)
            {
                return;
            }
            Vector3 center = viewer.Center;
            _want.Clear();
            _drop.Clear();
            if (FinalAscentDarkLite.On)
            {
                PlanLite(center);
                Drop(_drop);
                return;
            }
            // Fill and skipped marks never get lamps.
            for (int i = 0; i < _sweep.Length; i++)
            {
                byte kind = _kind[i];
                if (kind == KindFill || kind == KindSkip)
                {
                    continue;
                }
                BakedVolumeLight mark = _sweep[i];
                if (mark == null)
                {
                    continue;
                }
                float dist = (mark.transform.position - center).magnitude;
                float reach = mark.radius + Margin;
                bool near = dist < reach;
                // A lit mark far past reach survives if it is a far pick, so the far picks added
                // below are not dropped on the next plan.
                bool farPick = !near && dist < Far && i % FarEvery == 0;
                bool lit = _lit.ContainsKey(mark);
                if (lit && dist > reach + Slack && !farPick)
                {
                    _drop.Add(mark);
                }
                else if (!lit && near)
                {
                    _want.Add(mark);
                }
            }
            Drop(_drop);
            // Over the cap, e.g. 290 lit plus 20 wanted gives 10: drop lit beacons that are not
            // near, newest first, until that many are freed, then trim _want to the room left; far
            // picks are skipped this round.
            int over = _lit.Count + _want.Count - Most;
            if (over > 0)
            {
                for (int i = _all.Count - 1; i >= 0 && over > 0; i--)
                {
                    BakedVolumeLight mark = _all[i].Mark;
                    if (mark == null)
                    {
                        continue;
                    }
                    // Only marks outside radius + Margin may be dropped here, so when too many are
                    // near, the want list is cut instead.
                    if (!((mark.transform.position - center).magnitude < mark.radius + Margin))
                    {
                        _drop.Add(mark);
                        over--;
                    }
                }
                Drop(_drop);
                // Trimming removes the tail of _want, which Build would otherwise take first.
                int room = Mathf.Max(0, Most - _lit.Count);
                if (_want.Count > room)
                {
                    _want.RemoveRange(room, _want.Count - room);
                }
                return;
            }
            // Spare room goes to every FarEvery-th mark between reach and Far, stopping as soon as
            // the cap is met.
            for (int i = 0; i < _sweep.Length; i += FarEvery)
            {
                if (_lit.Count + _want.Count >= Most)
                {
                    break;
                }
                byte kind = _kind[i];
                if (kind == KindFill || kind == KindSkip)
                {
                    continue;
                }
                BakedVolumeLight mark = _sweep[i];
                if (mark == null || _lit.ContainsKey(mark))
                {
                    continue;
                }
                float dist = (mark.transform.position - center).magnitude;
                if (dist >= mark.radius + Margin && dist < Far)
                {
                    _want.Add(mark);
                }
            }
        }

        /// <summary>
        /// Destroys the lamps of the listed marks at once and forgets their beacons; marks without
        /// a beacon are ignored, and the list is always emptied.
        /// </summary>
        private static void Drop(List<BakedVolumeLight> drop)
        {
            for (int i = 0; i < drop.Count; i++)
            {
                Beacon beacon;
                if (_lit.TryGetValue(drop[i], out beacon))
                {
                    if (beacon.Lamp != null)
                    {
                        _mine.Remove(beacon.Lamp);
                        Object.Destroy(beacon.Lamp.gameObject);
                    }
                    _lit.Remove(drop[i]);
                    _all.Remove(beacon);
                }
            }
            drop.Clear();
        }

        /// <summary>
        /// Keeps only the LiteMost best-scoring non-fill marks within Far, with no check against
        /// Most. Candidates go into a fixed sorted array by insertion: a full array admits a mark
        /// only if it beats the last score, which it then replaces before shifting down. Unlit
        /// marks in the result are wanted, and every lit mark not in it is dropped.
        /// </summary>
        private static void PlanLite(Vector3 at)
        {
            int count = 0;
            float keepFactor = LiteKeep;
            for (int i = 0; i < _sweep.Length; i++)
            {
                byte kind = _kind[i];
                if (kind == KindFill || kind == KindSkip)
                {
                    continue;
                }
                BakedVolumeLight mark = _sweep[i];
                if (mark == null)
                {
                    continue;
                }
                float dist = (mark.transform.position - at).magnitude;
                if (dist >= Far)
                {
                    continue;
                }
                // Hysteresis: a lit mark at 50 m scores 40 and so outranks an unlit one at 45 m.
                float score = _lit.ContainsKey(mark) ? dist * keepFactor : dist;
                // Array full and this mark is no better than the worst: not admitted.
                if (count == _liteIndex.Length && score >= _liteScore[count - 1])
                {
                    continue;
                }
                int slot;
                if (count >= _liteIndex.Length)
                {
                    slot = count - 1;
                }
                else
                {
                    slot = count;
                    count++;
                }
                // Shift higher scores up one slot until the new score fits; on equal scores the
                // earlier mark stays first.
                for (; slot > 0 && _liteScore[slot - 1] > score; slot--)
                {
                    _liteScore[slot] = _liteScore[slot - 1];
                    _liteIndex[slot] = _liteIndex[slot - 1];
                }
                _liteScore[slot] = score;
                _liteIndex[slot] = i;
            }
            _liteKeep.Clear();
            for (int i = 0; i < count; i++)
            {
                BakedVolumeLight mark = _sweep[_liteIndex[i]];
                _liteKeep.Add(mark);
                if (!_lit.ContainsKey(mark))
                {
                    _want.Add(mark);
                }
            }
            foreach (KeyValuePair<BakedVolumeLight, Beacon> pair in _lit)
            {
                if (!_liteKeep.Contains(pair.Key))
                {
                    _drop.Add(pair.Key);
                }
            }
            _liteKeep.Clear();
        }

        /// <summary>
        /// Creates at most Chunk lamps per call, popping marks from the end of _want and skipping
        /// null or already lit ones. Each lamp sits on a new child object of its mark, copies the
        /// mark's color and radius, casts no shadow, and starts at intensity 0 until Shade sets it.
        /// </summary>
        private static void Build()
        {
            int built = 0;
            while (_want.Count > 0 && built < Chunk)
            {
                BakedVolumeLight mark = _want[_want.Count - 1];
                _want.RemoveAt(_want.Count - 1);
                if (mark == null || _lit.ContainsKey(mark))
                {
                    continue;
                }
                GameObject holder = new GameObject("FA_Beacon");
                holder.transform.SetParent(mark.transform, false);
                Light lamp = holder.AddComponent<Light>();
                lamp.color = mark.color;
                lamp.range = mark.radius;
                lamp.shadows = LightShadows.None;
                if (mark.mode == BakedVolumeLight.LightModes.Spot)
                {
                    lamp.type = LightType.Spot;
                    // A cone size of 30 with falloff 0.25 gives a 60 degree spot with a 45 degree
                    // inner cone; the full angle is clamped to 10..170.
                    lamp.spotAngle = Mathf.Clamp(mark.coneSize * 2f, 10f, 170f);
                    lamp.innerSpotAngle = lamp.spotAngle * Mathf.Clamp01(1f - mark.coneFalloff);
                }
                else
                {
                    lamp.type = LightType.Point;
                }
                lamp.intensity = 0f;
                Beacon beacon = new Beacon
                {
                    Mark = mark,
                    Lamp = lamp,
                    Power = mark.intensity,
                    Born = Time.unscaledTime,
                    Lava = FinalAscentDarkGlow.Owns(mark.transform)
                };
                _mine.Add(lamp);
                _lit[mark] = beacon;
                _all.Add(beacon);
                built++;
            }
            // _peak records the most beacons alive at once, for the Clear log.
            if (_all.Count > _peak)
            {
                _peak = _all.Count;
            }
        }

        /// <summary>
        /// Retires all beacons without destroying them: each lamp is disabled and queued for Bury,
        /// staying in _mine until then. Counts are logged if anything was lit, and the planning
        /// state is reset, so the next Shade at lift starts over with the FirstWait delay.
        /// </summary>
        internal static void Clear()
        {
            int cleared = 0;
            for (int i = 0; i < _all.Count; i++)
            {
                Light lamp = _all[i].Lamp;
                if (lamp != null)
                {
                    lamp.enabled = false;
                    _dying.Add(lamp);
                }
                cleared++;
            }
            if (cleared > 0 || _peak > 0)
            {
                Plugin.Log.LogInfo(string.Format("{0} Darkness: {1} light marks cleared again ", Tag, cleared)
                    + string.Format("(at most {0} at once).", _peak));
            }
            _peak = 0;
            _all.Clear();
            _lit.Clear();
            _want.Clear();
            _drop.Clear();
            _sweep = null;
            _kind = null;
            _scan = null;
            _scanKind = null;
            _scanGroups = null;
            _on = false;
        }

        /// <summary>
        /// Destroys at most BuryChunk queued lamps per call, last queued first, spreading the cost
        /// of a large Clear over several calls.
        /// </summary>
        private static void Bury()
        {
            int left = BuryChunk;
            while (_dying.Count > 0 && left-- > 0)
            {
                Light lamp = _dying[_dying.Count - 1];
                _dying.RemoveAt(_dying.Count - 1);
                _mine.Remove(lamp);
                if (lamp != null)
                {
                    Object.Destroy(lamp.gameObject);
                }
            }
            // With nothing queued or alive, any lamps still listed are forgotten, so Owns reports
            // none.
            if (_dying.Count == 0 && _all.Count == 0 && _mine.Count > 0)
            {
                _mine.Clear();
            }
        }

        /// <summary>
        /// Power is the mark's intensity at build time, Born the unscaled time used for the
        /// fade-in, and Lava whether the lava share applies.
        /// </summary>
        private sealed class Beacon
        {
            internal BakedVolumeLight Mark;
            internal Light Lamp;
            internal float Power;
            internal float Born;
            internal bool Lava;
        }
    }
}

/*
 * Fades the smoothness of matching ground materials toward a scale factor while a lift value stays
 * at or above a threshold, and writes the captured values back once it falls below. Shade is the
 * per-call entry point: its first call at or above the threshold starts a scan clock, it gathers
 * new materials whenever the clock is due and scene materials are ready, and then it applies the
 * fade. Gathered materials are recorded in a list and in lookup sets keyed by reference and by
 * base name, which Owns reads. Clear restores every tracked material and empties all of that
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent
{
    // While the dark stage is lit, the smoothness of the snowy ice ground
    // materials is faded down by one factor. Only the smoothness properties
    // each material actually has are read and written. When the stage ends,
    // the values read at pickup are written back.
    internal static class FinalAscentDarkGround
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Shade treats a lift below this as off and restores everything; at or above it the stage
        /// is active.
        /// </summary>
        private const float LiftAt = 0.02f;
        /// <summary>
        /// Seconds of unscaled time between the stage turning on and its first scan.
        /// </summary>
        private const float FirstWait = 4.5f;
        /// <summary>
        /// Seconds over which a newly gathered material ramps from its original values to the full
        /// scale, counted from its Born time.
        /// </summary>
        private const float FadeIn = 3f;

        /// <summary>
        /// Shader name prefixes that mark a material as ground, matched with StartsWith in Gather.
        /// </summary>
        private static readonly string[] Grounds = {
            "W/Peak_Ice",
        };

        // The smoothness properties that are scaled on a ground material.
        private static readonly string[] GlossNames = {
            "_BaseSmooth", "_Smooth1", "_Smooth2", "_Smooth3", "_Smooth", "_Smoothness",
        };
        /// <summary>
        /// Property IDs are resolved once and share their indices with GlossNames, so each Ground's
        /// Has and Was arrays use the same indices.
        /// </summary>
        private static readonly int[] GlossKeys = Keys(GlossNames);

        /// <summary>
        /// Was holds the values read at gather time and is not rewritten afterwards, so Put can
        /// restore them. Wrote starts at -1 so the first Apply always writes.
        /// </summary>
        private sealed class Ground
        {
            public Material Skin;
            public bool[] Has;
            public float[] Was;
            public float Born;
            public float Wrote = -1f;
        }

        private static readonly FinalAscentScanClock _clock = new FinalAscentScanClock();
        private static readonly List<Ground> _grounds = new List<Ground>();
        private static readonly HashSet<Material> _known = new HashSet<Material>();
        /// <summary>
        /// Caches non-ground materials so later scans skip their shader check.
        /// </summary>
        private static readonly HashSet<Material> _rejected = new HashSet<Material>();
        /// <summary>
        /// Lets Owns match a material by name alone, even when it is a different object from the
        /// tracked one.
        /// </summary>
        private static readonly Dictionary<string, List<Material>> _byBare = new Dictionary<string, List<Material>>();
        private static bool _on;

        private static int[] Keys(string[] names)
        {
            int[] keys = new int[names.Length];
            for (int i = 0; i < names.Length; i++) keys[i] = Shader.PropertyToID(names[i]);
            return keys;
        }

        // True for a ground material this stage tracks, or one that shares
        // the name of a tracked material.
        internal static bool Owns(Material one)
        {
            if (one == null) return false;
            if (_known.Contains(one)) return true;
            List<Material> sheets;
            // A group whose entries have all been destroyed compares as null in Unity, so it
            // yields false.
            if (_byBare.Count == 0 || !_byBare.TryGetValue(Bare(one.name), out sheets)) return false;
            for (int i = 0; i < sheets.Count; i++) if (sheets[i] != null) return true;
            return false;
        }

        private static string Bare(string name)
        {
            // The check copy > 0 needs at least one character before the suffix. For example, "Ice
            // (Instance)" becomes "Ice", while a name that begins with the suffix is kept whole.
            int copy = name.IndexOf(" (Instance)");
            return copy > 0 ? name.Substring(0, copy) : name;
        }

        internal static void Shade(float lift)
        {
            if (lift < LiftAt)
            {
                if (_on) Clear();
                return;
            }
            float now = Time.unscaledTime;
            if (!_on)
            {
                _on = true;
                _clock.Start(now, FirstWait);
            }
            // Gather waits for the clock, but Apply runs on every call so that fades keep
            // progressing between scans.
            if (FinalAscentSceneScan.MaterialsReady && _clock.Due(now)) Gather();
            Apply(lift, now);
        }

        private static void Gather()
        {
            int added = 0;
            foreach (Material one in FinalAscentSceneScan.Materials(6.5f))
            {
                if (one == null || one.shader == null) continue;
                if (Known(one) || _rejected.Contains(one)) continue;

                // Match on the material's original shader when it has been
                // swapped, otherwise on its current one.
                Shader native = FinalAscentNightShaders.OriginalOf(one);
                string name = native != null ? native.name : one.shader.name;
                bool ground = false;
                for (int g = 0; g < Grounds.Length; g++)
                {
                    if (!name.StartsWith(Grounds[g])) continue;
                    ground = true;
                    break;
                }
                if (!ground)
                {
                    _rejected.Add(one);
                    continue;
                }
                Ground taken = new Ground
                {
                    Skin = one,
                    Born = Time.unscaledTime,
                    Has = new bool[GlossKeys.Length],
                    Was = new float[GlossKeys.Length],
                };
                for (int p = 0; p < GlossKeys.Length; p++)
                {
                    taken.Has[p] = one.HasProperty(GlossKeys[p]);
                    // Only properties the material has are read. Missing ones stay false and are
                    // never written later.
                    if (taken.Has[p]) taken.Was[p] = one.GetFloat(GlossKeys[p]);
                }
                _grounds.Add(taken);
                _known.Add(one);
                string singular = Bare(one.name);
                List<Material> sheets;
                if (!_byBare.TryGetValue(singular, out sheets)) _byBare[singular] = sheets = new List<Material>();
                sheets.Add(one);
                added++;
            }
            if (added > 0)
            {
                // Log the original smoothness values of the first tracked material.
                Ground one = _grounds[0];
                StringBuilder was = new StringBuilder();
                for (int s = 0; s < GlossKeys.Length; s++)
                {
                    was.Append(s > 0 ? ", " : "").Append(GlossNames[s]).Append(' ').Append(one.Has[s] ? one.Was[s].ToString("0.###") : "-");
                }
                Plugin.Log.LogInfo(Tag + " Darkness: found " + added + " snow-ground material(s) "
                    + "(" + _grounds.Count + " in total) - their SMOOTHNESS is removed "
                    + "(x" + FinalAscentLightKnobs.GroundSpecular.ToString("0.##") + "), nothing else. "
                    + "'" + one.Skin.name + "': " + was + ".");
            }
        }

        private static bool Known(Material one)
        {
            return _known.Contains(one);
        }

        private static void Apply(float lift, float now)
        {
            for (int i = 0; i < _grounds.Count; i++)
            {
                Ground one = _grounds[i];
                if (one.Skin == null) continue;
                // The target is the smaller of the clamped lift and the per-material ramp. For
                // example, a lift of 0.8 on a material gathered 1.5 s ago gives a ramp of 0.5, so
                // the target is 0.5.
                float target = Mathf.Min(Mathf.Clamp01(lift), Mathf.Clamp01((now - one.Born) / FadeIn));
                // Skips the write when the target has moved less than 0.002 since the last write.
                if (Mathf.Abs(target - one.Wrote) < 0.002f) continue;
                one.Wrote = target;
                // The scale runs from 1 at target 0 to GroundSpecular, floored at 0, at target 1.
                // With GroundSpecular 0.2 and target 0.5 the scale is 0.6, so a smoothness of 0.5
                // becomes 0.3. It always scales Was, so repeated calls do not compound.
                float scale = Mathf.Lerp(1f, Mathf.Max(0f, FinalAscentLightKnobs.GroundSpecular), target);
                for (int p = 0; p < GlossKeys.Length; p++)
                {
                    if (one.Has[p]) one.Skin.SetFloat(GlossKeys[p], one.Was[p] * scale);
                }
            }
        }

        private static void Put(Ground one)
        {
            if (one.Skin == null) return;
            for (int i = 0; i < GlossKeys.Length; i++)
            {
                if (one.Has[i]) one.Skin.SetFloat(GlossKeys[i], one.Was[i]);
            }
        }

        internal static void Clear()
        {
            // Originals are written back before the list is emptied, because afterwards the
            // captured values are gone.
            for (int i = 0; i < _grounds.Count; i++) Put(_grounds[i]);
            if (_grounds.Count > 0)
            {
                Plugin.Log.LogInfo(Tag + " Darkness: " + _grounds.Count + " snow-ground material(s) " + "restored.");
                _grounds.Clear();
            }
            // The sets are cleared even when nothing was tracked, so rejected materials are
            // checked again the next time the stage turns on.
            _known.Clear();
            _rejected.Clear();
            _byBare.Clear();
            _on = false;
        }
    }

    // Schedules scene scans: the first one after a wait, a quick one and a
    // follow-up after the segment or stage changes, and otherwise a slow
    // fallback scan.
    internal sealed class FinalAscentScanClock
    {
        private const float Settle = 2f;
        private const float Follow = 10f;
        private const float Fallback = 120f;

        private float _next;
        private float _follow = -1f;
        /// <summary>
        /// Start overwrites this through Where before Due compares it.
        /// </summary>
        private int _segment = int.MinValue;
        private object _stage;

        internal void Start(float now, float firstWait)
        {
            _next = now + firstWait;
            _follow = -1f;
            Where(out _segment, out _stage);
        }

        internal bool Due(float now)
        {
            // A change counts only when Where succeeds, and the stage is compared by reference.
            if (Where(out int segment, out object stage) && (segment != _segment || stage != _stage))
            {
                _segment = segment;
                _stage = stage;
                // Min keeps any earlier scheduled scan. For example, at now 50 with _next 170, the
                // next scan moves to 52 and a follow-up is set for 60.
                _next = Mathf.Min(_next, now + Settle);
                _follow = now + Follow;

                // Make the next scene scan read the scene again.
                FinalAscentSceneScan.Invalidate(now);
            }
            if (now < _next) return false;
            // A pending follow-up becomes the next scan time; otherwise the slow fallback applies.
            // Continuing the example, the scan at 52 sets the next scan to 60, and the scan at 60
            // sets it to 180.
            if (_follow > now)
            {
                _next = _follow;
                _follow = -1f;
            }
            else
            {
                _follow = -1f;
                _next = now + Fallback;
            }
            return true;
        }

        private static bool Where(out int segment, out object stage)
        {
            segment = -1;
            stage = null;
            MapHandler map = Zorro.Core.Singleton<MapHandler>.Instance;
            if (map == null) return false;
            try
            {
                // If reading the segment throws, the catch returns false with segment left at -1
                // and stage left null.
                segment = (int)map.GetCurrentSegment();
                // The stage comes from this plugin's own state.
                if (FinalAscent.Active) stage = FinalAscentSegments.CurrentStage;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

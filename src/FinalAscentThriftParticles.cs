/*
 * Pauses looping particle systems that sit under the climb's stage objects while Near rejects
 * them, and plays them again once Near accepts them. StageChanged hands this part's callbacks to
 * FinalAscentThrift once and flags a rescan. The next Frame runs Scan, which adds new matching
 * systems to Known and Entries, then steps up to 48 entries round-robin through Step. Restore
 * resumes every paused system, Purge drops entries whose system or transform is gone, and Census
 * reports the paused count. Every method that changes an entry's Paused flag also moves _paused by
 * one in the same direction.
 */
using BepInEx;
using Photon.Realtime;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using TrueFinalAscent;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static class FinalAscentThriftParticles
    {
        private const string Name = "particles";
        /// <summary>
        /// Step runs for at most this many entries per Frame; with 120 entries, each one is reached
        /// once every 2.5 frames.
        /// </summary>
        private const int PerFrame = 48;
        private const float KeepDeg = 5f;
        /// <summary>
        /// A system whose renderer bounds reach further than this is marked Never and is never
        /// paused.
        /// </summary>
        private const float Widest = 25f;
        /// <summary>
        /// Known stops a system from being added twice across scans; Entries holds the same Entry
        /// objects, which Frame walks by index.
        /// </summary>
        private static readonly Dictionary<ParticleSystem, Entry> Known = new();
        private static readonly List<Entry> Entries = new();
        private static readonly List<ParticleSystem> Dead = new();
        /// <summary>
        /// _cursor is the last stepped index, _paused counts entries with Paused set, and _scans
        /// counts Scan runs for Census.
        /// </summary>
        private static int _cursor, _paused, _scans;
        private static bool _joined;

        private static void Join()
        {
            if (_joined) return;
            _joined = true;
            FinalAscentThrift.Join(Name, Restore, Frame, Purge, Census);
        }

        internal static void StageChanged()
        {
            Join();
            // The scan itself waits for the next Frame.
            _scanPending = true;
        }

        /// <summary>
        /// Holds the systems listed by any ParticleCuller; they are never added. The set is rebuilt
        /// only when the active scene handle differs from _cullerScene.
        /// </summary>
        private static readonly HashSet<ParticleSystem> CullerSkip = new();
        private static int _cullerScene = -1;
        private static bool _scanPending = true;

        private static void Frame()
        {
            if (_scanPending) { _scanPending = false; Scan(); }
            int size = Entries.Count;
            // With Entries empty the loop never runs, so the modulo never divides by zero; the
            // wrap also keeps the cursor valid after Purge shrinks the list.
            for (int done = 0; done < PerFrame && done < size; done++)
            {
                _cursor = (_cursor + 1) % size;
                Step(Entries[_cursor]);
            }
        }

        private static void Step(Entry one)
        {
            ParticleSystem system = one.System;
            if (system == null || one.Never) return;
            if (one.Paused)
            {
                // Something else has already resumed this system, so only the bookkeeping is
                // dropped.
                if (!system.isPaused) { one.Paused = false; _paused--; return; }
                if (Near(one, true)) Resume(one);
                return;
            }
            // Stopped systems, and systems paused by other code, are not touched.
            if (!system.isPlaying || system.isPaused) return;
            if (one.Radius < 0f)
            {
                ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                // Measured once, on the first step that finds the system playing: extents of (3,
                // 4, 0) give a radius of 5. With no renderer the radius is 0, which Near raises to
                // 1.
                one.Radius = renderer != null ? renderer.bounds.extents.magnitude : 0f;
                if (one.Radius > Widest) { one.Never = true; return; }
            }
            if (Near(one, false)) return;
            // Pause(false) leaves child systems as they are.
            system.Pause(false);
            one.Paused = true;
            _paused++;
        }

        private static bool Near(Entry one, bool paused)
        {
            Vector3 at = one.Body.position;
            float got = Mathf.Max(one.Radius, 1f);
            // The third argument is 5 only while the previous call found the entry shown, else 0,
            // so each result depends on the last one.
            one.Shown = FinalAscentThriftView.InView(at, got, one.Shown ? KeepDeg : 0f);
            // Both InView and a Gap of at most 200 are needed; failing either one counts as not
            // near.
            return one.Shown && FinalAscentThriftView.Gap(at, got) <= 200f;
        }

        private static void Resume(Entry one)
        {
            if (!one.Paused) return;
            one.Paused = false;
            _paused--;
            // Only a system that is still paused is played, and its children are left alone.
            if (one.System != null && one.System.isPaused) one.System.Play(false);
        }

        private static void Scan()
        {
            _scans++;
            HashSet<Transform> parts = new(), fires = new();
            foreach (FinalAscentStage one in FinalAscentSegments.AllStages())
            {
                Add(parts, one.Root);
                Add(parts, one.Terrain);
                Add(parts, one.Dressing);
                Add(parts, one.Stays);
                Add(fires, one.Campfire);
            }
            // With no stage objects nothing is added, and because _scanPending is already cleared,
            // no rescan happens until StageChanged runs again.
            if (parts.Count == 0) return;
            Scene scene = SceneManager.GetActiveScene();
            int stamp = scene.handle;
            bool changed = stamp != _cullerScene;
            if (changed)
            {
                _cullerScene = stamp;
                CullerSkip.Clear();
                foreach (ParticleCuller one in UnityEngine.Object.FindObjectsByType<ParticleCuller>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (one != null && one.systems != null) foreach (ParticleSystem spared in one.systems) if (spared != null) CullerSkip.Add(spared);
            }
            // Sub-emitter children are gathered first so that the loop below skips them and they
            // are never paused on their own.
            HashSet<ParticleSystem> born = new();
            ParticleSystem[] systems = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (ParticleSystem owner in systems)
            {
                if (owner == null) continue;
                ParticleSystem.SubEmittersModule kids = owner.subEmitters;
                if (!kids.enabled) continue;
                for (int kid = 0; kid < kids.subEmittersCount; kid++)
                {
                    ParticleSystem child = kids.GetSubEmitterSystem(kid);
                    if (child != null) born.Add(child);
                }
            }
            foreach (ParticleSystem one in systems)
            {
                if (one == null) continue;
                if (Known.ContainsKey(one) || born.Contains(one) || CullerSkip.Contains(one)) continue;
                if (!one.main.loop) continue;
                Transform body = one.transform;
                if (!Within(body, parts, fires)) continue;
                // On later scans in the same scene, each candidate is also checked against a
                // ParticleCuller in its parents, inactive ones included.
                if (!changed && Culled(one)) continue;
                Entry fresh = new() { System = one, Body = body };
                Known[one] = fresh;
                Entries.Add(fresh);
            }
        }

        private static bool Culled(ParticleSystem one)
        {
            ParticleCuller spared = one.GetComponentInParent<ParticleCuller>(true);
            return spared != null && spared.systems != null && System.Array.IndexOf(spared.systems, one) >= 0;
        }

        private static void Add(HashSet<Transform> set, GameObject one)
        {
            if (one != null) set.Add(one.transform);
        }

        /// <summary>The nearest of mine first, so a child of my stuff that is not mine stays clear.</summary>
        private static bool Within(Transform part, HashSet<Transform> parts, HashSet<Transform> fires)
        {
            for (Transform at = part; at != null; at = at.parent)
            {
                // The campfire test comes first at each level, so a campfire anywhere between the
                // system and its stage part excludes it.
                if (fires.Contains(at)) return false;
                if (parts.Contains(at)) return true;
            }
            return false;
        }

        private static void Restore()
        {
            foreach (Entry one in Entries) Resume(one);
            _paused = 0;
        }

        private static void Purge()
        {
            for (int at = Entries.Count - 1; at >= 0; at--)
            {
                Entry one = Entries[at];
                // An entry stays while both its system and its transform exist; any other is
                // swapped with the last entry and removed, which avoids shifting the list but
                // changes its order.
                if (one.System != null && one.Body != null) continue;
                if (one.Paused) _paused--;
                Entries[at] = Entries[Entries.Count - 1];
                Entries.RemoveAt(Entries.Count - 1);
            }
            FinalAscentThrift.Purge(Known, Dead);
        }

        private static string Census(float seconds)
        {
            // seconds is not used here.
            return "particles paused " + _paused + "/" + Entries.Count + " (scans " + _scans + ")";
        }

        private sealed class Entry
        {
            internal ParticleSystem System;
            internal Transform Body;
            internal bool Paused;
            internal bool Never;
            /// <summary>
            /// -1 marks a radius that has not been measured yet.
            /// </summary>
            internal float Radius = -1f;
            /// <summary>
            /// Starts true, so the first Near call passes 5 degrees.
            /// </summary>
            internal bool Shown = true;
        }
    }
}

/*
 * Trims rope work in three ways. SkipRender, called for each RopeBoneVisualizer, caches that
 * visualizer's rope and skinned mesh in States and returns true when the rope's first segment
 * fails the view-and-gap test. It takes updateWhenOffscreen away while the rope is also out of
 * view, and it gives it back later. MaterialSet reports when the mesh already carries the wanted
 * material. For Rope.Update, LastJoint and JointCollider cache component lookups, while SetAnchor
 * and EnableCollider skip writing a value that is already held and count the skips. Restore gives
 * back every mesh setting, Purge drops destroyed visualizers, PurgeJoints empties a cache past
 * 4096 entries, and Census reports and resets the counters.
 */
using BepInEx;
using HarmonyLib;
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
    internal static class FinalAscentThriftRopes
    {
        private const string Name = "ropes";
        /// <summary>
        /// Getters for the visualizer's rope and meshRenderer fields, bound by Ready; a set RopeOf
        /// means Ready has already succeeded.
        /// </summary>
        internal static AccessTools.FieldRef<RopeBoneVisualizer, Rope> RopeOf;
        internal static AccessTools.FieldRef<RopeBoneVisualizer, SkinnedMeshRenderer> SkinOf;

        private static readonly Dictionary<RopeBoneVisualizer, State> States = new();
        /// <summary>
        /// Added to the rope's total length to give the radius tested around the first segment, so
        /// a 12-unit rope is tested with 15.
        /// </summary>
        private const float Slack = 3f;
        private const float KeepDeg = 5f;
        /// <summary>
        /// A rope that is not yet far is allowed 210 instead of 200, so it turns far only past 210,
        /// and once far it wakes only within 200.
        /// </summary>
        private const float KeepMetres = 10f;
        /// <summary>
        /// PurgeJoints empties a cache once it holds more than this many entries.
        /// </summary>
        private const int CacheLimit = 4096;
        private static readonly List<RopeBoneVisualizer> Dead = new();
        private static long _materialSkips, _anchorSkips, _colliderSkips;
        private static int _far;
        /// <summary>
        /// Handles from FinalAscentThrift.Join for the visual part and for the joint part; each
        /// hook checks its own handle through Live.
        /// </summary>
        internal static FinalAscentThrift.Part Fix, JointFix;

        internal static bool Ready()
        {
            if (RopeOf != null) return true;
            if (!FinalAscentThrift.Can("rope visuals", typeof(RopeBoneVisualizer), "LateUpdate", "rope", "meshRenderer")) return false;
            RopeOf = AccessTools.FieldRefAccess<RopeBoneVisualizer, Rope>("rope");
            SkinOf = AccessTools.FieldRefAccess<RopeBoneVisualizer, SkinnedMeshRenderer>("meshRenderer");
            // Frame is given as null, so this part does work only when its hooks call in.
            Fix = FinalAscentThrift.Join(Name, Restore, null, Purge, Census);
            return true;
        }

        /// <summary>Rope.Update writes joint anchors and switches colliders; writes that change nothing are skipped.</summary>
        internal static bool ReadyJoints()
        {
            if (JointFix != null) return true;
            if (!FinalAscentThrift.Can("rope joints", typeof(Rope), "Update")) return false;
            // Registers only PurgeJoints; the Restore, Frame and Census slots are null.
            JointFix = FinalAscentThrift.Join("rope joints", null, null, PurgeJoints, null, Name);
            return true;
        }

        internal static bool SkipRender(RopeBoneVisualizer look)
        {
            if (!FinalAscentThrift.Live(Fix)) return false;
            try
            {
                // A mesh due for a manual update next frame is left to update.
                if (look.ManuallyUpdateNextFrame.IsSome) return false;
                // State is built the first time a visualizer is seen and then reused; if the rope
                // field is null, nothing is cached and rendering goes ahead.
                if (!States.TryGetValue(look, out State state))
                {
                    Rope held = RopeOf(look);
                    if (held == null) return false;
                    state = new State { Rope = held, Skin = SkinOf(look) };
                    States[look] = state;
                }
                List<Transform> segments = state.Rope.GetRopeSegments();
                // A rope without a usable first segment is treated as near.
                if (segments.Count == 0 || segments[0] == null) { Wake(state); return false; }
                Vector3 at = segments[0].position;
                float reach = state.Rope.GetTotalLength() + Slack;
                // 5 degrees is passed only while the rope was last seen shown, else 0.
                state.Shown = FinalAscentThriftView.InView(at, reach, state.Shown ? KeepDeg : 0f);
                float keep = 200f + (state.Far ? 0f : KeepMetres);
                if (state.Shown && FinalAscentThriftView.Gap(at, reach) <= keep) { Wake(state); return false; }
                if (!state.Far) { state.Far = true; _far++; }
                // A far rope that is still in view keeps updateWhenOffscreen; a far rope out of
                // view loses it. Both cases skip the render.
                if (state.Shown) GiveOffscreen(state);
                else TakeOffscreen(state);
                return true;
            }
            catch (Exception error) { FinalAscentThrift.Fail(Fix, error); return false; }
        }

        private static void Wake(State state)
        {
            if (state.Far) { state.Far = false; _far--; }
            GiveOffscreen(state);
        }

        private static void TakeOffscreen(State state)
        {
            // Only a mesh that had updateWhenOffscreen on is changed, and OffscreenTaken records
            // that, so GiveOffscreen restores exactly those meshes.
            if (state.OffscreenTaken || state.Skin == null || !state.Skin.updateWhenOffscreen) return;
            state.Skin.updateWhenOffscreen = false;
            state.OffscreenTaken = true;
        }

        private static void GiveOffscreen(State state)
        {
            if (!state.OffscreenTaken) return;
            state.OffscreenTaken = false;
            // The flag is cleared even when the mesh is gone, so a destroyed mesh is not tried
            // again.
            if (state.Skin != null) state.Skin.updateWhenOffscreen = true;
        }

        private static void Restore()
        {
            foreach (State one in States.Values)
            {
                one.Far = false;
                GiveOffscreen(one);
            }
            _far = 0;
        }

        private static void Purge()
        {
            Dead.Clear();
            foreach (KeyValuePair<RopeBoneVisualizer, State> one in States)
                if (one.Key == null) { Dead.Add(one.Key); if (one.Value.Far) _far--; }
            foreach (RopeBoneVisualizer one in Dead) States.Remove(one);
            Dead.Clear();
        }

        private static readonly Dictionary<Component, ConfigurableJoint> Joints = new();
        private static readonly Dictionary<Component, Collider> Colliders = new();

        private static void PurgeJoints()
        {
            // Each cache is cleared whole rather than trimmed, and it refills through LastJoint
            // and JointCollider.
            if (Joints.Count > CacheLimit) Joints.Clear();
            if (Colliders.Count > CacheLimit) Colliders.Clear();
        }

        internal static void CountRopes(out int ropes, out int awake, out int asleep)
        {
            ropes = awake = asleep = 0;
            // A rope shared by several visualizers is counted once.
            HashSet<Rope> seen = new HashSet<Rope>();
            foreach (State state in States.Values)
            {
                Rope rope = state.Rope;
                if (rope == null || !rope.isActiveAndEnabled || !seen.Add(rope)) continue;
                ropes++;
                foreach (Transform segment in rope.GetRopeSegments())
                {
                    // A segment without a Rigidbody counts as neither awake nor asleep.
                    if (segment == null || !segment.TryGetComponent(out Rigidbody body)) continue;
                    if (body.IsSleeping()) asleep++; else awake++;
                }
            }
        }

        private static string Census(float seconds)
        {
            string frame = "ropes far " + _far + "/" + States.Count + ", rope material sets skipped " + FinalAscentThrift.Rate(_materialSkips, seconds)
                + "/s, joint anchor writes skipped " + FinalAscentThrift.Rate(_anchorSkips, seconds) + "/s, collider switches skipped " + FinalAscentThrift.Rate(_colliderSkips, seconds) + "/s";
            // The skip counts cover one Census period.
            _materialSkips = 0L; _anchorSkips = 0L; _colliderSkips = 0L;
            return frame;
        }

        /// <summary>True while this line's rightful material is already the one on its mesh, which leaves nothing to write.</summary>
        internal static bool MaterialSet(RopeBoneVisualizer look)
        {
            if (!FinalAscentThrift.Live(Fix)) return false;
            Rope rope = RopeOf(look);
            SkinnedMeshRenderer skin = SkinOf(look);
            if (rope == null || skin == null) return false;
            // A TOPHALF rope wants the ghost material; every other state wants the rope material.
            Material wanted = rope.attachmenState == Rope.ATTACHMENT.TOPHALF ? look.ghostMaterial : look.ropeMaterial;
            // The (object) casts compare plain references and bypass Unity's null override; a
            // missing wanted material is never counted as already set.
            if ((object)wanted == null || (object)skin.sharedMaterial != wanted) return false;
            _materialSkips++;
            return true;
        }

        internal static ConfigurableJoint LastJoint(Component part)
        {
            if (FinalAscentThrift.Live(JointFix) && part != null)
            {
                try
                {
                    // A cached joint that has since been destroyed reads as null and is looked up
                    // again.
                    if (Joints.TryGetValue(part, out ConfigurableJoint held) && held != null) return held;
                    held = part.GetComponent<ConfigurableJoint>();
                    if (held != null) Joints[part] = held;
                    return held;
                }
                catch (Exception error) { FinalAscentThrift.Fail(JointFix, error); }
            }
            // Used when the joint part is not live or the cached path threw, so the lookup then
            // runs on every call.
            return part.GetComponent<ConfigurableJoint>();
        }

        internal static void SetAnchor(Joint joint, Vector3 anchor)
        {
            if (FinalAscentThrift.Live(JointFix) && joint != null)
            {
                // When Same reports that the current and new anchors match, the write is skipped
                // and counted.
                try { if (FinalAscentThrift.Same(joint.connectedAnchor, anchor)) { _anchorSkips++; return; } }
                catch (Exception error) { FinalAscentThrift.Fail(JointFix, error); }
            }
            joint.connectedAnchor = anchor;
        }

        internal static Collider JointCollider(Component joint)
        {
            if (FinalAscentThrift.Live(JointFix) && joint != null)
            {
                try
                {
                    if (Colliders.TryGetValue(joint, out Collider held) && held != null) return held;
                    held = joint.GetComponent<Collider>();
                    if (held != null) Colliders[joint] = held;
                    return held;
                }
                catch (Exception error) { FinalAscentThrift.Fail(JointFix, error); }
            }
            return joint.GetComponent<Collider>();
        }

        internal static void EnableCollider(Collider collider, bool value)
        {
            if (FinalAscentThrift.Live(JointFix) && collider != null)
            {
                // An enabled state that already matches is not written again.
                try { if (collider.enabled == value) { _colliderSkips++; return; } }
                catch (Exception error) { FinalAscentThrift.Fail(JointFix, error); }
            }
            collider.enabled = value;
        }

        private sealed class State
        {
            internal Rope Rope;
            internal SkinnedMeshRenderer Skin;
            internal bool Far;
            internal bool OffscreenTaken;
            internal bool Shown = true;
        }
    }
}

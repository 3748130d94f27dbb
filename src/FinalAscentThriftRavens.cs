/*
 * Tracks ravens and their perches to cut the work done for them. A raven that is neither assigned
 * nor leaving has its Animator switched from AlwaysAnimate to CullUpdateTransforms, and it is
 * switched back once the raven is assigned or leaving. On the master client, up to four such
 * ravens per frame are sent off through FlyAway when AnyWithin finds nobody within 250, or when
 * their perch is inactive. Perches are checked 64 per frame in turn: one with nobody within 320 is
 * disabled and kept in Resting, then re-enabled once anyone comes within 300. Harmony postfixes on
 * VoiceThief.Start, RavenPerch.Perch and RavenPerch.Start feed Born, Perched and PerchStarted, and
 * Restore undoes all culling and resting.
 */
using BepInEx;
using HarmonyLib;
using Peak.Island;
using Photon.Realtime;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using TrueFinalAscent;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static class FinalAscentThriftRavens
    {
        private const string Name = "ravens";
        /// <summary>
        /// Getter for VoiceThief's anim field; ReadyRavens binds it together with _flyAway, and
        /// while it is null that setup has not run.
        /// </summary>
        internal static AccessTools.FieldRef<VoiceThief, Animator> AnimOf;

        /// <summary>The raven's own FlyAway, called direct.</summary>
        private static Action<VoiceThief> _flyAway;
        private static readonly List<Raven> Ravens = new();
        private static readonly List<RavenPerch> Perches = new();
        /// <summary>
        /// Perches that this part disabled; these are the only ones that StepPerches and Restore
        /// turn back on.
        /// </summary>
        private static readonly HashSet<RavenPerch> Resting = new();
        /// <summary>
        /// _cursor is the last perch index stepped, _culled counts ravens with Culled set, and
        /// _sent counts FlyAway calls since the last Census.
        /// </summary>
        private static int _cursor, _culled;
        private static long _sent;
        /// <summary>Within this of anyone a waiting raven is left where it is.</summary>
        private const float FlyAwayReach = 250f;
        /// <summary>A resting perch wakes when anyone comes this near.</summary>
        private const float PerchWake = 300f;
        /// <summary>
        /// Leaving needs 20 more than waking, so a perch 310 away is neither put to rest nor woken,
        /// and it does not flip state on every pass.
        /// </summary>
        private const float PerchLeave = PerchWake + 20f;
        private const int PerchesPerFrame = 64;
        /// <summary>
        /// The rest of the waiting ravens are left for later frames.
        /// </summary>
        private const int SendsPerFrame = 4;
        /// <summary>
        /// Handle returned by FinalAscentThrift.Join; it stays null until Join runs, and the hooks
        /// pass it to Sound and Fail.
        /// </summary>
        internal static FinalAscentThrift.Part Fix;

        private static void Join()
        {
            // Fix also serves as the joined flag, so ReadyRavens and ReadyPerches can both call
            // Join.
            if (Fix != null) return;
            Fix = FinalAscentThrift.Join(Name, Restore, Frame, Purge, Census);
        }

        internal static bool ReadyRavens()
        {
            // A set AnimOf means an earlier call got past Can, so later calls return at once.
            if (AnimOf != null) return true;
            // If Can refuses the type with FlyAway and anim, nothing is bound and the part is not
            // joined.
            if (!FinalAscentThrift.Can(Name, typeof(VoiceThief), "FlyAway", "anim")) return false;
            _flyAway = AccessTools.MethodDelegate<Action<VoiceThief>>(AccessTools.Method(typeof(VoiceThief), "FlyAway"));
            AnimOf = AccessTools.FieldRefAccess<VoiceThief, Animator>("anim");
            Join();
            return true;
        }

        internal static bool ReadyPerches()
        {
            if (!FinalAscentThrift.Can("raven perches", typeof(RavenPerch), "Update")) return false;
            Join();
            return true;
        }

        internal static void Born(VoiceThief bird)
        {
            if (!FinalAscentThrift.Sound(Fix)) return;
            // A raven that is already listed, including one that Perched added, is not added
            // again.
            foreach (Raven one in Ravens) if (one.Bird == bird) return;
            Ravens.Add(new Raven { Bird = bird, Anim = AnimOf(bird), View = bird.GetComponent<PhotonView>() });
        }

        internal static void Perched(RavenPerch perch, VoiceThief bird)
        {
            if (!FinalAscentThrift.Sound(Fix)) return;
            foreach (Raven one in Ravens) if (one.Bird == bird) { one.Perch = perch; return; }
            // A raven first seen at its perch is added here; if AnimOf is not bound, Anim stays
            // null and Cull leaves that raven alone.
            Ravens.Add(new Raven { Bird = bird, Anim = AnimOf != null ? AnimOf(bird) : null, Perch = perch, View = bird.GetComponent<PhotonView>() });
        }

        internal static void PerchStarted(RavenPerch perch)
        {
            if (FinalAscentThrift.Sound(Fix)) Perches.Add(perch);
        }

        private static readonly List<RavenPerch> DeadPerches = new();

        private static void Frame()
        {
            // Only the master client sends waiting ravens off, which stops each client from
            // sending the same call. Perches are put to rest and woken by distance on every
            // client.
            bool host = PhotonNetwork.IsMasterClient;
            int sent = 0;
            for (int at = 0; at < Ravens.Count; at++)
            {
                Raven one = Ravens[at];
                VoiceThief raven = one.Bird;
                if (raven == null) continue;
                // Culling follows this state on every client; only the sending below is limited to
                // the host.
                bool waiting = !raven.IsAssigned && !raven.IsLeaving;
                if (waiting && !one.Culled) Cull(one);
                else if (!waiting && one.Culled) Uncull(one);
                if (!host) continue;
                // Once four are sent, later waiting ravens in this loop are still culled but not
                // sent.
                if (!waiting || sent == SendsPerFrame) continue;
                // A raven with no PhotonView, or with view ID 0, is never sent.
                if (_flyAway == null || one.View == null || one.View.ViewID == 0) continue;
                // The raven stays only when its perch is missing or active and someone is within
                // 250; a raven whose perch is inactive in the hierarchy is sent even with players
                // close.
                if ((one.Perch == null || one.Perch.gameObject.activeInHierarchy) && FinalAscentThriftWorld.AnyWithin(raven.transform.position, FlyAwayReach)) continue;
                _flyAway(raven);
                sent++;
                _sent++;
            }
            StepPerches(host);
        }

        private static void StepPerches(bool host)
        {
            int size = Perches.Count;
            for (int done = 0; done < PerchesPerFrame && done < size; done++)
            {
                // With 200 perches, each one is checked about once every 3.1 frames.
                _cursor = (_cursor + 1) % size;
                RavenPerch one = Perches[_cursor];
                // Destroyed perches stay in the list until Purge removes them.
                if (one == null) continue;
                Vector3 at = one.transform.position;
                if (Resting.Contains(one))
                {
                    if (FinalAscentThriftWorld.AnyWithin(at, PerchWake))
                    {
                        Resting.Remove(one);
                        one.enabled = true;
                    }
                    continue;
                }
                // Perches that are disabled elsewhere, or that sit in an inactive object, are not
                // taken over.
                if (!one.enabled || !one.isActiveAndEnabled) continue;
                // A perch that someone is still near is kept on every client.
                if (FinalAscentThriftWorld.AnyWithin(at, PerchLeave)) continue;
                one.enabled = false;
                Resting.Add(one);
            }
        }

        private static void Cull(Raven one)
        {
            // Only an Animator still on AlwaysAnimate is changed, so a mode set elsewhere is kept
            // and Culled stays false.
            if (one.Anim == null || one.Anim.cullingMode != AnimatorCullingMode.AlwaysAnimate) return;
            one.Anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            one.Culled = true;
            _culled++;
        }

        private static void Uncull(Raven one)
        {
            if (!one.Culled) return;
            one.Culled = false;
            _culled--;
            // The mode is set back only while it is still the one that Cull set.
            if (one.Anim != null && one.Anim.cullingMode == AnimatorCullingMode.CullUpdateTransforms)
                one.Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        private static void Restore()
        {
            foreach (Raven one in Ravens) Uncull(one);
            _culled = 0;
            // Only perches this part disabled are turned back on.
            foreach (RavenPerch one in Resting) if (one != null && !one.enabled) one.enabled = true;
            Resting.Clear();
        }

        private static void Purge()
        {
            for (int at = Ravens.Count - 1; at >= 0; at--)
            {
                if (Ravens[at].Bird != null) continue;
                // Keeps _culled matched when a destroyed raven that was culled is dropped.
                if (Ravens[at].Culled) _culled--;
                Ravens[at] = Ravens[Ravens.Count - 1];
                Ravens.RemoveAt(Ravens.Count - 1);
            }
            for (int at = Perches.Count - 1; at >= 0; at--)
            {
                if (Perches[at] != null) continue;
                Perches[at] = Perches[Perches.Count - 1];
                Perches.RemoveAt(Perches.Count - 1);
            }
            DeadPerches.Clear();
            // Destroyed perches are gathered first, because a HashSet cannot be changed while it
            // is being enumerated.
            foreach (RavenPerch one in Resting) if (one == null) DeadPerches.Add(one);
            foreach (RavenPerch one in DeadPerches) Resting.Remove(one);
            DeadPerches.Clear();
        }

        private static string Census(float seconds)
        {
            string frame = "ravens " + Ravens.Count + " (culled " + _culled + ", sent off " + _sent + "), perches resting " + Resting.Count + "/" + Perches.Count;
            // The sent count covers one Census period and restarts here.
            _sent = 0L;
            return frame;
        }

        private sealed class Raven
        {
            internal VoiceThief Bird;
            internal Animator Anim;
            internal RavenPerch Perch;
            internal PhotonView View;
            internal bool Culled;
        }
    }

    // A fresh raven registers here once its Start has run.
    [HarmonyPatch(typeof(Peak.Island.VoiceThief), "Start")]
    internal static class FinalAscentThriftRavenBorn
    {
        /// <summary>
        /// Harmony calls Prepare once with a null original before patching; Can and ReadyRavens
        /// then decide whether the patch applies, and for each target method it returns true.
        /// </summary>
        private static bool Prepare(MethodBase original) => original != null || FinalAscentThrift.Can("ravens", typeof(Peak.Island.VoiceThief), "Start") && FinalAscentThriftRavens.ReadyRavens();

        private static void Postfix(Peak.Island.VoiceThief __instance)
        {
            try { FinalAscentThriftRavens.Born(__instance); }
            catch (Exception error) { FinalAscentThrift.Fail(FinalAscentThriftRavens.Fix, error); }
        }
    }

    // A raven that perches is tied to its perch.
    [HarmonyPatch(typeof(Peak.Island.RavenPerch), "Perch")]
    internal static class FinalAscentThriftRavenPerched
    {
        private static bool Prepare(MethodBase original) => original != null || FinalAscentThriftRavens.ReadyRavens();

        private static void Postfix(RavenPerch __instance, VoiceThief raven)
        {
            try { if (raven != null) FinalAscentThriftRavens.Perched(__instance, raven); }
            catch (Exception error) { FinalAscentThrift.Fail(FinalAscentThriftRavens.Fix, error); }
        }
    }

    /// <summary>Every perch joins the watch at Start; one that nobody is near is put to rest, and it wakes
    /// again when somebody comes near.</summary>
    [HarmonyPatch(typeof(Peak.Island.RavenPerch), "Start")]
    internal static class FinalAscentThriftPerchStart
    {
        private static bool Prepare(MethodBase original) => original != null || FinalAscentThriftRavens.ReadyPerches();

        private static void Postfix(RavenPerch __instance)
        {
            try { FinalAscentThriftRavens.PerchStarted(__instance); }
            catch (Exception error) { FinalAscentThrift.Fail(FinalAscentThriftRavens.Fix, error); }
        }
    }
}

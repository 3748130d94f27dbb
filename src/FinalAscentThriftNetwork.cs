using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Replication work that sends nothing new.
    ///
    /// Views that observe no component are switched off in a periodic sweep and handed
    /// back as soon as they gain an observer. An arrow shooter's serialisation is skipped
    /// while the data PUN last sent for it is unchanged, and a remote PhotonTransformView
    /// skips its Update while its transform already sits at the network pose.
    /// </summary>
    internal static class FinalAscentThriftNetwork
    {
        private const string Name = "network";
        /// <summary>
        /// Holds the mode each view had before it was switched off, so that Give and Restore can
        /// put it back.
        /// </summary>
        private static readonly Dictionary<PhotonView, ViewSynchronization> Silenced = new Dictionary<PhotonView, ViewSynchronization>();
        private static readonly List<PhotonView> Dead = new List<PhotonView>();
        private const float SweepEvery = 5f; // seconds between sweeps

        internal static HarmonyLib.AccessTools.FieldRef<PhotonView, List<object>> LastSent;
        internal static HarmonyLib.AccessTools.FieldRef<PhotonView, bool> MixedReliable;
        internal static HarmonyLib.AccessTools.FieldRef<PhotonTransformView, Vector3> NetPosition;
        internal static HarmonyLib.AccessTools.FieldRef<PhotonTransformView, Quaternion> NetRotation;
        private static float _sweepAt;
        internal static FinalAscentThrift.Part Fix;
        internal static long ArrowSkips, TransformSkips;

        /// <summary>Binds the PhotonView fields the arrow check reads.</summary>
        internal static bool ReadyViews()
        {
            if (LastSent != null) return true;
            if (!FinalAscentThrift.Can("arrow serialisation", typeof(PhotonView), null, "lastOnSerializeDataSent", "mixedModeIsReliable")) return false;
            LastSent = AccessTools.FieldRefAccess<PhotonView, List<object>>("lastOnSerializeDataSent");
            MixedReliable = AccessTools.FieldRefAccess<PhotonView, bool>("mixedModeIsReliable");
            Join();
            return true;
        }

        internal static bool ReadyTransforms()
        {
            if (NetPosition != null) return true;
            if (!FinalAscentThrift.Can("bridge transforms", typeof(PhotonTransformView), "Update", "m_NetworkPosition", "m_NetworkRotation")) return false;
            NetPosition = AccessTools.FieldRefAccess<PhotonTransformView, Vector3>("m_NetworkPosition");
            NetRotation = AccessTools.FieldRefAccess<PhotonTransformView, Quaternion>("m_NetworkRotation");
            Join();
            return true;
        }

        internal static void Join()
        {
            if (Fix == null) Fix = FinalAscentThrift.Join(Name, Restore, Frame, Purge, Census);
        }

        // == arrows ====================================================

        /// <summary>True when the arrow's last sent data is unchanged, so this write can be skipped.</summary>
        internal static bool ArrowUnchanged(ArrowShooter shooter, PhotonStream stream, PhotonView view)
        {
            if (!FinalAscentThrift.Live(Fix) || !stream.IsWriting || view == null || LastSent == null) return false;
            // unreliable on change, mixed mode, three values, this shooter its only observer
            if (view.Synchronization != ViewSynchronization.UnreliableOnChange || !MixedReliable.Invoke(view) || stream.Count != 3) return false;
            List<Component> observers = view.ObservedComponents;
            if (observers == null || observers.Count != 1 || (object)observers[0] != shooter) return false;
            // what PUN sent last for this view: its id, unreliable, no change, the same ammo
            List<object> last = LastSent.Invoke(view);
            // The last sent data must be four entries: the view id, unreliable, a null third
            // entry, and an ammo count equal to the shooter's current ammo; any other shape lets
            // the write go ahead.
            if (last == null || last.Count != 4 || !(last[0] is int id) || id != view.ViewID || !(last[1] is bool reliable) || reliable || last[2] != null
                || !(last[3] is int ammo) || ammo != shooter.ammo) return false;
            ArrowSkips++;
            return true;
        }

        /// <summary>
        /// True when a remote view's transform already sits at the network position and
        /// rotation, so its Update can be skipped.
        /// </summary>
        internal static bool TransformSettled(PhotonTransformView view)
        {
            if (!FinalAscentThrift.Live(Fix) || NetPosition == null) return false;
            PhotonView owner = view.photonView;
            // Owned views send their pose and are never skipped; only remote copies that follow
            // the network are skipped.
            if (owner == null || owner.IsMine) return false;
            Transform t = view.transform;
            Vector3 pose = view.m_UseLocal ? t.localPosition : t.position;
            Vector3 network = NetPosition.Invoke(view);
            if (!FinalAscentThrift.Same(pose, network)) return false;
            Quaternion attitude = view.m_UseLocal ? t.localRotation : t.rotation;
            Quaternion aimed = NetRotation.Invoke(view);
            // Angle must also be exactly zero, so a rotation that is only close still runs Update.
            if (!FinalAscentThrift.Same(attitude, aimed) || Quaternion.Angle(attitude, aimed) != 0f) return false;
            TransformSkips++;
            return true;
        }

        /// <summary>
        /// Every few seconds in a room: switches off synchronisation on every view that
        /// observes nothing, and hands back any silenced view that has gained an observer.
        /// </summary>
        private static void Frame()
        {
            float now = Time.unscaledTime;
            // Unscaled time keeps the sweep on a five-second cadence even when time scale is zero
            // or changed.
            if (now < _sweepAt || !PhotonNetwork.InRoom) return;
            _sweepAt = now + SweepEvery;
            foreach (PhotonView view in PhotonNetwork.PhotonViewCollection)
            {
                if (view == null) continue;
                // Silenced views are rechecked before the off test, because their mode is already
                // Off and would otherwise be skipped forever.
                if (Silenced.ContainsKey(view))
                {
                    if (Observes(view)) Give(view); // it observes something again
                    continue;
                }
                if (view.Synchronization == ViewSynchronization.Off || Observes(view)) continue; // already off, or has something to send
                Silenced[view] = view.Synchronization;
                view.Synchronization = ViewSynchronization.Off;
            }
        }

        private static bool Observes(PhotonView view) { return view.ObservedComponents != null && view.ObservedComponents.Count > 0; }

        /// <summary>
        /// Puts a silenced view's own synchronisation back, unless something else has
        /// switched it on in the meantime.
        /// </summary>
        internal static void Give(PhotonView view)
        {
            if (!Silenced.TryGetValue(view, out ViewSynchronization original)) return;
            Silenced.Remove(view);
            // If something else switched the view on while it was silenced, that mode is kept
            // rather than overwritten.
            if (view != null && view.Synchronization == ViewSynchronization.Off) view.Synchronization = original;
        }

        /// <summary>
        /// Every view this part switched off and still finds off gets back the mode it
        /// had, and the next sweep runs at once.
        /// </summary>
        private static void Restore()
        {
            foreach (KeyValuePair<PhotonView, ViewSynchronization> entry in Silenced)
                if (entry.Key != null && entry.Key.Synchronization == ViewSynchronization.Off) entry.Key.Synchronization = entry.Value;
            Silenced.Clear();
            // Zero makes the next Frame sweep at once if the part runs again.
            _sweepAt = 0f;
        }

        private static void Purge()
        {
            FinalAscentThrift.Purge(Silenced, Dead);
        }

        private static string Census(float seconds)
        {
            string line = "views off " + Silenced.Count + ", arrow writes skipped " + FinalAscentThrift.Rate(ArrowSkips, seconds)
                + "/s, transform writes skipped " + FinalAscentThrift.Rate(TransformSkips, seconds) + "/s";
            ArrowSkips = 0;
            TransformSkips = 0;
            return line;
        }

        /// <summary>Whether this part silenced the view and can still be trusted.</summary>
        internal static bool Silent(PhotonView view) { return FinalAscentThrift.Sound(Fix) && Silenced.ContainsKey(view); }
    }

    /// <summary>
    /// Skips an arrow shooter's serialisation while the data last sent for it is unchanged.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ArrowShooter), nameof(ArrowShooter.OnPhotonSerializeView))]
    internal static class FinalAscentThriftArrowSync
    {
        private static bool Prepare(System.Reflection.MethodBase original) { return original != null || (FinalAscentThrift.Can("arrow serialisation", typeof(ArrowShooter), nameof(ArrowShooter.OnPhotonSerializeView)) && FinalAscentThriftNetwork.ReadyViews()); }
        private static bool Prefix(ArrowShooter __instance, PhotonStream stream, PhotonMessageInfo info)
        {
            // Returning false skips the original; any fault runs the original and marks the part
            // failed.
            try { return !FinalAscentThriftNetwork.ArrowUnchanged(__instance, stream, info.photonView); }
            catch (Exception e) { FinalAscentThrift.Fail(FinalAscentThriftNetwork.Fix, e); return true; }
        }
    }

    /// <summary>
    /// A silenced view that finds its observers again gets its synchronisation back at once.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PhotonView), nameof(PhotonView.FindObservables))]
    internal static class FinalAscentThriftViewObservers
    {
        private static bool Prepare(System.Reflection.MethodBase original) { return original != null || (FinalAscentThrift.Can("silent views", typeof(PhotonView), nameof(PhotonView.FindObservables)) && FinalAscentThriftNetwork.ReadyViews()); }
        private static void Postfix(PhotonView __instance)
        {
            try
            {
                // an observer found late: put it back on the spot instead of at the next sweep
                if (FinalAscentThriftNetwork.Silent(__instance) && __instance.ObservedComponents != null && __instance.ObservedComponents.Count > 0)
                    FinalAscentThriftNetwork.Give(__instance);
            }
            catch (Exception e) { FinalAscentThrift.Fail(FinalAscentThriftNetwork.Fix, e); }
        }
    }

    /// <summary>
    /// A remote transform already at its network pose skips PhotonTransformView.Update.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PhotonTransformView), nameof(PhotonTransformView.Update))]
    internal static class FinalAscentThriftTransformView
    {
        private static bool Prepare(System.Reflection.MethodBase original) { return original != null || FinalAscentThriftNetwork.ReadyTransforms(); }
        private static bool Prefix(PhotonTransformView __instance)
        {
            try { return !FinalAscentThriftNetwork.TransformSettled(__instance); }
            catch (Exception e) { FinalAscentThrift.Fail(FinalAscentThriftNetwork.Fix, e); return true; }
        }
    }
}

/*
 * Runs a registry of optional parts, each with restore, per-frame, purge and census callbacks,
 * from a hook placed at the head of Unity's EarlyUpdate. Every frame the driver decides whether
 * the parts should be active: when they switch off, every part's Restore runs before On drops.
 * While on, each non-failed part that is not switched off gets Frame every frame, and Purge goes
 * to one part per frame in turn, once every five seconds. A part that throws is marked failed,
 * restored and skipped after that. If the driver itself throws, everything is restored and the
 * driver stays stopped.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Playables;
using UnityEngine.PlayerLoop;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    internal static class FinalAscentThrift
    {
        private const string Tag = "[FinalAscent]";
        private const float GateEvery = 0.5f;
        private const float PurgeEvery = 5f;
        internal static int FrameNo;
        private static float _gateAt, _purgeAt;
        /// <summary>
        /// Index of the next part to get Purge, or -1 between purge sweeps.
        /// </summary>
        private static int _purgeNext = -1;
        private static bool _failed;

        internal static bool On { get; private set; }
        internal static bool TfaRun { get; private set; }

        internal sealed class Part
        {
            internal string Name;
            internal Action Restore;
            internal Action Frame;
            internal Action Purge;
            internal Func<float, string> Census;
            internal string Group;
            internal bool Pinned;
            internal bool Off, Failed;
        }
        private static readonly List<Part> Parts = new List<Part>();

        // A/B grouping: several parts may carry one group name. Switching a group off restores
        // and skips every non-pinned part in it. Pinned parts never group.
        internal static string AbOffGroup { get; private set; }

        /// <summary>
        /// Registration is keyed by name. A second Join with a name already in the list returns the
        /// existing part, and its new callbacks are ignored. The group defaults to the part's own
        /// name.
        /// </summary>
        internal static Part Join(string name, Action restore, Action frame, Action purge,
            Func<float, string> census, string group = null, bool pinned = false)
        {
            foreach (Part p in Parts)
                if (p.Name == name) return p;
            Part part = new Part
            {
                Name = name, Restore = restore, Frame = frame, Purge = purge,
                Census = census, Group = group ?? name, Pinned = pinned
            };
            Parts.Add(part);
            return part;
        }

        /// <summary>
        /// Parts call this to learn whether to act this frame. Sound, below, ignores On and the A/B
        /// switch, and only reports whether the part has failed.
        /// </summary>
        internal static bool Live(Part fix) => On && fix != null && !fix.Failed && !fix.Off;

        internal static List<string> AbGroups()
        {
            List<string> groups = new List<string>();
            foreach (Part p in Parts)
                if (!p.Pinned && !p.Failed && !groups.Contains(p.Group)) groups.Add(p.Group);
            return groups;
        }

        /// <summary>
        /// Restore runs only for parts that are going from on to off and have not failed. Every
        /// other part has Off reset, so a group switched off earlier simply resumes its Frame calls
        /// without a restore. Passing null switches every group back on.
        /// </summary>
        internal static void SetAbOff(string group)
        {
            AbOffGroup = group;
            foreach (Part p in Parts)
            {
                bool off = group != null && !p.Pinned && p.Group == group;
                if (off && !p.Off && !p.Failed)
                {
                    try { p.Restore?.Invoke(); }
                    catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Thrift: restoring '{p.Name}' failed: {e.Message}"); }
                }
                p.Off = off;
            }
        }

        /// <summary>
        /// Failure is one-way: Failed is never cleared, and the restore is attempted once.
        /// </summary>
        internal static void Fail(Part fix, Exception ex)
        {
            if (fix == null || fix.Failed) return;
            fix.Failed = true;
            Plugin.Log.LogWarning($"{Tag} Thrift: '{fix.Name}' failed and stays off: {ex}");
            try { fix.Restore?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Thrift: restoring '{fix.Name}' failed: {e.Message}"); }
        }

        internal static string Census(float seconds)
        {
            List<string> parts = new List<string>(Parts.Count);
            foreach (Part p in Parts)
            {
                if (p.Census == null) continue;
                // A census that throws shows up as "name: message" in the joined line instead of
                // breaking the whole report.
                try { parts.Add(p.Census(seconds)); }
                catch (Exception e) { parts.Add($"{p.Name}: {e.Message}"); }
            }
            return string.Join("; ", parts);
        }

        /// <summary>
        /// Returns false when the type, the named method (if one is given) or any listed field is
        /// absent. Each fix and missing-member pair is warned about only once.
        /// </summary>
        internal static bool Can(string fix, Type owner, string method, params string[] fields)
        {
            string missing = null;
            if (owner == null) missing = "type";
            else if (method != null && AccessTools.Method(owner, method) == null)
                missing = owner.Name + "." + method;
            else
                foreach (string f in fields)
                    if (AccessTools.Field(owner, f) == null) { missing = owner.Name + "." + f; break; }
            if (missing == null) return true;
            if (Warned.Add(fix + missing))
                Plugin.Log.LogWarning($"{Tag} Thrift: '{fix}' stays off - {missing} not found (game update?).");
            return false;
        }
        private static readonly HashSet<string> Warned = new HashSet<string>();
        internal static bool Sound(Part fix) => fix != null && !fix.Failed;

        // PlayerLoop insertion at EarlyUpdate's head.
        internal static void Install()
        {
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            // If there is no EarlyUpdate phase, nothing is installed and Frame never runs.
            if (loop.subSystemList == null) return;
            for (int i = 0; i < loop.subSystemList.Length; i++)
            {
                // PlayerLoopSystem is a struct. The edited copy has to be written back into the
                // array, and the loop has to be set again, for the change to take effect.
                PlayerLoopSystem ear = loop.subSystemList[i];
                if (ear.type != typeof(EarlyUpdate) || ear.subSystemList == null) continue;
                PlayerLoopSystem frame = new PlayerLoopSystem
                {
                    type = typeof(FinalAscentThrift), updateDelegate = Frame
                };
                List<PlayerLoopSystem> subs = new List<PlayerLoopSystem>(ear.subSystemList.Length + 1);
                subs.Add(frame);
                subs.AddRange(ear.subSystemList);
                ear.subSystemList = subs.ToArray();
                loop.subSystemList[i] = ear;
                PlayerLoop.SetPlayerLoop(loop);
                return;
            }
        }

        private static void Frame()
        {
            // Frame statistics tick on every frame, even after the driver has failed.
            FinalAscentFrameStats.Tick(TfaRun && !FinalAscentBuilder.Building);
            if (_failed) return;
            try { Drive(); }
            catch (Exception e)
            {
                _failed = true;
                On = false;
                Plugin.Log.LogError($"{Tag} Thrift driver failed and stops: {e}");
                RestoreAll();
            }
        }

        private static void Drive()
        {
            float now = Time.unscaledTime;
            FrameNo = Time.frameCount;
            // The run check is polled only every half second of unscaled time. Building is also
            // read on every frame below, so starting a build turns the parts off at once.
            if (now >= _gateAt)
            {
                _gateAt = now + GateEvery;
                TfaRun = (FinalAscent.Active || FinalAscentApocalypse.Active)
                    && !FinalAscentBuilder.Building && FinalAscentPlace.InRun();
                FinalAscentThriftProbe.Sync(Plugin.Diagnosing, FinalAscent.Active || FinalAscentApocalypse.Active);
            }
            bool want = TfaRun && !FinalAscentBuilder.Building;
            if (want != On)
            {
                // Turning on restores nothing. Turning off restores every part, failed ones
                // included.
                if (!want) RestoreAll();
                On = want;
            }
            if (!On) return;
            FinalAscentThriftView.Refresh();
            if (_purgeNext < 0 && now >= _purgeAt) _purgeNext = 0;
            int purgeOwner = _purgeNext;
            // With three parts, purge owners 0, 1 and 2 fall on three consecutive frames. On the
            // third frame _purgeNext reaches 3 and resets to -1, and the next sweep starts five
            // seconds later.
            if (_purgeNext >= 0 && ++_purgeNext >= Parts.Count) { _purgeNext = -1; _purgeAt = now + PurgeEvery; }
            for (int i = 0; i < Parts.Count; i++)
            {
                Part p = Parts[i];
                if (p.Failed) continue;
                try
                {
                    // A part that is switched off still gets its purge; only its Frame is skipped.
                    if (i == purgeOwner) p.Purge?.Invoke();
                    if (!p.Off) p.Frame?.Invoke();
                }
                catch (Exception e) { Fail(p, e); }
            }
        }

        private static void RestoreAll()
        {
            foreach (Part p in Parts)
                try { p.Restore?.Invoke(); }
                catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Thrift: restoring '{p.Name}' failed: {e.Message}"); }
        }

        // Shared helpers: dead-key purge, bit-exact equality and rate math.
        internal static void Purge<TKey, TValue>(Dictionary<TKey, TValue> map, List<TKey> scratch)
            where TKey : UnityEngine.Object
        {
            // Keys are collected first because a dictionary can't be changed while it is being
            // enumerated. Unity's overloaded == makes a destroyed key compare equal to null. The
            // scratch list is cleared afterwards so it holds no references.
            scratch.Clear();
            foreach (KeyValuePair<TKey, TValue> kv in map)
                if (kv.Key == null) scratch.Add(kv.Key);
            foreach (TKey k in scratch) map.Remove(k);
            scratch.Clear();
        }

        /// <summary>
        /// Compares raw bits instead of Unity's approximate ==, so 0 and -0 differ, and NaN equals
        /// a NaN with the same bits.
        /// </summary>
        internal static bool Same(Vector3 a, Vector3 b) =>
            BitConverter.SingleToInt32Bits(a.x) == BitConverter.SingleToInt32Bits(b.x)
            && BitConverter.SingleToInt32Bits(a.y) == BitConverter.SingleToInt32Bits(b.y)
            && BitConverter.SingleToInt32Bits(a.z) == BitConverter.SingleToInt32Bits(b.z);

        internal static bool Same(Quaternion a, Quaternion b) =>
            BitConverter.SingleToInt32Bits(a.x) == BitConverter.SingleToInt32Bits(b.x)
            && BitConverter.SingleToInt32Bits(a.y) == BitConverter.SingleToInt32Bits(b.y)
            && BitConverter.SingleToInt32Bits(a.z) == BitConverter.SingleToInt32Bits(b.z)
            && BitConverter.SingleToInt32Bits(a.w) == BitConverter.SingleToInt32Bits(b.w);
        /// <summary>
        /// For example, 300 events over 2.5 seconds give "120". A zero or negative span gives "0".
        /// </summary>
        internal static string Rate(long count, float seconds) => seconds > 0f ? (count / seconds).ToString("F0") : "0";
    }
}

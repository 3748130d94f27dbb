using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// Re-seats a character's root on its hip: when the root has drifted at
    /// least Near metres from the ragdoll's hip, the root is moved to the hip
    /// while every rigidbody and follow solver underneath keeps its world
    /// pose. Each character is checked once it has been seen for Delay
    /// seconds, and then once per title round.
    [HarmonyPatch(typeof(CharacterRagdoll), "FixedUpdate")]
    internal static class FinalAscentRigRoot
    {
        const string Tag = "[FinalAscent]";

        // Seconds a newly seen character, or a new title round, waits before
        // its check.
        internal const float Delay = 3f;

        // Offsets below this are ordinary limb distance.
        internal const float Near = 4f;

        // While diagnosing, this file in the store folder switches the
        // re-root off.
        internal const string OffFile = "rigroot-off.txt";

        // The Done value of a track that has not been checked yet.
        const int Never = int.MinValue;
        /// <summary>
        /// Destroyed characters stay as keys that compare equal to null until Sweep drops them.
        /// </summary>
        static readonly Dictionary<Character, Track> Tracks = new Dictionary<Character, Track>();
        static readonly List<Character> Gone = new List<Character>();
        /// <summary>
        /// Scratch lists are shared by every call and reused, so a move allocates no new lists.
        /// </summary>
        static readonly List<Rigidbody> Rigs = new List<Rigidbody>();
        static readonly List<Vector3> At = new List<Vector3>();
        static readonly List<Quaternion> Turn = new List<Quaternion>();
        static readonly List<FollowTransform> Followers = new List<FollowTransform>();
        static readonly List<FollowBodypart> PartFollowers = new List<FollowBodypart>();
        static readonly List<Transform> Kept = new List<Transform>();
        static readonly List<Vector3> KeptAt = new List<Vector3>();
        static readonly List<KeyValuePair<int, int>> Order = new List<KeyValuePair<int, int>>();
        internal static int Moves;
        static int _epoch;
        static int _sweepFrame;
        static float _dueAt = -1f;
        static bool _failed;
        static bool _switchedOff;
        static float _switchCheckAt = -10f;

        /// Whether the off-switch file was present at the last check while
        /// diagnosing.
        internal static bool SwitchedOffNow
        {
            get { return _switchedOff && Plugin.Diagnosing; }
        }

        /// Makes the next check look at the off-switch file again.
        internal static void Recheck()
        {
            _switchCheckAt = -10f;
        }

        /// The title scene was shown: a new round opens Delay seconds later.
        internal static void TitleShown()
        {
            if (FinalAscent.Active && FinalAscentChain.Active)
                _dueAt = Time.time + Delay;
        }

        static void Prefix(Character ___character)
        {
            if (_failed || ___character == null) return;
            try
            {
                if (!FinalAscent.Active || !FinalAscentChain.Active
                    || FinalAscentBuilder.Building)
                {
                    // Clearing the tracks means every character waits Delay again once the re-root
                    // is active again.
                    if (Tracks.Count > 0) Tracks.Clear();
                    _dueAt = -1f;
                    return;
                }
                float now = Time.time;
                if (_dueAt >= 0f && now >= _dueAt)
                {
                    _dueAt = -1f;
                    // A new epoch makes every already checked track due once more, because its
                    // Done no longer matches.
                    _epoch++;
                }
                Sweep();
                Character who = ___character;
                Track track;
                if (!Tracks.TryGetValue(who, out track))
                {
                    track = new Track { SeenAt = now };
                    Tracks[who] = track;
                }
                // A warping character returns before Done is set, so its check is retried on the
                // next physics step.
                if (!Due(now, track.SeenAt, track.Done, _epoch)
                    || who.warping || SwitchedOff())
                    return;
                // Done is set before the hip and distance tests, so a missing hip or a short
                // offset still uses up this round's check.
                track.Done = _epoch;
                Rigidbody hip = who.refs != null && who.refs.hip != null
                    ? who.refs.hip.Rig : null;
                if (hip == null) return;
                Transform root = who.transform;
                Vector3 to = hip.position;
                float off = (to - root.position).magnitude;
                // Example: a root 3.9 m from the hip stays, one 4 m away is moved.
                if (off < Near) return;
                Move(root, to);
                // Only the local player's moves are counted.
                string kind = who.IsLocal ? "own" : who.isBot ? "bot" : who.isZombie ? "zombie"
                    : who.isScoutmaster ? "scoutmaster" : "remote";
                if (who.IsLocal) Moves++;
                FinalAscentJitterTimeline.Event($"re-root {kind} {off:F0} m");
                Plugin.Detail($"{Tag} Rig root: {kind} character '{who.characterName}' root moved "
                    + $"{off:F0} m to its hip "
                    + $"({Rigs.Count} bodies kept in place).");
                // Rigs keeps the moved bodies until here only so the log can report their count.
                Rigs.Clear();
            }
            catch (Exception e)
            {
                // Any fault switches the re-root off for the rest of the session.
                _failed = true;
                Plugin.Log.LogWarning($"{Tag} Rig root off for this session: "
                    + $"{e.GetType().Name}: {e.Message}");
            }
        }

        /// Every 300 frames, drops the tracks of destroyed characters.
        static void Sweep()
        {
            if (Time.frameCount - _sweepFrame < 300) return;
            _sweepFrame = Time.frameCount;
            Gone.Clear();
            // Destroyed characters are gathered first, because removing keys while enumerating the
            // dictionary would throw.
            foreach (Character who in Tracks.Keys)
                if (who == null) Gone.Add(who);
            foreach (Character who in Gone) Tracks.Remove(who);
            Gone.Clear();
        }

        static void Move(Transform root, Vector3 to)
        {
            Rigs.Clear();
            At.Clear();
            Turn.Clear();
            // Inactive bodies are included, so they keep their pose too.
            root.GetComponentsInChildren(true, Rigs);
            foreach (Rigidbody body in Rigs)
            {
                Transform mine = body.transform;
                At.Add(mine.position);
                Turn.Add(mine.rotation);
            }
            KeepFollowers(root);
            // Positions are absolute: re-seating a child before its parent
            // would let the parent's move carry it off again, so everything
            // is re-seated ancestors first, and at equal depth the followers
            // after the rigidbodies.
            Order.Clear();
            // Rigidbody entries carry their index (0 and up); follower entries carry -1 - index,
            // so Kept[0] is -1 and Kept[2] is -3.
            for (int i = 0; i < Rigs.Count; i++)
                Order.Add(new KeyValuePair<int, int>(
                    DepthOf(Rigs[i].transform, root), i));
            for (int i = 0; i < Kept.Count; i++)
                Order.Add(new KeyValuePair<int, int>(
                    DepthOf(Kept[i], root), -1 - i));
            // Depth ascending. At equal depth the value descends, so non-negative rigidbody
            // entries come before the negative follower entries.
            Order.Sort((a, b) => a.Key == b.Key ? b.Value.CompareTo(a.Value)
                : a.Key.CompareTo(b.Key));
            // Moving the root shifts every child by the same offset. The loop below then writes
            // back the saved world poses.
            root.position = to;
            foreach (KeyValuePair<int, int> step in Order)
            {
                if (step.Value >= 0)
                {
                    if (Rigs[step.Value] != null)
                        Rigs[step.Value].transform.SetPositionAndRotation(
                            At[step.Value], Turn[step.Value]);
                }
                else if (Kept[-1 - step.Value] != null)
                    Kept[-1 - step.Value].position = KeptAt[-1 - step.Value];
            }
            Order.Clear();
            Kept.Clear();
            KeptAt.Clear();
        }

        static int DepthOf(Transform one, Transform root)
        {
            int depth = 0;
            // The root itself is depth 0 and each parent step adds one.
            for (Transform up = one; up != null && up != root; up = up.parent)
                depth++;
            return depth;
        }

        /// Follow solvers under the root — FollowTransform with a target and
        /// FollowBodypart — keep their world positions through the move.
        static void KeepFollowers(Transform root)
        {
            Kept.Clear();
            KeptAt.Clear();
            root.GetComponentsInChildren(true, Followers);
            foreach (FollowTransform part in Followers)
                if (part != null && part.t != null) Kept.Add(part.transform);
            root.GetComponentsInChildren(true, PartFollowers);
            foreach (FollowBodypart part in PartFollowers)
                if (part != null) Kept.Add(part.transform);
            Followers.Clear();
            PartFollowers.Clear();
            // A follower under another kept follower is carried by that
            // parent; placing both would write the child's pose twice.
            for (int i = Kept.Count - 1; i >= 0; i--)
                if (UnderKept(Kept[i], root)) Kept.RemoveAt(i);
            // Positions are captured after pruning, so KeptAt lines up index for index with Kept.
            foreach (Transform one in Kept) KeptAt.Add(one.position);
        }

        static bool UnderKept(Transform one, Transform root)
        {
            for (Transform up = one.parent; up != null && up != root;
                 up = up.parent)
            {
                if (Kept.Contains(up)) return true;
            }
            return false;
        }

        /// While diagnosing, the off-switch file is looked at no more than
        /// every two seconds; a change is logged.
        static bool SwitchedOff()
        {
            if (!Plugin.Diagnosing) return false;
            float now = Time.unscaledTime;
            // Unscaled time keeps the two-second interval independent of Time.timeScale.
            if (now - _switchCheckAt < 2f) return _switchedOff;
            _switchCheckAt = now;
            bool off;
            try
            {
                string folder = FinalAscentStore.Folder;
                off = folder != null && File.Exists(Path.Combine(folder, OffFile));
            }
            catch (Exception)
            {
                // A folder that cannot be read counts as the switch being absent.
                off = false;
            }
            if (off != _switchedOff)
            {
                _switchedOff = off;
                Plugin.Log.LogInfo($"{Tag} Rig root A/B: {(off ? "OFF" : "ON")} "
                    + $"({OffFile} {(off ? "present" : "gone")}).");
            }
            return off;
        }

        internal static List<string> SelfTest()
        {
            List<string> failures = new List<string>();
            void Check(string what, bool ok)
            {
                // Every check adds a line, passing or not. Failures are told apart by the FAIL
                // prefix.
                failures.Add((ok ? "ok " : "FAIL ") + "rig root: " + what);
            }
            Check("new character waits for the delay",
                !Due(2.9f, 0f, Never, 0) && Due(3f, 0f, Never, 0));
            Check("once per title round",
                !Due(100f, 0f, 4, 4) && Due(100f, 0f, 4, 5));
            Check("first move also counts for the running round",
                Due(50f, 40f, Never, 7) && !Due(50f, 40f, 7, 7));
            return failures;
        }

        internal static bool Due(float now, float seenAt, int done, int epoch)
        {
            // Once checked, a track is due again only after the epoch has moved on.
            if (done != Never) return done != epoch;
            // A track not checked yet waits until it has been seen for Delay.
            return now - seenAt >= Delay;
        }

        sealed class Track
        {
            internal float SeenAt;
            internal int Done = Never;
        }
    }

    /// Marks pushes on the local player in the jitter timeline.
    [HarmonyPatch(typeof(Character), "RPCA_AddForceAtPosition")]
    internal static class FinalAscentRigRootPush
    {
        static void Postfix(Character __instance)
        {
            if (__instance != null && __instance.IsLocal)
                FinalAscentJitterTimeline.ForceAt();
        }
    }
}

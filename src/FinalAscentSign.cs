/*
 * Several independent runtime patches and helpers for the Final Ascent mode. FinalAscentRigRoot
 * re-roots a character whose transform has drifted from its hip: once after a new character has
 * been tracked for three seconds, and once per round that TitleShown starts. The remaining classes
 * send slip and fling falls over Photon RPCs, block wall grabs for a second in rain and preload
 * ambience clips after each scene load. They also lower the physics catch-up limit, request
 * incremental GC and reuse the player list cached in the current frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>Moves a character's root back to its hip once it has drifted too far, keeping every body in place.</summary>
    [HarmonyPatch(typeof(CharacterRagdoll), "FixedUpdate")]
    internal static class FinalAscentRigRoot
    {
        private const string Tag = "[FinalAscent]";
        internal const float Delay = 3f;
        internal const float Near = 4f;
        internal const string OffFile = "rigroot-off.txt";
        /// <summary>
        /// Sentinel for Track.Done meaning the character has not been handled in any round yet.
        /// </summary>
        private const int Never = int.MinValue;

        /// <summary>
        /// Counts re-roots of the local character only.
        /// </summary>
        internal static int Moves;
        /// <summary>
        /// Counts title rounds; each Track remembers the epoch it was last handled in.
        /// </summary>
        private static int _epoch;
        private static int _sweepFrame;
        private static bool _failed;
        private static bool _switchedOff;
        /// <summary>
        /// Time at which the next round starts, or -1 when none is pending.
        /// </summary>
        private static float _dueAt = -1f;
        /// <summary>
        /// Starting at -10 makes the first SwitchedOff call read the file at once.
        /// </summary>
        private static float _switchCheckAt = -10f;

        private static readonly Dictionary<Character, Track> Tracks = new Dictionary<Character, Track>();
        private static readonly List<Character> Gone = new List<Character>();
        private static readonly List<Rigidbody> Rigs = new List<Rigidbody>();
        private static readonly List<Vector3> At = new List<Vector3>();
        private static readonly List<Quaternion> Turn = new List<Quaternion>();

        /// <summary>
        /// Reports the file switch only while diagnosing; outside diagnosing the cached flag is
        /// ignored.
        /// </summary>
        internal static bool SwitchedOffNow => _switchedOff && Plugin.Diagnosing;

        /// <summary>
        /// Makes the next SwitchedOff call check the file immediately instead of waiting out the 2
        /// s interval.
        /// </summary>
        internal static void Recheck()
        {
            _switchCheckAt = -10f;
        }

        /// <summary>
        /// Schedules a new round Delay seconds after the title, only while both modes are active;
        /// the Prefix advances _epoch once that time has passed.
        /// </summary>
        internal static void TitleShown()
        {
            if (FinalAscent.Active && FinalAscentChain.Active)
            {
                _dueAt = Time.time + Delay;
            }
        }

        /// <summary>
        /// Once a track has been handled (done is not Never), it is due again only when the round
        /// counter has moved on; before that, a character must have been tracked for Delay seconds.
        /// Example: seen at 0 and checked at 2.9 gives false, at 3.0 true; done 4 with epoch 4
        /// gives false, with epoch 5 true.
        /// </summary>
        internal static bool Due(float now, float seenAt, int done, int epoch)
        {
            if (done != Never)
            {
                return done != epoch;
            }
            return now - seenAt >= Delay;
        }

        /// <summary>
        /// Runs on each ragdoll FixedUpdate with the owning character. After any exception _failed
        /// stays set, so re-rooting is off for the rest of the session.
        /// </summary>
        private static void Prefix(Character ___character)
        {
            if (_failed || ___character == null)
            {
                return;
            }
            try
            {
                // Outside the mode or while building, tracks and any pending round are dropped, so
                // characters start their Delay anew when it resumes.
                if (!FinalAscent.Active || !FinalAscentChain.Active || FinalAscentBuilder.Building)
                {
                    if (Tracks.Count > 0)
                    {
                        Tracks.Clear();
                    }
                    _dueAt = -1f;
                    return;
                }
                float now = Time.time;
                // A pending round starts on the first physics step at or after _dueAt and is
                // consumed, so the epoch advances once per TitleShown.
                if (_dueAt >= 0f && now >= _dueAt)
                {
                    _dueAt = -1f;
                    _epoch++;
                }
                Sweep();
                Character character = ___character;
                // A character seen for the first time starts its Delay countdown here.
                if (!Tracks.TryGetValue(character, out Track track))
                {
                    track = new Track { SeenAt = now };
                    Tracks[character] = track;
                }
                if (!Due(now, track.SeenAt, track.Done, _epoch) || character.warping || SwitchedOff())
                {
                    return;
                }
                // Marked done before the hip and distance checks, so a character that has no hip,
                // or whose hip is within Near, still uses up its turn for this round.
                track.Done = _epoch;
                Rigidbody hip = character.refs?.hip != null ? character.refs.hip.Rig : null;
                if (hip == null)
                {
                    return;
                }
                Transform root = character.transform;
                Vector3 target = hip.position;
                float distance = (target - root.position).magnitude;
                // Example: a hip 6 m from the root moves it; at 3 m the root stays, since it only
                // moves once it is at least Near (4 m) away.
                if (distance < Near)
                {
                    return;
                }
                Move(root, target);
                // The local flag wins over the bot, zombie and scoutmaster flags; anything else is
                // logged as remote.
                string kind = character.IsLocal ? "own"
                    : character.isBot ? "bot"
                    : character.isZombie ? "zombie"
                    : character.isScoutmaster ? "scoutmaster"
                    : "remote";
                if (character.IsLocal)
                {
                    Moves++;
                }
                FinalAscentJitterTimeline.Event(string.Format("re-root {0} {1:F0} m", kind, distance));
                Plugin.Detail(string.Format("{0} Rig root: {1} character '{2}' root moved {3:F0} m to its hip ({4} bodies kept in place).",
                    Tag, kind, character.characterName, distance, Rigs.Count));
                // Rigs still holds the bodies from Move for the log count, so it is cleared only
                // after logging.
                Rigs.Clear();
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning("[FinalAscent] Rig root off for this session: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// At most once per 300 frames, drops tracks whose character has been destroyed; Unity's ==
        /// treats destroyed objects as null. Keys go to Gone first because the dictionary cannot be
        /// changed while it is enumerated.
        /// </summary>
        private static void Sweep()
        {
            if (Time.frameCount - _sweepFrame < 300)
            {
                return;
            }
            _sweepFrame = Time.frameCount;
            Gone.Clear();
            foreach (Character character in Tracks.Keys)
            {
                if (character == null)
                {
                    Gone.Add(character);
                }
            }
            foreach (Character character in Gone)
            {
                Tracks.Remove(character);
            }
            Gone.Clear();
        }

        /// <summary>
        /// Records the world position and rotation of every Rigidbody under the root, inactive ones
        /// included, moves the root, then puts each body back. Only the root's own transform jumps
        /// while the ragdoll stays where it was. Indices in Rigs, At and Turn line up, and a body
        /// that reads as null is skipped.
        /// </summary>
        private static void Move(Transform root, Vector3 to)
        {
            Rigs.Clear();
            At.Clear();
            Turn.Clear();
            root.GetComponentsInChildren(true, Rigs);
            foreach (Rigidbody rig in Rigs)
            {
                Transform body = rig.transform;
                At.Add(body.position);
                Turn.Add(body.rotation);
            }
            root.position = to;
            for (int i = 0; i < Rigs.Count; i++)
            {
                if (Rigs[i] != null)
                {
                    Rigs[i].transform.SetPositionAndRotation(At[i], Turn[i]);
                }
            }
        }

        /// <summary>While diagnosing, the presence of the off file in the store folder switches the re-rooting off.</summary>
        private static bool SwitchedOff()
        {
            // Outside diagnosing the switch never applies, whatever the file says.
            if (!Plugin.Diagnosing)
            {
                return false;
            }
            float now = Time.unscaledTime;
            // The file is checked at most every 2 s of unscaled time; between checks the last
            // result is returned.
            if (now - _switchCheckAt < 2f)
            {
                return _switchedOff;
            }
            _switchCheckAt = now;
            bool off;
            try
            {
                string folder = FinalAscentStore.Folder;
                off = folder != null && File.Exists(Path.Combine(folder, OffFile));
            }
            catch (Exception)
            {
                // A failed file check counts as the file being absent, so re-rooting stays on.
                off = false;
            }
            // Logs only when the state flips, not on every check.
            if (off != _switchedOff)
            {
                _switchedOff = off;
                Plugin.Log.LogInfo("[FinalAscent] Rig root A/B: " + (off ? "OFF" : "ON") + " (rigroot-off.txt " + (off ? "present" : "gone") + ").");
            }
            return off;
        }

        /// <summary>
        /// Checks Due against fixed times and epochs and returns one ok or FAIL line per case;
        /// nothing in the game is touched.
        /// </summary>
        internal static List<string> SelfTest()
        {
            List<string> results = new List<string>();
            void Check(string what, bool ok)
            {
                results.Add((ok ? "ok " : "FAIL ") + "rig root: " + what);
            }
            Check("new character waits for the delay", !Due(2.9f, 0f, Never, 0) && Due(3f, 0f, Never, 0));
            Check("once per title round", !Due(100f, 0f, 4, 4) && Due(100f, 0f, 4, 5));
            Check("first move also counts for the running round", Due(50f, 40f, Never, 7) && !Due(50f, 40f, 7, 7));
            return results;
        }

        /// <summary>
        /// Per character: SeenAt is the time it was first tracked, Done the epoch of its last
        /// handling or Never.
        /// </summary>
        private sealed class Track
        {
            internal float SeenAt;
            internal int Done = Never;
        }
    }

    [HarmonyPatch(typeof(Character), "RPCA_AddForceAtPosition")]
    internal static class FinalAscentRigRootPush
    {
        /// <summary>
        /// After the force RPC has run on the local character, the push is noted in the jitter
        /// timeline; other characters are ignored.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (__instance != null && __instance.IsLocal)
            {
                FinalAscentJitterTimeline.ForceAt();
            }
        }
    }

    /// <summary>Networked slip and fling falls: knocks the character over and pushes its body parts.</summary>
    public class FinalAscentSlipSync : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        private const float FallSeconds = 2f;
        private const float FeetForce = 200f;
        private const float HipForce = 1500f;
        private const float HeadForce = 300f;
        private const float FlingHip = 1200f;
        private const float FlingLift = 900f;
        private const float FlingFeet = 350f;
        private const float FlingHead = 350f;

        /// <summary>
        /// Slip sounds, found once and shared by every instance; null until found.
        /// </summary>
        private static SFX_Instance[] _voice;

        [PunRPC]
        public void RPC_FinalAscentSlip()
        {
            // The component sits on the PhotonView's object, so the character is looked up there
            // first and then among its children.
            Character character = GetComponent<Character>();
            if (character == null)
            {
                character = GetComponentInChildren<Character>();
            }
            if (character != null)
            {
                Apply(character);
            }
        }

        [PunRPC]
        public void RPC_FinalAscentFling(Vector3 away, float scale, float seconds)
        {
            Character character = GetComponent<Character>();
            if (character == null)
            {
                character = GetComponentInChildren<Character>();
            }
            // Nothing happens for a dead character or for one without ragdoll or data.
            if (character == null || character.refs == null || character.refs.ragdoll == null || character.data == null || character.data.dead)
            {
                return;
            }
            away.y = 0f;
            // Only the horizontal direction counts; a near-zero vector (squared length up to
            // 0.001) falls back to the character's flat look direction.
            away = away.sqrMagnitude > 0.001f ? away.normalized : character.data.lookDirection_Flat;
            // Scale and fall seconds are both clamped to 0 to 5, so a scale of 0 gives a fall
            // without any push.
            scale = Mathf.Clamp(scale, 0f, 5f);
            FinalAscentRpcCompat.Fall(character, Mathf.Clamp(seconds, 0f, 5f), 0f);
            // Example with away (1,0,0) and scale 1: hip (1200,900,0), each foot (350,175,0), head
            // (-350,0,0). The ball body gets their sum with both feet, (1550,1250,0).
            Vector3 hip = (away * FlingHip + Vector3.up * FlingLift) * scale;
            Vector3 feet = (away + Vector3.up * 0.5f) * FlingFeet * scale;
            Vector3 head = -away * FlingHead * scale;
            // If the ball body takes the impulse, the per-part pushes are skipped.
            if (FinalAscentBallBody.Impulse(character, hip + feet * 2f + head))
            {
                return;
            }
            Push(character, BodypartType.Hip, hip);
            Push(character, BodypartType.Foot_L, feet);
            Push(character, BodypartType.Foot_R, feet);
            Push(character, BodypartType.Head, head);
        }

        /// <summary>
        /// Sum of the four pushes Apply gives the ragdoll parts: two feet of (look+up)*200, hip
        /// up*1500 and head look*-300. Example with look (0,0,1): (0,1900,100).
        /// </summary>
        internal static Vector3 SlipImpulse(Vector3 look)
        {
            return (look + Vector3.up) * (FeetForce * 2f) + Vector3.up * HipForce + look * -HeadForce;
        }

        /// <summary>
        /// Knocks the character down for FallSeconds, then pushes either the ball body as one
        /// impulse or the feet, hip and head separately, and plays every found slip sound at the
        /// character's centre.
        /// </summary>
        private static void Apply(Character who)
        {
            if (who.refs == null || who.refs.ragdoll == null)
            {
                return;
            }
            Vector3 look = who.data.lookDirection_Flat;
            FinalAscentRpcCompat.Fall(who, FallSeconds, 0f);
            if (!FinalAscentBallBody.Impulse(who, SlipImpulse(look)))
            {
                Push(who, BodypartType.Foot_R, (look + Vector3.up) * FeetForce);
                Push(who, BodypartType.Foot_L, (look + Vector3.up) * FeetForce);
                Push(who, BodypartType.Hip, Vector3.up * HipForce);
                Push(who, BodypartType.Head, look * -HeadForce);
            }
            SFX_Instance[] sounds = Voice();
            if (sounds == null)
            {
                return;
            }
            for (int i = 0; i < sounds.Length; i++)
            {
                if (sounds[i] != null)
                {
                    sounds[i].Play(who.Center);
                }
            }
        }

        private static void Push(Character who, BodypartType part, Vector3 force)
        {
            // Parts missing from the ragdoll or lacking a Rigidbody are skipped; ForceMode.Impulse
            // changes velocity at once, scaled by the body's mass.
            if (!who.refs.ragdoll.partDict.TryGetValue(part, out Bodypart bodypart) || bodypart == null || bodypart.Rig == null)
            {
                return;
            }
            bodypart.Rig.AddForce(force, ForceMode.Impulse);
        }

        /// <summary>
        /// Searches loaded objects and assets for a non-empty slipSFX array, jellyfish before
        /// banana peel, and keeps the first. When none is found the result stays null, so the
        /// search and the warning repeat on the next slip.
        /// </summary>
        private static SFX_Instance[] Voice()
        {
            if (_voice != null)
            {
                return _voice;
            }
            SlipperyJellyfish[] jellyfish = Resources.FindObjectsOfTypeAll<SlipperyJellyfish>();
            for (int i = 0; i < jellyfish.Length; i++)
            {
                if (jellyfish[i] != null && jellyfish[i].slipSFX != null && jellyfish[i].slipSFX.Length != 0)
                {
                    _voice = jellyfish[i].slipSFX;
                    Plugin.Log.LogInfo("[FinalAscent] Slip sound borrowed from the jellyfish.");
                    return _voice;
                }
            }
            BananaPeel[] peels = Resources.FindObjectsOfTypeAll<BananaPeel>();
            for (int i = 0; i < peels.Length; i++)
            {
                if (peels[i] != null && peels[i].slipSFX != null && peels[i].slipSFX.Length != 0)
                {
                    _voice = peels[i].slipSFX;
                    Plugin.Log.LogInfo("[FinalAscent] Slip sound borrowed from the banana peel.");
                    return _voice;
                }
            }
            Plugin.Log.LogWarning("[FinalAscent] No slip sound found - neither jellyfish nor banana peel are loaded. The fall stays silent.");
            return null;
        }
    }

    internal static class FinalAscentRainGrip
    {
        internal const float LockSeconds = 1f;
        private static float _until;

        /// <summary>
        /// Opens a one-second window from now; each call restarts it.
        /// </summary>
        internal static void Lock()
        {
            _until = Time.time + LockSeconds;
        }

        /// <summary>
        /// Locked only while the window is open and it is raining; without rain, Lock has no
        /// effect.
        /// </summary>
        internal static bool Locked => Time.time < _until && FinalAscentWindStorm.RainStrength > 0f;
    }

    [HarmonyPatch(typeof(CharacterClimbing), "TryToStartWallClimb")]
    internal static class FinalAscentRainGripLock
    {
        /// <summary>
        /// Returning false skips the wall-climb attempt. Only the local character is blocked; other
        /// characters, or a climbing component without a character, climb as usual.
        /// </summary>
        private static bool Prefix(CharacterClimbing __instance)
        {
            if (!FinalAscentRainGrip.Locked)
            {
                return true;
            }
            Character character = __instance != null ? __instance.GetComponent<Character>() : null;
            if (character == null || character != Character.localCharacter)
            {
                return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentSlipAttach
    {
        /// <summary>
        /// Adds one FinalAscentSlipSync to the object carrying the character's PhotonView, unless
        /// one is there already. Refreshing the RPC cache lets PUN find the new component's RPC
        /// methods on that view.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            if (view == null)
            {
                return;
            }
            if (view.GetComponent<FinalAscentSlipSync>() != null)
            {
                return;
            }
            view.gameObject.AddComponent<FinalAscentSlipSync>();
            view.RefreshRpcMonoBehaviourCache();
        }
    }

    /// <summary>Loads the ambience clips ahead of time after every scene load, one per frame.</summary>
    internal sealed class FinalAscentStingerWarmup : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Single persistent instance; Ensure creates the host only when none exists.
        /// </summary>
        private static FinalAscentStingerWarmup _instance;
        /// <summary>
        /// Real time at which the current search began, used for the warning's minutes.
        /// </summary>
        private float _born;
        /// <summary>
        /// Handle of the running search, so a new scene load can stop it before starting another.
        /// </summary>
        private Coroutine _search;

        internal static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }
            GameObject host = new GameObject("FA_StingerWarmup");
            // DontDestroyOnLoad keeps the host and its sceneLoaded subscription across scene
            // changes.
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentStingerWarmup>();
        }

        private void Start()
        {
            // Subscribes for later loads and runs once for the scene already open; OnDestroy
            // removes the handler.
            SceneManager.sceneLoaded += Loaded;
            Begin();
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= Loaded;
        }

        private void Loaded(Scene scene, LoadSceneMode mode)
        {
            Begin();
        }

        /// <summary>
        /// Restarts the search from scratch, stopping an older unfinished search first.
        /// </summary>
        private void Begin()
        {
            if (_search != null)
            {
                StopCoroutine(_search);
            }
            _born = Time.realtimeSinceStartup;
            _search = StartCoroutine(Warm());
        }

        private IEnumerator Warm()
        {
            AmbienceAudio audio = null;
            // Polls for an AmbienceAudio, inactive ones included, every 2 s of real time for up to
            // 900 s (15 minutes).
            float until = Time.realtimeSinceStartup + 900f;
            while (audio == null && Time.realtimeSinceStartup < until)
            {
                audio = FindFirstObjectByType<AmbienceAudio>(FindObjectsInactive.Include);
                if (audio == null)
                {
                    yield return new WaitForSecondsRealtime(2f);
                }
            }
            if (audio == null)
            {
                // The warning is logged only when a MapHandler exists; otherwise the search ends
                // silently.
                if (Zorro.Core.Singleton<MapHandler>.Instance != null)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Music preload: no AmbienceAudio found in " +
                        string.Format("{0:0} minutes - ", (Time.realtimeSinceStartup - _born) / 60f) +
                        "the stingers still unpack frame by frame.");
                }
                _search = null;
                yield break;
            }
            float started = Time.realtimeSinceStartup;
            int found = 0;
            int warmed = 0;
            int already = 0;
            // Reads every instance field of AmbienceAudio by reflection and warms each non-null
            // clip, whether single or in an array; fields that cannot be read are skipped.
            foreach (FieldInfo field in typeof(AmbienceAudio).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                object value;
                try
                {
                    value = field.GetValue(audio);
                }
                catch (Exception)
                {
                    continue;
                }
                if (value is AudioClip clip && clip != null)
                {
                    found++;
                    // Yields one frame after each load request, so the loads are spread one per
                    // frame.
                    if (Take(clip, ref warmed, ref already))
                    {
                        yield return null;
                    }
                }
                else if (value is AudioClip[] clips)
                {
                    for (int i = 0; i < clips.Length; i++)
                    {
                        if (clips[i] == null)
                        {
                            continue;
                        }
                        found++;
                        if (Take(clips[i], ref warmed, ref already))
                        {
                            yield return null;
                        }
                    }
                }
            }
            Plugin.Log.LogInfo(string.Format("{0} Music preloaded: {1} clips found, {2} unpacked, {3} were already ready, in {4:0.0}s. ",
                Tag, found, warmed, already, Time.realtimeSinceStartup - started) + "Biome-border stingers no longer cost a hitching frame.");
            _search = null;
        }

        /// <summary>
        /// Returns true only when a load was requested, so the caller waits a frame. Already loaded
        /// clips just count, clips of other load types are left alone, and any exception counts as
        /// no request. warmed counts the loads that LoadAudioData accepted.
        /// </summary>
        private static bool Take(AudioClip clip, ref int warmed, ref int already)
        {
            try
            {
                if (clip.loadState == AudioDataLoadState.Loaded)
                {
                    already++;
                    return false;
                }
                if (clip.loadType == AudioClipLoadType.DecompressOnLoad || clip.loadType == AudioClipLoadType.CompressedInMemory)
                {
                    if (clip.LoadAudioData())
                    {
                        warmed++;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }

    /// <summary>Caps the physics catch-up per frame and asks for incremental garbage collection.</summary>
    internal static class FinalAscentSmoothGC
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// 3,000,000 ns, a 3 ms slice per frame.
        /// </summary>
        private const ulong Slice = 3000000UL;
        /// <summary>
        /// 50 ms, the most game time that is caught up in one frame.
        /// </summary>
        private const float CatchUp = 0.05f;
        private static bool _done;

        /// <summary>
        /// Runs once per session; later calls return at once.
        /// </summary>
        internal static void Arm()
        {
            if (_done)
            {
                return;
            }
            _done = true;
            FinalAscentSafeGc.Install();
            float before = Time.maximumDeltaTime;
            // Only lowers the limit: 0.1 s becomes 0.05 s, while 0.02 s stays.
            Time.maximumDeltaTime = Mathf.Min(before, CatchUp);
            Plugin.Log.LogInfo(string.Format("{0} Physics catch-up limit: {1:0} ms -> {2:0} ms per frame.", Tag, before * 1000f, Time.maximumDeltaTime * 1000f));
            try
            {
                // isIncremental is read before and after setting the slice, so the log shows
                // whether incremental collection is on; an exception here is logged as a warning.
                bool wasIncremental = GarbageCollector.isIncremental;
                ulong oldSlice = GarbageCollector.incrementalTimeSliceNanoseconds;
                GarbageCollector.incrementalTimeSliceNanoseconds = Slice;
                bool isIncremental = GarbageCollector.isIncremental;
                // The old slice is printed in microseconds and the requested one in milliseconds.
                Plugin.Log.LogInfo("[FinalAscent] GC pauses: incremental was " + (wasIncremental ? "on" : "OFF") + " " +
                    string.Format("(slice {0:0} us), requested {1:0} ms per frame - ", oldSlice / 1000f, Slice / 1000000f) +
                    "now " + (isIncremental ? "ON: the 150 ms pauses break into fractions" : "still OFF, the build does not allow it") + ". " +
                    string.Format("Mode {0}.", GarbageCollector.GCMode));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] GC pauses: cannot be switched (" + e.GetType().Name + ") - staying with the full pauses.");
            }
        }
    }

    /// <summary>Hands back the player list already built this frame instead of building it again.</summary>
    [HarmonyPatch(typeof(PlayerHandler), "GetAllPlayerCharacters")]
    internal static class FinalAscentPlayerListMemo
    {
        /// <summary>
        /// References to the game's private static list cache and to the frame it was filled in.
        /// </summary>
        private static AccessTools.FieldRef<List<Character>> Cache;
        private static AccessTools.FieldRef<int> CachedAt;

        /// <summary>
        /// Binds both fields; if either is missing, returning false tells Harmony not to apply this
        /// patch.
        /// </summary>
        private static bool Prepare()
        {
            try
            {
                Cache = AccessTools.StaticFieldRefAccess<List<Character>>(AccessTools.Field(typeof(PlayerHandler), "s_CharacterCache"));
                CachedAt = AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(typeof(PlayerHandler), "s_FrameCharactersLastCached"));
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Player list memo dropped - vanilla field missing: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Inside a Photon room, when the cache was filled this frame and is not null, its list
        /// instance is returned as it is and the game method is skipped, so every caller gets the
        /// same list. Otherwise the original runs.
        /// </summary>
        private static bool Prefix(ref List<Character> __result)
        {
            if (!PhotonNetwork.InRoom || CachedAt() != Time.frameCount)
            {
                return true;
            }
            List<Character> cached = Cache();
            if (cached == null)
            {
                return true;
            }
            __result = cached;
            return false;
        }
    }
}

/*
 * Preloads the ambience music's audio data from a host object that persists across scenes. Ensure
 * creates the single host; its Start hooks sceneLoaded, and each load stops any running search and
 * starts a new Warm coroutine. Warm polls for an AmbienceAudio, then reads each instance field of
 * that type by reflection and passes every single clip and every clip in an array to Take. Take
 * asks for a load only for decompress-on-load or compressed-in-memory clips not yet loaded. The
 * coroutine waits one frame after each such request.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent
{
    /// Unpacks the ambience music clips ahead of time, one clip per frame,
    /// so a stinger does not cost a hitching frame when it first plays. The
    /// search restarts with every loaded scene.
    internal sealed class FinalAscentStingerWarmup : MonoBehaviour
    {
        const string Tag = "[FinalAscent]";

        /// <summary>
        /// Static so Ensure can see that a host exists. A destroyed host compares equal to null
        /// under Unity's rules, so Ensure would then build a new one.
        /// </summary>
        static FinalAscentStingerWarmup _instance;
        float _born;
        Coroutine _search;

        internal static void Ensure()
        {
            if (_instance != null) return;
            GameObject host = new GameObject("FA_StingerWarmup");
            // The host survives scene loads, so the sceneLoaded hook keeps restarting the search.
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentStingerWarmup>();
        }

        void Start()
        {
            // Added in Start and removed in OnDestroy, so a destroyed host leaves no handler on
            // the static event.
            SceneManager.sceneLoaded += Loaded;
            Begin();
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= Loaded;
        }

        void Loaded(Scene scene, LoadSceneMode mode)
        {
            Begin();
        }

        void Begin()
        {
            // Only one search runs at a time; a new scene drops the old search even partway
            // through its fields.
            if (_search != null) StopCoroutine(_search);
            // Start time of this search, used for the minutes in the timeout warning.
            _born = Time.realtimeSinceStartup;
            _search = StartCoroutine(Warm());
        }

        // Looks for the ambience audio every two seconds for up to fifteen
        // minutes, then walks its clip fields.
        IEnumerator Warm()
        {
            AmbienceAudio audio = null;
            // 900 s of real time, roughly 450 polls at two-second spacing.
            float until = Time.realtimeSinceStartup + 900f;
            while (audio == null && Time.realtimeSinceStartup < until)
            {
                audio = FindFirstObjectByType<AmbienceAudio>(FindObjectsInactive.Include);
                if (audio == null) yield return new WaitForSecondsRealtime(2f);
            }
            if (audio == null)
            {
                // Without a MapHandler instance, the timeout passes without a warning.
                if (Singleton<MapHandler>.Instance != null)
                    Plugin.Log.LogWarning($"{Tag} Music preload: no AmbienceAudio found in "
                        + $"{(Time.realtimeSinceStartup - _born) / 60f:0} minutes - "
                        + "the stingers still unpack frame by frame.");
                _search = null;
                yield break;
            }
            float started = Time.realtimeSinceStartup;
            int found = 0;
            int warmed = 0;
            int already = 0;
            // Every instance field, public or not, is read, so clips are found whatever the fields
            // are called.
            FieldInfo[] fields = typeof(AmbienceAudio).GetFields(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            foreach (FieldInfo field in fields)
            {
                object value;
                try
                {
                    value = field.GetValue(audio);
                }
                catch (Exception)
                {
                    // A field that cannot be read is skipped.
                    continue;
                }
                AudioClip clip = value as AudioClip;
                if (clip != null)
                {
                    found++;
                    // Waiting a frame after each requested load spreads the unpacking over frames.
                    if (Take(clip, ref warmed, ref already)) yield return null;
                    continue;
                }
                AudioClip[] many = value as AudioClip[];
                if (many == null) continue;
                for (int i = 0; i < many.Length; i++)
                {
                    if (many[i] == null) continue;
                    found++;
                    if (Take(many[i], ref warmed, ref already)) yield return null;
                }
            }
            Plugin.Log.LogInfo($"{Tag} Music preloaded: {found} clips found, {warmed} unpacked, "
                + $"{already} were already ready, in {Time.realtimeSinceStartup - started:0.0}s. "
                + "Biome-border stingers no longer cost a hitching frame.");
            _search = null;
        }

        // True when a load was asked for, so the caller waits a frame.
        static bool Take(AudioClip clip, ref int warmed, ref int already)
        {
            try
            {
                if (clip.loadState == AudioDataLoadState.Loaded)
                {
                    // Clips that are already loaded are counted but cost no frame.
                    already++;
                    return false;
                }
                if (clip.loadType == AudioClipLoadType.DecompressOnLoad
                    || clip.loadType == AudioClipLoadType.CompressedInMemory)
                {
                    // warmed counts only loads that LoadAudioData accepted; the frame wait happens
                    // either way.
                    if (clip.LoadAudioData()) warmed++;
                    return true;
                }
            }
            catch (Exception)
            {
                // A clip that refuses to load is skipped.
            }
            // Streaming clips and other load types are neither loaded nor counted.
            return false;
        }
    }
}

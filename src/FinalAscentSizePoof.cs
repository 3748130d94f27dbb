using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;


namespace TrueFinalAscent
{
    // The puff and the sound of a size change: a blue cloud for a shrink, an earth-coloured one for a growth, and a cue from the
    // game's own sound sheets played through a small ring of our own audio sources.
    internal static class FinalAscentSizePoof
    {
        // The sound sheets, by the names they are filed under.
        private const string ShrinkSound = "SFXI Magic Explosion 2";
        private const string GrowSound = "SFXI Impact Balloon 3";

        // The colour of the growth cloud.
        private static readonly Color Earth = new Color(0.65f, 0.30f, 0.16f, 1f);

        private const float Size = 0.15f;
        private const float Speed = 0.20f;
        private const float Life = 0.6f;
        private const int Puffs = 10;
        private const int Voices = 8;                 // enough for several changes to overlap

        private static ResourceRequest _loading;      // the cloud prefab, loaded asynchronously
        private static GameObject _template;          // the blue shrink cloud
        private static GameObject _red;               // the earth-coloured growth cloud
        private static bool _broken;

        private static SFX_Instance _shrink, _grow;   // the sound sheets' cues, played from our own sources
        private static bool _listened;
        private static int _turn;

        // Changes that start or end above normal size are played an octave lower.
        private const float Deeper = 0.5f;
        private static readonly List<AudioSource> _ring = new List<AudioSource>();   // a few sources, so changes can overlap

        // Starts the cloud prefab loading and builds the two coloured clouds once it is done.
        internal static void Tick()
        {
            // Only one load runs at a time. Once the prefab is found missing, _broken stops any
            // further attempt for the rest of the session.
            if (_template == null && _loading == null && !_broken)
            {
                _loading = Resources.LoadAsync<GameObject>("VFX_SporeExploExploEdibleSpawn_NoKnockback");
            }
            if (_loading != null && _loading.isDone)
            {
                var source = _loading.asset as GameObject;
                // The request is cleared before the asset is checked, so a finished load is read
                // only once.
                _loading = null;
                if (source == null)
                {
                    _broken = true;
                    return;
                }
                // Until this runs both clouds are null, and Change plays the sound with no cloud.
                _template = FinalAscentShroomFinale.Recolor(source, FinalAscentShroomFinale.Blue, "MiniPoof", Size, Speed, Life, 0f, Puffs);
                _red = FinalAscentShroomFinale.Recolor(source, Earth, "MegaPoof", 0.75f, Life, 0.96f, 0f, Puffs);
            }
        }

        internal static void Change(Character who, float from, float to)
        {
            bool grown = to > from;

            // The cloud shows where the new size is above or below normal; returning to normal size has no cloud, only the sound.
            GameObject cloud = to > 1f ? _red : (to < 1f ? _template : null);
            if (cloud != null)
            {
                // Unity names an instance after its source with a suffix; copying the name keeps
                // the cloud under its own name.
                UnityEngine.Object.Instantiate(cloud, who.Center, Quaternion.identity).name = cloud.name;
            }
            // The sound follows the direction of the change, not where it ends. Going from 0.5
            // back to 1 plays the grow cue with no cloud, and going from 2 to 1 plays it an octave
            // low.
            Play(Sheet(!grown), who.Center, to > 1f || from > 1f ? Deeper : 1f);
        }

        private static SFX_Instance Sheet(bool shrink)
        {
            // The search runs only once. A sheet not loaded at that moment stays null for good,
            // and Play then returns without a sound.
            if (!_listened)
            {
                _listened = true;
                // Looked up once among every loaded sound sheet, by name; sheets without clips are skipped.
                var sheets = Resources.FindObjectsOfTypeAll<SFX_Instance>();
                for (int i = 0; i < sheets.Length; i++)
                {
                    SFX_Instance sheet = sheets[i];
                    if (sheet == null || sheet.clips == null || sheet.clips.Length == 0) continue;
                    if (sheet.name == ShrinkSound) _shrink = sheet;
                    else if (sheet.name == GrowSound) _grow = sheet;
                }
            }
            return shrink ? _shrink : _grow;
        }

        // Played by our own sources, with the sheet's own volume and pitch variation.
        private static void Play(SFX_Instance sheet, Vector3 at, float deeper = 1f)
        {
            if (sheet == null || sheet.settings == null) return;

            // The ring is built on the first sound and kept under a DontDestroyOnLoad object, so
            // it survives scene loads.
            if (_ring.Count == 0)
            {
                var home = new GameObject("FA_MiniPoofs");
                Object.DontDestroyOnLoad(home);
                for (int i = 0; i < Voices; i++)
                {
                    var holder = new GameObject("Poof" + i);
                    holder.transform.SetParent(home.transform, false);
                    var source = holder.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.spatialBlend = 1f;
                    source.rolloffMode = AudioRolloffMode.Logarithmic;
                    source.minDistance = 2f;
                    source.maxDistance = 150f;
                    source.dopplerLevel = 0f;
                    source.outputAudioMixerGroup = FinalAscentLarder.Bus();
                    _ring.Add(source);
                }
            }

            AudioSource voice = _ring[_turn];
            // This is round robin: with 8 voices, the ninth change reuses the first source and
            // cuts it off if it is still playing.
            _turn = (_turn + 1) % _ring.Count;
            // The turn has already advanced, so a destroyed source only silences this one call.
            if (voice == null) return;

            SFX_Settings s = sheet.settings;
            voice.transform.position = at;
            voice.clip = sheet.clips[UnityEngine.Random.Range(0, sheet.clips.Length)];
            // The volume falls between (1 - variation) and full. For example, volume 0.8 with
            // variation 0.25 gives 0.6 to 0.8.
            voice.volume = s.volume * UnityEngine.Random.Range(1f - s.volume_Variation, 1f);
            // The pitch spread is centred on the sheet's pitch, and the octave drop is applied
            // after it, so 1.1 becomes 0.55.
            voice.pitch = (s.pitch + UnityEngine.Random.Range(-s.pitch_Variation * 0.5f, s.pitch_Variation * 0.5f)) * deeper;
            voice.Play();
        }
    }
}

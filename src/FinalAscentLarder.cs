using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>
    /// The own store of the run: materials, sounds and pictures are looked up once and then kept.
    /// Misses are remembered so that repeated asks don't sweep the game's assets again, and are
    /// forgotten on every scene change. A set of map-bound sounds is copied as wav files into the
    /// mod folder so that it can be played on levels that don't bring it.
    /// </summary>
    internal static class FinalAscentLarder
    {
        private const string Tag = "[FinalAscent]";

        private static readonly Dictionary<string, Material> Fabrics = new Dictionary<string, Material>();
        private static readonly Dictionary<string, AudioClip> Sounds = new Dictionary<string, AudioClip>();
        private static Material[] _allFabrics;
        private static AudioClip[] _allSounds;
        private static readonly HashSet<string> MissedShaders = new HashSet<string>();
        private static readonly HashSet<string> MissedNames = new HashSet<string>();
        private static readonly HashSet<string> MissedPictures = new HashSet<string>();

        // A missed sound is only searched again after a holdoff, so that repeated asks for a
        // sound that isn't there don't sweep the game's sounds every time. A sound that turns up
        // later still gets found once the holdoff has passed.
        private static readonly Dictionary<string, float> MissedSounds = new Dictionary<string, float>();
        private const float SoundRetry = 30f;

        // Sounds that only some levels bring: Water, heli, rockfall, napberry and stingers. They
        // get a copy, and the controllers get their hands on these copies.
        private static readonly HashSet<string> MapBound = new HashSet<string>(StringComparer.Ordinal)
        {
            "AU_Ghost_Bell", "Au_CurseHit",
            "Au_Scoutmaster_Respect", "nadir-music",
            "Au_Bubble1", "Au_Bubble2", "Au_Bubble3", "Au_Bubble5", "Au_Bubble6",
            "Au_WaterExplosion", "Au_WaterSplash_Big",
            "Au_WaterSplash_Soft1", "Au_WaterSplash_Soft2", "Au_WaterSplash_Soft3", "Au_WaterSplash_Soft4",
            "Au_Waterfall_Middle",
            "Au_HeliLoop", "Au_Heliloop_Exterior",
            "Au_Destroy_Boulder1",
            "Au_FlashPlant",
            "Au_Napberry_Pulse", "Au_Cartoon_Land1",
            "Music Stinger Caldera", "Au_UI_NewHat",
        };

        // The own copy: For each of these sounds as far as the level brings it, the clip's sample
        // data is read out and written as a 16-bit wav to the mod folder. From then on it can be
        // read from disk. Two steps, because reading the samples has to happen on the game's
        // side, while the writing runs in the background.
        private static readonly Dictionary<string, AudioClip> FromDisk = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Writing = new HashSet<string>();
        private static readonly HashSet<string> Uncopyable = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// ReadWav gives up on any kept file above this size, 64 MiB, before reading it into
        /// memory.
        /// </summary>
        private const long MostKeptBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Caps how many clips one scene change copies, so the sample reads don't all land on the
        /// same load; the rest are caught on later scene changes.
        /// </summary>
        private const int CapturesPerScene = 6;

        static FinalAscentLarder()
        {
            // Misses are cleared before the capture, so lookups in the new scene search it afresh,
            // while the kept copies and fetched stock stay.
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                Forget();
                Capture();
            };
        }

        private static string KeptPath(string name)
        {
            return FinalAscentStore.State(Path.Combine("Klaenge", name + ".wav"));
        }

        /// <summary>The own copy of a map-bound sound, as far as it is in the mod folder.</summary>
        /// <summary>
        /// Keeps a clip found elsewhere in the store under its name, and takes its own copy when it
        /// is one of the map-bound sounds.
        /// </summary>
        internal static void Keep(AudioClip clip)
        {
            if (clip == null) return;
            Sounds[clip.name] = clip;
            if (MapBound.Contains(clip.name)) Save(clip, clip.name);
        }

        internal static AudioClip Stored(string name)
        {
            return MapBound.Contains(name) ? Copy(name) : null;
        }

        private static AudioClip Copy(string name)
        {
            // A destroyed clip compares equal to null in Unity, so a stale cache entry falls
            // through to a fresh read from disk.
            if (FromDisk.TryGetValue(name, out var cached) && cached != null)
            {
                return cached;
            }

            var fromDisk = ReadWav(KeptPath(name), name);
            if (fromDisk != null)
            {
                FromDisk[name] = fromDisk;
                Plugin.Log.LogInfo($"{Tag} Larder: sound '{name}' loaded from the own copy - this map does not bring it.");
            }

            return fromDisk;
        }

        private static void Capture()
        {
            // A name counts as wanted only while no write is pending, it is not marked uncopyable
            // and no wav exists yet; Save checks the same three again.
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in MapBound)
            {
                if (!Writing.Contains(name) && !Uncopyable.Contains(name) && !File.Exists(KeptPath(name)))
                {
                    wanted.Add(name);
                }
            }

            if (wanted.Count == 0)
            {
                return;
            }

            var kept = 0;
            foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                // Remove both filters and dedupes: a second clip with the same name is skipped
                // once the first has been taken.
                if (clip != null && wanted.Remove(clip.name))
                {
                    Save(clip, clip.name);
                    if (++kept >= CapturesPerScene)
                    {
                        break;
                    }
                }
            }
        }

        // The samples are read from the game's own clip on this side and handed on as plain data.
        private static void Save(AudioClip clip, string name)
        {
            var path = KeptPath(name);
            if (Writing.Contains(name) || Uncopyable.Contains(name) || File.Exists(path))
            {
                return;
            }

            try
            {
                if (clip.loadType == AudioClipLoadType.Streaming)
                {
                    // Streamed clips do not have their samples at hand.
                    Uncopyable.Add(name);
                    Plugin.Log.LogInfo($"{Tag} Larder: '{name}' is a streamed clip, no copy possible.");
                    return;
                }

                // LoadAudioData may not finish synchronously, so the state is checked again and
                // the copy is simply left for a later try.
                if (clip.loadState != AudioDataLoadState.Loaded)
                {
                    // A clip whose data is not loaded yet gets loaded by hand.
                    clip.LoadAudioData();
                }

                if (clip.loadState != AudioDataLoadState.Loaded)
                {
                    return;
                }

                // GetData fills interleaved samples, so the buffer holds samples times channels
                // floats; e.g. 2 s stereo at 48000 Hz is 192000 floats.
                var data = new float[clip.samples * clip.channels];
                if (data.Length == 0 || !clip.GetData(data, 0))
                {
                    return;
                }

                // The clip's properties are copied out here, because the background task must not
                // touch Unity objects.
                var channels = clip.channels;
                var rate = clip.frequency;
                // Marked before the task starts, so a second Save or Capture in the meantime
                // doesn't start a parallel write to the same temp file.
                Writing.Add(name);

                // Writing goes into the background so as not to put a stop to the frame rate.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // Writing is never removed again, so a failed write is not retried in this
                        // run; the name stays blocked until restart.
                        WriteWav(path, data, channels, rate);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"{Tag} Larder: copy of '{name}' not written ({e.Message}).");
                    }
                });

                Plugin.Log.LogInfo(
                    $"{Tag} Larder: copy of '{name}' being created ({data.Length / channels / (float)rate:0.#} s).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Larder: copy of '{name}' not possible ({e.Message}).");
            }
        }

        // Plain 16-bit PCM wav, read back by ReadWav. It is written to a temporary file first and
        // then moved into place under its sound's own name.
        private static void WriteWav(string path, float[] data, int channels, int rate)
        {
            // Every header field is written little-endian by BinaryWriter, which is what the wav
            // format expects.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            using (var file = new BinaryWriter(File.Create(temp)))
            {
                // Two bytes per 16-bit sample; e.g. 192000 floats give 384000 data bytes.
                var byteCount = data.Length * 2;
                file.Write(new[] { 'R', 'I', 'F', 'F' });
                // RIFF size is the file length minus the first 8 bytes: the 36 header bytes after
                // it plus the data.
                file.Write(36 + byteCount);
                file.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                // The fmt chunk size 16 is the plain PCM layout; format code 1 follows.
                file.Write(16);
                file.Write((short)1);
                file.Write((short)channels);
                file.Write(rate);
                // Byte rate and block align for 16-bit: e.g. 48000 Hz stereo gives 192000 bytes
                // per second and 4 bytes per frame.
                file.Write(rate * channels * 2);
                file.Write((short)(channels * 2));
                file.Write((short)16);
                file.Write(new[] { 'd', 'a', 't', 'a' });
                file.Write(byteCount);
                foreach (var sample in data)
                {
                    // Samples outside -1..1 are clamped instead of wrapping around in the short
                    // cast.
                    file.Write((short)Mathf.Clamp(Mathf.RoundToInt(sample * 32767f), -32768, 32767));
                }
            }

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // The file only appears under its final name once it is complete, so File.Exists in
            // Capture and ReadWav never sees a half-written wav.
            File.Move(temp, path);
        }

        private static AudioClip ReadWav(string path, string name)
        {
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length > MostKeptBytes)
                {
                    return null;
                }

                var bytes = File.ReadAllBytes(path);
                // 44 bytes is the smallest header of a plain PCM wav as WriteWav writes it.
                if (bytes.Length < 44 || bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F'
                    || bytes[8] != 'W' || bytes[9] != 'A' || bytes[10] != 'V' || bytes[11] != 'E')
                {
                    return null;
                }

                var channels = 0;
                var rate = 0;
                var bits = 0;
                var offset = 12;
                // Chunks are walked rather than assuming fixed offsets, so extra chunks before the
                // data are skipped.
                while (offset + 8 <= bytes.Length)
                {
                    var tag = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
                    var size = BitConverter.ToInt32(bytes, offset + 4);
                    var start = offset + 8;
                    // A negative or overlong chunk size rejects the whole file rather than reading
                    // beyond the buffer.
                    if (size < 0 || start + size > bytes.Length)
                    {
                        return null;
                    }

                    if (tag == "fmt " && size >= 16)
                    {
                        // PCM only, as WriteWav writes it.
                        if (BitConverter.ToInt16(bytes, start) != 1)
                        {
                            return null;
                        }

                        channels = BitConverter.ToInt16(bytes, start + 2);
                        rate = BitConverter.ToInt32(bytes, start + 4);
                        bits = BitConverter.ToInt16(bytes, start + 14);
                    }
                    else if (tag == "data")
                    {
                        // The data chunk only counts if a fmt chunk came before it with 16 bits
                        // and sane channel count and rate.
                        if (bits != 16 || channels < 1 || channels > 8 || rate < 8000 || rate > 192000)
                        {
                            return null;
                        }

                        var count = size / 2;
                        var floats = new float[count];
                        for (var i = 0; i < count; i++)
                        {
                            // Dividing by 32768 maps the short range to -1..just under 1; the
                            // writer scaled by 32767, so round trips lose at most one step.
                            floats[i] = BitConverter.ToInt16(bytes, start + i * 2) / 32768f;
                        }

                        // Length is in frames per channel; a data chunk with an odd sample count
                        // loses its last incomplete frame.
                        var clip = AudioClip.Create(name, count / channels, channels, rate,
                            false);
                        clip.SetData(floats, 0);
                        return clip;
                    }

                    // RIFF chunks are padded to even length, so an odd size skips one extra byte.
                    offset = start + size + (size & 1);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Larder: copy of '{name}' unreadable ({e.Message}).");
            }

            return null;
        }

        // On every scene change the remembered misses are forgotten, so the new scene gets
        // searched again. The fetched stock of the game's assets is kept.
        private static void Forget()
        {
            MissedShaders.Clear();
            MissedNames.Clear();
            MissedPictures.Clear();
            MissedSounds.Clear();
        }

        /// <summary>Material whose shader name contains the given part.</summary>
        internal static Material ByShader(string part)
        {
            // Fabrics is shared by ByShader and ByName, so a shader part and a material name that
            // are the same string share one entry.
            if (Fabrics.TryGetValue(part, out var cached) && cached != null)
            {
                return cached;
            }

            if (MissedShaders.Contains(part))
            {
                return null;
            }

            // The stock is enumerated lazily, so the costly LoadAll only runs when no loaded
            // material matches.
            foreach (var material in Stock())
            {
                if (material == null || material.shader == null)
                {
                    continue;
                }

                // First match wins; the order of FindObjectsOfTypeAll decides which material a
                // broad part picks.
                if (material.shader.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Fabrics[part] = material;
                    Plugin.Log.LogInfo(
                        $"{Tag} Larder: material '{material.name}' stocked for '{part}'.");
                    return material;
                }
            }

            MissedShaders.Add(part);
            Plugin.Log.LogWarning($"{Tag} Larder: no material with '{part}' found.");
            return null;
        }

        /// <summary>Material by name, search without regard to upper and lower case.</summary>
        internal static Material ByName(string name)
        {
            if (Fabrics.TryGetValue(name, out var cached) && cached != null)
            {
                return cached;
            }

            if (MissedNames.Contains(name))
            {
                return null;
            }

            foreach (var material in Stock())
            {
                if (material != null && string.Equals(material.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    Fabrics[name] = material;
                    return material;
                }
            }

            MissedNames.Add(name);
            return null;
        }

        private static AudioMixerGroup _bus;

        /// <summary>
        /// Mixer group for sounds that play from the own store: taken once from the game's SFX
        /// player, or otherwise borrowed from an audio source in a loaded scene.
        /// </summary>
        internal static AudioMixerGroup Bus()
        {
            // Once found, the bus is kept across scene changes; Unity's null check makes a
            // destroyed group get looked up again.
            if (_bus != null)
            {
                return _bus;
            }

            if (SFX_Player.instance != null && SFX_Player.instance.defaultMixerGroup != null)
            {
                _bus = SFX_Player.instance.defaultMixerGroup;
                Plugin.Log.LogInfo($"{Tag} Larder: audio bus '{_bus.name}' adopted.");
                return _bus;
            }

            foreach (var source in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                // Skips assets and prefabs outside any scene, whose sources aren't part of the
                // running game.
                if (source == null || !source.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (source.outputAudioMixerGroup != null)
                {
                    _bus = source.outputAudioMixerGroup;
                    Plugin.Log.LogInfo(
                        $"{Tag} Larder: audio bus '{_bus.name}' borrowed from '{source.gameObject.name}'.");
                    return _bus;
                }
            }

            return null;
        }

        /// <summary>
        /// The game's own mixer, as far as it is at hand: the one adopted by the settings handler,
        /// otherwise the mixer of our own bus.
        /// </summary>
        internal static AudioMixer Mixer()
        {
            if (SettingsHandler.OriginalMixer != null)
            {
                return SettingsHandler.OriginalMixer;
            }

            var bus = Bus();
            return bus != null ? bus.audioMixer : null;
        }

        private static readonly Dictionary<string, Texture> Pictures = new Dictionary<string, Texture>();
        private static Texture[] _allPictures;

        /// <summary>
        /// Picture searched by its whole name without regard to upper and lower case, first among
        /// the loaded objects, then in the game's stock.
        /// </summary>
        internal static Texture Picture(string name)
        {
            if (Pictures.TryGetValue(name, out var cached) && cached != null)
            {
                return cached;
            }

            if (MissedPictures.Contains(name))
            {
                return null;
            }

            foreach (var texture in Seen())
            {
                if (texture != null && string.Equals(texture.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    Pictures[name] = texture;
                    Plugin.Log.LogInfo(
                        $"{Tag} Larder: picture '{texture.name}' ({texture.width}x{texture.height}) " + "stocked.");
                    return texture;
                }
            }

            MissedPictures.Add(name);
            Plugin.Log.LogWarning($"{Tag} Larder: no picture named '{name}' found.");
            return null;
        }

        /// <summary>FindObjectsOfTypeAll, followed by the game's stock.</summary>
        private static IEnumerable<Texture> Seen()
        {
            foreach (var texture in Resources.FindObjectsOfTypeAll<Texture>())
            {
                yield return texture;
            }

            foreach (var texture in StockPictures())
            {
                yield return texture;
            }
        }

        // The game's stock of pictures is loaded once, on first use.
        private static Texture[] StockPictures()
        {
            if (_allPictures == null)
            {
                var start = Time.realtimeSinceStartup;
                _allPictures = Resources.LoadAll<Texture>("");
                Plugin.Log.LogInfo($"{Tag} Larder: fetched {_allPictures.Length} pictures from the stock " +
                                   $"({(Time.realtimeSinceStartup - start) * 1000f:0} ms).");
            }

            return _allPictures;
        }

        /// <summary>
        /// Sound by name portion - live from the game's content if it is at hand, otherwise, for a
        /// map-bound sound, from the own copy. A live map-bound sound gets copied to disk right
        /// away, as far as that hasn't happened yet.
        /// </summary>
        internal static AudioClip Sound(string part)
        {
            var live = Live(part);
            if (live != null)
            {
                if (MapBound.Contains(live.name))
                {
                    Save(live, live.name);
                }

                return live;
            }

            if (!MapBound.Contains(part))
            {
                return null;
            }

            // Not at hand: the copy of a level that isn't loaded.
            return Copy(part);
        }

        private static AudioClip Live(string part)
        {
            if (Sounds.TryGetValue(part, out var cached) && cached != null)
            {
                return cached;
            }

            // Misses here expire after SoundRetry seconds of real time, unlike the other miss sets
            // that last until the next scene change.
            if (MissedSounds.TryGetValue(part, out var at)
                && Time.realtimeSinceStartup - at < SoundRetry)
            {
                return null;
            }

            // Heard loads the stock on first use, so the check must be taken before that call.
            var wasEmpty = _allSounds == null;
            var sound = Match(Heard(), part)
                        ?? (wasEmpty ? Match(Resources.FindObjectsOfTypeAll<AudioClip>(), part) : null);
            if (sound == null)
            {
                MissedSounds[part] = Time.realtimeSinceStartup;
                return null;
            }

            MissedSounds.Remove(part);
            Sounds[part] = sound;
            Plugin.Log.LogInfo($"{Tag} Larder: sound '{sound.name}' stocked for '{part}'.");
            return sound;
        }

        private static AudioClip Match(IEnumerable<AudioClip> clips, string part)
        {
            foreach (var sound in clips)
            {
                if (sound != null && sound.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return sound;
                }
            }

            return null;
        }

        /// <summary>Materials at hand now, followed by the game's stock - same logic as Seen.</summary>
        private static IEnumerable<Material> Stock()
        {
            foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
            {
                yield return material;
            }

            foreach (var material in StockMaterials())
            {
                yield return material;
            }
        }

        /// <summary>The game's stock of materials, loaded once on first use.</summary>
        private static Material[] StockMaterials()
        {
            if (_allFabrics == null)
            {
                var start = Time.realtimeSinceStartup;
                _allFabrics = Resources.LoadAll<Material>("");
                Plugin.Log.LogInfo($"{Tag} Larder: fetched {_allFabrics.Length} materials from the stock " +
                                   $"({(Time.realtimeSinceStartup - start) * 1000f:0} ms).");
            }

            return _allFabrics;
        }

        /// <summary>Sounds at hand now, followed by the game's stock - same logic as Stock.</summary>
        private static IEnumerable<AudioClip> Heard()
        {
            foreach (var sound in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                yield return sound;
            }

            foreach (var sound in StockSounds())
            {
                yield return sound;
            }
        }

        private static AudioClip[] StockSounds()
        {
            if (_allSounds == null)
            {
                var start = Time.realtimeSinceStartup;
                _allSounds = Resources.LoadAll<AudioClip>("");
                Plugin.Log.LogInfo($"{Tag} Larder: fetched {_allSounds.Length} sounds from the stock " +
                                   $"({(Time.realtimeSinceStartup - start) * 1000f:0} ms).");
            }

            return _allSounds;
        }

        /// <summary>
        /// Fetches the game's whole stock of materials, sounds and pictures once, so that later
        /// lookups don't pay for it at the moment they are needed.
        /// </summary>
        internal static void Warm()
        {
            StockMaterials();
            StockSounds();
            StockPictures();
        }
    }
}

/*
 * Reports the local character's deaths on the vanilla mountain, outside a challenge, to the
 * scoreboard server, along with a layout for each level. Dying builds a one-death Batch. It gets
 * the level from LevelIndex, which is cached per scene handle, and the biome from the current map
 * segment, or from the cached bands if the segment gives none. Tick is polled and posts at most
 * one MapReport per scene: the upcoming level's biome id at the Airport, or bands and active
 * variants on the mountain. Dying and Tick share _bandsFor, so a level's bands go up with
 * whichever of them reaches that level first.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using Zorro.Core;

namespace TrueFinalAscent
{
    // PEAK's vanilla death map: outside a challenge, the local character's deaths on the
    // vanilla mountain and the layout of each level are reported to the scoreboard server.
    internal static class FinalAscentVanillaDeaths
    {
        const string Tag = "[FinalAscent]";
        /// <summary>
        /// LevelIndex's cache, keyed by scene handle; -1 means the level is unknown.
        /// </summary>
        static int _indexScene = -1;
        /// <summary>
        /// Tick's state: the scene handle last seen, when that scene became active, whether its
        /// report is finished, and the earliest time for the next attempt.
        /// </summary>
        static int _tickScene = -1;
        static float _sceneSince;
        static bool _tickDone;
        static float _nextTry;
        /// <summary>
        /// The level whose biome id was last reported from the Airport, so returning there for the
        /// same level sends nothing new.
        /// </summary>
        static int _biomeIdFor = -1;
        static int _index = -1;
        /// <summary>
        /// Bands() cache plus the level whose bands were already sent; Dying and Tick both check
        /// and set _bandsFor.
        /// </summary>
        static List<FinalAscentDailyDeaths.Band> _bands;
        static int _bandsFor = -1;
        static int _bandsScene = -1;
        /// <summary>
        /// Looked up by reflection; if it is null, BiomeIdOf passes the index to GetBiomeID
        /// unchanged.
        /// </summary>
        static readonly MethodInfo LevelIndexOf = AccessTools.Method(typeof(MapBaker), "GetLevelIndex", new[] { typeof(int) });

        [Serializable] internal sealed class Death
        {
            /// <summary>
            /// Coordinates are rounded to a tenth by Round before sending.
            /// </summary>
            public float x;
            public float y;
            public float z;
            /// <summary>
            /// Seconds since the run started, rounded to one decimal, or -1 when there is no
            /// RunManager.
            /// </summary>
            public double t;
            public int level;
            public int grade;
            public int group;
            public bool custom;
            public string kind = "";
            public string runId = "";
            /// <summary>
            /// Stays at -1 unless Dying fills it from FinalAscentApoDeaths.Progress.
            /// </summary>
            public float progress = -1f;
            public string biome = "";
            public string cause = "";
            public string weather = "";     // Apocalypse: the hazard blamed for the death
            public string modVersion = "";  // the version of the mod that reports it
        }

        [Serializable] internal sealed class Batch
        {
            public int levelIndex;
            public string scene = "";
            public List<Death> deaths = new List<Death>();
            // The way through the level, sent once per level.
            public List<FinalAscentDailyDeaths.Band> bands = new List<FinalAscentDailyDeaths.Band>();
            public string steamId = "";
            public string game = "";
            public string pass = "";
        }

        /// <summary>
        /// The server's reply; the callbacks here only check whether it is null.
        /// </summary>
        [Serializable] internal sealed class Result { public int accepted; public string reason; }

        // The way through a level, with each biome's active variant, for the map.
        [Serializable] internal sealed class MapReport
        {
            public int levelIndex;
            public string scene = "";
            public string biomeId = "";
            public List<FinalAscentDailyDeaths.Band> bands = new List<FinalAscentDailyDeaths.Band>();
            public List<Variant> variants = new List<Variant>();
            public string steamId = "";
            public string game = "";
        }

        [Serializable] internal sealed class Variant { public string biome = ""; public string variant = ""; }

        // Which variant each biome uses, straight from the active objects in the scene.
        internal static List<Variant> Variants()
        {
            // Returns at most one entry per catalogue biome, skipping Kind.None and biomes whose
            // segment object is not found in any scene root.
            var result = new List<Variant>();
            Scene scene = SceneManager.GetActiveScene();
            foreach (FinalAscentSetup.BiomeVariants biome in FinalAscentSetup.Catalogue)
            {
                if (biome.Kind == FinalAscentSetup.Kind.None) continue;
                Transform exits = null;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    // The search stops at the first root that contains the segment.
                    exits = FinalAscentBuilder.DeepFindPublic(root.transform, biome.Segment);
                    if (exits != null) break;
                }
                if (exits == null) continue;
                foreach (Transform child in exits)
                {
                    // Only the first active child that carries BiomeVariant or VariantObject
                    // counts; the break below ignores the rest.
                    if (!child.gameObject.activeSelf) continue;
                    if (child.GetComponent<BiomeVariant>() == null && child.GetComponent<VariantObject>() == null) continue;
                    // Names and Labels are read as parallel arrays; a name not in the catalogue is
                    // sent as the child's name with spaces and dashes trimmed.
                    int index = Array.IndexOf(biome.Names, child.name);
                    result.Add(new Variant
                    {
                        biome = biome.Key.Substring("biome.".Length),
                        variant = index >= 0 ? biome.Labels[index] : child.name.Trim(' ', '-')
                    });
                    break;
                }
            }
            return result;
        }

        // The vanilla bands of the current scene, cached per scene.
        static List<FinalAscentDailyDeaths.Band> Bands()
        {
            int scene = (int)SceneManager.GetActiveScene().handle;
            // Rebuilt when the scene changes, and on every call while fewer than two bands exist,
            // since a single band cannot describe a way through.
            if (_bands == null || _bands.Count < 2 || _bandsScene != scene)
            {
                _bands = FinalAscentApoDeaths.VanillaBands();
                _bandsScene = scene;
            }
            return _bands;
        }

        // The local character died on the vanilla mountain: report the death outside a challenge.
        internal static void Dying(Character who)
        {
            // Only the local character, outside a challenge, and only when the scoreboard allows
            // it.
            if (who == null || !who.IsLocal || FinalAscent.Active || !FinalAscentScoreboard.Allowed) return;
            int level = LevelIndex();
            // An unknown level or a death in Nadir is not reported.
            if (level < 0 || Singleton<MapHandler>.Instance != null && Singleton<MapHandler>.Instance.inNadir) return;
            List<FinalAscentDailyDeaths.Band> bands = Bands();
            Vector3 position = who.Center;
            string biome = "";
            List<string> segments = FinalAscentApoDeaths.SegmentNames();
            int current = Singleton<MapHandler>.Instance != null ? (int)Singleton<MapHandler>.Instance.GetCurrentSegment() : -1;
            // Without a segment name, the walk keeps the first band whose top y1 is at or above
            // the death; with y1 values 100 and 250, y=180 gives the second band and y=300 also
            // falls through to the last.
            if (current >= 0 && current < segments.Count && segments[current] != null) biome = segments[current];
            else foreach (FinalAscentDailyDeaths.Band band in bands) { biome = band.biome; if (position.y <= band.y1) break; }
            bool apocalypse = FinalAscentApocalypse.Active;
            string runId = FinalAscentRunIdKeep.Text;
            var batch = new Batch
            {
                levelIndex = level,
                scene = SceneManager.GetActiveScene().name,
                steamId = AscentTitle.SteamId() ?? "",
                game = Application.version,
                pass = FinalAscentRunPass.For(runId),
                deaths = new List<Death>
                {
                    new Death
                    {
                        // Weather and level are filled only in an Apocalypse; a normal death sends
                        // them as empty and 0.
                        kind = apocalypse ? "apocalypse" : "normal",
                        runId = runId,
                        x = Round(position.x), y = Round(position.y), z = Round(position.z),
                        progress = FinalAscentApoDeaths.Progress(position, biome),
                        t = RunManager.Instance != null ? Math.Round(RunManager.Instance.TimeSinceRunStarted, 1) : -1,
                        biome = biome,
                        cause = FinalAscentDailyDeaths.Cause(who),
                        weather = apocalypse ? (FinalAscentWeatherTally.Culprit() ?? "") : "",
                        level = apocalypse ? (int)FinalAscentApoLevel.Base : 0,
                        grade = Ascents.currentAscent,
                        custom = RunSettings.IsCustomRun,
                        group = FinalAscentDailyRun.Players(),
                        modVersion = "3.0.4"
                    }
                }
            };
            // The level's bands go up once per level.
            if (_bandsFor != level && bands.Count >= 2) { batch.bands = bands; _bandsFor = level; }
            Send(batch);
        }

        static string BiomeIdOf(MapBaker baker, int index)
        {
            // Maps the level index through MapBaker.GetLevelIndex before asking for the biome id.
            if (LevelIndexOf != null) index = (int)LevelIndexOf.Invoke(baker, new object[] { index });
            return baker.GetBiomeID(index) ?? "";
        }

        // The level's layout: at the Airport the next level's biome id, on the mountain the
        // bands and variants. Tried five seconds after a scene change, at most once a second.
        internal static void Tick()
        {
            if (!FinalAscentScoreboard.Allowed || FinalAscent.Active) return;
            Scene scene = SceneManager.GetActiveScene();
            // The first call in a new scene only records the handle and the time, which starts the
            // five-second wait.
            if (scene.handle != (SceneHandle)_tickScene)
            {
                _tickScene = (int)scene.handle;
                _sceneSince = Time.unscaledTime;
                _tickDone = false;
                return;
            }
            // With a scene entered at t=10, attempts start at 15 and then come at most once a
            // second until one finishes.
            if (_tickDone || Time.unscaledTime - _sceneSince < 5 || Time.unscaledTime < _nextTry) return;
            _nextTry = Time.unscaledTime + 1f;
            try
            {
                NextLevelService service = GameHandler.GetService<NextLevelService>();
                MapBaker baker = SingletonAsset<MapBaker>.Instance;
                if (scene.name == "Airport")
                {
                    // At the Airport the attempt repeats until the service has received the level
                    // index.
                    if (service == null || baker == null || !service.HasReceivedLevelIndex) return;
                    // The same formula as LevelIndex, so Airport and mountain reports agree on the
                    // level number.
                    int level = service.NextLevelIndexOrFallback + NextLevelService.debugLevelIndexOffset;
                    if (_biomeIdFor == level) { _tickDone = true; return; }
                    _biomeIdFor = level;
                    _tickDone = true;
                    Report(new MapReport
                    {
                        levelIndex = level,
                        scene = Path.GetFileNameWithoutExtension(baker.GetLevel(level) ?? ""),
                        biomeId = BiomeIdOf(baker, level)
                    });
                }
                else
                {
                    int level = LevelIndex();
                    if (level < 0 || Singleton<MapHandler>.Instance == null) return;
                    // Once the level is known, the mountain gets a single try per scene, even if
                    // the bands are too few to send.
                    _tickDone = true;
                    if (_bandsFor == level) return;
                    List<FinalAscentDailyDeaths.Band> bands = Bands();
                    // Set even without a report, so Dying will not attach bands for this level
                    // afterwards.
                    _bandsFor = level;
                    if (bands.Count >= 2)
                        Report(new MapReport
                        {
                            levelIndex = level,
                            scene = scene.name,
                            biomeId = baker != null ? BiomeIdOf(baker, level) : "",
                            bands = bands,
                            variants = Variants()
                        });
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogInfo(Tag + " Vanilla death map: map layout not reportable (" + exception.Message + ").");
                // An exception also ends attempts for this scene.
                _tickDone = true;
            }
        }

        /// <summary>
        /// Identity fields are filled here; a failed post is only logged.
        /// </summary>
        static void Report(MapReport report)
        {
            report.steamId = AscentTitle.SteamId() ?? "";
            report.game = Application.version;
            FinalAscentScoreboard.Post<Result>("/v1/vanilla/map", report, (result, error) =>
            {
                if (result == null) Plugin.Log.LogInfo(Tag + " Vanilla death map: map layout not reported (" + error + ").");
            }, false);
        }

        static int LevelIndex()
        {
            Scene scene = SceneManager.GetActiveScene();
            // The result is cached per scene, -1 included, so a failed lookup is not repeated in
            // the same scene.
            if (_indexScene == (int)scene.handle) return _index;
            _indexScene = (int)scene.handle;
            _index = -1;
            try
            {
                NextLevelService service = GameHandler.GetService<NextLevelService>();
                MapBaker baker = SingletonAsset<MapBaker>.Instance;
                if (service == null || baker == null) return _index;
                int level = service.NextLevelIndexOrFallback + NextLevelService.debugLevelIndexOffset;
                // Tries the service's level and the one before it; with level 5, GetLevel(5) is
                // checked first, then GetLevel(4).
                for (int offset = 0; offset <= 1; offset++)
                {
                    string path = baker.GetLevel(level - offset) ?? "";
                    // A match is a path ending in "/<scene>.unity", ignoring case, or a path equal
                    // to the scene name.
                    if (path.EndsWith("/" + scene.name + ".unity", StringComparison.OrdinalIgnoreCase) || path == scene.name)
                    {
                        _index = level - offset;
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogInfo(Tag + " Vanilla death map: level index not determinable (" + exception.Message + ").");
            }
            return _index;
        }

        /// <summary>
        /// Keeps one decimal: 12.345 becomes 123.45, then 123, then 12.3.
        /// </summary>
        static float Round(float value)
        {
            return Mathf.Round(value * 10f) / 10f;
        }

        /// <summary>
        /// A failed report is only logged; the death is not queued again.
        /// </summary>
        static void Send(Batch batch)
        {
            FinalAscentScoreboard.Post<Result>("/v1/vanilla/deaths", batch, (result, error) =>
            {
                if (result == null) Plugin.Log.LogInfo(Tag + " Vanilla death map: report failed (" + error + ").");
            }, true);
        }
    }
}

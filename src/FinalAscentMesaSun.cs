using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    // The Mesa's permanent sun. While the apocalypse (or a mod biome, or an
    // API-applied sun) holds the frame, vanilla's HotSuns are disabled and
    // remembered; their boxes then decide where our sun burns. The sun burns
    // only while the viewer stands inside one of those boxes (or anywhere in
    // the Mesa when there is no box) and nothing else claims the weather.
    internal static class FinalAscentMesaSun
    {
        private const string Tag = "[FinalAscent]";

        // Whether the permanent sun is currently burning.
        private static bool _on;

        // Whether vanilla's HotSuns are currently disabled by us.
        private static bool _hushed;

        // The scene, build and player the last search ran for.
        private static int _searchedScene = int.MinValue;
        private static int _searchedBuild = int.MinValue;
        private static Character _searchedPlayer;

        // The weather key the sun is reported and asked under.
        internal const string ReportKey = "sun";

        // The "no box" note is logged once.
        private static bool _toldNoBox;

        // A search that would land on the wind storm's scan frame waits one frame.
        private static bool _deferred;

        // One "keeps the frame alone" note per passage into the Mesa.
        private static bool _heldMesa;

        // The stage the sun was last counted for.
        private static int _countedStage = int.MinValue;

        // Vanilla's HotSuns we disabled, plus adopted silenced copies.
        private static readonly List<HotSun> _muted = new List<HotSun>();

        internal static bool Burning
        {
            get { return _on; }
        }

        // Decides whether the permanent sun burns, and keeps vanilla's
        // HotSuns hushed meanwhile.
        internal static void Tick()
        {
            // Each flag also needs InRun, so leaving the run drops all three and Hush puts
            // vanilla's HotSuns back.
            bool gasRain = FinalAscentApocalypse.Active && FinalAscentPlace.InRun();
            bool modFrame = FinalAscentModBiomes.HoldsFrameWeather && FinalAscentPlace.InRun();
            bool applied = FinalAscentWeather.AppliedApi == ReportKey && FinalAscentPlace.InRun();

            // Vanilla's HotSuns stay off while the apocalypse, a mod biome or
            // an applied sun holds the frame; leaving the run puts them back.
            Hush(gasRain || modFrame || applied, modFrame && !gasRain);
            // Leaving the apocalypse resets the stage mark, so a later burn in the same stage is
            // counted again.
            if (!gasRain) { _countedStage = int.MinValue; }

            // A mod biome's apocalypse keeps the permanent sun off.
            TellHeldMesa(gasRain && modFrame);

            // InBox comes last, so its box test and its one-time "no box" note only run once every
            // other condition holds.
            bool sunned = gasRain && !modFrame && !FinalAscentApoLevel.Manual
                && !FinalAscentPerma.Active && !FinalAscentWeatherEncore.Showing
                && FinalAscentWeather.Chosen.Length == 0
                && !FinalAscentWeatherApi.Wants(ReportKey)
                && !FinalAscentWeatherApi.Blocks(ReportKey)
                && FinalAscentPlace.Current() == Place.Mesa
                && InBox(FinalAscentViewer.Viewer);
            // Everything below runs only when the burning state flips.
            if (sunned == _on) { return; }
            _on = sunned;
            FinalAscentHotSun.Faster = sunned;
            if (sunned)
            {
                // While the apocalypse lasts, the tally counts at most one burn per stage.
                if (FinalAscentRoom.Stage != _countedStage)
                {
                    _countedStage = FinalAscentRoom.Stage;
                    FinalAscentWeatherTally.Count(ReportKey);
                }

                FinalAscentHotSunSky.Wanted = true;
                FinalAscentHotSun.Run(true);
                Plugin.Log.LogInfo(Tag + " Mesa: permanent sun burning (every 2 s).");
            }
            else if (!FinalAscentWeatherApi.Runs(ReportKey))
            {
                // Reached only when the weather API does not run the sun itself. Otherwise the hot
                // sun and its sky are left running.
                FinalAscentHotSunSky.Wanted = false;
                FinalAscentHotSun.Run(false);
                Plugin.Log.LogInfo(Tag + " Mesa: permanent sun paused.");
            }
        }

        // A box is a muted HotSun's position and scale. While the chain runs,
        // inactive boxes count too. With no box at all, the whole Mesa counts.
        private static bool InBox(Character me)
        {
            // With no viewer, the sun never burns.
            if (me == null) { return false; }

            bool copies = false;
            bool vanilla = FinalAscentChain.Active;

            foreach (HotSun sun in _muted)
            {
                if (sun == null) { continue; }
                // Outside the chain, a box on an inactive object does not count and is not treated
                // as a box.
                if (!vanilla && !sun.gameObject.activeInHierarchy) { continue; }
                copies = true;
                Transform box = sun.transform;
                // The box is centred on the world position and sized by localScale as full
                // extents, so rotation and parent scale are ignored. A scale of (40, 20, 40)
                // reaches ±20, ±10, ±20 from the position.
                if (new Bounds(box.position, box.localScale).Contains(me.Center))
                {
                    return true;
                }
            }

            if (!copies && !_toldNoBox)
            {
                _toldNoBox = true;
                Plugin.Log.LogInfo(Tag + " Mesa: no active HotSun box - the permanent sun "
                    + "applies across the whole Mesa.");
            }

            // True only when no usable box was seen; otherwise the viewer was outside all of them.
            return !copies;
        }

        // Notes once per passage when a mod biome keeps the sun off in the Mesa.
        private static void TellHeldMesa(bool heldInMode)
        {
            bool held = heldInMode && FinalAscentPlace.Current() == Place.Mesa;
            if (held == _heldMesa) { return; }
            _heldMesa = held;
            if (held)
            {
                Plugin.Log.LogInfo(Tag + " Mesa: permanent sun stays off - mod biome '"
                    + FinalAscentModBiomes.IdHere + "' keeps the frame weather quiet.");
            }
        }

        private static void Hush(bool active, bool forMod)
        {
            if (!active)
            {
                if (_hushed)
                {
                    // Every muted entry, adopted copies included, is re-enabled and then
                    // forgotten. Clearing the scene mark forces a full scan on the next hush.
                    foreach (HotSun sun in _muted)
                    {
                        if (sun != null) { sun.enabled = true; }
                    }
                    _muted.Clear();
                    _hushed = false;
                    _searchedScene = int.MinValue;
                }

                return;
            }

            // One scan per scene, per build, per player-rig swap.
            int scene = SceneManager.GetActiveScene().handle;
            int build = FinalAscentSegments.BuildGeneration;
            Character me = Character.localCharacter;
            bool vanished = false;

            // Destroyed HotSuns are pruned. Losing one forces a rescan so a replacement gets
            // found.
            for (int i = _muted.Count - 1; i >= 0; i--)
            {
                if (_muted[i] == null)
                {
                    _muted.RemoveAt(i); // destroyed
                    vanished = true;
                }
            }

            // Rescans only for a new scene, a new build generation, a swapped local character or a
            // lost entry.
            if (_hushed && !vanished && scene == _searchedScene &&
                build == _searchedBuild && me == _searchedPlayer) { return; }

            // The wind storm scanned this very frame: search on the next one.
            if (!_deferred && FinalAscentWindStorm.ScanFrame == Time.frameCount)
            {
                // The wait lasts a single frame: with _deferred set, the next call searches even
                // if the scan frame matches again.
                _deferred = true;
                return;
            }
            _deferred = false;

            // The marks are stored before the search, so it is not repeated for the same scene,
            // build and player.
            _searchedScene = scene;
            _searchedBuild = build;
            _searchedPlayer = me;
            _hushed = true;

            long start = FinalAscentSlowCall.Start();
            // This also returns inactive objects and loaded assets; the scene check below keeps
            // only objects placed in a scene.
            HotSun[] all = Resources.FindObjectsOfTypeAll<HotSun>();
            FinalAscentSlowCall.End("MesaSun.Hush search", start, all.Length);
            foreach (HotSun s in all)
            {
                if (s == null || !s.gameObject.scene.IsValid()) { continue; }
                // A HotSun that was already disabled is never muted by us, so it is only
                // re-enabled later if it gets adopted.
                if (!s.enabled)
                {
                    // Already silenced: adopted only if it is a chain copy.
                    AdoptSilencedCopy(s);
                    continue;
                }

                // Only the component is disabled. Its transform stays in place as the sun's box.
                s.enabled = false;
                _muted.Add(s);

                if (forMod)
                {
                    Plugin.Log.LogInfo(Tag + " Vanilla's HotSun '" + s.name + "' silenced - mod biome '"
                        + FinalAscentModBiomes.IdHere + "' keeps the frame weather quiet.");
                }
                else
                {
                    Plugin.Log.LogInfo(Tag + " Vanilla's HotSun '" + s.name + "' silenced - the Mesa burns with our "
                        + "sun inside its box " + FinalAscentBuilder.Fmt(s.transform.position) + " x "
                        + FinalAscentBuilder.Fmt(s.transform.localScale) + (s.gameObject.activeInHierarchy ? "" : " (still inactive)") + ".");
                }
            }
        }

        // A silenced HotSun on a chain build's copy joins the muted set, so
        // its box counts like the others.
        private static void AdoptSilencedCopy(HotSun copy)
        {
            // Adopts only on chain builds, only copies, and each copy once.
            if (!FinalAscentBuilder.ChainBuild || !FinalAscentBuilder.IsCopy(copy.transform)
                || _muted.Contains(copy))
            {
                return;
            }

            _muted.Add(copy);
            Plugin.Log.LogInfo(Tag + " HotSun '" + copy.name + "' of a root copy was born silenced - adopted "
                + "with its box " + FinalAscentBuilder.Fmt(copy.transform.position) + " x "
                + FinalAscentBuilder.Fmt(copy.transform.localScale) + ".");
        }
    }

    // Our fog walls don't shade the Mesa heat: in a chain build, a sun/moon
    // line check that hits one of them steps past it (up to MaxWalls) and
    // checks on from behind it.
    internal static class FinalAscentSunShelter
    {
        private const int MaxWalls = 4;
        private const float Step = 0.05f;
        private static int _toldScene;
        private static int _toldStage = int.MinValue;

        // HelperFunctions.LineCheck, stepping through our fog walls.
        internal static RaycastHit LineCheck(Vector3 from, Vector3 to, HelperFunctions.LayerType layerType, float radius = 0f, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore)
        {
            RaycastHit hit = HelperFunctions.LineCheck(from, to, layerType, radius, triggerInteraction);
            // Unchanged when not in a chain build, for a sphere cast (radius not zero), or when
            // nothing was hit.
            if (!FinalAscentBuilder.ChainBuild || (radius != 0f) || (hit.collider == null))
            {
                return hit; // clear, or a non-default shape
            }

            Vector3 dir = (to - from).normalized;
            Vector3 cursor = from;
            float walked = 0f;
            int passed = 0;
            Transform wall = null;

            // At most MaxWalls fog walls are passed. A further fog wall stays a hit and shades.
            while ((hit.collider != null) && (passed < MaxWalls) && FinalAscentBuilder.IsFogWall(hit.collider.transform))
            {
                passed++;
                wall ??= hit.collider.transform;

                // Moves just past the hit. A wall hit at 12 m moves the cursor 12.05 m along the
                // line.
                float step = hit.distance + Step;
                // Stepping to or past the target means nothing but our fog was in the way, so the
                // ray counts as clear.
                if (step >= Vector3.Distance(cursor, to))
                {
                    hit = default; // the rest of the line lies in our fog - clear
                    break;
                }

                walked += step;
                cursor += dir * step;
                hit = HelperFunctions.LineCheck(cursor, to, layerType, radius, triggerInteraction);
            }

            if (passed == 0)
            {
                return hit; // not ours - untouched
            }

            if (hit.collider != null)
            {
                // Each recheck starts at the cursor, so the walked length is added back. With
                // 12.05 walked and a next hit at 3, the distance is 15.05.
                hit.distance += walked;
            }

            // Reached only with passed above zero, so wall is set.
            Tell(passed, wall);
            return hit;
        }

        // One line per stage and scene.
        private static void Tell(int passed, Transform wall)
        {
            int stage = FinalAscentRoom.Stage;
            int scene = wall.gameObject.scene.handle;
            // Logs again only when the stage or the wall's scene changes.
            if ((stage == _toldStage) && (scene == _toldScene)) { return; }
            _toldStage = stage;
            _toldScene = scene;

            Plugin.Log.LogInfo(string.Format(
                "[FinalAscent] Builder: sun/moon ray passed {0} of our fog wall(s) (first '{1}') - ",
                passed, wall.name) + "no shade from them.");
        }
    }

    // HotSun.Update's shade ray goes through the shelter above.
    [HarmonyPatch(typeof(HotSun), nameof(HotSun.Update))]
    internal static class FinalAscentHotSunShelter
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            MethodInfo original = AccessTools.Method(typeof(HelperFunctions), nameof(HelperFunctions.LineCheck), new Type[] { typeof(Vector3), typeof(Vector3), typeof(HelperFunctions.LayerType), typeof(float), typeof(QueryTriggerInteraction) });
            MethodInfo shelter = AccessTools.Method(typeof(FinalAscentSunShelter), nameof(FinalAscentSunShelter.LineCheck));

            int at = -1;
            int count = 0;
            // Counts calls to the exact five-argument overload; a null lookup counts none.
            for (int i = 0; (original != null) && (i < list.Count); i++)
            {
                if (list[i].Calls(original))
                {
                    count++;
                    at = i;
                }
            }

            // Any other shape means vanilla's HotSun changed - say so and
            // leave it untouched.
            if ((count != 1) || (shelter == null))
            {
                Plugin.Log.LogWarning(string.Format("[FinalAscent] Vanilla's HotSun.Update no longer fits ({0} shade rays) - in the ", count) + "Builder our fog walls keep shading the Mesa heat.");
                return list;
            }

            // The shelter is static with the same five parameters, so a plain call keeps the stack
            // as it was. Optional defaults do not matter because IL passes every argument.
            list[at].opcode = OpCodes.Call;
            list[at].operand = shelter;
            return list;
        }
    }
}

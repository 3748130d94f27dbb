using System;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Where the party has arrived - the kind of place, for title pages and journal chapters.
    internal static class FinalAscentPlace
    {
        // The loaded scene and its name, read once per scene. Every weather host asks InRun() from its per-frame tick,
        // and the answer cannot change without the scene changing, so re-reading a String every ask was the same work to no end.
        private static int _sceneHandle;
        /// <summary>
        /// Cached together with _sceneHandle; a null name forces the first read, so an empty scene
        /// name is stored as "" rather than null.
        /// </summary>
        private static string _sceneName;

        internal static Place Current()
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map == null)
                return Place.Unknown;
            // Any exception while reading map or progress state falls back to Unknown, so a title
            // card never throws.
            try
            {
                // Below the island proper, the title-card Nadir pass still keeps the campaign's last surface biome.
                if (map.inNadir) return Place.Nadir;
                // The progress flags are the honest "at the summit" reading.
                if (AtPeak()) return Place.Peak;
                // On the Final Ascent the rolled stage says where the party is.
                if (FinalAscent.Active)
                {
                    FinalAscentStage stage = FinalAscentSegments.CurrentStage;
                    // A Final Ascent with no rolled stage yet falls through to the map's segment
                    // reading.
                    if (stage != null) return OfStage(stage);
                }
                return OfSegment(map.GetCurrentSegment(), map.GetCurrentBiome());
            }
            catch (Exception) { return Place.Unknown; }
        }

        // Whether the progress flags have reached the summit.
        private static bool AtPeak()
        {
            MountainProgressHandler progress = Singleton<MountainProgressHandler>.Instance;
            if (progress == null || progress.progressPoints == null) return false;
            foreach (MountainProgressHandler.ProgressPoint point in progress.progressPoints)
                if (point != null && point.biome == Biome.BiomeType.Peak && point.Reached) return true;
            return false;
        }

        internal static Place OfStage(FinalAscentStage stage)
        {
            // A Nadir chain is Nadir whatever biome type its stage carries.
            if (stage.Kind == ChainKind.Nadir) return Place.Nadir;
            switch (stage.Type)
            {
                case Biome.BiomeType.Shore: return Place.Shore;
                case Biome.BiomeType.Tropics: return Place.Tropics;
                case Biome.BiomeType.Roots: return Place.Roots;
                case Biome.BiomeType.Alpine: return Place.Alpine;
                case Biome.BiomeType.Mesa: return Place.Mesa;
                // Caldera splits on the chain kind: a Kiln chain reads as Kiln, any other as
                // Caldera.
                case Biome.BiomeType.Caldera: return stage.Kind == ChainKind.Kiln ? Place.Kiln : Place.Caldera;
                case Biome.BiomeType.Shrine: return Place.Gloom;
                case Biome.BiomeType.ARIDSanctuary: return Place.Citadel;
                case Biome.BiomeType.Peak: return Place.Peak;
                case Biome.BiomeType.Void: return Place.Nadir;
                default: return Place.Unknown;
            }
        }

        private static Place OfSegment(Segment segment, Biome.BiomeType biome)
        {
            switch (segment)
            {
                case Segment.Shore: return Place.Shore;
                // A segment can hold two places; the current biome tells Roots from Tropics here
                // and Mesa from Alpine below.
                case Segment.Tropics: return biome == Biome.BiomeType.Roots ? Place.Roots : Place.Tropics;
                case Segment.Alpine: return biome == Biome.BiomeType.Mesa ? Place.Mesa : Place.Alpine;
                case Segment.Caldera: return Place.Caldera;
                case Segment.Kiln: return Place.Kiln;
                case Segment.Peak: return Place.Peak;
                case Segment.Nadir: return Place.Nadir;
                default: return Place.Unknown;
            }
        }

        internal static string NameOf(Place place)
        {
            switch (place)
            {
                case Place.Shore: return "Shore";
                case Place.Tropics: return "Tropics";
                case Place.Roots: return "Roots";
                case Place.Alpine: return "Alpine";
                case Place.Mesa: return "Mesa";
                case Place.Caldera: return "Caldera";
                case Place.Kiln: return "Kiln";
                case Place.Gloom: return "Gloom";
                case Place.Citadel: return "Citadel";
                case Place.Peak: return "Peak";
                case Place.Nadir: return "Nadir";
                // The "?" fallback is the internal name only; TitleOf carries the translated
                // unknown title instead.
                default: return "?";
            }
        }

        // The name carried to the WORLD - the title card, the journal, the map portrait: one kind, one place name
        // (CR10). FinalAscentText.Get is the retranslation read, so a mid-session language switch takes.
        internal static string TitleOf(Place place)
        {
            switch (place)
            {
                case Place.Shore: return FinalAscentText.Get("place.shore");
                case Place.Tropics: return FinalAscentText.Get("place.tropics");
                case Place.Roots: return FinalAscentText.Get("place.roots");
                case Place.Alpine: return FinalAscentText.Get("place.alpine");
                case Place.Mesa: return FinalAscentText.Get("place.mesa");
                case Place.Caldera: return FinalAscentText.Get("place.caldera");
                case Place.Kiln: return FinalAscentText.Get("place.kiln");
                case Place.Gloom: return FinalAscentText.Get("place.gloom");
                case Place.Citadel: return FinalAscentText.Get("place.citadel");
                case Place.Peak: return FinalAscentText.Get("place.peak");
                case Place.Nadir: return FinalAscentText.Get("place.nadir");
                default: return FinalAscentText.Get("place.unknown");
            }
        }

        // The half-day a visit opens in - the day-cycle's own name for the same window (CR10).
        internal static string DayTitle(bool day) { return FinalAscentText.Get(day ? "place.day" : "place.night"); }

        // isDay runs 1 (day) down to 0 (night) and back; anything at or above the half counts as day.
        internal static bool IsDay()
        {
            DayNightManager day = DayNightManager.instance;
            // No day-night manager reads as night. For example, isDay 0.5 counts as day and 0.49
            // as night.
            return day != null && day.isDay >= 0.5f;
        }

        // Whether the active scene is a RUN - out of Airport and out of the menu against a live map handler.
        internal static bool InRun()
        {
            string scene = ActiveSceneName();
            // Empty, Airport and Title are never a run, even with a map handler alive.
            if (string.IsNullOrEmpty(scene) || scene == "Airport" || scene == "Title") return false;
            return Singleton<MapHandler>.Instance != null;
        }

        // Whether the harbour is loaded. The ONE reading of that scene's name.
        internal static bool AtAirport() { return ActiveSceneName() == "Airport"; }

        // Whether this mod is around at all: out on the island OR standing in the harbour between two legs.
        internal static bool InPlay() { return InRun() || AtAirport(); }

        // Whether the harbour or the title menu is loaded - the seam's "we are not on the island" line.
        internal static bool InAirportOrTitle()
        {
            string scene = ActiveSceneName();
            // An empty or unloaded scene name is neither, so this is false between scenes.
            return scene == "Airport" || scene == "Title";
        }

        // The active scene's name, read again only when the scene handle changes.
        internal static string ActiveSceneName()
        {
            Scene active = SceneManager.GetActiveScene();
            // Rereads on a null name or a changed handle, so a scene that reloads with the same
            // name but a new handle is still picked up.
            if (_sceneName == null || active.handle != (SceneHandle)_sceneHandle)
            {
                _sceneHandle = (int)active.handle;
                // Stored as "" rather than null, so a nameless scene does not force a reread on
                // every call.
                _sceneName = active.name ?? "";
            }
            return _sceneName;
        }
    }
}

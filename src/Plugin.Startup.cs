/*
 * Sets the mod up when the plugin loads. Awake binds every config entry, moves an outdated
 * lighting key over to the new one, and logs a summary. It then loads texts and saved data,
 * applies each Harmony patch class on its own, and starts the runtime components and installers.
 * Start runs later and hands the same Harmony instance to a second group of installers. Guard and
 * the patch loop both catch failures one step at a time, so a single broken step is logged and the
 * rest still load.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Photon.Pun;
using Json = Newtonsoft.Json;



namespace TrueFinalAscent
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("com.github.PEAKModding.PEAKLib.Items", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance, so this mod's patches carry it as their owner.
        /// </summary>
        internal const string ModGuid = "com.DortaTra.peak.truefinalascent";
        private const string ModName = "True Final Ascent";
        internal const string ModVersion = "3.0.4";

        // "Diagnose" in the config menu. When it is off, normal play writes next to nothing.
        private static ConfigEntry<bool> _diagnose;

        // How the map gets its lighting.
        internal static ConfigEntry<string> Lighting;
        /// <summary>
        /// These four strings are both the values stored in the config and the only choices the
        /// menu offers; MigrateLightPath maps the old values onto them.
        /// </summary>
        internal const string LightAuto = "Auto";
        internal const string LightGpu = "GPU Fallback";
        internal const string LightCpu = "CPU";
        internal const string LightNone = "None";

        // Lava falls in the Kiln - the glowing rocks that spill into its basin. Applied when the
        // map is built; the Caldera always keeps its lava.
        internal static ConfigEntry<bool> KilnLavaFallsOn;
        // Network Patience - rides out a shaky connection instead of failing it
        internal static ConfigEntry<bool> NetPatienceOn;

        // Where the daily board lives. Only for testing against a local server.
        internal static ConfigEntry<string> ScoreboardUrl;

        // Run Timer - on-screen only; the run is timed whether it is drawn or not.
        internal static ConfigEntry<bool> RunClockShown;
        internal static ConfigEntry<Key> RunClockKey;
        internal static ConfigEntry<bool> KickHotkeyOn;
        internal static ConfigEntry<Key> KickKey;

        // Energy Drink Combo - a second drink inside the first's boost becomes a quick stamina rush,
        // paid for with a heavier drowsiness dose, and both ride it out instead of clearing each other
        internal static ConfigEntry<bool> EnergyComboOn;

        // Cure-All Burst - detonating a Cure-All curses everyone caught in its blast right away and
        // uncurses them five seconds later
        internal static ConfigEntry<bool> CureAllBurstOn;

        // Black explanation boxes beside the settings.
        internal static ConfigEntry<bool> TooltipsOff;

        // A night mode on the mod windows.
        internal static ConfigEntry<bool> DarkMode;

        // The boarding pass can come up on FINAL ASCENT.
        internal static ConfigEntry<bool> StartOnFinalAscent;

        // Easter-egg toggle for the Mandrake voice clips.
        internal static ConfigEntry<bool> MandrakeEasterEgg;

        /// <summary>
        /// Set first thing in Awake, so static code reached during start-up can write to the log.
        /// </summary>
        public static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Assigned only after the text and setup loads, just before patching, so code those loads
        /// reach would still see null.
        /// </summary>
        public static Plugin Instance { get; private set; }

        // Writes to the log only while "Diagnose" is on. The spawner's per object detail
        // account is far too long for every normal visit to the mountain, but the same
        // lines are worth gold when somebody is hunting a position.
        public static void Detail(string message)
        {
            // The null test covers calls that arrive before Awake binds the entry; such calls
            // write nothing.
            if (_diagnose != null && _diagnose.Value)
            {
                Log.LogInfo(message);
            }
        }

        /// <summary>
        /// Lets callers skip building long detail strings at all when Diagnose is off.
        /// </summary>
        public static bool Diagnosing => _diagnose != null && _diagnose.Value;

        // The early builds wrote this as "Light Path" with the values Auto / Compute / CPU /
        // Probe. Someone who set it then keeps their choice: "Compute" meant hardware ray
        // tracing and is what "GPU Fallback" is now, "Probe" meant no light calculation, and
        // every other value was the default anyway.
        private void MigrateLightPath()
        {
            const string oldSection = "Final Ascent";
            const string oldKey = "Light Path";
            var oldDefinition = new ConfigDefinition(oldSection, oldKey);
            // A file that never held the old key needs nothing, so fresh installs are left as they
            // are.
            if (!Config.ContainsKey(oldDefinition))
            {
                return;
            }
            // Read the value the file holds. A Bind with a default would add a key that is
            // not in the file, which is exactly the ghost this code exists to remove.
            ConfigEntry<string> old = Config.Bind(oldDefinition, LightAuto);
            // Trimmed and lower-cased before comparing, so " Compute " maps to GPU Fallback and
            // "PROBE" maps to None. Lighting is written only when the mapped value is not Auto, so
            // an old Auto or unknown value leaves Lighting as it stands.
            string value = (old.Value ?? "").Trim().ToLowerInvariant();
            string mapped = LightAuto;
            if (value == "compute") mapped = LightGpu;
            else if (value == "cpu") mapped = LightCpu;
            else if (value == "probe") mapped = LightNone;
            // A value this mod never wrote is somebody's hand edit and their problem, but
            // the key still goes - it named an option that no longer exists.
            if (mapped != LightAuto) Lighting.Value = mapped;
            // Removing the key and saving rewrites the file without it, so this migration runs at
            // most once.
            Config.Remove(oldDefinition);
            Config.Save();
            // Logs the raw old value, not the trimmed one, so the line shows exactly what the file
            // held.
            Logger.LogInfo($"[{ModName}] Old setting '{oldKey} = {old.Value}' carried over as "
                + $"'Lighting = {mapped}' and removed from the configuration.");
        }

        /// <summary>
        /// Created in Awake and reused in Start, so every patch is made under the same ID.
        /// </summary>
        private Harmony _harmony;

        // ---------------------------------------------------------------- a step must not end the loading

        // Runs one start-up step whatever it does. A step that throws is named in the log and
        // the rest of the mod is still there to use.
        private void Guard(string step, Action run)
        {
            // Every exception is caught, so a failing step never stops the next Guard call in
            // Awake or Start.
            try
            {
                run();
            }
            catch (Exception ex)
            {
                // Reports the inner exception when there is one, so a wrapped error shows its
                // cause and not the wrapper's message.
                Logger.LogError($"[{ModName}] Start-up step '{step}' failed - the game probably changed: "
                    + (ex.InnerException ?? ex).Message + ". The rest of the mod keeps running.");
            }
        }

        void Awake()
        {
            // Log is set first because Detail and other static helpers may write to it from here
            // on.
            Log = Logger;

            // Bound before anything else that might log, so Detail already honours the user's
            // choice during start-up.
            _diagnose = Config.Bind("Final Ascent", "Diagnose", false,
                "Writes every detail of the mountain build into the log - one line per object, "
                + "spawner and seam. Leave it off for normal play, turn it on when you want to "
                + "report a problem. Summaries and warnings are always logged.");

            // The AcceptableValueList limits the config menu to the four ladder values; the
            // default is Auto.
            Lighting = Config.Bind("Final Ascent", "Lighting", LightAuto,
                new ConfigDescription(
                    "How the FINAL ASCENT map gets its lighting. This is a ladder: if a step fails, "
                    + "the next one down takes over automatically. Picking a lower step only skips "
                    + "the ones above it.\n"
                    + "Auto - the best your machine can do. Leave it here.\n"
                    + "GPU Fallback - skip hardware ray tracing and let the graphics card do it the slower way. "
                    + "Try this if lighting looks wrong or the game crashes while loading.\n"
                    + "CPU - skip the graphics card entirely. Same result, but adds about two minutes to loading.\n"
                    + "None - no light calculation at all. Fastest loading, but the mountain keeps whatever "
                    + "lighting it came with, and storm shelter falls back to a rough estimate.",
                    new AcceptableValueList<string>(LightAuto, LightGpu, LightCpu, LightNone)));
            // Must follow the Lighting bind, because the migration writes Lighting.Value.
            MigrateLightPath();

            KilnLavaFallsOn = Config.Bind("Final Ascent", "Generate Lava Falls in Kiln", true,
                "Keeps the rocks with lava running out of them inside the Kiln of a FINAL ASCENT map. "
                + "Turn off to clear them while the mountain is generated. Only the host's setting counts. "
                + "The Caldera keeps its lava either way.");

            ScoreboardUrl = Config.Bind("Daily Map", "Leaderboard Server", "https://tfa.leaderboard.example",
                "Address of the global daily leaderboard. Only change this for testing (e.g. http://localhost:5080).");

            RunClockShown = Config.Bind("Daily Map", "Show Run Timer", true,
                "Shows the run timer at the top of the screen while climbing the daily map. "
                + "Only on your screen - the run is timed the same either way.");
            RunClockKey = Config.Bind("Daily Map", "Run Timer Key", Key.F8,
                "Key that hides or shows the run timer while climbing the daily map (Unity Input System "
                + "key name, e.g. F8, T, Backquote; None turns the key off). Only for you - the timer "
                + "keeps running while hidden.");

            NetPatienceOn = Config.Bind("Extras", "Network Patience", true,
                "Stops the game giving up on a shaky connection too early. Raises how often a lost "
                + "packet is retried before the client calls the connection dead. This rides out "
                + "packet loss and brief hiccups - it cannot save you from a real outage, because "
                + "the server clears your seat in the room on its own schedule. If you get dropped "
                + "anyway, rejoining puts you back where you were, with your backpack.");

            KickHotkeyOn = Config.Bind("Extras", "Kick Hotkey", true,
                "Press the kick key to kick, whatever the run's helping-hand setting says. Fires the "
                + "game's own kick, so stamina and reach behave exactly as they always do. If the "
                + "host turns this off, nobody in the lobby can use the kick key.");
            KickKey = Config.Bind("Extras", "Kick Key", Key.F,
                "Key for the kick hotkey (Unity Input System key name, e.g. F, G, V, LeftAlt). In the "
                + "darkness F belongs to the flashlight - with F the kick pauses there, with another "
                + "key it keeps working.");

            EnergyComboOn = Config.Bind("Extras", "Energy Drink Combo", true,
                "Drinking an energy drink while one is already running trades the usual stacking for a burst: "
                + "13 seconds of energy plus rainbow stamina, then drowsiness builds up ten times over ten "
                + "seconds. Off in ranked daily runs.");

            CureAllBurstOn = Config.Bind("Extras", "Cure-All Burst", true,
                "Boiling a Cure-All over turns its explosion into an 8 metre burst: everyone caught in it "
                + "takes full curse, and five seconds later the curse drains away and any petrification is "
                + "cured. Off in ranked daily runs.");

            MandrakeEasterEgg = Config.Bind("Extras", "Du bist gut genug", true,
                "Enable or disable the Mandrake easter egg.");

            StartOnFinalAscent = Config.Bind("Final Ascent", "Boarding Pass Starts On Final Ascent", false,
                "Opens the boarding pass with FINAL ASCENT already selected instead of the normal ascents. "
                + "You can still switch to any other ascent with the arrows.");

            TooltipsOff = Config.Bind("Interface", "Disable Tooltips", false,
                "Hides the black explanation boxes that appear when you hover over settings in the Final Ascent and Apocalypse windows. "
                + "The texts themselves live in TrueFinalAscent.Texts_<language>.cfg (keys tip.*).");

            DarkMode = Config.Bind("Interface", "Dark Mode", false,
                "Dark boarding pass and Final Ascent / Apocalypse windows. "
                + "Also switchable with the moon/sun button at the top right of those windows.");

            Logger.LogInfo($"[{ModName}] loaded (v{ModVersion}).");
            // Logs the three Extras at their loaded values, so a log from any session shows which
            // optional behaviours were on.
            Logger.LogInfo($"[{ModName}] Extras: kick {(KickHotkeyOn.Value ? "on" : "off")}, "
                + $"energy combo {(EnergyComboOn.Value ? "on" : "off")}, "
                + $"Cure-All burst {(CureAllBurstOn.Value ? "on" : "off")}.");
            // Logs where the mod keeps its own files, which helps when a user is asked to send
            // them.
            Logger.LogInfo($"[{ModName}] own files: {FinalAscentStore.Folder}");
            // Begin is called before any guarded step and outside Guard; FinalAscentBlackBox.Mods
            // follows at the end of Start.
            FinalAscentBlackBox.Begin();

            // ---- everything that does not need Harmony patches, one step at a time
            Guard("Mandrake voice", () => {
                FinalAscentMandrakeVoice.Load(this);
            });
            FinalAscentText.Load();
            FinalAscentSetupMemory.Load();
            AscentTitle.Load();

            // Instance is published here, before the patch loop and the component steps that
            // follow.
            Instance = this;
            _harmony = new Harmony(ModGuid);
            int patchesApplied = 0;
            int patchesFailed = 0;
            // Each type in this assembly is processed on its own. Only a non-null result from
            // Patch counts as applied, and a class that throws counts as failed without stopping
            // the rest.
            foreach (Type patchType in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                try
                {
                    if (_harmony.CreateClassProcessor(patchType).Patch() != null)
                    {
                        patchesApplied++;
                    }
                }
                catch (Exception ex)
                {
                    patchesFailed++;
                    Logger.LogError($"[{ModName}] Patch '{patchType.Name}' failed - the game changed "
                        + $"under it: {ex.Message}. The rest of the mod keeps running.");
                }
            }
            if (patchesFailed > 0)
            {
                // The warning gives both counts, for example 2 of 42 when 40 classes applied and 2
                // failed.
                Logger.LogWarning($"[{ModName}] {patchesFailed} of {patchesApplied + patchesFailed} patch "
                    + "classes did not apply - probably a game update. Please report.");
            }

            // Each component is added to the plugin's own GameObject and shares its lifetime; each
            // step is guarded, so one missing type does not stop the steps after it.
            Guard("Kick hotkey", () => gameObject.AddComponent<KickHotkey>());
            Guard("Badge toast", () => FinalAscentBadgeToast.Ensure());
            Guard("Energy drink combo", () => gameObject.AddComponent<EnergyDrinkComboEffect>());
            Guard("Fog watchdog", () => gameObject.AddComponent<FinalAscentFogWatchdog>());
            Guard("Kiln interior", () => gameObject.AddComponent<FinalAscentKilnInteriorDriver>());
            Guard("Net patience", () => gameObject.AddComponent<FinalAscentNetPatience>());
            Guard("Smooth GC", () => FinalAscentSmoothGC.Arm());
            Guard("Light budget", () => FinalAscentLightBudget.Install());
            Guard("Stinger warm-up", () => FinalAscentStingerWarmup.Ensure());
            Guard("Cosmetics", () => FinalAscentCosmetics.Install());
            Guard("Ghost stick", () => FinalAscentGhostStick.Listen());
            Guard("Self glow", () => FinalAscentSelfGlow.Ensure());
            Guard("Weather menu", () => FinalAscentWeatherMenu.Install());
            Guard("Size driver", () => FinalAscentSizeDriver.Install());
            Guard("Custom run", () => FinalAscentCustomRun.Install());
            Guard("Size look", () => FinalAscentSizeLook.Install());
            Guard("Flutter hint", () => FinalAscentFlutterHint.Install());
            Guard("View IDs", () => FinalAscentViewIDs.Install());
            Guard("Stall watch", () => FinalAscentStallWatch.Install());
            Guard("Thrift", () => FinalAscentThrift.Install());
            Guard("Catch-up", () => FinalAscentCatchUp.Install());
            Guard("Supply drop", () => FinalAscentSupplyDrop.Install());
            Guard("Tally death", () => FinalAscentTallyDeath.Install());
            Guard("Scene watch", () => FinalAscentBuilder.WatchScenes());
            Guard("Lost run", () => FinalAscentLostRun.Install(gameObject));
            Guard("Oxygen", () => FinalAscentOxygen.Register(Info.Metadata));
        }

        void Start()
        {
            // Unity calls Start after Awake, so these installers find _harmony created and the
            // patch loop finished, and they patch through that same instance.
            Guard("Leveling", () => FinalAscentLeveling.Install(_harmony));
            Guard("MoreAscents", () => FinalAscentMoreAscents.Install(_harmony));
            Guard("Everest", () => FinalAscentEverest.Install(_harmony));
            Guard("Class Mod", () => FinalAscentClassMod.Install(_harmony));
            Guard("Unnamed size", () => FinalAscentUnnamedSize.Install(_harmony));
            Guard("sPEAKer scans", () => FinalAscentThriftMods.Install(_harmony));
            // Called last, after all the installers have run, and outside Guard.
            FinalAscentBlackBox.Mods();
        }
    }
}

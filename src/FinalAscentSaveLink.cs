using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    // ExpeditionSaveManager returns the mod to its expedition. Without that
    // mod a save only brought back characters and inventories, every ascent mod kept
    // the live state, so resuming a restarted expedition walked on in the world the
    // lost climbers had built. Its saves are a local JSON tree though, so they can be
    // followed: at the moment a save file is written the run recording is archived
    // next to it, keyed exactly as the save is (timestamp and stable file name), and
    // when that file is loaded the archived recording goes back into the sync room as
    // the host's Apocalypse Climb state, which every other mod already reads. The
    // client watches the room and rebuilds from it, exactly like a live host change.
    internal static class FinalAscentSaveLink
    {
        private static RunManager _loadedDaily;
        /// <summary>
        /// This only holds while the same RunManager instance lives; a new run ends it.
        /// </summary>
        internal static bool LoadedIntoDaily => _loadedDaily != null && _loadedDaily == RunManager.Instance;

        private const string Tag = "[FinalAscent]";
        internal const string OriginKey = "APOor";
        internal const string LoadKey = "APOld";
        private static readonly string[] TallyKeys = { "APOB", "APOBF", "APOBD", "APOBT", "APOBL", "APOBS", "APOAL" };
        /// <summary>
        /// This is the same shape as Guid.ToString("N"): 32 lowercase hex digits.
        /// </summary>
        private static readonly Regex RunIdHex = new Regex(@"^[0-9a-f]{32}$");
        private const string EsmGuid = "com.scr.peakexpeditionsavemanager";
        private const float ApplyWait = 120f;
        /// <summary>
        /// Prune deletes anything past the 400 newest or older than 45 days.
        /// </summary>
        private const int MostArchived = 400;   // plus 45 days, whichever is smaller
        private const int KeepDays = 45;

        [Serializable]
        private sealed class Archived
        {
            public long savedTicks;             // the save's UTC ticks, also the archive's file name
            public double runTimer;             // RunManager.TimeSinceRunStarted at that moment
            public string runId = "";           // the run id the save was made in
            public string origin = "";          // the run id of the peak the save was made against
            public string recording = "";       // the Apocalypse recording as of that moment, "" when there is none
            public List<string> tallyKeys = new List<string>();
            public List<string> tallyValues = new List<string>();
            public string daily = "";           // the daily map flag as of the run state
            public string weather = "";         // the weather applied at that moment (FinalAscentWeather)
            public bool weatherX;               // that EX state
        }

        private static readonly Regex SavedAt = new Regex("\"savedAtUtc\"\\s*:\\s*\"([^\"]+)\"");

        private sealed class Pending
        {
            internal Archived Saved;
            internal RunManager StartedIn;
            internal bool Restored;
            internal float StartedAt;
            internal float ApplyBy;
            internal double Timer = -1;
            internal string File = "";
            internal double TimerBefore = -1;
            internal string FileOrigin = "";
        }
        private static Pending _pending;
        private static bool _installTried;
        private static Harmony _harmony;
        private static object _esm;
        private static System.Reflection.FieldInfo _esmLoading;
        private static bool _apoHooked;
        private static int _apoFrame = -1;
        private static bool _apoOn;
        // The weather restored by the load is remembered here with its EX state and
        // handed out once, to the first read that asks for the same weather
        private static string _xKey;
        private static bool _xOn;
        private static float _xUntil;
        // Armed when a load restores into the run it started in and wiped shortly after
        private static float _wipeAt;
        private const float MarkerLife = 300f;
        private const float WipeDelay = 0.75f;

        /// <summary>
        /// True from the load start while isLoading holds, and from the restore until Apply clears
        /// the pending load.
        /// </summary>
        internal static bool Loading => _pending != null && (_pending.Restored || EsmLoading);

        private static bool EsmLoading
        {
            get
            {
                try
                {
                    // Any reflection failure reads as not loading.
                    return _esm != null && _esmLoading != null && _esmLoading.GetValue(_esm) is bool loading && loading;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        internal static string LoadStamp => Room(LoadKey) as string ?? "";

        internal static string OriginFor(string runId)
        {
            // Falls back to the run itself, and to "" without a run id.
            return BoundOrigin(runId) ?? runId ?? "";
        }

        private static string BoundOrigin(string runId)
        {
            if (string.IsNullOrEmpty(runId)) return null;
            // The value this client wrote itself wins while it is still in the same room, because
            // the room property may not have echoed yet. Without this, Bind would see no origin
            // and overwrite the one Apply just set.
            if (_ownRun == runId && PhotonNetwork.CurrentRoom != null && _ownRoom == PhotonNetwork.CurrentRoom.Name) return _ownOrigin;
            string bound = Room(OriginKey) as string;
            if (bound == null) return null;
            // The value is "origin|run". A missing or leading bar rejects it, and an origin bound
            // to a different run is ignored. For example, "<A>|<B>" yields A only when asked for
            // run B.
            int bar = bound.IndexOf('|');
            if (bar <= 0) return null;
            string origin = bound.Substring(0, bar);
            if (bound.Substring(bar + 1) != runId || !RunIdHex.IsMatch(origin)) return null;
            return origin;
        }

        private static object Room(string key)
        {
            object value = null;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null)
            {
                PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out value);
            }
            return value;
        }

        /// <summary>
        /// An empty Guid or no RunManager gives "".
        /// </summary>
        private static string CurrentRun =>
            RunManager.Instance != null && RunManager.Instance.RunId != Guid.Empty ? RunManager.Instance.RunId.ToString("N") : "";

        internal static void Frame()
        {
            if (!_installTried)
            {
                // This is set before Install, so a failed or absent hook is not retried on every
                // frame.
                _installTried = true;
                Install();
            }
            // Follow runs first, then a due wipe, then the pending load. Bind comes last, so it
            // sees the origin that Apply has just taken over through Own.
            Follow();
            if (_wipeAt > 0 && Time.unscaledTime >= _wipeAt)
            {
                WipeNow();
            }
            if (_pending != null)
            {
                Settle();
            }
            // While nothing is loading and a peak is actually being climbed, keep a
            // lineage bound for the current run
            Bind();
        }

        private static void WipeNow()
        {
            _wipeAt = 0;
            FinalAscentFierce.WipeForLoad();
        }

        internal static void BeforeWeatherRestore()
        {
            // A wipe that is still armed is taken now, so it lands before the weather restore
            // rather than after it.
            if (_wipeAt > 0) WipeNow();
        }

        // The marker goes with the first read, whoever decides first carries it.
        internal static bool? TakeWeatherExtreme(string key)
        {
            // Any read clears the marker, even a mismatched or expired one, so only the first read
            // can get it.
            string k = _xKey;
            _xKey = null;
            if (string.IsNullOrEmpty(k) || Time.unscaledTime > _xUntil || k != key) return null;
            return _xOn;
        }

        private static void Bind()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || Loading || !FinalAscentPlace.InRun()) return;
            string run = CurrentRun;
            if (run.Length == 0 || BoundOrigin(run) != null) return;
            // A run with no lineage yet is its own origin.
            Hashtable props = new Hashtable { { OriginKey, run + "|" + run } };
            SetRoom(props);
            Own(run, run);
        }

        // The link keeps what it wrote for itself, so it holds before the room echoes it back
        private static void Own(string run, string origin)
        {
            _ownRoom = PhotonNetwork.CurrentRoom?.Name;
            _ownRun = run;
            _ownOrigin = origin;
        }
        private static string _ownRoom, _ownRun, _ownOrigin;

        private static void Settle()
        {
            Pending load = _pending;
            if (!load.Restored)
            {
                // For two seconds after the load starts, the load is kept even if isLoading is not
                // yet set.
                if (!EsmLoading && Time.unscaledTime > load.StartedAt + 2f)
                {
                    Plugin.Log.LogInfo($"[FinalAscent] Save link: the load of '{load.File}' ended without restoring the run - nothing taken over.");
                    _pending = null;
                }
                return;
            }
            // ApplyBy is counted from the restore (set again in Restored), so the recorder gets
            // 120s to start.
            if (Time.unscaledTime > load.ApplyBy)
            {
                Plugin.Log.LogWarning($"[FinalAscent] Save link: '{load.File}' restored, but the run recording never started - nothing taken over.");
                _pending = null;
                return;
            }
            // This waits for a run id and, when recording, for the recorder to report Ready.
            if (RunManager.Instance == null || CurrentRun.Length == 0 || (FinalAscentApoClimb.Recording && !FinalAscentApoClimb.Ready)) return;
            // Cleared before Apply, so a throw inside Apply is never retried on every frame.
            _pending = null;
            Apply(load);
        }

        private static void Apply(Pending load)
        {
            string run = CurrentRun;
            Archived saved = load.Saved;
            // Same id is the same run straight away; otherwise the clock a notch back in
            // the same run counts as a load into it
            bool again = saved != null
                ? saved.runId == run
                : load.StartedIn == RunManager.Instance && load.TimerBefore >= load.Timer + 1;
            // Origin precedence: the archive's origin if it is 32 hex digits, then the one found
            // in the save files, then the lineage already bound to this run, and otherwise the run
            // starts its own lineage.
            string origin = saved != null && RunIdHex.IsMatch(saved.origin)
                ? saved.origin
                : RunIdHex.IsMatch(load.FileOrigin) ? load.FileOrigin : (again ? OriginFor(run) : run);
            Hashtable props = new Hashtable { { OriginKey, origin + "|" + run } };
            // The tallies travel with the save too, straight into the local mirrors and
            // the room -- null takes a key out again
            if (saved != null)
            {
                // Every tally key is written. A key missing from the archive goes to the room as
                // null, which removes it, so no tally from the pre-load state survives.
                foreach (string key in TallyKeys)
                {
                    int i = saved.tallyKeys.IndexOf(key);
                    // This guards against a value list that is shorter than the key list.
                    string value = i >= 0 && i < saved.tallyValues.Count ? saved.tallyValues[i] : null;
                    props[key] = value;
                    FinalAscentWeatherTally.Seed(key, value);
                }
            }

            string what = "nothing to take over";
            // The mark tells followers what happened. "take" and "takenew" mean the recording was
            // taken over; "cut" and "new" mean it was not. "take" and "cut" mean a load into the
            // same run.
            string mark = again ? "cut" : "new";
            if (FinalAscentApoClimb.Recording)
            {
                if (saved != null && !string.IsNullOrEmpty(saved.recording)
                    && FinalAscentApoClimb.TakeLoad(saved.recording, Session(saved.savedTicks)))
                {
                    what = "chronicle recording taken over";
                    mark = again ? "take" : "takenew";
                    FinalAscentApoStats.ResetForLoad();
                }
                else
                {
                    FinalAscentApoClimb.CutAfter(again ? load.Timer : -1);
                    what = again ? "no recording beside the save, the recording was cut back" : "no recording beside the save, recording starts here";
                }
            }
            FinalAscentApoClimb.Hold();
            FinalAscentApoRun.Reopen();
            // PhotonNetwork.Time makes every announcement differ from the last, even with the same
            // clock and mark, so Follow treats it as new. Both numbers use "R" with the invariant
            // culture, so Follow parses them the same way on any locale.
            string value2 = $"{PhotonNetwork.Time.ToString("R", CultureInfo.InvariantCulture)}|{load.Timer.ToString("R", CultureInfo.InvariantCulture)}|{mark}";
            props[LoadKey] = value2;
            SetRoom(props);
            Own(run, origin);
            // Follow on the master skips this value until the room echoes it back, so the master
            // doesn't cut its own recording a second time.
            _expected = value2;
            Plugin.Log.LogInfo($"{Tag} Save link: '{load.File}' restored at {load.Timer:0}s - {what}, lineage {origin}"
                + (saved != null ? ", tallies from the save" : "") + ".");
        }

        // The master's own announcement is remembered as expected and only marked seen
        // once the room echoes it; any other new value is followed locally.
        private static string _loadRoom, _expected;
        private static object _loadSeen;

        private static void Follow()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            object prop = Room(LoadKey);
            string room = PhotonNetwork.CurrentRoom.Name;
            // On entering a room, the value already there counts as seen, so a load announced
            // before joining is not replayed.
            if (_loadRoom != room)
            {
                _loadRoom = room;
                _loadSeen = prop;
                _expected = null;
                return;
            }
            if (_expected != null)
            {
                // While the master waits for its own echo, any other value change is passed over.
                if (Equals(prop, _expected)) { _loadSeen = prop; _expected = null; }
                return;
            }
            if (prop == null || Equals(prop, _loadSeen)) return;
            _loadSeen = prop;
            string[] parts = (prop as string ?? "").Split('|');
            double timer = -1;
            if (parts.Length >= 2) double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out timer);
            // An announcement without a mark counts as "new". Only "take" and "cut" cut back to
            // the announced clock; the others pass -1.
            string mark = parts.Length >= 3 ? parts[2] : "new";
            if (mark == "take" || mark == "takenew") FinalAscentApoStats.ResetForLoad();
            if (FinalAscentApoClimb.Recording)
            {
                FinalAscentApoClimb.CutAfter(mark == "take" || mark == "cut" ? timer : -1);
                FinalAscentApoClimb.Hold();
            }
        }

        // Only the master writes the room
        private static void SetRoom(Hashtable values)
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(values);
            }
        }

        private static int Session(long ticks)
        {
            // This is whole seconds since year 1, folded into the int range. For example,
            // 63,800,000,000 s gives 1,522,974,237.
            int s = (int)((ticks / TimeSpan.TicksPerSecond) % int.MaxValue);
            // The result is never 0 and never the current session; both of those fall back to 1.
            return s != 0 && s != FinalAscentStatsCarry.Session ? s : 1;
        }

        private static void Install()
        {
            try
            {
                // Without ExpeditionSaveManager this returns silently, and the link stays inert.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(EsmGuid, out var info) || info?.Instance == null) return;
                Type t = info.Instance.GetType();
                _esm = info.Instance;
                _esmLoading = AccessTools.Field(t, "isLoading");
                var capture = AccessTools.Method(t, "CaptureSnapshot", new[] { typeof(string) });
                var start = AccessTools.Method(t, "LoadSaveRoutineCore", new[] { typeof(string) });
                var restore = AccessTools.Method(t, "RestoreRunMetadata");
                // All three methods and the isLoading field are required; if any is missing,
                // nothing is patched.
                bool found = capture != null && start != null && restore != null && _esmLoading != null;
                if (found)
                {
                    _harmony = new Harmony("com.DortaTra.peak.truefinalascent.savelink");
                    _harmony.Patch(capture, postfix: new HarmonyMethod(typeof(FinalAscentSaveLink), nameof(Captured)));
                    _harmony.Patch(start, prefix: new HarmonyMethod(typeof(FinalAscentSaveLink), nameof(LoadStarted)));
                    _harmony.Patch(restore, postfix: new HarmonyMethod(typeof(FinalAscentSaveLink), nameof(Restored)));
                    var bridge = t.Assembly.GetType("TSave.TfaBridge");
                    var onApply = bridge != null ? AccessTools.Method(bridge, "ApplyApocalypseToRoom") : null;
                    // The bool return and the bool second parameter are checked because
                    // ApocalypseApplied reads __result and __args[1] as bools.
                    if (onApply != null && onApply.ReturnType == typeof(bool))
                    {
                        var ps = onApply.GetParameters();
                        if (ps.Length == 2 && ps[1].ParameterType == typeof(bool))
                        {
                            _harmony.Patch(onApply, postfix: new HarmonyMethod(typeof(FinalAscentSaveLink), nameof(ApocalypseApplied)));
                            _apoHooked = true;
                        }
                    }
                }
                Plugin.Log.LogInfo($"{Tag} Save link: ExpeditionSaveManager {info.Metadata?.Version} found - "
                    + (found ? "save, load and restore hooked" + (_apoHooked ? ", Apocalypse switch too." : ", Apocalypse switch not found.") : "a hook point is missing, saves are not linked."));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Save link: could not hook ExpeditionSaveManager ({e.Message}).");
            }
        }

        private static string Folder
        {
            get
            {
                string path = Path.Combine(FinalAscentStore.Folder, "SaveLink");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        // The archive is named by the save's own UTC ticks from its metadata, so both
        // files of a save are read back by that one number
        private static void Captured(object __result)
        {
            try
            {
                // The archive is only written when the snapshot carries a DateTime savedAtUtc,
                // since its ticks are the archive's only key.
                object meta = __result != null ? Traverse.Create(__result).Field("metadata").GetValue() : null;
                if (meta == null) return;
                object stamp = Traverse.Create(meta).Field("savedAtUtc").GetValue();
                if (!(stamp is DateTime at) || RunManager.Instance == null) return;
                string run = CurrentRun;
                var archived = new Archived
                {
                    savedTicks = at.Ticks,
                    runTimer = RunManager.Instance.TimeSinceRunStarted,
                    runId = run,
                    origin = OriginFor(run),
                    recording = FinalAscentApoClimb.Export() ?? "",
                    daily = !FinalAscentDaily.Running ? "off" : FinalAscentDaily.WithApocalypse ? "apo" : "on",
                    weather = FinalAscentWeather.Applied,
                    weatherX = FinalAscentWeather.AppliedExtreme
                };
                foreach (string key in TallyKeys)
                {
                    // APOAL comes from the harm ledger; the other tallies are copied from the
                    // room.
                    string value = key == "APOAL" ? FinalAscentWeatherHarm.LedgerForSave() : Room(key) as string;
                    // Absent tallies are not stored, so loading this archive later removes them
                    // from the room.
                    if (value != null) { archived.tallyKeys.Add(key); archived.tallyValues.Add(value); }
                }
                File.WriteAllText(Path.Combine(Folder, at.Ticks.ToString(CultureInfo.InvariantCulture) + ".json"), JsonUtility.ToJson(archived));
                // Pruning runs after every write.
                Prune();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Save link: recording not stored beside the save ({e.Message}).");
            }
        }

        private static void LoadStarted(string fullPath)
        {
            try
            {
                var load = new Pending
                {
                    File = Path.GetFileName(fullPath ?? ""),
                    StartedIn = RunManager.Instance,
                    StartedAt = Time.unscaledTime,
                    ApplyBy = Time.unscaledTime + ApplyWait
                };
                // Clock and recording both come from the archive keyed by their shared timestamp;
                // the save's own runTimeSeconds text is only the reading when no archive by that
                // name exists. The origin is read from the files only when there is no archive
                long stamp = SavedTicks(fullPath);
                // With no readable stamp, no archive is looked up.
                string beside = stamp > 0 ? Path.Combine(Folder, stamp.ToString(CultureInfo.InvariantCulture) + ".json") : null;
                load.Saved = beside != null && File.Exists(beside)
                    ? JsonUtility.FromJson<Archived>(File.ReadAllText(beside))
                    : null;
                // This is -1 when neither the archive nor the file gives a clock.
                load.Timer = load.Saved != null ? load.Saved.runTimer : SavedTimer(fullPath);
                // Apply's same-run test compares this clock from before the load.
                load.TimerBefore = RunManager.Instance != null ? RunManager.Instance.TimeSinceRunStarted : -1;
                load.FileOrigin = load.Saved == null ? FileOrigin(fullPath) : "";
                // What the run remembered about the retries is dropped before the restore runs
                FinalAscentWeatherTally.DropLocal();
                _pending = load;
                _xKey = load.Saved?.weather;
                _xOn = load.Saved != null && load.Saved.weatherX;
                _xUntil = Time.unscaledTime + MarkerLife;
                // A wipe armed by an earlier load is disarmed.
                _wipeAt = 0;
                // This runs inside the load's prefix, in the same frame as the bridge's Apocalypse
                // apply.
                AlignRoom(fullPath, load.Saved);
            }
            catch (Exception e)
            {
                // A failure here drops the load, so no restore is followed.
                _pending = null;
                Plugin.Log.LogWarning($"{Tag} Save link: load not followed ({e.Message}).");
            }
        }

        private static void Restored()
        {
            // Only the first restore of a pending load counts.
            if (_pending == null || _pending.Restored) return;
            _pending.Restored = true;
            _pending.ApplyBy = Time.unscaledTime + ApplyWait;
            // The clock actually restored replaces the one read from the archive or file.
            if (RunManager.Instance != null) _pending.Timer = RunManager.Instance.TimeSinceRunStarted;
            Plugin.Log.LogInfo($"{Tag} Save link: '{_pending.File}' restored the run clock ({_pending.Timer:0}s, recording "
                + (_pending.Saved != null ? "found" : "none") + ").");
            _xUntil = Time.unscaledTime + MarkerLife;
            // Followers only get the chronicle through the room
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            // A save loaded into a daily map restores its clock and characters, so the run
            // is marked here, where the file already proves it.
            if (FinalAscentDaily.Running)
            {
                FinalAscentAllowList.MarkStart(true);
                _loadedDaily = RunManager.Instance;
                Plugin.Log.LogInfo($"{Tag} Save link: daily map run marked unranked - a save was loaded into it.");
            }
            // a load into the run it started in drops the accumulated weather cycle, and
            // the wipe is armed instead of taken right here
            if (_pending.StartedIn != null && _pending.StartedIn == RunManager.Instance)
            {
                FinalAscentWeatherCycle.Discard();
                // The wipe is delayed by WipeDelay. BeforeWeatherRestore takes it sooner if the
                // weather restore comes first.
                _wipeAt = Time.unscaledTime + WipeDelay;
            }
        }

        // Marks the frame in which the bridge applied the save's Apocalypse state to the room
        private static void ApocalypseApplied(object[] __args, bool __result)
        {
            // Only a successful apply with a bool switch is recorded.
            if (__result && __args != null && __args.Length > 1 && __args[1] is bool on)
            {
                _apoFrame = Time.frameCount;
                _apoOn = on;
            }
        }

        private static void AlignRoom(string fullPath, Archived saved)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            // The bridge's postfix must have fired earlier in this same frame for its switch value
            // to count.
            bool hooked = _apoFrame == Time.frameCount;   // the bridge applied the Apocalypse switch this frame
            // When the bridge is hooked but did not fire this frame, the room is left as it is.
            if (_apoHooked && !hooked) return;
            string text = Text(fullPath + ".tfa");
            // an old save's recipe dies with its archive, the file itself may still name the daily flag
            bool? d = saved?.daily switch { "off" => false, "on" or "apo" => true, _ => null };
            Match m = RecipeDaily.Match(text);
            if (d == null && m.Success) d = m.Groups[1].Value == "true";
            string daily = saved?.daily ?? "";
            // Apocalypse precedence: the bridge's value from this frame, then the archive's daily
            // flag, then the FAdapo entry in the sidecar file.
            bool apo = hooked ? _apoOn : daily.Length > 0 ? daily == "apo" : DailyApoEntry.IsMatch(text);
            Hashtable props = new Hashtable();
            // the daily switch is part of the run state, so a restored file rewrites it
            if (d == true)
            {
                // This is written only for a daily map. Null removes the key when the save had no
                // Apocalypse.
                props["FAdapo"] = apo ? true : null;
            }
            // a save that recorded the permanent weather without its EX entry clears EX
            string chronicle = hooked && !_apoOn ? "" : text.Length > 0 ? text : Text(fullPath);
            if (PermaEntry.IsMatch(chronicle) && !PermaXEntry.IsMatch(chronicle))
            {
                props["APOPX"] = false;
            }
            if (props.Count > 0)
            {
                SetRoom(props);
                Plugin.Log.LogInfo($"{Tag} Save link: room aligned to the save -"
                    + (props.ContainsKey("FAdapo") ? $" daily map {(apo ? "with" : "without")} Apocalypse" : "")
                    + (props.ContainsKey("APOPX") ? " perma weather normal (saved before its EX switch)" : "") + ".");
            }
        }

        private static string Text(string path)
        {
            // A missing path or a read error both give "".
            try { return !string.IsNullOrEmpty(path) && File.Exists(path) ? File.ReadAllText(path) : ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// This captures the 32-digit origin before the bar of a stored APOor entry, the same
        /// "origin|run" shape.
        /// </summary>
        private static readonly Regex OriginEntry = new Regex("\"k\"\\s*:\\s*\"APOor\"\\s*,\\s*\"t\"\\s*:\\s*\"s\"\\s*,\\s*\"v\"\\s*:\\s*\"([0-9a-f]{32})\\|");

        private static readonly Regex RecipeDaily = new Regex("\"daily\"\\s*:\\s*(true|false)");
        private static readonly Regex DailyApoEntry = new Regex("\"k\"\\s*:\\s*\"FAdapo\"\\s*,\\s*\"t\"\\s*:\\s*\"b\"\\s*,\\s*\"v\"\\s*:\\s*\"1\"");
        private static readonly Regex PermaEntry = new Regex("\"k\"\\s*:\\s*\"APOP\"");
        private static readonly Regex PermaXEntry = new Regex("\"k\"\\s*:\\s*\"APOPX\"");

        private static long SavedTicks(string fullPath)
        {
            Match m = SavedAt.Match(Head(fullPath));
            return m.Success && DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime t)
                ? t.Ticks : 0;
        }

        private static string FileOrigin(string fullPath)
        {
            try
            {
                // The .tfa sidecar is searched before the save itself.
                foreach (string file in new[] { fullPath + ".tfa", fullPath })
                {
                    if (string.IsNullOrEmpty(file) || !File.Exists(file)) continue;
                    Match m = OriginEntry.Match(File.ReadAllText(file));
                    if (m.Success) return m.Groups[1].Value;
                }
            }
            catch (Exception) { }
            return "";
        }

        private static double SavedTimer(string fullPath)
        {
            Match m = Regex.Match(Head(fullPath), "\"runTimeSeconds\"\\s*:\\s*([0-9.eE+-]+)");
            return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double t) ? t : -1;
        }

        // All that is wanted is up here; the snapshot behind the metadata is never read
        private static string Head(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return "";
            using (var reader = new StreamReader(fullPath))
            {
                // Only the first 16384 characters are read. A field past that reads as missing, so
                // the ticks come back as 0 and the timer as -1.
                char[] buf = new char[16384];
                int n = reader.Read(buf, 0, buf.Length);
                return new string(buf, 0, n);
            }
        }

        private static void Prune()
        {
            var files = new List<FileInfo>(new DirectoryInfo(Folder).GetFiles("*.json"));
            // Newest first, so the index counts the files that are kept.
            files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            DateTime cutoff = DateTime.UtcNow.AddDays(-KeepDays);
            for (int i = 0; i < files.Count; i++)
            {
                if (i < MostArchived && files[i].LastWriteTimeUtc >= cutoff) continue;
                files[i].Delete();
            }
        }
    }
}

/*
 * Keeps a JSON memo file next to the game's quicksave so that a continued run can restore the
 * mod's room custom properties and show a summary on the Continue button. After each quicksave,
 * Written snapshots selected room properties and the run's position into a Record. When Continue
 * is clicked, Arm accepts that memo only if its run id and timer match the quicksave. IntoRoom
 * then merges the stored values into the host's room options and marks the room with RestoredKey,
 * which later master-only steps check. FinalAscentLostRun moves the quicksave and memo aside while
 * every player is down, and deletes the moved copies if the run is left or ends that way. The
 * remaining patches guard a tracker list and a statue read during save creation, and lift the
 * reconnect position limits during a Final Ascent run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentContinue
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Name of the memo file, resolved through FinalAscentStore.State into FilePath.
        /// </summary>
        private const string FileName = "continue.json";

        /// <summary>
        /// Memo accepted by Arm for the pending continue, or null when none matched or after
        /// Disarm; IntoRoom reads it while the host builds room options.
        /// </summary>
        private static Record _armed;
        // Room value present at join ==> the master merged our lobby keys in.
        internal const string RestoredKey = "FAq";
        /// <summary>
        /// Set by Arm even when no memo matched, and cleared by Disarm or by Arrived once the local
        /// character is inside the run.
        /// </summary>
        internal static bool Restoring { get; private set; }

        /// <summary>
        /// Run id that _stageHint belongs to; Snapshot uses the hint only while this still equals
        /// the run being saved, so a hint from an earlier run is ignored.
        /// </summary>
        private static string _stageHintRun;
        /// <summary>
        /// Highest stage key passed to SaveStage for that run; -1 means none yet.
        /// </summary>
        private static int _stageHint = -1;

        internal static bool RoomRestored
        {
            get
            {
                // Checks each link from InRoom down to the property table, so outside a room this
                // reads false instead of throwing.
                return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RestoredKey);
            }
        }

        /// <summary>
        /// Keys with a mod prefix that are never written to or restored from the memo; RestoredKey
        /// is among them, so a restored room does not carry its mark into the next memo.
        /// </summary>
        private static readonly HashSet<string> Fleeting = new HashSet<string>
        {
            "FAmap", "FAbau", "FAq", "FAdk", "FAdur", "FAdmx", "FAls", "APOls", "FAbx",
            "FAsmH", "FAsmW", "APOCP", "APOCU", "APOT0", "APOW", "APOWU", "APOCK", "APOWN",
            "APOWS", "APOWT", "APOVA", "APOVO", "APOAVS", "APOFL", "APOFLN", "APOCM", "APOSD",
            "APOWP", "APOWQ", "APOWM", "APOWO", "APOGV", "APOGM", "APOSZ", "APOSZE", "APOSZN",
            "APOIC", "APOIS", "APOSR", "APOTR", "APOKB", "APOKBD", "APOKBN",
            "FAng", "FAnt", "FAns", "FAxq", "FArp", "FArh", "FArt",
        };

        /// <summary>
        /// Whole families of keys excluded by prefix, checked after the exact-name set.
        /// </summary>
        private static readonly string[] FleetingPrefixes = { "FA_R", "APOJ", "FAdc", "FAlg" };

        /// <summary>
        /// Accepts only keys starting with FA or APO that are neither in Fleeting nor start with a
        /// FleetingPrefixes entry; null and empty keys give false. Example: "FAe" passes, "FAdc1"
        /// fails on its prefix, "FAq" fails on the set.
        /// </summary>
        private static bool Keeps(string key)
        {
            if (string.IsNullOrEmpty(key) || !(key.StartsWith("FA") || key.StartsWith("APO")) || Fleeting.Contains(key))
                return false;
            foreach (string p in FleetingPrefixes)
                if (key.StartsWith(p))
                    return false;
            return true;
        }

        /// <summary>
        /// Appends one entry across the three parallel lists; they must grow together for Entries
        /// to pair them by index.
        /// </summary>
        private static void Put(Record record, Entry entry)
        {
            record.roomKeys.Add(entry.k);
            record.roomTypes.Add(entry.t);
            record.roomValues.Add(entry.v);
        }

        private static IEnumerable<Entry> Entries(Record record)
        {
            // Pairs by index only up to the shortest list, so a truncated or hand-edited memo
            // drops trailing items instead of throwing.
            int n = Mathf.Min(record.roomKeys.Count, Mathf.Min(record.roomTypes.Count, record.roomValues.Count));
            for (int i = 0; i < n; i++)
                yield return new Entry { k = record.roomKeys[i], t = record.roomTypes[i], v = record.roomValues[i] };
        }

        private static string FilePath => FinalAscentStore.State(FileName);

        /// <summary>
        /// Runs after every quicksave through the SaveNow postfix, and is skipped without a
        /// RunManager or while a daily run is going. Any failure is only logged, so the quicksave
        /// itself is not affected.
        /// </summary>
        internal static void Written()
        {
            try
            {
                if (RunManager.Instance == null || FinalAscentDaily.Running)
                    return;
                // runId and runTimer are the two values Matching later compares against the
                // quicksave to decide whether this memo belongs to it.
                Record record = new Record
                {
                    mod = "3.0.4",
                    runId = RunManager.Instance.RunId.ToString(),
                    runTimer = RunManager.Instance.TimeSinceRunStarted,
                    finalAscent = FinalAscent.Active,
                    grade = Ascents.currentAscent,
                    saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                };
                if (PhotonNetwork.PlayerList != null)
                    foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
                        if (p != null && !string.IsNullOrEmpty(p.NickName))
                            record.players.Add(p.NickName);

                // Snapshot must run before Where, because Where reads record.stage, which Snapshot
                // sets for a Final Ascent run.
                Snapshot(record);
                Where(record);
                // The full JSON goes to a .tmp file first and only then replaces the old memo, so
                // a failed write leaves the previous memo in place rather than a partial file.
                string tmp = FilePath + ".tmp";
                System.IO.File.WriteAllText(tmp, JsonUtility.ToJson(record));
                if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath);
                System.IO.File.Move(tmp, FilePath);
                KeepCarry(record.runId);
                Plugin.Log.LogInfo(Tag + " Save supplemented: " + (record.finalAscent ? "Final Ascent, stage " + record.stage : "normal run") +
                    ", " + string.Format("{0} room values.", record.roomKeys.Count));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Memo file for the save not written: " + e.Message);
            }
        }

        /// <summary>
        /// Collects kept keys from the live room properties, then always adds FAe and APOAL, even
        /// outside a room. APOAL's value comes from FinalAscentWeatherHarm.LedgerForSave rather
        /// than the room; every other key is looked up in the live table, and values that Pack
        /// cannot encode are dropped.
        /// </summary>
        private static void Snapshot(Record record)
        {
            Hashtable live = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.CustomProperties : null;
            List<string> order = new List<string>();
            if (live != null)
                foreach (object k in live.Keys)
                {
                    // A key that is not a string becomes null here, which Keeps rejects.
                    string key = k as string;
                    if (Keeps(key))
                        order.Add(key);
                }
            foreach (string key in new[] { "FAe", "APOAL" })
                if (!order.Contains(key))
                    order.Add(key);

            foreach (string key in order)
            {
                object value = null;
                if (key == "APOAL")
                    value = FinalAscentWeatherHarm.LedgerForSave();
                else if (live != null)
                    live.TryGetValue(key, out value);

                // For a Final Ascent run the stage is the highest of the room value (when it is an
                // int), this run's SaveStage hint and the current stage's key; a failing
                // current-stage lookup is ignored. Example: room 2, hint 3, current key 3 gives 3.
                // If all are below zero, stage stays -1 and no FAe entry is written.
                if (key == "FAe" && record.finalAscent)
                {
                    int key2 = value is int ? (int)value : -1;
                    if (_stageHintRun == record.runId) key2 = Mathf.Max(key2, _stageHint);
                    try { key2 = Mathf.Max(key2, FinalAscentSegments.KeyOf(FinalAscentSegments.CurrentStage)); }
                    catch (Exception) { }
                    record.stage = key2;
                    value = key2 >= 0 ? (object)key2 : null;
                }
                Entry entry = Pack(key, value);
                if (entry != null)
                    Put(record, entry);
            }
        }

        /// <summary>
        /// Fills the readable position that Compose shows. In a Final Ascent run it counts every
        /// stage and takes the 1-based position and type of the last stage, in iteration order,
        /// whose key is at most record.stage. Example: keys 0, 1, 2 with stage 1 give stageNumber 2
        /// of stageCount 3. Otherwise it records the biome of the current map segment, falling back
        /// to the segment's name. Any exception leaves the remaining fields unset.
        /// </summary>
        private static void Where(Record record)
        {
            try
            {
                if (record.finalAscent)
                {
                    int at = 0;
                    foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
                    {
                        record.stageCount++;
                        if (FinalAscentSegments.KeyOf(stage) <= record.stage)
                        {
                            at = record.stageCount;
                            record.stageName = stage.Type.ToString();
                        }
                    }
                    // With stage -1 no key matches, so stageNumber stays 0 and Compose leaves out
                    // the stage line.
                    record.stageNumber = at;
                }
                else
                {
                    MapHandler map = Zorro.Core.Singleton<MapHandler>.Instance;
                    if (map != null)
                    {
                        Biome biome = map.segments[(int)MapHandler.CurrentSegmentNumber].segmentParent.GetComponentInParent<Biome>(true);
                        record.reached = biome != null ? biome.biomeType.ToString() : map.GetCurrentSegment().ToString();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Encodes a value as a one-letter type tag plus invariant-culture text; floats use the
        /// round-trip format so Unpack gets back the same value. Any other type, or null, gives
        /// null, and the key is skipped.
        /// </summary>
        private static Entry Pack(string key, object value)
        {
            if (value is bool b) return new Entry { k = key, t = "b", v = b ? "1" : "0" };
            if (value is int i) return new Entry { k = key, t = "i", v = i.ToString(CultureInfo.InvariantCulture) };
            if (value is float f) return new Entry { k = key, t = "f", v = f.ToString("R", CultureInfo.InvariantCulture) };
            if (value is string s) return new Entry { k = key, t = "s", v = s };
            return null;
        }

        /// <summary>
        /// Reverses Pack. An unparsable number or an unknown tag gives null, which IntoRoom skips;
        /// a null string becomes empty.
        /// </summary>
        private static object Unpack(Entry entry)
        {
            switch (entry.t)
            {
                case "b": return entry.v == "1";
                case "i": return int.TryParse(entry.v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int int32) ? (object)int32 : null;
                case "f": return float.TryParse(entry.v, NumberStyles.Float, CultureInfo.InvariantCulture, out float single) ? (object)single : null;
                case "s": return entry.v ?? "";
                default: return null;
            }
        }

        /// <summary>
        /// Records the stage key as a hint for Snapshot and forces a quicksave. It is skipped while
        /// the game is still using loaded save data, while FinalAscentLostRun holds the save aside,
        /// or without a RunManager. The hint resets when the run id changes and only rises within
        /// one run.
        /// </summary>
        internal static void SaveStage(int key)
        {
            if (Peak.Quicksave.ShouldUseSaveData || FinalAscentLostRun.Held || RunManager.Instance == null) return;
            string run = RunManager.Instance.RunId.ToString();
            if (_stageHintRun != run) { _stageHintRun = run; _stageHint = -1; }
            _stageHint = Mathf.Max(_stageHint, key);
            try
            {
                // SaveNow triggers Written through its postfix, so the hint set above is already
                // in place when the memo is snapshotted.
                Peak.Quicksave.SaveNow();
                if (GUIManager.instance != null) GUIManager.instance.Quicksave();
            }
            catch (Exception e) { Plugin.Log.LogWarning(Tag + " Save at the stage fire not written: " + e.Message); }
        }

        /// <summary>
        /// Called on the Continue click. It resets Final Ascent state first so nothing from the
        /// last session mixes into the restore, then takes the memo only if it matches the
        /// quicksave.
        /// </summary>
        internal static void Arm()
        {
            FinalAscent.Active = false;
            FinalAscentRoom.ForgetLocal();
            FinalAscentJumpGate.Reset();
            _armed = Matching();
            Restoring = true;
            if (_armed == null)
            {
                Plugin.Log.LogInfo(Tag + " Continue: no matching memo file - using vanilla's save only.");
                return;
            }
            Plugin.Log.LogInfo(Tag + " Continue: " + (_armed.finalAscent ? "Final Ascent, stage " + _armed.stage : "normal run") + " " +
                string.Format("with {0} room values (saved {1}, version {2}).", _armed.roomKeys.Count, _armed.saved, _armed.mod));
        }

        internal static void Disarm()
        {
            // Drops the memo and ends the restore phase together, so IntoRoom has nothing to merge
            // afterwards.
            _armed = null;
            Restoring = false;
        }

        /// <summary>
        /// Called each frame from FinalAscentLostRun.Update; ends the restore phase once the local
        /// character exists inside the run.
        /// </summary>
        internal static void Arrived()
        {
            if (Restoring && Character.localCharacter != null && FinalAscentPlace.InRun())
                Restoring = false;
        }

        /// <summary>
        /// Returns the memo only when both it and the quicksave exist and they agree on run id and
        /// on the timer within 0.5 s; the save's timer is read by reflection. Any read failure
        /// counts as no match.
        /// </summary>
        private static Record Matching()
        {
            Record record = Load();
            if (record == null || !Peak.Quicksave.Exists)
                return null;
            try
            {
                Peak.Quicksave.RunProgress progress = Peak.Quicksave.SavedRun;
                float time = Field<float>(progress, "runTimer");
                // 0.5 s is well above float serialization error on any real run and well
                // below the gap between two different saves.
                if (record.runId != progress.runId || Mathf.Abs(record.runTimer - time) > 0.5f)
                {
                    Plugin.Log.LogInfo(Tag + " Memo file belongs to a different save - it does not apply.");
                    return null;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Tag + " Save not readable (" + e.Message + ").");
                return null;
            }
            return record;
        }

        private static Record Load()
        {
            // A missing or unparsable file gives null rather than an exception.
            try { return System.IO.File.Exists(FilePath) ? JsonUtility.FromJson<Record>(System.IO.File.ReadAllText(FilePath)) : null; }
            catch (Exception) { return null; }
        }

        internal static void Drop()
        {
            try { if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath); }
            catch (Exception e) { Plugin.Log.LogWarning(Tag + " Memo file not deleted: " + e.Message); }
        }

        /// <summary>
        /// Exposes the memo path so FinalAscentLostRun can move the memo together with the
        /// quicksave.
        /// </summary>
        internal static string SideFile => FilePath;

        /// <summary>
        /// Reads a field by name through AccessTools, so non-public fields work too; a missing
        /// field gives default(T), and a value of another type makes the cast throw.
        /// </summary>
        private static T Field<T>(object boxed, string name)
        {
            System.Reflection.FieldInfo f = AccessTools.Field(boxed.GetType(), name);
            return f != null ? (T)f.GetValue(boxed) : default;
        }

        /// <summary>
        /// Postfix on the host's room options, acting only with an armed memo while the game uses
        /// save data. Each stored entry that still passes Keeps and decodes is copied into the
        /// custom room properties, overwriting keys of the same name. RestoredKey is then set to
        /// the saved stage, which may be -1, so RoomRestored reads true in the new room.
        /// </summary>
        internal static void IntoRoom(RoomOptions options)
        {
            if (_armed == null || !Peak.Quicksave.ShouldUseSaveData || options == null) return;
            Hashtable props = options.CustomRoomProperties ?? new Hashtable();
            foreach (Entry entry in Entries(_armed))
            {
                // Keeps is checked again here, so a key that no longer passes it is not restored
                // even if the memo holds it.
                object value = Keeps(entry.k) ? Unpack(entry) : null;
                if (value != null) props[entry.k] = value;
            }
            props[RestoredKey] = _armed.stage;
            options.CustomRoomProperties = props;
            FinalAscentCustomRun.Restore(props);
            Plugin.Log.LogInfo(string.Format("{0} Continue: new room starts with {1} values from the save.", Tag, props.Count));
        }

        /// <summary>
        /// Master only, in a restored room using save data: hands the saved biome segment to
        /// FinalAscentJumpGate.Stash, and only logs if reading it fails.
        /// </summary>
        internal static void BeforeReplay()
        {
            if (!Peak.Quicksave.ShouldUseSaveData || !RoomRestored || !PhotonNetwork.IsMasterClient) return;
            try { FinalAscentJumpGate.Stash(Field<Segment>(Peak.Quicksave.SavedRun, "biomeReached")); }
            catch (Exception e) { Plugin.Log.LogWarning(Tag + " Continue: saved segment not readable (" + e.Message + ")."); }
        }

        /// <summary>
        /// Master only, in a restored room and for a non-negative stage: lights that stage's entry
        /// fire with LightWithoutReveal unless it is already lit.
        /// </summary>
        internal static void LightEntry(int stage)
        {
            if (!RoomRestored || !PhotonNetwork.IsMasterClient || stage < 0) return;
            try
            {
                Campfire fire = FinalAscentSegments.EntryFireOfStage(stage);
                if (fire == null || fire.state == Campfire.FireState.Lit) return;
                fire.LightWithoutReveal();
                Plugin.Log.LogInfo(Tag + " Continue: entry fire '" + fire.name + "' lit.");
            }
            catch (Exception e) { Plugin.Log.LogWarning(Tag + " Continue: entry fire not lit (" + e.Message + ")."); }
        }

        /// <summary>
        /// Cache for Describe: the composed text and the memo's last-write time it was built for,
        /// with DateTime.MinValue when no memo file exists.
        /// </summary>
        private static string _told;
        private static DateTime _toldFor;

        /// <summary>
        /// Recomposes only when the memo's write time changes, so repeated tooltip reads do not
        /// reload the files; the cache key is the memo's timestamp alone.
        /// </summary>
        internal static string Describe()
        {
            DateTime now = System.IO.File.Exists(FilePath) ? System.IO.File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
            if (_told != null && now == _toldFor)
                return _told;
            _toldFor = now;
            _told = Compose();
            return _told;
        }

        /// <summary>
        /// True when the memo carries a non-empty FAcr value; Compose then shows the custom label
        /// instead of the grade's title.
        /// </summary>
        private static bool Custom(Record record)
        {
            foreach (Entry entry in Entries(record))
                if (entry.k == "FAcr" && !string.IsNullOrEmpty(entry.v))
                    return true;
            return false;
        }

        /// <summary>
        /// Builds the multi-line Continue text and returns an empty string when no quicksave
        /// exists. A matching Final Ascent memo gives the Final Ascent heading, difficulty and
        /// stage. Otherwise it gives the normal heading with the save's ascent and the reached
        /// place, preferring the memo's biome over the saved segment name. Then come the apocalypse
        /// summary (memo only), day and run time, players, an offline note, the save time, and a
        /// version line when the memo's mod differs.
        /// </summary>
        private static string Compose()
        {
            if (!Peak.Quicksave.Exists)
                return "";
            Peak.Quicksave.RunProgress run = Peak.Quicksave.SavedRun;
            int ascent = Field<int>(run, "ascent");
            Record record = Matching();
            StringBuilder sb = new StringBuilder();

            if (record != null && record.finalAscent)
            {
                sb.Append(FinalAscentText.Get("continue.fa"));
                sb.Append('\n').Append(Line("continue.difficulty", Custom(record) ? FinalAscentText.Get("ascent.custom") : FinalAscentDifficulty.TitleOf(record.grade)));
                if (record.stageNumber > 0)
                    sb.Append('\n').Append(Line("continue.stage", record.stageNumber, record.stageCount, FinalAscentText.Get("biome." + record.stageName)));
            }
            else
            {
                sb.Append(FinalAscentText.Get("continue.normal"));
                sb.Append('\n').Append(Line("continue.difficulty", FinalAscentDifficulty.TitleOf(ascent)));
                string place = record != null && !string.IsNullOrEmpty(record.reached) ? FinalAscentText.Get("biome." + record.reached) : Field<Segment>(run, "biomeReached").ToString();
                sb.Append('\n').Append(Line("continue.reached", place));
            }
            if (record != null)
                sb.Append('\n').Append(Apocalypse(record));
            int day = Field<int>(run, "day");
            // Hours come from TotalHours so that runs longer than a day do not wrap, and a
            // negative timer counts as zero; example: 3725 s prints 1:02:05.
            TimeSpan walked = TimeSpan.FromSeconds(Mathf.Max(0f, Field<float>(run, "runTimer")));
            sb.Append('\n').Append(Line("continue.day", day,
                ((int)walked.TotalHours).ToString(CultureInfo.InvariantCulture) + walked.ToString(@"\:mm\:ss")));
            if (record != null && record.players.Count > 0)
                sb.Append('\n').Append(Line("continue.players", string.Join(", ", record.players)));
            if (run.LobbyType == Peak.Quicksave.LobbyMode.PlayOffline)
                sb.Append('\n').Append(FinalAscentText.Get("continue.offline"));
            if (record != null)
            {
                sb.Append('\n').Append(Line("continue.saved", record.saved));
                if (record.mod != "3.0.4")
                    sb.Append('\n').Append(Line("continue.version", record.mod));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decodes every entry into a dictionary, where the last duplicate key wins. Without a true
        /// APO value the off text is returned, and the level defaults to 2 when APOL is missing or
        /// not an int.
        /// </summary>
        private static string Apocalypse(Record record)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (Entry e in Entries(record)) values[e.k] = Unpack(e);
            if (!values.TryGetValue("APO", out object on) || !(on is bool) || !(bool)on)
                return FinalAscentText.Get("continue.apo.off");
            int level = values.TryGetValue("APOL", out object l) && l is int ? (int)l : 2;
            string text = FinalAscentText.Get("apo.level." + ((ApoLevel)level).ToString().ToLowerInvariant());
            if (values.TryGetValue("APOM", out object man) && man is bool && (bool)man)
                text += ", " + FinalAscentText.Get("continue.apo.manual");
            int destinations = 0;
            // APOB is read as ';'-separated name=count pairs whose counts are summed; example:
            // "a=2;b=3" gives 5, while parts with nothing before '=' or a count that is not an
            // integer are skipped.
            if (values.TryGetValue("APOB", out object bal) && bal is string)
            {
                foreach (string part in ((string)bal).Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0 && int.TryParse(part.Substring(eq + 1), out int left))
                        destinations += left;
                }
            }
            return Line("continue.apo", text, destinations);
        }

        // String.Format throws on a placeholder the translation does not carry; a menu line
        // falling back to the bare text is acceptable where the menu going blank is not.
        private static string Line(string key, params object[] values)
        {
            try { return string.Format(FinalAscentText.Get(key), values); }
            catch (FormatException) { return FinalAscentText.Get(key); }
        }

        /// <summary>
        /// One stored room value: key, type tag from Pack, and text; it is a class with public
        /// fields so JsonUtility can serialize it inside Record's lists.
        /// </summary>
        [Serializable]
        private sealed class Entry
        {
            public string k;
            public string t;
            public string v;
        }

        /// <summary>
        /// JSON body of the memo. stage is -1 until Snapshot finds one, format is written as 1 and
        /// not read here, and the three room lists are parallel by index.
        /// </summary>
        [Serializable]
        private sealed class Record
        {
            public string mod;
            public string runId;
            public float runTimer;
            public bool finalAscent;
            public string stageName;
            public int stageNumber;
            public int stageCount;
            public string reached;
            public int grade;
            public string saved;
            public int format = 1;
            public int stage = -1;
            public List<string> players = new List<string>();
            public List<string> roomKeys = new List<string>();
            public List<string> roomTypes = new List<string>();
            public List<string> roomValues = new List<string>();
        }
    }

    /// <summary>
    /// Every SaveNow, including those that SaveStage forces, refreshes the memo afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Peak.Quicksave), nameof(Peak.Quicksave.SaveNow))]
    internal static class FinalAscentContinueSavePatch
    {
        private static void Postfix() { FinalAscentContinue.Written(); }
    }

    [HarmonyPatch(typeof(MainMenuMainPage), "ContinueFromQuicksaveClicked")]
    internal static class FinalAscentContinueArmPatch
    {
        private static void Prefix()
        {
            // Arms only when the click does not come while a room is already being entered.
            if (!Peak.Network.NetworkingUtilities.EnteringRoom)
                FinalAscentContinue.Arm();
        }
    }

    [HarmonyPatch(typeof(Peak.Network.NetworkingUtilities), "HostRoomOptions")]
    internal static class FinalAscentContinueRoomPatch
    {
        /// <summary>
        /// Merges the armed memo into the options the host method returns.
        /// </summary>
        private static void Postfix(RoomOptions __result) { FinalAscentContinue.IntoRoom(__result); }
    }

    [HarmonyPatch(typeof(Peak.Quicksave), "LoadSavedGameScene")]
    internal static class FinalAscentContinueLoadPatch
    {
        private static void Postfix() { FinalAscentDifficulty.Announce(Ascents.currentAscent); }
    }

    [HarmonyPatch(typeof(MainMenuMainPage), "SetUpContinueButton")]
    internal static class FinalAscentContinueTipPatch
    {
        private static void Postfix(MainMenuMainPage __instance)
        {
            // The button is read from a private field by name, and the tip is attached only if it
            // is found.
            Button button = Traverse.Create(__instance).Field("m_continueButton").GetValue<Button>();
            if (button != null)
                FinalAscentTip.Attach(button.gameObject, FinalAscentContinue.Describe);
        }
    }

    // While nobody is standing the save is moved aside, so quitting then does not leave a
    // lost run on the Continue offer; it is put back once someone is up again.
    internal sealed class FinalAscentLostRun : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        private const string HeldSuffix = ".tfa-held";
        /// <summary>
        /// Settle is the seconds in a run before checks begin; Recover is the seconds someone must
        /// be up before the save is put back, counted in 0.25 s steps, so six checks.
        /// </summary>
        private const float Settle = 5f;
        private const float Recover = 1.5f;

        /// <summary>
        /// _upFor sums up-time since the last all-down check, _next throttles checks to every 0.25
        /// s of unscaled time, and _seen marks when the current in-run stretch began, or -1 outside
        /// one.
        /// </summary>
        private float _upFor;
        private float _next;
        private float _seen = -1f;

        internal static bool Held { get; private set; }
        private static string SavePath => System.IO.Path.Combine(Application.persistentDataPath, "quicksave.peak");

        internal static void Install(GameObject host)
        {
            if (host.GetComponent<FinalAscentLostRun>() == null)
                host.AddComponent<FinalAscentLostRun>();
        }

        /// <summary>
        /// At startup, held copies left by a session that quit while holding are deleted, and with
        /// no quicksave the memo is dropped too, so it cannot outlive its save.
        /// </summary>
        private void Start()
        {
            if (Discard())
                Plugin.Log.LogInfo(Tag + " Save of a lost run discarded (quit when nobody was standing).");
            if (!System.IO.File.Exists(SavePath))
                FinalAscentContinue.Drop();
        }

        /// <summary>
        /// Leaving the run while holding discards the held copies. Checks pause outside a run or
        /// while save data is still in use, which also restarts the settle wait. After Settle
        /// seconds, all players down holds the files; while holding, Recover seconds of someone up
        /// releases them.
        /// </summary>
        private void Update()
        {
            FinalAscentContinue.Arrived();
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            if (Held && !FinalAscentPlace.InRun())
            {
                Held = false;
                Discard();
                Plugin.Log.LogInfo(Tag + " Left the run when nobody was standing - save discarded.");
            }
            if (Character.localCharacter == null || !FinalAscentPlace.InRun() || Peak.Quicksave.ShouldUseSaveData)
            {
                _seen = -1f;
                return;
            }
            if (_seen < 0f)
                _seen = Time.unscaledTime;
            if (Time.unscaledTime - _seen < Settle)
                return;
            if (AllDown())
            {
                _upFor = 0f;
                if (!Held) Hold();
                return;
            }
            if (!Held)
                return;
            // Counted per check rather than per frame, which is why the step equals the 0.25 s
            // throttle.
            _upFor += 0.25f;
            if (_upFor >= Recover)
                Release();
        }

        /// <summary>
        /// Skips null, bot and data-less characters; any remaining one that is not dead or passed
        /// out means not all down. With no counted players it returns false, so an empty list never
        /// holds the save.
        /// </summary>
        private static bool AllDown()
        {
            int players = 0;
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null || character.isBot || character.data == null)
                    continue;
                players++;
                if (!character.data.dead && !character.data.passedOut && !character.data.fullyPassedOut)
                    return false;
            }
            return players > 0;
        }

        /// <summary>
        /// Moves both the quicksave and the memo aside under the held suffix.
        /// </summary>
        private static void Hold()
        {
            Held = true;
            Move(SavePath, SavePath + HeldSuffix);
            Move(FinalAscentContinue.SideFile, FinalAscentContinue.SideFile + HeldSuffix);
            Plugin.Log.LogInfo(Tag + " Nobody is standing - save set aside until someone wakes up.");
        }

        /// <summary>
        /// Moves both files back; a missing held copy is simply skipped by Move.
        /// </summary>
        private static void Release()
        {
            Held = false;
            Move(SavePath + HeldSuffix, SavePath);
            Move(FinalAscentContinue.SideFile + HeldSuffix, FinalAscentContinue.SideFile);
            Plugin.Log.LogInfo(Tag + " Someone is standing again - save put back.");
        }

        /// <summary>
        /// On game end the held copies and the live memo are deleted; the live quicksave is not
        /// touched here.
        /// </summary>
        internal static void Ended()
        {
            Held = false;
            Discard();
            FinalAscentContinue.Drop();
        }

        /// <summary>
        /// Returns whether any file was deleted; errors are logged per file, so the second file is
        /// still tried.
        /// </summary>
        private static bool Discard()
        {
            bool any = false;
            foreach (string file in new[] { SavePath + HeldSuffix, FinalAscentContinue.SideFile + HeldSuffix })
                try
                {
                    if (System.IO.File.Exists(file))
                    {
                        System.IO.File.Delete(file);
                        any = true;
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning(Tag + " '" + file + "' not deleted: " + e.Message); }
            return any;
        }

        /// <summary>
        /// Replaces any file already at the target, and does nothing when the source is missing.
        /// </summary>
        private static void Move(string from, string to)
        {
            try
            {
                if (!System.IO.File.Exists(from)) return;
                if (System.IO.File.Exists(to)) System.IO.File.Delete(to);
                System.IO.File.Move(from, to);
            }
            catch (Exception e) { Plugin.Log.LogWarning(Tag + " '" + from + "' not moved: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "RPCEndGame")]
    internal static class FinalAscentLostRunEndPatch
    {
        /// <summary>
        /// Runs after the end-game RPC.
        /// </summary>
        private static void Postfix() { FinalAscentLostRun.Ended(); }
    }

    // The tracker's list may not exist yet when it is first read.
    [HarmonyPatch(typeof(Peak.SpawnedItemTracker), "SpawnedItems", MethodType.Getter)]
    internal static class FinalAscentTrackerGuard
    {
        /// <summary>
        /// Ref access to the private list, so the prefix can put an empty list in place of null
        /// before the getter returns it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Peak.SpawnedItemTracker, List<PhotonView>> Spawned =
            AccessTools.FieldRefAccess<Peak.SpawnedItemTracker, List<PhotonView>>("_spawnedItems");

        private static void Prefix(Peak.SpawnedItemTracker __instance)
        {
            if (Spawned(__instance) == null)
                Spawned(__instance) = new List<PhotonView>();
        }
    }

    // The save reads the statue's IsSpent once; a missing statue reads as not spent.
    [HarmonyPatch(typeof(Peak.Quicksave.RunProgress), "Create")]
    internal static class FinalAscentSaveStatueGuard
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Counts calls to RespawnChest.IsSpent in the method and, only with exactly one, turns it
        /// into a static call to Spent, which takes the same instance from the stack as its
        /// argument. Any other count, including a missing getter, logs and leaves the code
        /// unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            MethodInfo isSpent = AccessTools.PropertyGetter(typeof(RespawnChest), "IsSpent");
            int reads = 0;
            foreach (CodeInstruction instruction in list)
                if (isSpent != null && instruction.Calls(isSpent))
                    reads++;
            if (reads != 1)
            {
                Plugin.Log.LogWarning(string.Format("{0} Save statue guard: RunProgress.Create reads IsSpent {1} times (expected 1) - left untouched.", Tag, reads));
                return list;
            }
            foreach (CodeInstruction instruction in list)
                if (instruction.Calls(isSpent))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(FinalAscentSaveStatueGuard), nameof(Spent));
                }
            return list;
        }

        private static bool Spent(RespawnChest statue)
        {
            // A null statue reads as not spent instead of throwing.
            return statue != null && statue.IsSpent;
        }
    }

    // Reconnect positions beyond the vanilla height and depth limits stay valid on a Final Ascent run.
    [HarmonyPatch(typeof(ReconnectData), "CreateFromCharacter")]
    internal static class FinalAscentReconnectHeight
    {
        private const float Vanilla = 1300f;
        private const float VanillaBack = -2000f;

        /// <summary>
        /// Unbounded while Final Ascent is active, otherwise the vanilla height limit.
        /// </summary>
        internal static float Ceiling()
        {
            return FinalAscent.Active ? float.MaxValue : Vanilla;
        }

        internal static float Back()
        {
            // Unbounded while Final Ascent is active, otherwise the vanilla depth limit.
            return FinalAscent.Active ? float.MinValue : VanillaBack;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            Swap(list, Vanilla, nameof(Ceiling));
            Swap(list, VanillaBack, nameof(Back));
            return list;
        }

        // Only a constant that occurs exactly once is replaced by the call.
        private static void Swap(List<CodeInstruction> list, float constant, string method)
        {
            // Counts first, so an absent or repeated constant leaves the method untouched; the
            // ldc.r4 becomes a call that returns a float, keeping the stack shape.
            int found = 0;
            foreach (CodeInstruction instruction in list)
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value && Mathf.Approximately(value, constant))
                    found++;
            if (found != 1)
                return;
            foreach (CodeInstruction instruction in list)
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value && Mathf.Approximately(value, constant))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(FinalAscentReconnectHeight), method);
                }
        }

        private static void Postfix(Character character, ref ReconnectData __result)
        {
            // Lift runs first, so Note receives the validity after any lifting.
            Lift(character, ref __result);
            FinalAscentReconnectRetry.Note(character, __result.isValid);
        }

        /// <summary>
        /// Acts only on an invalid result in an active Final Ascent run with an initialized
        /// character. Positions at zero, at the death position, or inside the vanilla limits (z at
        /// least -2000 and y at most 1300) stay as they are, since the raised limits do not concern
        /// them. The result also stays invalid within 1 s of a warp or when either velocity reading
        /// exceeds 20; otherwise it is marked valid.
        /// </summary>
        private static void Lift(Character character, ref ReconnectData __result)
        {
            if (!FinalAscent.Active || __result.isValid || character == null || !character.IsInitialized)
                return;
            Vector3 position = __result.position;
            if (position == Vector3.zero || position == Character.DeathPos() || (position.z >= VanillaBack && position.y <= Vanilla))
                return;
            if (Time.time - character.timeLastWarped < 1f || Vector3.Magnitude(FinalAscentBallBody.Pace(character)) > 20f ||
                Vector3.Magnitude(character.data.avarageLastFrameVelocity) > 20f)
                return;
            __result.isValid = true;
        }
    }
}

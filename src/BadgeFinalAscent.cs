/*
 * Runs the mod's own badge set alongside the game's achievements: a fixed table of badges whose
 * IDs are offset from Base, per-badge unlock and progress state loaded lazily from one JSON file,
 * and Harmony patches that make the game's achievement, badge-data, text and cosmetic lookups
 * answer for those IDs. Earn and Advance are the only methods that change a badge. Both go through
 * Own, which swaps out any state whose seal fails, then mark the shared book dirty and call Flush.
 * Flush reseals every state, serialises on the calling thread and hands the text to Drain, which
 * writes it through a temp file, optionally on a pool thread. Further classes read another
 * plugin's repeat counter and report owned and missing keys to the scoreboard once per airport
 * visit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;

// The mod's own badges, counted by the mod and stored in TFABadges.json.
internal static class FinalAscentBadges
{
    private const string Tag = "[FinalAscent]";

    /// <summary>
    /// A badge's ACHIEVEMENTTYPE value is Base plus its Number, so Of maps 7303 back to gascooker
    /// (3); Numbers must stay unique, since Of returns the first match.
    /// </summary>
    internal const int Base = 7300;
    /// <summary>
    /// Its length is part of the offset Text strips from "NAME_TFA_" and "DESC_TFA_" IDs.
    /// </summary>
    internal const string Prefix = "TFA_";

    /// <summary>
    /// Resolved to a full path through FinalAscentStore.State on every read and write.
    /// </summary>
    private const string FileName = "TFABadges.json";

    // key, numeral on the card, sticker, icon, descriptive window?, goal for a progress badge
    internal static readonly FinalAscentBadge[] All = new FinalAscentBadge[]
    {
        new FinalAscentBadge { Key = "gascooker",       Number = 3,  Image = "gascooker.png",       Icon = "Badge_Cooking",           Popup = true },
        new FinalAscentBadge { Key = "finalascent",     Number = 4,  Image = "finalascent.png",     Icon = "Badge_Peak",              Popup = true },
        new FinalAscentBadge { Key = "clumsy",          Number = 5,  Image = "clumsy.png",          Icon = "Badge_TreadLightly",      Popup = true, Goal = 20 },
        new FinalAscentBadge { Key = "crispy",          Number = 6,  Image = "crispy.png",          Icon = "Badge_Volcano",           Popup = true, Goal = 10000 },
        new FinalAscentBadge { Key = "coolhead",        Number = 7,  Image = "coolhead.png",        Icon = "Badge_Winter",            Popup = true },
        new FinalAscentBadge { Key = "prodiver",        Number = 8,  Image = "prodiver.png",        Icon = "Badge_beach",             Popup = true, Goal = 10000 },
        new FinalAscentBadge { Key = "lightningrod",    Number = 9,  Image = "lightningrod.png",    Icon = "IC_Lightning",            Popup = true },
        new FinalAscentBadge { Key = "lightcollector",  Number = 10, Image = "lightcollector.png",  Icon = "Badge_Astronomy",         Popup = true, Goal = 50 },
        new FinalAscentBadge { Key = "darkvisitor",     Number = 11, Image = "darkvisitor.png",     Icon = "Badge_RuleZero",          Popup = true },
        new FinalAscentBadge { Key = "coolfloor",       Number = 12, Image = "coolfloor.png",       Icon = "Badge_DareDevil",         Popup = true },
        new FinalAscentBadge { Key = "fullyet",         Number = 13, Image = "fullyet.png",         Icon = "Badges_Gourmand",         Popup = true, Goal = 3000 },
        new FinalAscentBadge { Key = "tornapart",       Number = 14, Image = "tornapart.png",       Icon = "Badge_Knot",              Popup = true },
        new FinalAscentBadge { Key = "sugarrush",       Number = 15, Image = "sugarrush.png",       Icon = "Badge_Endurance",         Popup = true },
        new FinalAscentBadge { Key = "selfdefense",     Number = 16, Image = "selfdefense.png",     Icon = "Badge_UndeadEncounter",   Popup = true, Goal = 5 },
        new FinalAscentBadge { Key = "impostor",        Number = 17, Image = "impostor.png",        Icon = "Badge_LastResort",        Popup = true },
        new FinalAscentBadge { Key = "underworldmedicine", Number = 18, Image = "underworldmedicine.png", Icon = "Badge_FirstAid",   Popup = true },
        new FinalAscentBadge { Key = "camping",         Number = 19, Image = "camping.png",         Icon = "Badge_happy Camper",      Popup = true },
        new FinalAscentBadge { Key = "finalsprinter",   Number = 20, Image = "finalsprinter.png",   Icon = "Badge_speedClimb",        Popup = true },
        new FinalAscentBadge { Key = "challenger",      Number = 21, Image = "challenger.png",      Icon = "Badge_5k",                Popup = true },
        new FinalAscentBadge { Key = "weatherfairy",    Number = 22, Image = "weatherfairy.png",    Icon = "Badge_wizard",            Popup = true, Goal = 50 },
        new FinalAscentBadge { Key = "summitmaster",    Number = 23, Image = "summitmaster.png",    Icon = "Badge_Survivor",          Popup = true },
        new FinalAscentBadge { Key = "teamafterlife",   Number = 24, Image = "teamafterlife.png",   Icon = "Badge_Mentorship",        Popup = true, Goal = 50 },
        new FinalAscentBadge { Key = "meteorologist",   Number = 25, Image = "meteorologist.png",   Icon = "Badge_DisasterResponse",  Popup = true, Goal = 500 },
        new FinalAscentBadge { Key = "rollinglegend",   Number = 27, Image = "rollinglegend.png",   Icon = "Badge_needlepoint",       Popup = true },
        new FinalAscentBadge { Key = "windblown",       Number = 28, Image = "windblown.png",       Icon = "Badge_DareDevil",         Popup = true, Goal = 2500 },
        new FinalAscentBadge { Key = "balloonbreath",   Number = 29, Image = "balloonbreath.png",   Icon = "Badge_FirstAid",          Popup = true, Goal = 5 },
        new FinalAscentBadge { Key = "oxygenjunkie",    Number = 30, Image = "oxygenjunkie.png",    Icon = "Badge_beach",             Popup = true, Goal = 500 },
        new FinalAscentBadge { Key = "flyweight",       Number = 31, Image = "flyweight.png",       Icon = "Badge_TreadLightly",      Popup = true },
        new FinalAscentBadge { Key = "nightowl",        Number = 32, Image = "nightowl.png",        Icon = "Badge_Astronomy",         Popup = true, Goal = 500 },
        new FinalAscentBadge { Key = "arewethereyet",   Number = 33, Image = "arewethereyet.png",   Icon = "Badge_Peak",              Popup = true, Goal = 1000 },
        new FinalAscentBadge { Key = "helpinghand",     Number = 34, Image = "helpinghand.png",     Icon = "Badge_Mentorship",        Popup = true, Goal = 300 },
        new FinalAscentBadge { Key = "soremuscles",     Number = 35, Image = "soremuscles.png",     Icon = "Badge_Endurance",         Popup = true, Goal = 10000 },
        new FinalAscentBadge { Key = "explosivemeal",   Number = 36, Image = "explosivemeal.png",   Icon = "Badge_CompetitiveEating", Popup = true },
        new FinalAscentBadge { Key = "pichuclub",       Number = 26, Image = "pichuclub.png",       Icon = "Badge_bingbong",          Popup = true, Special = true },
    };

    /// <summary>
    /// Serialised as the whole file by Newtonsoft.Json, so the field names are the JSON keys and
    /// renaming one drops what was saved under it.
    /// </summary>
    [Serializable]
    private sealed class Book
    {
        public int version = 2;
        /// <summary>
        /// Keyed by badge Key; State adds missing or null entries on demand.
        /// </summary>
        public Dictionary<string, FinalAscentBadgeState> badges = new();
        /// <summary>
        /// Becomes "tfa" or "peak" once WearTfa is set; the empty default reads as not wearing the
        /// mod's sash.
        /// </summary>
        public string sash = "";
    }

    /// <summary>
    /// Starts far below zero so the first Advance after start-up already passes the SaveEvery
    /// check: at unscaledTime 0 the gap is 100 seconds, over the 30 needed.
    /// </summary>
    private static float _savedAt = -100f;

    // No badges on custom runs outside the airport.
    internal static bool CustomRunBlocks => Character.localCharacter != null
        && !Character.localCharacter.inAirport
        && RunSettings.IsCustomRun;

    /// <summary>
    /// Returns null for any value below Base, and for any number the table lacks, so callers can
    /// pass every game type through it.
    /// </summary>
    internal static FinalAscentBadge Of(ACHIEVEMENTTYPE type)
    {
        int number = (int)type - Base;
        if (number < 0)
        {
            return null;
        }
        foreach (FinalAscentBadge badge in All)
        {
            if (badge.Number == number)
            {
                return badge;
            }
        }
        return null;
    }

    internal static FinalAscentBadge Of(string key)
    {
        foreach (FinalAscentBadge badge in All)
        {
            if (badge.Key == key)
            {
                return badge;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the live object held in the book, so changes made to it are saved by the next Flush;
    /// it does not check the seal, which is left to Owned, Progress and Own.
    /// </summary>
    private static FinalAscentBadgeState State(FinalAscentBadge badge)
    {
        Dictionary<string, FinalAscentBadgeState> list = Load().badges;
        FinalAscentBadgeState state;
        if (!list.TryGetValue(badge.Key, out state) || state == null)
        {
            state = new FinalAscentBadgeState();
            list[badge.Key] = state;
        }
        return state;
    }

    // Our copy to change: a state whose seal does not match is replaced by a fresh one.
    private static FinalAscentBadgeState Own(FinalAscentBadge badge)
    {
        FinalAscentBadgeState state = State(badge);
        // A state that fails the seal is dropped rather than edited, so Earn and Advance never
        // build on unlock or progress values that did not check out.
        if (!Sealed(badge.Key, state))
        {
            state = new FinalAscentBadgeState();
            _book.badges[badge.Key] = state;
        }
        return state;
    }

    /// <summary>
    /// Both flags are needed: a state with unlocked set but no matching seal reads as not owned.
    /// </summary>
    internal static bool Owned(FinalAscentBadge badge)
    {
        FinalAscentBadgeState state = State(badge);
        return state.unlocked && Sealed(badge.Key, state);
    }

    /// <summary>
    /// Unsealed progress reads as zero, so the progress line and the card show nothing for it.
    /// </summary>
    internal static float Progress(FinalAscentBadge badge)
    {
        FinalAscentBadgeState state = State(badge);
        return Sealed(badge.Key, state) ? state.progress : 0f;
    }

    // What the seal covers; must be byte for byte the same wherever it is computed
    private static string Purpose(string key, FinalAscentBadgeState state) =>
        "badge|" + key + "|" + (state.unlocked ? "1" : "0") + "|" +
        Mathf.FloorToInt(state.progress).ToString(CultureInfo.InvariantCulture);

    // True for states written in this session and for states whose seal matches one of our owners.
    // The check is repeated at most once a second while the owner list stays the same.
    private static bool Sealed(string key, FinalAscentBadgeState state)
    {
        // Ours marks a state changed in this session; its seal is only rewritten in Reseal, so
        // checking it before then would fail.
        if (state.Ours)
        {
            return true;
        }
        // Owners is compared by reference, so a new array from AscentTitle forces a fresh check,
        // but only once the last check is at least a second old.
        string[] at = AscentTitle.Owners;
        if (state.CheckedFor == at || (state.CheckedFor != null && Time.unscaledTime - state.CheckedAt < 1f))
        {
            return state.Trusted;
        }
        state.CheckedFor = at;
        state.CheckedAt = Time.unscaledTime;
        // The warning fires only when a state goes from never trusted to untrusted and actually
        // holds an unlock or progress, so empty entries stay silent.
        bool was = state.Trusted;
        // The seal covers the floored progress, so progress of 12.7 and 12.2 give the same text
        // "badge|key|0|12" and the same seal.
        state.Trusted = AscentTitle.SealMatches(Purpose(key, state), state.seal);
        if (!state.Trusted && !was && (state.unlocked || state.progress > 0f) && Refused.Add(key)) // One line per run and key, not one per change of the number
        {
            Plugin.Log.LogWarning("[FinalAscent] Badge '" + key + "': seal matches none of our IDs - does not count.");
        }
        return state.Trusted;
    }

    /// <summary>
    /// Ignores badges for which Counts is false, so only the Special entry, pichuclub, can be
    /// missing while this still returns true.
    /// </summary>
    internal static bool Complete()
    {
        foreach (FinalAscentBadge badge in All)
        {
            if (Counts(badge) && !Owned(badge))
            {
                return false;
            }
        }
        return true;
    }

    // The prize does not count towards its own completion
    internal static bool Counts(FinalAscentBadge badge) => !badge.Special;

    /// <summary>
    /// Setting the current value again writes nothing; a change is flushed at once.
    /// </summary>
    internal static bool WearTfa
    {
        get => Load().sash == "tfa";
        set
        {
            string next = value ? "tfa" : "peak";
            if (Load().sash != next)
            {
                _book.sash = next;
                _dirty = true;
                Flush();
            }
        }
    }

    /// <summary>
    /// Does nothing for unknown keys, on custom runs outside the airport, or while
    /// FinalAscentApoLevel.Manual is set.
    /// </summary>
    internal static void Earn(string key)
    {
        FinalAscentBadge badge = Of(key);
        if (badge == null || CustomRunBlocks || FinalAscentApoLevel.Manual)
        {
            return;
        }
        // Own has already replaced any unsealed state, so an unlock read from a bad seal starts
        // over here instead of counting as a repeat.
        FinalAscentBadgeState state = Own(badge);
        if (state.unlocked)
        {
            Again(badge, state);
            return;
        }
        // Set so the next Reseal signs this state with a fresh seal and Sealed skips the check
        // until then.
        state.Ours = true;
        state.unlocked = true;
        state.times = 1;
        state.lap = 0;
        // Round-trip ISO 8601 text in UTC under the invariant culture, so it reads back the same
        // in any locale.
        state.unlockedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        if (badge.Goal > 0f)
        {
            // Keeps any overshoot: crispy reaching 10010 of its 10000 goal keeps 10010, and a
            // first unlock of a badge with no Goal leaves progress untouched.
            state.progress = Mathf.Max(state.progress, badge.Goal); // Progress badges: 100 % on the card
        }
        _dirty = true;
        Flush();
        Plugin.Log.LogInfo("[FinalAscent] Badge '" + badge.Key + "' unlocked.");
        FinalAscentBadgeToast.Show(badge);
        FinalAscentBadgeWear.Publish();
        // Checked after each new unlock, so the last counted badge triggers
        // AscentTitle.MarkCherryDone.
        if (Complete())
        {
            AscentTitle.MarkCherryDone();
        }
        // A first unlock in this run must not show as a repeat, even if Again ran for it earlier.
        Repeats.Remove(badge.Type);
        // Adds it to the run's earned list so the end of the run shows it like a game achievement.
        Mark(badge);
    }

    // Already had it: with ScoutBadger the badge counts once more, at most once per run.
    private static void Again(FinalAscentBadge badge, FinalAscentBadgeState state)
    {
        // Mark returns false when the badge is already in this run's earned list, which limits
        // repeats to one per run.
        if (!FinalAscentScoutBadger.Active || !Mark(badge))
        {
            return;
        }
        Repeats.Add(badge.Type);
        // Older states with times 0 count as one, so the first repeat gives 2.
        state.times = Mathf.Max(state.times, 1) + 1;
        _dirty = true;
        Flush();
        Plugin.Log.LogInfo($"{Tag} Badge '{badge.Key}' earned again ({state.times}x, ScoutBadger).");
    }

    // After unlocking, every further full goal of a progress badge earns it again.
    private static void Lap(FinalAscentBadge badge, FinalAscentBadgeState state, float amount)
    {
        // Laps are only counted for progress badges while FinalAscentScoutBadger.Active is true;
        // otherwise further progress on an unlocked badge is dropped.
        if (badge.Goal <= 0f || !FinalAscentScoutBadger.Active)
        {
            return;
        }
        state.lap += amount;
        _dirty = true;
        if (state.lap >= badge.Goal)
        {
            // With goal 50, a lap of 45 plus 10 gives 55, so the lap restarts at 5 and Again runs;
            // if Again refuses because the badge was already marked this run, the lap is still
            // reset.
            state.lap %= badge.Goal;
            Again(badge, state);
        }
    }

    // Earned again in this run (not for the first time).
    internal static bool Repeated(FinalAscentBadge badge)
    {
        // Both checks are needed: Repeats outlives a run, while the earned list is the run's own.
        List<ACHIEVEMENTTYPE> earned = Earned();
        return Repeats.Contains(badge.Type) && earned != null && earned.Contains(badge.Type);
    }

    /// <summary>
    /// Owned badges report at least one, even if times was never written.
    /// </summary>
    internal static int Times(FinalAscentBadge badge) => Owned(badge) ? Mathf.Max(State(badge).times, 1) : 0;

    internal static void Advance(string key, float amount = 1f)
    {
        FinalAscentBadge badge = Of(key);
        // Zero and negative amounts are ignored, so progress never goes down here.
        if (badge == null || amount <= 0f || CustomRunBlocks || FinalAscentApoLevel.Manual)
        {
            return;
        }
        FinalAscentBadgeState state = Own(badge);
        if (state.unlocked)
        {
            // Once unlocked, progress stops growing; further amounts only feed the repeat lap.
            Lap(badge, state, amount);
            return;
        }
        state.Ours = true;
        state.progress += amount;
        _dirty = true;
        // Badges without a Goal never unlock through progress; they need a direct Earn.
        if (badge.Goal > 0f && state.progress >= badge.Goal)
        {
            // Earn calls Flush itself, so no save is needed here.
            Earn(key);
            return;
        }
        // Below the goal, progress is saved at most every 30 seconds, on a pool thread, to keep
        // frequent small steps off the disk.
        if (Time.unscaledTime - _savedAt >= FinalAscentBadges.SaveEvery)
        {
            Flush(true);
        }
    }

    // Adds the badge to this run's earned list. Returns whether it is new to this run.
    internal static bool Mark(FinalAscentBadge badge)
    {
        List<ACHIEVEMENTTYPE> runs = Earned();
        // Returns false when no AchievementManager exists, so Again counts no repeat then.
        if (runs == null || runs.Contains(badge.Type))
        {
            return false;
        }
        runs.Add(badge.Type);
        return true;
    }

    private static List<ACHIEVEMENTTYPE> Earned()
    {
        AchievementManager manager = Singleton<AchievementManager>.Instance;
        // Reads the run's list through reflection on achievementsEarnedThisRun; null when the
        // manager is missing or the field holds another type.
        return manager != null ? EarnedField.GetValue(manager.runBasedValueData) as List<ACHIEVEMENTTYPE> : null;
    }

    // Badge names and descriptions for our IDs. Returns null for every other ID.
    internal static string Text(string id)
    {
        string field;
        if (id.StartsWith("NAME_TFA_", StringComparison.OrdinalIgnoreCase))
        {
            field = ".name";
        }
        else if (id.StartsWith("DESC_TFA_", StringComparison.OrdinalIgnoreCase))
        {
            field = ".desc";
        }
        else
        {
            return null;
        }
        // Both prefixes are nine characters, so "NAME_TFA_Clumsy" gives the key "clumsy".
        string key = id.Substring(5 + Prefix.Length).ToLowerInvariant();
        // Unknown keys return null so the text patch lets the game's own lookup run.
        return Of(key) != null ? FinalAscentText.Get("badge." + key + field) : null;
    }

    // --- image loading ------------------------------------------------------------

    internal static Texture2D Picture(string file)
    {
        try
        {
            // Images sit in a Badges folder next to the mod's assembly, falling back to the
            // current directory if that path has no folder.
            string path = Path.Combine(Path.GetDirectoryName(typeof(FinalAscentBadges).Assembly.Location) ?? ".", "Badges", file);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("[FinalAscent] Badge image '" + file + "' missing - PEAK image as fallback.");
                return null;
            }
            // The 2×2 size is replaced by LoadImage; DontUnloadUnusedAsset keeps the texture alive
            // while no scene object refers to it.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = "FA_Badge_" + Path.GetFileNameWithoutExtension(file),
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            // Null on any failure lets the caller keep the game's own image.
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), true))
            {
                Plugin.Log.LogWarning("[FinalAscent] Badge image '" + file + "' unreadable - PEAK image as fallback.");
                return null;
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            return texture;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[FinalAscent] Badge image '" + file + "': " + ex.Message + " - PEAK image as fallback.");
            return null;
        }
    }

    // --- memory -------------------------------------------------------------------

    private static Book Load()
    {
        // Only the first call reads the file; later calls return the same book, which every method
        // here shares.
        if (_book != null)
        {
            return _book;
        }
        // Subscribed once, since _book is set before this method returns, so pending changes are
        // written when the game quits.
        UnityEngine.Application.quitting += Flush;
        try
        {
            string path = FinalAscentStore.State(FileName);
            if (File.Exists(path))
            {
                _book = JsonConvert.DeserializeObject<Book>(File.ReadAllText(path));
            }
        }
        catch (Exception ex)
        {
            // A broken file is copied aside and then replaced with a fresh book, so the next Flush
            // overwrites the original.
            Plugin.Log.LogWarning("[FinalAscent] TFABadges.json unreadable (" + ex.Message + ") - set aside as .defekt.");
            try
            {
                string path = FinalAscentStore.State(FileName);
                File.Copy(path, path + ".defekt", true);
            }
            catch (Exception) { }
        }
        // Also covers a missing file and JSON that deserialises to null.
        if (_book == null)
        {
            _book = new Book();
        }
        // A file whose badges key is null would otherwise break State.
        if (_book.badges == null)
        {
            _book.badges = new();
        }
        return _book;
    }

    // Seals every state before it is written: states of this session get a fresh seal,
    // trusted states from other owners get the current owners added.
    private static void Reseal()
    {
        // The same array reference is stored in CheckedFor and SealedFor, so Sealed and the else
        // branch below can tell when the owner list has changed.
        string[] at = AscentTitle.Owners;
        foreach (KeyValuePair<string, FinalAscentBadgeState> item in _book.badges)
        {
            FinalAscentBadgeState state = item.Value;
            if (state == null)
            {
                continue;
            }
            if (state.Ours)
            {
                // Session states get a new seal over their current values and then count as
                // trusted and sealed for the current owners.
                state.seal = AscentTitle.SealFor(Purpose(item.Key, state));
                state.Ours = false;
                state.Trusted = true;
                state.CheckedFor = at;
                state.CheckedAt = Time.unscaledTime;
                state.SealedFor = at;
            }
            else if (state.SealedFor != at && Sealed(item.Key, state))
            {
                state.seal = AscentTitle.SealAdd(Purpose(item.Key, state), state.seal);
                state.SealedFor = at;
            }
        }
    }

    internal static void Flush() => Flush(false);

    // Serialises on the calling thread; the file write runs on a worker when background is set.
    internal static void Flush(bool background)
    {
        // A failed background write is turned back into a dirty flag, so this call writes again.
        if (_writeFailed)
        {
            _writeFailed = false;
            _dirty = true;
        }
        // Nothing is written until Load has created the book.
        if (!_dirty || _book == null)
        {
            return;
        }
        // Cleared before serialising; a change made after this point sets it again for the next
        // Flush.
        _dirty = false;
        _savedAt = Time.unscaledTime;
        // Must run before serialising so the written seals match the written values.
        Reseal();
        string text;
        try
        {
            text = JsonConvert.SerializeObject(_book, Formatting.Indented);
        }
        catch (Exception ex)
        {
            // Stays dirty so the next Flush tries again.
            _dirty = true;
            Plugin.Log.LogWarning("[FinalAscent] TFABadges.json not saved: " + ex.Message);
            return;
        }
        // Only the newest text is kept: if several flushes queue before a Drain, later Drains find
        // null and return.
        lock (PendingLock)
        {
            _pending = text;
        }
        // The foreground path writes before returning, which the quit and end-screen flushes rely
        // on.
        if (background)
        {
            ThreadPool.QueueUserWorkItem(_ => Drain());
            return;
        }
        Drain();
    }

    /// <summary>
    /// Guards only the handoff of _pending, so Flush never waits on disk access.
    /// </summary>
    private static readonly object PendingLock = new();
    /// <summary>
    /// Serialises writes so two Drains never touch the temp file at once.
    /// </summary>
    private static readonly object IoLock = new();

    /// <summary>
    /// Looked up once; a null FieldInfo here would make Earned throw.
    /// </summary>
    private static readonly FieldInfo EarnedField = AccessTools.Field(typeof(SerializableRunBasedValues), "achievementsEarnedThisRun");
    /// <summary>
    /// Keys already warned about by Sealed, so each key is reported once per session.
    /// </summary>
    private static readonly HashSet<string> Refused = new();
    /// <summary>
    /// Badges earned again in the current run; read by Repeated to clear the cosmetic window.
    /// </summary>
    private static readonly HashSet<ACHIEVEMENTTYPE> Repeats = new();

    /// <summary>
    /// Seconds between background saves of progress that has not reached its goal.
    /// </summary>
    private const float SaveEvery = 30f;

    private static void Drain()
    {
        lock (IoLock)
        {
            string text;
            // Taking the text under IoLock means the newest snapshot is written last.
            lock (PendingLock)
            {
                text = _pending;
                _pending = null;
            }
            if (text == null)
            {
                return;
            }
            try
            {
                string path = FinalAscentStore.State(FileName);
                // Writing a temp file and then replacing or moving it avoids leaving a
                // half-written save.
                string temp = path + ".tmp";
                File.WriteAllText(temp, text);
                if (File.Exists(path))
                {
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            catch (Exception ex)
            {
                _writeFailed = true; // Retry on the next flush instead of losing the write
                Plugin.Log.LogWarning("[FinalAscent] TFABadges.json not saved: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Written by Flush and taken by Drain, both under PendingLock.
    /// </summary>
    private static string _pending;
    /// <summary>
    /// Volatile because Drain may set it on a pool thread while Flush reads it on the main thread.
    /// </summary>
    private static volatile bool _writeFailed;

    /// <summary>
    /// Set by every change to the book; Flush writes only when it is true.
    /// </summary>
    private static bool _dirty;
    private static Book _book;
}

[HarmonyPatch(typeof(AchievementManager), "IsAchievementUnlocked")]
internal static class FinalAscentBadgeUnlocked
{
    /// <summary>
    /// Returning false skips the game's method for the mod's IDs; every other ID goes through
    /// unchanged.
    /// </summary>
    private static bool Prefix(ACHIEVEMENTTYPE achievementType, ref bool __result)
    {
        FinalAscentBadge badge = FinalAscentBadges.Of(achievementType);
        if (badge == null)
        {
            return true;
        }
        __result = FinalAscentBadges.Owned(badge);
        return false;
    }
}

[HarmonyPatch(typeof(BadgeManager), "GetBadgeData")]
internal static class FinalAscentBadgeData
{
    /// <summary>
    /// Only fills in a null result, so the game's own badges keep their data.
    /// </summary>
    private static void Postfix(ACHIEVEMENTTYPE achievementType, ref BadgeData __result)
    {
        if (__result == null)
        {
            FinalAscentBadge badge = FinalAscentBadges.Of(achievementType);
            if (badge != null)
            {
                __result = badge.Data;
            }
        }
    }
}

[HarmonyPatch(typeof(LocalizedText), "GetText", new Type[] { typeof(string), typeof(bool) })]
internal static class FinalAscentBadgeText
{
    private static bool Prefix(string id, ref string __result)
    {
        // Cheap checks first, because this runs for every localised text: the mod's IDs are at
        // least nine characters and start with N or D.
        if (id == null || id.Length < 9)
        {
            return true;
        }
        char first = id[0];
        if (first != 'N' && first != 'n' && first != 'D' && first != 'd')
        {
            return true;
        }
        string text = FinalAscentBadges.Text(id);
        if (text == null)
        {
            return true;
        }
        __result = text;
        return false;
    }
}

[HarmonyPatch(typeof(Customization), "TryGetUnlockedCosmetics")]
internal static class FinalAscentBadgeWindow
{
    /// <summary>
    /// Clearing the list for a repeated badge leaves its cosmetic window out; otherwise badges with
    /// Popup get their own window first.
    /// </summary>
    private static void Postfix(BadgeData badge, List<CustomizationOption> __result)
    {
        FinalAscentBadge ours = badge != null ? FinalAscentBadges.Of(badge.linkedAchievement) : null;
        if (ours == null || __result == null)
        {
            return;
        }
        if (FinalAscentBadges.Repeated(ours))
        {
            __result.Clear();
            return;
        }
        if (ours.Popup)
        {
            __result.Insert(0, ours.Window);
        }
    }
}

[HarmonyPatch(typeof(EndScreen), "Start")]
internal static class FinalAscentBadgeEndFlush
{
    /// <summary>
    /// Writes pending badge changes before the end screen appears.
    /// </summary>
    private static void Prefix()
    {
        FinalAscentBadges.Flush();
    }
}

// Reads ScoutBadger's earned counter, if that mod is loaded; shown counts are capped at MostShown.
internal static class FinalAscentScoutBadger
{
    /// <summary>
    /// Used both as the Chainloader key and as the HarmonyAfter ID in FinalAscentBadgeSlotInit.
    /// </summary>
    internal const string Guid = "com.github.Kirshoo.ScoutBadger";

    /// <summary>
    /// Counts above this show as x99.
    /// </summary>
    private const int MostShown = 99;
    private static bool Looked;
    private static FieldInfo SavesField;
    private static MethodInfo GetBadgeMethod;
    private static FieldInfo AmountField;

    private static object Saves
    {
        get
        {
            // The plugin lookup and reflection run once; if any of it fails, Active stays false
            // for the session.
            if (!Looked)
            {
                Looked = true;
                try
                {
                    if (Chainloader.PluginInfos.ContainsKey(Guid))
                    {
                        Type plugin = AccessTools.TypeByName("ScoutBadger.Plugin");
                        Type saves = AccessTools.TypeByName("ScoutBadger.Saves.SaveManager");
                        Type entry = AccessTools.TypeByName("ScoutBadger.Saves.BadgeEntry");
                        SavesField = plugin != null ? AccessTools.Field(plugin, "SaveManager") : null;
                        GetBadgeMethod = saves != null ? AccessTools.Method(saves, "GetBadge", new Type[] { typeof(ACHIEVEMENTTYPE) }) : null;
                        AmountField = entry != null ? AccessTools.Field(entry, "ReceivedAmount") : null;
                        Plugin.Log.LogInfo("[FinalAscent] ScoutBadger found - TFA badges show as earned again" + (GetBadgeMethod != null && AmountField != null ? "." : " (counter not readable)."));
                    }
                }
                catch (Exception ex)
                {
                    SavesField = null;
                    Plugin.Log.LogWarning("[FinalAscent] ScoutBadger not hooked up: " + ex.Message);
                }
            }
            // The static field is read on every call, so Active follows the other plugin's save
            // manager once it exists.
            return SavesField != null ? SavesField.GetValue(null) : null;
        }
    }

    internal static bool Active => Saves != null;

    // The count text for a badge box: ours for our badges, ScoutBadger's for the official ones
    internal static string CountFor(BadgeData data)
    {
        // Returns null when the other plugin is absent, which leaves the repetition text to the
        // caller's fallback.
        if (data == null || !Active)
        {
            return null;
        }
        FinalAscentBadge ours = FinalAscentBadges.Of(data.linkedAchievement);
        if (ours != null)
        {
            return Label(FinalAscentBadges.Times(ours));
        }
        // Counts show as "x" plus the number, so 3 gives "x3", 150 gives "x99" and 0 gives an
        // empty string.
        int? peak = PeakCount(data.linkedAchievement);
        return peak.HasValue ? Label(peak.Value) : null;
    }

    private static int? PeakCount(ACHIEVEMENTTYPE type)
    {
        object saves = Saves;
        if (saves == null || GetBadgeMethod == null || AmountField == null)
        {
            return null;
        }
        try
        {
            object entry = GetBadgeMethod.Invoke(saves, new object[] { type });
            // A missing entry counts as zero; a failed call returns null.
            return entry != null ? (int)AmountField.GetValue(entry) : 0;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // An empty string instead of 0
    private static string Label(int count) => count >= 1
        ? "x" + Mathf.Min(count, MostShown)
        : "";
}

// Reports owned and missing badges to the scoreboard once per airport visit,
// unless the state equals the last accepted report.
internal static class FinalAscentBadgeReport
{
    private const string Tag = "[FinalAscent]";
    private const string Route = "/v1/badges";

    private static int _sceneHandle;
    private static bool _pending;
    private static bool _busy;
    private static string _sent;

    /// <summary>
    /// Each change of the active scene handle re-arms the report only when the new scene is named
    /// Airport.
    /// </summary>
    internal static void Frame()
    {
        Scene scene = SceneManager.GetActiveScene();
        if ((int)scene.handle != _sceneHandle)
        {
            _sceneHandle = (int)scene.handle;
            _pending = scene.name == "Airport";
        }
        // The report waits, still pending, until the scoreboard is allowed and authentication is
        // ready.
        if (!_pending || !FinalAscentScoreboard.Allowed || !FinalAscentAuth.Ready)
        {
            return;
        }
        // The reply callback takes the same lock, so a new report never starts while one is in
        // flight.
        lock (Gate)
        {
            if (_busy)
            {
                return;
            }
            List<string> owned = new();
            List<string> missing = new();
            foreach (FinalAscentBadge badge in FinalAscentBadges.All)
            {
                (FinalAscentBadges.Owned(badge) ? owned : missing).Add(badge.Key);
            }
            // Cleared before the comparison, so a failed post is not retried until the next
            // airport scene.
            _pending = false;
            // For example "gascooker,clumsy/finalascent,crispy"; only a change in this string
            // leads to a new post.
            string state = string.Join(",", owned) + "/" + string.Join(",", missing);
            if (state == _sent)
            {
                return;
            }
            _busy = true;
            FinalAscentScoreboard.Post<Reply>(Route, new Body { owned = owned, missing = missing, modVersion = "3.0.4" }, (reply, error) =>
            {
                lock (Gate)
                {
                    _busy = false;
                    // Only an accepted reply records the state, so a rejected report is sent again
                    // on a later visit.
                    if (reply != null && reply.accepted == 1)
                    {
                        _sent = state;
                        return;
                    }
                }
                // The reason from the reply comes first, then the error text, then "?".
                Plugin.Log.LogInfo("[FinalAscent] Badge state not reported: " + (reply?.reason ?? error ?? "?") + ".");
            }, false);
        }
    }

    private static readonly object Gate = new();

    private sealed class Body
    {
        public List<string> owned;
        public List<string> missing;
        public string modVersion;
    }

    private sealed class Reply
    {
        public int accepted;
        public string reason;
    }
}

[HarmonyPatch(typeof(RunSettings), "blockingAchievements", MethodType.Getter)]
internal static class FinalAscentLowMountainGate
{
    private static void Postfix(ref bool __result)
    {
        // Only adds blocking: while FinalAscentChain.BlocksVanilla is true, game achievements are
        // blocked outside the airport and allowed there.
        if (!__result && FinalAscentChain.BlocksVanilla)
        {
            __result = Character.localCharacter != null && !Character.localCharacter.inAirport;
        }
    }
}

[HarmonyPatch(typeof(PauseMenuAccoladesPage), "Start")]
internal static class FinalAscentBadgeSashPatch
{
    /// <summary>
    /// Any exception from building the sash is logged and does not leave the page's Start.
    /// </summary>
    private static void Postfix(PauseMenuAccoladesPage __instance)
    {
        try
        {
            FinalAscentBadgeSash.Build(__instance);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[FinalAscent] TFA sash not built: {ex}");
        }
    }
}

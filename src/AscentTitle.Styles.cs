/*
 * Keeps the player's chosen name color and the seals that unlock the award colors, and paints
 * TextMeshPro name text in the resolved style. A seal is an HMAC-SHA256 digest of an award purpose
 * and an account identity. Read loads seals from a key = value file and Save writes them back;
 * Done checks them lazily against the current identities, and the Mark methods confirm an award,
 * save it, announce it and broadcast it. Unlocked and Resolve turn cleared-ascent counts and award
 * flags into a usable style. Paint, PaintLive and PaintNames all recolor through Colorize, which
 * either paints the whole name as one field or colors each letter; Cherry Blossom also moves the
 * text onto a cached material copy that carries a texture loaded once from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// All state here is static and shared by every caller: the award records, the chosen style, the
/// cached identities and a paint record for each text.
/// </summary>
internal static class AscentTitle
{
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Name of the older color file. Load reads it, or OldFileName, for its values and then removes
    /// it through FinalAscentStore.Drop.
    /// </summary>
    private const string FileName = "TrueFinalAscent.Namensfarbe.txt";
    private const string SealFileName = "TrueFinalAscent.Siegel.txt";
    private const string OldFileName = "TellaVelPatches.Namensfarbe.txt";
    /// <summary>
    /// Upper bound for cleared ascents. ClearedLocally clamps to it, and Diamond needs all 8.
    /// </summary>
    internal const int TotalAscents = 8;

    /// <summary>
    /// Set once Who finds a Steam ID. From then on the identities are cached, and a seal that fails
    /// its check stays failed.
    /// </summary>
    private static bool _frozen;
    /// <summary>
    /// Cached identity list. It is set only together with _frozen.
    /// </summary>
    private static string[]? _who;
    /// <summary>
    /// Cached Steam ID. Null means none was found yet, so SteamId looks it up again on the next
    /// call.
    /// </summary>
    private static string? _steamId;

    /// <summary>
    /// Added to the fire heat before the glow factor, which lifts the whole gradient towards
    /// orange. See FireAt.
    /// </summary>
    private const float FireHeatLift = 0.16f;
    /// <summary>
    /// Prefix of the TMP link IDs that mark a name range. NameLink writes it and PaintNames reads
    /// it back.
    /// </summary>
    private const string NameLinkHead = "name:";

    /// <summary>
    /// Each Award pairs a seal purpose with its file key. Final's key, "siegel", is also the
    /// literal that Read matches.
    /// </summary>
    private static readonly Award Final = new Award("final", "siegel", "the Final Ascent", "the Rainbow");
    private static readonly Award Apocalypse = new Award("apocalypse", "apokalypse", "the Apocalypse win", "the Apocalypse color");
    private static readonly Award Scoutmaster = new Award("scoutmaster", "scoutmaster", "the Scoutmaster win", "the Scoutmaster color");
    private static readonly Award Thunderstorm = new Award("thunderstorm", "gewitter", "the Nightmare win", "the Thunderstorm color");
    private static readonly Award Cherry = new Award("cherryblossom", "kirschbluete", "the full badge collection", "the Cherry Blossom");

    /// <summary>
    /// Starts at Auto, which Resolve turns into the best unlocked style.
    /// </summary>
    internal static NameStyle Chosen { get; private set; } = NameStyle.Auto;

    private static readonly Color32 SilverColor = new Color32(202, 214, 230, 255);
    private static readonly Color32 GoldColor = new Color32(255, 178, 0, 255);
    private static readonly Color32 DiamondColor = new Color32(150, 232, 255, 255);

    private static readonly Color FireDeep = new Color(0.66f, 0.03f, 0.02f);
    private static readonly Color FireRed = new Color(0.95f, 0.12f, 0.03f);
    private static readonly Color FireOrange = new Color(1.00f, 0.36f, 0.05f);
    private static readonly Color FireYellow = new Color(1.00f, 0.66f, 0.18f);
    private static readonly Color FireCore = new Color(1.00f, 0.88f, 0.58f);

    private static readonly Color NightNavy = new Color(0.13f, 0.17f, 0.48f);
    private static readonly Color NightIndigo = new Color(0.34f, 0.20f, 0.66f);
    private static readonly Color NightBlue = new Color(0.16f, 0.34f, 0.80f);

    private static readonly Color StormDeep = new Color(0.26f, 0.29f, 0.38f);
    private static readonly Color StormGrey = new Color(0.42f, 0.47f, 0.56f);
    private static readonly Color StormLight = new Color(0.76f, 0.81f, 0.90f);
    private static readonly Color StormViolet = new Color(0.37f, 0.32f, 0.52f);
    private static readonly Color StormFlash = new Color(0.93f, 0.96f, 1.00f);

    private static readonly Color BlossomDeep = new Color(0.85f, 0.36f, 0.55f);
    private static readonly Color BlossomPink = new Color(1.00f, 0.60f, 0.74f);
    private static readonly Color BlossomPale = new Color(1.00f, 0.88f, 0.93f);

    /// <summary>
    /// Harmony accessor onto the private m_isLayoutDirty field of TMP_Text. PaintLive reads it to
    /// spot a pending rebuild.
    /// </summary>
    private static readonly AccessTools.FieldRef<TMP_Text, bool> LayoutDirty =
        AccessTools.FieldRefAccess<TMP_Text, bool>("m_isLayoutDirty");

    /// <summary>
    /// BlossomOf maps an original font material to its blossom copy, and SourceOf maps each copy
    /// back. Dress fills both together, so a key in SourceOf marks a copy.
    /// </summary>
    private static readonly Dictionary<Material, Material> BlossomOf = new();
    private static readonly Dictionary<Material, Material> SourceOf = new();

    /// <summary>
    /// Besides the storm scroll speed, this 0.35 also serves as a weight in the fire, storm, gold
    /// shimmer, rainbow hue speed and blossom drift math.
    /// </summary>
    internal const float StormDrift = 0.35f;

    /// <summary>
    /// The blossom sheet repeats every 1.2 text heights. BlossomDrift scrolls it by 0.03 UV units
    /// per second.
    /// </summary>
    private const float BlossomTile = 1.2f;
    private const float BlossomDrift = 0.03f;

    /// <summary>
    /// Holds the loaded sheet or null. _blossomTried turns the load into a single attempt, even
    /// when it fails.
    /// </summary>
    private static Texture2D? _blossomTex;
    private static bool _blossomTried;

    /// <summary>
    /// SealPath is where Save writes and SealReadPath is where Read looks. Load treats any
    /// difference between the two as a move.
    /// </summary>
    private static string SealPath => FinalAscentStore.State(SealFileName);
    private static string ReadPath => FinalAscentStore.ReadPath(FileName, new[] { OldFileName });
    private static string SealReadPath => FinalAscentStore.ReadPath(SealFileName, Array.Empty<string>());

    /// <summary>
    /// Each of these goes through Done, which may re-verify the stored seal on that call.
    /// </summary>
    internal static bool FinalDone => Done(Final);
    internal static bool ApocalypseDone => Done(Apocalypse);
    internal static bool ScoutmasterDone => Done(Scoutmaster);
    internal static bool ThunderstormDone => Done(Thunderstorm);
    internal static bool CherryDone => Done(Cherry);
    internal static bool Frozen => _frozen;

    // A stored seal is checked against the account's identities at most once a
    // second; once the Steam identity is known, a failed check is final.
    private static bool Done(Award award)
    {
        // A confirmed award needs no seal check.
        if (award.Confirmed) return true;
        // No stored seal, or the '-' placeholder, means the award is open.
        if (string.IsNullOrEmpty(award.Text) || award.Text == "-") return false;
        // Once the Steam identity is known (_frozen), a seal that failed a check against it is not
        // re-checked; a seal that only failed before freezing still gets checked again.
        if (_frozen && award.Warned) return false;
        // realtimeSinceStartup keeps running while the time scale is zero, so the throttle also
        // works in paused menus.
        float now = Time.realtimeSinceStartup;
        // Example: LastTry starts at -99, so a first call at 3.0 s passes. A second call at 3.4 s
        // returns false without hashing.
        if (now - award.LastTry < 1f) return false;
        award.LastTry = now;
        // Matches hashes the purpose with each current identity. Before a Steam ID is known, that
        // is the machine identity alone.
        if (Matches(award, award.Text!))
        {
            // Confirmed stays set for the rest of the process, so later calls return at the first
            // check.
            award.Confirmed = true;
            Plugin.Log.LogInfo($"{Tag} Seal confirmed - {award.What} counts as done, {award.Reward} is selectable.");
            return true;
        }
        // Before freezing, a mismatch stays silent, because the Steam identity may still make it
        // match later.
        if (_frozen && !award.Warned)
        {
            award.Warned = true;
            Plugin.Log.LogWarning($"{Tag} The seal '{award.LineKey}' in {SealFileName} matches no identity of this account - {award.What} counts as open. This happens when the line was edited by hand or copied from another account. The line stays in place anyway; it is never overwritten.");
        }
        return false;
    }

    internal static int ClearedLocally()
    {
        AchievementManager manager = Singleton<AchievementManager>.Instance;
        // Without an AchievementManager instance, nothing counts as cleared.
        if (manager == null) return 0;
        // The highest ascent minus one, clamped to 0 to 8. Example: GetMaxAscent 5 gives 4, which
        // is enough for Gold; 0 or 1 gives 0.
        return Mathf.Clamp(manager.GetMaxAscent() - 1, 0, TotalAscents);
    }

    /// <summary>
    /// Auto and Plain are always open. The tiers need 1, 4 and 8 cleared ascents, and the award
    /// styles need their flag. An unlisted enum value is never unlocked.
    /// </summary>
    internal static bool Unlocked(NameStyle style, int cleared, bool final, bool apocalypse, bool scoutmaster, bool thunder, bool cherry)
    {
        switch (style)
        {
            case NameStyle.Auto:
            case NameStyle.Plain:
                return true;
            case NameStyle.Silver:
                return cleared >= 1;
            case NameStyle.Gold:
                return cleared >= 4;
            case NameStyle.Diamond:
                return cleared >= 8;
            case NameStyle.Rainbow:
                return final;
            case NameStyle.Apocalypse:
                return apocalypse;
            case NameStyle.Scoutmaster:
                return scoutmaster;
            case NameStyle.Thunderstorm:
                return thunder;
            case NameStyle.CherryBlossom:
                return cherry;
            default:
                return false;
        }
    }

    /// <summary>
    /// An explicit choice wins only when it is unlocked. Otherwise, and for Auto, the highest
    /// earned style in the order below is used.
    /// </summary>
    internal static NameStyle Resolve(NameStyle wanted, int cleared, bool final, bool apocalypse, bool scoutmaster, bool thunder, bool cherry)
    {
        if (wanted != NameStyle.Auto && Unlocked(wanted, cleared, final, apocalypse, scoutmaster, thunder, cherry)) return wanted;
        // Award order is Cherry Blossom, Thunderstorm, Scoutmaster, Apocalypse, then Rainbow,
        // followed by the tiers. Example: wanted Gold with 2 cleared and no awards falls through
        // to Silver.
        if (cherry) return NameStyle.CherryBlossom;
        if (thunder) return NameStyle.Thunderstorm;
        if (scoutmaster) return NameStyle.Scoutmaster;
        if (apocalypse) return NameStyle.Apocalypse;
        if (final) return NameStyle.Rainbow;
        if (cleared >= 8) return NameStyle.Diamond;
        if (cleared >= 4) return NameStyle.Gold;
        if (cleared < 1) return NameStyle.Plain;
        return NameStyle.Silver;
    }

    /// <summary>
    /// Display names come from the text table. Any value outside the listed cases, Auto included,
    /// shows the auto title.
    /// </summary>
    internal static string TitleOf(NameStyle style)
    {
        switch (style)
        {
            case NameStyle.Plain: return FinalAscentText.Get("name.plain");
            case NameStyle.Silver: return FinalAscentText.Get("name.silver");
            case NameStyle.Gold: return FinalAscentText.Get("name.gold");
            case NameStyle.Diamond: return FinalAscentText.Get("name.diamond");
            case NameStyle.Rainbow: return FinalAscentText.Get("name.rainbow");
            case NameStyle.Apocalypse: return FinalAscentText.Get("name.apocalypse");
            case NameStyle.Scoutmaster: return FinalAscentText.Get("name.scoutmaster");
            case NameStyle.Thunderstorm: return FinalAscentText.Get("name.thunderstorm");
            case NameStyle.CherryBlossom: return FinalAscentText.Get("name.cherryblossom");
            default: return FinalAscentText.Get("name.auto");
        }
    }

    internal static void Choose(NameStyle style)
    {
        // Picking the same style again returns at once, so it neither saves nor broadcasts.
        if (Chosen == style) return;
        Chosen = style;
        // The choice is stored through the setup memory, not in the seal file.
        FinalAscentSetupMemory.Save();
        AscentSync.BroadcastLocal();
        Plugin.Log.LogInfo($"{Tag} Name color chosen: {TitleOf(style)}.");
    }

    /// <summary>
    /// All Mark methods follow one order. Confirmed is set first so that SealLine in Save adds the
    /// current identity seals; then the file is written, the popup shown and the change broadcast.
    /// An award already done skips all of it.
    /// </summary>
    internal static void MarkFinalDone()
    {
        if (FinalDone) return;
        Final.Confirmed = true;
        Save();
        FinalAscentUnlockPopups.NameColor(NameStyle.Rainbow);
        AscentSync.BroadcastLocal();
        Plugin.Log.LogInfo($"{Tag} FINAL ASCENT CLEARED - the Rainbow is selectable from now on, and it stays so across game starts ({SealFileName}).");
    }

    internal static void MarkApocalypseDone()
    {
        if (ApocalypseDone) return;
        Apocalypse.Confirmed = true;
        Save();
        FinalAscentUnlockPopups.NameColor(NameStyle.Apocalypse);
        AscentSync.BroadcastLocal();
        Plugin.Log.LogInfo($"{Tag} APOCALYPSE WON - the Apocalypse color is selectable from now on, and it stays so across game starts ({SealFileName}, line '{Apocalypse.LineKey}').");
    }

    internal static void MarkScoutmasterDone()
    {
        if (ScoutmasterDone) return;
        Scoutmaster.Confirmed = true;
        Save();
        FinalAscentUnlockPopups.NameColor(NameStyle.Scoutmaster);
        AscentSync.BroadcastLocal();
        Plugin.Log.LogInfo($"{Tag} SCOUTMASTER - the Scoutmaster color is selectable from now on, and it stays so across game starts ({SealFileName}, line '{Scoutmaster.LineKey}').");
    }

    internal static void MarkThunderstormDone()
    {
        if (ThunderstormDone) return;
        Thunderstorm.Confirmed = true;
        Save();
        FinalAscentUnlockPopups.NameColor(NameStyle.Thunderstorm);
        AscentSync.BroadcastLocal();
        Plugin.Log.LogInfo($"{Tag} THUNDERSTORM - the Thunderstorm color is selectable from now on, and it stays so across game starts ({SealFileName}, line '{Thunderstorm.LineKey}').");
    }

    internal static void MarkCherryDone()
    {
        if (CherryDone) return;
        Cherry.Confirmed = true;
        Save();
        FinalAscentUnlockPopups.NameColor(NameStyle.CherryBlossom);
        AscentSync.BroadcastLocal();
        Plugin.Log.LogInfo($"{Tag} CHERRY BLOSSOM - all TFA badges collected, the color is selectable from now on and stays so across game starts ({SealFileName}, line '{Cherry.LineKey}').");
    }

    internal static void RestoreChoice(string value)
    {
        // The parse ignores case. A value that does not parse leaves Chosen unchanged.
        if (Enum.TryParse(value, true, out NameStyle style)) Chosen = style;
    }

    internal static void Load()
    {
        // Seals are read first. sealMoved is true when they came from somewhere other than
        // SealPath.
        bool sealMoved = Read(SealReadPath, SealPath);
        string oldPath = ReadPath;
        // The old color file is read with an empty target, so any successful read of it counts as
        // a move.
        bool colorMoved = File.Exists(oldPath) && Read(oldPath, "");
        Plugin.Log.LogInfo($"{Tag} Name color loaded: {TitleOf(Chosen)}, Final Ascent {(FinalDone ? "cleared" : "open")}, Apocalypse {(ApocalypseDone ? "won" : "open")}, Scoutmaster {(ScoutmasterDone ? "won" : "open")}, Thunderstorm {(ThunderstormDone ? "won" : "open")}, Cherry Blossom {(CherryDone ? "collected" : "open")}.");
        // Either kind of move rewrites the seal file at SealPath with the merged values.
        if (sealMoved | colorMoved) Save();
        // The old file is dropped only after the color has been saved into the setup memory, so
        // the choice is not lost in between.
        if (colorMoved)
        {
            FinalAscentSetupMemory.Save();
            FinalAscentStore.Drop(FileName, new[] { OldFileName });
            Plugin.Log.LogInfo($"{Tag} Name color moved into the selection file, {FileName} removed.");
        }
    }

    // Returns true when the file was read from somewhere other than where it
    // belongs, so the caller writes it to its proper place.
    private static bool Read(string from, string want)
    {
        string name = Path.GetFileName(from);
        try
        {
            // A missing file is not a move and leaves every award as it was.
            if (!File.Exists(from)) return false;
            foreach (string raw in File.ReadAllLines(from, Encoding.UTF8))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // Lines are trimmed first. Blank lines, '#' comments, and lines whose '=' is
                // missing or comes first are skipped.
                if (line.Length == 0 || line[0] == '#' || eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                // '-' and empty values never overwrite a seal that is already held.
                bool hasValue = value != "-" && !string.IsNullOrEmpty(value);
                // Keys are compared exactly, so case matters.
                if (key == "siegel")
                {
                    if (hasValue) Final.Text = value;
                }
                else if (key == Apocalypse.LineKey)
                {
                    if (hasValue) Apocalypse.Text = value;
                }
                else if (key == Scoutmaster.LineKey)
                {
                    if (hasValue) Scoutmaster.Text = value;
                }
                else if (key == Thunderstorm.LineKey)
                {
                    if (hasValue) Thunderstorm.Text = value;
                }
                else if (key == Cherry.LineKey)
                {
                    if (hasValue) Cherry.Text = value;
                }
                else if (key == "final")
                {
                    // A "final = 1" line confirms the Final award directly, without any seal
                    // check.
                    if (value == "1") Final.Confirmed = true;
                }
                else if (key == "farbe" && Enum.TryParse(value, true, out NameStyle style))
                {
                    Chosen = style;
                }
            }
            // Example: a read from a fallback path while want is SealPath returns true. A read
            // from SealPath itself returns false.
            return !string.Equals(from, want, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // Any read error is logged, and values already read before the failure stay in place.
            Plugin.Log.LogWarning($"{Tag} {name} unreadable ({ex.Message}) - defaults apply.");
            return false;
        }
    }

    internal static void Save()
    {
        try
        {
            // The whole file is rebuilt on every save, with a fixed header.
            var sb = new StringBuilder();
            sb.AppendLine("# The cleared Final Ascent. Written");
            sb.AppendLine("# as soon as it ended alive on PEAK or higher.");
            sb.AppendLine("#");
            sb.AppendLine("# apokalypse: a won Apocalypse run without");
            sb.AppendLine("# modifications - all weather on, no special mode,");
            sb.AppendLine("# level Normal or higher, PEAK or higher, alive at the goal.");
            sb.AppendLine("#");
            sb.AppendLine("# scoutmaster: the Final Ascent alive at PEAK, with");
            sb.AppendLine("# unmodified Apocalypse on Brutal.");
            sb.AppendLine("#");
            sb.AppendLine("# gewitter: like apokalypse, the whole run on Nightmare.");
            sb.AppendLine("#");
            sb.AppendLine("# kirschbluete: all TFA badges of the collection unlocked.");
            sb.AppendLine("#");
            sb.AppendLine("# The numbers in it are bound to this Steam account");
            sb.AppendLine("# and cannot sensibly be set by hand - anyone who");
            sb.AppendLine("# tries gets a warning in the log at the next start");
            sb.AppendLine("# and an open Final Ascent.");
            sb.AppendLine("#");
            sb.AppendLine("# Separate file, so that resetting the name color");
            sb.AppendLine("# does not take the award with it.");
            sb.AppendLine();
            // SealLine also stores the merged list back into each award's Text.
            sb.AppendLine(Final.LineKey + " = " + SealLine(Final));
            sb.AppendLine(Apocalypse.LineKey + " = " + SealLine(Apocalypse));
            sb.AppendLine(Scoutmaster.LineKey + " = " + SealLine(Scoutmaster));
            sb.AppendLine(Thunderstorm.LineKey + " = " + SealLine(Thunderstorm));
            sb.AppendLine(Cherry.LineKey + " = " + SealLine(Cherry));
            // Written as UTF-8 with a byte order mark; Read decodes it as UTF-8.
            File.WriteAllText(SealPath, sb.ToString(), new UTF8Encoding(true));
            // Retire is reached only after a successful write.
            FinalAscentStore.Retire(SealFileName, Array.Empty<string>());
        }
        catch (Exception ex)
        {
            // A failed write is only logged. The Confirmed flags stay set in memory for this run.
            Plugin.Log.LogWarning($"{Tag} {SealFileName} not writable: {ex.Message}");
        }
    }

    // The identities a seal is bound to. Only cached once the Steam identity is
    // known; until then the machine identity alone is used and asked again.
    private static string[] Who()
    {
        // The cache is hit only after a Steam ID has been seen.
        if (_who != null) return _who;
        string? steam = SteamId();
        var list = new List<string>(2);
        // The Steam identity comes first, then machine name and user name joined by '|'.
        if (steam != null) list.Add("steam:" + steam);
        list.Add(Environment.MachineName + "|" + Environment.UserName);
        string[] who = list.ToArray();
        // Without Steam the list is rebuilt on the next call, so a Steam ID found later still
        // joins in.
        if (steam != null)
        {
            _who = who;
            _frozen = true;
        }
        return who;
    }

    private static IEnumerable<string> Identities() => Who();

    /// <summary>
    /// Reading Owners can freeze the identity cache, just like any other call to Who.
    /// </summary>
    internal static string[] Owners => Who();

    /// <summary>
    /// Gives one seal per identity, comma-joined, skipping failed hashes and duplicates. With a
    /// Steam ID that is two 64-character hex seals; if every hash fails, it is an empty string.
    /// </summary>
    internal static string SealFor(string purpose)
    {
        var seals = new List<string>();
        foreach (string identity in Who())
        {
            string seal = Seal(purpose, identity);
            if (seal != "-" && !seals.Contains(seal)) seals.Add(seal);
        }
        return string.Join(",", seals.ToArray());
    }

    /// <summary>
    /// Keeps the stored seals in order, dropping blanks, '-' and repeats, then appends any of this
    /// account's seals not yet present. Example: stored "a, a" with one new seal b gives "a,b".
    /// </summary>
    internal static string SealAdd(string purpose, string? stored)
    {
        var seals = new List<string>();
        foreach (string part in (stored ?? "").Split(',', StringSplitOptions.None))
        {
            string seal = part.Trim();
            if (seal.Length > 0 && seal != "-" && !seals.Contains(seal)) seals.Add(seal);
        }
        foreach (string identity in Who())
        {
            string seal = Seal(purpose, identity);
            if (seal != "-" && !seals.Contains(seal)) seals.Add(seal);
        }
        return string.Join(",", seals.ToArray());
    }

    /// <summary>
    /// True when any trimmed comma part equals the seal of any current identity. Null, empty or '-'
    /// never matches.
    /// </summary>
    internal static bool SealMatches(string purpose, string? stored)
    {
        if (string.IsNullOrEmpty(stored) || stored == "-") return false;
        foreach (string identity in Identities())
        {
            string seal = Seal(purpose, identity);
            if (seal == "-") continue;
            foreach (string part in stored!.Split(',', StringSplitOptions.None))
                if (part.Trim() == seal) return true;
        }
        return false;
    }

    internal static string? SteamId()
    {
        // Only a non-null result is cached, so a lookup that found nothing runs again on the next
        // call.
        if (_steamId != null) return _steamId;
        _steamId = FindSteamId();
        return _steamId;
    }

    // Looked up by reflection so the add-on still loads without Steam.
    private static string? FindSteamId()
    {
        try
        {
            // Each reflection step tolerates a missing type, method or result by ending in null.
            Type? steamUser = AccessTools.TypeByName("Steamworks.SteamUser");
            MethodInfo? getId = steamUser != null ? AccessTools.Method(steamUser, "GetSteamID") : null;
            object? id = getId != null ? getId.Invoke(null, null) : null;
            if (id == null) return null;
            // Uses the m_SteamID field when it exists, and otherwise falls back to ToString.
            FieldInfo? raw = AccessTools.Field(id.GetType(), "m_SteamID");
            string? text = raw != null ? Convert.ToString(raw.GetValue(id)) : id.ToString();
            // Accepts only text of at least six characters that are all decimal digits.
            if (string.IsNullOrEmpty(text) || text!.Length < 6) return null;
            foreach (char ch in text)
                if (ch < '0' || ch > '9') return null;
            return text == "0" ? null : text;
        }
        catch
        {
            // Any exception during the lookup counts as no Steam ID.
            return null;
        }
    }

    private static string Seal(Award award, string identity) => Seal(award.Purpose, identity);

    /// <summary>
    /// HMAC-SHA256 with a fixed key over purpose, '|' and identity, returned as 64 lowercase hex
    /// digits. '-' signals failure, and every caller skips that value.
    /// </summary>
    private static string Seal(string purpose, string identity)
    {
        try
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("TellaVelPatches/FinalAscent/Siegel/v1"));
            byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose + "|" + identity));
            var sb = new StringBuilder(hash.Length * 2);
            // "x2" gives two lowercase hex digits per byte, so stored seals compare as exact
            // strings.
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{Tag} Seal could not be computed: {ex.Message}");
            return "-";
        }
    }

    // Stored seals are kept as they are; a confirmed award adds the seals of
    // the current identities.
    private static string SealLine(Award award)
    {
        var seals = new List<string>();
        if (!string.IsNullOrEmpty(award.Text) && award.Text != "-")
        {
            foreach (string part in award.Text!.Split(',', StringSplitOptions.None))
            {
                string seal = part.Trim();
                if (seal.Length > 0 && !seals.Contains(seal)) seals.Add(seal);
            }
        }
        // Only a confirmed award gains new seals. An unconfirmed award writes its stored line back
        // as read.
        if (award.Confirmed)
        {
            foreach (string identity in Who())
            {
                string seal = Seal(award, identity);
                if (seal != "-" && !seals.Contains(seal)) seals.Add(seal);
            }
        }
        // With nothing to write, the line gets the '-' placeholder and Text is left as it was.
        if (seals.Count == 0) return "-";
        // Text is replaced with the merged list, so later checks see the new seals as well.
        award.Text = string.Join(",", seals.ToArray());
        return award.Text;
    }

    private static bool Matches(Award award, string stored) => SealMatches(award.Purpose, stored);

    internal static void Paint(TMP_Text text, NameStyle style)
    {
        // A missing or inactive text is left alone.
        if (text == null || !text.isActiveAndEnabled) return;
        // Dress runs before the rebuild, so Colorize and Extra see the final material when they
        // test for the blossom copy.
        Dress(text, style);
        // The base color is set to white; PaintLive treats any other color as a sign of an outside
        // change and repaints fully.
        text.color = Color.white;
        // Regenerates the mesh now, so textInfo holds fresh vertices to recolor.
        text.ForceMeshUpdate(false, false);
        TMP_TextInfo info = text.textInfo;
        // Colorize returns false only for an empty or out-of-range text, so there is nothing to
        // push.
        if (!Colorize(info, style)) return;
        // True from Extra means more than colors changed, so all vertex data is pushed at once.
        if (Extra(text, info, style))
        {
            text.UpdateVertexData(TMP_VertexDataUpdateFlags.All);
            return;
        }
        // Otherwise only the colors are copied into each sub-mesh. The Min guards against having
        // fewer mesh slots than materials.
        for (int i = 0; i < Mathf.Min(info.materialCount, info.meshInfo.Length); i++)
        {
            info.meshInfo[i].mesh.colors32 = info.meshInfo[i].colors32;
            text.UpdateGeometry(info.meshInfo[i].mesh, i);
        }
    }

    // Repaints only the colors as long as the mesh is still the one last
    // generated; anything that rebuilds the text goes through a full Paint.
    internal static void PaintLive(TMP_Text text, NameStyle style)
    {
        if (text == null || !text.isActiveAndEnabled) return;
        Dress(text, style);
        // On the first sight of a text, LookOf also subscribes it to the regeneration callback.
        Look look = LookOf(text);
        TMP_TextInfo info = text.textInfo;
        // A pending property or layout change, an outside color change, or a textInfo that belongs
        // to another component all trigger a full Paint.
        if (text.havePropertiesChanged || LayoutDirty(text) || text.color != Color.white
            || info == null || info.textComponent != text)
        {
            Paint(text, style);
        }
        else
        {
            // A style already painted on this mesh is skipped only if it is static. Only Auto,
            // Plain and unlisted values count as static.
            if (look.Painted && look.Style == style && !Moving(style)) return;
            if (Colorize(info, style))
                text.UpdateVertexData(Extra(text, info, style) ? TMP_VertexDataUpdateFlags.All : TMP_VertexDataUpdateFlags.Colors32);
        }
        // Recorded after either path. Regenerated clears Painted when TMP regenerates the text.
        look.Style = style;
        look.Painted = true;
    }

    /// <summary>
    /// Every listed style changes with time, so PaintLive recolors it on every call.
    /// </summary>
    private static bool Moving(NameStyle style) =>
        style == NameStyle.Silver || style == NameStyle.Gold || style == NameStyle.Diamond
        || style == NameStyle.Rainbow || style == NameStyle.Apocalypse || style == NameStyle.Scoutmaster
        || style == NameStyle.Thunderstorm || style == NameStyle.CherryBlossom;

    /// <summary>
    /// Returns true when vertex data beyond the colors was changed, so callers push everything.
    /// Cherry Blossom adds petals only on the blossom material, at the palest UV found on the
    /// sheet.
    /// </summary>
    private static bool Extra(TMP_Text text, TMP_TextInfo info, NameStyle style)
    {
        switch (style)
        {
            case NameStyle.Scoutmaster:
                return AscentStarDust.Sprinkle(text, info);
            case NameStyle.Thunderstorm:
                return AscentBolt.Strike(text, info);
            case NameStyle.CherryBlossom:
                if (!Blooming(text.fontSharedMaterial)) return false;
                AscentPetal.Drop(text, info, _petalUv);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Holds the last painted style for each text. GoneLooks is scratch space used while pruning.
    /// </summary>
    private static readonly Dictionary<TMP_Text, Look> Looks = new();
    private static readonly List<TMP_Text> GoneLooks = new();

    /// <summary>
    /// A single delegate instance, so every subscription uses the same object.
    /// </summary>
    private static readonly Action<TMP_TextInfo> OnRegenerated = Regenerated;
    /// <summary>
    /// Called when TMP regenerates a tracked text. Clearing Painted makes the next PaintLive
    /// recolor the new mesh.
    /// </summary>
    private static void Regenerated(TMP_TextInfo? info)
    {
        if (info is null || info.textComponent == null) return;
        if (Looks.TryGetValue(info.textComponent, out Look? look)) look.Painted = false;
    }

    private static Look LookOf(TMP_Text text)
    {
        // One subscription, lifetime of the process: on every scene load the
        // destroyed titles are dropped, so the dictionary does not keep them.
        if (!_looksHooked)
        {
            _looksHooked = true;
            SceneManager.sceneLoaded += static (_, _) => ForgetLooks();
        }
        // The first sight of a text creates its record and subscribes it once; later calls reuse
        // both.
        if (!Looks.TryGetValue(text, out Look? look))
        {
            look = new Look();
            Looks[text] = look;
            text.OnPreRenderText += OnRegenerated;
        }
        return look;
    }

    private static void ForgetLooks()
    {
        // Destroyed components compare equal to null under Unity's ==, so they are collected first
        // and removed after the loop, because removing while enumerating Keys would throw.
        GoneLooks.Clear();
        foreach (TMP_Text key in Looks.Keys)
            if (key == null) GoneLooks.Add(key!);
        for (int i = 0; i < GoneLooks.Count; i++) Looks.Remove(GoneLooks[i]);
        GoneLooks.Clear();
    }

    private static bool _looksHooked;

    // Fire needs the vertical extent of the whole text, not of one letter - the
    // flame line has to run through the name as a continuous front.
    private static void Blaze(TMP_TextInfo info, int first, int count)
    {
        // Bounds cover visible letters only. TMP quads run bottom-left, top-left, top-right,
        // bottom-right, which is why those vertices are used for the edges.
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxY = float.MinValue;
        for (int i = first; i < first + count; i++)
        {
            var c = info.characterInfo[i];
            if (!c.isVisible) continue;
            Vector3[] v = info.meshInfo[c.materialReferenceIndex].vertices;
            int j = c.vertexIndex;
            minX = Mathf.Min(minX, v[j].x);
            minY = Mathf.Min(minY, Mathf.Min(v[j].y, v[j + 3].y));
            maxY = Mathf.Max(maxY, Mathf.Max(v[j + 1].y, v[j + 2].y));
        }
        float height = maxY - minY;
        // With no visible letter, maxY stays at MinValue, the height is negative, and the text is
        // left unpainted.
        if (height <= 0) return;

        float now = Time.unscaledTime;
        // The whole text breathes - a gentle pulse between embers and blaze, so
        // the name is alive even when nothing in the noise happens to move.
        float glow = 0.92f + 0.08f * Mathf.PerlinNoise(now * 5.3f, 7.7f);

        for (int i = first; i < first + count; i++)
        {
            var c = info.characterInfo[i];
            if (!c.isVisible) continue;
            var m = info.meshInfo[c.materialReferenceIndex];
            int j = c.vertexIndex;
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 v = m.vertices[j + corner];
                // x is scaled by the height, not the width, so the flame keeps its size on long
                // names. A name four heights wide spans x from 0 to 4.
                float x = (v.x - minX) / height;
                float y = Mathf.Clamp01((v.y - minY) / height);
                m.colors32[j + corner] = FireAt(x, y, now, glow);
            }
        }
    }

    // A night sky over the whole name, measured like the fire.
    private static void Starry(TMP_TextInfo info, int first, int count)
    {
        // Same bounds pass as in Blaze. A text with no visible letters is left as it is.
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxY = float.MinValue;
        for (int i = first; i < first + count; i++)
        {
            var c = info.characterInfo[i];
            if (!c.isVisible) continue;
            Vector3[] v = info.meshInfo[c.materialReferenceIndex].vertices;
            int j = c.vertexIndex;
            minX = Mathf.Min(minX, v[j].x);
            minY = Mathf.Min(minY, Mathf.Min(v[j].y, v[j + 3].y));
            maxY = Mathf.Max(maxY, Mathf.Max(v[j + 1].y, v[j + 2].y));
        }
        float height = maxY - minY;
        if (height <= 0) return;

        float now = Time.unscaledTime;
        for (int i = first; i < first + count; i++)
        {
            var c = info.characterInfo[i];
            if (!c.isVisible) continue;
            var m = info.meshInfo[c.materialReferenceIndex];
            int j = c.vertexIndex;
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 v = m.vertices[j + corner];
                float x = (v.x - minX) / height;
                float y = Mathf.Clamp01((v.y - minY) / height);
                m.colors32[j + corner] = NightAt(x, y, now);
            }
        }
    }

    /// <summary>
    /// The night palette for other callers: a fixed blue, and the live color at mid-width slightly
    /// above the centre.
    /// </summary>
    internal static Color NightInk => NightBlue;

    internal static Color NightNow() => NightAt(0.5f, 0.6f, Time.unscaledTime);

    internal static Color32 NightAt(float x, float y, float now)
    {
        // A slow wave between navy, indigo and blue, a little lighter towards
        // the top; it stays on the violet axis, so it is never plain blue.
        float wave = x * 0.28f - now * 0.06f;
        // 6.2832 is one full turn, so the wave repeats every unit: about 3.6 text heights along x,
        // and every 16.7 seconds in time.
        float a = 0.5f + 0.5f * Mathf.Sin(wave * 6.2832f);
        // The 2.1 radian offset keeps the blue mix out of step with the navy-indigo mix.
        float b = 0.5f + 0.5f * Mathf.Sin(wave * 6.2832f + 2.1f);
        Color c = Color.Lerp(Color.Lerp(NightNavy, NightIndigo, a), NightBlue, 0.55f * b);
        // Brightness runs from 0.85 at the bottom to 1.1 at the top.
        float light = Mathf.Lerp(0.85f, 1.1f, y);
        return new Color(c.r * light, c.g * light, c.b * light, 1f);
    }

    // One storm for the whole name: the grey cloud band rolls across, a violet
    // backlight drifts behind it, and the lightning snaps a white hot core over
    // everything at once. The cloud has to be continuous from letter to letter -
    // letter-sized storms would be eight separate showers.
    private static void Stormy(TMP_TextInfo info, int first, int count)
    {
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxY = float.MinValue;
        for (int i = first; i < first + count; i++)
        {
            var c = info.characterInfo[i];
            if (!c.isVisible) continue;
            Vector3[] v = info.meshInfo[c.materialReferenceIndex].vertices;
            int j = c.vertexIndex;
            minX = Mathf.Min(minX, v[j].x);
            minY = Mathf.Min(minY, Mathf.Min(v[j].y, v[j + 3].y));
            maxY = Mathf.Max(maxY, Mathf.Max(v[j + 1].y, v[j + 2].y));
        }
        float height = maxY - minY;
        if (height <= 0) return;

        float now = Time.unscaledTime;
        // One flash value per name, keyed by AscentBolt from this character range, so every letter
        // lights up together.
        float flash = AscentBolt.Flash(AscentBolt.KeyOf(info, first, count), now, out _, out _);
        for (int i = first; i < first + count; i++)
        {
            var c = info.characterInfo[i];
            if (!c.isVisible) continue;
            var m = info.meshInfo[c.materialReferenceIndex];
            int j = c.vertexIndex;
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 v = m.vertices[j + corner];
                float x = (v.x - minX) / height;
                float y = Mathf.Clamp01((v.y - minY) / height);
                m.colors32[j + corner] = StormAt(x, y, now, flash);
            }
        }
    }

    private static Color32 StormAt(float x, float y, float now, float flash)
    {
        // The cloud front rolls along the name: x - t*c, so it reads as a front
        // sweeping across instead of a texture crawling in place.
        float wave = x - now * StormDrift;
        // A broad noise layer weighted 0.65 plus a finer one weighted 0.35.
        float n = 0.65f * Mathf.PerlinNoise(wave * 0.32f, y * 0.55f + 3.1f)
                  + StormDrift * Mathf.PerlinNoise(wave * 0.7f, y * 1.1f + 5.7f);
        // The contrast is stretched around the middle. Example: n 0.6 becomes 0.76, and n 0.4
        // becomes 0.24.
        n = Mathf.Clamp01((n - 0.5f) * 2.6f + 0.5f);   // cloud banks, not a uniform mist

        // Violet worked into the grey rather than added on top of it.
        Color c = Color.Lerp(Color.Lerp(StormDeep, StormGrey, n), StormViolet, StormDrift * (1f - n));

        // Ceiling to horizon
        float light = Mathf.Lerp(0.8f, 1.05f, y);
        c = new Color(c.r * light, c.g * light, c.b * light, 1f);

        // The thick cloud tops catch the light first - silver-blue on top of the
        // grey, not a second dark layer.
        float top = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.85f, n));
        // Highlights grow brighter with height: lit runs from 0.75 at the bottom to 1.1 at the
        // top.
        float lit = 0.75f + StormDrift * y;
        c = Color.Lerp(c, new Color(StormLight.r * lit, StormLight.g * lit, StormLight.b * lit, 1f),
                          top * (0.45f + 0.55f * y));

        // The strike washes the whole storm out white.
        return Color.Lerp(c, StormFlash, flash * (0.7f + 0.3f * y));
    }

    /// <summary>
    /// The link ID is the prefix plus the style's integer value; PaintNames parses it back.
    /// </summary>
    internal static string NameLink(NameStyle style) => NameLinkHead + (int)style;

    // Names live in links, so addressing is by link rather than by material,
    // and the range comes from the link itself.
    internal static bool PaintNames(TMP_TextInfo? info)
    {
        if (info is null) return false;
        bool any = false;
        for (int i = 0; i < info.linkCount; i++)
        {
            TMP_LinkInfo link = info.linkInfo[i];
            string id = link.GetLinkID();
            // Links without the prefix belong to other markup and are skipped.
            if (id is null || !id.StartsWith(NameLinkHead, StringComparison.Ordinal)) continue;
            // A non-numeric suffix is skipped. A number outside the enum still reaches Colorize,
            // where ColorFor paints it white.
            if (!int.TryParse(id.AsSpan(NameLinkHead.Length), out int style)) continue;
            // Each link colors only its own character range. The |= keeps the result true once any
            // range was painted.
            any |= Colorize(info, (NameStyle)style, link.linkTextfirstCharacterIndex, link.linkTextLength);
        }
        return any;
    }

    private static bool Colorize(TMP_TextInfo info, NameStyle style) => Colorize(info, style, 0, info.characterCount);

    private static bool Colorize(TMP_TextInfo info, NameStyle style, int first, int count)
    {
        // The count is clipped to the characters that exist. Example: first 10 with count 8 in a
        // 14-character text gives count 4.
        count = Mathf.Min(count, info.characterCount - first);
        if (first < 0 || count <= 0) return false;
        // The award styles paint the whole range as one field. The other styles color each letter
        // by its index within the range.
        if (style == NameStyle.Apocalypse) Blaze(info, first, count);
        else if (style == NameStyle.Scoutmaster) Starry(info, first, count);
        else if (style == NameStyle.Thunderstorm) Stormy(info, first, count);
        else if (style == NameStyle.CherryBlossom) Blossomy(info, first, count);
        else
            for (int i = 0; i < count; i++)
            {
                var info1 = info.characterInfo[first + i];
                if (!info1.isVisible) continue;
                Color32 walnut = ColorFor(style, i, count);
                Color32[] colors = info.meshInfo[info1.materialReferenceIndex].colors32;
                int v = info1.vertexIndex;
                colors[v] = walnut; colors[v + 1] = walnut; colors[v + 2] = walnut; colors[v + 3] = walnut;
            }
        // Returns true even when every letter was invisible.
        return true;
    }

    // Heat rises from below, and the flame line between the zones moves with
    // noise of its own - that ragged edge is what reads as fire rather than as
    // a gradient.
    private static Color32 FireAt(float x, float y, float now, float glow)
    {
        // The base moves slower than the tongues, so the flame line breathes
        // slowly while its tongues keep licking.
        float a = Mathf.PerlinNoise(x * 0.9f + now * 0.25f, y * 1.2f - now * 1.6f);
        float tongues = Mathf.PerlinNoise(x * 2.4f - now * 0.4f, y * 2.8f - now * 3.9f);
        float flame = 0.65f * a + StormDrift * tongues;

        // Example: y 0.5 with flame 0.5 and full glow gives a heat of 0.35 + 0.16 = 0.51, which
        // lands 70% of the way from red to orange.
        float heat = Mathf.Clamp01(y * 0.7f + (flame - 0.5f) * 1.25f + FireHeatLift) * glow;

        Color Lerp(Color p, Color q, float t) => Color.Lerp(p, q, t);
        // There are four bands: deep to red below 0.3, red to orange up to 0.6, orange to yellow
        // up to 0.85, then at most 60% of the way to the core, so even the hottest point stays
        // short of FireCore.
        Color col = heat < 0.3f ? Lerp(FireDeep, FireRed, heat / 0.3f)
                  : heat < 0.6f ? Lerp(FireRed, FireOrange, (heat - 0.3f) / 0.3f)
                  : heat < 0.85f ? Lerp(FireOrange, FireYellow, (heat - 0.6f) / 0.25f)
                  : Lerp(FireYellow, FireCore, (heat - 0.85f) / 0.15f * 0.6f);
        return col;
    }

    private static Color32 ColorFor(NameStyle style, int index, int count)
    {
        float now = Time.unscaledTime;
        switch (style)
        {
            case NameStyle.Silver:
                return Shimmer(SilverColor, index, now, 2.0f, 0.20f);
            case NameStyle.Gold:
                return Shimmer(GoldColor, index, now, 2.5f, StormDrift);
            case NameStyle.Diamond:
                // A slow highlight glides over the diamond text and lets each
                // letter breathe slightly its own hue.
                float span = Mathf.Max(count, 1);
                // The spark runs from 0.3 of the span before the first letter to 0.3 after the
                // last. It repeats every 1.6/0.9, about 1.78 seconds, so it leaves the name and
                // re-enters it.
                float spark = (now * 0.9f % 1.6f) * span - span * 0.3f;
                float proximity = Mathf.Abs(index - spark);
                // A letter one step away from the spark gets glow e^-0.9, about 0.41.
                float glow = Mathf.Exp(-proximity * proximity * 0.9f);   // bell around the sparkle
                Color.RGBToHSV(DiamondColor, out float hue, out float sat, out float val);
                // The hue sways up to 0.045 each way, with the phase shifted from letter to
                // letter.
                hue = Mathf.Repeat(hue + (Mathf.Sin(now * 1.3f + index * 0.25f) * 0.045f), 1f);
                // Near the spark, saturation drops by up to 75% and the color moves up to 85%
                // towards white.
                return Color32.Lerp(Color.HSVToRGB(hue, sat * (1 - 0.75f * glow), val), Color.white, glow * 0.85f);
            case NameStyle.Rainbow:
                // A full hue cycle takes 1/0.35, about 2.9 seconds. Neighbouring letters sit 0.085
                // apart, so about 12 letters span one cycle.
                return Color.HSVToRGB(Mathf.Repeat(now * StormDrift + index * 0.085f, 1f), 0.82f, 1f);
            // The award styles are painted over the whole name elsewhere; these
            // are their plain stand-ins.
            case NameStyle.Apocalypse:
                return FireOrange;
            case NameStyle.Scoutmaster:
                return NightBlue;
            case NameStyle.Thunderstorm:
                return StormGrey;
            case NameStyle.CherryBlossom:
                return BlossomPink;
            default:
                return Color.white;
        }
    }

    private static Color32 Shimmer(Color32 baseColor, int index, float now, float speed, float intensity)
    {
        // The wave runs from 0 to 1 per letter, shifted 0.4 radians per index. intensity caps the
        // move to white: 20% for Silver, 35% for Gold.
        float wave = 0.5f + 0.5f * Mathf.Sin(now * speed + index * 0.4f);
        return Color32.Lerp(baseColor, Color.white, wave * intensity);
    }

    // Only the blossom copies made in Dress wear the blossom sheet.
    private static bool Blooming(Material? material) => material != null && SourceOf.ContainsKey(material);

    // Cherry Blossom swaps the text onto a copy of its material that carries
    // the blossom sheet as face texture; any other style hands the original back.
    private static void Dress(TMP_Text text, NameStyle style)
    {
        Material material = text.fontSharedMaterial;
        if (material == null) return;

        // For text already on a blossom copy, any other style returns it to the original if that
        // still exists; Cherry Blossom keeps the copy.
        if (SourceOf.TryGetValue(material, out Material source))
        {
            if (style != NameStyle.CherryBlossom && source != null) text.fontSharedMaterial = source;
            return;
        }

        if (style != NameStyle.CherryBlossom) return;

        // A missing or destroyed copy is rebuilt.
        if (!BlossomOf.TryGetValue(material, out Material blossom) || blossom == null)
        {
            Texture2D? tex = BlossomTexture();
            // Without the sheet or a _FaceTex slot, the text stays on its own material and
            // Blossomy falls back to the pink field.
            if (tex == null || !material.HasProperty("_FaceTex")) return;
            // The copy is flagged DontSave, so Unity does not save it with a scene.
            blossom = new Material(material)
            {
                name = material.name + " (FA Kirschbluete)",
                hideFlags = HideFlags.DontSave,
            };
            blossom.SetTexture("_FaceTex", tex);
            // Scale one and offset zero; the tiling comes from the uvs2 values written in
            // Blossomy.
            blossom.SetTextureScale("_FaceTex", Vector2.one);
            blossom.SetTextureOffset("_FaceTex", Vector2.zero);
            BlossomOf[material] = blossom;
            SourceOf[blossom] = material;   // so a copy can tell its source
        }
        text.fontSharedMaterial = blossom;
    }

    private static Texture2D? BlossomTexture()
    {
        // One attempt per process; after a failed load this keeps returning null.
        if (_blossomTried) return _blossomTex;
        _blossomTried = true;
        try
        {
            // The sheet is looked up in a Names folder next to the add-on's assembly.
            string atlasPath = Path.Combine(Path.GetDirectoryName(typeof(AscentTitle).Assembly.Location) ?? ".", "Names", "cherryblossom.png");
            if (!File.Exists(atlasPath))
            {
                Plugin.Log.LogWarning("[FinalAscent] Cherry Blossom: Names/cherryblossom.png missing - pink color field instead of blossoms.");
                return null;
            }

            // The 2x2 size is only a starting point; LoadImage resizes the texture to the image.
            var sheet = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = "FA_CherryBlossom", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Passing false keeps the pixels readable, which Palest needs.
            if (!sheet.LoadImage(File.ReadAllBytes(atlasPath), false))
            {
                Plugin.Log.LogWarning("[FinalAscent] Cherry Blossom: image unreadable - pink color field instead of blossoms.");
                return null;
            }
            _petalUv = Palest(sheet);
            // Repeat wrapping lets the drifting UVs tile the sheet endlessly.
            sheet.wrapMode = TextureWrapMode.Repeat;
            sheet.filterMode = FilterMode.Trilinear;
            sheet.anisoLevel = 2;
            _blossomTex = sheet;
        }
        catch (Exception wx)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Cherry Blossom: {wx.Message} - pink color field instead of blossoms.");
        }
        return _blossomTex;
    }

    /// <summary>
    /// Stays at the centre of the sheet until a sheet has been loaded.
    /// </summary>
    private static Vector2 _petalUv = new(0.5f, 0.5f);

    // The centre of the brightest 3x3 neighbourhood of the sheet, as UV.
    private static Vector2 Palest(Texture2D tex)
    {
        Color32[] px = tex.GetPixels32();
        int w = tex.width, h = tex.height;
        int best = -1, where = 0;
        // Border pixels are skipped so every 3x3 window stays inside the sheet. On a sheet smaller
        // than 3x3, where stays at 0.
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
            {
                int sum = 0;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        Color32 c = px[(y + dy) * w + (x + dx)];
                        sum += c.r + c.g + c.b;
                    }
                // The strict > keeps the first of several equal windows in scan order.
                if (sum > best) { best = sum; where = y * w + x; }
            }
        // The +0.5 targets the pixel centre. Example: pixel (10, 20) on a 64x64 sheet gives UV
        // (0.164, 0.320).
        return new((where % w + 0.5f) / w, (where / w + 0.5f) / h);
    }

    // On the blossom material the sheet scrolls slowly under the name through
    // uvs2 and a light wave runs over it; everywhere else a pink color field.
    private static void Blossomy(TMP_TextInfo info, int first, int count)
    {
        float minX = float.MaxValue, minY = float.MaxValue, maxY = float.MinValue;
        for (int i = first; i < first + count; i++)
        {
            var c = info.characterInfo[i];
            if (!c.isVisible) continue;
            Vector3[] v = info.meshInfo[c.materialReferenceIndex].vertices;
            int j = c.vertexIndex;
            minX = Mathf.Min(minX, v[j].x);
            minY = Mathf.Min(minY, Mathf.Min(v[j].y, v[j + 3].y));
            maxY = Mathf.Max(maxY, Mathf.Max(v[j + 1].y, v[j + 2].y));
        }
        float height = maxY - minY;
        if (height <= 0) return;

        float now = Time.unscaledTime;
        // Only a title that actually wears the blossom sheet gets the drift
        // and the light wave.
        bool drawn = info.textComponent != null && Blooming(info.textComponent.fontSharedMaterial);
        // The sheet drifts 0.03 UV per second across and 0.0105 UV per second upwards.
        float driftX = now * BlossomDrift;
        float driftY = now * BlossomDrift * StormDrift;
        for (int i = first; i < first + count; i++)
        {
            var c = info.characterInfo[i];
            if (!c.isVisible) continue;
            TMP_MeshInfo m = info.meshInfo[c.materialReferenceIndex];
            // Only the first material slot carries the blossom copy.
            bool painted = drawn && c.materialReferenceIndex == 0;
            int j = c.vertexIndex;
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 v = m.vertices[j + corner];
                float x = (v.x - minX) / height;
                // y stays unclamped for the UVs so the sheet is not squashed; only the color-field
                // branch clamps it.
                float y = (v.y - minY) / height;
                if (painted)
                {
                    m.uvs2[j + corner] = new Vector2(x / BlossomTile + driftX, y / BlossomTile + driftY);
                    // Here the colors only dim the sheet with a soft wave, between 88% and full
                    // white.
                    m.colors32[j + corner] = BlossomLight(x, now);
                }
                else m.colors32[j + corner] = BlossomAt(x, Mathf.Clamp01(y), now);
            }
        }
    }

    private static Color32 BlossomLight(float x, float now)
    {
        // One wave spans about 7 text heights (2π/0.9) and moves along with time.
        float q = 0.5f + 0.5f * Mathf.Sin(x * 0.9f - now * 0.7f);
        float light = Mathf.Lerp(0.88f, 1f, q);
        return new Color(light, light, light);
    }

    private static Color32 BlossomAt(float x, float y, float now)
    {
        float wave = x * 0.22f - now * 0.05f;
        float sweep = 0.5f + 0.5f * Mathf.Sin(wave * 6.2832f);
        float cloud = Mathf.PerlinNoise(x * 0.45f - now * 0.12f, y * 0.6f + 4.2f);
        // A sine sweep mixed with noise chooses between pink and pale; SmoothStep softens the
        // change between 0.3 and 0.85.
        float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.85f, 0.55f * sweep + 0.45f * cloud));
        Color col = Color.Lerp(BlossomPink, BlossomPale, t);
        // The bottom leans 45% towards deep pink, while the top shows the plain mix.
        return Color.Lerp(BlossomDeep, col, 0.55f + 0.45f * y);
    }

    /// <summary>
    /// Purpose feeds the seal hash and LineKey names the file line. What and Reward only fill log
    /// text.
    /// </summary>
    private sealed class Award
    {
        internal readonly string Purpose;
        internal readonly string LineKey;
        internal readonly string What;
        internal readonly string Reward;
        /// <summary>
        /// Stored seals, comma-joined, as read from the file or as last written.
        /// </summary>
        internal string? Text;
        internal bool Confirmed;
        /// <summary>
        /// Set once a mismatch after freezing has been logged; Done then stops checking this award.
        /// </summary>
        internal bool Warned;
        /// <summary>
        /// -99 is the "never tried" mark, so Done's first check is not throttled.
        /// </summary>
        internal float LastTry = -99f;

        internal Award(string purpose, string lineKey, string what, string reward)
        {
            Purpose = purpose;
            LineKey = lineKey;
            What = what;
            Reward = reward;
        }
    }

    /// <summary>
    /// Painted stays false until PaintLive or Paint colors the current mesh, and Regenerated resets
    /// it.
    /// </summary>
    private sealed class Look
    {
        internal NameStyle Style;
        internal bool Painted;
    }
}

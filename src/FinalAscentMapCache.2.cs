using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent;

// Builds save: a built level is not thrown away anymore.
//
// What gets saved is the packed ChainBlock[] every client rebuilds
// identically, next to the run's choices and summit line. The header
// carries a fingerprint over the exact bytes, the mod and game versions,
// the variant row, lava settings, origin, title and star flag - a saved
// map is only loaded when its key values match here and now.
//
// The file is self-contained: header up to a line with "--", the packed
// bytes and nothing after them.
internal static class FinalAscentMapCache
{
    private const string Tag = "[FinalAscent]";
    internal const string Magic = "TFAMap 1";
    // Blueprint version of the chain build; a map built under another
    // one has a different layout even when the seed matches.
    private const string ChainLayout = "B25";
    private const string MidPairLayout = "p2";
    private const string ScaledPackLayout = "w1";
    private const string End = "--";
    private const int Kept = 10;
    internal const int MaxHeaderValue = 4096;

    internal const string OriginOwn = "own";
    internal const string OriginGuest = "guest";
    internal const string OriginImported = "imported";

    private static string _gameStamp;

    internal static string CurrentFile { get; private set; }

    // A map the pre-run window picked or imported for the starting
    // seeds - the host's own file either way.
    internal static Entry Pinned { get; private set; }

    internal static void Forget() => CurrentFile = null;

    internal static void Pin(Entry entry) => Pinned = entry;

    internal static string Folder
    {
        get
        {
            // Next to the mod folder, like settings.json and Runs —
            // not under plugins/, where only *.dll belongs.
            string folder = Path.Combine(FinalAscentStore.Folder, "Maps");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    internal static string PrintOf(byte[] packed)
    {
        using SHA1 sha = SHA1.Create();
        byte[] hash = sha.ComputeHash(packed);
        var sb = new StringBuilder(Kept * 2 + 4);
        // Only the first Kept bytes of the SHA-1 are used: 10 bytes give a 20 character hex print,
        // which also names the file.
        for (int i = 0; i < Kept; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    // What a build in the room would use: the variant row as the host
    // broadcasts it, else what the run serialized.
    internal static string RoomVariants()
    {
        // The room's broadcast row takes priority so every client keys on the host's choice, not
        // its own local settings.
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom is { CustomProperties: { } } room
            && room.CustomProperties.TryGetValue("FAv", out object final)
            && final is string text)
        {
            return text;
        }
        return FinalAscentSetup.RunSerialize();
    }

    // The game build as far as a map cares: the release version plus the
    // start of the game assembly's module version id, so a rebuild with new
    // game code counts as a different build.
    internal static string GameStamp
    {
        get
        {
            // The stamp is cached for the process, since neither part changes while running.
            if (_gameStamp != null) return _gameStamp;
            // Eight hex digits of the module version id make the stamp change whenever the game
            // assembly is rebuilt, even under the same Application.version.
            string mods = typeof(Character).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
            return _gameStamp = Application.version + "+" + mods;
        }
    }

    // Every single thing a load has to agree on: seed, the serialized
    // variant row and the lava choice, this build and the game.
    private static string KeyOf(int seed, string variants, string lava,
        string mod, string game, string custom)
    {
        // Tab joins the key parts, so a tab in any part would shift them when EntryFrom splits the
        // key; Safe rejects tabs as control characters.
        string key = string.Join("\t", (seed.ToString(CultureInfo.InvariantCulture)), variants ?? "", lava ?? "", mod, game);
        return string.IsNullOrEmpty(custom) ? key : key + "\t" + custom;
    }

    // Fingerprint of the custom run the room was built from; empty when no
    // custom run is active.
    internal static string CustomPrint()
    {
        if (!FinalAscentCustomRun.Active) return "";
        using SHA256 sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(FinalAscentCustomRun.FromRoom()));
        return "custom:" + BitConverter.ToString(hash, 0, 6).Replace("-", "").ToLowerInvariant();
    }

    internal static bool IsCustomPrint(string text)
    {
        // An empty value counts as valid, so a key without a custom part reads back with Custom
        // empty.
        if (string.IsNullOrEmpty(text)) return true;
        // Kept + 9 is the seven characters of "custom:" plus twelve hex digits, the six hash bytes
        // CustomPrint writes; Kept only happens to give the same count.
        if (text.Length != Kept + 9 || !text.StartsWith("custom:", StringComparison.Ordinal)) return false;
        for (int i = 7; i < text.Length; i++) if (!Uri.IsHexDigit(text[i])) return false;
        return true;
    }

    internal static string Stamp(System.DateTime utc)
        => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    internal static void Save(byte[] packed, int seed, string variants, string lava,
        string choices, string summit, string maker, string origin)
    {
        // An empty payload is never saved, so every .map on disk has at least one byte after the
        // header.
        if (packed == null || packed.Length == 0) return;
        try
        {
            var entry = new Entry
            {
                Seed = seed, Variants = variants ?? "", Lava = lava ?? "", Custom = CustomPrint(),
                Choices = choices ?? "", Summit = summit ?? "",
                Mod = "3.0.4", Game = GameStamp,
                Maker = maker ?? "", Origin = origin, Date = DateTime.UtcNow,
                Biomes = FinalAscentModBiomes.RunStamp(), Layout = LayoutStamp()
            };
            // Only an own build gets a title.
            if (origin == OriginOwn) entry.Title = FinalAscentDaily.TitleFor(seed, variants) ?? "";
            // The entry's Path, Bytes and Print are filled in by Write, not here.
            string file = Write(entry, packed);
            CurrentFile = file;
            Plugin.Log.LogInfo($"{Tag} Map saved: seed {seed}, {packed.Length / 1024} KB ({Path.GetFileName(file)}).");
            // Prune runs after the new file exists, so the fresh save counts as the newest and is
            // never the one removed.
            Prune();
        }
        catch (Exception e) { Plugin.Log.LogWarning("[FinalAscent] Map not saved: " + e.Message); }
    }

    // One .map next to an entry: header plus packed bytes.
    internal static string Write(Entry entry, byte[] packed)
    {
        entry.Print = PrintOf(packed);
        string head = HeadOf(entry);
        byte[] headBytes = Encoding.UTF8.GetBytes(head);
        // The file name is seed and print, so rewriting the same bytes, as a rename or star does,
        // replaces the same file.
        string file = Path.Combine(Folder, entry.Seed.ToString(CultureInfo.InvariantCulture) + "_" + entry.Print + ".map");
        string tmp = file + ".tmp";
        // Writing to a .tmp and moving it over means a crash mid-write leaves the old map or a
        // stray .tmp, never a half-written .map.
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        {
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(packed, 0, packed.Length);
        }
        // File.Move does not overwrite on .NET Standard 2.1, so the old file has to go first;
        // between the two calls no .map exists.
        if (File.Exists(file)) File.Delete(file);
        File.Move(tmp, file);
        entry.Path = file;
        entry.Bytes = headBytes.Length + packed.Length;
        return file;
    }

    // Values are safe to write, or we do not write at all: a control
    // character or a line break would break the header framing, a value this
    // size is nobody's real data.
    internal static string HeadOf(Entry entry)
    {
        string variants = Safe("variants", entry.Variants), lava = Safe("lava", entry.Lava);
        string mod = Safe("mod", entry.Mod), game = Safe("game", entry.Game);
        string custom = Safe("custom", entry.Custom);
        string choices = Safe("choices", entry.Choices), summit = Safe("summit", entry.Summit);
        string origin = Safe("origin", entry.Origin);
        string biomes = Safe("biomes", entry.Biomes), layout = Safe("layout", entry.Layout);
        return Magic + "\n"
            + "key=" + KeyOf(entry.Seed, variants, lava, mod, game, custom) + "\n"
            + "print=" + entry.Print + "\n"
            + "choices=" + choices + "\n"
            + "summit=" + summit + "\n"
            + "maker=" + FinalAscentMapTransfer.Clean(entry.Maker) + "\n"
            + "from=" + FinalAscentMapTransfer.Clean(entry.From) + "\n"
            + "origin=" + origin + "\n"
            + "title=" + FinalAscentMapTransfer.Clean(entry.Title) + "\n"
            + "biomes=" + biomes + "\n"
            + "layout=" + layout + "\n"
            + "star=" + (entry.Star ? "1" : "0") + "\n"
            + "date=" + Stamp(entry.Date) + "\n"
            + End + "\n";
    }

    private static string Safe(string name, string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Throwing here aborts the whole write; Save and Rewrite catch it and log, so nothing is
        // written.
        if (value.Length > MaxHeaderValue) throw new InvalidDataException($"header value '{name}' too long");
        foreach (char c in value) if (char.IsControl(c)) throw new InvalidDataException($"header value '{name}' has control characters");
        return value;
    }

    // The map this client would load for a host's seed right now: daily
    // seeds follow the daily rules, then the pinned pick, then any saved
    // file whose key, biomes and layout match. Null everywhere else.
    internal static Map ForHost(int seed, string variants, string lava)
    {
        Entry pinned = Pinned;
        // The pin is consumed by the first lookup whether or not it is used, so a later seed in
        // the same session falls back to the key search.
        Pinned = null;
        string print = CustomPrint();
        if (DailyStart(seed, variants))
            return ForDaily(seed, KeyOf(seed, variants, lava, "3.0.4", GameStamp, print), pinned);
        // A pinned map built from a custom run is only honoured while a custom run is active here;
        // the reverse case is left to the later key match.
        if (pinned != null && pinned.Custom.Length > 0 && print.Length == 0)
        {
            Plugin.Log.LogWarning("[FinalAscent] Selected map comes from a custom run - rebuilding in this run.");
            pinned = null;
        }
        string stamp = FinalAscentModBiomes.RunStamp();
        if (pinned != null && pinned.Biomes != stamp)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Selected map was built with mod biomes '{pinned.Biomes}', here '{stamp}' - rebuilding.");
            FinalAscentRunToast.Warn("swap.mapdiffers", pinned.Biomes.Length > 0 ? pinned.Biomes : "-");
            pinned = null;
        }
        // A map from an older building layout is built nodes from another place.
        string layout = LayoutStamp();
        if (pinned != null && pinned.Layout != layout)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Selected map has layout '{pinned.Layout}', here '{layout}' - rebuilding.");
            FinalAscentRunToast.Warn("swap.maplayout");
            pinned = null;
        }
        // Only the layout, biomes, custom flag and seed are checked for a pinned map; a different
        // mod or game version still loads, with a warning.
        if (pinned != null && pinned.Seed == seed && File.Exists(pinned.Path))
        {
            Map map = Load(pinned.Path, "selected in the window");
            if (map != null)
            {
                if (pinned.Foreign) Plugin.Log.LogWarning($"[FinalAscent] Selected map comes from mod {pinned.Mod} / PEAK {pinned.Game} (here 3.0.4 / {GameStamp}) - loading it anyway.");
                return map;
            }
        }
        string key = KeyOf(seed, variants, lava, "3.0.4", GameStamp, print);
        // Headers written before biomes or layout existed read as empty here, so they only match
        // while the current stamp is empty too.
        return Find(head => head.TryGetValue("key", out string k) && k == key
            && (head.TryGetValue("biomes", out string b) ? b : "") == stamp
            && (head.TryGetValue("layout", out string l) ? l : "") == layout,
            "Seed " + seed);
    }

    // The blueprint version a build in this process produces (empty off a
    // chain), plus the per-pipeline stamps of the experimental building
    // types on a chain that actually uses them.
    private static string LayoutStamp()
        => FinalAscentBuilder.ChainBuild ? LayoutOf(FinalAscentChain.Run) : "";

    internal static string LayoutOf(IList<ChainBlock> run)
        => ChainLayout + FinalAscentSolo.LayoutSuffix(run)
           + (FinalAscentChain.HasMidPair(run) ? MidPairLayout : "")
           + FinalAscentGrow.LayoutSuffix(run)
           + (FinalAscentChain.HasScale(run) ? ScaledPackLayout : "");

    // Null for a variant row this process cannot turn into a chain.
    internal static string LayoutFor(string variants)
    {
        List<ChainBlock> run = FinalAscentChain.FromLine(variants);
        return run == null ? null : LayoutOf(run);
    }

    // True when a saved map was built under a different blueprint version.
    internal static bool Outdated(Entry entry)
    {
        string layout = entry == null ? null : LayoutFor(entry.Variants);
        // A variant row this process cannot rebuild gives null, which counts as not outdated.
        return layout != null && layout != entry.Layout;
    }

    // Daily rules apply while a daily run is on, or when the room carries
    // no daily marker but the seed is a daily seed.
    private static bool DailyStart(int seed, string variants)
    {
        if (FinalAscentDaily.Running) return true;
        // An explicit day marker in the room means the host has already decided; a non-daily room
        // with that key still skips the daily rules.
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom is { CustomProperties: { } } room
            && room.CustomProperties.ContainsKey("FAday")) return false;
        if (!FinalAscentDaily.Is(seed, variants)) return false;
        Plugin.Log.LogInfo($"{Tag} Map cache: daily map marker missing in the room, seed {seed} is a daily seed - " + "daily map rules apply.");
        return true;
    }

    // A daily map only yields its own, self-built bytes of this version.
    internal static bool CountsForDaily(Entry entry)
        => entry != null && entry.Origin == OriginOwn && !entry.Foreign && entry.Custom.Length == 0;

    // The build cache for a daily seed: a saved map filed as own and of our
    // version, or nothing.
    private static Map ForDaily(int seed, string key, Entry pinned)
    {
        if (pinned != null)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Daily map: selected map {Path.GetFileName(pinned.Path)} (origin '{pinned.Origin}', mod {pinned.Mod}) "
                                  + "ignored - only a self-built one of this version counts.");
        }
        int matching = 0, ignored = 0;
        try
        {
            foreach (string file in Directory.GetFiles(Folder, "*.map"))
            {
                Dictionary<string, string> head = PeekHead(file);
                // Daily loading accepts only own files whose full key matches; biomes and layout
                // are not checked on this path.
                if (head == null || Value(head, "key") != key) continue;
                matching++;
                string origin = Value(head, "origin") ?? "";
                if (origin != OriginOwn)
                {
                    ignored++;
                    Plugin.Log.LogInfo($"[FinalAscent] Daily map: {Path.GetFileName(file)} ignored - "
                                       + $"origin '{(origin.Length > 0 ? origin : "unknown")}', not built on this machine.");
                    continue;
                }
                Map map = Load(file, "daily map, self-built");
                if (map != null)
                {
                    Plugin.Log.LogInfo($"{Tag} Daily map seed {seed}: self-built map loaded "
                                       + $"(mod 3.0.4, PEAK {GameStamp}; {matching} matching, {ignored} ignored).");
                    return map;
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[FinalAscent] Map cache not readable: " + e.Message); }
        Plugin.Log.LogInfo($"{Tag} Daily map seed {seed}: no self-built map of this version in the cache "
                           + $"({matching} matching, {ignored} received/imported ignored) - rebuilding.");
        return null;
    }

    // The saved map a fingerprint points at; nothing off this machine.
    internal static Map ForPrint(string print)
    {
        if (string.IsNullOrEmpty(print)) return null;
        // Any origin can match here; this only looks at files already in this folder.
        return Find(head => head.TryGetValue("print", out string p) && p == print, "Fingerabdruck " + print);
    }

    private static Map Find(Func<Dictionary<string, string>, bool> wanted, string what)
    {
        try
        {
            foreach (string file in Directory.GetFiles(Folder, "*.map"))
            {
                Dictionary<string, string> head = PeekHead(file);
                if (head == null || !wanted(head)) continue;
                Map map = Load(file, what);
                if (map != null) return map;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[FinalAscent] Map cache not readable: " + e.Message); }
        return null;
    }

    // The payload next to the key values already matched by name; the
    // fingerprint over the payload says whether its bytes are the very
    // file that was written. Mismatch counts as damaged: deleted.
    private static Map Load(string path, string what)
    {
        try
        {
            byte[] all = File.ReadAllBytes(path);
            Dictionary<string, string> head = Head(all, out int body);
            if (head == null) return null;
            byte[] packed = new byte[all.Length - body];
            Buffer.BlockCopy(all, body, packed, 0, packed.Length);
            head.TryGetValue("print", out string print);
            // The print compares only the payload, so a header edited by hand still loads as long
            // as the bytes after "--" are intact.
            if (PrintOf(packed) != print)
            {
                Plugin.Log.LogWarning("[FinalAscent] Saved map damaged, deleted: " + Path.GetFileName(path));
                // A payload that fails its print is deleted, not just skipped, so later scans do
                // not hit it again.
                File.Delete(path);
                return null;
            }
            // Touching the write time on every load makes Prune keep recently used maps, as it
            // sorts by last write time.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            head.TryGetValue("choices", out string choices);
            head.TryGetValue("summit", out string summit);
            // A successful load also becomes CurrentFile, the same as a fresh save.
            CurrentFile = path;
            Plugin.Log.LogInfo($"[FinalAscent] Saved map found ({what}): {Path.GetFileName(path)}.");
            return new Map { Packed = packed, Choices = choices, Summit = summit, Print = print };
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Map not readable ({e.Message}): " + Path.GetFileName(path));
            return null;
        }
    }

    // The packed payload of an entry's file, verified against the print
    // header - a file that has gone bad meanwhile yields null.
    internal static byte[] PackedOf(Entry entry)
    {
        // Unlike Load, this neither catches nor deletes: a read failure throws to the caller and a
        // bad print only returns null.
        byte[] all = File.ReadAllBytes(entry.Path);
        if (Head(all, out int body) == null) return null;
        byte[] packed = new byte[all.Length - body];
        Buffer.BlockCopy(all, body, packed, 0, packed.Length);
        return PrintOf(packed) == entry.Print ? packed : null;
    }

    // Every readable map, newest first.
    internal static List<Entry> Entries()
    {
        var entries = new List<Entry>();
        try
        {
            foreach (string file in Directory.GetFiles(Folder, "*.map"))
            {
                Entry entry = EntryOf(file);
                if (entry != null) entries.Add(entry);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("[FinalAscent] Map cache not readable: " + e.Message); }
        entries.Sort((a, b) => b.Date.CompareTo(a.Date));
        return entries;
    }

    internal static Entry EntryOf(string path)
    {
        Dictionary<string, string> head = PeekHead(path);
        if (head == null) return null;
        Entry entry = EntryFrom(head, out bool dated);
        if (entry == null) return null;
        entry.Path = path;
        entry.Bytes = new FileInfo(path).Length;
        // Without a parsable date the file's creation time stands in, so the list order still has
        // a value to sort on.
        if (!dated) entry.Date = File.GetCreationTimeUtc(path);
        return entry;
    }

    // The header values, named.
    internal static Entry EntryFrom(Dictionary<string, string> head, out bool dated)
    {
        dated = false;
        var entry = new Entry();
        string[] parts = (Value(head, "key") ?? "").Split('\t');
        if (parts.Length < 5 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out entry.Seed)) return null;
        entry.Variants = parts[1];
        entry.Lava = parts[2];
        entry.Mod = parts[3];
        entry.Game = parts[4];
        // A sixth key part that is not a well-formed custom print is dropped, so KeyFor on this
        // entry no longer reproduces the saved key.
        entry.Custom = parts.Length > 5 && IsCustomPrint(parts[5]) ? parts[5] : "";
        entry.Print = Value(head, "print") ?? "";
        entry.Choices = Value(head, "choices") ?? "";
        entry.Summit = Value(head, "summit") ?? "";
        entry.Maker = Value(head, "maker") ?? "";
        entry.From = Value(head, "from") ?? "";
        entry.Origin = Value(head, "origin") ?? "";
        // A hand-edited file must not put a control character or an
        // overlong title back up.
        entry.Title = FinalAscentMapTransfer.Clean(Value(head, "title"));
        entry.Biomes = Value(head, "biomes") ?? "";
        entry.Layout = Value(head, "layout") ?? "";
        entry.Star = Value(head, "star") == "1";
        // AssumeUniversal with AdjustToUniversal reads the 'Z' stamp written by Stamp back as UTC
        // with no local shift.
        dated = DateTime.TryParse(Value(head, "date"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out entry.Date);
        return entry;
    }

    internal static string KeyFor(Entry entry)
        => KeyOf(entry.Seed, entry.Variants, entry.Lava, entry.Mod, entry.Game, entry.Custom);

    private static string Value(Dictionary<string, string> head, string key)
        => head.TryGetValue(key, out string value) ? value : null;

    // The title and star live in the file, not in settings; a file that
    // cannot take them reports nowhere but the log.
    internal static bool Rename(Entry entry, string title)
    {
        string previous = entry.Title;
        entry.Title = FinalAscentMapTransfer.Clean(title);
        // On a failed rewrite the old title is put back so the entry still matches the file on
        // disk.
        if (Rewrite(entry, "named: '" + entry.Title + "'")) return true;
        entry.Title = previous;
        return false;
    }

    internal static bool Mark(Entry entry, bool star)
    {
        entry.Star = star;
        if (Rewrite(entry, star ? "marked with a star" : "star removed")) return true;
        // Setting the opposite flag back is only right because a failed Mark leaves the file as it
        // was.
        entry.Star = !star;
        return false;
    }

    private static bool Rewrite(Entry entry, string what)
    {
        try
        {
            byte[] packed = PackedOf(entry);
            if (packed == null) return false;
            Write(entry, packed);
            Plugin.Log.LogInfo($"[FinalAscent] Map {what} ({Path.GetFileName(entry.Path)}).");
            return true;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Map not changed ({e.Message}): " + entry.Path); return false; }
    }

    internal static void Delete(Entry entry)
    {
        try
        {
            File.Delete(entry.Path);
            // The .light bundle shares the map's name, so it goes along with it.
            if (File.Exists(entry.LightPath)) File.Delete(entry.LightPath);
            // Clearing the pin stops a later ForHost from trying a path that no longer exists.
            if (Pinned != null && Pinned.Path == entry.Path) Pinned = null;
            Plugin.Log.LogInfo($"[FinalAscent] Map deleted: {Path.GetFileName(entry.Path)}.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[FinalAscent] Map could not be deleted ({e.Message}): " + entry.Path); }
    }

    private static Dictionary<string, string> PeekHead(string path)
    {
        try
        {
            byte[] buffer;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Reading at most MaxHeaderValue * 16 bytes (65,536) keeps a directory scan from
                // loading whole payloads; ReadHead stops at the same limit.
                buffer = new byte[(int)Math.Min(stream.Length, MaxHeaderValue * 16L)];
                int read = 0;
                while (read < buffer.Length)
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // A header that does not end within the sample is junk anyway.
            }
            return Head(buffer, out _);
        }
        catch (Exception) { return null; }
    }

    private static Dictionary<string, string> Head(byte[] all, out int body)
        => ReadHead(all, Magic, out body);

    // The header in between the magic and the '--' line, shared with
    // other mod files that use the same shape.
    internal static Dictionary<string, string> ReadHead(byte[] all, string magic, out int body)
    {
        body = 0;
        var head = new Dictionary<string, string>();
        int line = 0;
        bool first = true;
        // The limit counts bytes from the start, so a header longer than 64 KiB is rejected even
        // when the full file is passed in.
        while (line < all.Length && line < MaxHeaderValue * 16)
        {
            int newline = Array.IndexOf(all, (byte)'\n', line);
            if (newline < 0) return null;
            string text = Encoding.UTF8.GetString(all, line, newline - line);
            line = newline + 1;
            // The first line must be exactly the magic; a file without it, or with a CRLF ending,
            // is not a map.
            if (first) { if (text != magic) return null; first = false; continue; }
            if (text == End) { body = line; return head; }
            int eq = text.IndexOf('=');
            // A line without '=' or starting with it is skipped, and a repeated name keeps its
            // last value.
            if (eq > 0) head[text.Substring(0, eq)] = text.Substring(eq + 1);
        }
        return null;
    }

    private static void Prune()
    {
        // A light bundle whose map is gone is nothing but weight.
        foreach (FileInfo light in new DirectoryInfo(Folder).GetFiles("*.light"))
        {
            // A .light file is kept only while a .map of the same name exists.
            if (File.Exists(System.IO.Path.ChangeExtension(light.FullName, ".map"))) continue;
            try { light.Delete(); } catch (Exception) { }
        }

        // Starred and imported maps are exempt from the cap; the pinned
        // one too.
        var own = new List<FileInfo>();
        foreach (FileInfo file in new DirectoryInfo(Folder).GetFiles("*.map"))
        {
            Entry entry = EntryOf(file.FullName);
            // An unreadable header counts as prunable, so broken files take up cap slots and are
            // deleted first when old.
            if (entry == null || (entry.Origin != OriginImported && !entry.Star)
                && (Pinned == null || Pinned.Path != file.FullName)) own.Add(file);
        }
        // Only unprotected maps count against Kept; with 10 or fewer nothing is removed, and
        // starred, imported or pinned maps are never deleted here.
        if (own.Count <= Kept) return;
        // Newest write time first, so entries from index Kept on are the oldest; with 13
        // unprotected maps the last 3 go.
        own.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
        for (int i = Kept; i < own.Count; i++)
        {
            try
            {
                own[i].Delete();
                string sidecar = System.IO.Path.ChangeExtension(own[i].FullName, ".light");
                if (File.Exists(sidecar)) File.Delete(sidecar);
            }
            catch (Exception) { }
        }
    }

    internal sealed class Map
    {
        internal byte[] Packed;
        internal string Choices;
        internal string Summit;
        internal string Print;
    }

    // One cache file as far as the window needs it: where it is, and its
    // key, provenance and header values.
    internal sealed class Entry
    {
        internal string Path;
        internal int Seed;
        internal string Variants = "";
        internal string Choices = "";
        internal string Summit = "";
        internal string Lava = "";
        internal string Custom = "";
        internal string Mod = "";
        internal string Game = "";
        internal string Maker = "";
        internal string From = "";
        internal string Origin = "";
        internal string Print = "";
        internal string Title = "";
        // The mod biomes the map was built with.
        internal string Biomes = "";
        // Blueprint version the saved stack layout was planned under.
        internal string Layout = "";
        internal bool Star;         // exempt from pruning
        internal DateTime Date;
        internal long Bytes;
        internal string LightPath => Path is { } p ? System.IO.Path.ChangeExtension(p, ".light") : null;
        internal bool HasLight => LightPath is { } light && File.Exists(light);

        // Not built by this mod version or game build.
        internal bool Foreign => Mod != "3.0.4" || Game != FinalAscentMapCache.GameStamp;
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Photon.Pun;

namespace TrueFinalAscent
{
    // Saved expedition maps: a built map can be saved and opened again later.
    // A map file is a short text head followed by the packed map:
    //   TFAMap 1
    //   key=<seed>\t<variants>\t<lava>\t<mod>\t<game>[\t<custom print>]
    //   print=<sha1 of the pack>
    //   choices=<picked branches>
    //   summit=<summit variant>
    //   maker=<map creator>
    //   from=<shared by>
    //   origin=own|guest|imported
    //   title=<map name>
    //   biomes=<mod biomes used>
    //   layout=<chain/terrain stamp>
    //   star=0|1
    //   date=yyyy-MM-dd'T'HH:mm:ss'Z'
    //   --
    //   <packed map>
    //
    // "mod"/"game" hold the mod version and the PEAK build the map was made with.
    // "custom" puts a digest of the custom run settings (FinalAscentCustomRun) on the key,
    // so a run with other settings never picks up a map built without them.
    // The header date orders the list, the file creation time stands in when it is missing;
    // loading a map refreshes its write time, which decides what the prune keeps.
    internal static class FinalAscentMapCache
    {
        private const string Tag = "[FinalAscent]";

        internal const string Magic = "TFAMap 1";
        private const string ModVersion = "3.4.0"; // mod version stamped on the maps
        private const string ChainLayout = "B25"; // stamp: saved maps differing in these builds stay unused
        private const string MidPairLayout = "p2"; // runs with the mid+end twin pair (FinalAscentChain.HasMidPair)
        private const string ScaledPackLayout = "w1"; // chain with scaled terrain (FinalAscentChain.HasScale)
        private const string DescentLayout = "d26"; // runs that may dive (FinalAscentChain.HasDown)
        private const string NadirDownLayout = "nd3"; // descent to the nadir (FinalAscentChain.HasDownNadir)
        private const string FlatLayout = "fl27"; // open plateau (FinalAscentChain.HasFlat)
        private static string _gameStamp; // cached: the hash stays constant per process
        private const string GiantLayout = "x3"; // giant blocks (FinalAscentGiants.Any)
        private const string Suffix = ".map";
        private const string End = "--";
        private const int Kept = 10;
        internal const int MaxHeaderValue = 16384;

        internal const string OriginOwn = "own";       // built here (seed + own settings)
        internal const string OriginGuest = "guest";   // received during a run with a host
        internal const string OriginImported = "imported"; // taken over from the map file picker (kept by the prune)

        internal sealed class Entry
        {
            internal string Path;
            internal int Seed;
            // Everything the build is set by, not just the seed: mod, variant, lava and custom
            // settings. Different settings therefore count as another seed.
            internal string Variants = "";
            internal string Choices = "";
            internal string Summit = "";
            internal string Lava = "";
            internal string Custom = ""; // digest of the custom run settings (FinalAscentCustomRun) - other than "" counts as another seed
            internal string Mod = "";
            internal string Game = "";
            internal string Maker = ""; // builder of the map
            internal string From = ""; // sender (received/imported maps only)
            internal string Origin = ""; // own|guest|imported
            internal string Print = ""; // pack fingerprint: part of the filename, checked against the pack on open
            internal string Title = ""; // map name
            internal string Biomes = ""; // mod biomes of the build (FinalAscentModBiomes.RunStamp)
            internal string Layout = ""; // chain/terrain stamp: saved maps from another build stay unused
            internal bool Star;
            internal DateTime Date;
            internal long Bytes;

            internal string LightPath => System.IO.Path.ChangeExtension(Path, ".light");
            internal bool HasLight => File.Exists(LightPath);
            // Built in another mod version or on another PEAK: opens the same way, still reported.
            internal bool Foreign =>
                Mod != ModVersion || Game != GameStamp;
        }

        internal static string DescentStamp => DescentLayout;
        internal static string NadirDownStamp => NadirDownLayout;
        internal static string FlatStamp => FlatLayout;


        // File of the map last saved or loaded here.
        internal static string CurrentFile { get; private set; }
        internal static void Forget() => CurrentFile = null;

        // Entry picked in the window: ForHost takes it once and clears it.
        internal static Entry Pinned { get; private set; }
        internal static void Pin(Entry entry) => Pinned = entry;

        internal static string Folder
        {
            get
            {
                string dir = Path.Combine(FinalAscentStore.Folder, "Maps");
                // Created on every access, so callers can write without checking; CreateDirectory
                // does nothing when it exists.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        internal static string PrintOf(byte[] packed)
        {
            using (var sha = SHA1.Create()) return Hex(sha.ComputeHash(packed));
        }

        // First ten bytes: enough to tell packs apart, short in filename and map links.
        private static string Hex(byte[] sum)
        {
            var sb = new StringBuilder(24);
            // SHA-1 yields 20 bytes; the first 10 give 20 lowercase hex digits. Example: a sum
            // starting 0x0a 0xff gives "0aff...".
            for (int i = 0; i < 10; i++) sb.Append(sum[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // Variant line for a map in the host's room: the room's FAv property, else the
        // line of this run (FinalAscentSetup).
        internal static string RoomVariants()
        {
            // The host's FAv room property wins, so the map is keyed by the host's variant line,
            // not this client's.
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("FAv", out var v)
                && v is string line)
            {
                return line;
            }

            return FinalAscentSetup.RunSerialize();
        }

        // PEAK version plus build fingerprint: the human version repeats for every game code,
        // the fingerprint tells the builds apart.
        internal static string GameStamp
        {
            get
            {
                // Computed once per process; the game assembly does not change while it runs.
                if (_gameStamp == null)
                {
                    // ModuleVersionId differs between compilations of the game assembly; its first
                    // 8 hex digits give a stamp like "<version>+1a2b3c4d".
                    string build =
                        typeof(Character).Assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
                    _gameStamp = UnityEngine.Application.version + "+" + build;
                }

                return _gameStamp;
            }
        }

        private static string KeyOf(int seed, string variants, string lava, string mod, string game, string custom)
        {
            // EntryFrom reads the fields back by splitting on tabs. Example: seed 42, variants
            // "v", lava "on" gives "42\tv\ton\t<mod>\t<game>".
            string line = string.Join("\t",
                seed.ToString(CultureInfo.InvariantCulture), variants ?? "", lava ?? "", mod, game);
            // Unmodified settings keep the old key, so maps built before the custom marker
            // still open.
            return !string.IsNullOrEmpty(custom) ? line + "\t" + custom : line;
        }

        internal static string CustomPrint()
        {
            if (!FinalAscentCustomRun.Active) return "";
            using (var sha = SHA256.Create())
            {
                byte[] sum = sha.ComputeHash(Encoding.UTF8.GetBytes(FinalAscentCustomRun.FromRoom()));
                // Six bytes give twelve hex digits, so the print is always 7 + 12 = 19 characters,
                // the length IsCustomPrint checks.
                return "custom:" + BitConverter.ToString(sum, 0, 6).Replace("-", "").ToLowerInvariant();
            }
        }

        // Empty, or "custom:" with twelve hex digits.
        internal static bool IsCustomPrint(string text)
        {
            // Empty is valid, so a key without a custom field, or with an empty one, reads back as
            // no custom settings.
            if (string.IsNullOrEmpty(text)) return true;
            if (text.Length != 19 || !text.StartsWith("custom:", StringComparison.Ordinal)) return false;
            // Uri.IsHexDigit also accepts upper-case digits, although CustomPrint writes lower
            // case.
            for (int i = 7; i < text.Length; i++)
                if (!Uri.IsHexDigit(text[i]))
                    return false;
            return true;
        }

        // Header date: UTC, invariant culture.
        internal static string Stamp(DateTime utc)
        {
            // The 'Z' is literal, so the caller must pass a UTC time; Save passes DateTime.UtcNow.
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }


        internal static void Save(byte[] packed, int seed, string variants, string lava,
            string choices, string summit, string maker, string origin)
        {
            // Nothing is saved for an empty pack.
            if (packed == null || packed.Length == 0) return;
            if (origin == OriginOwn && FinalAscentGiants.ProbeChanged)
            {
                // The probe changes the sizes afterwards - the pack shows what was built, the
                // run and the peers would not reproduce it.
                Plugin.Log.LogInfo("[FinalAscent] Map not saved: built with a giant switch off by buildprobe.txt (measurement only).");
                return;
            }

            try
            {
                var entry = new Entry
                {
                    Seed = seed,
                    Variants = variants ?? "",
                    Lava = lava ?? "",
                    Custom = CustomPrint(),
                    Choices = choices ?? "",
                    Summit = summit ?? "",
                    Mod = ModVersion,
                    Game = GameStamp,
                    Maker = maker ?? "",
                    Origin = origin,
                    Date = DateTime.UtcNow,
                    Biomes = FinalAscentModBiomes.RunStamp(),
                    Layout = LayoutStamp()
                    // Title only for own maps: received maps keep an empty title.
                };
                if (origin == OriginOwn) entry.Title = FinalAscentDaily.TitleFor(seed, variants) ?? "";
                string file = Write(entry, packed);
                // CurrentFile is set only once the file is on disk; Prune runs only after a
                // written map.
                CurrentFile = file;
                Plugin.Log.LogInfo($"{Tag} Map saved: seed {seed}, {packed.Length / 1024} KB ({Path.GetFileName(file)}).");
                Prune();
            }
            catch (Exception ex)
            {
                // The cache is a convenience: a failed save must never cost the run.
                Plugin.Log.LogWarning("[FinalAscent] Map not saved: " + ex.Message);
            }
        }

        internal static string Write(Entry entry, byte[] packed)
        {
            // Print is set first because HeadOf writes it into the head.
            entry.Print = PrintOf(packed);
            byte[] head = Encoding.UTF8.GetBytes(HeadOf(entry));
            // The name depends only on seed and pack print, so saving the same pack for the same
            // seed replaces the earlier file and its head.
            string file = Path.Combine(Folder, entry.Seed.ToString(CultureInfo.InvariantCulture) + "_" + entry.Print + Suffix);
            string tmp = file + ".tmp";
            // Writing under a .tmp name first leaves any existing map intact if the write fails.
            using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                output.Write(head, 0, head.Length);
                output.Write(packed, 0, packed.Length);
            }

            // File.Move does not overwrite on .NET Standard 2.1, so the old file is deleted first.
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
            entry.Path = file;
            entry.Bytes = head.Length + packed.Length;
            return file;
        }

        internal static string HeadOf(Entry entry)
        {
            // Each value is checked before anything is written; one bad value throws and no file
            // is written.
            string variants = Safe("variants", entry.Variants);
            string lava = Safe("lava", entry.Lava);
            string mod = Safe("mod", entry.Mod);
            string game = Safe("game", entry.Game);
            string custom = Safe("custom", entry.Custom);
            string choices = Safe("choices", entry.Choices);
            string summit = Safe("summit", entry.Summit);
            string origin = Safe("origin", entry.Origin);
            string biomes = Safe("biomes", entry.Biomes);
            string layout = Safe("layout", entry.Layout);
            // ReadHead looks fields up by name, so only the magic line first and "--" last are
            // fixed.
            return Magic + "\n"
                + "key=" + KeyOf(entry.Seed, variants, lava, mod, game, custom) + "\n"
                + "print=" + entry.Print + "\n"
                + "choices=" + choices + "\n"
                + "summit=" + summit + "\n"
                + "maker=" + FinalAscentMapTransfer.Clean(entry.Maker) + "\n"
                + "from=" + FinalAscentMapTransfer.Clean(entry.From) + "\n"
                + "origin=" + origin + "\n"
                + "title=" + FinalAscentMapTransfer.Clean(entry.Title) + "\n"
                + "biomes=" + biomes + "\n" // biome names of the mod variants used (map layout stamp)
                + "layout=" + layout + "\n" // chain/terrain stamp of their creation
                + "star=" + (entry.Star ? "1" : "0") + "\n"
                + "date=" + Stamp(entry.Date) + "\n"
                + End + "\n";
        }

        // Header values are written as head lines: control characters would split them, and
        // oversized values only bloat the head. Reject instead of cleaning - maker, from and
        // title go through FinalAscentMapTransfer.Clean in HeadOf instead.
        private static string Safe(string name, string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Length > MaxHeaderValue)
                throw new InvalidDataException("header value '" + name + "' too long");
            string t = value;
            // Tab counts as a control character, so no value can add a field to the tab-separated
            // key line. A rejected value throws, and Save then logs the map as not saved.
            for (int i = 0; i < t.Length; i++)
                if (Char.IsControl(t[i]))
                    throw new InvalidDataException("header value '" + name + "' has control characters");
            return value;
        }


        // Map for the host's run: the pinned entry when it still fits the run, else a saved
        // map with the same key, biomes and layout; daily runs follow ForDaily.
        internal static Map ForHost(int seed, string variants, string lava)
        {
            // The pick is taken and cleared before any check, so it serves at most one run, even
            // when it is rejected below.
            Entry pinned = Pinned;
            Pinned = null;
            string custom = CustomPrint();
            // Daily runs are decided before the pinned checks: ForDaily ignores the pick and only
            // accepts self-built maps.
            if (DailyStart(seed, variants))
                return ForDaily(seed, KeyOf(seed, variants, lava, ModVersion, GameStamp, custom), pinned);
            // A pick from a custom run is refused in a plain run. The checks below also require
            // matching biomes, layout and seed.
            if (pinned != null && pinned.Custom.Length > 0 && custom.Length == 0)
            {
                Plugin.Log.LogWarning("[FinalAscent] Selected map comes from a custom run - rebuilding in this run.");
                pinned = null;
            }

            string stamp = FinalAscentModBiomes.RunStamp();
            if (pinned != null && pinned.Biomes != stamp)
            {
                Plugin.Log.LogWarning("[FinalAscent] Selected map was built with mod biomes '" + pinned.Biomes
                    + "', here '" + stamp + "' - rebuilding.");
                FinalAscentRunToast.Warn("swap.mapdiffers", pinned.Biomes.Length > 0 ? pinned.Biomes : "-");
                pinned = null;
            }

            string layout = LayoutStamp();
            if (pinned != null && pinned.Layout != layout)
            {
                Plugin.Log.LogWarning("[FinalAscent] Selected map has layout '" + pinned.Layout
                    + "', here '" + layout + "' - rebuilding.");
                FinalAscentRunToast.Warn("swap.maplayout");
                pinned = null;
            }

            // When loading the pick fails, the search by key below runs instead.
            if (pinned != null && pinned.Seed == seed && File.Exists(pinned.Path))
            {
                Map map = Load(pinned.Path, "selected in the window");
                if (map != null)
                {
                    if (pinned.Foreign)
                        Plugin.Log.LogWarning("[FinalAscent] Selected map comes from mod " + pinned.Mod + " / PEAK " + pinned.Game
                            + " (here " + ModVersion + " / " + GameStamp + ") - loading it anyway.");
                    return map;
                }
            }

            // The key holds this mod version, game stamp and custom print, so maps from other
            // builds or settings are never picked here.
            string key = KeyOf(seed, variants, lava, ModVersion, GameStamp, custom);
            return Find(
            head =>
            {
                // Missing biomes or layout lines read as "", so such files only match when this
                // run's stamp is empty too.
                return head.TryGetValue("key", out string k) && k == key
                    && (head.TryGetValue("biomes", out string b) ? b : "") == stamp
                    && (head.TryGetValue("layout", out string l) ? l : "") == layout;
            }, "Seed " + seed);
        }

        private static string LayoutStamp()
        {
            // Non-chain builds stamp "", which also matches heads written without a layout line.
            if (!FinalAscentBuilder.ChainBuild) return "";
            return LayoutOf(FinalAscentChain.Run);
        }

        internal static string LayoutOf(IList<ChainBlock> run)
        {
            // The parts are joined in a fixed order and compared as whole strings. Changing a
            // constant or the order makes every saved map mismatch. Example: if both suffix calls
            // add nothing and the run only dives, the stamp is "B25d26".
            return ChainLayout
                + FinalAscentSolo.LayoutSuffix(run)
                + (FinalAscentChain.HasMidPair(run) ? MidPairLayout : "")
                + FinalAscentGrow.LayoutSuffix(run)
                + (FinalAscentChain.HasScale(run) ? ScaledPackLayout : "")
                + (FinalAscentChain.HasDown(run) ? DescentLayout : "")
                + (FinalAscentChain.HasDownNadir(run) ? NadirDownLayout : "")
                + (FinalAscentGiants.Any(run) ? GiantLayout : "")
                + (FinalAscentChain.HasFlat(run) ? FlatLayout : "");
        }

        internal static string LayoutFor(string variants)
        {
            List<ChainBlock> run = FinalAscentChain.FromLine(variants);
            return run == null ? null : LayoutOf(run);
        }

        // The layout this build would give the entry's variants differs from the saved one.
        internal static bool Outdated(Entry entry)
        {
            // A variant line FromLine cannot read gives null and never counts as outdated; neither
            // does a null entry.
            string layout = entry != null ? LayoutFor(entry.Variants) : null;
            return layout != null && layout != entry.Layout;
        }

        private static bool DailyStart(int seed, string variants)
        {
            if (FinalAscentDaily.Running) return true;
            // Without the room's daily marker a daily seed still goes daily.
            if ((PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                    && PhotonNetwork.CurrentRoom.CustomProperties != null
                    && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("FAday"))
                || !FinalAscentDaily.Is(seed, variants))
                return false;
            Plugin.Log.LogInfo($"{Tag} Map cache: daily map marker missing in the room, seed {seed} is a daily seed - "
                + "daily map rules apply.");
            return true;
        }
        // A map takes part in the daily marker only when it was built here with this version
        // and without custom settings.
        internal static bool CountsForDaily(Entry entry)
        {
            return entry != null && entry.Origin == OriginOwn && !entry.Foreign && entry.Custom.Length == 0;
        }

        private static Map ForDaily(int seed, string key, Entry pinned)
        {
            if (pinned != null)
                Plugin.Log.LogWarning("[FinalAscent] Daily map: selected map " + Path.GetFileName(pinned.Path)
                    + " (origin '" + pinned.Origin + "', mod " + pinned.Mod + ") ignored - only a self-built one of this version counts.");
            int matching = 0;
            int ignored = 0;
            try
            {
                foreach (string file in Directory.GetFiles(Folder, "*" + Suffix))
                {
                    Dictionary<string, string> head = PeekHead(file);
                    // Key equality already requires this mod version, game stamp and custom print.
                    if (head == null || Value(head, "key") != key) continue;
                    // matching counts every key match, ignored the non-own ones among them; both
                    // only feed the log.
                    matching++;
                    string origin = Value(head, "origin") ?? "";
                    // Only origin own is accepted; an empty or unknown origin is ignored like
                    // guest and imported.
                    if (origin != OriginOwn)
                    {
                        ignored++;
                        Plugin.Log.LogInfo("[FinalAscent] Daily map: " + Path.GetFileName(file)
                            + " ignored - origin '" + (origin.Length > 0 ? origin : "unknown") + "', not built on this machine.");
                        continue;
                    }
                    Map map = Load(file, "daily map, self-built");
                    if (map != null)
                    {
                        Plugin.Log.LogInfo($"{Tag} Daily map seed {seed}: self-built map loaded "
                            + $"(mod {ModVersion}, PEAK {GameStamp}; {matching} matching, {ignored} ignored).");
                        return map;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent] Map cache not readable: " + ex.Message);
            }

            Plugin.Log.LogInfo($"{Tag} Daily map seed {seed}: no self-built map of this version in the cache "
                + $"({matching} matching, {ignored} received/imported ignored) - rebuilding.");
            return null;
        }

        // Saved map by pack fingerprint, only with the layout of this build.
        internal static Map ForPrint(string print)
        {
            if (string.IsNullOrEmpty(print)) return null;
            // Key and biomes are not compared: any saved map with this pack print and the current
            // layout is returned.
            string layout = LayoutStamp();
            return Find(
            head =>
            {
                string p;
                return head.TryGetValue("print", out p) && p == print
                    && (head.TryGetValue("layout", out string l) ? l : "") == layout;
            }, "Fingerabdruck " + print);
        }

        private static Map Find(Func<Dictionary<string, string>, bool> wanted, string what)
        {
            try
            {
                // Files are tried in directory order; the first whose head matches and whose pack
                // passes Load wins. An unreadable folder yields null, so the map is rebuilt.
                foreach (string file in Directory.GetFiles(Folder, "*" + Suffix))
                {
                    Dictionary<string, string> head = PeekHead(file);
                    if (head != null && wanted(head))
                    {
                        Map map = Load(file, what);
                        if (map != null) return map;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent] Map cache not readable: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Result of a checked load: Packed hashes to Print.
        /// </summary>
        internal sealed class Map
        {
            internal byte[] Packed;
            internal string Choices;
            internal string Summit;
            internal string Print;
        }

        private static Map Load(string path, string what)
        {
            try
            {
                byte[] packed = ReadBody(path, out var head);
                if (packed == null) return null;
                head.TryGetValue("print", out string print);
                // A head print that differs from the pack's hash, including a missing print line,
                // counts as damage. The file is deleted, so Find and ForDaily go on to the next
                // candidate.
                if (PrintOf(packed) != print)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Saved map damaged, deleted: " + Path.GetFileName(path));
                    File.Delete(path);
                    return null;
                }

                // Touching the write time marks the map as recently used; Prune keeps the ten
                // newest by this time.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                head.TryGetValue("choices", out string choices);
                head.TryGetValue("summit", out string summit);
                CurrentFile = path;
                Plugin.Log.LogInfo($"{Tag} Saved map found ({what}): {Path.GetFileName(path)}.");
                return new Map { Packed = packed, Choices = choices, Summit = summit, Print = print };
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent] Map not readable (" + ex.Message + "): " + Path.GetFileName(path));
                return null;
            }
        }

        internal static byte[] PackedOf(Entry entry)
        {
            byte[] packed = ReadBody(entry.Path, out _);
            // Unlike Load, a mismatch only returns null: the file is neither deleted nor touched.
            // Read errors are not caught here.
            return packed != null && PrintOf(packed) == entry.Print ? packed : null;
        }

        private static byte[] ReadBody(string path, out Dictionary<string, string> head)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long size = stream.Length;
                int body;
                // The head must lie within the first 64 KiB; the rest of the file from the body
                // offset is the pack.
                head = Head(FinalAscentMapTransfer.Fill(stream, (int)Math.Min(size, 65536L)), out body);
                if (head == null) return null;
                stream.Position = body;
                return FinalAscentMapTransfer.Fill(stream, (int)(size - body));
            }
        }


        internal static List<Entry> Entries()
        {
            var result = new List<Entry>();
            try
            {
                foreach (string file in Directory.GetFiles(Folder, "*" + Suffix))
                {
                    Entry entry = EntryOf(file);
                    if (entry != null) result.Add(entry);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent] Map cache not readable: " + ex.Message);
            }

            // Newest date first; entries with equal dates have no fixed order, as List.Sort is not
            // stable.
            result.Sort((a, b) => b.Date.CompareTo(a.Date));
            return result;
        }

        // Entry from the head alone; the creation time stands in for a missing date.
        internal static Entry EntryOf(string path)
        {
            Dictionary<string, string> head = PeekHead(path);
            if (head == null) return null;
            Entry entry = EntryFrom(head, out bool dated);
            if (entry == null) return null;
            entry.Path = path;
            entry.Bytes = new FileInfo(path).Length;
            if (!dated) entry.Date = File.GetCreationTimeUtc(path);
            return entry;
        }

        internal static Entry EntryFrom(Dictionary<string, string> head, out bool dated)
        {
            dated = false;
            var entry = new Entry();
            string[] key = (Value(head, "key") ?? "").Split('\t');
            // A key with fewer than five tab fields or a non-integer seed drops the file from the
            // list.
            if (key.Length < 5 || !int.TryParse(key[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out entry.Seed)) return null;
            entry.Variants = key[1];
            entry.Lava = key[2];
            entry.Mod = key[3];
            entry.Game = key[4];
            // A sixth field that is not a valid custom print is ignored, and the entry counts as
            // built without custom settings.
            entry.Custom = key.Length > 5 && IsCustomPrint(key[5]) ? key[5] : "";
            entry.Print = Value(head, "print") ?? "";
            entry.Choices = Value(head, "choices") ?? "";
            entry.Summit = Value(head, "summit") ?? "";
            entry.Maker = Value(head, "maker") ?? "";
            entry.From = Value(head, "from") ?? "";
            entry.Origin = Value(head, "origin") ?? "";
            entry.Title = FinalAscentMapTransfer.Clean(Value(head, "title"));
            entry.Biomes = Value(head, "biomes") ?? "";
            entry.Layout = Value(head, "layout") ?? "";
            // Only "1" stars; any other value reads as no star.
            entry.Star = Value(head, "star") == "1";
            // Dates parse as UTC. A missing or bad date leaves dated false, and EntryOf falls back
            // to the creation time.
            dated = DateTime.TryParse(Value(head, "date"), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out entry.Date);
            return entry;
        }

        // Key of an entry: seed, variants, lava, mod, game and custom print.
        internal static string KeyFor(Entry entry)
        {
            return KeyOf(entry.Seed, entry.Variants, entry.Lava, entry.Mod, entry.Game, entry.Custom);
        }

        private static string Value(Dictionary<string, string> head, string key)
        {
            return head.TryGetValue(key, out string value) ? value : null;
        }


        // Sets the map name and rewrites the head in place (the file name stays).
        internal static bool Rename(Entry entry, string title)
        {
            string old = entry.Title;
            entry.Title = FinalAscentMapTransfer.Clean(title);
            if (Rewrite(entry, "named: '" + entry.Title + "'")) return true;
            // On failure the entry gets its old title back, so it keeps matching the file on disk.
            entry.Title = old;
            return false;
        }

        internal static bool Mark(Entry entry, bool star)
        {
            entry.Star = star;
            if (Rewrite(entry, star ? "marked with a star" : "star removed")) return true;
            // Restores the previous star, the opposite of the requested one, when the rewrite
            // fails.
            entry.Star = !star;
            return false;
        }

        // Header fields are changed by writing a new head and streaming the body from its
        // original offset through the hash - the map never fully enters memory. The old file
        // is removed only AFTER the new one is complete (replace = delete+move), a failed
        // copy removes its temporary file.
        private static bool Rewrite(Entry entry, string what)
        {
            string tmp = null;
            try
            {
                byte[] head = Encoding.UTF8.GetBytes(HeadOf(entry));
                // Same naming as Write. A head rewrite keeps the print, so for a file saved by
                // Write this is its own path.
                string file = Path.Combine(Folder, entry.Seed.ToString(CultureInfo.InvariantCulture)
                    + "_" + entry.Print + Suffix);
                long body = 0;
                string print;
                using (var input = new FileStream(entry.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The old head is parsed only to find where the body starts; the new head
                    // comes from entry.
                    if (Head(FinalAscentMapTransfer.Fill(input, (int)Math.Min(input.Length, 65536L)), out int bodyStart) == null) return false;
                    input.Position = bodyStart;
                    tmp = file + ".tmp";
                    using (var sha = SHA1.Create())
                    using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    {
                        output.Write(head, 0, head.Length);
                        byte[] buffer = new byte[1024 * 1024];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // The body is hashed while it is copied. If it no longer matches
                            // entry.Print, the old file stays and the copy is dropped.
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            output.Write(buffer, 0, read);
                            body += read;
                        }

                        // An empty final block completes the hash after the loop.
                        sha.TransformFinalBlock(buffer, 0, 0);
                        print = Hex(sha.Hash);
                    }
                }

                if (print != entry.Print)
                {
                    File.Delete(tmp);
                    return false;
                }

                // The old file is removed only now, after the copy is complete and verified.
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                entry.Path = file;
                entry.Bytes = head.Length + body;
                Plugin.Log.LogInfo("[FinalAscent] Map " + what + " (" + Path.GetFileName(entry.Path) + ").");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent] Map not changed (" + ex.Message + "): " + entry.Path);
                try
                {
                    if (tmp != null && File.Exists(tmp)) File.Delete(tmp);
                }
                catch (Exception)
                {
                }

                return false;
            }
        }

        internal static void Delete(Entry entry)
        {
            try
            {
                // If the map file cannot be deleted, the .light file and the pin stay as they are.
                File.Delete(entry.Path);
                if (File.Exists(entry.LightPath)) File.Delete(entry.LightPath);
                // Unpins the deleted map so ForHost does not take it.
                if (Pinned != null && Pinned.Path == entry.Path) Pinned = null;
                Plugin.Log.LogInfo("[FinalAscent] Map deleted: " + Path.GetFileName(entry.Path) + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent] Map could not be deleted (" + ex.Message + "): " + entry.Path);
            }
        }

        // Head of a map file without reading its body.
        private static Dictionary<string, string> PeekHead(string path)
        {
            try
            {
                byte[] all;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Reads at most 64 KiB, looping because one Read may return fewer bytes. Any
                    // I/O error yields null, so one bad file does not stop a scan.
                    all = new byte[(int)Math.Min(stream.Length, 65536L)];
                    int got = 0;
                    int n;
                    while (got < all.Length && (n = stream.Read(all, got, all.Length - got)) > 0) got += n;
                }

                return Head(all, out _);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Dictionary<string, string> Head(byte[] all, out int body)
        {
            return ReadHead(all, Magic, out body);
        }

        // Head lines up to "--" (offset of the body, out), also for heads with another
        // magic line.
        internal static Dictionary<string, string> ReadHead(byte[] all, string magic, out int body)
        {
            body = 0;
            var head = new Dictionary<string, string>();
            int p = 0;
            bool magicSeen = false;
            // Only the first 64 KiB are scanned. A head whose "--" line lies beyond that, or a
            // buffer that ends before a newline, yields null and the file counts as no map. Lines
            // split on '\n' alone, so a "\r\n" head fails the magic comparison.
            while (p < all.Length && p < 65536)
            {
                int nl = Array.IndexOf(all, (byte)'\n', p);
                if (nl < 0) return null;
                string line = Encoding.UTF8.GetString(all, p, nl - p);
                p = nl + 1;
                if (!magicSeen)
                {
                    if (line != magic) return null;
                    magicSeen = true;
                    continue;
                }

                if (line == End)
                {
                    // body is the byte offset just past "--\n"; readers seek there for the pack.
                    body = p;
                    return head;
                }

                int eq = line.IndexOf('=');
                // Lines without '=' or starting with it are skipped. The value keeps any further
                // '=' signs, and a repeated key keeps its last value.
                if (eq > 0) head[line.Substring(0, eq)] = line.Substring(eq + 1);
            }

            return null;
        }


        // Removes .light files without their map and keeps the ten most recently used maps;
        // imported and starred maps and the pinned one are never removed.
        private static void Prune()
        {
            foreach (var index in new DirectoryInfo(Folder).GetFiles("*.light"))
            {
                // A .light file counts as orphaned when no .map with the same base name exists.
                if (!File.Exists(Path.ChangeExtension(index.FullName, Suffix)))
                    try
                    {
                        index.Delete();
                    }
                    catch (Exception)
                    {
                    }
            }

            var ordering = new List<FileInfo>();
            foreach (var file in new DirectoryInfo(Folder).GetFiles("*" + Suffix))
            {
                Entry info = EntryOf(file.FullName);
                // Files whose head cannot be read are not exempt and can be removed like any
                // other.
                if (info != null && (info.Origin == OriginImported || info.Star)) continue;
                if (Pinned != null && Pinned.Path == file.FullName) continue;
                ordering.Add(file);
            }

            // Kept counts only removable maps, so more than ten files can remain beside imported,
            // starred and pinned ones.
            if (ordering.Count <= Kept) return;
            // Newest write time first. Load refreshes it, so a map opened recently outlives one
            // only saved long ago.
            ordering.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            for (int i = Kept; i < ordering.Count; i++)
                try
                {
                    // A file that cannot be deleted is skipped; the prune goes on with the rest.
                    ordering[i].Delete();
                    string index = Path.ChangeExtension(ordering[i].FullName, ".light");
                    if (File.Exists(index)) File.Delete(index);
                }
                catch (Exception)
                {
                }
        }
    }
}

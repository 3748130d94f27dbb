using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using TrueFinalAscent.Api;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Biomes that nothing shipped here made - registered through TrueFinalAscent.Api.TfaBiomes from another mod.
    /// <para>
    /// A modded biome costs nothing unless it is installed and chosen. Every start waits for every player in the room
    /// to say he has it.
    /// </para>
    /// </summary>
    internal static class FinalAscentModBiomes
    {
        private const string Tag = "[FinalAscent]";

        // --- registration -----------------------------------------------------------------------------------

        internal static bool Register(TfaBiome biome)
        {
            string problem = Problem(biome);
            if (problem != null)
            {
                Plugin.Log.LogError(Tag + " Mod biome '" + (biome?.Id) + "' rejected: " + problem);
                return false;
            }

            Registry.Add(biome);
            Plugin.Log.LogInfo(Tag + " Mod biome registered: '" + biome.Id + "' " + biome.Version
                               + " for " + string.Join(", ", biome.Replaces)
                               + $" (API {biome.ApiLevel}" + (biome.InBuilder ? "" : ", not in the builder")
                               + DeclaredNotes(biome) + ").");
            return true;
        }

        /// <summary>
        /// What a mod declared about its weather (#15) and its rooms (#16) - logged so a mod's choices show up first.
        /// </summary>
        private static string DeclaredNotes(TfaBiome biome)
        {
            var notes = new StringBuilder();
            try
            {
                TfaFrameParts drop = DropOf(biome);
                float pace = ClampFogPace(biome);
                var weathers = ResolveWeathers(biome);

                if ((drop & TfaFrameParts.Weather) != 0) notes.Append(", without frame weather");
                if ((drop & TfaFrameParts.ColdNight) != 0) notes.Append(", mild nights");
                if (pace != 1f) notes.Append(", fog pace x").Append(pace.ToString("0.00", CultureInfo.InvariantCulture));
                if (weathers != null) notes.Append(", own weather weights");

                // #26 - a mod's rise and its requirement of where it starts, in the startup log, with a hint where that is dead.
                if (biome.Rise != null) notes.Append(", with rise");
                string start = StartNotes(biome);
                if (start != null)
                {
                    notes.Append(", own start: ").Append(start);
                    if (biome.ApiLevel < 2)
                        WarnOnce("startlevel|" + biome.Id, "Mod biome '" + biome.Id + "': Start, DressStart and MeasureStart are never used - ApiLevel 1 never stands first.");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning(Tag + " Mod biome '" + biome.Id + "': stage fields unreadable: " + e.Message); }
            return notes.ToString();
        }

        /// <summary>What a mod declared about where its run starts (#26). Null when it declared nothing about it.</summary>
        private static string StartNotes(TfaBiome biome)
        {
            TfaStartStyle style = biome.Start;
            if (style == null && biome.DressStart == null && biome.MeasureStart == null) return null;

            var parts = new List<string>();
            if (style != null)
            {
                parts.Add(style.Layers == null ? "automatic layers"
                                               : style.Layers.Count == 1 ? "1 layer" : style.Layers.Count.ToString(CultureInfo.InvariantCulture) + " layers");
                if (style.Landmark != null) parts.Add("landmark");
                if (style.Ambience != null) parts.Add("ambience");
                if (style.AllowWater) parts.Add("water");
            }
            if (biome.DressStart != null) parts.Add("dress");
            if (biome.MeasureStart != null) parts.Add("start measure");
            return string.Join(", ", parts);
        }

        /// <summary>Log a mod's mistake once - a mod is polled every frame and must not fill the log.</summary>
        internal static void WarnOnce(string key, string text)
        {
            if (Told.Add(key)) Plugin.Log.LogWarning(Tag + " " + text);
        }

        // --- a mod's weather (#15) - read here, spelled nowhere else ----------------------------------------

        private const TfaFrameParts KnownParts = TfaFrameParts.Weather | TfaFrameParts.ColdNight;

        /// <summary>A mod's DropFromFrame with the parts this build does not know cut off, and a note for those - a newer mod on an older game still loads.</summary>
        internal static TfaFrameParts DropOf(TfaBiome b)
        {
            TfaFrameParts raw = b.DropFromFrame;
            int known = (int)(raw & KnownParts);
            // The unknown bits are warned about once per mod, then dropped.
            if ((raw & ~KnownParts) != 0 && Told.Add("drop|" + b.Id))
                Plugin.Log.LogWarning(Tag + $" Mod biome '{b.Id}': unknown frame parts {(int)raw} ignored.");
            return (TfaFrameParts)known;
        }

        internal const float FogPaceMin = 0.25f, FogPaceMax = 2f;

        /// <summary>A mod's FogPace clamped - NaN and infinity become 1 - with a warning where it had to change it.</summary>
        internal static float ClampFogPace(TfaBiome b)
        {
            float raw = b.FogPace;
            // NaN and infinity become 1 before clamping, since Clamp cannot place them. Example: 3
            // becomes 2, 0.1 becomes 0.25.
            float fixed_ = float.IsNaN(raw) || float.IsInfinity(raw) ? 1f : Mathf.Clamp(raw, FogPaceMin, FogPaceMax);
            // Warned once per mod.
            if (fixed_ != raw && Told.Add("pace|" + b.Id)) Plugin.Log.LogWarning(Tag + " Mod biome '" + b.Id
                + "': FogPace " + raw.ToString("0.###", CultureInfo.InvariantCulture) + " outside 0.25-2"
                + " - using " + fixed_.ToString("0.00", CultureInfo.InvariantCulture) + ".");
            return fixed_;
        }

        internal const int WeightMax = 5;

        /// <summary>The mod's weather weights cleaned up: unknown ids cut off with a note, counts into 0..5 - null when nothing is left.</summary>
        internal static Dictionary<string, int> ResolveWeathers(TfaBiome b)
        {
            Dictionary<string, int> raw = b.Weathers;
            if (raw == null) return null;
            var cleaned = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> pair in raw)
            {
                // Ids are trimmed and lowercased before lookup; two keys that end up equal keep
                // the later value.
                string id = pair.Key?.Trim().ToLowerInvariant();
                if (id == null) continue;
                // "*" is passed through without a lookup.
                if (id != "*" && FinalAscentWeatherBook.Of(id) == null)
                {
                    if (Told.Add("weather|" + b.Id + "|" + id)) Plugin.Log.LogWarning(Tag + " Mod biome '" + b.Id + "': weather '" + id + "' unknown - ignored.");
                    continue;
                }
                int count = Mathf.Clamp(pair.Value, 0, WeightMax);
                if (count != pair.Value && Told.Add("weight|" + b.Id + "|" + id)) Plugin.Log.LogWarning(Tag + " Mod biome '" + b.Id + "': weather '" + id + "' = " + pair.Value.ToString(CultureInfo.InvariantCulture) + " outside 0-5 - using " + count.ToString(CultureInfo.InvariantCulture) + ".");
                cleaned[id] = count;
            }
            // An empty result is returned as null, the same as declaring no weights.
            return cleaned.Count > 0 ? cleaned : null;
        }

        // --- rises (#13) - clamped here, whatever anyone passes ---------------------------------------------

        internal const int RiseMin = -30, RiseMax = 100;

        /// <summary>A mod's rise clamped to -30..100 m - said where it had to change, like every other value here.</summary>
        internal static int ClampRise(string id, int raw)
        {
            int fixed_ = Mathf.Clamp(raw, RiseMin, RiseMax);
            if (fixed_ != raw) Plugin.Log.LogWarning(Tag + " Mod biome '" + id + "': rise " + raw.ToString(CultureInfo.InvariantCulture)
                + " outside " + RiseMin.ToString(CultureInfo.InvariantCulture) + ".." + RiseMax.ToString(CultureInfo.InvariantCulture)
                + " - clamped to " + fixed_.ToString(CultureInfo.InvariantCulture) + ".");
            return fixed_;
        }

        /// <summary>One mod's rise, asked once per stage and seed - guarded, because the rule decides where the next camp sits.</summary>
        internal static int AskRise(TfaBiome b, ulong seed, string where)
        {
            if (b.Rise == null) return 0;
            int raw;
            // A throwing Rise counts as rise 0.
            try { raw = b.Rise(seed); }
            catch (Exception e) { Plugin.Log.LogError(Tag + $" Mod biome '{b.Id}': Rise threw ({where}): {e} - rise 0."); return 0; }
            return ClampRise(b.Id, raw);
        }

        // --- lookup and validation --------------------------------------------------------------------------

        /// <summary>The id rule the API promises: 2-24 lowercase letters and digits.</summary>
        internal static bool ValidId(string id) => id != null && IdPattern.IsMatch(id);

        private static string Problem(TfaBiome biome)
        {
            if (biome == null) return "null";
            // The id is checked before Find, and the duplicate check follows; a rejected biome is
            // never added.
            if (biome.Id == null || !IdPattern.IsMatch(biome.Id)) return "Id must be 2-24 lowercase letters or digits.";
            if (Find(biome.Id) != null) return "Id is already registered.";
            // '|' and '@' separate the advertised tokens, so a version must not carry them.
            if (string.IsNullOrEmpty(biome.Version) || biome.Version.IndexOf('|') >= 0 || biome.Version.IndexOf('@') >= 0)
                return "Version is missing or contains '|' or '@'.";
            if (biome.Build == null) return "Build is missing.";
            if (biome.MaxPerRun < 1) return "MaxPerRun must be at least 1.";
            if (biome.Names == null || !biome.Names.TryGetValue("en", out string en) || string.IsNullOrEmpty(en)) return "Names needs at least an \"en\" entry.";
            if (biome.Replaces == null || biome.Replaces.Length == 0) return "Replaces is empty.";
            foreach (string stage in biome.Replaces)
                if (Array.IndexOf(Stages, stage) < 0) return "'" + stage + "' cannot be replaced (allowed: " + string.Join(", ", Stages) + ").";
            // Levels above what this build knows are rejected.
            if (biome.ApiLevel < 1 || biome.ApiLevel > TfaBiomes.ApiVersion)
                return $"ApiLevel {biome.ApiLevel} is unknown here (this True Final Ascent knows 1-{TfaBiomes.ApiVersion}).";
            return null;
        }

        internal static TfaBiome Find(string id)
        {
            foreach (TfaBiome b in Registry) if (b.Id == id) return b;
            return null;
        }

        /// <summary>A mod's name in the game's language, English as it came.</summary>
        internal static string NameOf(TfaBiome biome)
        {
            if (biome == null) return "";
            // The current language first, then "en" even when empty, then the id.
            return biome.Names != null && biome.Names.TryGetValue(FinalAscentText.Current, out string n) && !string.IsNullOrEmpty(n)
                ? n : biome.Names != null && biome.Names.TryGetValue("en", out string en) ? en : biome.Id;
        }

        /// <summary>The ones usable for a stage, in the order the mods registered them.</summary>
        internal static List<TfaBiome> For(string stage)
        {
            var list = new List<TfaBiome>();
            foreach (TfaBiome b in Registry) if (Array.IndexOf(b.Replaces, stage) >= 0) list.Add(b);
            return list;
        }

        /// <summary>The ones usable as a chain place (#34).</summary>
        internal static List<TfaBiome> ForBuilder()
        {
            var list = new List<TfaBiome>();
            foreach (TfaBiome b in Registry) if (b.InBuilder) list.Add(b);
            return list;
        }

        /// <summary>Which frame a classic stage belongs to - chosen by the game, not by a mod.</summary>
        internal static ChainKind FrameKind(string stage)
        {
            return stage switch
            {
                "Roots" => ChainKind.Roots,
                "Alpine" => ChainKind.Alpine,
                "Mesa" => ChainKind.Mesa,
                _ => ChainKind.Tropics,
            };
        }

        /// <summary>The advertised set for the photon custom property - id@version of every registered mod, in registration order.</summary>
        internal static string Advertised()
        {
            var parts = new List<string>();
            foreach (TfaBiome b in Registry) parts.Add(b.Id + "@" + b.Version);
            return string.Join("|", parts);
        }

        private static float _publishedAt = -100f;

        /// <summary>Put this game's set on the player - every two seconds, so a player who walks into the room later is listed without waiting for a pick.</summary>
        private static void Publish()
        {
            // Runs at most every two seconds of unscaled time; the -100 start lets the first call
            // through at once.
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null || Time.unscaledTime - _publishedAt < 2f) return;
            _publishedAt = Time.unscaledTime;
            string mine = Advertised();
            object raw = null;
            PhotonNetwork.LocalPlayer.CustomProperties?.TryGetValue(PlayerKey, out raw);
            // The property is only set when it changed, so no network update goes out every two
            // seconds.
            if ((raw as string ?? "") != mine)
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PlayerKey, mine } });
        }

        /// <summary>The nicknames in the room whose advertised set lacks this mod - nobody in them, outside a room.</summary>
        internal static List<string> MissingFor(TfaBiome biome)
        {
            var missing = new List<string>();
            if (!PhotonNetwork.InRoom) return missing;
            string want = biome.Id + "@" + biome.Version;
            // Each of us counts - a built mod is checked against everyone in the room, including the host.
            foreach (Player p in PhotonNetwork.PlayerList)
            {
                object raw = null;
                p.CustomProperties?.TryGetValue(PlayerKey, out raw);
                // Comparison is on the whole id@version token, so another version of the same mod
                // counts as missing; a player without the property misses everything.
                if (Array.IndexOf((raw as string ?? "").Split('|'), want) < 0) missing.Add(p.NickName);
            }
            return missing;
        }

        // --- a chain's own mods (#34) -----------------------------------------------------------------------

        /// <summary>The first problem with a chain's mod blocks and the block it is at, or null when there is none.</summary>
        internal static string ChainProblem(IList<ChainBlock> blocks, out int at)
        {
            at = -1;
            var seen = new Dictionary<string, int>();
            for (int i = 0; i < blocks.Count; i++)
            {
                string id = blocks[i].Mod;
                if (id == null) continue;
                // at points at the block being checked, so a return names it; the final reset says
                // no block failed.
                at = i;

                TfaBiome b = Find(id);
                if (b == null) return "chain.modmissing";
                if (!b.InBuilder) return "chain.modclassic";
                string frame = blocks[i].Kind.ToString();
                if (Array.IndexOf(b.Replaces, frame) < 0) return "chain.modframe";
                // A missing key gives 0, so the first sight counts as 1.
                seen.TryGetValue(id, out int have);
                seen[id] = have + 1;
                if (have + 1 > b.MaxPerRun) return "chain.modmax";
                // ApiLevel 1 biomes need a camp right before their block.
                if (b.ApiLevel < 2 && !FinalAscentChain.CampBefore(blocks, i)) return "chain.modstart";
                if (b.Fits != null && !Fits(b, frame, NeighbourIn(blocks, i - 1), NeighbourIn(blocks, i + 1)))
                    return "chain.modnofit";
            }
            at = -1;
            return null;
        }

        private static bool Fits(TfaBiome biome, string frame, string previous, string next)
        {
            try { return biome.Fits(frame, previous, next); }
            catch (Exception e)
            {
                if (FitsFailed.Add(biome.Id)) Plugin.Log.LogError(Tag + $" Mod biome '{biome.Id}': Fits threw - treated as fitting: {e}");
                // A throwing Fits counts as fitting, so a broken check cannot block a chain; it is
                // logged once per mod.
                return true;
            }
        }

        /// <summary>What a block is for Fits - "" below the first, "Peak" past the last, "mod:" plus the id for a mod.</summary>
        internal static string NeighbourIn(IList<ChainBlock> blocks, int i)
        {
            if (i < 0) return "";
            if (blocks == null || i >= blocks.Count) return "Peak";
            return blocks[i].Mod != null ? "mod:" + blocks[i].Mod : blocks[i].Kind.ToString();
        }

        /// <summary>Whether every nickname in the room has all the mods this chain names - false (and the missing shown) until it does.</summary>
        internal static bool AllHave(IList<ChainBlock> blocks)
        {
            var done = new HashSet<string>();
            foreach (ChainBlock block in blocks)
            {
                if (block.Mod == null || !done.Add(block.Mod)) continue;
                TfaBiome b = Find(block.Mod);
                if (b == null) { FinalAscentRunToast.Warn("swap.missing", block.Mod, PhotonNetwork.LocalPlayer?.NickName ?? ""); return false; }
                List<string> missing = MissingFor(b);
                if (missing.Count > 0) { FinalAscentRunToast.Warn("swap.missing", NameOf(b), string.Join(", ", missing)); return false; }
            }
            return true;
        }

        /// <summary>An "id@version" token in readable form - the mod's name and the version when it is installed, the token as it came otherwise.</summary>
        internal static string Describe(string token)
        {
            int at = token != null ? token.IndexOf('@') : -1;
            TfaBiome b = at > 0 ? Find(token.Substring(0, at)) : null;
            if (b == null) return token ?? "";
            return NameOf(b) + " " + token.Substring(at + 1);
        }

        // --- the run's place (#17.8) ------------------------------------------------------------------------

        /// <summary>The first mod of the run a player's advertised set lacks, as id@version - null when he has them all or advertised nothing.</summary>
        internal static string FirstMissing(Player player, IList<ChainBlock> run)
        {
            object raw = null;
            if (player?.CustomProperties == null || run == null
                || !player.CustomProperties.TryGetValue(PlayerKey, out raw) || !(raw is string text)) return null;
            string[] have = text.Split('|');
            foreach (ChainBlock block in run)
            {
                TfaBiome b = block.Mod != null ? Find(block.Mod) : null;
                if (b == null) continue;
                string want = b.Id + "@" + b.Version;
                if (Array.IndexOf(have, want) < 0) return want;
            }
            return null;
        }

        internal static string SwapOf(Dictionary<string, string> picks, string stage) =>
            picks.TryGetValue(SwapPrefix + stage, out string id) ? (id ?? "") : "";

        internal const string SwapPrefix = "swap.";
        internal const string RisePrefix = "rise.";

        /// <summary>
        /// The Weeks screen's swap codes: "swap.Roots=tristram|swap.Mesa=...", in stage order.
        /// </summary>
        internal static string SerializeSwaps(Dictionary<string, string> picks)
        {
            var parts = new List<string>();
            foreach (string stage in Stages)
            {
                string id = SwapOf(picks, stage);
                if (id.Length > 0) parts.Add(SwapPrefix + stage + "=" + id);
            }
            return string.Join("|", parts);
        }

        internal static void SetSwap(Dictionary<string, string> picks, string stage, string id)
        {
            // An empty id clears the stage.
            if (string.IsNullOrEmpty(id)) { picks.Remove(SwapPrefix + stage); return; }
            picks[SwapPrefix + stage] = id;
            TfaBiome b = Find(id);
            int max = b != null ? b.MaxPerRun : 1;
            int placed = 0;
            // Counts this mod's places after the new pick, the new one included.
            foreach (string s in Stages) if (SwapOf(picks, s) == id) placed++;
            foreach (string s in Stages)
            {
                // The stage just picked is never removed; earlier stages give way first until the
                // count is within MaxPerRun. An unknown id counts as allowed once.
                if (placed <= max) break;
                if (s != stage && SwapOf(picks, s) == id) { picks.Remove(SwapPrefix + s); placed--; }
            }
        }

        /// <summary>
        /// Which mod biome runs at which classic stage, and its occurrence. Empty under a chain, which holds its mods
        /// at its own blocks; a mod beyond its MaxPerRun or off its Replaces is skipped.
        /// </summary>
        internal static Dictionary<string, KeyValuePair<TfaBiome, int>> Plan(Dictionary<string, string> picks)
        {
            var plan = new Dictionary<string, KeyValuePair<TfaBiome, int>>();
            // Under a chain the flat swap keys do not count at all.
            if (picks != null && picks.TryGetValue("ch", out string ch) && !string.IsNullOrEmpty(ch)) return plan;
            var used = new Dictionary<string, int>();
            foreach (string stage in Stages)
            {
                TfaBiome b = Find(SwapOf(picks, stage));
                if (b == null || Array.IndexOf(b.Replaces, stage) < 0) continue;
                // The count goes up before the check, but is stored only when accepted; a mod
                // beyond its MaxPerRun adds nothing.
                used.TryGetValue(b.Id, out int n); n++;
                if (n > b.MaxPerRun) continue;
                used[b.Id] = n;
                // The value holds the biome and which of its occurrences this is, counted from 1
                // in stage order.
                plan[stage] = new KeyValuePair<TfaBiome, int>(b, n);
            }
            return plan;
        }

        /// <summary>Pull every swap the plan would not use out of the picks.</summary>
        internal static void Normalize(Dictionary<string, string> picks)
        {
            // A chain's picks are left alone.
            if (picks != null && picks.ContainsKey("ch")) return; // a chain owns none of those keys now
            Dictionary<string, KeyValuePair<TfaBiome, int>> plan = Plan(picks);
            foreach (string stage in Stages)
                if (SwapOf(picks, stage).Length > 0 && !plan.ContainsKey(stage))
                    picks.Remove(SwapPrefix + stage);
        }

        /// <summary>The planned swaps into every digest - a peer with another set starts another run; this one is the last line against a wrong version.</summary>
        internal static string RunStamp()
        {
            if (FinalAscentDaily.Running) return "";

            // A chain's mods are stamped by place - the rest of this reads the flat picks a chain leaves empty.
            List<ChainBlock> run = FinalAscentChain.Run;
            if (run != null)
            {
                var chain = new List<string>();
                for (int i = 0; i < run.Count; i++)
                    if (run[i].Mod != null) { TfaBiome b = Find(run[i].Mod); chain.Add(PlaceKey(i) + ":" + run[i].Mod + "@" + (b != null ? b.Version : "?")); }
                return string.Join("|", chain);
            }

            var plan = Plan(FinalAscentSetup.RunPicksView);
            var parts = new List<string>();
            foreach (string stage in Stages)
                if (plan.TryGetValue(stage, out KeyValuePair<TfaBiome, int> m))
                    parts.Add(stage + ":" + m.Key.Id + "@" + m.Key.Version);
            return string.Join("|", parts);
        }

        /// <summary>Whether this week runs any mod biome - a daily's own week does not.</summary>
        internal static bool AnyPlanned()
        {
            if (FinalAscentDaily.Running) return false;
            List<ChainBlock> run = FinalAscentChain.Run;
            if (run != null)
            {
                foreach (ChainBlock block in run) if (block.Mod != null && Find(block.Mod) != null) return true;
                return false;
            }
            return Plan(FinalAscentSetup.RunPicksView).Count > 0;
        }

        /// <summary>Whether every nickname in the room has every planned mod - outside a room, what is present suffices.</summary>
        internal static bool AllHave(Dictionary<string, string> picks)
        {
            string ch;
            List<ChainBlock> blocks;
            if (picks != null && picks.TryGetValue("ch", out ch) && !string.IsNullOrEmpty(ch) && FinalAscentChain.TryParse(ch, out blocks) && !AllHave(blocks)) return false;
            foreach (string stage in Stages)
            {
                string id = SwapOf(picks, stage);
                if (id.Length == 0) continue;
                TfaBiome b = Find(id);
                if (b == null) { FinalAscentRunToast.Warn("swap.missing", id, PhotonNetwork.LocalPlayer?.NickName ?? ""); return false; }
                List<string> missing = MissingFor(b);
                if (missing.Count > 0) { FinalAscentRunToast.Warn("swap.missing", NameOf(b), string.Join(", ", missing)); return false; }
            }
            return true;
        }

        // --- the mods' files through a build (#36) ----------------------------------------------------------

        /// <summary>One line per measured stage for the build's adopt payload, base64 for the '|' separators a measurement may carry.</summary>
        internal static IEnumerable<string> PackageLines()
        {
            foreach (var pair in Measured)
                yield return "+" + pair.Key + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value));
        }

        /// <summary>One measurement line from the package read back - an unreadable one is logged and skipped.</summary>
        internal static void ReadPackageLine(string line)
        {
            int space = line.IndexOf(' ');
            // A line with no key before the space is ignored.
            if (space <= 0) return;
            // A bad base64 tail is skipped and logged; the earlier value for that key stays.
            try { Measured[line.Substring(0, space)] = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(space + 1))); }
            catch (FormatException) { Plugin.Log.LogWarning(Tag + $" Mod biome: measurements for '{line.Substring(0, space)}' unreadable in the package."); }
        }

        // --- the run's rises (#26) --------------------------------------------------------------------------

        /// <summary>The latched rises, keyed as they are asked for - a place's by its number, a stage's by its name; 0 without one.</summary>
        private static readonly Dictionary<string, int> Rises = new Dictionary<string, int>();

        /// <summary>One stage's latched rise - 0 where the week says none.</summary>
        internal static int RiseFor(string key)
        {
            return key != null && Rises.TryGetValue(key, out int v) ? v : 0;
        }

        /// <summary>Whether the week asks for anything at all - a week without rises is the same as before.</summary>
        internal static bool AnyRise => Rises.Count > 0;

        internal static void ForgetRises() => Rises.Clear();

        /// <summary>The summed rise of all four classic stages below the upper biomes.</summary>
        internal static int ClassicLift => ClassicLiftOf(Biome.BiomeType.Caldera);

        internal static int ClassicLiftOf(Biome.BiomeType type)
        {
            // The number of classic stages below a biome: Roots sums Tropics only, every upper
            // biome all four.
            int upToIt = type switch
            {
                Biome.BiomeType.Roots => 1,
                Biome.BiomeType.Alpine => 2,
                Biome.BiomeType.Mesa => 3,
                Biome.BiomeType.Caldera or Biome.BiomeType.Kiln or Biome.BiomeType.Gloom or Biome.BiomeType.Citadel => 4,
                _ => 0,
            };
            var sum = 0;
            // Relies on Stages being in climbing order.
            for (int i = 0; i < upToIt; i++) sum += RiseFor(Stages[i]);
            return sum;
        }

        /// <summary>The game's biome of a classic stage.</summary>
        private static Biome.BiomeType StageType(string stage)
        {
            return stage switch
            {
                "Roots" => Biome.BiomeType.Roots,
                "Alpine" => Biome.BiomeType.Alpine,
                "Mesa" => Biome.BiomeType.Mesa,
                _ => Biome.BiomeType.Tropics,
            };
        }

        /// <summary>Whether a line carries a rise at all.</summary>
        internal static bool HasRise(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            foreach (string part in line.Split('|'))
                if (part.StartsWith(RisePrefix, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>A line without its rise parts (#26.9).</summary>
        private static string WithoutRises(string line, out bool stripped)
        {
            stripped = false;
            if (string.IsNullOrEmpty(line)) return line ?? "";
            var keep = new List<string>();
            foreach (string part in line.Split('|'))
            {
                if (part.StartsWith(RisePrefix, StringComparison.Ordinal)) { stripped = true; continue; }
                keep.Add(part);
            }
            return stripped ? string.Join("|", keep) : line;
        }

        private static int ReadRise(Dictionary<string, string> picks, string key)
        {
            // A missing or unreadable rise counts as 0; a read one is clamped to -30..100 like a
            // mod's own.
            return picks != null && picks.TryGetValue(RisePrefix + key, out string raw)
                   && int.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int v)
                ? Mathf.Clamp(v, RiseMin, RiseMax) : 0;
        }

        /// <summary>
        /// Ask the planned mods of a line for their rises and put them on the line in place of any it carried -
        /// the line as it came when it carried none and nobody raises.
        /// </summary>
        internal static string AskRises(string line, int runSeed)
        {
            string given = line;
            // Old rises are removed first, so the result never carries both old and new ones for a
            // key.
            line = WithoutRises(line, out bool stripped);
            var rises = new List<string>();

            void Ask(TfaBiome biome, string key, ulong seed, string where)
            {
                int rise = AskRise(biome, seed, where);
                if (rise == 0) { Plugin.Detail($"{Tag} Mod biome '{biome.Id}' does not raise {where} (seed {seed})."); return; }
                rises.Add(RisePrefix + key + "=" + rise.ToString(CultureInfo.InvariantCulture));
                Plugin.Log.LogInfo(Tag + " Mod biome '" + biome.Id + "' raises " + where + " by "
                                   + rise.ToString("+0;-0", CultureInfo.InvariantCulture) + $" (seed {seed}).");
            }

            List<ChainBlock> blocks = FinalAscentChain.FromLine(line);
            if (blocks != null)
            {
                for (int i = 0; i < blocks.Count; i++)
                {
                    TfaBiome b = blocks[i].Mod != null ? Find(blocks[i].Mod) : null;
                    if (b?.Rise == null) continue;
                    string key = PlaceKey(i);
                    // The place's seed mixes the frame and place number, so two places with the
                    // same mod get different rises.
                    Ask(b, key, SeedOf(b.Id, blocks[i].Kind + "@" + key, runSeed), "place " + (i + 1) + " (" + blocks[i].Kind + ")");
                }
            }
            else foreach (string stage in Stages)
            {
                // The line is parsed again for every stage; Plan decides whether the swap survives
                // Replaces and MaxPerRun.
                if (!Plan(FinalAscentSetup.ParseLine(line)).TryGetValue(stage, out KeyValuePair<TfaBiome, int> m) || m.Key.Rise == null) continue;
                Ask(m.Key, stage, SeedOf(m.Key.Id, stage, runSeed), stage);
            }

            // With nothing to add, the line comes back untouched unless rises had to be removed
            // from it.
            if (rises.Count == 0) return stripped ? line : given;

            // An empty line yields only the rise parts, with no leading separator.
            return (line.Length > 0 ? line + "|" : "") + string.Join("|", rises);
        }

        /// <summary>The rises of a picks set as line parts - the stages' first, then the places' in order.</summary>
        internal static string RiseParts(Dictionary<string, string> picks)
        {
            var parts = new List<string>();
            if (picks == null || picks.Count == 0) return "";
            foreach (string stage in Stages) AddRise(stage);
            var placed = new List<int>();
            foreach (string key in picks.Keys)
                if (key.StartsWith(RisePrefix, StringComparison.Ordinal)
                    && int.TryParse(key.Substring(RisePrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int n)
                    && PlaceKey(n) == key.Substring(RisePrefix.Length)) placed.Add(n);
            // Places are written in ascending order whatever the dictionary order, so equal picks
            // give equal lines.
            placed.Sort();
            foreach (int n in placed) AddRise(PlaceKey(n));
            return string.Join("|", parts);

            void AddRise(string key)
            {
                int rise = ReadRise(picks, key);
                if (rise != 0) parts.Add(RisePrefix + key + "=" + rise.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>A run start reads the rises like the swaps: from the run's picks, for the places and stages that carry a mod; none in a daily.</summary>
        private static void LatchRises()
        {
            // Cleared first, so a daily or a run without rises never keeps the last run's.
            Rises.Clear();
            if (FinalAscentDaily.Running) return;

            Dictionary<string, string> picks = FinalAscentSetup.RunPicksView;
            List<ChainBlock> run = FinalAscentChain.Run;
            var notes = new List<string>();
            void Take(string key, string where)
            {
                int rise = ReadRise(picks, key);
                if (rise != 0) { Rises[key] = rise; notes.Add(where + " " + rise.ToString("+0;-0", CultureInfo.InvariantCulture)); }
            }
            if (run != null)
            {
                for (int i = 0; i < run.Count; i++)
                    if (run[i].Mod != null) Take(PlaceKey(i), "place " + (i + 1));
            }
            else foreach (string stage in Stages)
                if (SwapOf(picks, stage).Length > 0) Take(stage, stage);
            if (notes.Count > 0) Plugin.Log.LogInfo(Tag + " Mod biome rises: " + string.Join(", ", notes) + ".");
        }

        /// <summary>
        /// Move the camp of every stage a rise is latched for - with its root where it is attached to it, by the
        /// computed difference where it is not.
        /// </summary>
        internal static void RaiseCamps()
        {
            // Nothing is latched, so no camp moves.
            if (Rises.Count == 0) return;

            // A chain's places are children of their own roots - a raised camp lifts what it bears (#69 reason 21).
            if (FinalAscentBuilder.ChainBuild)
            {
                List<ChainInstance> places = FinalAscentChain.Instances;
                for (int i = 0; i < places.Count; i++)
                {
                    int rise = RiseFor(PlaceKey(i));
                    if (rise == 0) continue;
                    ChainInstance inst = places[i];
                    string where = "place " + (i + 1) + " (" + inst.Kind + ")";
                    Vector3? at = FinalAscentSegments.FireOf(inst.Campfire);
                    if (at == null) { Plugin.Log.LogError(Tag + " Camp of " + where + " not found - no rise applied there."); continue; }
                    float delta = rise;
                    // A camp under its place's root moves by the rise alone; otherwise it is set
                    // straight to the planned exit height, so delta becomes the distance from its
                    // current fire height to there.
                    if (inst.Root != null && inst.Campfire.transform.IsChildOf(inst.Root.transform))
                        Plugin.Log.LogInfo(Tag + " Camp of " + where + " ('" + inst.Campfire.name + "') is attached to '" + inst.Root.name + "' - moves with its offset.");
                    else
                    {
                        // Example: exit y 120, fire y 95 gives delta 25, whatever the rise.
                        delta = inst.Exit.y - at.Value.y;
                        Plugin.Log.LogWarning(Tag + " Camp of " + where + " is not attached to its root - set to the planned height (" + delta.ToString("F1", CultureInfo.InvariantCulture) + ").");
                    }
                    Lift(inst.Campfire, delta, rise, where, inst.Exit.y);
                }
                return;
            }

            MapHandler map = Singleton<MapHandler>.Instance;
            foreach (string stage in Stages)
            {
                int rise = RiseFor(stage);
                if (rise == 0) continue;
                // Locate fails on a map without the expected segment layout; then the stage gets
                // no rise.
                GameObject camp = Locate(map, stage, out MapHandler.MapSegment own, out _) ? FinalAscentSegments.CampfireOf(own) : null;
                if (camp == null) { Plugin.Log.LogError(Tag + " Camp of " + stage + " not found - no rise applied there."); continue; }

                // A camp under its own stage's root moves by the rise; elsewhere by the lift between the two roots' stages plus the rise (#27).
                Biome.BiomeType type = StageType(stage);
                Biome roots = camp.GetComponentInParent<Biome>(includeInactive: true);
                float delta = rise;
                if (roots != null && roots.biomeType == type)
                    Plugin.Log.LogInfo(Tag + " Camp of " + stage + " ('" + camp.name + "') is attached to '" + roots.name + "' - moves with its offset.");
                else
                {
                    // Example: an Alpine camp under the Roots root, with rises Tropics 10, Roots
                    // 5, Alpine 20: lift to Alpine is 15, to Roots 10, so it moves 15 + 20 - 10 =
                    // 25.
                    delta = ClassicLiftOf(type) + rise - (roots != null ? ClassicLiftOf(roots.biomeType) : 0);
                    Plugin.Log.LogWarning(Tag + " Camp of " + stage + " is not attached to its stage root ('"
                                          + (roots != null ? roots.name : "-") + "') - moves by "
                                          + delta.ToString("F0", CultureInfo.InvariantCulture) + ".");
                }
                Lift(camp, delta, rise, stage, float.NaN);
            }
        }

        /// <summary>
        /// Move one camp by a rise, check the result, and keep what still refers to its old heights - the builder
        /// follows the raised camp, and the stage markers at its fires move with it.
        /// </summary>
        private static void Lift(GameObject camp, float delta, int rise, string where, float planned)
        {
            Campfire[] fires = camp.GetComponentsInChildren<Campfire>(includeInactive: true);
            var oldFires = new Vector3[fires.Length];
            // The fires' positions before the move, to find the markers that stood on them.
            for (int i = 0; i < fires.Length; i++) oldFires[i] = fires[i].transform.position;
            // FireOf may find no fire; then the camp's own position stands in for the height log.
            Vector3 old = FinalAscentSegments.FireOf(camp) ?? camp.transform.position;

            var move = new Vector3(0f, delta, 0f);
            // Only the height changes; children of the camp move with it.
            camp.transform.position += move;

            Vector3 now = FinalAscentSegments.FireOf(camp) ?? camp.transform.position;
            // Called after the move so the builder can follow with the same delta.
            FinalAscentBuilder.FollowRaisedCamp(camp, delta);

            // The markers stand at the fires' old positions - follow the fire, by the fire it once was.
            List<KeyValuePair<string, Vector3>> markers = FinalAscentBuilder.StageMarkers;
            for (int i = 0; i < markers.Count; i++)
                foreach (Vector3 f in oldFires)
                    if ((markers[i].Value - f).sqrMagnitude < 0.0001f)
                    {
                        markers[i] = new KeyValuePair<string, Vector3>(markers[i].Key, markers[i].Value + move);
                        break;
                    }

            Plugin.Log.LogInfo(Tag + " Camp of " + where + " raised by " + rise.ToString("+0;-0", CultureInfo.InvariantCulture)
                               + ": fire y " + old.y.ToString("F1", CultureInfo.InvariantCulture) + " -> " + now.y.ToString("F1", CultureInfo.InvariantCulture) + ".");
            // NaN for a classic stage means there is no planned height to check against; half a
            // metre off is reported.
            if (!float.IsNaN(planned) && Mathf.Abs(now.y - planned) > 0.5f)
                Plugin.Log.LogWarning(Tag + " Camp of " + where + ": fire y " + now.y.ToString("F1", CultureInfo.InvariantCulture)
                                      + ", planned " + planned.ToString("F1", CultureInfo.InvariantCulture)
                                      + " - the way further up does not fit exactly.");
        }

        /// <summary>The planned classic mods whose stage carries rules of its own - none in a daily.</summary>
        internal static List<TfaBiome> RuledClassic()
        {
            var classic = new List<TfaBiome>();
            if (FinalAscentDaily.Running) return classic;
            Dictionary<string, KeyValuePair<TfaBiome, int>> plan = Plan(FinalAscentSetup.RunPicksView);
            foreach (string stage in Stages)
                if (plan.TryGetValue(stage, out KeyValuePair<TfaBiome, int> m) && !RulesOf(m.Key, stage, -1).Plain)
                    classic.Add(m.Key);
            return classic;
        }

        /// <summary>
        /// The first ruled mod a player lacks, as id@version - every one counts as lacking while his level is below 5
        /// or, at a lower level, while he advertised nothing; null when nobody could be told.
        /// </summary>
        internal static string FirstMissingRuled(Player player, IList<TfaBiome> ruled)
        {
            if (player == null || ruled == null || ruled.Count == 0) return null;

            object raw = null;
            string have = player.CustomProperties != null
                          && player.CustomProperties.TryGetValue(PlayerKey, out raw) ? raw as string : null;
            int level = FinalAscentChain.LevelOf(player);

            // No key at the unlock level: nothing to hold against him.
            if (have == null && level >= 5) return null;

            bool unlocked = have == null || level < 5;
            // While the key is missing or the level is below 5, unlocked makes every ruled mod
            // count as lacking.
            string[] have2 = have != null ? have.Split('|') : new string[0];
            foreach (TfaBiome b in ruled)
            {
                string want = b.Id + "@" + b.Version;
                if (unlocked || Array.IndexOf(have2, want) < 0) return want;
            }
            return null;
        }

        // --- the slots a player stands in (#17.21) ----------------------------------------------------------

        /// <summary>
        /// Forget the last run's slots, measurements and rules, then latch this run's rises.
        /// </summary>
        internal static void Reset()
        {
            // The slot the player stood in is left first - no slot stays behind.
            Notify(null);
            Slots.Clear();
            Measured.Clear();
            FromStored = false;
            _rulesHere = null;
            _anyRules = false;

            // Latched last, after the old state is gone.
            LatchRises();
        }

        /// <summary>Find one classic stage's segment and the segment that precedes it.</summary>
        private static bool Locate(MapHandler map, string stage, out MapHandler.MapSegment own, out MapHandler.MapSegment before)
        {
            own = null; before = null;
            // The indexes below need at least 3 segments and 2 variant segments.
            if (map == null || map.segments == null || map.variantSegments == null || map.segments.Length < 3 || map.variantSegments.Length < 2) return false;
            switch (stage)
            {
                case "Tropics": own = map.segments[1]; before = map.segments[0]; break;
                case "Roots":   own = map.variantSegments[1]; before = map.segments[1]; break;
                case "Alpine":  own = map.segments[2]; before = map.variantSegments[1]; break;
                case "Mesa":    own = map.variantSegments[0]; before = map.segments[2]; break;
            }
            return own != null && before != null;
        }

        /// <summary>Build every planned mod biome, one loading screen each - nothing in a daily; a chain builds its places.</summary>
        internal static IEnumerator BuildAll()
        {
            if (FinalAscentDaily.Running) yield break;
            if (FinalAscentBuilder.ChainBuild)
            {
                IEnumerator chain = BuildChain();
                while (chain.MoveNext()) yield return chain.Current;
                yield break;
            }

            MapHandler map = Singleton<MapHandler>.Instance;
            Dictionary<string, KeyValuePair<TfaBiome, int>> plan = Plan(FinalAscentSetup.RunPicksView);

            foreach (string stage in Stages)
            {
                string id = FinalAscentSetup.RunSwapOf(stage);
                if (id.Length == 0) continue;
                TfaBiome biome = Find(id);
                if (biome == null)
                {
                    // Without the mod's files there is nothing to build - the stage stays the game's own (#38).
                    Plugin.Log.LogWarning(Tag + " Mod biome '" + id + "' chosen for " + stage + " but not installed here - the stage stays vanilla.");
                    FinalAscentRunToast.Warn("swap.absent", id);
                    continue;
                }
                if (!plan.TryGetValue(stage, out KeyValuePair<TfaBiome, int> entry))
                {
                    // Not an error: the mod does not take this stage, or not this often.
                    Plugin.Log.LogWarning(Tag + " Mod biome '" + id + "' does not fit " + stage + " (Replaces/MaxPerRun) - the stage stays vanilla.");
                    continue;
                }
                TfaBiome pick = entry.Key;
                int occurrence = entry.Value;

                // The stage's terrain and camp, and the camp before it - where the mod's stage starts.
                if (!Locate(map, stage, out MapHandler.MapSegment own, out MapHandler.MapSegment before))
                {
                    Plugin.Log.LogError(Tag + " Mod biome '" + id + "': stage " + stage + " not found.");
                    continue;
                }
                GameObject terrain = FinalAscentSegments.TerrainOf(own);
                Campfire start = FinalAscentSegments.CampfireOf(before)?.GetComponentInChildren<Campfire>(true);
                Campfire end = FinalAscentSegments.CampfireOf(own)?.GetComponentInChildren<Campfire>(true);
                if (terrain == null || start == null || end == null)
                {
                    Plugin.Log.LogError(Tag + " Mod biome '" + id + "': terrain or campfire of " + stage + " missing.");
                    continue;
                }

                TfaBiomeSlot slot = NewSlot(pick, stage, occurrence, terrain, start, end,
                    FinalAscentSegments.CampfireOf(own), FinalAscentSegments.ProfileOf(own));
                // The slot's sky as handed over - kept to tell afterwards whether the build
                // replaced it.
                DayNightProfile vanillaSky = slot.Sky;

                float began = Time.realtimeSinceStartup;
                var outcome = new Outcome();
                // Drive's results come back through the Outcome object, since an iterator cannot
                // have out parameters.
                foreach (object wait in Drive(slot, stage, outcome)) yield return wait;
                if (!outcome.Ok)
                {
                    // Never half kept: a slot is all built or gone.
                    if (slot.Root != null) Object.Destroy(slot.Root);
                    FinalAscentRunToast.Warn("swap.failed", NameOf(pick));
                    continue;
                }

                // Views are released before the slot takes the stage's place, so no clashing ID
                // goes live.
                int freed = ReleaseViews(slot.Root);
                // The vanilla terrain is hidden, not destroyed.
                terrain.SetActive(false);
                FinalAscentSegments.SetTerrain(own, slot.Root);
                // The sky is only replaced when the mod swapped it out during its build.
                if (slot.Sky != null && slot.Sky != vanillaSky) FinalAscentSegments.SetProfile(own, slot.Sky);

                Slots[stage] = slot;
                Plugin.Log.LogInfo(Tag + " Mod biome '" + id + "' " + pick.Version + " replaces " + stage + " "
                                   + $"({Time.realtimeSinceStartup - began:F1}s, seed {slot.Seed}"
                                   + RiseNote(slot.Rise) + (freed > 0 ? $", {freed} fixed view IDs released" : "") + ").");
            }
        }

        /// <summary>A classic stage's slot - a root facing from the start camp towards the end camp, its neighbours and its seed.</summary>
        private static TfaBiomeSlot NewSlot(TfaBiome biome, string stage, int occurrence, GameObject terrain,
                                            Campfire start, Campfire end, GameObject endGroup, DayNightProfile sky)
        {
            Biome roots = terrain.GetComponentInParent<Biome>(true);
            var root = new GameObject("TFA_Biome_" + biome.Id);
            root.transform.SetParent(roots != null ? roots.transform : terrain.transform.parent, false);
            // The height difference is dropped so the facing is level.
            Vector3 s = start.transform.position, e = end.transform.position - s; e.y = 0f;
            // The root faces from the start camp along the level line towards the end camp; when
            // the two stand nearly on top of each other (under 0.1 m apart flat) it keeps the
            // identity rotation, because LookRotation of a zero vector has no direction.
            root.transform.SetPositionAndRotation(s, e.sqrMagnitude > 0.01f ? Quaternion.LookRotation(e.normalized, Vector3.up) : Quaternion.identity);

            Measured.TryGetValue(stage, out string fresh);
            int position = Array.IndexOf(Classic, stage);
            var slot = new TfaBiomeSlot(biome, stage, position, occurrence, NeighbourAt(position - 1), NeighbourAt(position + 1),
                                        root, start, end, endGroup, terrain, sky,
                                        SeedOf(biome.Id, stage), fresh) { StartPoint = s, EndPoint = end.transform.position, Rise = RiseFor(stage) };
            MeasureOnHost(slot, stage);
            return slot;
        }

        private static string RiseNote(int rise) =>
            rise == 0 ? "" : ", rise " + rise.ToString("+0;-0", CultureInfo.InvariantCulture);

        /// <summary>
        /// The host measures on the real slot and ships the result; a client or a stored build finds the measurement
        /// in the package or goes without it.
        /// </summary>
        private static void MeasureOnHost(TfaBiomeSlot slot, string key)
        {
            if (slot.Measured != null || slot.Biome.Measure == null) return;
            // A client or a stored build never measures; it relies on the package.
            if (FinalAscentDelivery.ClientMode || FromStored)
            {
                Plugin.Log.LogWarning(Tag + " Mod biome '" + slot.Biome.Id + "': no measurements from the host in the package (" + key + ").");
                return;
            }
            try
            {
                string payload = slot.Biome.Measure(slot);
                // A null payload is not stored.
                if (payload != null) { Measured[key] = payload; slot.Measured = payload; }
            }
            catch (Exception e) { Plugin.Log.LogError(Tag + $" Mod biome '{slot.Biome.Id}': Measure threw: {e}"); }
        }

        /// <summary>The per-slot life - the loading screen, the provider, the build; the caller destroys the root when it returns. <paramref name="outcome"/>.Ok tells the caller whether the build carries.</summary>
        private static IEnumerable<object> Drive(TfaBiomeSlot slot, string where, Outcome outcome)
        {
            FinalAscentKeepAlive.Doing("Mod biome '" + slot.Biome.Id + "'");
            FinalAscentLoadHud.Phase(null, FinalAscentText.Format("load.modbiome", NameOf(slot.Biome)), true);
            FinalAscentLoadHud.Detail("Mod biome '" + slot.Biome.Id + "' / " + where);
            var ok = true;
            foreach (object wait in Guarded(slot))
            {
                // The guard yields an exception only as its last value, so breaking here loses
                // nothing.
                if (wait is Exception) { ok = false; break; }
                // Hold and Resume bracket the yield, so the frame driver is held exactly while the
                // build's step stands waiting.
                FinalAscentFrames.Hold(); yield return wait; FinalAscentFrames.Resume();
                FinalAscentKeepAlive.Tick();
            }
            // A build that finished but destroyed or cleared its root is counted as failed.
            outcome.Ok = ok && slot.Root != null;
        }

        private sealed class Outcome { internal bool Ok; }

        /// <summary>The key of a place's rise and measurement - the place's number.</summary>
        internal static string PlaceKey(int i) => i.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Build the mod biomes at a chain's places (#64) - nothing when there is no run or its instances do not match it.
        /// </summary>
        private static IEnumerator BuildChain()
        {
            List<ChainBlock> run = FinalAscentChain.Run;
            List<ChainInstance> places = FinalAscentChain.Instances;
            if (run == null) yield break;
            // Instances built for another run would put slots on the wrong places, so nothing is
            // built.
            if (places.Count != run.Count) yield break;

            var seen = new Dictionary<string, int>();
            for (int i = 0; i < places.Count; i++)
            {
                ChainInstance inst = places[i];
                string id = inst.ModId;
                if (id == null) continue;
                // The occurrence counts every place that names this id, even ones later skipped,
                // so it matches the place's position among that mod's blocks.
                seen.TryGetValue(id, out int occurrence); seen[id] = ++occurrence;

                TfaBiome biome = Find(id);
                if (biome == null)
                {
                    // A chain is always single-use: this mod is this place's only chance (#34.4).
                    Plugin.Log.LogWarning($"{Tag} Mod biome '{id}' at place {i + 1} not installed here - the frame {inst.Kind} stays vanilla.");
                    FinalAscentRunToast.Warn("swap.absent", id);
                    continue;
                }
                // The local registration is checked again even though the package accepted it,
                // since this install's version may differ.
                if (!biome.InBuilder || Array.IndexOf(biome.Replaces, inst.Kind.ToString()) < 0 || occurrence > biome.MaxPerRun)
                {
                    // The package said yes - the local install judges it on its own merits (#34.9-10).
                    Plugin.Log.LogWarning($"{Tag} Mod biome '{id}' does not fit place {i + 1} ({inst.Kind}) - the frame stays vanilla.");
                    continue;
                }

                // Only a place with a camp before it has a start campfire; at ApiLevel 2 and up a
                // mod may build without one.
                Campfire start = FinalAscentChain.CampBefore(run, i) ? CampfireAt(places[i - 1]) : null;

                Campfire end = CampfireAt(inst);
                // ApiLevel 1 needs the camp before it; later levels fall back to StartPointAt.
                if (inst.Root == null || inst.Terrain == null || end == null || (start == null && biome.ApiLevel < 2))
                {
                    Plugin.Log.LogError($"{Tag} Mod biome '{id}' at place {i + 1}: root, terrain or campfire missing.");
                    FinalAscentRunToast.Warn("swap.failed", NameOf(biome));
                    continue;
                }

                TfaBiomeSlot slot = NewChainSlot(biome, run, i, occurrence, inst, start, end);
                DayNightProfile vanillaSky = slot.Sky;

                float began = Time.realtimeSinceStartup;
                var outcome = new Outcome();
                foreach (object wait in Drive(slot, $"{inst.Kind} / {i + 1}", outcome)) yield return wait;
                if (!outcome.Ok)
                {
                    if (slot.Root != null) Object.Destroy(slot.Root);
                    FinalAscentRunToast.Warn("swap.failed", NameOf(biome));
                    continue;
                }

                int freed = ReleaseViews(slot.Root);
                // The vanilla terrain is kept on the instance and hidden, so it can come back.
                inst.Vanilla = inst.Terrain; inst.Vanilla.SetActive(false);
                inst.Terrain = slot.Root;
                if (slot.Sky != null && slot.Sky != vanillaSky) inst.Profile = slot.Sky;
                inst.Mod = slot;

                Slots[PlaceKey(i)] = slot;
                Plugin.Log.LogInfo($"{Tag} Mod biome '{id}' {biome.Version} at place {i + 1} in frame {inst.Kind}"
                                   + (inst.Copy > 0 ? $"~{inst.Copy + 1}" : "")
                                   + $" ({Time.realtimeSinceStartup - began:F1}s, seed {slot.Seed}"
                                   + RiseNote(slot.Rise) + (start == null ? ", no camp before it" : "") + (freed > 0 ? $", {freed} fixed view IDs released" : "") + ").");
            }
        }

        /// <summary>A place's own campfire - null when the place has no camp.</summary>
        private static Campfire CampfireAt(ChainInstance inst) =>
            inst.Campfire != null ? inst.Campfire.GetComponentInChildren<Campfire>(true) : null;

        /// <summary>A place's entry for its slot - the camp before it; otherwise where the chain starts (0) or what the last block left (#64).</summary>
        private static Vector3 StartPointAt(int i, Campfire start)
        {
            if (start != null) return start.transform.position;
            // Place 0 starts where the chain starts.
            if (i <= 0) return FinalAscentChain.StartEntry();
            switch (FinalAscentChain.Instances[i - 1].Kind)
            {
                // After a Kiln or Citadel the entry is that block's summit instead of its exit.
                case ChainKind.Kiln: case ChainKind.Citadel: return FinalAscentBuilder.KilnSummit(i - 1);
                default: return FinalAscentChain.ExitAt(i - 1);
            }
        }

        /// <summary>A chain slot's own identity - its neighbours are its blocks', and the camp and terrain are its instance's (#23).</summary>
        private static TfaBiomeSlot NewChainSlot(TfaBiome biome, List<ChainBlock> run, int i, int occurrence, ChainInstance inst, Campfire start, Campfire end)
        {
            Vector3 s = StartPointAt(i, start);
            Vector3 e = end.transform.position;

            var root = new GameObject("TFA_Biome_" + biome.Id + (occurrence > 1 ? "~" + occurrence : ""));
            // Parented to the place's own root so the slot moves with the place.
            root.transform.SetParent(inst.Root.transform, false);
            Vector3 d = e - s; d.y = 0f;
            // As for a classic slot: a level facing from the entry towards the end camp, identity
            // when they are under 0.1 m apart.
            root.transform.SetPositionAndRotation(s, d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d.normalized, Vector3.up) : Quaternion.identity);

            string key = PlaceKey(i), frame = inst.Kind.ToString();
            Measured.TryGetValue(key, out string fresh);
            DayNightProfile vanillaSky = FinalAscentSegments.ProfileOf(FinalAscentChain.SegmentOf(Singleton<MapHandler>.Instance, inst.Kind));
            var slot = new TfaBiomeSlot(biome, frame, i, occurrence, NeighbourIn(run, i - 1), NeighbourIn(run, i + 1),
                                        root, start, end, inst.Campfire, inst.Terrain, vanillaSky, SeedOf(biome.Id, frame + "@" + key), fresh)
                { StartPoint = s, EndPoint = e, InBuilder = true, Rise = RiseFor(key) };
            MeasureOnHost(slot, key);
            return slot;
        }

        /// <summary>
        /// The build run step by step, with the mod's own random sequence - seeded from the slot's seed - in force for
        /// exactly the calls into it, so a build that asks for random numbers lands the same on every client. Exceptions
        /// are caught per call and handed on as a yielded exception; nested enumerators are run in place.
        /// </summary>
        private static IEnumerable<object> Guarded(TfaBiomeSlot slot)
        {
            IEnumerator run;
            Random.State ours = Random.state;
            // The mod's sequence starts from the slot's seed, and the game's own state is saved
            // first and restored in the finally, so the game's random numbers never see the mod's
            // draws.
            Random.InitState((int)slot.Seed);
            Random.State theirs = default;
            try { run = slot.Biome.Build(slot); }
            catch (Exception e) { run = null; Plugin.Log.LogError(Tag + $" Mod biome '{slot.Biome.Id}': Build threw: {e}"); }
            finally { theirs = Random.state; Random.state = ours; }

            if (run == null) { yield return new Exception("no build"); yield break; }

            // A build may yield further enumerators of its own, so the guard is a small stack:
            var stack = new Stack<IEnumerator>();
            stack.Push(run);
            while (true)
            {
                bool moved;
                object current = null;
                // Before every step the mod's sequence is swapped in and afterwards swapped out
                // again, so frames run by the game between steps neither consume nor disturb the
                // mod's numbers, and each client draws the same ones.
                ours = Random.state;
                Random.state = theirs;
                // Both MoveNext and Current are read inside the try, so a throw from either ends
                // the build as a failure instead of leaking out of the coroutine.
                try { moved = stack.Peek().MoveNext(); if (moved) current = stack.Peek().Current; }
                catch (Exception e) { Plugin.Log.LogError(Tag + $" Mod biome '{slot.Biome.Id}': Build threw: {e}"); moved = false; current = e; }
                finally { theirs = Random.state; Random.state = ours; }

                // A caught exception is yielded as the current value, which Drive reads as the
                // signal to stop and report failure.
                if (current is Exception) { yield return current; yield break; }      // failed - the caller drops the slot
                // A finished nested enumerator is popped and its parent resumes on the next pass;
                // one null is yielded between them so the caller still gets a frame.
                if (!moved) { stack.Pop(); if (stack.Count == 0) yield break; yield return null; continue; }
                // Nested enumerators are run here rather than handed to Unity, which keeps the
                // random swap and the exception catch around their steps too.
                if (current is IEnumerator nested) { stack.Push(nested); continue; }  // nested yields - run in place
                // A Coroutine has already been started by Unity outside this guard, so its steps
                // could not be seeded or caught; it is treated as a failed build.
                if (current is Coroutine) { Plugin.Log.LogError($"{Tag} Mod biome '{slot.Biome.Id}': Build returned a started coroutine - please return the IEnumerator itself."); yield return new Exception("coroutine"); yield break; }

                yield return current;
            }
        }

        /// <summary>What stands at a classic position during a build - "" underneath, "Peak" above, else the stage.</summary>
        private static string NeighbourAt(int position)
        {
            if (position < 0) return "";
            if (position >= Classic.Length) return "Peak";
            string stage = Classic[position];
            // A neighbour carrying a planned mod is named as "mod:" plus its id.
            return Plan(FinalAscentSetup.RunPicksView).TryGetValue(stage, out KeyValuePair<TfaBiome, int> m) ? "mod:" + m.Key.Id : stage;
        }

        /// <summary>
        /// A mod's scene views never replicate, and a fixed view ID could clash with a scene object of the game - so
        /// every view under a built slot is zeroed. Returns how many carried an ID.
        /// </summary>
        private static int ReleaseViews(GameObject root)
        {
            int freed = 0;
            foreach (PhotonView view in root.GetComponentsInChildren<PhotonView>(true))
            {
                // Views that carry no ID are not counted.
                if (view == null || (view.ViewID == 0 && view.sceneViewId == 0)) continue;
                // Both the live and the scene ID are zeroed; either could otherwise collide with a
                // scene object of the game.
                view.ViewID = 0;
                view.sceneViewId = 0;
                freed++;
            }
            return freed;
        }

        /// <summary>The seed of one mod's own sequence for one stage - deterministic in the world seed, the same on every client.</summary>
        private static ulong SeedOf(string id, string stage) => SeedOf(id, stage, FinalAscent.Seed);

        /// <summary>The same seed against any run's world seed - for asking a week before it runs (#17.18).</summary>
        internal static ulong SeedOf(string id, string stage, int runSeed)
        {
            // FNV-1a over the UTF-8 bytes of "runSeed|id|stage", giving the same 64-bit value on
            // every client for the same inputs.
            const ulong Offset = 14695981039346656037, Prime = 1099511628211;
            ulong h = Offset;
            // The ulong multiply wraps on overflow, which the hash relies on.
            foreach (byte b in Encoding.UTF8.GetBytes(runSeed + "|" + id + "|" + stage)) h = (h ^ b) * Prime;
            return h;
        }

        /// <summary>Tell every stage which mod slot stands on its terrain, then give the stages their rules.</summary>
        internal static void LabelStages()
        {
            foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
                foreach (TfaBiomeSlot slot in Slots.Values)
                    if (stage.Terrain != null && stage.Terrain == slot.Root) stage.Mod = slot;

            LabelRules();
        }

        /// <summary>
        /// The mod planned for a stage, where it is and which place carries it (-1 outside a chain).
        /// </summary>
        private static TfaBiome PlannedFor(FinalAscentStage stage, Dictionary<string, KeyValuePair<TfaBiome, int>> plan, out string where, out int place)
        {
            where = ""; place = -1;
            // Under a chain the stage's ordinal picks its place; an ordinal outside the instances
            // falls back to the classic plan.
            if (FinalAscentBuilder.ChainBuild && stage.Ordinal >= 0 && stage.Ordinal < FinalAscentChain.Instances.Count)
            {
                string id = FinalAscentChain.Instances[stage.Ordinal].ModId;
                if (id == null) return null;
                where = "place " + (stage.Ordinal + 1).ToString(CultureInfo.InvariantCulture) + " (" + stage.Kind + ")";
                place = stage.Ordinal;
                return Find(id);
            }
            string key = stage.Kind.ToString(); // Enum.ToString is culture-invariant
            if (!plan.TryGetValue(key, out KeyValuePair<TfaBiome, int> m)) return null;
            where = key;
            return m.Key;
        }

        /// <summary>
        /// Give every stage of a mod biome its rules (#26) - every stage's are cleared first, and a daily gives none.
        /// </summary>
        internal static void LabelRules()
        {
            bool daily = FinalAscentDaily.Running;

            Dictionary<string, KeyValuePair<TfaBiome, int>> plan = null;
            var notes = new List<string>();
            foreach (FinalAscentStage stage in FinalAscentSegments.AllStages())
            {
                // Every stage's rules are cleared first, so a daily ends with none.
                stage.Rules = null;
                if (daily) continue;
                // The plan is built once, on the first stage that needs it; under a chain it stays
                // empty because PlannedFor reads the places.
                plan ??= FinalAscentBuilder.ChainBuild ? new Dictionary<string, KeyValuePair<TfaBiome, int>>() : Plan(FinalAscentSetup.RunPicksView);
                TfaBiome biome = PlannedFor(stage, plan, out string where, out int place);
                if (biome == null) continue;
                ModStageRules rules = RulesOf(biome, where, place);
                if (rules.Plain) continue;
                stage.Rules = rules;
                notes.Add(where + ": " + RuleParts(rules));
            }
            // The frame driver's fast path reads this flag.
            _anyRules = notes.Count > 0;
            if (_anyRules) Plugin.Log.LogInfo(Tag + " Stage rules of the mod biomes: " + string.Join("; ", notes) + ".");
        }

        /// <summary>One plan line, its rules and its rise (the placed one under its place key).</summary>
        private static ModStageRules RulesOf(TfaBiome biome, string where, int place) =>
            new ModStageRules
            {
                Biome   = biome,
                Where   = where,
                Place   = place,
                Drop    = DropOf(biome),
                FogPace = ClampFogPace(biome),
                Weathers = ResolveWeathers(biome),
                Rise    = RiseFor(place >= 0 ? PlaceKey(place) : where),
            };

        private static string RuleParts(ModStageRules rules)
        {
            var parts = new List<string>();
            if (rules.Drops(TfaFrameParts.Weather)) parts.Add("frame weather held");
            if (rules.Drops(TfaFrameParts.ColdNight)) parts.Add("mild nights");
            if (rules.FogPace != 1f) parts.Add("fog pace x" + rules.FogPace.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            if (rules.Weathers != null) parts.Add("own weather weights");
            if (rules.Rise != 0) parts.Add("rise " + rules.Rise.ToString("+0;-0", System.Globalization.CultureInfo.InvariantCulture));
            return string.Join(", ", parts);
        }

        /// <summary>The map-board title override (#38): a mod's name for the stage's spot while the climb stands inside it.</summary>
        internal static string TitleFor(MountainProgressHandler.ProgressPoint point)
        {
            if (point == null || Slots.Count == 0 || !FinalAscent.Active) return null;

            // The chain's places carry theirs itself - the classic keys below stand empty under a chain (#34).
            if (FinalAscentBuilder.ChainBuild)
            {
                foreach (FinalAscentStage s in FinalAscentSegments.AllStages())
                    if (s.Mod != null && s.Point == point) return NameOf(s.Mod.Biome).ToUpperInvariant();
                return null;
            }
            return TitleFor(point.title);
        }

        private static string TitleFor(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (TfaBiomeSlot slot in Slots.Values)
                if (string.Equals(slot.Replaces, key, StringComparison.OrdinalIgnoreCase)) return NameOf(slot.Biome).ToUpperInvariant();
            return null;
        }

        /// <summary>
        /// A mod biome's name for its stage's loading screen - null where no single mod stands there.
        /// </summary>
        internal static string LoadName(string stage)
        {
            if (FinalAscentDaily.Running) return null;

            // Under a chain, only when every block of that frame carries the same mod (#34.8).
            List<ChainBlock> run = FinalAscentChain.Run;
            if (run != null)
            {
                string id = null;
                foreach (ChainBlock block in run)
                    if (block.Kind.ToString() == stage)
                    {
                        // A frame block without a mod, or one with another mod, means no single
                        // name.
                        if (block.Mod == null || (id != null && id != block.Mod)) return null;
                        id = block.Mod;
                    }
                TfaBiome b = id != null ? Find(id) : null;
                return b != null ? NameOf(b) : null;
            }
            return Plan(FinalAscentSetup.RunPicksView).TryGetValue(stage, out KeyValuePair<TfaBiome, int> m) ? NameOf(m.Key) : null;
        }

        /// <summary>The mod stages and the names each language has for them - read by the companion's ApoClimb.json.</summary>
        internal static List<FinalAscentApoClimb.ModStage> Report()
        {
            var list = new List<FinalAscentApoClimb.ModStage>();
            if (FinalAscentBuilder.ChainBuild)
            {
                // A place is keyed by its frame, with its index beside it (#26.18).
                foreach (ChainInstance inst in FinalAscentChain.Instances)
                    if (inst.Mod != null) list.Add(StageOf(inst.Kind.ToString(), inst.Index, inst.Mod.Biome));
                return list;
            }
            foreach (KeyValuePair<string, TfaBiomeSlot> pair in Slots)
                list.Add(StageOf(pair.Key, -1, pair.Value.Biome));
            return list;
        }

        private static FinalAscentApoClimb.ModStage StageOf(string stage, int at, TfaBiome biome) => new FinalAscentApoClimb.ModStage
        {
            stage = stage,
            at    = at,
            id    = biome.Id,
            en    = NameIn(biome, "en"),
            de    = NameIn(biome, "de"),
            cn    = NameIn(biome, "cn"),
            ink   = "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(biome.Ink),
        };

        private static string NameIn(TfaBiome biome, string language) =>
            biome.Names != null && biome.Names.TryGetValue(language, out string n) && n != null ? n : "";

        // --- the per-frame driver - runtime callbacks only, no events or hooks (#17.21/#17.27) --------------

        /// <summary>Publish this game's set, announce slot changes to the biomes and track the rules of the stage the player is in.</summary>
        internal static void Frame()
        {
            if (Registry.Count > 0) Publish();
            // Nothing to announce or track, so the frame ends here.
            if (Slots.Count == 0 && !_anyRules && _rulesHere == null) return;
            bool inRun = FinalAscent.Active && FinalAscentPlace.InRun();

            // #26.14: a mod stage's slot and rules follow the stage the player currently stands in.
            FinalAscentStage stage = inRun ? FinalAscentSegments.CurrentStage : null;
            if (Slots.Count > 0) Notify(stage != null ? stage.Mod : null);
            // Rules are only followed while in a run; outside one they are dropped.
            Track(inRun && _anyRules ? stage?.Rules : null);
        }

        /// <summary>The rules of the slot the player is in - read by the water and the ambience driver (#26.2).</summary>
        internal static ModStageRules RulesHere => _rulesHere;

        /// <summary>Whether the slot the player stands in holds the frame's weather - the governor sets nothing there (#15).</summary>
        internal static bool HoldsFrameWeather => _rulesHere != null && _rulesHere.Drops(TfaFrameParts.Weather);

        /// <summary>Whether a mod biome holds the night at its camp's own warmth (#26.2).</summary>
        internal static bool MildNights => _rulesHere != null && _rulesHere.Drops(TfaFrameParts.ColdNight);

        /// <summary>The fog pace the mod stage the player is in asks for - x1 elsewhere (#16).</summary>
        internal static float FogPaceHere => _rulesHere == null ? 1f : _rulesHere.FogPace;

        /// <summary>The current stage's mod id - null off mod biomes; the weather controller passes it to the book (#26.21).</summary>
        internal static string IdHere => _rulesHere?.Biome.Id;

        /// <summary>
        /// The current stage's rules when they carry weather weights and the stage is that place - null otherwise.
        /// </summary>
        internal static ModStageRules WeathersAt(Place place)
        {
            if (!_anyRules || !FinalAscent.Active || FinalAscentDaily.Running || !FinalAscentPlace.InRun()) return null;
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            return stage?.Rules?.Weathers != null && FinalAscentPlace.OfStage(stage) == place ? stage.Rules : null;
        }

        private static void Track(ModStageRules rules)
        {
            // Checked by reference, so the log tells only when the player crosses into other
            // rules.
            if (ReferenceEquals(rules, _rulesHere)) return;
            _rulesHere = rules;
            if (rules != null) Plugin.Log.LogInfo(Tag + " Mod biome '" + rules.Biome.Id + "' in " + rules.Where + ": " + RuleParts(rules) + ".");
            else Plugin.Detail("[FinalAscent] Stage rules off.");
        }

        /// <summary>Edge-detected: leave the old slot, enter the new one - once each per crossing (#17.27).</summary>
        private static void Notify(TfaBiomeSlot now)
        {
            // Each crossing tells the old slot it is left, then the new one it is entered, once
            // each.
            if (ReferenceEquals(now, _here)) return;
            TfaBiomeSlot was = _here;
            _here = now;

            Tell(was, false);
            Tell(now, true);
        }

        private static void Tell(TfaBiomeSlot slot, bool here)
        {
            if (slot == null) return;
            // A throwing PlayersHere is logged and does not stop the other call.
            try { slot.Biome.PlayersHere?.Invoke(slot, here); }
            catch (Exception e) { Plugin.Log.LogError(Tag + $" Mod biome '{slot.Biome.Id}': PlayersHere threw: {e}"); }
        }

        internal static readonly string[] Stages = { "Tropics", "Roots", "Alpine", "Mesa" };
        internal const string PlayerKey = "FAmb";

        /// <summary>The classic order of the positions - what stands at a neighbour's place.</summary>
        private static readonly string[] Classic = { "Shore", "Tropics", "Roots", "Alpine", "Mesa", "Caldera", "Kiln", "Gloom", "Citadel" };

        /// <summary>2-24 lowercase letters and digits - the ID rule from the API contract.</summary>
        private static readonly Regex IdPattern = new Regex("^[a-z0-9]{2,24}$");

        private static readonly List<TfaBiome> Registry = new List<TfaBiome>();

        /// <summary>The mods whose Fits already threw once - a chain is checked often and must not spam the log.</summary>
        private static readonly HashSet<string> FitsFailed = new HashSet<string>();

        /// <summary>
        /// Keys already logged once - so a mod's mistake is logged a single time.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>();

        /// <summary>
        /// The mod slot the player currently stands in, or null. Compared by reference everywhere.
        /// </summary>
        private static TfaBiomeSlot _here;

        /// <summary>The built slots - by stage name, or by place key under a chain.</summary>
        private static readonly Dictionary<string, TfaBiomeSlot> Slots = new Dictionary<string, TfaBiomeSlot>();

        /// <summary>The mods' measurements, by stage or place key - made on the host, adopted from the package elsewhere (#36).</summary>
        private static readonly Dictionary<string, string> Measured = new Dictionary<string, string>();

        /// <summary>Whether this build was adopted from a stored package - nothing is measured then.</summary>
        internal static bool FromStored;

        /// <summary>The rules of the slot the player stands in - null off mod biome stages (#26.2).</summary>
        private static ModStageRules _rulesHere;
        private static bool _anyRules;
    }
}

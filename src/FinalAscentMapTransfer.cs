using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace TrueFinalAscent
{
    // Saved maps as files to hand to friends: "<name>_<print>.tfamap".
    //
    //   TFAMapFile 1
    //   exported=2026-12-13T15:00:00Z
    //   pack=<bytes of the map pack>
    //   light=<bytes of the light bake, 0 without>
    //   --
    //   <the map's own head, as FinalAscentMapCache writes it, "--">
    //   <the pack><the light bake>
    //
    // Export writes one from a saved map; the import page offers every such file found in the
    // import folder, the Downloads and on the Desktop, and Import checks one and adds it to the
    // saved maps. Both run off the main thread and hand back a Task the page polls.
    internal static class FinalAscentMapTransfer
    {
        private const string Tag = "[FinalAscent]";
        internal const string FileMagic = "TFAMapFile 1";
        internal const string Suffix = ".tfamap";

        /// <summary>Longest name or title a map or a player carries.</summary>
        internal const int MaxName = 64;

        /// <summary>A file written less than this long ago counts as new.</summary>
        private static readonly TimeSpan FreshFor = TimeSpan.FromDays(1);

        /// <summary>One file the import page offers.</summary>
        internal sealed class Offer
        {
            internal string Path;
            /// <summary>The map the file holds; null when its head cannot be read.</summary>
            internal FinalAscentMapCache.Entry Info;
            /// <summary>Text key of what is wrong with the file, or null.</summary>
            internal string Problem;
            internal DateTime Exported;
            internal long PackBytes;
            internal long LightBytes;
            /// <summary>A saved map with the same pack is already there.</summary>
            internal bool Known;
            /// <summary>Written within the last day.</summary>
            internal bool Fresh;
        }

        /// <summary>What an import came to.</summary>
        internal sealed class Outcome
        {
            /// <summary>The saved map, null when the import failed.</summary>
            internal FinalAscentMapCache.Entry Entry;
            /// <summary>Text key of why it failed, or null.</summary>
            internal string Problem;
            /// <summary>The map came in, its light bake did not.</summary>
            internal bool LightDropped;
        }

        /// <summary>Where exported files are written.</summary>
        internal static string ExportFolder => Made(System.IO.Path.Combine(FinalAscentStore.Folder, "Export"));

        /// <summary>Where the player puts files to import (Downloads and the Desktop are looked at too).</summary>
        internal static string ImportFolder => Made(System.IO.Path.Combine(FinalAscentStore.Folder, "Import"));

        private static string Made(string folder)
        {
            try { Directory.CreateDirectory(folder); }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Folder not created ({e.Message}): {folder}"); }
            return folder;
        }

        /// <summary>Opens a folder in the system's file browser.</summary>
        internal static void Show(string folder)
        {
            try { Application.OpenURL(new Uri(folder).AbsoluteUri); }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Could not show folder ({e.Message}): {folder}"); }
        }

        /// <summary>
        /// A name fit for a map head and a window: control characters become spaces, runs of
        /// spaces one, the ends are trimmed and the length capped. Null gives "".
        /// </summary>
        internal static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            bool space = false;
            foreach (char c in text)
            {
                bool blank = char.IsControl(c) || char.IsWhiteSpace(c);
                if (blank)
                {
                    if (!space && sb.Length > 0) sb.Append(' ');
                    space = true;
                    continue;
                }
                sb.Append(c);
                space = false;
            }
            string clean = sb.ToString().Trim();
            return clean.Length > MaxName ? clean.Substring(0, MaxName).TrimEnd() : clean;
        }

        /// <summary>A player's name as lists and reports show it: cleaned, "?" when there is none.</summary>
        internal static string PlayerName(string nick)
        {
            string clean = Clean(nick);
            return clean.Length > 0 ? clean : "?";
        }

        /// <summary>
        /// Reads up to `count` bytes from a stream, as many reads as it takes. Fewer come back
        /// only when the stream ends first.
        /// </summary>
        internal static byte[] Fill(Stream stream, int count)
        {
            if (count <= 0) return new byte[0];
            byte[] all = new byte[count];
            int got = 0;
            int n;
            while (got < count && (n = stream.Read(all, got, count - got)) > 0) got += n;
            if (got == count) return all;
            byte[] part = new byte[got];
            Array.Copy(all, part, got);
            return part;
        }

        // ---------------------------------------------------------------- export

        /// <summary>Writes a saved map - with its light bake if asked - into the export folder; the file's path.</summary>
        internal static Task<string> Export(FinalAscentMapCache.Entry entry, bool withLight, string nick)
        {
            string folder = ExportFolder;
            return Task.Run(() =>
            {
                byte[] packed = FinalAscentMapCache.PackedOf(entry);
                if (packed == null) throw new InvalidDataException("the saved map no longer matches its print");
                byte[] light = withLight && entry.HasLight ? File.ReadAllBytes(entry.LightPath) : new byte[0];

                var sent = Copy(entry);
                sent.From = Clean(nick);
                sent.Print = FinalAscentMapCache.PrintOf(packed);
                string head = FileMagic + "\n"
                    + "exported=" + FinalAscentMapCache.Stamp(DateTime.UtcNow) + "\n"
                    + "pack=" + packed.Length.ToString(CultureInfo.InvariantCulture) + "\n"
                    + "light=" + light.Length.ToString(CultureInfo.InvariantCulture) + "\n"
                    + "--\n"
                    + FinalAscentMapCache.HeadOf(sent);
                byte[] top = Encoding.UTF8.GetBytes(head);

                string name = FileName(entry.Title.Length > 0 ? entry.Title : "seed " + entry.Seed.ToString(CultureInfo.InvariantCulture));
                string file = System.IO.Path.Combine(folder, name + "_" + sent.Print.Substring(0, Math.Min(8, sent.Print.Length)) + Suffix);
                string tmp = file + ".tmp";
                using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    output.Write(top, 0, top.Length);
                    output.Write(packed, 0, packed.Length);
                    output.Write(light, 0, light.Length);
                }
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                Plugin.Log.LogInfo($"{Tag} Map exported: {System.IO.Path.GetFileName(file)} ({(top.Length + packed.Length + light.Length) / 1024} KB{(light.Length > 0 ? ", with light" : "")}).");
                return file;
            });
        }

        // ---------------------------------------------------------------- import

        /// <summary>Every map file on offer, newest first.</summary>
        internal static List<Offer> Offers()
        {
            var offers = new List<Offer>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var saved = new HashSet<string>(StringComparer.Ordinal);
            foreach (FinalAscentMapCache.Entry one in FinalAscentMapCache.Entries()) saved.Add(one.Print);
            foreach (string folder in Looked())
            {
                string[] files;
                try { files = Directory.GetFiles(folder, "*" + Suffix); }
                catch (Exception) { continue; }
                foreach (string file in files)
                {
                    if (!seen.Add(System.IO.Path.GetFullPath(file))) continue;
                    Offer offer = Read(file, out _, out _);
                    offer.Known = offer.Info != null && saved.Contains(offer.Info.Print);
                    offers.Add(offer);
                }
            }
            offers.Sort((a, b) => b.Exported.CompareTo(a.Exported));
            return offers;
        }

        /// <summary>Checks a file and adds its map (and light bake) to the saved maps.</summary>
        internal static Task<Outcome> Import(string path)
        {
            return Task.Run(() =>
            {
                var outcome = new Outcome();
                Offer offer = Read(path, out byte[] packed, out byte[] light);
                if (offer.Info == null || offer.Problem != null || packed == null)
                {
                    outcome.Problem = offer.Problem ?? "maps.bad.format";
                    return outcome;
                }
                FinalAscentMapCache.Entry entry = offer.Info;
                entry.Origin = FinalAscentMapCache.OriginImported;
                entry.Date = offer.Exported;
                FinalAscentMapCache.Write(entry, packed);
                if (light != null && light.Length > 0)
                {
                    try
                    {
                        File.WriteAllBytes(entry.LightPath, light);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"{Tag} Map imported without its light ({e.Message}).");
                        outcome.LightDropped = true;
                    }
                }
                outcome.Entry = entry;
                Plugin.Log.LogInfo($"{Tag} Map imported: seed {entry.Seed} from '{entry.From}' ({System.IO.Path.GetFileName(path)}).");
                return outcome;
            });
        }

        // Reads a file's heads - and, when asked for, its pack and light - and judges it.
        private static Offer Read(string path, out byte[] packed, out byte[] light)
        {
            packed = null;
            light = null;
            var offer = new Offer { Path = path };
            try
            {
                DateTime written = File.GetLastWriteTimeUtc(path);
                offer.Exported = written;
                offer.Fresh = DateTime.UtcNow - written < FreshFor;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] top = Fill(stream, (int)Math.Min(stream.Length, 65536L));
                    Dictionary<string, string> outer = FinalAscentMapCache.ReadHead(top, FileMagic, out int inner);
                    if (outer == null) { offer.Problem = "maps.bad.format"; return offer; }
                    byte[] rest = new byte[top.Length - inner];
                    Array.Copy(top, inner, rest, 0, rest.Length);
                    Dictionary<string, string> head = FinalAscentMapCache.ReadHead(rest, FinalAscentMapCache.Magic, out int body);
                    FinalAscentMapCache.Entry entry = head != null ? FinalAscentMapCache.EntryFrom(head, out _) : null;
                    if (entry == null) { offer.Problem = "maps.bad.format"; return offer; }
                    entry.From = Clean(entry.From);
                    entry.Maker = Clean(entry.Maker);
                    offer.Info = entry;
                    if (outer.TryGetValue("exported", out string stamp) && DateTime.TryParse(stamp, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime exported))
                    {
                        offer.Exported = exported;
                    }
                    if (!Number(outer, "pack", out offer.PackBytes) || !Number(outer, "light", out offer.LightBytes)
                        || inner + body + offer.PackBytes + offer.LightBytes != stream.Length)
                    {
                        offer.Problem = "maps.bad.format";
                        return offer;
                    }
                    // The whole file is read only for an import; the list needs the heads alone.
                    stream.Position = inner + body;
                    byte[] pack = Fill(stream, (int)offer.PackBytes);
                    if (FinalAscentMapCache.PrintOf(pack) != entry.Print)
                    {
                        offer.Problem = "maps.bad.format";
                        return offer;
                    }
                    packed = pack;
                    light = Fill(stream, (int)offer.LightBytes);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"{Tag} Map file not readable ({e.Message}): {System.IO.Path.GetFileName(path)}");
                offer.Problem = offer.Problem ?? "maps.bad.format";
            }
            return offer;
        }

        private static bool Number(Dictionary<string, string> head, string key, out long value)
        {
            value = 0;
            return head.TryGetValue(key, out string text)
                && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 0;
        }

        // The import folder, the Downloads and the Desktop.
        private static IEnumerable<string> Looked()
        {
            yield return ImportFolder;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                string downloads = System.IO.Path.Combine(home, "Downloads");
                if (Directory.Exists(downloads)) yield return downloads;
            }
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (!string.IsNullOrEmpty(desktop) && Directory.Exists(desktop)) yield return desktop;
        }

        private static string FileName(string title)
        {
            var sb = new StringBuilder();
            foreach (char c in Clean(title))
            {
                sb.Append(Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), c) >= 0 || c == ' ' ? '_' : c);
            }
            return sb.Length > 0 ? sb.ToString() : "map";
        }

        private static FinalAscentMapCache.Entry Copy(FinalAscentMapCache.Entry entry)
        {
            return new FinalAscentMapCache.Entry
            {
                Seed = entry.Seed,
                Variants = entry.Variants,
                Choices = entry.Choices,
                Summit = entry.Summit,
                Lava = entry.Lava,
                Custom = entry.Custom,
                Mod = entry.Mod,
                Game = entry.Game,
                Maker = entry.Maker,
                From = entry.From,
                Origin = entry.Origin,
                Print = entry.Print,
                Title = entry.Title,
                Biomes = entry.Biomes,
                Layout = entry.Layout,
                Star = false,
                Date = entry.Date,
            };
        }
    }
}

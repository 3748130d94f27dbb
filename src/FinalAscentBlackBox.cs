/*
 * While the game runs, copies the BepInEx and Unity log files into a timestamped session folder
 * under Logs beside the store, and can later pack a session into a redacted zip. On start, Begin
 * marks earlier sessions that lack an end mark as crashes, trims old folders and tops up the last
 * crashed session's unity.log. It then creates the new folder with info.txt and mods.txt and
 * starts a one-second timer whose Pump appends new bytes through each Mirror. On quit, a
 * persistent object's callback runs Close, which pumps once more and writes the end mark the next
 * start looks for.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TrueFinalAscent
{
    // Spiegelt die Logs von BepInEx und Unity waehrend des Laufs in einen eigenen
    // Sitzungsordner, damit sie nach einem Absturz noch da sind. Als Kopie, nicht
    // als Umleitung: die Originale bleiben, wo sie sind.
    internal static class FinalAscentBlackBox
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Number of sessions kept: Sweep runs before the new folder exists and deletes from index
        /// Keep-1 on, so the new session plus four older ones remain.
        /// </summary>
        private const int   Keep      = 5;
        /// <summary>
        /// 25L &lt;&lt; 20 is 26,214,400 bytes, and each mirror checks this limit on its own target
        /// after a copy.
        /// </summary>
        private const long  Cap       = 25L << 20;   // 25 MB, dann haelt der Spiegel an
        // Die Pumpe laeuft auf einem eigenen Thread, jede Sekunde.
        private const int   Every     = 1000;

        /// <summary>
        /// The timer calls Pump on a thread-pool thread, which is why every access to Mirrors goes
        /// through a lock.
        /// </summary>
        private static System.Threading.Timer _pump;
        private static readonly List<Mirror> Mirrors = new List<Mirror>();

        private const string BepInExName = "bepinex.log";
        private const string UnityName   = "unity.log";
        private const string InfoName    = "info.txt";
        private const string ModsName    = "mods.txt";
        /// <summary>
        /// Sessions looks for this exact text, while MarkOldCrashes looks only for its "Ende: "
        /// prefix, so a crash line stops repeated marking without counting as a clean end.
        /// </summary>
        private const string EndMark     = "Ende: sauber beendet";

        internal sealed class Note
        {
            /// <summary>
            /// Folder is the full session path, When is parsed from the folder name, Running is
            /// true only for the current session, and Crashed is true when info.txt exists without
            /// the end mark.
            /// </summary>
            internal string   Folder;
            internal DateTime When;
            internal bool     Running;
            internal bool     Crashed;
        }

        /// <summary>
        /// Null until Begin has created the folder; Mods does nothing while it is null.
        /// </summary>
        private static string _session;
        private static bool   _closed;
        private static string _unityLog;

        internal static string Session { get { return _session; } }
        internal static string Root    { get { return System.IO.Path.Combine(FinalAscentStore.Folder, "Logs"); } }

        internal static void Begin()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Root);

                // Order matters: old sessions are marked and swept while _session is still null,
                // so none of them counts as running, and Recover then reads the newest survivor.
                MarkOldCrashes();
                Sweep();

                _unityLog = Application.consoleLogPath;
                Recover();

                // Local time in the same format that Sessions parses back; Sessions ignores any
                // folder with another name.
                _session = System.IO.Path.Combine(Root, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
                System.IO.Directory.CreateDirectory(_session);

                WriteInfo();
                WriteMods();

                // A missing source only logs a warning, so a session may end up mirroring one log
                // or none.
                Watch(System.IO.Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), BepInExName);
                Watch(_unityLog, UnityName);

                GameObject box = new GameObject("FA_BlackBox");
                // Kept across scene loads so that its Ticker can receive the quit callback that
                // writes the end mark.
                UnityEngine.Object.DontDestroyOnLoad(box);
                box.AddComponent<Ticker>();
                // The first pump runs after one second and the rest follow every second.
                _pump = new System.Threading.Timer(delegate { Pump(); }, null, Every, Every);

                Plugin.Log.LogInfo(string.Format("{0} Mirroring logs: {1} (the last {2} sessions are kept).",
                    Tag, _session, Keep));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Log mirroring not possible (" + e.Message
                    + ") - without it there is nothing to send after a crash.");
            }
        }

        private static void Watch(string source, string name)
        {
            if (string.IsNullOrEmpty(source) || !System.IO.File.Exists(source))
            {
                Plugin.Log.LogWarning("[FinalAscent] Log mirroring: '" + name + "' not found (" + source + ").");
                return;
            }
            Mirrors.Add(new Mirror(source, System.IO.Path.Combine(_session, name)));
        }

        internal static void Flush()
        {
            // Copies pending log bytes at once, then rewrites the mod list, so the session folder
            // is current at this point.
            Pump();
            Mods();
        }

        internal static void Mods()
        {
            if (_session == null)
                return;
            try { WriteMods(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[FinalAscent] Mod list not writable: " + e.Message);
            }
        }

        private static void Pump()
        {
            // The lock serialises the timer thread with Flush and Close, so two pumps never
            // advance the same Mirror's read offset at once.
            lock (Mirrors)
                for (int i = 0; i < Mirrors.Count; i++)
                    Mirrors[i].Pump();
        }

        // Ist die letzte Sitzung abgestuerzt, wird ihre unity.log aus der
        // Player-prev.log ergaenzt, sofern diese neuer und laenger ist.
        private static void Recover()
        {
            try
            {
                List<Note> old = Sessions();
                // old[0] is the newest earlier session, because Sessions sorts newest first and
                // _session is still null at this point.
                if (old.Count == 0 || !old[0].Crashed || string.IsNullOrEmpty(_unityLog))
                    return;

                string earlier = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(_unityLog) ?? ".", "Player-prev.log");
                string mine = System.IO.Path.Combine(old[0].Folder, UnityName);
                // Player-prev.log is used only if it was written after that session started and is
                // larger than the mirrored copy; a 3 MB copy is replaced by a 5 MB previous log,
                // but not by a 2 MB one.
                if (!System.IO.File.Exists(earlier) || System.IO.File.GetLastWriteTime(earlier) < old[0].When)
                    return;
                if (System.IO.File.Exists(mine) && new System.IO.FileInfo(mine).Length >= new System.IO.FileInfo(earlier).Length)
                    return;

                System.IO.File.Copy(earlier, mine, true);
                // The note goes at the end of info.txt, after the crash line that MarkOldCrashes
                // wrote.
                System.IO.File.AppendAllText(System.IO.Path.Combine(old[0].Folder, InfoName),
                    "unity.log completed from Player-prev.log" + Environment.NewLine);
            }
            catch (Exception) { }
        }

        // Die Schlussmarke: ohne sie gilt die Sitzung beim naechsten Start als Absturz.
        private static void Close()
        {
            // The flag ensures a second quit callback writes no second mark.
            if (_closed)
                return;
            _closed = true;

            // Pumps before writing the mark, so the mirrored logs hold everything written up to
            // the end.
            Pump();
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(_session, InfoName),
                    "Ende: sauber beendet " + DateTime.Now.ToString("HH:mm:ss") + Environment.NewLine);
            }
            catch (Exception) { }
        }

        private static void WriteInfo()
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("Session: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            b.AppendLine("True Final Ascent: 3.0.4");
            b.AppendLine("PEAK: " + Application.version + " (" + Application.unityVersion + ")");
            b.AppendLine("System: " + SystemInfo.operatingSystem + ", " + SystemInfo.processorType
                + ", " + SystemInfo.systemMemorySize + " MB, " + SystemInfo.graphicsDeviceName);
            System.IO.File.WriteAllText(System.IO.Path.Combine(_session, InfoName), b.ToString());
        }

        private static void WriteMods()
        {
            StringBuilder b = new StringBuilder();
            foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                BepInEx.PluginInfo m = kv.Value;
                if (m == null || m.Metadata == null)
                    continue;
                // One line per loaded plugin with its name, version and GUID; entries without
                // metadata are skipped.
                b.AppendLine(m.Metadata.Name + " " + m.Metadata.Version + "  (" + m.Metadata.GUID + ")");
            }
            // Overwrites the file, so each call replaces the earlier list.
            System.IO.File.WriteAllText(System.IO.Path.Combine(_session, ModsName), b.ToString());
        }

        // Eine alte Sitzung, die nie mit einer Schlussmarke abgeschlossen wurde, ist
        // ein Absturz.
        private static void MarkOldCrashes()
        {
            foreach (Note n in Sessions())
            {
                string info = System.IO.Path.Combine(n.Folder, InfoName);
                try
                {
                    // Because only the prefix is checked, a session that already carries a crash
                    // line is not marked again.
                    if (System.IO.File.Exists(info) && !System.IO.File.ReadAllText(info).Contains("Ende: "))
                        System.IO.File.AppendAllText(info,
                            "Ende: ABSTURZ oder hart beendet (keine Schlussmarke)" + Environment.NewLine);
                }
                catch (Exception) { }
            }
        }

        private static void Sweep()
        {
            List<Note> all = Sessions();
            // Sessions come newest first; with 7 old folders, indices 4 to 6 are deleted, which
            // leaves 4 old ones plus the new one. Failed deletes are ignored.
            for (int i = Keep - 1; i < all.Count; i++)
            {
                try { System.IO.Directory.Delete(all[i].Folder, true); }
                catch (Exception) { }
            }
        }

        internal static List<Note> Sessions()
        {
            List<Note> list = new List<Note>();
            if (!System.IO.Directory.Exists(Root))
                return list;

            foreach (string dir in System.IO.Directory.GetDirectories(Root))
            {
                DateTime when;
                if (!DateTime.TryParseExact(System.IO.Path.GetFileName(dir), "yyyy-MM-dd_HH-mm-ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out when))
                    continue;

                // Compares full paths, so the current folder is never reported as crashed.
                bool running = dir == _session;
                bool crashed = false;
                try
                {
                    string info = System.IO.Path.Combine(dir, InfoName);
                    crashed = !running && System.IO.File.Exists(info)
                           && !System.IO.File.ReadAllText(info).Contains(EndMark);
                }
                catch (Exception) { }

                list.Add(new Note { Folder = dir, When = when, Running = running, Crashed = crashed });
            }
            // Sorted newest first by the time parsed from the folder name.
            list.Sort(delegate (Note a, Note b) { return b.When.CompareTo(a.When); });
            return list;
        }

        // Alles redigieren, bevor es ins Zip kommt.
        //
        // Jeder Lauf anders, damit derselbe Spieler in verschiedenen Faellen nicht
        // ueber einen festen Ersatzwert wiedererkennbar bleibt.
        internal static string Pack(Note note)
        {
            if (note == null || !System.IO.Directory.Exists(note.Folder))
                throw new System.IO.IOException("The session is no longer there.");

            // The same session always gets the same name, so an earlier zip of it is deleted and
            // rebuilt.
            string zip = System.IO.Path.Combine(FinalAscentStore.Saved, SuggestedName(note));
            if (System.IO.File.Exists(zip))
                System.IO.File.Delete(zip);

            using (System.IO.FileStream stream = new System.IO.FileStream(zip,
                System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create))
            {
                // A fresh salt for each package: a Steam ID maps to the same token throughout one
                // zip but to a different token in the next.
                string salt = Guid.NewGuid().ToString("N");

                foreach (string file in System.IO.Directory.GetFiles(note.Folder))
                    Add(archive, file, System.IO.Path.GetFileName(file), salt);

                // Crash folders go under Crash/<folder name>/, so their files cannot clash with
                // the session's own files.
                foreach (string dir in CrashReports(note))
                    foreach (string file in System.IO.Directory.GetFiles(dir))
                        Add(archive, file, "Crash/" + System.IO.Path.GetFileName(dir) + "/" + System.IO.Path.GetFileName(file), salt);
            }
            return zip;
        }

        // Datum und Uhrzeit rein, damit sich Nachfragen auf den Absturz beziehen
        // lassen, den der Nutzer meint.
        internal static string SuggestedName(Note note)
        {
            // A crashed session gets -Absturz before .zip; a clean or running one gets no suffix.
            return "TrueFinalAscent-Log-" + note.When.ToString("yyyy-MM-dd_HH-mm-ss")
                + (note.Crashed ? "-Absturz" : "") + ".zip";
        }

        // Die Crash-Ordner von Unity neben der Player.log, die zur Sitzung gehoeren.
        private static IEnumerable<string> CrashReports(Note note)
        {
            string game = string.IsNullOrEmpty(_unityLog) ? null : System.IO.Path.GetDirectoryName(_unityLog);

            string crashes = game == null ? null : System.IO.Path.Combine(game, "Crashes");
            if (crashes == null || !System.IO.Directory.Exists(crashes))
                yield break;

            // Nur Ordner, die waehrend des Laufs oder kurz danach geschrieben wurden.
            DateTime last = note.Running ? DateTime.Now : LastWrite(note.Folder);
            foreach (string dir in System.IO.Directory.GetDirectories(crashes))
            {
                DateTime written = System.IO.Directory.GetLastWriteTime(dir);
                // The window runs from one minute before the session start to five minutes after
                // its end; a session started at 10:00 and last written at 10:40 accepts folders
                // written from 9:59 to 10:45.
                if (written < note.When.AddMinutes(-1) || written > last.AddMinutes(5))
                    continue;
                yield return dir;
            }
        }

        // Latest write time of the session folder or its files; info.txt is skipped because a
        // later start appends to it.
        private static DateTime LastWrite(string folder)
        {
            // Starts from the folder's own time; only newer file times replace it.
            DateTime last = System.IO.Directory.GetLastWriteTime(folder);
            foreach (string file in System.IO.Directory.GetFiles(folder))
            {
                if (string.Equals(System.IO.Path.GetFileName(file), InfoName, StringComparison.OrdinalIgnoreCase))
                    continue;
                DateTime t = System.IO.File.GetLastWriteTime(file);
                if (t > last)
                    last = t;
            }
            return last;
        }

        // Steam-IDs (17 Ziffern) und SHA-256-Zeilen fallen immer raus.
        private static readonly Regex SteamId      = new Regex(@"(?<!\d)7656[01]\d{12}(?!\d)");
        /// <summary>
        /// Groups 1 and 2 keep the fixed text around the values, while the input value and the
        /// 64-digit hex hash are replaced.
        /// </summary>
        private static readonly Regex ShaLine      = new Regex(@"(\[SHA256\] caching input=)\S+( \| output=)[0-9a-fA-F]{64}");

        // Der Kontoname im Pfad hinter "Users".
        private static readonly Regex ProfileName  = ProfileNamePattern();

        /// <summary>
        /// Runs once at type initialisation and takes the account name as the last segment of the
        /// user-profile path, with trailing slashes trimmed; on failure only the generic
        /// alternative remains.
        /// </summary>
        private static System.Text.RegularExpressions.Regex ProfileNamePattern()
        {
            string account = null;
            try
            {
                account = System.IO.Path.GetFileName((Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? "").TrimEnd('\\', '/'));
            }
            catch (Exception) { }
            // Das eigene Konto zuerst, damit ein Name mit Leerzeichen ganz ersetzt wird.
            string exact = string.IsNullOrEmpty(account) ? "" : Regex.Escape(account) + "|";
            // Matches only the segment right after a Users directory, up to the next separator,
            // whitespace, quote or character not allowed in paths, or up to the end of the line,
            // ignoring case.
            return new Regex(@"(?<=[\\/]Users[\\/])(?:" + exact + @"[^\\/\s""'<>|:*?]+)(?=[\\/\s""'<>|:*?]|$)",
                RegexOptions.IgnoreCase);
        }

        private static string Redact(string line, string salt)
        {
            // This quick check skips the regex on lines that do not contain Users.
            if (line.IndexOf("Users", StringComparison.OrdinalIgnoreCase) >= 0)
                line = ProfileName.Replace(line, "<user>");
            // Order of replacement: profile names first, then SHA lines, then Steam IDs.
            line = ShaLine.Replace(line, "$1<redacted>$2<redacted>");
            return SteamId.Replace(line, delegate (Match m)
            {
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(salt + m.Value));
                    // The token is steam- followed by the first four hash bytes as eight lowercase
                    // hex digits.
                    return "steam-" + BitConverter.ToString(h, 0, 4).Replace("-", "").ToLowerInvariant();
                }
            });
        }

        // Unity haelt die Datei offen, darum wird mit geteiltem Schreibzugriff gelesen.
        private static void Add(System.IO.Compression.ZipArchive archive, string file, string name, string salt)
        {
            try
            {
                // Only .log and .txt entries are redacted; any other file is copied byte for byte.
                bool text = name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                         || name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);

                using (System.IO.FileStream source = new System.IO.FileStream(file,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
                using (System.IO.Stream target = archive.CreateEntry(name,
                    System.IO.Compression.CompressionLevel.Optimal).Open())
                {
                    if (!text)
                    {
                        source.CopyTo(target);
                        return;
                    }

                    // Reads with BOM detection and writes UTF-8 without a BOM; ReadLine drops line
                    // endings and WriteLine writes the platform newline.
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(source, new UTF8Encoding(false), true))
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(target, new UTF8Encoding(false)))
                    {
                        string row;
                        while ((row = reader.ReadLine()) != null)
                            writer.WriteLine(Redact(row, salt));
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is logged, and the package continues with the next file.
                Plugin.Log.LogWarning("[FinalAscent] '" + name + "' did not make it into the package: " + e.Message);
            }
        }

        /// <summary>
        /// Exists only to receive OnApplicationQuit; when the process is killed the callback never
        /// runs, which is what leaves a session without the end mark.
        /// </summary>
        private sealed class Ticker : UnityEngine.MonoBehaviour
        {
            private void OnApplicationQuit()
            {
                FinalAscentBlackBox.Close();
            }
        }

        // Der Spiegel kopiert immer nur das Stueck, das neu dazugekommen ist;
        // ein Log darf waehrend des Kopierens weiterschreiben.
        private sealed class Mirror
        {
            private readonly string _source;
            private readonly string _target;
            /// <summary>
            /// Byte offset in the source up to which content has already been copied.
            /// </summary>
            private long _read;
            private bool _full;
            private bool _failed;

            internal Mirror(string source, string target)
            {
                _source = source;
                _target = target;
            }

            internal void Pump()
            {
                if (_full)
                    return;
                try
                {
                    using (System.IO.FileStream source = new System.IO.FileStream(_source,
                        System.IO.FileMode.Open, System.IO.FileAccess.Read,
                        System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
                    {
                        // A source shorter than the offset has been started over, so copying
                        // resumes from byte 0 and appends to the same target.
                        if (source.Length < _read)
                            _read = 0;          // die Quelle wurde neu angefangen
                        if (source.Length == _read)
                            return;

                        source.Seek(_read, System.IO.SeekOrigin.Begin);

                        using (System.IO.FileStream target = new System.IO.FileStream(_target,
                            System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                        {
                            // Copies up to the source's current end, and _read takes the position
                            // reached, so bytes written during the copy are picked up on the next
                            // pump.
                            source.CopyTo(target);
                            _read = source.Position;
                            // Checked only after a copy, so the target can pass Cap by one chunk;
                            // once full, Pump returns at once from then on.
                            _full = target.Length >= Cap;
                        }
                    }
                    if (_full)
                    {
                        System.IO.File.AppendAllText(_target, Environment.NewLine
                            + "--- limit reached, nothing is mirrored from here on ---" + Environment.NewLine);
                        Plugin.Log.LogWarning(string.Format("{0} Log mirror '{1}' reached {2} MB and stops.",
                            Tag, System.IO.Path.GetFileName(_target), Cap / (1L << 20)));
                    }
                }
                catch (Exception e)
                {
                    // Only the first failure is logged; _full stays false, so each later timer
                    // tick tries again.
                    if (_failed)
                        return;
                    _failed = true;
                    Plugin.Log.LogWarning("[FinalAscent] Log mirror '" + System.IO.Path.GetFileName(_target)
                        + "' failed (" + e.GetType().Name + ": " + e.Message + "), retrying every tick.");
                }
            }
        }
    }
}

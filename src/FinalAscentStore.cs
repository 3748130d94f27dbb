using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace TrueFinalAscent
{
    // The mod's own data folder:
    //
    //   %LOCALAPPDATA%\LandCrab\PEAK\TrueFinalAscent
    //
    // Run state kept here stays out of BepInEx/config, so it never travels with a shared
    // profile code. Without a usable profile folder it falls back to BepInEx/config.
    internal static class FinalAscentStore
    {
        private const string Tag = "[FinalAscent]";

        private static string _folder;
        private static string _notes;
        private static string _saved;

        // Created on first use; falls back to the old location if that is impossible.
        internal static string Folder
        {
            get
            {
                // Resolved once and cached; later calls never retry, even after a fallback.
                if (_folder != null) return _folder;

                try
                {
                    string own = Under("LandCrab");
                    if (own != null)
                    {
                        // CreateDirectory does nothing when the folder already exists.
                        Directory.CreateDirectory(own);
                        _folder = own;
                        return _folder;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"{Tag} Cannot create own folder in AppData ({e.Message}) - falling back to BepInEx/config.");
                }

                // Used when no profile path is available or creating the folder throws.
                _folder = Paths.ConfigPath;
                return _folder;
            }
        }

        // Folder for diagnosis notes.
        internal static string Notes
        {
            get
            {
                if (_notes != null) return _notes;

                try
                {
                    string diagnose = Path.Combine(Folder, "Diagnose");
                    Directory.CreateDirectory(diagnose);
                    _notes = diagnose;
                }
                catch (Exception) { _notes = Folder; }

                return _notes;
            }
        }

        // Folder offered to save the current run's configuration into.
        internal static string Saved
        {
            get
            {
                if (_saved != null) return _saved;

                try
                {
                    string shown = Path.Combine(Folder, "Saved");
                    Directory.CreateDirectory(shown);
                    _saved = shown;
                }
                catch (Exception) { _saved = Folder; }

                return _saved;
            }
        }

        // Opens the saved folder in the system's file browser.
        internal static void ShowSaved()
        {
            // A file URI, so the platform opens the folder rather than a web page.
            try { Application.OpenURL(new Uri(Saved).AbsoluteUri); }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Could not show folder ({e.Message}): {Saved}"); }
        }

        // Full path of a file in the data folder.
        internal static string State(string name) => Path.Combine(Folder, name);

        internal static string Note(string name) => Path.Combine(Notes, name);

        // The AppData folder of one vendor, or null without a valid user profile.
        private static string Under(string vendor)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Null when the system reports no local application data folder; Folder then falls
            // back to the config folder.
            return string.IsNullOrEmpty(local)
                ? null
                : Path.Combine(local, vendor, "PEAK", "TrueFinalAscent");
        }

        // Every folder an older build of this mod may have written into: an earlier own
        // folder, and the BepInEx/config folder.
        private static System.Collections.Generic.IEnumerable<string> Elsewhere()
        {
            string older = null;
            try { older = Under("DortaTra"); }
            catch (Exception) { older = null; }

            // A folder equal to the own folder is never yielded, so Retire and Drop cannot delete
            // the fresh copy through this list.
            if (older != null && !Same(older, Folder)) yield return older;
            if (!Same(Paths.ConfigPath, Folder)) yield return Paths.ConfigPath;
        }

        private static bool Same(string one, string other) =>
            string.Equals((one ?? "").TrimEnd('\\', '/'), (other ?? "").TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

        // Own folder first, then any folder an older build wrote into. `older` lists file
        // names that changed at some point - the first one found wins.
        internal static string ReadPath(string name, params string[] older)
        {
            string primary = State(name);
            try
            {
                // The own folder is checked only under the current name; older names are looked up
                // only in the other folders.
                if (File.Exists(primary)) return primary;

                foreach (string folder in Elsewhere())
                {
                    foreach (string file in Names(name, older))
                    {
                        string candidate = Path.Combine(folder, file);
                        if (File.Exists(candidate)) return candidate;
                    }
                }
            }
            catch (Exception) { /* plain miss */ }

            // Returns the own-folder path even when nothing exists, so a caller that writes
            // afterwards writes there.
            return primary;
        }

        // Remove the copies an older build wrote elsewhere, once a fresh copy sits in the
        // own folder. The debug log says how many were removed.
        internal static void Retire(string name, params string[] older)
        {
            try
            {
                // Nothing is removed until a copy exists in the own folder, so data is never
                // deleted before it has moved.
                if (!File.Exists(State(name))) return;

                int removed = 0;
                foreach (string folder in Elsewhere())
                {
                    foreach (string file in Names(name, older))
                    {
                        string candidate = Path.Combine(folder, file);
                        if (File.Exists(candidate)) { File.Delete(candidate); removed++; }
                    }
                }

                if (removed > 0)
                {
                    Plugin.Log.LogInfo($"{Tag} {name} now lives in {Folder}, safe from " +
                        $"shared profile codes. {removed} old copies removed.");
                }
            }
            catch (Exception e) { Plugin.Detail($"{Tag} Old copy of {name} was left in place: " + e.Message); }
        }

        // Remove a data file entirely - every folder an older build wrote into,
        // and (with an explicit list) every retired name of its own.
        internal static void Drop(string name, params string[] older)
        {
            try
            {
                // Only the current name is deleted in the own folder; older names are deleted only
                // in the other folders.
                if (File.Exists(State(name))) File.Delete(State(name));

                foreach (string folder in Elsewhere())
                    foreach (string file in Names(name, older))
                    {
                        string candidate = Path.Combine(folder, file);
                        if (File.Exists(candidate)) File.Delete(candidate);
                    }
            }
            catch (Exception e) { Plugin.Detail($"{Tag} {name} blieb liegen: " + e.Message); }
        }

        private static System.Collections.Generic.IEnumerable<string> Names(string name, string[] older)
        {
            yield return name;
            // The current name is always tried first, then the older names in the order given.
            if (older != null) foreach (string alt in older) yield return alt;
        }
    }
}

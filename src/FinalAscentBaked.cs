/*
 * Packs a prebuilt island into one file and locates such a file again. Save puts a UTF-8 text
 * header in front of the packed bytes: a fixed marker, the seed, the object count, the serialized
 * chosen setup and a summit note, joined by '|' and ended by a newline. The file is written only
 * while Plugin.Diagnosing is set. Find looks in three places and returns the first file that
 * exists, or null, and Announce logs which case applies.
 */
using System;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// „Gebackene Insel“: vorab gebaute Inselpakete ablegen und wiederfinden.
    ///  </summary>
    internal static class FinalAscentBaked
    {
        private const string Tag = "[FinalAscent]";
        private const string Magic = "PiCHUInsel 1|";
        internal const string FileName = "TrueFinalAscent.Insel.dat";

        internal static void Save(byte[] packed, int objects)
        {
            // A null or empty package writes nothing, so a header is never stored without a body.
            if (packed == null || packed.Length == 0)
                return;
            try
            {
                // Seed and count use the invariant culture, so the header digits do not change
                // with the machine's locale.
                string head = Magic + FinalAscent.Seed.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"
                    + objects.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"
                    + FinalAscentSetup.SerializeChosen() + "|"
                    + FinalAscentBuilder.SummitNote() + "\n";
                byte[] h = System.Text.Encoding.UTF8.GetBytes(head);
                // The file is the header bytes followed directly by the package: a 40-byte header
                // and a 1000-byte package give 1040 bytes, with the package starting at offset 40.
                byte[] file = new byte[h.Length + packed.Length];
                Buffer.BlockCopy(h, 0, file, 0, h.Length);
                Buffer.BlockCopy(packed, 0, file, h.Length, packed.Length);
                // nur im Diagnose-Modus wird die Insel auf die Platte geschrieben
                if (!Plugin.Diagnosing)
                    return;
                File.WriteAllBytes(FinalAscentStore.Note(FileName), file);
                Plugin.Log.LogInfo(string.Format(
                    "{0} GEBACKENE INSEL abgelegt: {1} KB ", Tag, file.Length / 1024)
                    + string.Format("({0} Objekte, Seed {1}) als {2}. ", objects, FinalAscent.Seed, FileName)
                    + "Zum Vergleich: PEAKs eigene Karten wiegen 154 bis 177 MB je Stueck.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[FinalAscent] Gebackene Insel liess sich nicht ablegen: " + ex.Message);
            }
        }

        internal static string Find()
        {
            try
            {
                string next = Path.Combine(
                    Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "",
                    FileName);
                // Search order is beside the plugin assembly, then FinalAscentStore.Note's path,
                // then the BepInEx config folder. If the assembly location has no directory, the
                // empty fallback leaves just the bare file name.
                if (File.Exists(next)) return next;
                string beside = FinalAscentStore.Note(FileName);
                if (File.Exists(beside)) return beside;
                string cfg = Path.Combine(Paths.ConfigPath, FileName);
                if (File.Exists(cfg)) return cfg;
            }
            catch (Exception ex)
            {
                Plugin.Detail("[FinalAscent] Suche nach gebackener Insel misslungen: " + ex.Message);
            }
            // Null means no location held the file or the search threw.
            return null;
        }

        internal static void Announce()
        {
            string f = Find();
            if (f == null)
                Plugin.Log.LogInfo("[FinalAscent] Keine gebackene Insel vorhanden - der Berg entsteht wie bisher: der Host generiert, die anderen bekommen sein Paket geschickt.");
            else
                Plugin.Log.LogInfo("[FinalAscent] Gebackene Insel liegt bereit: " + f);
        }
    }
}

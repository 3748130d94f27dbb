/*
 * Saves the player's last run selection as a plain key = value text file and restores it on load.
 * Load reads from the path FinalAscentStore.ReadPath picks and passes each known key's value to
 * the class that owns that setting. If that path is not the current file's path, Load calls Save
 * so the data is rewritten under the current name. Save builds the whole file from the current
 * static state of those classes, writes it, and then calls FinalAscentStore.Retire for the old
 * name. Both methods catch every exception and only log a warning, so a bad or locked file leaves
 * existing values in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TrueFinalAscent {

// ============================================================
//  TrueFinalAscent.Auswahl.txt — last selection, next to the plugin.
//  Read on load (if present), written on save. The old file name
//  is still read once and then retired.
// ============================================================
internal static class FinalAscentSetupMemory {
    private const string Tag = "[FinalAscent]";
    private const string FileName = "TrueFinalAscent.Auswahl.txt";
    private const string OldFileName = "TellaVelPatches.Auswahl.txt";
    /// <summary>
    /// Save always writes here, and Load compares this with ReadPath to tell whether the data came
    /// from another file.
    /// </summary>
    private static string Path { get { return FinalAscentStore.State(FileName); } }
    private static string ReadPath { get { return FinalAscentStore.ReadPath(FileName, new[] { OldFileName }); } }

    internal static void Load() {
        try {
            string readPath = ReadPath;
            // With no file there is an early return: nothing is logged and every setting keeps its
            // current value.
            if (!File.Exists(readPath)) return;
            foreach (string raw in File.ReadAllLines(readPath, Encoding.UTF8)) {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // The test eq <= 0 skips lines with no '=' (IndexOf gives -1) and lines with an
                // empty key, such as "=5" (gives 0).
                if (line.Length == 0 || line[0] == '#' || eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                // The value is everything after the first '=', so it may itself contain '='; "a =
                // b=c" gives key "a" and value "b=c".
                string val = line.Substring(eq + 1).Trim();
                // Unknown keys are ignored. If a key appears twice, the later line's value is the
                // one applied.
                switch (key) {
                    case "seed":
                        int s;
                        // A non-numeric, zero or negative seed is ignored, and the previous
                        // ChosenSeed stays.
                        if (int.TryParse(val, out s) && s > 0) FinalAscentSetup.ChosenSeed = s;
                        break;
                    case "seed.zufaellig":
                        // Flags are true only for exactly "1"; any other text, such as "true",
                        // turns them off.
                        FinalAscentSetup.RandomSeed = val == "1";
                        break;
                    case "varianten.zufaellig":
                        FinalAscentSetup.RandomVariants = val == "1";
                        break;
                    case "varianten":
                        FinalAscentSetup.Deserialize(val);
                        break;
                    case "baukasten":
                        FinalAscentSetup.ChainOn = val == "1";
                        break;
                    case "baukasten.kette":
                        List<ChainBlock> chain;
                        // The chain is replaced only when the code parses, so a bad code keeps the
                        // chain that was already there.
                        if (FinalAscentChain.ParseCode(val, out chain)) {
                            FinalAscentSetup.Chain.Clear();
                            FinalAscentSetup.Chain.AddRange(chain);
                        }
                        break;
                    case "apokalypse":
                        FinalAscentApocalypse.Restore(val == "1");
                        break;
                    case "apokalypse.stufe":
                        int lvl;
                        if (int.TryParse(val, out lvl)) FinalAscentApoLevel.Restore(lvl);
                        break;
                    case "apokalypse.aus":
                        FinalAscentApoPicks.Restore(val);
                        break;
                    case "apokalypse.manuell":
                        FinalAscentApoLevel.RestoreManual(val == "1");
                        break;
                    case "apokalypse.perma":
                        FinalAscentPerma.Restore(val);
                        break;
                    case "scoreboard":
                        FinalAscentScoreboard.Restore(val);
                        break;
                    case "online":
                        FinalAscentScoreboard.RestoreOnline(val);
                        break;
                    case "apokalypse.chaos":
                        FinalAscentChaos.Restore(val == "1");
                        break;
                    case "apokalypse.rapidfire":
                        FinalAscentRapidfire.Restore(val == "1");
                        break;
                    case "namensfarbe":
                        AscentTitle.RestoreChoice(val);
                        break;
                    case "eigener.lauf":
                        FinalAscentCustomRun.Chosen = val == "1";
                        break;
                    case "apokalypse.groesse":
                        int gr;
                        if (int.TryParse(val, out gr)) FinalAscentSize.RestoreSpecial(gr);
                        break;
                }
            }
            // This runs only when the whole file was read without an exception.
            Plugin.Log.LogInfo(Tag + " Last selection restored: seed " + FinalAscentSetup.ChosenSeed
                + " (" + (FinalAscentSetup.RandomSeed ? "random" : "fixed")
                + "), variants " + (FinalAscentSetup.RandomVariants ? "random" : "chosen") + ".");
            // The comparison ignores case. When data came from the old file name, this call writes
            // it under the new name.
            if (!string.Equals(readPath, Path, StringComparison.OrdinalIgnoreCase)) Save();
        } catch (Exception ex) {
            Plugin.Log.LogWarning("[FinalAscent] " + FileName + " unreadable (" + ex.Message + ") - defaults apply.");
        }
    }

    internal static void Save() {
        try {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# The last selection played. Written when a run starts.");
            sb.AppendLine("#");
            sb.AppendLine("# 'seed' is the value the run was actually built with - even if");
            sb.AppendLine("# it was drawn at random. That way the same mountain can be");
            sb.AppendLine("# started again: untick 'Random', the number is already there.");
            sb.AppendLine();
            // Writes the seed value that is currently set, whether or not it was drawn at random.
            sb.AppendLine("seed = " + FinalAscentSetup.ChosenSeed);
            sb.AppendLine("seed.zufaellig = " + (FinalAscentSetup.RandomSeed ? 1 : 0));
            sb.AppendLine("varianten.zufaellig = " + (FinalAscentSetup.RandomVariants ? 1 : 0));
            sb.AppendLine("varianten = " + FinalAscentSetup.Serialize());
            sb.AppendLine("baukasten = " + (FinalAscentSetup.ChainOn ? 1 : 0));
            // If the chain is empty this line is left out. Load then never clears the chain, so
            // one set earlier in the session survives a reload.
            if (FinalAscentSetup.Chain.Count > 0)
                sb.AppendLine("baukasten.kette = " + FinalAscentChain.Format(FinalAscentSetup.Chain));
            sb.AppendLine("apokalypse = " + (FinalAscentApocalypse.Wanted ? 1 : 0));
            // The enum is stored as a number, which Load reads back with int.TryParse before
            // calling Restore.
            sb.AppendLine("apokalypse.stufe = " + (int)FinalAscentApoLevel.Chosen);
            sb.AppendLine("apokalypse.aus = " + FinalAscentApoPicks.Serialize());
            sb.AppendLine("apokalypse.manuell = " + (FinalAscentApoLevel.ManualWanted ? 1 : 0));
            sb.AppendLine("apokalypse.groesse = " + (int)FinalAscentSize.SpecialChosen);
            sb.AppendLine("apokalypse.perma = " + FinalAscentPerma.Chosen);
            sb.AppendLine("apokalypse.chaos = " + (FinalAscentChaos.Chosen ? 1 : 0));
            sb.AppendLine("apokalypse.rapidfire = " + (FinalAscentRapidfire.Chosen ? 1 : 0));
            sb.AppendLine("online = " + FinalAscentScoreboard.SerializeOnline());
            sb.AppendLine("scoreboard = " + FinalAscentScoreboard.Serialize());
            sb.AppendLine("namensfarbe = " + AscentTitle.Chosen);
            sb.AppendLine("eigener.lauf = " + (FinalAscentCustomRun.Chosen ? 1 : 0));
            // The file is written as UTF-8 with a byte order mark. File.ReadAllLines with UTF8
            // skips that mark when reading it back.
            File.WriteAllText(Path, sb.ToString(), new UTF8Encoding(true));
            // This only runs after a successful write, because a failed write jumps straight to
            // the catch.
            FinalAscentStore.Retire(FileName, new[] { OldFileName });
        } catch (Exception ex) {
            Plugin.Log.LogWarning("[FinalAscent] " + FileName + " not writable: " + ex.Message);
        }
    }
}

}

/*
 * Flips three diagnostic features on or off together when Up Arrow is pressed during a diagnosing
 * session of an active chain. Empty marker files in the store folder hold the state. If none of
 * the three files exists, all three are written (features OFF); otherwise all are deleted (ON).
 * After the files change, each feature is asked to recheck, and the result is logged and shown as
 * a toast.
 */
using System;
using System.IO;
using UnityEngine.InputSystem;

namespace TrueFinalAscent;

internal static class FinalAscentAbToggle
{
    private const string Tag = "[FinalAscent]";
    private const Key ToggleKey = Key.UpArrow;

    internal static void Frame()
    {
        if (!Plugin.Diagnosing || !FinalAscentChain.Active || !Character.localCharacterExists || Keyboard.current == null
            || !Keyboard.current[ToggleKey].wasPressedThisFrame || KickHotkey.InputBlocked())
        {
            return;
        }

        string folder = FinalAscentStore.Folder;
        if (folder == null)
        {
            return;
        }

        string standHoldFile = Path.Combine(folder, "standhold-off.txt");
        string solverFile = Path.Combine(folder, "solver-off.txt");
        string rigRootFile = Path.Combine(folder, "rigroot-off.txt");
        // Off is chosen only when all three files are absent, so a partial set left by an earlier
        // failure turns everything back ON on the next press.
        bool turnOff = !File.Exists(standHoldFile) && !File.Exists(solverFile) && !File.Exists(rigRootFile);
        try
        {
            if (turnOff)
            {
                File.WriteAllText(standHoldFile, "");
                File.WriteAllText(solverFile, "");
                File.WriteAllText(rigRootFile, "");
            }
            else
            {
                // File.Delete does not throw for a missing file, so clearing a partial set
                // succeeds.
                File.Delete(standHoldFile);
                File.Delete(solverFile);
                File.Delete(rigRootFile);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning(Tag + " A/B hotkey: " + ex.GetType().Name + ": " + ex.Message);
            // The features are not rechecked after a failed write or delete, even if some files
            // already changed.
            return;
        }

        FinalAscentStandHold.Recheck();
        FinalAscentSolverBoost.Recheck();
        FinalAscentRigRoot.Recheck();
        Plugin.Log.LogInfo(Tag + " A/B hotkey: stand hold, solver boost and rig root " + (turnOff ? "OFF" : "ON") + ".");
        FinalAscentRunToast.WarnAgain(turnOff ? "diag.ab.off" : "diag.ab.on", Array.Empty<object>());
    }
}

using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using TMPro;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Settings;
using ExitGames.Client.Photon;

namespace TrueFinalAscent
{
    // A custom run: PEAK's own run settings, shared by the host through the room, with
    // Mini Run kept off while a challenge is on. Back at the Airport the custom run ends.
    internal static class FinalAscentCustomRun
    {
        const string Tag = "[FinalAscent]";
        internal const string RoomKey = "FAcr";

        internal static bool Chosen;
        internal static bool Pending;    // the boarding pass's "run using custom options" pick
        internal static bool Editing;    // the pass's customize window is open
        static bool _customWas;
        static bool _was;

        internal static bool Active { get { return FinalAscent.Active && FromRoom().Length > 0; } }

        internal static void Install()
        {
            SceneManager.activeSceneChanged += Changed;
        }

        internal static string FromRoom()
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var value) && value is string text)
                return text;
            return "";
        }

        // A load command is on its way: the custom-run flag goes up, and Mini Run and the
        // biome setting are set to their defaults for the load; AfterLoad puts them back.
        static int _miniWas = -1;
        static int _biomeWas = -1;

        internal static void BeforeLoad()
        {
            // Only acts when the boarding pass chose custom options; AfterLoad does nothing unless
            // this saved values.
            if (!Pending) return;
            _customWas = RunSettings.IsCustomRun;
            RunSettings.IsCustomRun = true;
            // While Pending is set the GetValue postfix would return defaults, so it is dropped to
            // read the player's real values and put back in finally even if a read throws.
            Pending = false; // so the Mini Run lock does not answer the reads below
            try
            {
                _miniWas = RunSettings.GetValue(RunSettings.SETTINGTYPE.MiniRun, true);
                _biomeWas = RunSettings.GetValue(RunSettings.SETTINGTYPE.RunBiomes, true);
            }
            finally
            {
                Pending = true;
            }
            RunSettings.SetValue(RunSettings.SETTINGTYPE.MiniRun, RunSettings.GetDefaultValue(RunSettings.SETTINGTYPE.MiniRun));
            RunSettings.SetValue(RunSettings.SETTINGTYPE.RunBiomes, RunSettings.GetDefaultValue(RunSettings.SETTINGTYPE.RunBiomes));
            Plugin.Log.LogInfo(Tag + $" Custom run: PEAK's run settings apply, grade 0, Mini Run locked, grapple mode {(RunSettings.GetValue(RunSettings.SETTINGTYPE.RunGrapples, true) == 1 ? "on." : "off.")}");
        }

        // After the load command: the saved settings go back, and if no load is under way the
        // custom-run flag is restored too.
        internal static void AfterLoad()
        {
            // -1 marks nothing saved, so a start without BeforeLoad leaves the settings alone.
            if (_miniWas < 0) return;
            RunSettings.SetValue(RunSettings.SETTINGTYPE.MiniRun, _miniWas);
            // A negative saved biome value is stored as 0.
            RunSettings.SetValue(RunSettings.SETTINGTYPE.RunBiomes, Math.Max(0, _biomeWas));
            _miniWas = -1;
            _biomeWas = -1;
            // If a load is under way the custom-run flag stays up for it; otherwise the start
            // failed and the old flag comes back.
            if (!LoadingScreenHandler.loading && RunSettings.IsCustomRun != _customWas)
            {
                RunSettings.IsCustomRun = _customWas;
                Plugin.Log.LogInfo(Tag + " Custom run: start did not go through, custom run flag restored.");
            }
        }

        internal static void Publish()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || !PhotonNetwork.IsMasterClient) return;
            // The host's own serialized run settings.
            string text = Pending ? Convert.ToBase64String(RunSettings.GetSerializedRunSettings()) : "";
            var room = PhotonNetwork.CurrentRoom;
            room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { RoomKey, text } });
        }

        // A Continue: the run settings saved in the room are applied again.
        internal static void Restore(ExitGames.Client.Photon.Hashtable room)
        {
            // A missing, non-string or empty entry means no custom run to restore.
            if (room == null || !room.TryGetValue(RoomKey, out var value) || !(value is string text) || text.Length == 0) return;
            try
            {
                GameUtils.ApplySerializedRunSettings(Convert.FromBase64String(text));
                RunSettings.IsCustomRun = true; // the flag is not part of the payload
                Plugin.Log.LogInfo(Tag + " Continue: custom run with the saved run settings.");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(Tag + " Continue: run settings unreadable (" + exception.Message + ").");
            }
        }

        static void Changed(Scene from, Scene to)
        {
            // Remembers that a custom run was seen anywhere off the Airport, so arriving at the
            // Airport still ends it after the room entry is gone.
            if (to.name != "Airport") { _was |= FromRoom().Length > 0; return; }
            if (!_was && FromRoom().Length == 0) return;
            _was = false;
            RunSettings.IsCustomRun = false;
            // Only the master client clears the room entry; every client drops its own flag.
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
            {
                var room = PhotonNetwork.CurrentRoom;
                room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { RoomKey, "" } });
            }
            Plugin.Log.LogInfo(Tag + " Custom run ended - back to normal at the airport.");
        }

        // Mini Run is kept off while a custom run is pending or a challenge is on away from
        // the Airport and the title screen.
        internal static bool LocksMiniRun { get { return Pending || FinalAscent.Active && !FinalAscentPlace.InAirportOrTitle(); } }
    }

    // While Mini Run is locked, the game reports it and the biome setting at their defaults.
    [HarmonyPatch(typeof(RunSettings), "GetValue", new Type[] { typeof(RunSettings.SETTINGTYPE), typeof(bool) })]
    static class FinalAscentCustomRunNoMini
    {
        static void Postfix(RunSettings.SETTINGTYPE setting, ref int __result)
        {
            // RunBiomes is forced to its default along with MiniRun while locked.
            if (setting == RunSettings.SETTINGTYPE.MiniRun
                || setting == RunSettings.SETTINGTYPE.RunBiomes)
                if (FinalAscentCustomRun.LocksMiniRun) __result = RunSettings.GetDefaultValue(setting);
        }
    }

    // The kiosk's start on the Airport: the run settings are prepared before the load command
    // and put back after it.
    [HarmonyPatch(typeof(AirportCheckInKiosk), nameof(AirportCheckInKiosk.StartGame))]
    static class FinalAscentCustomRunKiosk
    {
        static void Prefix() { FinalAscentCustomRun.BeforeLoad(); }
        /// <summary>
        /// A finalizer runs even if StartGame throws, so the saved settings are always put back.
        /// </summary>
        static void Finalizer() { FinalAscentCustomRun.AfterLoad(); }
    }

    // Locks or unlocks the options window's Mini Run button, with a label saying why.
    internal static class FinalAscentCustomRunWindow
    {
        const string LockName = "FA_MiniRunLock";

        internal static void Lock(CustomOptionsWindow window, bool on)
        {
            if (window == null || window.miniRunButton == null) return;
            window.miniRunButton.interactable = !on;
            var group = window.miniRunButton.GetComponent<CanvasGroup>();
            // The CanvasGroup is added once and reused for the dimmed alpha.
            if (group == null) group = window.miniRunButton.gameObject.AddComponent<CanvasGroup>();
            group.alpha = on ? 0.35f : 1f;
            if (on && window.miniRunOptions != null) window.miniRunOptions.SetActive(false);
            var panel = window.miniRunButton.transform.parent;
            var found = panel != null ? panel.Find(LockName) : null;
            // The lock label is created once, on the first lock, copying the button's rect and
            // font so it sits over the button.
            if (on && found == null && panel != null)
            {
                var button = (RectTransform)window.miniRunButton.transform;
                var go = new GameObject(LockName, typeof(RectTransform));
                go.transform.SetParent(button.parent, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = button.anchorMin; rt.anchorMax = button.anchorMax;
                rt.pivot = button.pivot; rt.anchoredPosition = button.anchoredPosition;
                rt.sizeDelta = button.sizeDelta;
                var label = go.AddComponent<TextMeshProUGUI>();
                var inner = window.miniRunButton.GetComponentInChildren<TMP_Text>();
                if (inner != null) { label.font = inner.font; label.fontSize = inner.fontSize; }
                label.alignment = TextAlignmentOptions.Center;
                label.color = new Color(0.55f, 0.32f, 0.85f, 1f);
                // The label ignores raycasts so it does not catch clicks.
                label.raycastTarget = false;
                found = go.transform;
            }
            if (found != null)
            {
                // Unlocking only hides the label; it stays in the panel for the next lock.
                found.gameObject.SetActive(on);
                var lockText = found.GetComponent<TMP_Text>();
                if (lockText != null) lockText.text = FinalAscentText.Get("custom.minirun");
            }
        }
    }

    // The window's Mini Run door is locked while the pass's customize is being edited.
    [HarmonyPatch(typeof(CustomOptionsWindow), nameof(CustomOptionsWindow.OnOpen))]
    static class FinalAscentCustomRunWindowOpen
    {
        static void Postfix(CustomOptionsWindow __instance)
        {
            FinalAscentCustomRunWindow.Lock(__instance, FinalAscentCustomRun.Editing);
        }
    }

    // PEAK's own Back from an editing visit: the lock comes off and our setup window opens
    // again on the boarding pass.
    [HarmonyPatch(typeof(CustomOptionsWindow), nameof(CustomOptionsWindow.OpenBoardingPass))]
    static class FinalAscentCustomRunWindowBack
    {
        static void Postfix(CustomOptionsWindow __instance)
        {
            // Only a Back from our own editing visit reopens the setup window.
            if (!FinalAscentCustomRun.Editing) return;
            FinalAscentCustomRun.Editing = false;
            FinalAscentCustomRunWindow.Lock(__instance, false);
            if (__instance.boardingPass != null) FinalAscentSetupWindow.Show(__instance.boardingPass);
        }
    }
}

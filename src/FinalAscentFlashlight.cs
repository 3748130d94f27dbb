using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TrueFinalAscent
{
    // The darkness weather's flashlight: while the dark runs, every climber carries one; F switches
    // the local one on and off, and a battery (the order's "battery" seconds, else the longest the
    // catalogue allows; none when 0) runs it down. Whether a character's light burns rides on
    // FinalAscentTorchSync; the beams themselves are FinalAscentTorches'.
    internal sealed class FinalAscentFlashlight : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        private const string Key = "dark";
        /// <summary>Campfires are looked for at most this often, in seconds.</summary>
        private const float FireLook = 2f;

        private static FinalAscentFlashlight _instance;
        private static bool _on;
        private static bool _switched = true;
        private static float _battery;
        private static float _charge;
        private static readonly List<Campfire> Camp = new List<Campfire>();
        private static float _firesAt = -10f;

        /// <summary>The local climber's flashlight burns.</summary>
        internal static bool Lit => _on && _switched && (_battery <= 0f || _charge > 0f) && Alive(Character.localCharacter);

        /// <summary>Whether a character's flashlight burns: the local one from here, the others as they said.</summary>
        internal static bool Burning(Character who)
        {
            if (!_on || who == null) return false;
            if (who.IsLocal) return Lit;
            return Alive(who) && FinalAscentTorchSync.Of(who);
        }

        /// <summary>The darkness begins (the light is handed out, switched on) or ends.</summary>
        internal static void Run(bool on)
        {
            if (on == _on) return;
            _on = on;
            if (on)
            {
                if (_instance == null)
                {
                    var host = new GameObject("FA_Flashlight");
                    DontDestroyOnLoad(host);
                    _instance = host.AddComponent<FinalAscentFlashlight>();
                }
                _switched = true;
                _battery = FinalAscentWeatherApi.F(Key, "battery", FinalAscentWeatherCatalogue.Find(Key, "battery").Max);
                _charge = _battery;
            }
            Send();
            Plugin.Log.LogInfo(Tag + " Flashlight " + (on ? "handed out (F switches it)." : "put away."));
        }

        /// <summary>One line for the log: the key and the battery.</summary>
        internal static string Plan()
        {
            float battery = FinalAscentWeatherApi.F(Key, "battery", FinalAscentWeatherCatalogue.Find(Key, "battery").Max);
            return "flashlight on F, " + (battery > 0f ? "battery " + battery.ToString("0") + " s" : "no battery limit");
        }

        /// <summary>The campfires of the scene; refreshed now and then.</summary>
        internal static List<Campfire> Fires()
        {
            if (Time.unscaledTime - _firesAt >= FireLook)
            {
                _firesAt = Time.unscaledTime;
                Camp.Clear();
                Camp.AddRange(Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None));
            }
            Camp.RemoveAll(f => f == null);
            return Camp;
        }

        /// <summary>The dark's sounds carry as a torch's click does: full up close, gone at the far end.</summary>
        internal static void Falloff(AudioSource source)
        {
            if (source == null) return;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2f;
        }

        private static bool Alive(Character who) => who != null && who.data != null && !who.data.dead && !who.data.passedOut;

        private static void Send()
        {
            Character me = Character.localCharacter;
            if (me != null) FinalAscentTorchSync.Send(me, Lit);
        }

        private void Update()
        {
            if (!_on) return;
            bool was = Lit;
            if (Keyboard.current != null && Keyboard.current[UnityEngine.InputSystem.Key.F].wasPressedThisFrame
                && !FinalAscentUiOpen())
                _switched = !_switched;
            if (_battery > 0f && _switched && _charge > 0f)
                _charge = Mathf.Max(0f, _charge - Time.deltaTime);
            if (Lit != was) Send();
        }

        // Typing into a window must not switch the light.
        private static bool FinalAscentUiOpen() => GUIManager.instance != null && GUIManager.instance.windowBlockingInput;
    }
}

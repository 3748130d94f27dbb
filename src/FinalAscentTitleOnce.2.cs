using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The ending's title, once. While the fog curtain still hides the screen, GUIManager.SetHeroTitle is
    /// delayed, never dropped, and replayed once the curtain opens; the same title again within 90 s is
    /// skipped.
    /// </summary>
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.SetHeroTitle))]
    internal static class FinalAscentTitleOnce
    {
        private const string Tag = "[FinalAscent]";
        private static string _last;
        private static float _at;

        /// <summary>
        /// A title waiting for the curtain - or nothing, once it has been out. While one is waiting, the
        /// same title again is swallowed without a second wait.
        /// </summary>
        private static string _pending;
        private static readonly FieldInfo SphereField = AccessTools.Field(typeof(OrbFogHandler), "sphere");

        // True while the pass replays the title it held a moment ago - the replay must go past.
        private static bool _replaying;

        /// <summary>Forgets the last title shown and the one waiting, so neither blocks the next.</summary>
        internal static void Forget()
        {
            _last = null;
            _pending = null;
        }

        /// <summary>
        /// True to let titles through without waiting for the curtain.
        /// </summary>
        internal static bool SkipCurtain;

        private static bool Prefix(string text, AudioClip stinger, bool mysteryTime)
        {
            if (!FinalAscent.Active || string.IsNullOrEmpty(text))
            {
                return true;
            }
            if (!_replaying && !SkipCurtain && Plugin.Instance != null)
            {
                // The title waits until the curtain is out of the way, and is then said once.
                var ball = Ball();
                // Only a live curtain (ENABLE above 0.01) that is less than half revealed holds
                // the title back.
                if (ball != null && ball.ENABLE > 0.01f && ball.REVEAL_AMOUNT < 0.5f)
                {
                    // The same title arriving again while it waits is dropped, so only one
                    // coroutine waits for it.
                    if (text == _pending)
                    {
                        return false;
                    }
                    _pending = text;
                    Plugin.Log.LogInfo($"{Tag} Title '{text}' waiting for the curtain (reveal at {ball.REVEAL_AMOUNT:P0}).");
                    Plugin.Instance.StartCoroutine(WhenOpen(text, stinger, mysteryTime));
                    return false;
                }
            }
            // One title per stage while the chain repeats; otherwise one per name.
            var segment = FinalAscentBuilder.ChainBuild && FinalAscentChain.Repeating
                ? FinalAscentSegments.CurrentStage : null;
            // With the chain repeating, the stage ordinal goes into the key, so a title may show
            // once on every stage.
            var key = segment != null ? text + "#" + segment.Ordinal : text;
            // realtimeSinceStartup keeps the 90 s window running when the game is paused or time
            // is scaled.
            if (key == _last && Time.realtimeSinceStartup - _at < 90f)
            {
                Plugin.Log.LogInfo($"{Tag} Title '{text}' was just shown - repeat skipped.");
                return false;
            }

            // Recorded only when the title actually passes, so titles that were held or skipped
            // never restart the window.
            _last = key;
            _at = Time.realtimeSinceStartup;
            FinalAscentDailyRun.TitleShown(text);
            FinalAscentRigRoot.TitleShown();
            return true;
        }

        /// <summary>The curtain's fog sphere, held by the OrbFogHandler.</summary>
        private static FogSphere Ball()
        {
            var handler = Zorro.Core.Singleton<OrbFogHandler>.Instance;
            return handler != null ? SphereField?.GetValue(handler) as FogSphere : null;
        }

        /// <summary>
        /// Holds one title until the curtain no longer hides it, for at most 12 s, then says it once.
        /// </summary>
        private static IEnumerator WhenOpen(string text, AudioClip stinger, bool mysteryTime)
        {
            float waited = 0f;
            // After 12 s the title goes out anyway, so a stuck curtain can never swallow it.
            while (waited < 12f)
            {
                var ball = Ball();
                if (ball == null || ball.ENABLE <= 0.01f || ball.REVEAL_AMOUNT >= 0.5f)
                {
                    break;
                }
                // deltaTime is scaled, so while time is slowed the wait lasts longer than 12 real
                // seconds.
                waited += Time.deltaTime;
                yield return null;
            }
            // Cleared before the replay, so the same title can wait again later.
            _pending = null;
            // The replay passes back through Prefix; the flag lets it by without waiting, while
            // the 90 s repeat check still applies.
            _replaying = true;
            try
            {
                if (GUIManager.instance != null)
                {
                    GUIManager.instance.SetHeroTitle(text, stinger, mysteryTime);
                }
            }
            finally
            {
                // Reset in finally so an exception in SetHeroTitle cannot leave every later title
                // skipping the curtain.
                _replaying = false;
            }
        }
    }
}

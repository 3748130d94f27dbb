using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Makes sure a hero title shows only once. While the fog curtain is still closed,
    /// the title is held back and shown again once the curtain opens. A title that was
    /// just shown is not shown again within 90 seconds.
    /// </summary>
    [HarmonyPatch(typeof(GUIManager), "SetHeroTitle")]
    internal static class FinalAscentTitleOnce
    {
        private const string Tag = "[FinalAscent]";

        private static string _last;
        private static float _at;
        private static string _pending;
        private static bool _replaying;

        /// <summary>Show titles at once, without waiting for the curtain.</summary>
        internal static bool SkipCurtain;

        private static readonly FieldInfo SphereField = AccessTools.Field(typeof(OrbFogHandler), "sphere");

        internal static void Forget()
        {
            _last = null;
            _pending = null;
        }

        private static bool Prefix(string text, AudioClip stinger, bool mysteryTime)
        {
            if (!FinalAscent.Active || string.IsNullOrEmpty(text))
            {
                return true;
            }

            // A replay skips this check, so a title whose wait ran out is shown even with the
            // curtain still closed.
            if (!_replaying && !SkipCurtain && Plugin.Instance != null)
            {
                FogSphere sphere = Ball();
                // The curtain counts as closed while the sphere is enabled and less than half
                // revealed.
                if (sphere != null && sphere.ENABLE > 0.01f && sphere.REVEAL_AMOUNT < 0.5f)
                {
                    // The same title arriving again while it waits starts no second wait.
                    if (text == _pending)
                    {
                        return false; // already waiting
                    }
                    _pending = text;
                    Plugin.Log.LogInfo(Tag + " Title '" + text + "' waiting for the curtain "
                        + string.Format("(reveal at {0:P0}).", sphere.REVEAL_AMOUNT));
                    Plugin.Instance.StartCoroutine(WhenOpen(text, stinger, mysteryTime));
                    return false;
                }
            }

            // in a repeating chain the same title may show once per stage
            FinalAscentStage stage = FinalAscentBuilder.ChainBuild && FinalAscentChain.Repeating ? FinalAscentSegments.CurrentStage : null;
            // Keys are per stage, so "Ascent#2" and "Ascent#3" count as different titles.
            string key = stage != null ? text + "#" + stage.Ordinal.ToString() : text;
            // realtimeSinceStartup keeps counting through pauses and time scaling, so the 90 s
            // window is wall-clock time.
            if (key == _last && Time.realtimeSinceStartup - _at < 90f)
            {
                Plugin.Log.LogInfo(Tag + " Title '" + text + "' was just shown - repeat skipped.");
                return false;
            }

            _last = key;
            _at = Time.realtimeSinceStartup;
            FinalAscentDailyRun.TitleShown(text);
            FinalAscentRigRoot.TitleShown();
            return true;
        }

        private static FogSphere Ball()
        {
            OrbFogHandler handler = Zorro.Core.Singleton<OrbFogHandler>.Instance;
            if (handler == null)
            {
                return null;
            }
            return SphereField?.GetValue(handler) as FogSphere;
        }

        /// <summary>Waits until the curtain opens, for 12 s at most, then shows the title.</summary>
        private static IEnumerator WhenOpen(string text, AudioClip stinger, bool mysteryTime)
        {
            float waited = 0f;
            while (waited < 12f)
            {
                FogSphere sphere = Ball();
                if (sphere == null || sphere.ENABLE <= 0.01f || sphere.REVEAL_AMOUNT >= 0.5f)
                {
                    break;
                }
                waited += Time.deltaTime;
                yield return null;
            }

            // After 12 s the title is shown even if the curtain is still closed.
            _pending = null;
            // The replay re-enters Prefix. _replaying lets it past the curtain check but not past
            // the repeat check.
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
                // This is reset in finally, so a throwing SetHeroTitle does not leave later titles
                // skipping the curtain.
                _replaying = false;
            }
        }
    }
}

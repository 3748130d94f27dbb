using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // Whenever a remote character's petrify rises while the petrify sky is
    // lifted, its petrify sound is played here on this client.
    [HarmonyPatch(typeof(CharacterData), nameof(CharacterData.SetPetrify))]
    internal static class FinalAscentPetrifyTick
    {
        /// <summary>
        /// Harmony hands this value to the Postfix, so it can tell a rise from a fall or a repeat
        /// of the same amount.
        /// </summary>
        private static void Prefix(CharacterData __instance, out int __state)
        {
            __state = __instance.petrifyAmount;
        }

        private static void Postfix(CharacterData __instance, int __state)
        {
            // Skips a fall or an unchanged amount, this client's own character, and any time the
            // petrify sky is not lifted at all.
            if ((__instance.petrifyAmount <= __state) || __instance.photonView.IsMine ||
                FinalAscentPetrifySunSky.Lift <= 0f) { return; }

            // Louder and higher as the petrify grows.
            Character me = __instance.GetComponent<Character>();
            SFX_Instance sfx = me != null && me.refs != null && me.refs.afflictions != null
                ? me.refs.afflictions.injuryPetrify : null;
            if (sfx == null) { return; }
            // Mathf.Lerp clamps t to 0..1, so amounts above 100 sound like 100. At 50, volume is
            // 0.375 and pitch 1.25.
            float t = __instance.petrifyAmount / 100f;
            sfx.settings.volume = Mathf.Lerp(0.25f, 0.5f, t);
            sfx.settings.pitch = Mathf.Lerp(0.5f, 2f, t);
            sfx.Play(me.Center);
        }
    }

    // While Wanted, past the hold and in daytime, every frame the cycle made
    // is lifted right after: a blazing stone-coloured sun and a stone sky.
    // Ramped in and out over FadeSeconds so nothing snaps.
    [HarmonyPatch(typeof(DayNightManager), nameof(DayNightManager.UpdateCycle))]
    internal static class FinalAscentPetrifySunSky
    {
        private const float Blazing = 6f;
        private const float FadeSeconds = 6f;

        internal static bool Wanted;
        // The lift's ramp, 0 to 1.
        internal static float Lift;
        private static float _dawn;

        internal static float HoldFor(float seconds)
        {
            // With the lift already ramping, there is no hold and the sky keeps going. Otherwise
            // HoldFor(10) at Time.time 100 sets dawn to 110 and returns 10.
            float hold = Lift > 0f ? 0f : seconds;
            _dawn = Time.time + hold;
            return hold;
        }

        private static void Prefix(DayNightManager __instance)
        {
            bool freeze = Wanted && (Time.time >= _dawn) && __instance.isDay >= 0.5f;
            // A full ramp takes FadeSeconds, whatever the frame rate. At 60 fps one frame moves
            // the lift by about 0.0028.
            Lift = Mathf.MoveTowards(Lift, freeze ? 1f : 0f, Time.deltaTime / FadeSeconds);
            // Called on every cycle update, even when not wanted, so the shadow sees the fade-out
            // too.
            FinalAscentPetrifyingShadow.Frame(Wanted, Lift);
        }

        private static readonly Color Stone = new Color(0.58f, 0.42f, 0.80f);
        private static readonly Color SkyHigh = new Color(0.21f, 0.14f, 0.28f);
        private static readonly Color SkyMid = new Color(0.32f, 0.21f, 0.39f);
        private static readonly Color SkyLow = new Color(0.44f, 0.32f, 0.49f);
        private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
        private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
        private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");

        // After the cycle's own write. The sun never dims.
        private static void Postfix(DayNightManager __instance)
        {
            // With no lift, the cycle's own sun, moon and sky values stand untouched.
            if ((Lift <= 0f) || (__instance.sun == null)) { return; }
            // The petrifying shadow's share holds back this much of the lift
            // on the sun, and blends its own sky colours in.
            float share = FinalAscentPetrifyingShadow.Share;
            // Example: share 0.25 and Lift 1 give lift 0.75. A sun at intensity 2 then lerps to 5.
            float lift = Lift * (1f - share);
            float noon = Mathf.Lerp(__instance.sun.intensity, Blazing, lift);
            if (noon > __instance.sun.intensity)
            {
                __instance.sun.intensity = noon; // only ever brighter
            }
            __instance.sun.color = Color.Lerp(__instance.sun.color, Stone, lift);
            if (__instance.moon != null)
            {
                // The moon takes the full Lift, not the share-reduced one.
                __instance.moon.color = Color.Lerp(__instance.moon.color, Stone, Lift);
            }

            // Blended from whatever was last written to the sky globals.
            Shader.SetGlobalColor(TopKey, Color.Lerp(Shader.GetGlobalColor(TopKey), Color.Lerp(SkyHigh, FinalAscentPetrifyingShadow.SkyHigh, share), Lift));
            Shader.SetGlobalColor(MidKey, Color.Lerp(Shader.GetGlobalColor(MidKey), Color.Lerp(SkyMid, FinalAscentPetrifyingShadow.SkyMid, share), Lift));
            Shader.SetGlobalColor(LowKey, Color.Lerp(Shader.GetGlobalColor(LowKey), Color.Lerp(SkyLow, FinalAscentPetrifyingShadow.SkyLow, share), Lift));
        }
    }
}

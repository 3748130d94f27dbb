/*
 * Harmony prefix on CharacterVoiceHandler.PushToTalk that keeps the local, living, non-bot player
 * silent while passed out. Prepare looks up two private fields and drops the patch if either is
 * missing. While the player is passed out, the vanilla method is skipped. If the player was
 * transmitting, the flag is cleared and the recorder's TransmitEnabled is set to false through
 * reflection. That property lookup is cached from the first recorder's runtime type.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(CharacterVoiceHandler), "PushToTalk")]
internal static class FinalAscentPassOutMute
{
    private static AccessTools.FieldRef<CharacterVoiceHandler, Character> Who;
    private static AccessTools.FieldRef<CharacterVoiceHandler, bool> Sending;
    private static PropertyInfo _transmit;
    private static readonly FieldInfo Recorder = AccessTools.Field(typeof(CharacterVoiceHandler), "m_Recorder");

    private static bool Prepare()
    {
        try
        {
            Who = AccessTools.FieldRefAccess<CharacterVoiceHandler, Character>("m_character");
            Sending = AccessTools.FieldRefAccess<CharacterVoiceHandler, bool>("m_currentlyTransmitting");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[FinalAscent] Pass-out mute dropped - vanilla field missing: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returning true lets vanilla push-to-talk run for everyone else. Returning false for the
    /// passed-out local player means the key cannot reopen the mic until they recover.
    /// </summary>
    private static bool Prefix(CharacterVoiceHandler __instance)
    {
        Character character = Who(__instance);
        if (character == null || !character.IsLocal || character.isBot || character.data == null || character.data.dead || !character.data.passedOut)
        {
            return true;
        }

        if (Sending(__instance))
        {
            Sending(__instance) = false;
            // If the recorder field is absent, only the transmitting flag is cleared.
            object recorder = Recorder != null ? Recorder.GetValue(__instance) : null;
            if (recorder != null)
            {
                if (_transmit == null)
                {
                    _transmit = AccessTools.Property(recorder.GetType(), "TransmitEnabled");
                }
                _transmit?.SetValue(recorder, false);
            }
        }
        return false;
    }
}

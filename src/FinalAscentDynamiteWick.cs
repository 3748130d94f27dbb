using HarmonyLib;
using Peak;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Keeps the dynamite fuse measuring from where the stick actually lies.
    ///
    /// <para><c>Dynamite</c> keeps <c>dynamitePosition</c>, which <c>TestLightWick</c> uses.
    /// While the mod is active and the stick lies on the ground, the field is set to the
    /// stick's current position before the original runs.</para>
    /// </summary>
    [HarmonyPatch(typeof(Dynamite), "TestLightWick")]
    internal static class FinalAscentDynamiteWick
    {
        /// <summary>The last reason on which the fuse was suspended, so that the log
        /// records each reason once and is not flooded with one line per frame.</summary>
        private static string _reported;

        private static bool Prefix(Dynamite __instance)
        {
            string missing = Missing();
            if (missing != null)
            {
                if (missing != _reported)
                {
                    _reported = missing;
                    Plugin.Log.LogInfo($"[FinalAscent] Dynamite fuse suspended: {missing}.");
                }
                // Returning false skips the original check entirely while the own character or its
                // torso is unavailable.
                return false; // no fuse check without an own torso
            }
            // Cleared so the same reason is logged again if it comes back after a recovery.
            _reported = null;

            // Only a stick lying on the ground is moved; held or carried sticks keep their stored
            // position.
            if (FinalAscent.Active && __instance.item != null && __instance.item.itemState == ItemState.Ground)
                Spot(__instance) = __instance.transform.position;

            return true; // the original method runs as usual
        }

        /// <summary>
        /// The conditions under which the original could run into null references.
        /// Null means: everything is there and the original may run.
        /// </summary>
        private static string Missing()
        {
            Character self = Character.localCharacter;
            // "is null" catches a real null reference; the following == catches Unity's
            // destroyed-object null.
            if (self is null) return "no own character";
            if (self == null) return "own character destroyed"; // Unity null: destroyed but still referenced
            if (self.refs?.ragdoll?.partDict == null
                || !self.refs.ragdoll.partDict.TryGetValue(BodypartType.Torso, out Bodypart torso))
                return "character without torso entry";
            // A dictionary entry can still point to a destroyed Bodypart.
            if (torso == null) return "torso destroyed";
            return null;
        }

        /// <summary>
        /// The field reference is bound by name when the class initialises; a renamed field makes
        /// this throw then.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Dynamite, Vector3> Spot =
            AccessTools.FieldRefAccess<Dynamite, Vector3>("dynamitePosition");
    }
}

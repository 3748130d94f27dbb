/*
 * Gives every character a networked slip and fling, and adds a short wall-climb lock for rain. A
 * Harmony postfix on character Awake puts FinalAscentSlipSync on the character's PhotonView
 * object. It then refreshes that view's RPC cache, so the two RPC methods can be called through
 * the view. Each RPC finds the character, starts a ragdoll fall through FinalAscentRpcCompat.Fall,
 * and offers FinalAscentBallBody.Impulse one summed vector. When that returns false, separate
 * impulses go to the hip, feet and head instead. FinalAscentRainGrip.Lock opens a one-second
 * window in which, while rain strength is above zero, the climbing prefix refuses the local
 * player's wall climb.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// Every character's PhotonView gets the slip component, so a slip or a
    /// fling sent as an RPC lands on every machine.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentSlipAttach
    {
        static void Postfix(Character __instance)
        {
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            if (view == null) return;
            // Only one slip component per view: a later Awake finds the existing one and stops
            // here.
            if (view.GetComponent<FinalAscentSlipSync>() != null) return;
            view.gameObject.AddComponent<FinalAscentSlipSync>();
            // The view keeps a cache of its RPC components, and the refresh makes it include the
            // component added just above.
            view.RefreshRpcMonoBehaviourCache();
        }
    }

    public class FinalAscentSlipSync : MonoBehaviour
    {
        const string Tag = "[FinalAscent]";

        // The banana peel's fall and impulses.
        const float FallSeconds = 2f;
        const float FeetForce = 200f;
        const float HipForce = 1500f;
        const float HeadForce = 300f;

        static SFX_Instance[] _voice;

        [PunRPC]
        public void RPC_FinalAscentSlip()
        {
            Character who = GetComponent<Character>();
            // The component sits on the view's object, which may be the character itself or a
            // parent of it, hence the child search as a fallback.
            if (who == null) who = GetComponentInChildren<Character>();
            if (who != null) Apply(who);
        }

        // The fling: a fall for the given seconds and a push away from the
        // source, scaled; dead characters are left alone.
        const float FlingHip = 1200f;
        const float FlingLift = 900f;
        const float FlingFeet = 350f;
        const float FlingHead = 350f;

        [PunRPC]
        public void RPC_FinalAscentFling(Vector3 away, float scale, float seconds)
        {
            Character who = GetComponent<Character>();
            if (who == null) who = GetComponentInChildren<Character>();
            if (who == null || who.refs == null || who.refs.ragdoll == null
                || who.data == null || who.data.dead) return;
            // The push is horizontal only. The height is dropped, and a direction whose squared
            // length is at most 0.001 falls back to the flat look direction, so away (0, 3, 0)
            // uses the look.
            away.y = 0f;
            away = away.sqrMagnitude > 0.001f ? away.normalized
                : who.data.lookDirection_Flat;
            // Scale and seconds from the RPC are clamped to 0..5: a scale of 8 pushes like 5, and
            // a negative scale gives no push.
            scale = Mathf.Clamp(scale, 0f, 5f);
            FinalAscentRpcCompat.Fall(who, Mathf.Clamp(seconds, 0f, 5f), 0f);
            // With away (1, 0, 0) and scale 1: hip (1200, 900, 0), each foot (350, 175, 0), neck
            // (-350, 0, 0). The summed vector for the ball body is then (1550, 1250, 0).
            Vector3 hip = (away * FlingHip + Vector3.up * FlingLift) * scale;
            Vector3 feet = (away + Vector3.up * 0.5f) * FlingFeet * scale;
            Vector3 neck = -away * FlingHead * scale;
            // A true result means the ball body took the whole push, and the ragdoll parts get
            // nothing.
            if (FinalAscentBallBody.Impulse(who, hip + feet * 2f + neck))
                return;
            Push(who, BodypartType.Hip, hip);
            Push(who, BodypartType.Foot_L, feet);
            Push(who, BodypartType.Foot_R, feet);
            Push(who, BodypartType.Head, neck);
        }

        /// The slip's impulses summed into one vector, for the ball body.
        internal static Vector3 SlipImpulse(Vector3 look)
        {
            // Matches Apply's four pushes: two feet of (look + up) × 200, the hip up × 1500, the
            // head look × -300. With look (0, 0, 1) the sum is (0, 1900, 100).
            return (look + Vector3.up) * FeetForce * 2f
                + Vector3.up * HipForce
                + look * -HeadForce;
        }

        static void Apply(Character who)
        {
            if (who.refs == null || who.refs.ragdoll == null) return;
            Vector3 look = who.data.lookDirection_Flat;
            FinalAscentRpcCompat.Fall(who, FallSeconds, 0f);
            if (!FinalAscentBallBody.Impulse(who, SlipImpulse(look)))
            {
                // The vanilla push with the vanilla body as fallback.
                Push(who, BodypartType.Foot_R, (look + Vector3.up) * FeetForce);
                Push(who, BodypartType.Foot_L, (look + Vector3.up) * FeetForce);
                Push(who, BodypartType.Hip, Vector3.up * HipForce);
                Push(who, BodypartType.Head, look * -HeadForce);
            }
            // The sound plays on every machine that runs the RPC, at the character's centre, and
            // null entries are skipped.
            SFX_Instance[] sounds = Voice();
            if (sounds != null)
            {
                for (int i = 0; i < sounds.Length; i++)
                    if (sounds[i] != null) sounds[i].Play(who.Center);
            }
        }

        static void Push(Character who, BodypartType part, Vector3 force)
        {
            Bodypart body;
            // A missing part or rigidbody is skipped, so the other parts still get their push.
            if (!who.refs.ragdoll.partDict.TryGetValue(part, out body)
                || body == null || body.Rig == null) return;
            body.Rig.AddForce(force, ForceMode.Impulse);
        }

        // The slip sound is borrowed from a loaded jellyfish or banana peel
        // and remembered once found.
        static SFX_Instance[] Voice()
        {
            // Only a found clip set is remembered: a miss returns null, and the search over all
            // loaded objects runs again on the next slip.
            if (_voice != null) return _voice;
            SlipperyJellyfish[] jellies =
                Resources.FindObjectsOfTypeAll<SlipperyJellyfish>();
            for (int i = 0; i < jellies.Length; i++)
            {
                if (jellies[i] != null && jellies[i].slipSFX != null
                    && jellies[i].slipSFX.Length > 0)
                {
                    _voice = jellies[i].slipSFX;
                    Plugin.Log.LogInfo($"{Tag} Slip sound borrowed from the jellyfish.");
                    return _voice;
                }
            }
            BananaPeel[] peels =
                Resources.FindObjectsOfTypeAll<BananaPeel>();
            for (int i = 0; i < peels.Length; i++)
            {
                if (peels[i] != null && peels[i].slipSFX != null
                    && peels[i].slipSFX.Length > 0)
                {
                    _voice = peels[i].slipSFX;
                    Plugin.Log.LogInfo($"{Tag} Slip sound borrowed from the banana peel.");
                    return _voice;
                }
            }
            Plugin.Log.LogWarning($"{Tag} No slip sound found - neither jellyfish nor "
                + "banana peel are loaded. The fall stays silent.");
            return null;
        }
    }

    /// For a second after Lock, while it rains, the local player cannot
    /// start a wall climb.
    internal static class FinalAscentRainGrip
    {
        internal const float LockSeconds = 1f;
        static float _until;

        internal static void Lock()
        {
            // Each Lock restarts the window from now and does not add to what is left.
            _until = Time.time + LockSeconds;
        }

        internal static bool Locked
        {
            // Both must hold, so the lock lapses early if the rain stops.
            get { return Time.time < _until && FinalAscentWindStorm.RainStrength > 0f; }
        }
    }

    [HarmonyPatch(typeof(CharacterClimbing), "TryToStartWallClimb")]
    internal static class FinalAscentRainGripLock
    {
        static bool Prefix(CharacterClimbing __instance)
        {
            if (!FinalAscentRainGrip.Locked) return true;
            Character who = __instance != null ? __instance.GetComponent<Character>() : null;
            // Other characters, and climbing components without a Character, climb as usual.
            if (who == null || who != Character.localCharacter) return true;
            // Returning false skips the vanilla TryToStartWallClimb.
            return false;
        }
    }
}

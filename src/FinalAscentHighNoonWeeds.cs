using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Tumbleweeds of the High Noon weather: the local player who slams into one hard enough
    /// counts a deed.
    /// </summary>
    [HarmonyPatch(typeof(TumbleWeed), "OnCollisionEnter")]
    internal static class FinalAscentNoonWeedHit
    {
        /// <summary>
        /// These read the game's private TumbleWeed fields by their names.
        /// </summary>
        private static readonly AccessTools.FieldRef<TumbleWeed, Rigidbody> Rig = AccessTools.FieldRefAccess<TumbleWeed, Rigidbody>("rig");
        private static readonly AccessTools.FieldRef<TumbleWeed, float> Scale = AccessTools.FieldRefAccess<TumbleWeed, float>("originalScale");
        private static readonly AccessTools.FieldRef<TumbleWeed, List<Character>> Ignored = AccessTools.FieldRefAccess<TumbleWeed, List<Character>>("ignored");
        // Only High Noon's own tumbleweeds count.
        private const string HighNoonBadge = "FA_HighNoonWeed";

        /// <summary>
        /// The prefix runs before the game's handler, so the ignored list is read as it was before
        /// this collision.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(TumbleWeed __instance, Collision collision)
        {
            if (collision == null || collision.gameObject == null || !FinalAscentApocalypse.Active) return;
            FinalAscentNoonWeed tag = __instance.GetComponent<FinalAscentNoonWeed>();
            if (tag == null || tag.Badge != HighNoonBadge) return;      // only this round's weeds count
            Character who = FinalAscentBallRules.OwnerOf(collision.gameObject);
            Rigidbody rig = Rig(__instance);
            if (who == null || !who.IsLocal || rig == null) return;
            if (Ignored(__instance).Contains(who)) return;      // already hit by this one
            // This is the current size against the starting size; a weed shrunk to half gives 0.5.
            // A zero starting scale counts as full size rather than dividing by zero.
            float grow = Scale(__instance) == 0f ? 1f : Mathf.Clamp01(__instance.transform.localScale.x / Scale(__instance));
            // For example, at 4 m/s, half size and a powerMultiplier of 0.1, the power is 0.2 and
            // just counts.
            float power = __instance.testFullPower ? 1f : Mathf.Clamp01(rig.linearVelocity.magnitude * grow * __instance.powerMultiplier);
            if (power >= 0.2f) FinalAscentWeatherApi.Deed("x.cactusrain", 248, 1f);
        }
    }

    /// <summary>
    /// Marks the round's tumbleweeds when they start: the badge comes in the InstantiationData
    /// and decides the lifetime; weeds without a known badge are left alone.
    /// </summary>
    [HarmonyPatch(typeof(TumbleWeed), "Start")]
    internal static class FinalAscentNoonWeedMark
    {
        private static void Postfix(TumbleWeed __instance)
        {
            PhotonView view = __instance != null ? __instance.GetComponent<PhotonView>() : null;
            object[] data = view != null ? view.InstantiationData : null;
            // The life is positive only when data[0] equals one of the badge strings, so the
            // string cast below holds.
            float life = data != null && data.Length > 0 ? FinalAscentNoonWeed.LifeFor(data[0]) : 0f;
            if (life <= 0f || view.GetComponent<FinalAscentNoonWeed>() != null) return;   // the round's weeds only
            FinalAscentNoonWeed tag = view.gameObject.AddComponent<FinalAscentNoonWeed>();
            tag.Badge = (string)data[0];     // the badge the round timed it by (FA_HighNoonWeed / FA_HaboobWeed)
            tag.Life = life;                 // ...and its lifetime
        }
    }

    /// <summary>
    /// Where new tumbleweeds are dropped, and how many may stand at once: ahead of a living
    /// player, on the ground - never over water, never inside anything - and eight is the most
    /// there are, so the weather never piles them up.
    /// </summary>
    internal static class FinalAscentHighNoonWeeds
    {
        private const string Tag = "[FinalAscent] High Noon:";
        private const string Prefab = "tumbleweed";
        internal const string Badge = "FA_HighNoonWeed";
        private const float GapLeast = 5f;
        private const float GapMost = 11f;
        private const float FirstLeast = 2f;    // the first one after the weather landed comes sooner
        private const float FirstMost = 5f;
        private const int MostWeeds = 8;
        private const float Near = 30f;          // how far ahead of the player they are dropped, at least
        private const float Far = 48f;           // ...and at most
        private const float Side = 18f;          // how far to the side
        private const float OverGround = 1.5f;
        private const float Above = 40f;
        private const float Below = 60f;
        private static bool _toldFail;      // warned once about a failed spawn
        private static float _next = -1f;

        /// <summary>
        /// Only the extreme form of Cactus Rain drops tumbleweeds.
        /// </summary>
        private static bool Raining
        {
            get { return FinalAscentWeather.Applied == "cactusrain" && FinalAscentWeather.AppliedExtreme; }
        }

        internal static void Tick()
        {
            // Only the master client drops them, during an extreme Cactus Rain in a run away from the airport.
            if (!Raining || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || FinalAscentWeatherCalm.Now || !FinalAscentPlace.InRun() || FinalAscentPlace.AtAirport()) { _next = -1f; return; }
            if (_next < 0f) { _next = Time.time + UnityEngine.Random.Range(FirstLeast, FirstMost); return; }
            if (Time.time < _next) return;
            // The next turn is set before the count check, so with eight standing the weather
            // waits a full 5–11 s gap instead of checking every frame.
            _next = Time.time + UnityEngine.Random.Range(GapLeast, GapMost);
            if (FinalAscentNoonWeed.Count(Badge) >= MostWeeds) return;          // no piling up

            var living = new List<Character>();
            foreach (Character p in PlayerHandler.GetAllPlayerCharacters())
            {
                if (p == null || p.data == null || p.data.dead) continue;
                if (FinalAscentWeatherApi.Immune(p, "cactusrain")) continue;
                living.Add(p);
            }
            // Each turn drops at most one weed, near one randomly chosen living player.
            if (living.Count > 0) Roll(living[UnityEngine.Random.Range(0, living.Count)].Center);
        }

        /// <summary>
        /// Drop one of the round's tumbleweeds near a spot, up to six attempts; if none finds
        /// dry ground clear of anything in the way, the next turn tries afresh.
        /// </summary>
        private static void Roll(Vector3 who)
        {
            for (int i = 0; i < 6; i++)
            {
                // Ahead always means world +x, 30–48 m out, and up to 18 m either side along z,
                // whichever way the player faces.
                float x = who.x + UnityEngine.Random.Range(Near, Far);
                float z = who.z + UnityEngine.Random.Range(-Side, Side);
                if (Place(x, z, who.y, Badge, Tag)) return;
            }
        }

        /// <summary>
        /// Drop one tumbleweed on a spot (dry, found ground, nothing in the way).
        /// The badge rides in the instantiation data, so the counting and the fade see the
        /// round's own weeds as such. <paramref name="aroundY"/>: the height the spot's
        /// ground is searched near.
        /// </summary>
        internal static bool Place(float x, float z, float aroundY, string badge, string tag)
        {
            // The ray starts 40 m above the player's height and reaches 60 m below it. A normal
            // with y under 0.5 rejects slopes steeper than 60°.
            if (!UnityEngine.Physics.Raycast(new Vector3(x, aroundY + Above, z), Vector3.down, out RaycastHit hit, Above + Below, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                || hit.normal.y < 0.5f) return false;           // no solid ground there
            Vector3 point = hit.point + Vector3.up * OverGround;
            if (FinalAscentFlood.Covers(point)) return false;   // it reads like water - avoid
            // A 0.8 m sphere at the drop point, 1.5 m over the ground, must be clear of the
            // terrain layers.
            if (UnityEngine.Physics.CheckSphere(point, 0.8f, (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) return false;   // something in the way
            try
            {
                if (PhotonNetwork.InstantiateRoomObject(Prefab, point, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), 0, new object[] { badge }) == null)
                {
                    // The warning is given once per session, whichever call failed.
                    if (!_toldFail) { _toldFail = true; Plugin.Log.LogWarning($"{tag} tumbleweed '{Prefab}' could not be created."); }
                }
            }
            catch (Exception e)
            {
                if (!_toldFail) { _toldFail = true; Plugin.Log.LogWarning($"{tag} tumbleweed failed ({e.Message})."); }
            }
            // The result is true even when creation failed, so Roll spends no more attempts that
            // turn.
            return true;
        }
    }
}

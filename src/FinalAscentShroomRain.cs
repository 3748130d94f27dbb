/*
 * Runs the shroom rain loop. Run creates one persistent FinalAscentShroomRain object and switches
 * Wanted. Its Update ticks the tree, mushroom and finale systems every frame. While Wanted is set
 * it also builds the berry stencils one step per frame, groups the living players into fields, and
 * drops berries at a fixed rate per visible field under a shared cap. On the master client it also
 * times the bounce mushroom sprouts. The static helpers for fields, living players, roof height
 * and logging are used by other classes too. Two Harmony postfixes attach the RPC component to
 * each character's PhotonView and pass on local mushroom bounces.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Zorro.Core;
using UnityEngine;

// shroom rain - berries falling from the sky around the players all expedition.
//
// two layers:
//   1) the weather - berries fall continuously around the players, landing everywhere;
//   2) occasional bounce mushrooms sprouting around them, planted by the host.
//
// the berries come from the game's own item database (the Shroomberry itemlookup entries),
// with their pickup behaviour stripped.
namespace TrueFinalAscent
{
    internal sealed class FinalAscentShroomRain : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// The rate is multiplied by the number of visible fields, so two separate groups of
        /// players get 22 berries a second between them.
        /// </summary>
        private const float PerSecond = 11f;      // berries per second, per field
        /// <summary>
        /// Checked against FinalAscentBerryFall.Alive, which counts the finale's berries as well as
        /// the rain's.
        /// </summary>
        private const int MostBerries = 260;      // alive at once, rain and finale together
        private const float SproutLeast = 1f;     // seconds between bounce shrooms
        private const float SproutMost = 2.5f;
        private const float SproutLeastRelaxed = 0.67f;
        private const float SproutMostRelaxed = 1.67f;
        private const float SproutLeastExtreme = 2f;
        private const float SproutMostExtreme = 5f;

        internal const string Key = "shroomrain";
        /// <summary>
        /// Compared as a squared distance in Fields, against 22 × 22 = 484.
        /// </summary>
        private const float Shared = 22f;         // players this close share one field
        private const float SeenWithin = 140f;    // fields farther than this from the listener stay dry
        /// <summary>
        /// Example: with a roof hit 10 m up, the berry is dropped from 9.4 m; with one 0.8 m up,
        /// 0.2 m is raised to RoofLeast, 0.5 m.
        /// </summary>
        private const float RoofGap = 0.6f;
        private const float RoofLeast = 0.5f;

        private static FinalAscentShroomRain _instance;
        internal static bool Wanted;
        /// <summary>
        /// The fraction of a berry carried from frame to frame, so low frame rates still drop the
        /// full rate.
        /// </summary>
        private float _owed;
        private float _nextSprout;

        /// <summary>
        /// These lists are cleared and refilled every frame by Update through the overloads that
        /// take a list, so no new list is made per frame.
        /// </summary>
        private static readonly List<Character> UprightNow = new List<Character>();
        private static readonly List<Vector3> FieldsNow = new List<Vector3>();

        internal static void Run(bool on)
        {
            // Read before Wanted changes, so the finale starts only on an actual on-to-off switch,
            // not on a repeated off.
            bool was = Wanted;
            if (on && _instance == null)
            {
                GameObject holder = new GameObject("FA_ShroomRain");
                Object.DontDestroyOnLoad(holder);
                _instance = holder.AddComponent<FinalAscentShroomRain>();
            }
            Wanted = on;

            // Called for both on and off; its result decides whether the realm rules apply, and in
            // the realm no finale is prepared or started.
            bool realm = FinalAscentShroomKingdom.Begin(on);
            if (on)
            {
                FinalAscentShroomTrees.Warm();
                if (!realm) FinalAscentShroomFinale.Prepare();
                if (FinalAscentPlace.AtAirport())
                    Note("in the airport - berries fall under the roof, no bounce shrooms (no natural ground there).");
            }
            else if (was && !realm)
            {
                FinalAscentShroomFinale.Begin();
            }

            if (_instance != null && on)
            {
                // Restarting clears the berry debt and times the first sprout from now, so
                // switching on never dumps a backlog.
                _instance._owed = 0f;
                _instance._nextSprout = SproutNow();
                float least, most;
                Pace(out least, out most);
                if (realm)
                {
                    Plugin.Log.LogInfo(string.Format("{0} Shroom Realm: bounce shroom every {1:0.##}-{2:0.##} s on every level, ", Tag, least, most)
                                       + "shrooms under the players' feet, no finale.");
                    return;
                }
                Plugin.Log.LogInfo(string.Format("{0} Shroom Rain level {1}: bounce shroom every ", Tag, FinalAscentWeatherApi.Level(Key))
                                   + string.Format("{0:0.##}-{1:0.##} s", least, most)
                                   + (FinalAscentWeatherApi.Impossible(Key)
                                       ? string.Format(", in the finale per berry within {0:0} m, up to ", 6f)
                                         + string.Format("+{0:0.#} spores, cap {1:0}", 3f, 50f)
                                       : "")
                                   + ".");
            }
        }

        private static bool SproutsGrow()
        {
            // A "sprout" setting overrides everything: zero or less turns the mushrooms off.
            // Without it they grow in the realm or below Nightmare.
            if (FinalAscentWeatherApi.Has(Key, "sprout"))
                return FinalAscentWeatherApi.F(Key, "sprout", 0f) > 0f;
            return FinalAscentShroomKingdom.Active || !FinalAscentWeatherApi.Nightmare(Key);
        }

        private static void Pace(out float least, out float most)
        {
            bool realm = FinalAscentShroomKingdom.Active;
            // With the override, least is the setting (default 1), scaled by 0.35 in the realm,
            // and most is 2.5 times least. Example: a setting of 2 in the realm gives 0.7-1.75 s.
            if (FinalAscentWeatherApi.Has(Key, "sprout"))
            {
                least = FinalAscentWeatherApi.F(Key, "sprout", 1f) * (realm ? 0.35f : 1f);
                most = SproutMost * least;
                return;
            }
            if (realm)
            {
                least = 0.35f;
                most = 0.9f;
                return;
            }

            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed:
                    least = SproutLeastRelaxed;
                    most = SproutMostRelaxed;
                    break;
                // Nightmare and Impossible share the slowest pace, 2-5 s.
                case ApoLevel.Nightmare:
                case ApoLevel.Impossible:
                    least = SproutLeastExtreme;
                    most = SproutMostExtreme;
                    break;
                default:
                    least = SproutLeast;
                    most = SproutMost;
                    break;
            }
        }

        private static float SproutNow()
        {
            float least, most;
            Pace(out least, out most);
            return Time.time + Random.Range(least, most);
        }

        private void Update()
        {
            // These run before the Wanted check, so the finale and the withering mushrooms keep
            // going after the rain is switched off.
            FinalAscentShroomTrees.Tick();
            FinalAscentBounceShrooms.Flush();
            FinalAscentBounceShrooms.Step();
            FinalAscentShroomFinale.Tick();
            if (!Wanted) return;

            // Prepare does one step per call, so the stencils fill over several frames; until then
            // Drop returns null and no berries appear.
            FinalAscentBerryFall.Prepare();
            List<Character> upright = Living(UprightNow);
            // With nobody alive, the debt does not grow and no mushrooms are planted.
            if (upright.Count == 0) return;

            // one field per group of players, and only the ones the listener can see
            List<Vector3> fields = Fields(upright, FieldsNow);
            Vector3 ear = FinalAscentViewer.Ear;
            // Iterated backwards so that RemoveAt does not skip the next field.
            for (int i = fields.Count - 1; i >= 0; i--)
            {
                if ((fields[i] - ear).sqrMagnitude > SeenWithin * SeenWithin)
                    fields.RemoveAt(i);
            }

            // Example: a 0.016 s frame with one field owes 0.176 berries, about one berry every
            // six frames.
            _owed += Time.deltaTime * PerSecond * fields.Count;
            while (_owed >= 1f && fields.Count > 0)
            {
                _owed--;
                // At the cap the debt is dropped, so berries do not arrive in a burst when older
                // ones die.
                if (FinalAscentBerryFall.Alive >= MostBerries)
                {
                    _owed = 0f;
                    break;
                }
                FinalAscentBerryFall.Drop(fields[Random.Range(0, fields.Count)]);
            }

            // Only the master client plants. The next time is rescheduled only when a sprout
            // actually happens, so a Busy frame retries on the next frame.
            if (PhotonNetwork.IsMasterClient && Time.time >= _nextSprout && !FinalAscentBounceShrooms.Busy
                && SproutsGrow() && !FinalAscentPlace.AtAirport())
            {
                _nextSprout = SproutNow();
                FinalAscentBounceShrooms.Sprout(upright, FinalAscentShroomKingdom.Active);
            }
            // In the realm, the mushrooms under the players' feet are requested on every frame,
            // apart from the sprout timer.
            if (PhotonNetwork.IsMasterClient && FinalAscentShroomKingdom.Active && SproutsGrow() && !FinalAscentPlace.AtAirport())
                FinalAscentShroomKingdom.Feet(upright);
        }

        internal static List<Vector3> Fields(List<Character> upright)
        {
            return Fields(upright, new List<Vector3>());
        }

        /// <summary>
        /// Greedy grouping: each player joins the first field centre within 22 m, else starts a new
        /// one. Example: players at x = 0, 15, 30 give fields at 0 and 30, since 15 joins 0 and 30
        /// is 30 m from 0. The result depends on the player order.
        /// </summary>
        internal static List<Vector3> Fields(List<Character> upright, List<Vector3> fields)
        {
            fields.Clear();
            for (int i = 0; i < upright.Count; i++)
            {
                Vector3 at = upright[i].Center;
                bool shared = false;
                for (int j = 0; j < fields.Count; j++)
                {
                    if ((fields[j] - at).sqrMagnitude < Shared * Shared)
                    {
                        shared = true;
                        break;
                    }
                }
                if (!shared) fields.Add(at);
            }
            return fields;
        }

        internal static List<Character> Living()
        {
            return Living(new List<Character>());
        }

        internal static List<Character> Living(List<Character> upright)
        {
            upright.Clear();
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character one = all[i];
                // Players with missing data are left out along with the dead ones.
                if (one != null && one.data != null && !one.data.dead)
                    upright.Add(one);
            }
            return upright;
        }

        // under a roof (the airport) the berries are dropped from just below it
        internal static float UnderRoof(Vector3 at, float high)
        {
            // Outside the airport the height passes through unchanged.
            if (!FinalAscentPlace.AtAirport()) return high;
            RaycastHit hit;
            // Casts straight up no farther than the planned height, ignoring triggers and
            // characters; a hit means there is a roof below the drop point.
            if (Physics.Raycast(at, Vector3.up, out hit, high, HelperFunctions.AllPhysicalExceptCharacter.value, QueryTriggerInteraction.Ignore))
                return Mathf.Max(RoofLeast, hit.distance - RoofGap);
            return high;
        }

        internal static void Note(string what)
        {
            Plugin.Log.LogInfo("[FinalAscent] Shroom Rain: " + what);
        }

        internal static void Warn(string what)
        {
            Plugin.Log.LogWarning("[FinalAscent] Shroom Rain: " + what);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentShroomAttach
    {
        private static void Postfix(Character __instance)
        {
            // the sync component is attached to EVERY character on every client.
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            // The guard stops a second component being added when Awake runs again for the same
            // view.
            if (view == null || view.GetComponent<FinalAscentShroomSync>() != null) return;
            view.gameObject.AddComponent<FinalAscentShroomSync>();
            // PUN caches the components it searches for RPC methods, so the new component's
            // methods would not be found without this refresh.
            view.RefreshRpcMonoBehaviourCache();
        }
    }

    // a local bounce off a mushroom is passed on to the weather harm and the badge moves.
    [HarmonyPatch(typeof(MushroomBounceBadgeTracker), "OnBouncedCharacter")]
    internal static class FinalAscentBounceWatch
    {
        private static void Postfix(Character character)
        {
            // Only the local character, so each client reports its own bounce once.
            if (character != null && character.IsLocal)
            {
                FinalAscentWeatherHarm.Bounced(character.Center.y);
                FinalAscentBadgeMoves.Bounced(character);
            }
        }
    }
}

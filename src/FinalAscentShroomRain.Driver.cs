/*
 * Drives shroom rain every frame from one persistent object. Run turns the weather on or off and
 * starts or stops realm mode through FinalAscentShroomKingdom; outside the realm it also prepares
 * or starts the finale. Update ticks trees, bounce shrooms and the finale even while the weather
 * is off. While it is on, Update advances the berry setup and groups living players into fields.
 * It then drops berries at 11 per second for each field within hearing, and on the master client
 * it grows bounce shrooms at random intervals set by Pace.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentShroomRain : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        private const float PerSecond = 11f;
        private const int MostBerries = 260;

        private const float SproutLeast = 1f;
        private const float SproutMost = 2.5f;

        private const float SproutLeastRelaxed = 0.67f;
        private const float SproutMostRelaxed = 1.67f;

        private const float SproutLeastExtreme = 2f;
        private const float SproutMostExtreme = 5f;

        private static FinalAscentShroomRain _instance;
        internal static bool Wanted;

        private float _owed;
        private float _nextSprout;

        /// <summary>
        /// The finale starts only when the weather goes from on to off, and only outside the realm.
        /// Turning on resets the berry debt and the sprout timer.
        /// </summary>
        internal static void Run(bool on)
        {
            bool wasWanted = Wanted;
            if (on && _instance == null)
            {
                GameObject scroll = new GameObject("FA_ShroomRain");
                DontDestroyOnLoad(scroll);
                _instance = scroll.AddComponent<FinalAscentShroomRain>();
            }
            Wanted = on;
            bool realm = FinalAscentShroomKingdom.Begin(on);
            if (on)
            {
                FinalAscentShroomTrees.Warm();
                // The realm has no finale, so nothing is prepared for one.
                if (!realm) FinalAscentShroomFinale.Prepare();
                if (FinalAscentPlace.AtAirport()) Note(
                    "in the airport - berries fall under the roof, no bounce shrooms (no natural ground there).");
            }
            else if (wasWanted && !realm) FinalAscentShroomFinale.Begin();
            if (_instance != null && on)
            {
                _instance._owed = 0f;
                _instance._nextSprout = SproutNow();
                float least, most;
                Pace(out least, out most);
                if (realm)
                {
                    Plugin.Log.LogInfo($"{Tag} Shroom Realm: bounce shroom every {least:0.##}-{most:0.##} s on every level, " +
                                       "shrooms under the players' feet, no finale.");
                    return;
                }
                Plugin.Log.LogInfo($"{Tag} Shroom Rain level {FinalAscentWeatherApi.Level(Key)}: " +
                                   $"bounce shroom every {least:0.##}-{most:0.##} s" +
                                   (FinalAscentWeatherApi.Impossible(Key)
                                       ? $", in the finale per berry within {6f:0} m, up to " +
                                         $"+{3f:0.#} spores, cap {50f:0}"
                                       : "") + ".");
            }
        }

        internal const string Key = "shroomrain";

        private const float Shared = 22f;
        private const float SeenWithin = 140f;
        private const float RoofGap = 0.6f;
        private const float RoofLeast = 0.5f;

        private static readonly List<Character> UprightNow = new List<Character>();
        private static readonly List<Vector3> FieldsNow = new List<Vector3>();

        /// <summary>
        /// An explicit sprout setting wins, and any positive value allows sprouts. Without it,
        /// sprouts grow in the realm or on any level that is not Nightmare.
        /// </summary>
        private static bool SproutsGrow()
        {
            if (FinalAscentWeatherApi.Has(Key, "sprout"))
                return FinalAscentWeatherApi.F(Key, "sprout", 0f) > 0f;
            return FinalAscentShroomKingdom.Active || !FinalAscentWeatherApi.Nightmare(Key);
        }

        /// <summary>
        /// Example: outside the realm a sprout setting of 1.2 gives least 1.2 and most 2.5 × 1.2 =
        /// 3 s; inside the realm least is first multiplied by Denser.
        /// </summary>
        private static void Pace(out float least, out float most)
        {
            bool realm = FinalAscentShroomKingdom.Active;
            if (FinalAscentWeatherApi.Has(Key, "sprout"))
            {
                least = FinalAscentWeatherApi.F(Key, "sprout", SproutLeast) * (realm ? FinalAscentShroomKingdom.Denser : 1f);
                most = SproutMost * least;
                return;
            }
            if (realm)
            {
                least = FinalAscentShroomKingdom.SproutLeast; most = FinalAscentShroomKingdom.SproutMost;
                return;
            }
            switch (FinalAscentWeatherApi.Level(Key))
            {
                case ApoLevel.Relaxed:
                    least = SproutLeastRelaxed; most = SproutMostRelaxed;
                    return;
                case ApoLevel.Extreme:
                case ApoLevel.Impossible:
                    least = SproutLeastExtreme; most = SproutMostExtreme;
                    return;
                default:
                    least = SproutLeast; most = SproutMost;
                    return;
            }
        }

        private static float SproutNow()
        {
            float least, most;
            Pace(out least, out most);
            return Time.time + UnityEngine.Random.Range(least, most);
        }

        private void Update()
        {
            FinalAscentShroomTrees.Tick();
            FinalAscentBounceShrooms.Flush();
            FinalAscentBounceShrooms.Step();
            FinalAscentShroomFinale.Tick();
            if (!Wanted) return;
            FinalAscentBerryFall.Prepare();

            List<Character> upright = Living(UprightNow);
            if (upright.Count == 0) return;

            List<Vector3> fields = Fields(upright, FieldsNow);
            Vector3 ear = FinalAscentViewer.Ear;
            const float Hearing = 140f * 140f;
            // Fields farther than 140 m from FinalAscentViewer.Ear get no berries. Comparing
            // squared lengths avoids a square root.
            for (int i = fields.Count - 1; i >= 0; i--)
                if ((fields[i] - ear).sqrMagnitude > Hearing) fields.RemoveAt(i);

            // Example: two fields at 60 fps add 11 × 2 / 60 ≈ 0.37 per frame, so about one berry
            // drops every third frame; the fraction carries over to later frames.
            _owed += Time.deltaTime * PerSecond * fields.Count;
            while (_owed >= 1f && fields.Count > 0)
            {
                _owed -= 1f;
                // At the cap the debt is cleared rather than kept, so no burst follows when
                // berries expire.
                if (FinalAscentBerryFall.Alive >= MostBerries) { _owed = 0f; break; }
                Vector3 over = fields[UnityEngine.Random.Range(0, fields.Count)];
                FinalAscentBerryFall.Drop(over);
            }

            // Only the master client sprouts, and only once the timer has passed, bounce shrooms
            // are not Busy and the player is not in the airport.
            if (PhotonNetwork.IsMasterClient && Time.time >= _nextSprout
                && !FinalAscentBounceShrooms.Busy && SproutsGrow()
                && !FinalAscentPlace.AtAirport())
            {
                _nextSprout = SproutNow();
                FinalAscentBounceShrooms.Sprout(upright);
            }
            if (PhotonNetwork.IsMasterClient && FinalAscentShroomKingdom.Active && SproutsGrow()
                && !FinalAscentPlace.AtAirport())
                FinalAscentShroomKingdom.Feet(upright);
        }

        internal static List<Vector3> Fields(List<Character> upright)
        {
            return Fields(upright, new List<Vector3>());
        }

        /// <summary>
        /// Groups players greedily in list order. A player within 22 m of an existing field adds
        /// nothing, so each field centre is one player's position. Example: players at x = 0, 15
        /// and 30 give fields at 0 and 30.
        /// </summary>
        internal static List<Vector3> Fields(List<Character> upright, List<Vector3> fields)
        {
            fields.Clear();
            for (int i = 0; i < upright.Count; i++)
            {
                Vector3 at = upright[i].Center;
                bool met = false;
                for (int k = 0; k < fields.Count; k++)
                    if ((fields[k] - at).sqrMagnitude < Shared * Shared) { met = true; break; }
                if (!met) fields.Add(at);
            }
            return fields;
        }

        internal static List<Character> Living()
        {
            return Living(new List<Character>());
        }

        /// <summary>
        /// Clears and refills the list it is given and returns that same list, so Update can reuse
        /// one list each frame.
        /// </summary>
        internal static List<Character> Living(List<Character> upright)
        {
            upright.Clear();
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                if (who == null || who.data == null || who.data.dead) continue;
                upright.Add(who);
            }
            return upright;
        }

        /// <summary>
        /// Outside the airport the height is returned unchanged. Inside, a ray cast upward sets the
        /// start 0.6 m below the first solid hit, with a floor of 0.5 m. Example: with a roof 10 m
        /// up and high of 40, the result is 9.4.
        /// </summary>
        internal static float UnderRoof(Vector3 at, float high)
        {
            if (!FinalAscentPlace.AtAirport()) return high;
            if (Physics.Raycast(at, Vector3.up, out RaycastHit hit, high,
                                HelperFunctions.AllPhysicalExceptCharacter.value,
                                QueryTriggerInteraction.Ignore))
                return Mathf.Max(RoofLeast, hit.distance - RoofGap);
            return high;
        }

        internal static void Note(string what)
        {
            Plugin.Log.LogInfo($"[FinalAscent] Shroom Rain: {what}");
        }

        internal static void Warn(string what)
        {
            Plugin.Log.LogWarning($"[FinalAscent] Shroom Rain: {what}");
        }
    }
}

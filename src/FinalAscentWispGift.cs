/*
 * Chooses and applies the effect of a touched will-o'-wisp. Roll draws a kind by weighted chance
 * from one of three odds tables, picked by the flags FinalAscentWeatherApi reports for the "wisps"
 * key. Tint and Shown turn a kind into the colour to draw. Give applies that kind's effect to a
 * character: stamina, a heal through Ease, an affliction, or an item spawned over the network
 * through Luggage, Statue and Drop. Chime plays a positional sound, and its clip is looked up once
 * and kept in static fields for every later call.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using Zorro.Core;
using Zorro.Core.CLI;
using TMPro;

namespace TrueFinalAscent
{
    internal static class FinalAscentWispGift
    {
        private const string Tag = "[FinalAscent]";
        private const string Key = "wisps";

        /// <summary>
        /// Yellow to Fire index the eight-entry odds tables and Tones. Swarm lies outside them, so
        /// Roll never returns it and Tint gives it plain white.
        /// </summary>
        internal const byte Yellow = 0, Green = 1, White = 2, Blue = 3, Red = 4, Rainbow = 5, Pink = 6, Fire = 7, Swarm = 8;

        private const string Chime_ = "Au_WarpCompass";

        /// <summary>
        /// Weights are indexed by kind code and total 132, so blue comes up 8 times in 132 (about
        /// 6%) and each 20-weight kind about 15%.
        /// </summary>
        private static readonly int[] Odds = { 20, 20, 20, 8, 20, 12, 12, 20 };

        /// <summary>
        /// Same as Odds but with red and pink doubled, for a total of 164.
        /// </summary>
        private static readonly int[] OddsImpossible = { 20, 20, 20, 8, 40, 12, 24, 20 };

        /// <summary>
        /// Only red and pink can come up here: red 40 of 64 (62.5%), pink 24 of 64.
        /// </summary>
        private static readonly int[] OddsNightmare = { 0, 0, 0, 0, 40, 0, 24, 0 };

        private const float Stamina = 0.25f;
        private const float Healing = 0.25f;
        /// <summary>
        /// Also used as the heat dose of a fire wisp.
        /// </summary>
        private const float Injury = 0.15f;
        private const float Drowsy = 1.2f;
        private const float StamSeconds = 15f;
        private const float StamRadius = 10f;

        private static readonly Color[] Tones = {
            new Color(1f,    0.83f, 0.15f, 1f), // yellow
            new Color(0.25f, 1f,    0.35f, 1f), // green
            new Color(1f,    1f,    1f,    1f), // white
            new Color(0.2f,  0.5f,  1f,    1f), // blue
            new Color(1f,    0.16f, 0.12f, 1f), // red
            new Color(1f,    1f,    1f,    1f), // rainbow
            new Color(1f,    0.45f, 0.85f, 1f), // pink
            new Color(1f,    0.42f, 0.06f, 1f), // fire
        };

        /// <summary>
        /// Afflictions that a blue wisp removes in full.
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] Passing =
        {
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Spores,
            CharacterAfflictions.STATUSTYPE.Drowsy,
        };

        // The order of a general heal.
        private static readonly CharacterAfflictions.STATUSTYPE[] Order =
        {
            CharacterAfflictions.STATUSTYPE.Curse,
            CharacterAfflictions.STATUSTYPE.Injury,
            CharacterAfflictions.STATUSTYPE.Spores,
            CharacterAfflictions.STATUSTYPE.Poison,
            CharacterAfflictions.STATUSTYPE.Hot,
            CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Drowsy,
            CharacterAfflictions.STATUSTYPE.Petrify,
            CharacterAfflictions.STATUSTYPE.Hunger,
        };

        /// <summary>
        /// Luggage picks one of these ten pools with equal chance.
        /// </summary>
        private static readonly SpawnPool[] Cases =
        {
            (SpawnPool)(1u << 10), (SpawnPool)(1u << 11), (SpawnPool)(1u << 12),
            (SpawnPool)(1u << 13), (SpawnPool)(1u << 14), (SpawnPool)(1u << 15),
            (SpawnPool)(1u << 24), (SpawnPool)(1u << 26), (SpawnPool)(1u << 28), (SpawnPool)(1u << 29)
        };

        internal static byte Roll()
        {
            // Nightmare wins over Impossible when both are set.
            var table = FinalAscentWeatherApi.Nightmare(Key) ? OddsNightmare
                : FinalAscentWeatherApi.Impossible(Key) ? OddsImpossible : Odds;

            if (FinalAscentWeatherApi.Harmless(Key))
            {
                // Cloned so that zeroing entries never changes the shared static tables.
                table = (int[])table.Clone();
                table[Red] = 0;
                table[Pink] = 0;
                // Under Nightmare, zeroing red and pink leaves every weight at zero. Falling back
                // to Odds without them (total 100) keeps the draw below from running on an empty
                // range.
                if (table[Yellow] + table[Green] + table[White] + table[Blue]
                    + table[Rainbow] + table[Fire] <= 0)
                {
                    table = (int[])Odds.Clone();
                    table[Red] = 0;
                    table[Pink] = 0;
                }
            }

            int total = 0;
            for (int i = 0; i < table.Length; i++) total += table[i];
            // The integer Range excludes its maximum, so n falls in [0, total). With Odds and n =
            // 65 the walk goes 45, 25, 5, then -3, and returns Blue. A zero weight leaves n
            // unchanged, so its kind is never returned.
            int n = UnityEngine.Random.Range(0, total);
            for (byte k = 0; k < table.Length; k++)
            {
                n -= table[k];
                if (n < 0) return k;
            }
            return 0;
        }

        internal static Color Tint(byte kind)
            => kind < Tones.Length ? Tones[kind] : Color.white;

        /// <summary>
        /// When true, Shown draws every wisp white, which hides its kind.
        /// </summary>
        internal static bool Veiled => FinalAscentWeatherApi.Impossible(Key);

        internal static Color Shown(byte kind, bool veiled)
            => veiled ? Tones[White] : Tint(kind);

        // A general heal: the budget is spent across the afflictions in Order,
        // and whatever is left over is given as extra stamina.
        private static void Ease(Character who, CharacterAfflictions bag, float budget)
        {
            // Remainders at or below 0.0005 count as spent.
            for (int i = 0; i < Order.Length && budget > 0.0005f; i++)
            {
                var type = Order[i];
                // Petrify is read from the character data as a percentage and scaled to the 0–1
                // units of the budget, not read from the affliction bag.
                float amount = type == CharacterAfflictions.STATUSTYPE.Petrify
                    ? who.data.petrifyAmount / 100f
                    : bag.GetCurrentStatus(type);
                if (amount <= 0.0005f) continue;

                float take = Mathf.Min(amount, budget);
                if (type == CharacterAfflictions.STATUSTYPE.Petrify)
                {
                    // The stone is recorded as an integer percentage.
                    int pct = Mathf.FloorToInt(take * 100f);
                    if (pct <= 0) continue;
                    // A take of 0.237 becomes 23% and so 0.23. A take under 0.01 is skipped and
                    // leaves the budget for the next affliction.
                    take = pct / 100f;
                }

                bag.SubtractStatus(type, take, false, false);
                // Every amount actually removed is reported through Healed.
                FinalAscentWeatherApi.Healed(Key, type, take);
                budget -= take;
            }

            // With a budget of 0.25 and only 0.1 injury, 0.1 is healed and the other 0.15 is given
            // as extra stamina.
            if (budget > 0.0005f) who.AddExtraStamina(budget);
        }

        /// <summary>
        /// The gift of a touched wisp, by its kind: yellow stamina for everyone near, green a
        /// general heal, white a piece of luggage, blue clears the passing afflictions, red an
        /// injury, rainbow a statue's loot, pink drowsiness, fire heat. A swarm wisp gives nothing
        /// here (the swarm pays out on its own).
        /// </summary>
        internal static void Give(byte kind, Character who, Vector3 at)
        {
            // A character missing any of these parts gets no gift and no log line.
            if (who == null || who.data == null || who.refs == null || who.refs.afflictions == null) return;
            CharacterAfflictions bag = who.refs.afflictions;
            switch (kind)
            {
                case Yellow:
                    // This reaches every living character within 10 units of the wisp, not only
                    // the one who touched it. Comparing squared distances (100) avoids a square
                    // root.
                    foreach (Character one in Character.AllCharacters)
                        if (one != null && one.data != null && !one.data.dead && (one.Center - at).sqrMagnitude < StamRadius * StamRadius)
                            one.AddExtraStamina(Stamina);
                    break;
                case Green:
                    Ease(who, bag, Healing);
                    break;
                case White:
                    Drop(Luggage(), at);
                    break;
                case Blue:
                    foreach (var type in Passing)
                    {
                        // Each passing affliction is cleared by subtracting its whole current
                        // amount.
                        float had = bag.GetCurrentStatus(type);
                        if (had <= 0.0005f) continue;
                        bag.SubtractStatus(type, had, false, false);
                        FinalAscentWeatherApi.Healed(Key, type, had);
                    }
                    break;
                case Red:
                    bag.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, Injury);
                    break;
                case Rainbow:
                    Drop(Statue(), at);
                    break;
                case Pink:
                    // guess: a quarter of the Drowsy figure as drowsiness
                    bag.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.25f * Drowsy);
                    break;
                case Fire:
                    // guess: the injury's dose as heat
                    bag.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, Injury);
                    break;
            }
            // Logged for every kind, including Swarm and unknown values, for which the switch does
            // nothing.
            Plugin.Detail(Tag + " Will-o'-Wisps: gift " + kind + " to " + who.characterName + ".");
        }

        private static GameObject Luggage()
        {
            // Swap receives both the random item and its pool. If it yields null, Drop does
            // nothing.
            var pool = Cases[UnityEngine.Random.Range(0, Cases.Length)];
            return FinalAscentBallLoot.Swap(LootData.GetRandomItem(pool, false), pool);
        }

        /// <summary>
        /// Falls back to a piece of luggage when the statue pool's swap yields null.
        /// </summary>
        private static GameObject Statue()
            => FinalAscentBallLoot.Swap(LootData.GetRandomItem((SpawnPool)(1u << 17), false),
                    (SpawnPool)(1u << 17))
                ?? Luggage();

        private static void Drop(GameObject what, Vector3 where)
        {
            if (what == null) return;
            try
            {
                // Spawned over Photon by resource path, half a unit above the wisp. A failure is
                // logged as a warning and swallowed, so Give never throws from here.
                PhotonNetwork.Instantiate("0_Items/" + what.name, where + Vector3.up * 0.5f,
                    Quaternion.identity, 0);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(Tag + " Will-o'-Wisps: '" + what.name
                    + "' could not be dropped (" + ex.GetType().Name + ").");
            }
        }

        private static bool _looked;
        private static AudioClip _heard;
        internal static void Chime(Vector3 where)
        {
            // _looked is set before the lookup, so a missing clip is searched for only once and
            // every later Chime returns silently.
            if (!_looked) { _looked = true; _heard = FinalAscentLarder.Sound(Chime_); }
            var heard = _heard;
            if (heard == null) return;

            // A temporary object carries a fully 3D sound that plays at full volume within 4 units
            // and fades linearly to silence at 40.
            var host = new GameObject("FA_WispChime") { transform = { position = where } };
            var voice = host.AddComponent<AudioSource>();
            voice.clip = heard;
            voice.spatialBlend = 1f;
            voice.minDistance = 4f;
            voice.maxDistance = 40f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.outputAudioMixerGroup = FinalAscentLarder.Bus();
            voice.Play();
            // Destroyed half a second after the clip would finish.
            UnityEngine.Object.Destroy(host, heard.length + 0.5f);
        }
    }
}

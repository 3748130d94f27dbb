using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    // The rules a Cactus Ball lives by, shared by the Harmony patches in rules.cs, Hooks.cs,
    // Visuals.cs, Hazards.cs, Movement.cs and Swimming.cs: who is a ball, what it is immune to,
    // and the flags the mod raises around its own calls.
    internal static class FinalAscentBallRules
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>The game's drag values are made for its 50 Hz physics step.</summary>
        private const float GameStep = 0.02f;

        /// <summary>Raised around the mod's own stamina calls, which a ball lets through.</summary>
        internal static bool Own;
        /// <summary>Raised while a gust (storm, wind zone) shoves the ball: it is blown, not steered.</summary>
        internal static bool Gust;
        /// <summary>Raised while the glider pulls the ball: the glider may spend stamina.</summary>
        internal static bool Gliding;
        /// <summary>Counts the shield updates in progress; a glow pulse during one lights the lamp too.</summary>
        internal static int Shielding;
        /// <summary>The water zone that is updating its characters right now, or null.</summary>
        internal static WaterZone Water;

        private static readonly MethodInfo Die = AccessTools.Method(typeof(Character), "DieInstantly");

        /// <summary>The character is rolling as a ball.</summary>
        internal static bool Ball(Character who) => who != null && FinalAscentBallBody.AnyRolling && FinalAscentBallBody.IsBall(who);

        /// <summary>The character a part belongs to (items, afflictions, movement, …) is a ball.</summary>
        internal static bool Ball(Component part)
        {
            if (part == null || !FinalAscentBallBody.AnyRolling) return false;
            if (part is Character who) return Ball(who);
            Character owner = part.GetComponent<Character>() ?? part.GetComponentInParent<Character>();
            return Ball(owner);
        }

        /// <summary>Statuses a ball never takes: weight and thorns.</summary>
        internal static bool Immune(CharacterAfflictions.STATUSTYPE type) =>
            type == CharacterAfflictions.STATUSTYPE.Weight || type == CharacterAfflictions.STATUSTYPE.Thorns;

        /// <summary>The bar holds more than it can: a ball bursts instead of passing out.</summary>
        internal static bool Overfull(Character who)
        {
            CharacterAfflictions a = who != null && who.refs != null ? who.refs.afflictions : null;
            return a != null && a.statusSum > 1.001f;
        }

        /// <summary>The local ball dies at once.</summary>
        internal static void Kill(Character who)
        {
            if (who == null || !who.IsLocal || who.data == null || who.data.dead || Die == null) return;
            Plugin.Log.LogInfo(Tag + " Cactus mode: '" + who.characterName + "' burst - dead instantly.");
            Die.Invoke(who, null);
        }

        /// <summary>A drag factor made for the game's physics step, for the step running now.</summary>
        internal static float PerStep(float drag)
        {
            float step = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : GameStep;
            return Mathf.Pow(Mathf.Clamp01(drag), step / GameStep);
        }

        /// <summary>Where the lava measures a character from: a ball's middle, else its centre.</summary>
        internal static Vector3 LavaCenter(Character who)
        {
            FinalAscentBallBody ball = FinalAscentBallBody.Rolled(who);
            return ball != null ? ball.Middle : who.Center;
        }

        /// <summary>The character a thing belongs to - a ball's shell counts as its figure.</summary>
        internal static Character OwnerOf(GameObject thing)
        {
            if (thing == null) return null;
            Character who = thing.GetComponentInParent<Character>();
            if (who != null) return who;
            Collider part = thing.GetComponent<Collider>();
            return part != null && CharacterRagdoll.TryGetCharacterFromCollider(part, out who) ? who : null;
        }

        /// <summary>The character a part belongs to - a ball's shell counts as its figure.</summary>
        internal static Character OwnerOf(Component part) => part != null ? OwnerOf(part.gameObject) : null;

        /// <summary>The character's RPC methods of that name; with seconds only those taking a
        /// float 'seconds'. Missing ones are simply not in the list.</summary>
        internal static List<MethodBase> Rpcs(string name, bool seconds)
        {
            var found = new List<MethodBase>();
            foreach (MethodInfo m in typeof(Character).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (m.Name != name) continue;
                if (seconds)
                {
                    bool has = false;
                    foreach (ParameterInfo p in m.GetParameters())
                        if (p.Name == "seconds" && p.ParameterType == typeof(float)) has = true;
                    if (!has) continue;
                }
                found.Add(m);
            }
            if (found.Count == 0) Plugin.Log.LogWarning(Tag + " Cactus mode: Character." + name + " not found - not patched.");
            return found;
        }
    }
}

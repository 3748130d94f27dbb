using UnityEngine;

namespace TrueFinalAscent
{
    // Jolts that come from outside the thunder's own strikes: a supercell's arc or popped ball
    // (Zap) and the eels' shock in the flood (Paralyse, EndParalysis).
    internal sealed partial class FinalAscentThunder
    {
        /// <summary>The local climber takes a jolt: share of a bolt's injury and freeze seconds
        /// locked in place. False when it does not land (shielded, spared, fainted or dead).</summary>
        internal static bool Zap(float share, float freeze)
        {
            Character me = Character.localCharacter;
            if (me == null || me.data == null || me.data.dead || me.refs == null
                || me.data.passedOut || me.data.fullyPassedOut || Shielded(me) || FinalAscentWeatherApi.Spares(me, Key))
                return false;
            Ensure();
            float amount = share * FinalAscentWeatherApi.F(Key, "injury",
                FinalAscentWeatherApi.Relaxed(Key) ? InjuryRelaxed : FinalAscentWeatherApi.Impossible(Key) ? InjuryImpossible : Injury);
            FinalAscentWeatherApi.AddStatus(Key, me.refs.afflictions, CharacterAfflictions.STATUSTYPE.Injury, amount);
            if (freeze > 0f)
            {
                Fall(me, freeze);
                // Max keeps a longer freeze that is already running.
                _frozenUntil = Mathf.Max(_frozenUntil, Time.time + freeze);
                _frozenMega = false;
                Aftermath(false);
            }
            return true;
        }

        /// <summary>The climber is paralysed for seconds: knocked down and locked in place, without
        /// injury and without aftershocks.</summary>
        internal static void Paralyse(Character me, float seconds)
        {
            if (me == null || me.data == null || me.data.dead || me.refs == null || seconds <= 0f) return;
            Ensure();
            Fall(me, seconds);
            _frozenUntil = Mathf.Max(_frozenUntil, Time.time + seconds);
            _frozenMega = false;
        }

        /// <summary>Lifts a paralysis at once (the climber died or left the water).</summary>
        internal static void EndParalysis()
        {
            _frozenUntil = 0f;
            _frozenMega = false;
        }
    }
}

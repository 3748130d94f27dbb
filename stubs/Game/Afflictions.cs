/*
 * Gives the game's affliction kinds: an abstract Affliction holding timing fields and an owning
 * character, with a shallow MemberwiseClone copy and empty per-frame hooks, and subclasses that
 * report their kind, of which only the poison one changes a status each frame.
 */
using System.Runtime.CompilerServices;
// Stand-in of the game's afflictions (Peak.Afflictions, Assembly-CSharp), written from the mod's callers in src/.
namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        public enum AfflictionType
        {
            PoisonOverTime = 0,
            InfiniteStamina = 1,
            FasterBoi = 2,
            BingBongShield = 3,
            Invincibility = 4,
            Chaos = 5,
            Sunscreen = 6,
            ZombieBite = 7,
            Invulnerable = 8,
            SetInvulnerable = 9,
            SetInvincible = 10,
            Invisibility = 11,
            LavaResistance = 12,
            Local_SockWoolWarming = 13,
            Local_AshWarming = 14
        }

        public float totalTime;
        public float timeElapsed;
        public Character character;

        public abstract AfflictionType GetAfflictionType();

        public virtual Affliction Copy()
        {
            return (Affliction)MemberwiseClone();
        }

        public virtual void UpdateEffect()
        {
        }

        public virtual void UpdateEffectNetworked()
        {
        }
    }

    public class Affliction_PoisonOverTime : Affliction
    {
        public float delayBeforeEffect;
        public float statusPerSecond;

        public Affliction_PoisonOverTime()
        {
        }

        public Affliction_PoisonOverTime(float totalTime, float delay, float statusPerSecond)
        {
            this.totalTime = totalTime;
            delayBeforeEffect = delay;
            this.statusPerSecond = statusPerSecond;
        }

        public override AfflictionType GetAfflictionType() => AfflictionType.PoisonOverTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateEffect()
        {
            if (timeElapsed > delayBeforeEffect && character != null && character.refs != null && character.refs.afflictions != null)
            {
                character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, statusPerSecond * UnityEngine.Time.deltaTime);
            }
        }
    }

    public class Affliction_InfiniteStamina : Affliction
    {
        public float climbDelay;

        public Affliction_InfiniteStamina()
        {
        }

        public Affliction_InfiniteStamina(float totalTime)
        {
            this.totalTime = totalTime;
        }

        public override AfflictionType GetAfflictionType() => AfflictionType.InfiniteStamina;
    }

    public class Affliction_FasterBoi : Affliction
    {
        public float climbDelay;
        public float drowsyOnEnd;

        public override AfflictionType GetAfflictionType() => AfflictionType.FasterBoi;
    }

    public class Affliction_BingBongShield : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.BingBongShield;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateEffectNetworked()
        {
        }
    }

    public class Affliction_Invincibility : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Invincibility;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateEffectNetworked()
        {
        }
    }

    public class Affliction_Chaos : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Chaos;
    }

    public class Affliction_Sunscreen : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.Sunscreen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateEffectNetworked()
        {
        }
    }

    public class Affliction_ZombieBite : Affliction
    {
        public override AfflictionType GetAfflictionType() => AfflictionType.ZombieBite;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void UpdateEffect()
        {
        }
    }
}

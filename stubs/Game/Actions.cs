// Stand-in of the game's item actions Action_* (Assembly-CSharp), written from the mod's callers in src/.
using System.Collections.Generic;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using System.Runtime.CompilerServices;

public class Action_ApplyAffliction : ItemAction
{
    [SerializeReference]
    public Affliction affliction;
    [SerializeReference]
    public Affliction[] extraAfflictions;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
        Character target = character;
        if (target == null || target.refs == null || target.refs.afflictions == null) return;
        if (affliction != null) target.refs.afflictions.AddAffliction(affliction.Copy());
        if (extraAfflictions == null) return;
        foreach (Affliction extra in extraAfflictions)
        {
            if (extra != null) target.refs.afflictions.AddAffliction(extra.Copy());
        }
    }
}

public class Action_AskBingBong : ItemAction
{
    public AudioSource source;

    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
        Ask();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Ask()
    {
        if (source != null) source.Play();
    }
}

public class Action_ClearAllStatus : ItemAction
{
    public bool excludeCurse;
    public List<CharacterAfflictions.STATUSTYPE> otherExclusions = new List<CharacterAfflictions.STATUSTYPE>();

    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
        if (character == null || character.refs == null || character.refs.afflictions == null) return;
        foreach (CharacterAfflictions.STATUSTYPE kind in System.Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
        {
            if (excludeCurse && kind == CharacterAfflictions.STATUSTYPE.Curse) continue;
            if (otherExclusions != null && otherExclusions.Contains(kind)) continue;
            character.refs.afflictions.SetStatus(kind, 0f);
        }
    }
}

public class Action_GiveExtraStamina : ItemAction
{
    public float amount;

    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
        if (character != null) character.AddExtraStamina(amount);
    }
}

public class Action_InflictPoison : ItemAction
{
    public float inflictionTime;
    public float delay;
    public float poisonPerSecond;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
        if (character == null || character.refs == null || character.refs.afflictions == null) return;
        character.refs.afflictions.AddAffliction(new Affliction_PoisonOverTime(inflictionTime, delay, poisonPerSecond));
    }
}

public class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;
    public bool ifSkeleton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
        if (character == null || character.refs == null || character.refs.afflictions == null) return;
        if (ifSkeleton && !character.data.isSkeleton) return;
        if (changeAmount < 0f) character.refs.afflictions.SubtractStatus(statusType, Mathf.Abs(changeAmount));
        else character.refs.afflictions.AddStatus(statusType, changeAmount);
    }
}

public class Action_RandomMushroomEffect : ItemAction
{
    public static int[] BadEffects = new int[0];
    public int mushroomTypeIndex;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
    }
}

public class Action_RaycastDart : ItemAction
{
    public float maxDistance = 20f;
    public float dartCollisionSize = 0.25f;
    public GameObject dartVFX;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
        FireDart();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireDart()
    {
        Character character = ItemActionHolder.Of(this);
        Vector3 from = transform.position;
        Vector3 to = from + transform.forward * maxDistance;
        if (Physics.SphereCast(from, dartCollisionSize, transform.forward, out RaycastHit hit, maxDistance))
        {
            to = hit.point;
            Character hitCharacter = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
            if (hitCharacter != null && hitCharacter.refs != null && hitCharacter.refs.afflictions != null)
            {
                hitCharacter.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.1f);
            }
        }
        RPC_DartImpact(from, to);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    private void RPC_DartImpact(Vector3 origin, Vector3 endpoint)
    {
        if (dartVFX != null) Object.Instantiate<GameObject>(dartVFX, endpoint, Quaternion.identity);
    }
}

public class Action_ReduceUses : ItemAction
{
    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
    }
}

public class Action_RestoreHunger : ItemAction
{
    public float restorationAmount;

    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
        if (character == null || character.refs == null || character.refs.afflictions == null) return;
        character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, restorationAmount);
    }
}

public class Action_Spawn : ItemAction
{
    public GameObject objectToSpawn;

    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
        RPCSpawn(transform.position, transform.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    private void RPCSpawn(Vector3 position, Quaternion rotation)
    {
        if (objectToSpawn != null) Object.Instantiate<GameObject>(objectToSpawn, position, rotation);
    }
}

public class Action_WarpToBiome : ItemAction
{
    public Segment segmentToWarpTo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
    }
}

public class Action_WarpToRandomPlayer : ItemAction
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        Character character = ItemActionHolder.Of(this);
        if (character == null) return;
        foreach (Character other in Character.AllCharacters)
        {
            if (other != null && other != character && !other.data.dead)
            {
                character.WarpPlayer(other.Center, true);
                return;
            }
        }
    }
}

public class Action_Antizooka : ItemAction
{
}

public class Action_ConstructableScoutCannonScroll : ItemAction
{
}

internal static class ItemActionHolder
{
    internal static Character Of(ItemActionBase action)
    {
        return action != null && action.item != null ? action.item.holderCharacter : null;
    }
}

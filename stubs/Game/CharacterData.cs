// Stand-in of the game's CharacterData and CharacterAfflictions (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using System.Runtime.CompilerServices;

public class CharacterData : MonoBehaviourPun
{
    private Character character;
    private Character grabbingPlayer;
    private bool isInvincible;
    private int lowGravAmount;

    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool fullyConscious = true;
    public bool zombified;
    public bool isSkeleton;
    public bool isScoutmaster;
    public bool isGrounded;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isCarried;
    public bool isCrouching;
    public bool isSprinting;
    public bool isJumping;
    public bool isKicking;
    public bool isKinecmatic;
    public bool isReaching;
    public bool isInFog;
    public bool isInWater;
    public bool isStuck;
    public bool launchedByCannon;
    public bool shouldPetrify;
    public bool wearingSunscreen;

    public float currentStamina = 1f;
    public float extraStamina;
    public float staminaMod = 1f;
    public float deathTimer;
    public float fallSeconds;
    public float passOutValue;
    public float passedOutOnTheBeach;
    public float currentRagdollControll = 1f;
    public float groundedFor;
    public float lastGroundedHeight;
    public float lastBouncedTime;
    public float lastFroggedTime = -100f;
    public float myersDistance;
    public float slippy;
    public float spectateZoom = 1f;
    public float targetHeadHeight = 1.6f;
    public float targetHipHeight = 1f;
    public float timeInAntigrav;
    public float sinceClimb;
    public float sinceClimbJump;
    public float sinceGrabFriend;
    public float sinceGrounded;
    public float sinceJump;
    public float sinceStandOnPlayer;
    public float sinceStartClimb;
    public float sinceUseStamina;
    public int petrifyAmount;

    public Vector3 avarageVelocity;
    public Vector3 avarageLastFrameVelocity;
    public Vector3 climbNormal;
    public Vector3 climbPos;
    public Vector3 groundNormal = Vector3.up;
    public Vector3 groundPos;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public Vector3 lookDirection_Right = Vector3.right;
    public Vector2 lookValues;
    public Vector3 ropeClimbWorldNormal;
    public Vector3 worldMovementInput;
    public RaycastHit climbHit;

    public Character carriedPlayer;
    public Character carrier;
    public Condor carrierCondor;
    public ClimbModifierSurface climbMod;
    public ClimbHandle currentClimbHandle;
    public Item currentItem;
    public StickyItemComponent currentStickyItem;
    public Joint grabJoint;
    public Rope heldRope;
    public JungleVine heldVine;
    public Transform spawnPoint;

    public bool isClimbingAnything => isClimbing || isRopeClimbing || isVineClimbing;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPetrify(int amount)
    {
        petrifyAmount = Mathf.Clamp(amount, 0, 100);
        shouldPetrify = petrifyAmount > 0;
    }

    public void SetSkeleton(bool skeleton)
    {
        isSkeleton = skeleton;
    }
}

public class CharacterAfflictions : MonoBehaviourPun
{
    public enum STATUSTYPE
    {
        Injury = 0,
        Hunger = 1,
        Cold = 2,
        Poison = 3,
        Crab = 4,
        Curse = 5,
        Drowsy = 6,
        Weight = 7,
        Hot = 8,
        Thorns = 9,
        Spores = 10,
        Web = 11,
        Stuck = 12,
        Petrify = 13,
        Boil = 14,
        Crystalization = 15,
        Petrified = 16,
        Petrification = 17,
        FreezeTimer = 18,
        Flytrap = 19,
        Darkness = 20,
        ClimbingStamina = 21,
        Arrow = 22
    }

    public enum THORNTYPE
    {
        thorn = 0,
        lightThorn = 1
    }

    public Character character;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    private float[] currentIncrementalStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    private float[] lastAddedStatus = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    private bool m_inAirport;
    public List<Affliction> afflictionList = new List<Affliction>();
    public List<ThornOnMe> physicalThorns = new List<ThornOnMe>();
    public List<MeshRenderer> webWraps = new List<MeshRenderer>();
    public bool isStruggling;
    public float drowsyReductionPerSecond = 0.01f;
    public float hotReductionPerSecond = 0.02f;
    public float hotReductionCooldown = 2f;
    public float sunHeat;
    public SFX_Instance injuryIce;
    public SFX_Instance injuryPetrify;
    public Color colorInjury = Color.red;
    public Color colorHunger = Color.yellow;
    public Color colorCold = Color.cyan;
    public Color colorHot = Color.red;
    public Color colorPoison = Color.green;
    public Color colorCrab = Color.red;
    public Color colorCurse = Color.magenta;
    public Color colorDrowsy = Color.magenta;
    public Color colorThorns = Color.gray;
    public Color colorSpores = Color.green;
    public Color colorPetrify = Color.gray;

    public float statusSum
    {
        get
        {
            float sum = 0f;
            for (int i = 0; i < currentStatuses.Length; i++) sum += currentStatuses[i];
            return sum;
        }
    }

    public bool shouldPassOut => statusSum >= 1f;

    private void Awake()
    {
        character = GetComponent<Character>();
    }

    private void Update()
    {
        UpdateNormalStatuses();
        foreach (Affliction one in afflictionList.ToArray())
        {
            one.character = character;
            one.timeElapsed += Time.deltaTime;
            one.UpdateEffect();
            one.UpdateEffectNetworked();
            if (one.totalTime > 0f && one.timeElapsed >= one.totalTime) afflictionList.Remove(one);
        }
        if (character != null && character.data != null) character.data.wearingSunscreen = HasAfflictionType(Affliction.AfflictionType.Sunscreen, out _);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNormalStatuses()
    {
        MountainProgressHandler progress = Zorro.Core.Singleton<MountainProgressHandler>.Instance;
        bool coldNight = progress != null && progress.maxProgressPointReached < 2;
        if (coldNight && DayNightManager.instance != null && DayNightManager.instance.isDay < 0.5f && Ascents.isNightCold)
        {
            AddStatus(STATUSTYPE.Cold, 0.001f * Time.deltaTime);
        }
        if (GetCurrentStatus(STATUSTYPE.Drowsy) > 0f) SubtractStatus(STATUSTYPE.Drowsy, drowsyReductionPerSecond * Time.deltaTime, false, true);
        if (GetCurrentStatus(STATUSTYPE.Hot) > 0f && Time.time - LastAddedStatus(STATUSTYPE.Hot) > hotReductionCooldown)
        {
            SubtractStatus(STATUSTYPE.Hot, hotReductionPerSecond * Time.deltaTime, false, true);
        }
    }

    private void UpdateWeight()
    {
        SetStatus(STATUSTYPE.Weight, 0f);
    }

    public float GetCurrentStatus(STATUSTYPE statusType)
    {
        return currentStatuses[(int)statusType];
    }

    public float GetStatusCap(STATUSTYPE statusType)
    {
        return 1f;
    }

    public float LastAddedStatus(STATUSTYPE statusType)
    {
        return lastAddedStatus[(int)statusType];
    }

    public float RoundStatus(float amount)
    {
        return Mathf.Round(amount * 40f) / 40f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true, bool notify = true, bool ignoreInvincibility = false, bool ignoreSkeleton = false)
    {
        if (amount <= 0f) return false;
        if (character != null && character.statusesLocked) return false;
        int i = (int)statusType;
        currentStatuses[i] = Mathf.Clamp(currentStatuses[i] + amount, 0f, GetStatusCap(statusType));
        currentIncrementalStatuses[i] += amount;
        lastAddedStatus[i] = Time.time;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool decreasedNaturally = false)
    {
        int i = (int)statusType;
        currentStatuses[i] = Mathf.Max(0f, currentStatuses[i] - Mathf.Abs(amount));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatus = true)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp(amount, 0f, GetStatusCap(statusType));
    }

    public void ClearAllStatus(bool excludeCurse = true, bool excludeWeight = true)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
        {
            if (excludeCurse && i == (int)STATUSTYPE.Curse) continue;
            if (excludeWeight && i == (int)STATUSTYPE.Weight) continue;
            currentStatuses[i] = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSunHeat(float amount)
    {
        sunHeat += amount;
        AddStatus(STATUSTYPE.Hot, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPetrify(int petrify)
    {
        if (character != null && character.data != null) character.data.SetPetrify(character.data.petrifyAmount + petrify);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddAffliction(Affliction affliction, bool fromRPC = false)
    {
        if (affliction == null) return false;
        affliction.character = character;
        afflictionList.Add(affliction);
        return true;
    }

    public bool HasAfflictionType(Affliction.AfflictionType afflictionType, out Affliction affliction)
    {
        affliction = afflictionList.Find(a => a != null && a.GetAfflictionType() == afflictionType);
        return affliction != null;
    }

    public void RemoveAffliction(Affliction.AfflictionType afflictionType)
    {
        afflictionList.RemoveAll(a => a == null || a.GetAfflictionType() == afflictionType);
    }

    public void ClearAllAfflictions()
    {
        afflictionList.Clear();
    }

    public void ClearPoisonAfflictions()
    {
        afflictionList.RemoveAll(a => a is Affliction_PoisonOverTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddThorn(int type, ushort thornID, bool fromRPC)
    {
        AddStatus(STATUSTYPE.Thorns, 0.05f);
    }

    public void RemoveThorn(ThornOnMe thorn, bool fromRPC)
    {
        physicalThorns.Remove(thorn);
    }

    public void RemoveAllThorns()
    {
        physicalThorns.Clear();
        SetStatus(STATUSTYPE.Thorns, 0f);
    }
}

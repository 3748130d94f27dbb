// Stand-in of game types S (sound, scouts, shaky things) (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using System.Runtime.CompilerServices;

// How a sound is played.
[Serializable]
public class SFX_Settings
{
    public float volume = 1f;
    public float volume_Variation;
    public float pitch = 1f;
    public float pitch_Variation;
    public float range = 40f;
    public float spatialBlend = 1f;
    public float dopplerLevel;
    public float cooldown;
    public int maxInstances_NOT_IMPLEMENTED;
}

// A sound: clips to pick from and the settings to play them with.
public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips = new AudioClip[0];
    public SFX_Settings settings = new SFX_Settings();

    public AudioClip GetClip()
    {
        return clips != null && clips.Length > 0 ? clips[UnityEngine.Random.Range(0, clips.Length)] : null;
    }

    public void Play(Vector3 position = default, Transform followTransform = null)
    {
        if (SFX_Player.instance != null)
        {
            SFX_Player.instance.PlaySFX(this, position, followTransform, null, 1f, false);
        }
    }
}

// Plays one of its sounds once.
public class SFX_PlayOneShot : MonoBehaviour
{
    public SFX_Instance sfx;
    public SFX_Instance[] sfxs = new SFX_Instance[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayOneShot()
    {
        SFX_Instance pick = sfx != null ? sfx : (sfxs != null && sfxs.Length > 0 ? sfxs[UnityEngine.Random.Range(0, sfxs.Length)] : null);
        if (pick != null)
        {
            pick.Play(transform.position, null);
        }
    }
}

// Plays sounds at places: one audio source per sound.
public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;

    public AudioMixerGroup defaultMixerGroup;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource PlaySFX(SFX_Instance SFX, Vector3 position, Transform followTransform = null, SFX_Settings overrideSettings = null, float volumeMultiplier = 1f, bool loop = false)
    {
        if (SFX == null)
        {
            return null;
        }
        AudioClip clip = SFX.GetClip();
        if (clip == null)
        {
            return null;
        }
        SFX_Settings settings = overrideSettings ?? SFX.settings ?? new SFX_Settings();
        GameObject holder = new GameObject("SFX " + SFX.name);
        holder.transform.position = position;
        if (followTransform != null)
        {
            holder.transform.SetParent(followTransform, true);
        }
        AudioSource source = holder.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = settings.volume * volumeMultiplier;
        source.pitch = settings.pitch;
        source.spatialBlend = settings.spatialBlend;
        source.dopplerLevel = settings.dopplerLevel;
        source.loop = loop;
        source.outputAudioMixerGroup = defaultMixerGroup;
        source.Play();
        return source;
    }
}

// A scorpion mob: its sting poisons.
public class Scorpion : Mob
{
    public float poison = 0.25f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InflictAttack(Character character)
    {
        if (character != null)
        {
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, poison);
        }
    }
}

// A cannon that shoots players and items up.
public class ScoutCannon : MonoBehaviourPun
{
    public float launchForce = 50f;
    public List<Character> loadedPlayers = new List<Character>();
    public List<Item> loadedItems = new List<Item>();

    // Characters within the grab range are loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        float range = 1f;
        loadedPlayers.Clear();
        foreach (Character one in Character.AllCharacters)
        {
            if (one != null && Vector3.Distance(one.Center, transform.position) < range)
            {
                loadedPlayers.Add(one);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaunchPlayers()
    {
        float near = 0.75f;
        float up = 0.75f;
        foreach (Character one in loadedPlayers)
        {
            if (one != null && Vector3.Distance(one.Center, transform.position + transform.up * up) < near + launchForce)
            {
                one.transform.position += transform.up * up;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaunchItems()
    {
        float range = 1f;
        loadedItems.Clear();
        foreach (Item one in Item.ALL_ACTIVE_ITEMS)
        {
            if (one != null && Vector3.Distance(one.transform.position, transform.position) < range)
            {
                loadedItems.Add(one);
            }
        }
    }
}

// The fuse of a scout cannon.
public class ScoutCannonFuse : MonoBehaviour, IInteractible
{
    public ScoutCannon cannon;
    public bool lit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return !lit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        lit = true;
    }

    public void HoverEnter()
    {
    }

    public void HoverExit()
    {
    }

    public Vector3 Center()
    {
        return transform.position;
    }

    public Transform GetTransform()
    {
        return transform;
    }

    public string GetInteractionText()
    {
        return "light";
    }

    public string GetName()
    {
        return "Fuse";
    }
}

// The statue at the peak that gives a gem.
public class ScoutStatue : MonoBehaviourPun
{
    public GameObject gemPrefab;
    private bool spawnedInitialGem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnGem_Master()
    {
        if (spawnedInitialGem || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        spawnedInitialGem = true;
        if (gemPrefab != null)
        {
            PhotonNetwork.InstantiateItemRoom(gemPrefab.name, transform.position + Vector3.up, transform.rotation);
        }
    }
}

// The Scoutmaster: he picks a climber who goes too high and throws them down.
public class Scoutmaster : MonoBehaviourPun
{
    public static List<Scoutmaster> AllScoutmasters = new List<Scoutmaster>();

    public Material mat;
    public Character discovered;
    private Character _currentTarget;
    private float maxAggroHeight = 825f;
    private float attackHeightDelta = 100f;
    private float chillForSeconds;
    private bool isThrowing;
    private float sinceLookForTarget;
    private float targetForcedUntil;
    private float tpCounter;

    private Character character;

    public Character currentTarget => _currentTarget;

    private void Awake()
    {
        character = GetComponent<Character>();
        AllScoutmasters.Add(this);
    }

    // The Scoutmaster steers his own character through its input, as a player would.
    private void ResetInput()
    {
        if (character == null || character.input == null) return;
        character.input.movementInput = Vector2.zero;
        character.input.sprintIsPressed = false;
        character.input.jumpIsPressed = false;
        character.input.jumpWasPressed = false;
        character.input.useSecondaryIsPressed = false;
    }

    private void LookAt(Vector3 lookAtPos)
    {
        if (character == null || character.data == null) return;
        Vector3 direction = lookAtPos - character.Head;
        if (direction.sqrMagnitude < 0.0001f) return;
        character.data.lookDirection = direction.normalized;
        character.data.lookDirection_Flat = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
        character.data.lookDirection_Right = Vector3.Cross(Vector3.up, character.data.lookDirection_Flat);
    }

    // Faces the spot and walks forward, at the given share of full input.
    private void WalkTowards(Vector3 targetPos, float mult)
    {
        if (character == null || character.input == null) return;
        LookAt(targetPos);
        character.input.movementInput = new Vector2(0f, mult);
    }

    // Climbs toward the spot: sideways along the look's right, up or down by height.
    private void ClimbTowards(Vector3 targetPos, float mult)
    {
        if (character == null || character.input == null || character.data == null) return;
        Vector3 direction = targetPos - character.Center;
        Vector2 input = new Vector2(Vector3.Dot(direction, character.data.lookDirection_Right), direction.y);
        character.input.movementInput = input.sqrMagnitude > 0.0001f ? input.normalized * mult : Vector2.zero;
    }

    // Keeps the target held in front of him, at arm's length, and throws him.
    private void HoldPlayer()
    {
        if (character == null || _currentTarget == null || character.data == null) return;
        LookAt(_currentTarget.Head);
        _currentTarget.WarpPlayer(character.Center + character.data.lookDirection, false);
        if (!isThrowing) StartCoroutine(IThrow());
    }

    // His body walks from his input as every character's does (CharacterMovement); his secondary use grabs his target within arm's reach.
    private void LateUpdate()
    {
        if (character == null || character.input == null || character.data == null || character.data.isClimbing) return;
        if (character.input.useSecondaryIsPressed && character.data.grabJoint == null && _currentTarget != null && Vector3.Distance(character.Center, _currentTarget.Center) < 4f)
        {
            character.data.grabJoint = character.refs.hip.gameObject.AddComponent<FixedJoint>();
            character.data.grabJoint.connectedBody = _currentTarget.refs.hip.Rig;
        }
    }

    private void OnDestroy()
    {
        AllScoutmasters.Remove(this);
    }

    public static bool GetPrimaryScoutmaster(out Scoutmaster scoutmaster)
    {
        scoutmaster = AllScoutmasters.Count > 0 ? AllScoutmasters[0] : null;
        return scoutmaster != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (chillForSeconds > 0f)
        {
            chillForSeconds -= Time.deltaTime;
            return;
        }
        sinceLookForTarget += Time.deltaTime;
        if (sinceLookForTarget > 1f)
        {
            sinceLookForTarget = 0f;
            LookForTarget();
        }
        VerifyTarget();
        tpCounter += Time.deltaTime;
    }

    // The highest climber above the aggro height, when far enough above the others.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LookForTarget()
    {
        if (_currentTarget != null || Time.time < targetForcedUntil)
        {
            return;
        }
        Character best = null;
        foreach (Character one in Character.AllCharacters)
        {
            if (one == null || one.data.dead)
            {
                continue;
            }
            if (one.Center.y > maxAggroHeight && (best == null || one.Center.y > best.Center.y + attackHeightDelta))
            {
                best = one;
            }
        }
        if (best != null)
        {
            SetCurrentTarget(best, 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void VerifyTarget()
    {
        if (_currentTarget != null && (_currentTarget.data.dead || _currentTarget.Center.y < maxAggroHeight))
        {
            SetCurrentTarget(null, 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetCurrentTarget(Character setCurrentTarget, float forceForTime = 0f)
    {
        _currentTarget = setCurrentTarget;
        if (forceForTime > 0f)
        {
            targetForcedUntil = Time.time + forceForTime;
        }
    }

    [PunRPC]
    private void RPCA_SetCurrentTarget(int targetViewID, float forceForTime)
    {
        PhotonView view = targetViewID >= 0 ? PhotonView.Find(targetViewID) : null;
        SetCurrentTarget(view != null ? view.GetComponent<Character>() : null, forceForTime);
    }

    public void TeleportFarAway()
    {
        transform.position = new Vector3(0f, -10000f, 0f);
        tpCounter = 0f;
    }

    // The throw: he lets go of the target and hurts him once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator IThrow()
    {
        isThrowing = true;
        yield return new WaitForSeconds(1f);
        character.RPCA_GrabUnattach();
        Character target = _currentTarget;
        if (target != null)
        {
            target.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.3f);
        }
        isThrowing = false;
        chillForSeconds = 5f;
    }
}

// The soul pillar of the Scoutmaster: its music and stinger.
public class ScoutmasterSoulPillar : MonoBehaviour
{
    public AudioSource music;
    public float musicFadeTime = 2f;
    public AudioClip stinger;
}

// A full screen effect.
public class ScreenVFX : MonoBehaviour
{
    public Renderer renderer;
}

// What is carried from run to run of a player.
[Serializable]
public class SerializableRunBasedValues
{
    private List<ACHIEVEMENTTYPE> achievementsEarnedThisRun = new List<ACHIEVEMENTTYPE>();
}

// The game settings; the mixer they change.
public class SettingsHandler : MonoBehaviour
{
    public static AudioMixer OriginalMixer;
}

// A global shader float set from a profile.
[Serializable]
public class ShaderParameters
{
    public DayNightManager.ShaderParams parameter;
    public float paramValue;
}

// A global shader colour set from a profile.
[Serializable]
public class ShaderParametersColors
{
    public DayNightManager.ShaderParams parameter;
    public Color paramValue = Color.white;
}

// An icicle that shakes and falls when climbed.
public class ShakyIcicleIce : MonoBehaviourPun
{
    public float amount;
    public Character lastHit;
    public float shakeAt = 1f;
    private bool isShaking;
    private bool isFalling;
    private bool isFractured;
    private Rigidbody rig;

    private void Awake()
    {
        rig = GetComponent<Rigidbody>();
    }

    // Climbed long enough, it shakes, then falls.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (isFalling)
        {
            return;
        }
        isShaking = amount > 0f;
        if (amount >= shakeAt)
        {
            isFalling = true;
            if (rig != null)
            {
                rig.isKinematic = false;
            }
            return;
        }
        amount = Mathf.Max(0f, amount - Time.fixedDeltaTime * 0.5f);
    }

    // A fallen icicle breaks on what it hits.
    private void Fracture()
    {
        isFractured = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        Character character = collision.collider.GetComponentInParent<Character>();
        if (character != null)
        {
            lastHit = character;
            amount += 1f;
        }
        else if (isFalling)
        {
            Fracture();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionStay(Collision collision)
    {
        Character character = collision.collider.GetComponentInParent<Character>();
        if (character != null)
        {
            lastHit = character;
            amount += Time.fixedDeltaTime;
        }
    }
}

// A rock that shakes, then falls when climbed.
public class ShakyRock : MonoBehaviourPun
{
    public float amount;
    public Character lastHit;
    private bool isShaking;
    private bool isFalling;
    private bool isFinished;
    private Rigidbody rig;

    private void Awake()
    {
        rig = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (isFalling && !isFinished && rig != null)
        {
            rig.AddForce(Vector3.down * 10f, ForceMode.Acceleration);
        }
    }

    private IEnumerator RockShake()
    {
        isShaking = true;
        float t = 0f;
        while (t < 1f)
        {
            t += Time.deltaTime;
            if (rig != null)
            {
                rig.AddForce(UnityEngine.Random.insideUnitSphere, ForceMode.Impulse);
            }
            yield return null;
        }
        isShaking = false;
        isFalling = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        Character character = collision.collider.GetComponentInParent<Character>();
        if (character != null)
        {
            lastHit = character;
            amount += 1f;
            if (!isShaking && !isFalling)
            {
                StartCoroutine(RockShake());
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionStay(Collision collision)
    {
        Character character = collision.collider.GetComponentInParent<Character>();
        if (character != null)
        {
            lastHit = character;
            amount += Time.fixedDeltaTime;
        }
    }
}

// A shelf mushroom that breaks when stood on.
public class ShelfShroom : MonoBehaviourPun
{
    public bool broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Break()
    {
        broken = true;
        gameObject.SetActive(false);
    }
}

// Draws grass and flowers from pools of instances.
public class SimpleDrawMesh : MonoBehaviour
{
    public float cullDistance = 100f;
    public DrawPool[] drawPools = new DrawPool[0];

    public void GatherPools()
    {
        drawPools = GetComponentsInChildren<DrawPool>(true);
    }
}

// A skeleton left where a scout died.
public class Skelleton : MonoBehaviour
{
    public Transform hip;
    public Character character;

    public void SetCharacter(Character target)
    {
        character = target;
    }

    // Lays the skeleton where the target died.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSkelly(Character target)
    {
        if (target == null)
        {
            return;
        }
        transform.position = target.Center;
        SetCharacter(target);
    }
}

// A jellyfish that makes the one who steps on it slip.
public class SlipperyJellyfish : MonoBehaviourPun
{
    public SFX_Instance[] slipSFX = new SFX_Instance[0];
    public int lastTarget = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        Character character = other.GetComponentInParent<Character>();
        if (character != null && character.IsLocal)
        {
            Trigger(character.photonView.ViewID);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void Trigger(int targetID)
    {
        lastTarget = targetID;
    }
}

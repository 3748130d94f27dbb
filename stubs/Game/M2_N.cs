// Stand-in of game types M..N (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using System.Runtime.CompilerServices;

// Something that reacts when a character bounces off it.
public interface ICollisionModifierEvent
{
    void OnBouncedCharacter(Character character);
}

// The checkpoints up the mountain and the titles shown there.
public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    [Serializable]
    public class ProgressPoint
    {
        public Transform transform;
        public string title;
        public AudioClip clip;
        public ACHIEVEMENTTYPE achievement;
        public Biome.BiomeType biome;
        public bool Reached;

        public string localizedTitle
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => LocalizedText.GetText(title, true);
        }
    }

    public ProgressPoint[] progressPoints = new ProgressPoint[0];
    private bool _isInitialized;

    public int maxProgressPointReached { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitProgressPoints()
    {
        _isInitialized = true;
        maxProgressPointReached = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!_isInitialized)
        {
            InitProgressPoints();
        }
        for (int i = 0; i < progressPoints.Length; i++)
        {
            ProgressPoint point = progressPoints[i];
            if (point != null && !point.Reached && CheckReached(point))
            {
                TriggerReached(point, true);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckReached(ProgressPoint point)
    {
        Character local = Character.localCharacter;
        return local != null && point.transform != null && local.Center.y >= point.transform.position.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerReached(ProgressPoint progressPoint, bool playSound)
    {
        progressPoint.Reached = true;
        int index = Array.IndexOf(progressPoints, progressPoint);
        if (index > maxProgressPointReached)
        {
            maxProgressPointReached = index;
        }
    }

    public bool IsAtPeak(Vector3 position)
    {
        return progressPoints.Length > 0 && progressPoints[progressPoints.Length - 1].transform != null
            && position.y >= progressPoints[progressPoints.Length - 1].transform.position.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSegmentComplete(int segment)
    {
        if (segment > maxProgressPointReached)
        {
            maxProgressPointReached = segment;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JumpToSegment(int segment)
    {
        maxProgressPointReached = segment;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DisplaySegmentTitleAfterDelay(int segment)
    {
        yield return new WaitForSeconds(1f);
        if (segment >= 0 && segment < progressPoints.Length && progressPoints[segment] != null)
        {
            progressPoints[segment].Reached = true;
        }
    }
}

// Lava that scrolls along (the kiln's flow).
public class MovingLava : MonoBehaviour
{
    public float speed = 1f;
    public float offset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        offset += speed * Time.deltaTime;
    }
}

// Ground points for a prop that stands on several feet.
public class MultipleGroundPoints : MonoBehaviour
{
    public float checkRange = 2f;
    public float checkHeight = 2f;
    public float embedCheck = 0.1f;
    public float maxAngle = 45f;
    public HelperFunctions.LayerType layerType = HelperFunctions.LayerType.TerrainMap;
}

// Counts the bounces for the mushroom badge.
public class MushroomBounceBadgeTracker : MonoBehaviour, ICollisionModifierEvent
{
    public int bounces;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBouncedCharacter(Character character)
    {
        if (character != null && character.IsLocal)
        {
            bounces++;
        }
    }
}

// The effects of eating a mushroom.
public class MushroomManager : MonoBehaviour
{
    public static MushroomManager instance;

    public int[] mushroomEffects = new int[0];
    public int[] mushroomStamAmt = new int[0];

    public void Awake()
    {
        instance = this;
    }
}

// A zombie scout that chases and bites.
public class MushroomZombie : MonoBehaviourPun
{
    public enum State
    {
        Idle,
        WakingUp,
        StandingUp,
        Chasing,
        ReturnFromChase,
        Chained,
        Held,
        Helped,
        Dead,
        rotsAway,
    }

    public State _currentState;
    public Character currentTarget;
    private Character spawnedFromCharacter;
    public GameObject biteColliderObject;
    public SFX_Instance[] biteSFX = new SFX_Instance[0];
    public SFX_Instance gruntSFX;
    public Texture2D zombieEyeTexture;
    public float initialWakeUpTime = 2f;
    public float lifetime = 120f;
    public bool visible = true;
    public float timeAlive;
    public int lastSfx = -1;

    public State currentState
    {
        get { return _currentState; }
        set { _currentState = value; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        timeAlive = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        timeAlive += Time.deltaTime;
        if (currentState == State.Dead)
        {
            return;
        }
        TryLookForTarget();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryLookForTarget()
    {
        if (currentTarget != null && !TargetIsValid(currentTarget))
        {
            SetCurrentTarget(null, 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetIsValid(Character target)
    {
        return target != null && !target.data.dead;
    }

    private void SetCurrentTarget(Character target, float delay)
    {
        currentTarget = target;
        if (target != null)
        {
            currentState = State.Chasing;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    private void RPC_PlaySFX(int index)
    {
        lastSfx = index;
    }

    [PunRPC]
    private void RPC_SyncState(int state, bool visible, float lifetime, bool force)
    {
        currentState = (State)state;
        this.visible = visible;
        this.lifetime = lifetime;
    }

    public bool ReadyToDisable()
    {
        return timeAlive >= lifetime || currentState == State.Dead;
    }

    public void DestroyZombie()
    {
        currentState = State.Dead;
        PhotonNetwork.Destroy(gameObject);
    }
}

// The bite trigger of a zombie.
public class MushroomZombieBiteCollider : MonoBehaviour
{
    public MushroomZombie parentZombie;
    public Character lastBitten;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        Character victim = other != null ? other.GetComponentInParent<Character>() : null;
        if (victim != null && parentZombie != null)
        {
            lastBitten = victim;
        }
    }
}

// Spawns a zombie, or culls itself at random.
public class MushroomZombieSpawner : MonoBehaviour
{
    private bool cullRandomly;
    public GameObject zombiePrefab;
    public bool spawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (cullRandomly && UnityEngine.Random.value < 0.5f)
        {
            gameObject.SetActive(false);
            return;
        }
        spawned = zombiePrefab != null;
    }
}

// The music of the Myres biome.
public class MyresAmbience : MonoBehaviour
{
    public AudioSource fearMusic;
}

// The connection state machine of the game.
public static class NetworkConnector
{
    public static Type CurrentConnectionState;

    public static void ChangeConnectionState<T>() where T : new()
    {
        CurrentConnectionState = typeof(T);
    }
}

// The state after being kicked from a lobby.
public class KickedState
{
}

// Spawns networked objects (tumbleweeds...) over time.
public class NetworkedObjectSpawner : MonoBehaviourPun
{
    public GameObject objToSpawn;
    public float spawnRate = 10f;
    private float counter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!PhotonNetwork.IsMasterClient || objToSpawn == null)
        {
            return;
        }
        counter += Time.deltaTime;
        if (counter >= spawnRate)
        {
            counter = 0f;
            PhotonNetwork.InstantiateRoomObject(objToSpawn.name, transform.position, transform.rotation);
        }
    }
}

// The level index of the next daily map.
public class NextLevelService
{
    public static int debugLevelIndexOffset;

    public bool HasReceivedLevelIndex;
    public int NextLevelIndex = -1;

    public int NextLevelIndexOrFallback => HasReceivedLevelIndex ? NextLevelIndex : 0;
}

// Click and hover sounds of a button.
public class NicksButtonSFX : MonoBehaviour
{
    public SFX_Instance sfxClick;
    public SFX_Instance sfxHover;
}

// Unparents its object on start.
public class NoParent : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        transform.SetParent(null, true);
    }
}

namespace Peak
{
    // A saw blade running along its path.
    public class MovingSawBlade : MonoBehaviour
    {
        public float pathLength = 10f;
        public float speed = 1f;
        private float randomOffset;
        private UnityEngine.Splines.SplineAnimate Animate;
        public float travelled;

        private void Start()
        {
            randomOffset = UnityEngine.Random.value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            travelled += speed * Time.deltaTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTriggerStay(Collider other)
        {
        }
    }
}

namespace Peak.Network
{
    // Room set-up helpers.
    public static class NetworkingUtilities
    {
        public static bool EnteringRoom;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RoomOptions HostRoomOptions()
        {
            return new RoomOptions { MaxPlayers = 4, IsVisible = false, IsOpen = true };
        }
    }
}

namespace Peak.Network.NetCode
{
    // The local player's session in the room.
    public static class Session
    {
        public static int SeatNumber;
    }
}

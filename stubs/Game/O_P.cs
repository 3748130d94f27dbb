// Stand-in of game types O..P (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Zorro.Core;
using System.Runtime.CompilerServices;

// The fog sphere that closes in on the climbers, one origin per segment.
public class OrbFogHandler : Singleton<OrbFogHandler>
{
    public static bool IsFoggingCurrentSegment;

    public float speed = 0.3f;
    public int currentID;
    public float currentSize = 1000f;
    public float currentStartHeight;
    public float currentStartForward;
    public float currentWaitTime;
    public float maxWaitTime = 500f;
    public AnimationCurve fogRevealCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public bool hasArrived;
    public bool isMoving;
    public bool PlayersAreResting;
    private FogSphereOrigin[] origins = new FogSphereOrigin[0];
    private FogSphere sphere;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitNewSphere(FogSphereOrigin newOrigin)
    {
        if (newOrigin != null)
        {
            currentStartHeight = newOrigin.transform.position.y;
            currentStartForward = newOrigin.transform.position.z;
        }
        hasArrived = false;
        isMoving = false;
        currentWaitTime = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFogOrigin(int id)
    {
        currentID = id;
        if (id >= 0 && id < origins.Length)
        {
            InitNewSphere(origins[id]);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    public void StartMovingRPC()
    {
        isMoving = true;
        IsFoggingCurrentSegment = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (isMoving)
        {
            Move();
        }
        else if (!hasArrived)
        {
            WaitToMove();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WaitToMove()
    {
        if (PlayersAreResting)
        {
            return;
        }
        currentWaitTime += Time.deltaTime;
        if (currentWaitTime >= maxWaitTime)
        {
            StartMovingRPC();
        }
    }

    // The sphere shrinks by its speed each frame until it is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Move()
    {
        currentSize -= this.speed * Time.deltaTime;
        if (currentSize <= 0f)
        {
            currentSize = 0f;
            isMoving = false;
            hasArrived = true;
            IsFoggingCurrentSegment = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator WaitForFogCatchUp()
    {
        while (isMoving && !hasArrived)
        {
            yield return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator WaitForReveal()
    {
        float t = 0f;
        while (t < 1f)
        {
            t += Time.deltaTime;
            yield return null;
        }
    }
}

// A parasol item: it slows the fall while open; its use opens it, and the next folds it.
public class Parasol : ItemComponent
{
    public bool isOpen;

    public void OnPrimaryFinishedCast()
    {
        isOpen = !isOpen;
    }
}

// Switches particle systems off when far from the camera.
public class ParticleCuller : MonoBehaviour
{
    public ParticleSystem[] systems = new ParticleSystem[0];
}

// A cosmetic button on the passport.
public class PassportButton : MonoBehaviour
{
    public Image icon;
    public CustomizationOption currentOption;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetButton(CustomizationOption option, int index)
    {
        currentOption = option;
    }
}

// The badge page of the pause menu.
public class PauseBadgesMenu : MonoBehaviour
{
    public AscentData ascentData;
    public Image badgeSashImage;
    public Image galaxySash;
    public TextMeshProUGUI peaksSummitedText;
    public TextMeshProUGUI scoutTitleText;
}

public class PauseMenuAccoladesPage : MonoBehaviour
{
    public Button backButton;
    public bool started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        started = true;
    }
}

public class PauseMenuHandler : MonoBehaviour
{
    public bool shown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        shown = true;
    }
}

// The summit and its end cutscenes.
public class PeakHandler : Singleton<PeakHandler>
{
    public GameObject peakSequence;
    public GameObject endCutscene;
    public GameObject endCutsceneFinal;
    public GameObject endCutsceneFinalSpecialDay;
    public GameObject[] enableOnEndCutsceneFinal = new GameObject[0];
    public GameObject scoutmaster;
    public GameObject flareBox;
    public bool isPlayingCinematic;
}

// What a player picked for their look.
[Serializable]
public class PersistentPlayerData
{
}

// The ghost of a dead player, following a living one.
public class PlayerGhost : MonoBehaviourPun
{
    public Character m_owner;
    public Character m_target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_target != null)
        {
            transform.position = m_target.Center;
        }
    }
}

// Notes who enters and leaves the room.
public class PlayerConnectionLog : MonoBehaviourPunCallbacks
{
    public List<string> lines = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        lines.Add((newPlayer != null ? newPlayer.NickName : "?") + " joined");
    }
}

// The scout shown on the passport.
public class PlayerCustomizationDummy : MonoBehaviour
{
    public CustomizationRefs refs;
    public int colorIndex;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerColor(int index)
    {
        colorIndex = index;
    }
}

// Every player character of the room (the live characters but the bots), by actor.
public static class PlayerHandler
{
    private static List<Character> s_CharacterCache = new List<Character>();
    private static int s_FrameCharactersLastCached = -1;

    public static event Action<Character> CharacterRegistered;

    // Called when a character comes alive (Character.Awake), so the listeners hear of it.
    public static void RegisterCharacter(Character character)
    {
        s_FrameCharactersLastCached = -1;
        CharacterRegistered?.Invoke(character);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<Character> GetAllPlayerCharacters()
    {
        if (s_FrameCharactersLastCached != Time.frameCount)
        {
            s_CharacterCache = new List<Character>();
            foreach (Character one in Character.AllCharacters)
            {
                if (one != null && !one.isBot)
                {
                    s_CharacterCache.Add(one);
                }
            }
            s_FrameCharactersLastCached = Time.frameCount;
        }
        return s_CharacterCache;
    }

    private static int ActorOf(Character character)
    {
        return character.photonView != null && character.photonView.Owner != null ? character.photonView.Owner.ActorNumber : -1;
    }

    // The game's player object (inventory) of an actor.
    public static global::Player GetPlayer(int actorNumber)
    {
        foreach (global::Player one in UnityEngine.Object.FindObjectsByType<global::Player>(FindObjectsSortMode.None))
        {
            if (one != null && one.photonView != null && one.photonView.Owner != null && one.photonView.Owner.ActorNumber == actorNumber)
            {
                return one;
            }
        }
        return null;
    }

    public static Character GetPlayerCharacter(Photon.Realtime.Player player)
    {
        Character found;
        return player != null && TryGetCharacter(player.ActorNumber, out found) ? found : null;
    }

    public static bool TryGetCharacter(int actorNumber, out Character character)
    {
        foreach (Character one in Character.AllCharacters)
        {
            if (one != null && ActorOf(one) == actorNumber)
            {
                character = one;
                return true;
            }
        }
        character = null;
        return false;
    }

    // The actors the master removed from the room.
    public static HashSet<int> kickedActors = new HashSet<int>();

    public static void Kick(int actorNumber)
    {
        if (PhotonNetwork.IsMasterClient)
        {
            kickedActors.Add(actorNumber);
        }
    }
}

// A zone that moves the players standing in it.
public class PlayerMoveZone : MonoBehaviour
{
    public Bounds zoneBounds = new Bounds(Vector3.zero, Vector3.one * 10f);
}

// The name tag over a player.
public class PlayerName : MonoBehaviour
{
    public CharacterInteractible characterInteractable;
    public TextMeshProUGUI text;
}

// Sets the global shader values of the local player.
public class PlayerShaderParams : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Character local = Character.localCharacter;
        if (local != null)
        {
            Shader.SetGlobalVector("_PlayerPos", local.Center);
        }
    }
}

// Particles that follow the players while they are in its bounds.
public class PlayerTrackParticles : MonoBehaviour
{
    public Bounds bounds;
    public bool inBounds;
    public ParticleSystem fx;
    public bool z;
}

// The post-processing volume of the scene.
public class PostHandler : MonoBehaviour
{
    public Volume volume;
}

namespace Peak
{
    // A scout turned to stone: it can be broken.
    public class PetrifiedScout : MonoBehaviourPun
    {
        public SFX_Instance breakSFX;
        public bool broken;
        public int characterID = -1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        [PunRPC]
        public void RPC_SpawnPetrifiedScout(int characterID)
        {
            this.characterID = characterID;
        }

        public void Break()
        {
            broken = true;
        }
    }
}

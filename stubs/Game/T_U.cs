// Stand-in of game types T..U (Assembly-CSharp), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Core;
using System.Runtime.CompilerServices;

// The fog look of a title text.
public class TextFogEffect : MonoBehaviour
{
    /// <summary>
    /// Most types here only hold fields that a callback sets. For its first 60 seconds, a Tornado
    /// sends a capture RPC each physics step for any character within a quarter of its range that
    /// is neither caught nor ignored. It carries caught ones round a spot 10 units above it, and
    /// once one is dead or farther than range from that spot, a throw RPC moves it to the ignored
    /// list. TimeEvent and TornadoSpawner count frame time and reset on reaching their period, and
    /// the spawner does so only on the master client. TowerStacker destroys its last stack, then
    /// places up to stackHeight random parts offset apart along direction, one per frame.
    /// </summary>
    public Gradient colorGradient = new Gradient();
}

// The umami look of a title text.
public class TextUmamiEffect : MonoBehaviour
{
    public Gradient colorGradient = new Gradient();
}

// A material theme picked by rarity.
[Serializable]
public class ThemeWithRarity
{
    public Material[] mats = new Material[0];
    public float rarity = 1f;
}

// A thorn or arrow stuck in a character.
public class ThornOnMe : MonoBehaviour
{
    public bool isArrow;
    public bool isThorn = true;
    public bool stuckIn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPulledOut()
    {
        stuckIn = false;
    }
}

// A trigger that makes a character tick (the bug biting).
public class TickTrigger : MonoBehaviour
{
    public Character lastEntered;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        lastEntered = other.GetComponentInParent<Character>();
    }
}

// A balloon tied to a character, pulling up.
public class TiedBalloon : MonoBehaviourPun
{
    public Transform anchor;
    public float floatForce = 10f;
    public bool popped;

    public void Pop()
    {
        popped = true;
        PhotonNetwork.Destroy(gameObject);
    }
}

// Raises an event at a rate.
public class TimeEvent : MonoBehaviour
{
    public float rate = 1f;
    public int fired;
    private float counter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        counter += Time.deltaTime;
        if (rate > 0f && counter >= rate)
        {
            counter = 0f;
            fired++;
        }
    }
}

// A tornado that catches characters, spins them and throws them.
public class Tornado : MonoBehaviourPun
{
    public float range = 20f;
    public Animator tornadoSFX;
    private PhotonView view;
    private float lifeTime = 60f;
    private bool dying;
    private Vector3 tornadoPos;
    private List<Character> caughtCharacters = new List<Character>();
    private List<Character> ignoredCharacters = new List<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        view = GetComponent<PhotonView>();
        tornadoPos = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        lifeTime -= Time.deltaTime;
        if (lifeTime <= 0f)
        {
            dying = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (dying)
        {
            return;
        }
        tornadoPos = transform.position;
        AttractCharacters();
        CapturedCharacter();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AttractCharacters()
    {
        foreach (Character one in Character.AllCharacters)
        {
            if (one == null || ignoredCharacters.Contains(one) || caughtCharacters.Contains(one))
            {
                continue;
            }
            if (Vector3.Distance(one.Center, tornadoPos) < range * 0.25f && view != null)
            {
                view.RPC("RPCA_CaptureCharacter", RpcTarget.All, one.photonView.ViewID);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CapturedCharacter()
    {
        for (int i = caughtCharacters.Count - 1; i >= 0; i--)
        {
            Character one = caughtCharacters[i];
            if (one == null)
            {
                caughtCharacters.RemoveAt(i);
                continue;
            }
            Vector3 orbitSpot = tornadoPos + Vector3.up * 10f;
            if (LetTargetGo(one, orbitSpot) && view != null)
            {
                view.RPC("RPCA_ThrowPlayer", RpcTarget.All, one.photonView.ViewID);
            }
            else
            {
                Carry(one, orbitSpot);
            }
        }
    }

    // The pull on a caught body: each physics step its parts take the speed that brings it, along with the tornado, half a
    // turn a second round the orbit spot and a quarter of the range a second up.
    private void Carry(Character target, Vector3 orbitSpot)
    {
        Vector3 off = target.Center - orbitSpot;
        off.y = 0f;
        Vector3 next = orbitSpot + Quaternion.Euler(0f, 180f * Time.fixedDeltaTime, 0f) * off;
        next.y = target.Center.y + range * 0.25f * Time.fixedDeltaTime;
        foreach (Bodypart part in target.refs.ragdoll.partList)
        {
            if (part != null && part.Rig != null) part.Rig.linearVelocity = (next - target.Center) / Time.fixedDeltaTime;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool LetTargetGo(Character target, Vector3 orbitSpot)
    {
        return target.data.dead || Vector3.Distance(target.Center, orbitSpot) > range;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    private void RPCA_CaptureCharacter(int targetViewID)
    {
        PhotonView target = PhotonView.Find(targetViewID);
        Character character = target != null ? target.GetComponent<Character>() : null;
        if (character != null && !caughtCharacters.Contains(character))
        {
            caughtCharacters.Add(character);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    [PunRPC]
    private void RPCA_ThrowPlayer(int targetView)
    {
        PhotonView target = PhotonView.Find(targetView);
        Character character = target != null ? target.GetComponent<Character>() : null;
        if (character != null)
        {
            caughtCharacters.Remove(character);
            ignoredCharacters.Add(character);
        }
    }
}

// Spawns tornados over time.
public class TornadoSpawner : MonoBehaviour
{
    public GameObject tornadoPrefab;
    public float spawnRate = 60f;
    private float counter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        counter += Time.deltaTime;
        if (counter >= spawnRate && tornadoPrefab != null && PhotonNetwork.IsMasterClient)
        {
            counter = 0f;
            PhotonNetwork.InstantiateRoomObject(tornadoPrefab.name, transform.position, transform.rotation);
        }
    }
}

// Follows a networked object (an item's effects following the item).
public class TrackNetworkedObject : MonoBehaviour
{
    public TrackableNetworkObject trackedObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (trackedObject != null)
        {
            transform.position = trackedObject.transform.position;
        }
    }
}

// An item part that others can follow.
public class TrackableNetworkObject : ItemComponent
{
}

// A suitcase that plays a trick.
public class TrickLuggage : MonoBehaviour
{
    public AudioSource loopSFX;
    public bool shown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        shown = true;
    }
}

// Raises its event when a character enters it: the spawners beside it spawn what they hold.
public class TriggerEvent : MonoBehaviour
{
    public bool triggered;
    public Character enteredBy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        Character character = other.GetComponentInParent<Character>();
        if (character != null)
        {
            enteredBy = character;
            TriggerEntered();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TriggerEntered()
    {
        Trigger();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Trigger()
    {
        triggered = true;
        foreach (SpawnGameObject spawner in GetComponents<SpawnGameObject>())
        {
            spawner.Spawn();
        }
    }
}

// A tumbleweed rolling with the wind, knocking back who it hits.
public class TumbleWeed : MonoBehaviour
{
    public float powerMultiplier = 0.1f;
    public bool testFullPower;
    private Rigidbody rig;
    private PhotonView photonView;
    private float originalScale = 1f;
    private List<Character> ignored = new List<Character>();
    public Character lastHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        rig = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
        originalScale = transform.localScale.x;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (rig != null && photonView != null && photonView.IsMine)
        {
            rig.AddForce(Vector3.forward, ForceMode.Acceleration);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        Character character = collision.collider.GetComponentInParent<Character>();
        if (character == null || ignored.Contains(character))
        {
            return;
        }
        ignored.Add(character);
        lastHit = character;
    }
}

// The confirm and cancel presses of the menus.
public class UIInputHandler : Singleton<UIInputHandler>
{
    public bool confirmWasPressed;
    public bool cancelWasPressed;

    public static void SetSelectedObject(GameObject selected)
    {
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(selected);
        }
    }
}

// The name tags over the players.
public class UIPlayerNames : MonoBehaviour
{
    public PlayerName[] playerNameText = new PlayerName[0];

    // Each frame a row follows each other player's character, its name over the character.
    private void Update()
    {
        int row = 0;
        foreach (Character one in Character.AllCharacters)
        {
            if (one == null || one.IsLocal || !one.IsPlayerControlled || row >= playerNameText.Length) continue;
            playerNameText[row].characterInteractable = one.refs.interactible;
            Vector3 eye = MainCamera.instance != null ? MainCamera.instance.transform.position : one.Center;
            UpdateName(row++, one.Center + Vector3.up, true, Vector3.Distance(eye, one.Center));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateName(int index, Vector3 position, bool visible, float distance)
    {
        if (index < 0 || index >= playerNameText.Length || playerNameText[index] == null)
        {
            return;
        }
        playerNameText[index].gameObject.SetActive(visible);
        playerNameText[index].transform.position = position;
        if (visible && playerNameText[index].characterInteractable != null)
        {
            playerNameText[index].text.text = playerNameText[index].characterInteractable.GetName();
        }
    }
}

// The ring that fills while an item is used.
public class UI_UseItemProgress : MonoBehaviour
{
    public Image fill;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateFillAmount()
    {
        Character local = Character.localCharacter;
        Item held = local != null ? local.data.currentItem : null;
        if (fill == null || held == null)
        {
            return false;
        }
        fill.fillAmount = held.progress;
        return held.progress > 0f;
    }
}

namespace Peak
{
    // Stacks tower parts up to a height.
    public class TowerStacker : LevelGenStep
    {
        public List<GameObject> parts = new List<GameObject>();
        public List<GameObject> stack = new List<GameObject>();
        public int stackHeight = 5;
        public float offset = 10f;
        public Vector3 direction = Vector3.up;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator Execute()
        {
            delete();
            for (int floor = 0; floor < stackHeight && parts.Count > 0; floor++)
            {
                GameObject part = parts[UnityEngine.Random.Range(0, parts.Count)];
                if (part != null)
                {
                    GameObject placed = UnityEngine.Object.Instantiate(part, transform);
                    placed.transform.position = transform.position + direction * offset * floor;
                    stack.Add(placed);
                }
                yield return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void delete()
        {
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                if (stack[i] != null)
                {
                    UnityEngine.Object.DestroyImmediate(stack[i]);
                }
            }
            stack.Clear();
        }
    }
}

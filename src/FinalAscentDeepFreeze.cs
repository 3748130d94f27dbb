/*
 * Shatters small generated-level props on a kick and relays frozen and shattered figures, all
 * through one Photon event. A persistent runner ticks the prop, statue and hint logic every frame.
 * It clears the prop and statue state whenever the active scene handle changes. Send raises the
 * event to the other players and also applies it locally through the same Receive path, so the
 * sender and every receiver run the same handling. For props, a kick raycasts from the camera,
 * judges the hit prop once and caches that verdict, and the host writes shattered positions into a
 * room property that each client rereads every two seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    // Deep Freeze's runner and its network channel. The runner ticks the props, the
    // statues and the hint every frame and forgets them when the scene changes; one
    // event code carries shattered props and frozen/shattered figures to the others.
    internal sealed class FinalAscentDeepFreezeDriver : MonoBehaviour
    {
        internal const string Tag = "[FinalAscent] Deep Freeze:";
        internal const byte EventCode = 152;
        private const int Magic = 0x44465A31;             // "DFZ1"
        internal const byte KindProp = 0, KindFreeze = 1, KindBreak = 2;

        private static FinalAscentDeepFreezeDriver _instance;
        private int _scene;

        internal static void Install()
        {
            // A second call returns here before it can create another runner or register a second
            // listener, which would apply every remote event twice.
            if (_instance != null) return;
            GameObject go = new GameObject("FA_DeepFreeze");
            // The runner survives scene loads so its own Update can notice the scene change and
            // clear the per-scene state.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentDeepFreezeDriver>();
            // Seeding with the current handle keeps the first Update from treating the starting
            // scene as a change.
            _instance._scene = SceneManager.GetActiveScene().handle;
            PhotonNetwork.AddCallbackTarget(new Ear());
        }

        private void Update()
        {
            int scene = SceneManager.GetActiveScene().handle;
            // Cached verdicts, wanted positions and statues hold Transforms and Characters of the
            // old scene, so they are dropped as soon as a different scene handle is active.
            if (scene != _scene) { _scene = scene; FinalAscentDeepFreezeProps.Forget(); FinalAscentDeepFreezeStatue.Forget(); }
            FinalAscentDeepFreezeProps.Tick();
            FinalAscentDeepFreezeStatue.Tick();
            FinalAscentDeepFreezeHint.Tick();
        }

        internal static void Send(byte kind, float[] data, int id)
        {
            if (PhotonNetwork.InRoom)
            {
                // The payload is exactly four elements: the magic int, the kind byte, the float
                // data and the view id. Ear drops anything of a different shape. Null data is sent
                // as an empty array so the receivers' type checks still pass.
                PhotonNetwork.RaiseEvent(EventCode, new object[] { Magic, kind, data ?? new float[0], id },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            // The local copy runs whether or not a room is joined. Offline the sender is -1 and
            // mine is true, so Receive's ownership check does not apply.
            Receive(kind, data ?? new float[0], id, PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : -1, mine: true);
        }

        // A prop event carries the prop's position and its bounds' center; another
        // player's prop is only shattered here while Deep Freeze is on. A figure event
        // is only taken from the player who owns that figure.
        private static void Receive(byte kind, float[] data, int id, int sender, bool mine)
        {
            // Any exception from a malformed event is logged with its kind and swallowed, so a bad
            // event cannot escape into Update or the Photon callback.
            try
            {
                // Fewer than six floats makes a prop event do nothing. This is also the case for
                // another player's prop event while Deep is off locally.
                if (kind == KindProp && data.Length >= 6
                    && (mine || FinalAscentShockFrost.Deep))
                {
                    FinalAscentDeepFreezeProps.Shattered(new Vector3(data[0], data[1], data[2]), new Vector3(data[3], data[4], data[5]), mine);
                }
                else if (kind == KindFreeze || kind == KindBreak)
                {
                    PhotonView view = PhotonView.Find(id);
                    Character who = view != null ? view.GetComponent<Character>() : null;
                    // Offline, or for our own send, any character found is accepted. In a room, a
                    // remote figure event whose sender is not the view's owner is dropped.
                    if (who == null || (PhotonNetwork.InRoom && !mine && view.OwnerActorNr != sender)) return;
                    // A break uses the sent position when at least three floats arrived, otherwise
                    // the figure's current center.
                    if (kind == KindFreeze) FinalAscentDeepFreezeStatue.Froze(who, id);
                    else FinalAscentDeepFreezeStatue.Broke(who, id, data.Length >= 3 ? new Vector3(data[0], data[1], data[2]) : who.Center);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} event {kind} failed: {e.Message}"); }
        }

        /// <summary>
        /// Registered once by Install as the listener for remote events; Photon does not deliver
        /// our own ReceiverGroup.Others sends back here.
        /// </summary>
        private sealed class Ear : IOnEventCallback
        {
            public void OnEvent(EventData photonEvent)
            {
                // Each element's runtime type is checked. A payload where, for example, the id
                // arrives as a long instead of an int is ignored silently.
                if (photonEvent.Code != EventCode || !(photonEvent.CustomData is object[] d) || d.Length != 4
                    || !(d[0] is int magic) || magic != Magic || !(d[1] is byte kind)
                    || !(d[2] is float[] data) || !(d[3] is int id)) return;
                // mine is false, so prop events depend on the local Deep flag and figure events on
                // the sender owning the view.
                FinalAscentDeepFreezeDriver.Receive(kind, data, id, photonEvent.Sender, mine: false);
            }
        }
    }

    // Frozen furniture that a kick shatters. A prop is a direct child of a level
    // generation step, small enough and carrying nothing the run needs. The host keeps
    // the shattered positions in a room property so every player hides them too.
    internal static class FinalAscentDeepFreezeProps
    {
        private const string Tag = "[FinalAscent] Deep Freeze:";
        /// <summary>
        /// Room custom property under which the host stores the shattered root positions as text.
        /// </summary>
        internal const string RoomKey = "APXEQGP";
        private const float ReachMeters = 2.6f;    // break what is close to you
        private const float RayMeters = 6f;
        private const float HugeMeters = 4.5f;     // anything larger never breaks
        /// <summary>
        /// Passed to the overlap query as it stands, without the Units conversion the other
        /// distances get.
        /// </summary>
        private const float FindRadius = 1.2f;
        /// <summary>
        /// Positions within 0.05 units count as the same prop, both when matching a root's position
        /// and when deduplicating the lists.
        /// </summary>
        private const float SameAt = 0.05f;
        private const int MostKept = 100;          // most positions kept in the room property
        /// <summary>
        /// Seconds between room-list checks in Tick.
        /// </summary>
        private const float SyncEvery = 2f;

        /// <summary>
        /// Cached verdict per prop root. It is cleared on scene change and wiped whole once it
        /// holds more than 4000 entries.
        /// </summary>
        private static readonly Dictionary<Transform, Verdict> Verdicts = new Dictionary<Transform, Verdict>();
        /// <summary>
        /// Shared buffer for the non-allocating overlap; colliders beyond the first 64 are not
        /// seen.
        /// </summary>
        private static readonly Collider[] Near = new Collider[64];
        private static readonly List<Renderer> Looks = new List<Renderer>();
        private static readonly List<Component> Parts = new List<Component>();
        /// <summary>
        /// Wanted and WantedGone are parallel lists. Index i pairs a position with the object
        /// hidden for it, or null while that object has not been found here.
        /// </summary>
        private static readonly List<Vector3> Wanted = new List<Vector3>();
        private static readonly List<GameObject> WantedGone = new List<GameObject>();
        /// <summary>
        /// The host's copy of the room list, in insertion order so the oldest position is trimmed
        /// first.
        /// </summary>
        private static readonly List<Vector3> Kept = new List<Vector3>();
        /// <summary>
        /// The last room string Tick processed, so the list is only parsed again when the property
        /// text changes.
        /// </summary>
        private static string _wantedRaw;
        private static float _syncAt;
        /// <summary>
        /// True once this client, as host, has loaded Kept from the room. Tick clears it whenever
        /// this client is not master, so a later promotion reloads the list.
        /// </summary>
        private static bool _keptHost;
        private static int _shattered;

        /// <summary>
        /// Divides meters by CharacterStats.unitsToMeters; with a factor of 2, ReachMeters 2.6
        /// becomes 1.3 units.
        /// </summary>
        private static float Units(float meters) { return meters / CharacterStats.unitsToMeters; }

        /// <summary>
        /// Offline play counts as host, so Keep still records positions, though nothing is written
        /// to a room.
        /// </summary>
        private static bool Host { get { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } }

        internal static bool Active { get { return FinalAscentShockFrost.Deep && FinalAscentShockFrost.Effective && FinalAscentShockFrost.Holds; } }

        /// <summary>
        /// Walks up from the collider's own transform and returns the first node whose parent has a
        /// LevelGenStep. That node is the direct child of a generation step. Colliders outside
        /// generated steps give null and never break.
        /// </summary>
        private static Transform Root(Collider hit)
        {
            for (Transform node = hit != null ? hit.transform : null; node != null; node = node.parent)
            {
                Transform up = node.parent;
                if (up != null && up.GetComponent<LevelGenStep>() != null) return node;
            }
            return null;
        }

        private static bool Breakable(Transform root, out Bounds area)
        {
            area = default(Bounds);
            if (root == null || !root.gameObject.activeInHierarchy) return false;
            // Judge runs once per root. Past 4000 entries the whole cache is dropped rather than
            // trimmed.
            if (!Verdicts.TryGetValue(root, out Verdict verdict))
            {
                if (Verdicts.Count > 4000) Verdicts.Clear();
                verdict = Judge(root);
                Verdicts[root] = verdict;
            }
            area = verdict.Area;
            // Size and essentials are cached, but HoldsAt is asked on every call because it is
            // checked at the prop's current bounds center.
            return verdict.Ok && FinalAscentShockFrost.HoldsAt(area.center);
        }

        private static Verdict Judge(Transform root)
        {
            Verdict verdict = new Verdict();
            // Objects named FA_ never break; a fresh Verdict has Ok false.
            if (root.name.StartsWith("FA_", StringComparison.Ordinal)) return verdict;
            // Only active renderers are gathered, and particle renderers are skipped below, so
            // effects do not widen the bounds.
            root.GetComponentsInChildren(false, Looks);
            bool any = false;
            foreach (Renderer look in Looks)
            {
                if (look == null || !look.enabled || look is ParticleSystemRenderer) continue;
                if (!any) { verdict.Area = look.bounds; any = true; }
                else verdict.Area.Encapsulate(look.bounds);
            }
            Looks.Clear();
            // A prop with no enabled renderer stays unbreakable.
            if (!any) return verdict;
            Vector3 size = verdict.Area.size;
            float huge = Units(HugeMeters);
            // Every axis of the combined world bounds must be within HugeMeters in units. A thin
            // pole taller than 4.5 m still fails.
            verdict.Ok = size.x <= huge && size.y <= huge && size.z <= huge && !Essential(root);
            return verdict;
        }

        // Anything the run needs - networked, usable, climbable, a spawner, a rope, lava,
        // a moving body or a bouncing surface - keeps the whole prop out.
        private static bool Essential(Transform root)
        {
            // Inactive children are included here, unlike in Judge, so a disabled spawner or rope
            // anywhere in the prop still keeps it out.
            root.GetComponentsInChildren(true, Parts);
            try
            {
                foreach (Component part in Parts)
                {
                    // Plain geometry components are passed over before the long type check.
                    if (part == null || part is Transform || part is Renderer || part is MeshFilter || part is Collider || part is LODGroup) continue;
                    if (part is PhotonView || part is IInteractible || part is Campfire || part is Luggage || part is Item || part is Character
                        || part is ISpawner || part is LevelGenStep || part is ShelfShroom || part is ClimbModifierSurface || part is SandStoneClimb
                        || part is JungleVine || part is BerryVine || part is MagicBeanVine || part is SpawnedVine || part is BreakableBridge
                        || part is Rope || part is RopeAnchor || part is RopeSegment || part is ClimbingSpikeComponent || part is Lava
                        || part is LavaRising || part is FinalAscentFrostSheetMark) return true;
                    // Only a non-kinematic Rigidbody counts as a moving body; kinematic ones do
                    // not disqualify.
                    if (part is Rigidbody body && !body.isKinematic) return true;
                    if (part is CollisionModifier bounce && (bounce.useBounceCoroutine || bounce.bounceAnimator != null)) return true;
                }
                return false;
            }
            finally
            {
                // Parts is shared, so it is emptied even when a check throws, keeping stale
                // components out of the next call.
                Parts.Clear();
            }
        }

        internal static bool Target(Character me, out Transform root, out Bounds area)
        {
            root = null;
            area = default(Bounds);
            // Nothing is targeted unless Deep Freeze is on, effective and holding, and the figure
            // is alive and awake.
            if (!Active || me == null || me.data == null || me.data.dead || me.data.passedOut) return false;
            // The game's MainCamera is preferred, with Camera.main as the fallback.
            Camera cam = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null) return false;
            Transform eye = cam.transform;
            // The ray runs up to RayMeters from the camera, ignoring characters and trigger
            // colliders.
            if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, Units(RayMeters), HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore)) return false;
            // The hit point must also lie within ReachMeters of the figure's center, so a surface
            // six meters down the view but far from the body is refused.
            if ((hit.point - me.Center).sqrMagnitude > Units(ReachMeters) * Units(ReachMeters)) return false;
            root = Root(hit.collider);
            return Breakable(root, out area);
        }

        internal static void Kicked(Character me)
        {
            // Only the local figure's kick is acted on; other players' kicks arrive as events.
            if (me == null || !me.IsLocal || !Target(me, out Transform root, out Bounds area)) return;
            Vector3 at = root.position;
            Vector3 center = area.center;
            // The root position identifies the prop on every client. The bounds center serves as a
            // second search point and the sound position. The id is unused for props.
            FinalAscentDeepFreezeDriver.Send(FinalAscentDeepFreezeDriver.KindProp, new[] { at.x, at.y, at.z, center.x, center.y, center.z }, 0);
            FinalAscentWeatherApi.Deed("x.shockfrost", 260, 1f);
        }

        internal static void Shattered(Vector3 at, Vector3 center, bool mine)
        {
            // The prop can be null on a client where it was not found near either point, yet the
            // sound and the count still happen.
            GameObject prop = Find(at, center);
            // The height comes from this client's cached verdict. Without one it is 0 and only one
            // shatter sound plays.
            float height = prop != null && Verdicts.TryGetValue(prop.transform, out Verdict verdict) ? verdict.Area.size.y : 0f;
            FinalAscentShockFrostAudio.Shatter(center);
            // A prop over 1.5 m gets a second sound 30% of its height above center; a prop 3 units
            // tall adds one 0.9 units up.
            if (height > Units(1.5f)) FinalAscentShockFrostAudio.Shatter(center + Vector3.up * (height * 0.3f));
            if (prop != null)
            {
                prop.SetActive(false);
                // Recording the hidden object lets Tick skip it instead of searching for it again.
                Note(at, prop);
            }
            _shattered++;
            Plugin.Log.LogInfo(string.Format("{0} prop '{1}' at {2} shattered{3}", Tag, prop != null ? prop.name : "?", at, mine ? " by our kick" : "")
                + (prop == null ? " - not found here." : "."));
            // Only the host writes the room list. Another player's kick reaches the host's Keep
            // only if Deep is on at the host.
            if (Host) Keep(at);
        }

        private static GameObject Find(Vector3 at, Vector3 center)
        {
            // The search runs first around the root position, then around the bounds center for
            // props whose pivot lies away from their colliders. Either way the root must sit
            // within SameAt of the sent position.
            GameObject prop = FindNear(at, at);
            return prop != null ? prop : FindNear(center, at);
        }

        private static GameObject FindNear(Vector3 around, Vector3 at)
        {
            // Trigger colliders are included here, unlike in the targeting ray, so a prop can be
            // found through any of its colliders.
            int count = Physics.OverlapSphereNonAlloc(around, FindRadius, Near, HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Collide);
            GameObject found = null;
            for (int i = 0; i < count && found == null; i++)
            {
                Transform root = Root(Near[i]);
                // Essential is checked again because this client may never have judged this root.
                if (root != null && (root.position - at).sqrMagnitude <= SameAt * SameAt && !Essential(root)) found = root.gameObject;
            }
            // The buffer is cleared so it holds no references to colliders between calls.
            Array.Clear(Near, 0, count);
            return found;
        }

        private static void Keep(Vector3 at)
        {
            // Loads the room's existing list before the first addition after becoming host.
            Adopt();
            foreach (Vector3 kept in Kept)
            {
                // A position already kept is ignored, and the room property is not rewritten.
                if ((kept - at).sqrMagnitude <= SameAt * SameAt) return;
            }
            // After adding, the oldest entries are removed until at most MostKept remain, so the
            // property text stays bounded.
            Kept.Add(at);
            while (Kept.Count > MostKept) Kept.RemoveAt(0);
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                Room room = PhotonNetwork.CurrentRoom;
                // The whole list is rewritten on every new position.
                Hashtable props = new Hashtable { { RoomKey, Write(Kept) } };
                room.SetCustomProperties(props);
            }
        }

        // A new host starts from what the room already lists.
        private static void Adopt()
        {
            if (_keptHost) return;
            _keptHost = true;
            Kept.Clear();
            // Parse of a missing property yields an empty list.
            Kept.AddRange(Parse(RoomRaw()));
        }

        private static string RoomRaw()
        {
            Hashtable props = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.CustomProperties : null;
            // A missing key, or a value that is not a string, gives null.
            if (props == null || !props.TryGetValue(RoomKey, out object raw)) return null;
            return raw as string;
        }

        private static string Write(List<Vector3> all)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder text = new StringBuilder();
            foreach (Vector3 at in all)
            {
                if (text.Length > 0) text.Append(';');
                // Entries look like "x,y,z;x,y,z" in invariant culture with round-trip formatting,
                // so (1.5, 2, -3) is written "1.5,2,-3" on every locale.
                text.Append(at.x.ToString("R", inv)).Append(',').Append(at.y.ToString("R", inv)).Append(',').Append(at.z.ToString("R", inv));
            }
            return text.ToString();
        }

        private static List<Vector3> Parse(string raw)
        {
            List<Vector3> all = new List<Vector3>();
            if (string.IsNullOrEmpty(raw)) return all;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Entries without exactly three parts, or with an unparsable number, are skipped, and
            // the rest are kept.
            foreach (string entry in raw.Split(';', StringSplitOptions.None))
            {
                string[] parts = entry.Split(',', StringSplitOptions.None);
                if (parts.Length == 3
                    && float.TryParse(parts[0], NumberStyles.Float, inv, out float x)
                    && float.TryParse(parts[1], NumberStyles.Float, inv, out float y)
                    && float.TryParse(parts[2], NumberStyles.Float, inv, out float z))
                {
                    all.Add(new Vector3(x, y, z));
                }
            }
            return all;
        }

        private static void Note(Vector3 at, GameObject prop)
        {
            // A position already wanted has its object replaced; a new one is appended as a new
            // pair.
            for (int i = 0; i < Wanted.Count; i++)
            {
                if ((Wanted[i] - at).sqrMagnitude <= SameAt * SameAt)
                {
                    WantedGone[i] = prop;
                    return;
                }
            }
            Wanted.Add(at);
            WantedGone.Add(prop);
        }

        // Every few seconds: take new positions from the room list and hide each prop
        // that is still showing there.
        internal static void Tick()
        {
            // Runs every frame before the throttle, so losing master is noticed promptly.
            if (!PhotonNetwork.IsMasterClient) _keptHost = false;
            if (Time.time < _syncAt) return;
            _syncAt = Time.time + SyncEvery;
            // Outside a run the sync time still moves on, but nothing is read or hidden.
            if (!FinalAscentPlace.InRun()) return;
            string raw = RoomRaw();
            // Positions are only ever added to Wanted, never removed, even when the host trims the
            // room list.
            if (raw != _wantedRaw)
            {
                _wantedRaw = raw;
                foreach (Vector3 at in Parse(raw))
                {
                    bool known = false;
                    for (int i = 0; i < Wanted.Count && !known; i++) known = (Wanted[i] - at).sqrMagnitude <= SameAt * SameAt;
                    if (!known)
                    {
                        Wanted.Add(at);
                        WantedGone.Add(null);
                    }
                }
            }
            int hidden = 0;
            for (int i = 0; i < Wanted.Count; i++)
            {
                GameObject gone = WantedGone[i];
                // Entries whose object is already inactive are skipped. One that has been
                // reactivated is hidden again.
                if (gone != null && !gone.activeSelf) continue;
                // Unresolved entries are searched again at every sync, so props that appear later
                // are still hidden.
                GameObject prop = gone != null ? gone : FindNear(Wanted[i], Wanted[i]);
                if (prop != null)
                {
                    prop.SetActive(false);
                    WantedGone[i] = prop;
                    hidden++;
                }
            }
            if (hidden > 0) Plugin.Log.LogInfo($"{Tag} {hidden} prop(s) from the room list hidden (shattered earlier this run).");
        }

        internal static void Forget()
        {
            // The per-scene count is logged before it resets.
            if (_shattered > 0) Plugin.Log.LogInfo($"{Tag} {_shattered} prop(s) shattered by kicks.");
            _shattered = 0;
            Verdicts.Clear();
            Wanted.Clear();
            WantedGone.Clear();
            _wantedRaw = null;
            Kept.Clear();
            // Clearing this makes a host reload Kept from the room on its next shatter.
            _keptHost = false;
        }

        /// <summary>
        /// Ok is false unless Judge approves. Area is the union of the prop's renderer bounds.
        /// </summary>
        private sealed class Verdict
        {
            internal bool Ok;
            internal Bounds Area;
        }
    }
}

/*
 * Runs a charged warp tool for the local scout while a warping phase is active. Each frame Update
 * checks readiness, casts a ray from the screen centre and sorts the result into ground, another
 * player, or nothing. It also drives the on-screen prompt, a character glow and a charging hum.
 * Charge and Release, called from outside, bracket a hold. On release the shot sets a cooldown,
 * adds drowsiness, flies a shroom visual and tells other clients over one Photon event code. A
 * ground shot warps the shooter after the flight time. A player shot sends a pull to that player's
 * client, which warps them beside the shooter. After any warp a moved event lets the other clients
 * place the remote character too. Nearly all state is static and shared, and the one component
 * instance mainly hosts Update and the coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Zorro.Core;

namespace TrueFinalAscent
{
    using Player = Photon.Realtime.Player;
    /// <summary>
    /// A single instance lives on a persistent GameObject made by Install; it supplies the
    /// per-frame Update and runs the Arrive and Pulled coroutines.
    /// </summary>
    internal sealed class FinalAscentWarpZone : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Weather key passed to the weather API for mute, exemption and difficulty lookups.
        /// </summary>
        internal const string Key = "antigrav";
        /// <summary>
        /// Scope name for attributing the drowsiness and the deed that each shot causes.
        /// </summary>
        private const string XKey = "x.antigrav";
        /// <summary>
        /// Cause label set around every warp through the trace-cause scope.
        /// </summary>
        internal const string Cause = "warpzone";
        private const float Cooldown = 5f;            // seconds between shots
        private const float StepTime = 1f;            // seconds held per charge step
        /// <summary>
        /// Default upward reach, replaced by the rescue claw's range once the item database can be
        /// read.
        /// </summary>
        private const float ClawRange = 30f;
        private const float ClawRangeDown = 40f;
        /// <summary>
        /// Hits nearer than this minimum cancel the aim, so a warp never lands right at the scout's
        /// face.
        /// </summary>
        private const float ClawMin = 5f;
        /// <summary>
        /// Flight time is distance over this speed, clamped to the limits below. For example 21 m
        /// takes 0.3 s, while 5 m would take 0.07 s and is raised to 0.12 s.
        /// </summary>
        private const float ShotSpeed = 70f;          // metres a second
        private const float ShotLeast = 0.12f;        // a shot never flies this short
        private const float ShotMost = 0.55f;         // a shot never flies this long
        /// <summary>
        /// Threshold on the surface normal's y that separates floors (y &gt;= 0.55) and ceilings (y
        /// &lt;= -0.55) from walls.
        /// </summary>
        private const float Floor = 0.55f;
        /// <summary>
        /// Clearance kept between the body and the surface it lands on.
        /// </summary>
        private const float Gap = 0.15f;
        /// <summary>
        /// Place tries Lifts + 1 heights, from the base spot upward.
        /// </summary>
        private const int Lifts = 4;                   // upward nudges a spot may take
        /// <summary>
        /// On the receiving client, a pull is ignored when its feet spot is more than this far from
        /// the shooter's centre.
        /// </summary>
        private const float PullReach = 12f;
        /// <summary>
        /// Event code shared by all three message kinds; Ear drops any event with another code.
        /// </summary>
        private const byte EventCode = 178;
        /// <summary>
        /// Sent first in every payload; Ear drops payloads that do not carry exactly this value.
        /// </summary>
        private const int Magic = 1465012314;
        /// <summary>
        /// Message kinds: the shot visual, a pull aimed at one actor, and a warp that has already
        /// happened and should be mirrored.
        /// </summary>
        private const int KindShot = 1;
        private const int KindPull = 2;
        private const int KindMoved = 3;

        private static FinalAscentWarpZone _instance;
        /// <summary>
        /// Previous frame's Active value, kept to log the moment the phase ends.
        /// </summary>
        private static bool _wasActive;
        /// <summary>
        /// Time.time before which Ready fails. Launch sets it, so the cooldown starts on every
        /// fired shot, even if the warp later fails.
        /// </summary>
        private static float _readyAt;
        /// <summary>
        /// True when nothing is in reach at the current factor but something would be at full
        /// charge; it only brightens the prompt.
        /// </summary>
        private static bool _chargeable;
        /// <summary>
        /// Set by Run(false) and cleared by Exit once the closing sound has played or no longer
        /// applies.
        /// </summary>
        private static bool _exitDue;
        private static bool _clawRead;
        /// <summary>
        /// Delegate bound once to the character's own warp method; it stays null when binding
        /// fails.
        /// </summary>
        private static Action<Character, Vector3, bool> _warp;
        private static bool _warpTried;

        /// <summary>
        /// Charge multiplier for each whole StepTime held: 0–1 s gives x1, 1–2 s x1.5, 2–3 s x2 and
        /// 3 s or more x3.
        /// </summary>
        private static readonly float[] Steps = { 1f, 1.5f, 2f, 3f };
        /// <summary>
        /// Time.time when the hold began; any negative value means no charge is in progress.
        /// </summary>
        private static float _chargeFrom = -1f;
        /// <summary>
        /// Reused buffer of the four horizontal directions that Beside tries, so no array is
        /// allocated per call.
        /// </summary>
        private static readonly Vector3[] Ways = new Vector3[4];

        internal static readonly Color SkyHigh = new Color(0.03f, 0.07f, 0.4f, 1f);
        internal static readonly Color SkyMid = new Color(0.07f, 0.18f, 0.8f, 1f);
        internal static readonly Color SkyLow = new Color(0.12f, 0.33f, 0.86f, 1f);
        internal static readonly Color SkyGlow = new Color(0.46f, 0.63f, 0.92f, 1f);
        internal static readonly Color Neon = new Color(0.04f, 0.32f, 1f, 1f);
        private static readonly Color ChargeInk = new Color(1f, 0.84f, 0.16f, 1f);

        /// <summary>
        /// These start at the defaults and are overwritten once by Claw.
        /// </summary>
        private static float _rangeUp = ClawRange;
        private static float _rangeDown = ClawRangeDown;
        private static float _rangeMin = ClawMin;
        /// <summary>
        /// Buffer for RaycastNonAlloc. With more than 32 hits the extra ones are lost, and the
        /// filled part is sorted before use because its order is not guaranteed.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        private static readonly Comparer<RaycastHit> Nearer =
            Comparer<RaycastHit>.Create((x, y) => x.distance.CompareTo(y.distance));
        /// <summary>
        /// Written by Look for a ground aim and read by Fire straight after, so the landing can be
        /// re-placed on the same surface.
        /// </summary>
        private static Vector3 _aimNormal = Vector3.up;
        /// <summary>
        /// Cache of Solid results keyed by collider instance ID. Run clears it, and it is also
        /// emptied once it grows past 1024 entries.
        /// </summary>
        private static readonly Dictionary<int, bool> SolidSeen = new Dictionary<int, bool>();

        private const string PuffName = "VFX_SporeExploExploEdibleSpawn_NoKnockback";
        /// <summary>
        /// Marks the item-database scan as done. It is reset when the database is not loaded yet,
        /// so Shroom tries again later.
        /// </summary>
        private static bool _shroomRead;
        private static Mesh _shroomMesh;
        private static Material[] _shroomSkin;
        /// <summary>
        /// Scale used for the flying mesh; it stays at 0.3 when the item provides no mesh.
        /// </summary>
        private static Vector3 _shroomScale = Vector3.one * 0.3f;
        private static ParticleSystem _shroomTrail;
        private static SFX_Instance _shroomSound;
        private static Material _glowSheet;
        private static bool _glowSheetTried;
        private const string FungusName = "WarpFungus";         // the Warp Shroom's own item object, by name
        private const string FungusSfx = "SFXI WarpFungus";     // its throw sound, by name
        private const string FungusClip = "fungus THROW";
        /// <summary>
        /// Volume and audible range used when the shot has a clip but no SFX settings.
        /// </summary>
        private const float ShotLoud = 0.5f;
        private const float ShotRange = 60f;
        private static SFX_Instance _shotSfx;
        private static AudioClip _shotClip;
        private const float HumLoud = 0.3f;
        /// <summary>
        /// The hum's pitch goes from 2 at the start of a hold to 2 + 3 = 5 at full charge.
        /// </summary>
        private const float HumPitchLow = 2f;
        private const float HumPitchRise = 3f;
        private static AudioSource _chargeHum;
        /// <summary>
        /// Earliest time to look for the hum clip again after a failed search.
        /// </summary>
        private static float _chargeHumNext;
        private static bool _chargeHumWarned;

        internal static readonly Color Locked = new Color(0.36f, 1f, 0.42f, 1f);
        private static readonly int StatusColor = Shader.PropertyToID("_StatusColor");
        private static readonly int StatusGlow = Shader.PropertyToID("_StatusGlow");
        /// <summary>
        /// Status glow strength is GlowLevel plus or minus GlowBreath times a sine, scaled by the
        /// fade value _glow.
        /// </summary>
        private const float GlowLevel = 0.45f;
        private const float GlowBreath = 0.12f;
        private const float GlowFade = 1.5f;                 // how quickly the glow eases off once the sky has gone
        /// <summary>
        /// Fade value between 0 and 1 that follows whether the scout is in a run, moving at
        /// 1/GlowFade per second.
        /// </summary>
        private static float _glow;
        /// <summary>
        /// One entry per glowing character, holding the materials it touched and its point light.
        /// </summary>
        private static readonly List<Lit> Glowing = new List<Lit>();

        private const float LampBright = 0.9f;
        private const float LampReach = 2.2f;
        private const float GlowRefresh = 3f;                // refresh skins only occasionally (materials are per-instance)

        private const float BarWidth = 240f;
        private const float BarHeight = 7f;
        private static GameObject _hint;
        private static TextMeshProUGUI _hintText;
        private static string _reachMark;
        private static string _climbMark;
        private static RectTransform _barFill;
        private static GameObject _bar;
        /// <summary>
        /// Factor shown in the current prompt text; -1 forces the text to be built the first time.
        /// </summary>
        private static float _shown = -1f;

        /// <summary>
        /// Drowsiness added per shot before the charge factor, picked per difficulty for this
        /// weather. Launch multiplies it by the factor, so a value of 0.2 at x3 adds 0.6.
        /// </summary>
        private static float Doze => FinalAscentFierce.Pick(Key, 0.1f, 0.1f, 0.2f, 0.3f);

        /// <summary>
        /// Only reported in the Run log here.
        /// </summary>
        internal static bool DozeKeeps => FinalAscentFierce.AtLeastOf(Key, ApoLevel.Impossible);

        /// <summary>
        /// True while warping is on or still in its tail, so the tool keeps working while the sky
        /// fades out.
        /// </summary>
        internal static bool Active => FinalAscentAntigrav.Warping || FinalAscentAntigrav.WarpTail;

        internal static Aim Aiming { get; private set; }

        internal static bool Charging => _chargeFrom >= 0f;

        internal static float ChargeSeconds => Charging ? Time.time - _chargeFrom : 0f;

        internal static float Factor
        {
            get
            {
                if (!Charging) return 1f;
                // The step index is the held time divided by StepTime, rounded down and clamped to
                // the last step. For example 2.4 s gives index 2 and factor x2, and 7 s still
                // gives x3.
                return Steps[Mathf.Clamp(Mathf.FloorToInt(ChargeSeconds / StepTime), 0, Steps.Length - 1)];
            }
        }

        private static float MostFactor => Steps[Steps.Length - 1];

        /// <summary>
        /// Hold time at which the top step is reached: three steps of 1 s gives 3 s. The bar and
        /// the hum pitch both scale against it.
        /// </summary>
        internal static float FullCharge => (Steps.Length - 1) * StepTime;

        internal static float Hum
        {
            get
            {
                if (!Active || FinalAscentWeatherApi.Muted(Key)) return 0f;
                // Full hum while the warp flickers; otherwise Lift from 0.5 to 1 maps to 0–1, and
                // any lift at or below 0.5 gives silence.
                return FinalAscentAntigrav.WarpFlickering ? 1f : Mathf.InverseLerp(0.5f, 1f, FinalAscentAntigrav.Lift);
            }
        }

        internal static void Install()
        {
            // Idempotent: the host object and the Photon callback target are created only once per
            // session.
            if (_instance != null) return;
            var go = new GameObject("FA_WarpZone");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<FinalAscentWarpZone>();
            // Registers the network listener once, at the same time as the host object.
            PhotonNetwork.AddCallbackTarget(new Ear());
        }

        /// <summary>Switch the Warp Zone on or off - run start and level close.</summary>
        internal static void Run(bool on)
        {
            // Run may come first, so it makes sure the host exists before touching any state.
            Install();
            // Switching off does not stop anything at once; it only arms Exit to play the closing
            // sound when the sky has faded.
            _exitDue = !on;
            if (!on)
            {
                Plugin.Log.LogInfo("[FinalAscent] Warp Zone ends - warping goes on until the blue sky has faded.");
                return;
            }
            // Each start clears the cooldown, any hold, the solid cache and the aim, and fades the
            // hum, so nothing carries over from an earlier run.
            _readyAt = 0f;
            _chargeFrom = -1f;
            _chargeable = false;
            SolidSeen.Clear();
            Aiming = Aim.None;
            Charged(false);
            if (!FinalAscentWeatherApi.Muted(Key)) FinalAscentAntigravSound.Warm();
            // Scans the item database for the shroom visuals; it does nothing after one successful
            // scan.
            Shroom();
            Plugin.Log.LogInfo($"{Tag} Warp Zone: normal gravity, neon sky; holding the reach key charges a warp (cooldown {Cooldown:0} s, range " +
                               $"{RangeUp:0}/{RangeDown:0} up to x{MostFactor:0.#} after {FullCharge:0} s, {Doze * 100f:0} drowsiness per shot times " +
                               $"the same factor, {(DozeKeeps ? "no drowsiness recovery until the end" : "drowsiness wears off")}).");
        }

        internal static void Entered()
        {
            if (!FinalAscentWeatherApi.Muted(Key)) FinalAscentAntigravSound.Enter();
        }

        /// <summary>
        /// Called every frame. It plays the off sound once the pending exit has let the lift drop
        /// below 0.5 with no flicker.
        /// </summary>
        private static void Exit()
        {
            if (!_exitDue) return;
            // If warping is on again, is wanted again, or the sky is no longer blue, the pending
            // exit is dropped without any sound.
            if (FinalAscentAntigrav.Warping || FinalAscentAntigrav.Wanted || !FinalAscentAntigrav.Blue)
            {
                _exitDue = false;
                return;
            }
            if (FinalAscentAntigrav.WarpFlickering || FinalAscentAntigrav.Lift >= 0.5f)
                return;
            _exitDue = false;
            if (!FinalAscentWeatherApi.Muted(Key)) FinalAscentAntigravSound.Off();
        }

        private void Update()
        {
            // Exit runs first so the closing sound is judged on this frame's state.
            Exit();
            var active = Active;
            if (_wasActive && !active)
                Plugin.Log.LogInfo($"{Tag} Warp Zone over (sky faded) - drowsiness wears off again.");
            _wasActive = active;
            var me = Character.localCharacter;
            // The tool only works while the phase is active and the scout is in a run.
            var inRun = active && FinalAscentPlace.InRun();
            var ready = inRun && Ready(me);
            // A hold ends without firing as soon as the scout stops being ready, for example by
            // picking up an item or starting to climb.
            if (Charging && !ready) Cancel("scout no longer ready");

            // Aim and chargeable are rebuilt each frame, so they read as nothing whenever the
            // scout is not ready.
            Aiming = Aim.None;
            _chargeable = false;
            if (ready)
            {
                // Only the kind of aim matters here; target and spot are worked out again when
                // firing.
                Aiming = Look(me, Factor, out _, out _, out _);
                // A second look at full charge makes the prompt brighter when a longer hold would
                // reach something.
                _chargeable = Aiming == Aim.None && !Charging && Look(me, MostFactor, out _, out _, out _) != Aim.None;
            }
            Prompt(ready);
            Glow(inRun);
            Charged(Charging && !FinalAscentWeatherApi.Muted(Key));
        }

        /// <summary>
        /// Both ranges trigger the lazy database read before returning.
        /// </summary>
        private static float RangeUp { get { Claw(); return _rangeUp; } }
        private static float RangeDown { get { Claw(); return _rangeDown; } }

        /// <summary>The rescue claw's range read off the item database, or the defaults.</summary>
        private static void Claw()
        {
            // The flag is set before the scan and cleared again only when the database is missing,
            // so a scan that finds no claw is not repeated.
            if (_clawRead) return;
            _clawRead = true;
            var db = SingletonAsset<ItemDatabase>.Instance;
            if (db == null || db.itemLookup == null)
            {
                _clawRead = false; // retry next time
                return;
            }
            // The first item carrying a RescueHook supplies all three values. Values that are too
            // small (range or downward range at 1 or less, or a negative minimum) fall back to the
            // defaults one by one.
            foreach (var pair in db.itemLookup)
            {
                var hook = pair.Value != null ? pair.Value.GetComponentInChildren<RescueHook>(true) : null;
                if (hook == null) continue;
                _rangeUp = hook.range > 1f ? hook.range : ClawRange;
                _rangeDown = hook.rangeDownward > 1f ? hook.rangeDownward : ClawRangeDown;
                _rangeMin = hook.minRaycastDistance >= 0f ? hook.minRaycastDistance : ClawMin;
                Plugin.Log.LogInfo($"{Tag} Warp Zone: rescue claw range {_rangeUp:0.#} up, {_rangeDown:0.#} down, " +
                                   $"at least {_rangeMin:0.#}.");
                return;
            }
            Plugin.Log.LogWarning($"{Tag} Warp Zone: no rescue claw in the item database - default range.");
        }

        // ---------------------------------------------------------------- Reach ray

        private static bool Ready(Character me)
        {
            // Ready means alive and awake, hands empty, not climbing anything, not already
            // warping, cooldown over, and not turned by spores.
            return me != null && me.data != null && me.refs != null &&
                   !me.data.dead && !me.data.passedOut && !me.data.fullyPassedOut &&
                   me.data.currentItem == null && !me.data.isClimbing &&
                   !me.data.isRopeClimbing && !me.data.isVineClimbing && me.data.currentClimbHandle == null &&
                   !me.warping && Time.time >= _readyAt && !FinalAscentSporeBloom.SelfZombie;
        }

        /// <summary>The view ray: who a warp would pull and where it would put them, or the ground it would land on.</summary>
        private static Aim Look(Character me, float factor, out Character who, out Vector3 point, out Vector3 feet)
        {
            // Every out value is cleared first, so callers get zero vectors and no character on
            // any None result.
            who = null; point = Vector3.zero; feet = Vector3.zero;
            var cam = MainCamera.instance != null ? MainCamera.instance.GetComponent<Camera>() : null;
            if (cam == null) return Aim.None;
            var ray = cam.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f));
            // A downward ray uses the downward claw range and any other ray uses the upward one,
            // then both are scaled by the factor. For example 40 × 2 = 80 m looking down at x2.
            var range = (Vector3.Dot(ray.direction, Vector3.up) < 0f ? RangeDown : RangeUp) * factor;
            var n = Physics.RaycastNonAlloc(ray, Hits, range, (int)HelperFunctions.AllPhysicalExceptDefault,
                                            QueryTriggerInteraction.Ignore);
            // Hits are sorted nearest first, so the first hit that qualifies decides the aim.
            Array.Sort(Hits, 0, n, Nearer);
            var rope = LayerMask.NameToLayer("Rope");
            for (var i = 0; i < n; i++)
            {
                var hit = Hits[i];
                var col = hit.collider;
                if (col == null) continue;
                // The first character hit, other than the shooter, ends the search. If that
                // character cannot be pulled, the aim is None and the ray does not look past them.
                if (CharacterRagdoll.TryGetCharacterFromCollider(col, out var c))
                {
                    if (c == me) continue;
                    // Bots, dead or already warping characters, characters with no network view,
                    // ones too close, and ones spared by a rest pause all block the aim.
                    if (hit.distance < _rangeMin || c.isBot || c.data == null || c.data.dead || c.photonView == null || c.warping || FinalAscentRestPause.Spares(c)) return Aim.None;
                    // A player aim also needs a free spot beside the shooter; that spot comes back
                    // as feet.
                    if (!Beside(me, c, cam, out feet)) return Aim.None;
                    who = c; point = hit.point;
                    return Aim.Player;
                }
                var rb = col.attachedRigidbody;
                // Rope and moving rigidbodies do not stop the ray, so the aim passes through them
                // to what lies behind.
                if (col.gameObject.layer == rope || (rb != null && !rb.isKinematic)) continue;
                // The first static hit must be far enough away and count as solid, otherwise
                // nothing is aimed at.
                if (hit.distance < _rangeMin || !Solid(col)) return Aim.None;
                float hip, head;
                Heights(me, out hip, out head);
                Vector3 torso;
                // The torso spot is only a check here; Arrive places the body again after the
                // flight.
                if (!Place(hit.point, hit.normal, hip, head, out torso)) return Aim.None;
                point = hit.point;
                feet = hit.point;
                _aimNormal = hit.normal;
                return Aim.Ground;
            }
            return Aim.None;
        }

        // ---------------------------------------------------------------- Solid ground

        /// <summary>Decided once and remembered, per collider.</summary>
        private static bool Solid(Collider c)
        {
            // A collider's answer is worked out once and then reused for later rays.
            var key = c.GetInstanceID();
            bool known;
            if (SolidSeen.TryGetValue(key, out known)) return known;
            if (SolidSeen.Count > 1024) SolidSeen.Clear();
            var s = SolidNow(c);
            SolidSeen[key] = s;
            return s;
        }

        private static bool SolidNow(Collider c)
        {
            var tf = c.transform;
            // Fog walls and map segment walls never count as landing ground.
            if (FinalAscentBuilder.IsFogWall(tf)) return false;
            if (SegmentWall(tf)) return false;
            if (c.GetType().Name == "TerrainCollider") return true; // terrains have no renderer
            var r = c.GetComponentInChildren<Renderer>(false);
            // Falls back to a renderer on the direct parent when the collider has none among its
            // children.
            if (r == null && tf.parent != null) r = tf.parent.GetComponent<Renderer>();
            if (r == null) return false; // a bare collider with no mesh
            var m = r.sharedMaterial;
            // A renderer with no material counts as solid; otherwise the material's name must not
            // contain FogWall.
            return m == null || m.name.IndexOf("FogWall", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>Whether this transform belongs to one of the map segments' walls.</summary>
        private static bool SegmentWall(Transform t)
        {
            // IsChildOf also matches the wall transform itself, so both the wall and its children
            // are excluded.
            var map = Singleton<MapHandler>.Instance;
            if (map == null || map.segments == null) return false;
            for (var i = 0; i < map.segments.Length; ++i)
            {
                var seg = map.segments[i];
                if (seg == null) continue;
                if ((seg.wallNext != null && t.IsChildOf(seg.wallNext.transform)) ||
                    (seg.wallPrevious != null && t.IsChildOf(seg.wallPrevious.transform))) return true;
            }
            return false;
        }

        /// <summary>
        /// Mask for the blocking checks in Place, Free and Beside: terrain plus the default layer.
        /// </summary>
        private static int Blocking => (int)HelperFunctions.terrainMapMask | (int)HelperFunctions.DefaultMask;

        // ---------------------------------------------------------------- Body and spot

        private static void Heights(Character who, out float hip, out float head)
        {
            // The character's target heights are used when they look sane: head above 0.3, hip
            // above 0.05 and below the head. Otherwise both are measured from the ragdoll.
            hip = who.data != null ? who.data.targetHipHeight : 0f;
            head = who.data != null ? who.data.targetHeadHeight : 0f;
            if (head > 0.3f && hip > 0.05f && hip < head) return;
            var feet = Feet(who);
            // The measured head height is the head's y above the lowest foot, never under 0.6.
            head = Mathf.Max(who.Head.y - feet, 0.6f);
            var hipPart = Part(who, BodypartType.Hip);
            // Hip is the hip bone's height clamped to 30–80 % of the head, or 55 % without a hip
            // bone. For example a head of 1.6 keeps the hip between 0.48 and 1.28.
            hip = hipPart != null
                ? Mathf.Clamp(hipPart.transform.position.y - feet, head * 0.3f, head * 0.8f)
                : head * 0.55f;
        }

        /// <summary>
        /// Returns the lower foot's world y, or one unit under the centre when no foot bone is
        /// found.
        /// </summary>
        private static float Feet(Character who)
        {
            var lowest = float.MaxValue;
            var parts = who.refs != null && who.refs.ragdoll != null ? who.refs.ragdoll.partDict : null;
            if (parts != null)
            {
                if (parts.TryGetValue(BodypartType.Foot_L, out var left) && left != null)
                    lowest = Mathf.Min(lowest, left.transform.position.y);
                if (parts.TryGetValue(BodypartType.Foot_R, out var right) && right != null)
                    lowest = Mathf.Min(lowest, right.transform.position.y);
            }
            return lowest != float.MaxValue ? lowest : who.Center.y - 1f;
        }

        private static Bodypart Part(Character who, BodypartType type)
        {
            var parts = who.refs != null && who.refs.ragdoll != null ? who.refs.ragdoll.partDict : null;
            if (parts == null || !parts.TryGetValue(type, out var part)) return null;
            return part;
        }

        private static float Torso(float hip, float head)
        {
            // Torso centre sits 45 % of the way from hip to head; hip 0.9 and head 1.7 give 0.9 +
            // 0.36 = 1.26.
            return hip + (head - hip) * 0.45f;
        }

        private static float Radius(float head)
        {
            // Body radius is 18 % of head height, kept between 0.1 and 3; a head of 1.7 gives
            // 0.306.
            return Mathf.Clamp(head * 0.18f, 0.1f, 3f);
        }

        /// <summary>
        /// Finds a torso centre where a body of the given heights fits at a surface point, and
        /// reports whether one exists.
        /// </summary>
        private static bool Place(Vector3 point, Vector3 normal, float hip, float head, out Vector3 torso)
        {
            torso = Vector3.zero;
            // A zero normal is treated as straight up.
            normal = normal.sqrMagnitude > 0.0001f ? normal.normalized : Vector3.up;
            var radius = Radius(head);
            var mid = Torso(hip, head);
            Vector3 spot;
            // On a floor the torso stands mid + Gap above the point. Under a ceiling the body
            // hangs so its head (head × 1.08) stays Gap below. On a wall the body stands off the
            // surface by radius + Gap.
            if (normal.y >= Floor)
                spot = point + Vector3.up * (mid + Gap);
            else if (normal.y <= -Floor)
                spot = point + normal * Gap - Vector3.up * (head * 1.08f - mid + Gap);
            else
                spot = point + normal * (radius + Gap);
            // The sight line starts just off the surface so the surface itself does not block it.
            var from = point + normal * 0.05f;
            // Each try raises the spot by half the torso height. With mid 1.26 the offsets are 0,
            // 0.63, 1.26, 1.89 and 2.52. A try must pass the world guard, have a clear line from
            // the surface, and leave room for the whole body.
            for (var i = 0; i <= Lifts; i++)
            {
                var candidate = spot + Vector3.up * (i * mid * 0.5f);
                if (FinalAscentWorldGuard.Plausible(candidate) &&
                    !Physics.Linecast(from, candidate, Blocking, QueryTriggerInteraction.Ignore) &&
                    Free(candidate, mid, head, radius))
                {
                    torso = candidate;
                    return true;
                }
            }
            return false;
        }

        private static bool Free(Vector3 torso, float mid, float head, float r)
        {
            // The capsule's lower sphere sits so the body ends 0.02 above the feet. Its upper
            // sphere sits so the body reaches head × 1.08, giving 8 % headroom. Both offsets are
            // kept at zero or more for very short bodies.
            var bottom = torso - Vector3.up * Mathf.Max(0f, mid - r - 0.02f);
            var top = torso + Vector3.up * Mathf.Max(0f, head * 1.08f - mid - r);
            return !Physics.CheckCapsule(bottom, top, r, Blocking, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Looks for a floor spot next to the shooter where the victim's body fits, and returns
        /// that feet spot.
        /// </summary>
        private static bool Beside(Character me, Character victim, Camera cam, out Vector3 feet)
        {
            feet = Vector3.zero;
            Heights(victim, out var victimHip, out var victimHead);
            Heights(me, out _, out var myHead);
            // Camera axes are flattened onto the ground; a near-vertical view falls back to world
            // right and forward.
            var right = Vector3.ProjectOnPlane(cam.transform.right, Vector3.up);
            var forward = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
            right = right.sqrMagnitude > 0.001f ? right.normalized : Vector3.right;
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            // Distance between the two bodies: both radii plus 0.35 of space.
            var apart = Radius(victimHead) + Radius(myHead) + 0.35f;
            var ground = new Vector3(me.Center.x, Feet(me), me.Center.z);
            var ways = Ways;
            ways[0] = right;
            ways[1] = -right;
            // Directions are tried in order: right, left, behind, then in front of the shooter.
            ways[2] = -forward;
            ways[3] = forward;
            foreach (var way in ways)
            {
                var side = me.Center + way * apart;
                // A side the shooter cannot reach in a straight line from their centre is skipped.
                if (Physics.Linecast(me.Center, side, Blocking, QueryTriggerInteraction.Ignore)) continue;
                var spot = ground + way * apart;
                // The spot drops onto solid terrain found up to head + 1.5 below. Without such
                // terrain it stays at the shooter's foot level.
                if (Physics.Raycast(side + Vector3.up * 0.2f, Vector3.down, out var hit, myHead + 1.5f,
                                    (int)HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore) && Solid(hit.collider))
                    spot = hit.point;
                // The check uses the victim's own heights, so a larger body needs more room.
                if (Place(spot, Vector3.up, victimHip, victimHead, out _))
                {
                    feet = spot;
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------------- Charge and fire

        internal static bool CanHold()
        {
            // Needs the host instance, the active phase, a run and a ready scout.
            return _instance != null && Active && FinalAscentPlace.InRun() && Ready(Character.localCharacter);
        }

        /// <summary>
        /// Starts or restarts a hold. When the scout cannot hold, nothing changes and false is
        /// returned.
        /// </summary>
        internal static bool Charge()
        {
            if (!CanHold()) return false;
            _chargeFrom = Time.time;
            return true;
        }

        /// <summary>
        /// A looser test than Ready, with no cooldown or faint checks. The scout keeps the reach
        /// input unless hay fever is tingling and can be covered.
        /// </summary>
        internal static bool OwnsReach(Character me)
        {
            if (!Active || me == null || me.data == null || me.data.dead || !FinalAscentPlace.InRun()) return false;
            var data = me.data;
            if (data.currentItem != null || data.isClimbingAnything || data.currentClimbHandle != null || FinalAscentSporeBloom.SelfZombie)
                return false;
            return !FinalAscentHayFever.Tingling || !FinalAscentHayFever.CanCover(me);
        }

        internal static void Cancel(string why)
        {
            // Logs the factor reached so far, then clears the hold.
            if (!Charging) return;
            Plugin.Log.LogInfo($"{Tag} Warp Zone: charge x{Factor:0.#} dropped ({why}).");
            _chargeFrom = -1f;
        }

        internal static void Release()
        {
            if (!Charging) return;
            // The factor has to be read before the hold is cleared, because Factor depends on the
            // hold start.
            var factor = Factor;
            _chargeFrom = -1f;
            if (!Fire(factor))
                Plugin.Log.LogInfo($"{Tag} Warp Zone: charge x{factor:0.#} released without a target in reach.");
        }

        /// <summary>
        /// Aims again at the released factor. Readiness is checked once more, so a release during
        /// cooldown or while unready fires nothing.
        /// </summary>
        private static bool Fire(float factor)
        {
            var me = Character.localCharacter;
            if (!CanHold()) return false;
            var aim = Look(me, factor, out var who, out var point, out var feet);
            if (aim == Aim.None) return false;
            // Copied at once because any later Look would overwrite the shared normal.
            var normal = _aimNormal;
            // The last argument is the deed id recorded by Launch, which differs between ground
            // and player shots.
            var flight = Launch(me, point, factor, aim == Aim.Ground ? 246 : 247);
            if (aim == Aim.Ground)
            {
                // A ground shot moves the shooter only after the flight time has passed.
                _instance.StartCoroutine(Arrive(me, point, normal, flight));
                Plugin.Log.LogInfo($"{Tag} Warp Zone: own warp shroom x{factor:0.#} to {FinalAscentBuilder.Fmt(point)} " +
                                   $"({Vector3.Distance(me.Center, point):0.#} away).");
            }
            else
            {
                var actor = who.photonView.OwnerActorNr;
                // The pull goes only to the victim's owner. Their actor number is both the event
                // target and the argument their client checks against itself.
                Send(KindPull, feet, Vector3.zero, flight, actor, ReceiverGroup.Others, actor);
                Plugin.Log.LogInfo($"{Tag} Warp Zone: warp shroom x{factor:0.#} at actor {actor} - pulled next to the own scout.");
            }
            return true;
        }

        /// <summary>
        /// Shared start of every shot: sets the cooldown, adds drowsiness unless this weather
        /// spares the scout, plays the shot locally, tells the other clients and records the deed.
        /// It returns the flight time.
        /// </summary>
        private static float Launch(Character me, Vector3 point, float factor, int deed)
        {
            _readyAt = Time.time + Cooldown;
            var from = Muzzle(me);
            var flight = Mathf.Clamp(Vector3.Distance(from, point) / ShotSpeed, ShotLeast, ShotMost);
            if (me.refs.afflictions != null && !FinalAscentWeatherApi.Spares(me, Key))
            {
                using (FinalAscentWeatherApi.From(XKey))
                {
                    // The drowsiness is added inside the XKey scope so the weather API can tell
                    // where it came from.
                    me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, Doze * factor, false, true, true, false, false);
                }
            }
            Shoot(from, point, flight, me);
            Send(KindShot, from, point, flight, MyActor, ReceiverGroup.Others, -1);
            FinalAscentWeatherApi.Deed(XKey, deed, 1f);
            return flight;
        }

        /// <summary>
        /// Shots start from the right hand, else from half a unit in front of the camera and
        /// slightly below it, else from the body's centre.
        /// </summary>
        private static Vector3 Muzzle(Character me)
        {
            var hand = Part(me, BodypartType.Hand_R);
            if (hand != null) return hand.transform.position;
            var view = MainCamera.instance != null ? MainCamera.instance.transform : null;
            if (view == null) return me.Center;
            return view.position + view.forward * 0.5f - Vector3.up * 0.2f;
        }

        /// <summary>
        /// The spot is placed again with the shooter's current heights, because the landing space
        /// may have filled during the flight.
        /// </summary>
        private static IEnumerator Arrive(Character me, Vector3 point, Vector3 normal, float flight)
        {
            yield return new WaitForSeconds(flight);
            if (me == null || me.data == null || me.data.dead || me != Character.localCharacter) yield break;
            Heights(me, out var hip, out var head);
            if (!Place(point, normal, hip, head, out var torso))
            {
                Plugin.Log.LogInfo("[FinalAscent] Warp Zone: the arrival closed up during the flight - no warp.");
                yield break;
            }
            Move(me, torso);
        }

        private static IEnumerator Pulled(int shooter, Vector3 feet, float flight)
        {
            // Waits for the shooter's flight time, but never longer than ShotMost.
            yield return new WaitForSeconds(Mathf.Clamp(flight, 0f, ShotMost));
            var me = Character.localCharacter;
            // Bad or stale requests end quietly: no local scout, dead, already warping, or a spot
            // the world guard rejects.
            if (me == null || me.data == null || me.data.dead || me.warping || !FinalAscentWorldGuard.Plausible(feet)) yield break;
            if (!Active || !FinalAscentPlace.InRun() || FinalAscentRestPause.Spares(me))
            {
                Plugin.Log.LogInfo($"{Tag} Warp Zone: pull by actor {shooter} ignored (weather over or rest area).");
                yield break;
            }
            // The shooter must still exist, be alive and stand within PullReach of the spot.
            if (!PlayerHandler.TryGetCharacter(shooter, out var by) || by == null || by.data == null || by.data.dead ||
                Vector3.Distance(by.Center, feet) > PullReach)
            {
                Plugin.Log.LogInfo($"{Tag} Warp Zone: pull by actor {shooter} ignored (shooter gone or too far).");
                yield break;
            }
            Heights(me, out var hip, out var head);
            // The receiver places its own body at the spot using its own heights.
            if (!Place(feet, Vector3.up, hip, head, out var torso))
            {
                Plugin.Log.LogInfo($"{Tag} Warp Zone: pull by actor {shooter} - no room beside the shooter, staying.");
                yield break;
            }
            Plugin.Log.LogInfo($"{Tag} Warp Zone: pulled next to actor {shooter}.");
            Move(me, torso);
        }

        private static bool Warp(Character who, Vector3 torso)
        {
            // Binding is tried only once. After a failure every warp returns false for the rest of
            // the session.
            if (!_warpTried)
            {
                _warpTried = true;
                try
                {
                    _warp = AccessTools.MethodDelegate<Action<Character, Vector3, bool>>(
                        AccessTools.Method(typeof(Character), "WarpPlayer", new[] { typeof(Vector3), typeof(bool) }), null, true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Warp Zone: Character.WarpPlayer not reachable (" + e.Message + ") - no warps.");
                }
            }
            // A character that is already warping is left alone.
            if (_warp == null || who == null || who.warping) return false;
            _warp(who, torso, true);
            return true;
        }

        private static void Move(Character me, Vector3 torso)
        {
            // Fall time is cleared before the move.
            me.data.fallSeconds = 0f;
            FinalAscentTraceCause.Begin(Cause);
            bool moved;
            // The cause scope is closed in finally, so an exception during the warp cannot leave
            // it open.
            try
            {
                moved = Warp(me, torso);
            }
            finally
            {
                FinalAscentTraceCause.End();
            }
            // Only a warp that happened is broadcast, and it carries the view ID so other clients
            // can find the character.
            if (moved && me.photonView != null)
                Send(KindMoved, torso, Vector3.zero, 0f, me.photonView.ViewID, ReceiverGroup.Others, -1);
        }

        // ---------------------------------------------------------------- Network

        private static int MyActor => PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;

        /// <summary>
        /// Offline or out of a room, every Send does nothing and the warp stays purely local.
        /// </summary>
        private static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

        private static void Send(int kind, Vector3 at, Vector3 to, float flight, int arg, ReceiverGroup group, int target)
        {
            if (!Online) return;
            RaiseEventOptions options;
            // A non-negative target sends to that actor only; otherwise the given receiver group
            // is used.
            if (target < 0)
                options = new RaiseEventOptions { Receivers = group };
            else
                options = new RaiseEventOptions { TargetActors = new[] { target } };
            // The payload order (magic, kind, at, to, flight, arg) must match the checks in Ear.
            PhotonNetwork.RaiseEvent(EventCode, new object[] { Magic, kind, at, to, flight, arg }, options, SendOptions.SendReliable);
        }

        private static void Heard(int kind, Vector3 at, Vector3 to, float flight, int arg, int sender)
        {
            // Shot visuals play for every listener; the shooter character may be missing.
            if (kind == KindShot)
            {
                PlayerHandler.TryGetCharacter(sender, out var by);
                Shoot(at, to, flight, by);
                return;
            }
            if (kind == KindPull)
            {
                // A pull is acted on only by the actor it names.
                if (arg == MyActor && _instance != null)
                    _instance.StartCoroutine(Pulled(sender, at, flight));
            }
            else if (kind == KindMoved)
            {
                var view = PhotonView.Find(arg);
                var who = view != null ? view.GetComponent<Character>() : null;
                // The moved character must belong to the sender, must not be local, and the spot
                // must pass the world guard.
                if (who != null && !who.IsLocal && view.OwnerActorNr == sender && FinalAscentWorldGuard.Plausible(at))
                    Warp(who, at);
            }
        }

        // ---------------------------------------------------------------- The shroom

        private static void Shroom()
        {
            // Reads the shroom model, trail and throw sound from the item database once, then sets
            // up the shot sound.
            if (_shroomRead) return;
            _shroomRead = true;
            var db = SingletonAsset<ItemDatabase>.Instance;
            if (db == null || db.itemLookup == null)
            {
                _shroomRead = false;
                return;
            }
            var pick = default(KeyValuePair<ushort, Item>);
            foreach (var pair in db.itemLookup)
            {
                var warp = pair.Value != null ? pair.Value.GetComponentInChildren<WarpOnThrow>(true) : null;
                if (warp == null) continue;
                // The shot sound comes from the item whose object name equals FungusName, as long
                // as its SFX can be played.
                if (_shotSfx == null && string.Equals(pair.Value.gameObject.name, FungusName, StringComparison.OrdinalIgnoreCase) &&
                    Playable(warp.throwSFX))
                    _shotSfx = warp.throwSFX;
                // An item whose name contains that text wins the model pick (the last one found if
                // there are several). Otherwise the first item with a WarpOnThrow is kept.
                if (pair.Value.name.IndexOf("warpsketball", StringComparison.OrdinalIgnoreCase) >= 0)
                    pick = pair;
                else if (pick.Value == null)
                    pick = pair;
            }
            var shroom = pick.Value != null ? pick.Value.GetComponentInChildren<WarpOnThrow>(true) : null;
            if (shroom != null)
            {
                var renderer = pick.Value.mainRenderer;
                var filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                // The mesh, materials and scale are taken together only when the renderer has a
                // mesh filter; trail and sound are taken either way.
                if (filter != null && filter.sharedMesh != null)
                {
                    _shroomMesh = filter.sharedMesh;
                    _shroomSkin = renderer.sharedMaterials;
                    _shroomScale = renderer.transform.lossyScale;
                }
                _shroomTrail = shroom.trailFX;
                _shroomSound = shroom.throwSFX;
                Plugin.Log.LogInfo("[FinalAscent] Warp Zone: warp shroom '" + pick.Value.name + "' borrowed (model " +
                                   (_shroomMesh != null ? "yes" : "no") + ", trail " + (_shroomTrail != null ? "yes" : "no") + ").");
            }
            else
            {
                Plugin.Log.LogWarning("[FinalAscent] Warp Zone: no warp shroom in the item database - a blue bolt flies instead.");
            }
            ShotSound();
        }

        private static bool Playable(SFX_Instance sfx)
        {
            return sfx != null && sfx.clips != null && sfx.clips.Length != 0 && sfx.settings != null;
        }

        /// <summary>
        /// Fallback order for the shot sound: the item's SFX, then a loaded SFX_Instance with the
        /// fungus name, then a clip looked up by name. Throw adds the shroom's own sound and
        /// finally the compass chirp.
        /// </summary>
        private static void ShotSound()
        {
            if (_shotSfx == null)
            {
                foreach (var sfx in Resources.FindObjectsOfTypeAll<SFX_Instance>())
                {
                    if (sfx != null && sfx.name == FungusSfx && Playable(sfx))
                    {
                        _shotSfx = sfx;
                        break;
                    }
                }
            }
            if (_shotSfx != null)
            {
                // Preloads audio data so the first shot does not wait on loading.
                foreach (var clip in _shotSfx.clips) Warm(clip);
            }
            else
            {
                _shotClip = FinalAscentLarder.Sound(FungusClip);
                Warm(_shotClip);
            }
            string what;
            if (_shotSfx != null)
                what = string.Format("'{0}' ({1} clip(s), first '{2}')", _shotSfx.name, _shotSfx.clips.Length,
                                     _shotSfx.clips[0] != null ? _shotSfx.clips[0].name : "-");
            else if (_shotClip != null)
                what = "clip '" + _shotClip.name + "'";
            else if (_shroomSound != null)
                what = "fallback '" + _shroomSound.name + "'";
            else
                what = "fallback warp compass chirp";
            Plugin.Log.LogInfo("[FinalAscent] Warp Zone: shot sound " + what + ".");
        }

        private static void Warm(AudioClip clip)
        {
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        }

        /// <summary>
        /// Plays one shot sound at a point on a short-lived source.
        /// </summary>
        private static void Throw(Vector3 at)
        {
            var own = Playable(_shotSfx);
            var clip = own ? _shotSfx.GetClip() : _shotClip;
            if (clip == null)
            {
                if (_shroomSound != null)
                {
                    _shroomSound.Play(at);
                    return;
                }
                Chirp(at);
                return;
            }
            Warm(clip);
            var settings = own ? _shotSfx.settings : null;
            var go = new GameObject("FA_WarpShotSound");
            go.transform.position = at;
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.clip = clip;
            // With settings, volume varies down from the set value by up to its variation. Pitch
            // varies by half the variation either way and never drops below 0.1.
            source.volume = settings != null ? settings.volume * UnityEngine.Random.Range(1f - settings.volume_Variation, 1f) : ShotLoud;
            source.pitch = settings != null
                ? Mathf.Max(0.1f, settings.pitch + UnityEngine.Random.Range(-settings.pitch_Variation * 0.5f, settings.pitch_Variation * 0.5f))
                : 1f;
            source.spatialBlend = settings != null ? settings.spatialBlend : 1f;
            source.dopplerLevel = 0f;
            FinalAscentFlashlight.Falloff(source);
            source.maxDistance = settings != null && settings.range > 1f ? settings.range : ShotRange;
            source.outputAudioMixerGroup = FinalAscentLarder.Bus();
            source.Play();
            // Lifetime is the clip length divided by pitch, plus 0.2 s. A 1 s clip at pitch 0.8
            // lasts 1.45 s, so slowed playback is not cut off.
            UnityEngine.Object.Destroy(go, clip.length / source.pitch + 0.2f);
        }

        private static Material GlowSheet()
        {
            // Shaders are tried in order, once. When none is found, null is returned from then on.
            if (_glowSheet != null || _glowSheetTried) return _glowSheet;
            _glowSheetTried = true;
            foreach (var name in new[] { "Sprites/Default", "UI/Default", "Universal Render Pipeline/Particles/Unlit", "Universal Render Pipeline/Unlit" })
            {
                var shader = Shader.Find(name);
                if (shader == null) continue;
                _glowSheet = new Material(shader) { name = "FA_WarpZoneGlow", color = Neon };
                return _glowSheet;
            }
            return null;
        }

        /// <summary>
        /// Builds the flying shroom visual for either the local or a remote shot; it has no effect
        /// on gameplay.
        /// </summary>
        private static void Shoot(Vector3 from, Vector3 to, float flight, Character by)
        {
            // Both ends are checked by the world guard because remote events can carry any values.
            if (!FinalAscentWorldGuard.Plausible(from) || !FinalAscentWorldGuard.Plausible(to)) return;
            // Tries the database scan again in case the first try came before the database was
            // loaded.
            Shroom();
            var go = new GameObject("FA_WarpShroom");
            go.transform.position = from;
            if (_shroomMesh != null)
            {
                go.AddComponent<MeshFilter>().sharedMesh = _shroomMesh;
                Renderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = _shroomSkin;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                go.transform.localScale = _shroomScale;
            }
            else
            {
                var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The primitive's collider is removed so the visual cannot collide with anything.
                UnityEngine.Object.Destroy(ball.GetComponent<Collider>());
                ball.transform.SetParent(go.transform, false);
                ball.transform.localScale = Vector3.one * 0.25f;
                var renderer = ball.GetComponent<Renderer>();
                var skin = FinalAscentLarder.ByName("M_Mushroom_Warp");
                renderer.sharedMaterial = skin != null ? skin : GlowSheet();
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            var sheet = GlowSheet();
            if (sheet != null)
            {
                var trail = go.AddComponent<TrailRenderer>();
                trail.sharedMaterial = sheet;
                trail.time = 0.25f;
                trail.widthMultiplier = 0.18f;
                trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                trail.startColor = Neon;
                trail.endColor = new Color(Neon.r, Neon.g, Neon.b, 0f);
                trail.shadowCastingMode = ShadowCastingMode.Off;
                trail.receiveShadows = false;
            }
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.color = Neon;
            light.range = 4f;
            light.intensity = 3f;
            if (_shroomTrail != null)
            {
                var fx = UnityEngine.Object.Instantiate(_shroomTrail.gameObject, go.transform, false);
                fx.transform.localPosition = Vector3.zero;
                fx.SetActive(true);
                var particles = fx.GetComponent<ParticleSystem>();
                if (particles != null) particles.Play(true);
            }
            if (!FinalAscentWeatherApi.Muted(Key)) Throw(from);
            var fly = go.AddComponent<Flight>();
            fly.From = from;
            fly.To = to;
            // The flight time is kept at 0.05 or more because Flight divides by it.
            fly.Time = Mathf.Max(0.05f, flight);
        }

        private static void Chirp(Vector3 at)
        {
            var clip = FinalAscentLarder.Sound("Au_WarpCompass");
            if (clip == null) return;
            var go = new GameObject("FA_WarpShroomSound");
            go.transform.position = at;
            var source = go.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.outputAudioMixerGroup = FinalAscentLarder.Bus();
            source.pitch = UnityEngine.Random.Range(1.2f, 1.4f);
            source.PlayOneShot(clip, 0.6f);
            UnityEngine.Object.Destroy(go, clip.length / source.pitch + 0.2f);
        }

        /// <summary>
        /// A neon flash that fades out, plus the spore puff when that resource exists.
        /// </summary>
        private static void Burst(Vector3 at)
        {
            var go = new GameObject("FA_WarpFlash");
            go.transform.position = at;
            var flash = go.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.shadows = LightShadows.None;
            flash.color = Neon;
            flash.range = 6f;
            flash.intensity = 5f;
            go.AddComponent<Fade>().Lamp = flash;
            var prefab = Resources.Load<GameObject>(PuffName);
            if (prefab == null) return;
            var cradle = new GameObject("FA_WarpPuffCradle");
            // The puff is made under an inactive parent so its scripts do not wake before they are
            // recoloured and stripped.
            cradle.SetActive(false);
            try
            {
                var puff = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity, cradle.transform);
                foreach (var particles in puff.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particles.main;
                    main.startColor = Neon;
                }
                foreach (var behaviour in puff.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    var name = behaviour.GetType().Name;
                    if (name == "AddScreenshake" || name == "SFX_PlayOneShot")
                        UnityEngine.Object.DestroyImmediate(behaviour);
                }
                // The puff is halved in size and moved out of the parent, keeping its world
                // position, before the parent is destroyed.
                puff.transform.localScale *= 0.5f;
                puff.transform.SetParent(null, true);
            }
            finally
            {
                UnityEngine.Object.Destroy(cradle);
            }
        }

        // ---------------------------------------------------------------- Charge sound

        private static void Charged(bool on)
        {
            // Builds the looping hum lazily from the local character's throw-charge audio. While
            // charging it searches at most every 5 s and warns only once.
            if (_chargeHum == null)
            {
                if (!on || Time.time < _chargeHumNext) return;
                _chargeHumNext = Time.time + 5f;
                var me = Character.localCharacter;
                var audio = me != null ? me.GetComponentInChildren<ItemAudioManager>(true) : null;
                var charge = audio != null ? audio.throwCharge : null;
                if (charge == null || charge.clip == null)
                {
                    if (!_chargeHumWarned)
                    {
                        _chargeHumWarned = true;
                        Plugin.Log.LogWarning("[FinalAscent] Warp Zone: no throw-charge sound found - charging stays silent.");
                    }
                    return;
                }
                var go = new GameObject("FA_WarpZoneCharge");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _chargeHum = go.AddComponent<AudioSource>();
                _chargeHum.clip = charge.clip;
                _chargeHum.loop = true;
                _chargeHum.playOnAwake = false;
                _chargeHum.spatialBlend = 0f;
                _chargeHum.volume = 0f;
                _chargeHum.pitch = HumPitchLow;
                _chargeHum.outputAudioMixerGroup = charge.outputAudioMixerGroup != null ? charge.outputAudioMixerGroup : FinalAscentLarder.Bus();
                Plugin.Log.LogInfo("[FinalAscent] Warp Zone: charge sound '" + charge.clip.name + "' borrowed.");
            }
            if (on)
            {
                // Charge progress from 0 to 1 over FullCharge sets the target pitch.
                var full = Mathf.Clamp01(ChargeSeconds / FullCharge);
                if (!_chargeHum.isPlaying)
                {
                    _chargeHum.volume = 0f;
                    _chargeHum.pitch = HumPitchLow;
                    _chargeHum.Play();
                }
                // Each frame volume and pitch move a share of their remaining gap toward the
                // target, so they ease in rather than jump.
                var ease = Time.deltaTime * 10f;
                _chargeHum.volume = Mathf.Lerp(_chargeHum.volume, HumLoud, ease);
                _chargeHum.pitch = Mathf.Lerp(_chargeHum.pitch, HumPitchLow + full * HumPitchRise, ease);
                return;
            }
            if (!_chargeHum.isPlaying) return;
            // Without a hold the hum fades and stops once its volume is below 0.01.
            _chargeHum.volume = Mathf.Lerp(_chargeHum.volume, 0f, Time.deltaTime * 5f);
            if (_chargeHum.volume < 0.01f) _chargeHum.Stop();
        }

        // ---------------------------------------------------------------- Glow

        private static void Glow(bool on)
        {
            // With on false the glow reaches zero within GlowFade seconds.
            _glow = Mathf.MoveTowards(_glow, on ? 1f : 0f, Time.deltaTime / GlowFade);
            if (_glow <= 0f)
            {
                // At zero every material's glow is cleared and every lamp is destroyed.
                if (Glowing.Count > 0)
                {
                    for (var i = 0; i < Glowing.Count; i++) Unlight(Glowing[i]);
                    Glowing.Clear();
                }
                return;
            }
            if (on)
            {
                // Only while in a run are new, living non-bot characters added to the list.
                foreach (var c in Character.AllCharacters)
                {
                    if (c != null && !c.isBot && c.data != null && !c.data.dead && FindLit(c) == null)
                        Glowing.Add(new Lit { Who = c });
                }
            }
            // The level breathes between 0.33 and 0.57 at full fade, and scales down as the fade
            // falls.
            var level = _glow * (GlowLevel + GlowBreath * Mathf.Sin(Time.time * 2.2f));
            // The loop runs backwards so RemoveAt does not skip entries.
            for (var i = Glowing.Count - 1; i >= 0; i--)
            {
                var lit = Glowing[i];
                if (lit.Who == null || lit.Who.data == null || lit.Who.data.dead)
                {
                    Unlight(lit);
                    Glowing.RemoveAt(i);
                }
                else
                {
                    Shine(lit, level);
                }
            }
        }

        private static Lit FindLit(Character who)
        {
            for (var i = 0; i < Glowing.Count; i++)
                if (Glowing[i].Who == who) return Glowing[i];
            return null;
        }

        private static void Shine(Lit lit, float level)
        {
            // Materials are fetched again every GlowRefresh seconds to pick up renderers that have
            // changed.
            if (Time.time >= lit.FetchAt)
            {
                lit.FetchAt = Time.time + GlowRefresh;
                lit.Skins.Clear();
                var refs = lit.Who.refs != null && lit.Who.refs.customization != null ? lit.Who.refs.customization.refs : null;
                if (refs != null && refs.PlayerRenderers != null)
                {
                    foreach (var renderer in refs.PlayerRenderers)
                    {
                        if (renderer == null) continue;
                        // Reading materials gives the renderer's own instances, so the changes do
                        // not reach shared assets.
                        foreach (var material in renderer.materials)
                        {
                            if (material != null && material.HasProperty(StatusGlow))
                                lit.Skins.Add(material);
                        }
                    }
                }
            }
            for (var i = 0; i < lit.Skins.Count; i++)
            {
                var skin = lit.Skins[i];
                // A glow already more than 0.05 stronger than this level is left as it is.
                if (skin == null || skin.GetFloat(StatusGlow) > level + 0.05f) continue;
                skin.SetColor(StatusColor, Neon);
                skin.SetFloat(StatusGlow, level);
            }
            if (lit.Lamp == null)
            {
                var go = new GameObject("FA_WarpZoneLamp");
                lit.Lamp = go.AddComponent<Light>();
                lit.Lamp.type = LightType.Point;
                lit.Lamp.shadows = LightShadows.None;
                lit.Lamp.color = Neon;
            }
            Heights(lit.Who, out _, out var head);
            lit.Lamp.transform.position = lit.Who.Center;
            // Lamp reach scales with body height, and its brightness follows the level. At level
            // 0.45 the intensity is 0.9.
            lit.Lamp.range = LampReach * head;
            lit.Lamp.intensity = LampBright * (level / GlowLevel);
        }

        /// <summary>
        /// Sets the glow of every touched material to zero and destroys the lamp; the status colour
        /// is not changed back.
        /// </summary>
        private static void Unlight(Lit lit)
        {
            for (var i = 0; i < lit.Skins.Count; i++)
                if (lit.Skins[i] != null) lit.Skins[i].SetFloat(StatusGlow, 0f);
            lit.Skins.Clear();
            if (lit.Lamp != null) UnityEngine.Object.Destroy(lit.Lamp.gameObject);
            lit.Lamp = null;
        }

        // ---------------------------------------------------------------- Prompt

        private static void Prompt(bool show)
        {
            // Hiding only deactivates the prompt; it is kept for later.
            if (!show)
            {
                if (_hint != null && _hint.activeSelf) _hint.SetActive(false);
                return;
            }
            var gui = GUIManager.instance;
            // The prompt is built once on the HUD canvas and takes its font from the interact
            // prompt when there is one.
            if (_hint == null)
            {
                if (gui == null || gui.hudCanvas == null) return;
                _hint = FinalAscentUiKit.Node("FA_WarpZonePrompt", gui.hudCanvas.transform);
                _hintText = _hint.AddComponent<TextMeshProUGUI>();
                var model = gui.interactPromptText;
                if (model != null)
                {
                    _hintText.font = model.font;
                    _hintText.fontSharedMaterial = model.fontSharedMaterial;
                }
                else if (FinalAscentUiKit.Font != null)
                {
                    _hintText.font = FinalAscentUiKit.Font;
                    _hintText.fontSharedMaterial = FinalAscentUiKit.FontMaterial;
                }
                _reachMark = KeyMark(_hintText, "UseSecondary", "<Mouse>/rightButton", "RMB");
                _climbMark = KeyMark(_hintText, "UsePrimary", "<Mouse>/leftButton", "LMB");
                _shown = -1f;
                _hintText.fontSize = 26f;
                _hintText.alignment = TextAlignmentOptions.Center;
                _hintText.raycastTarget = false;
                var rect = FinalAscentUiKit.Rect(_hint);
                rect.anchorMin = new Vector2(0.5f, 0f);
                rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.sizeDelta = new Vector2(640f, 34f);
                rect.anchoredPosition = new Vector2(0f, 54f);
                Bar();
            }
            var charging = Charging;
            var factor = charging ? Factor : 0f;
            // The text is rebuilt only when the shown factor changes, and 0 stands for not
            // charging.
            if (!Mathf.Approximately(factor, _shown))
            {
                _shown = factor;
                var label = FinalAscentText.Get("weather.x.warp");
                _hintText.text = charging
                    ? _reachMark + " " + FinalAscentText.Format("weather.x.warp.charge", new object[] { factor.ToString("0.#", CultureInfo.InvariantCulture) }) +
                      "    " + _climbMark + " " + FinalAscentText.Get("weather.x.warp.cancel")
                    : _reachMark + " " + label + "  <size=75%>(" + FinalAscentText.Get("weather.x.warp.hold") + ")</size>";
            }
            var ink = Aiming == Aim.Player ? Locked : FinalAscentUiKit.Chalk;
            // Full opacity when something is aimed at, 0.75 while charging or chargeable, 0.45
            // otherwise.
            ink.a = Aiming != Aim.None ? 1f : charging || _chargeable ? 0.75f : 0.45f;
            _hintText.color = ink;
            if (_bar != null)
            {
                if (_bar.activeSelf != charging) _bar.SetActive(charging);
                if (charging && _barFill != null)
                    _barFill.sizeDelta = new Vector2(BarWidth * Mathf.Clamp01(ChargeSeconds / FullCharge), BarHeight);
            }
            if (!_hint.activeSelf) _hint.SetActive(true);
        }

        private static void Bar()
        {
            _bar = FinalAscentUiKit.Node("FA_WarpZoneCharge", _hint.transform);
            var rect = FinalAscentUiKit.Rect(_bar);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(BarWidth, BarHeight);
            rect.anchoredPosition = new Vector2(0f, -3f);
            FinalAscentUiKit.Box(_bar, new Color(0f, 0f, 0f, 0.55f), null).raycastTarget = false;
            var fill = FinalAscentUiKit.Node("Fill", _bar.transform);
            _barFill = FinalAscentUiKit.Rect(fill);
            _barFill.anchorMin = _barFill.anchorMax = new Vector2(0f, 0.5f);
            _barFill.pivot = new Vector2(0f, 0.5f);
            _barFill.anchoredPosition = Vector2.zero;
            _barFill.sizeDelta = new Vector2(0f, BarHeight);
            FinalAscentUiKit.Box(fill, ChargeInk, null).raycastTarget = false;
            // Tick marks sit at the inner step boundaries, at 1 s and 2 s, which is one and two
            // thirds of the bar.
            for (var i = 1; i < Steps.Length - 1; i++)
            {
                var step = FinalAscentUiKit.Node("Step", _bar.transform);
                var stepRect = FinalAscentUiKit.Rect(step);
                stepRect.anchorMin = stepRect.anchorMax = new Vector2(i * StepTime / FullCharge, 0.5f);
                stepRect.pivot = new Vector2(0.5f, 0.5f);
                stepRect.anchoredPosition = Vector2.zero;
                stepRect.sizeDelta = new Vector2(2f, 11f);
                FinalAscentUiKit.Box(step, FinalAscentUiKit.Chalk, null).raycastTarget = false;
            }
            _bar.SetActive(false);
        }

        /// <summary>
        /// Returns a sprite tag for the first mouse or keyboard binding of the action, falling back
        /// to the given path. When no sprite exists it returns a bracketed display name.
        /// </summary>
        private static string KeyMark(TextMeshProUGUI text, string actionName, string fallbackPath, string fallbackName)
        {
            var action = InputSystem.actions?.FindAction(actionName, false);
            string path = null;
            if (action != null)
            {
                foreach (var binding in action.bindings)
                {
                    var effective = binding.effectivePath;
                    if (string.IsNullOrEmpty(effective)) continue;
                    if (effective.Contains("<Mouse>") || effective.Contains("<Keyboard>"))
                    {
                        path = effective;
                        break;
                    }
                }
            }
            path = path ?? fallbackPath;
            try
            {
                var sprites = SingletonAsset<InputSpriteData>.Instance;
                if (sprites != null && sprites.keyboardSprites != null)
                {
                    var tag = sprites.GetSpriteTagFromInputPathKeyboard(path);
                    if (!string.IsNullOrEmpty(tag))
                    {
                        // The sprite asset is set on the text so the returned tag can be drawn.
                        text.spriteAsset = sprites.keyboardSprites;
                        return tag;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Any exception from the sprite lookup is ignored and ends here.
            return "[" + (action != null ? action.GetBindingDisplayString() : fallbackName) + "]";
        }

        // ---------------------------------------------------------------- Nested types

        private sealed class Ear : IOnEventCallback
        {
            public void OnEvent(EventData photonEvent)
            {
                if (photonEvent.Code != EventCode) return;
                // Payloads with a different length, a wrong magic value or wrong element types are
                // dropped without any reply.
                if (!(photonEvent.CustomData is object[] data) || data.Length != 6) return;
                if (!(data[0] is int magic) || magic != Magic) return;
                if (!(data[1] is int kind) || !(data[2] is Vector3 at) || !(data[3] is Vector3 to) ||
                    !(data[4] is float flight) || !(data[5] is int arg)) return;
                Heard(kind, at, to, flight, arg, photonEvent.Sender);
            }
        }

        private sealed class Flight : MonoBehaviour
        {
            internal Vector3 From;
            internal Vector3 To;
            internal float Time;
            private float _age;

            private void Update()
            {
                _age += UnityEngine.Time.deltaTime;
                // Progress from 0 to 1 over the flight time moves the shroom from From to To.
                var t = Mathf.Clamp01(_age / Time);
                // The arc peaks halfway at 4 % of the distance, never above 1.5. A 20 m shot peaks
                // 0.8 above the straight line.
                var arc = Mathf.Sin(t * Mathf.PI) * Mathf.Min(1.5f, Vector3.Distance(From, To) * 0.04f);
                transform.position = Vector3.Lerp(From, To, t) + Vector3.up * arc;
                transform.Rotate(0f, 900f * UnityEngine.Time.deltaTime, 400f * UnityEngine.Time.deltaTime, Space.Self);
                if (t < 1f) return;
                // On arrival the burst plays at the target and the visual removes itself.
                Burst(To);
                Destroy(gameObject);
            }
        }

        private sealed class Fade : MonoBehaviour
        {
            internal Light Lamp;
            private float _age;

            private void Update()
            {
                _age += Time.deltaTime;
                // Intensity falls from 5 to 0 over 0.35 s, and then the flash object is destroyed.
                if (Lamp != null) Lamp.intensity = Mathf.Lerp(5f, 0f, _age / 0.35f);
                if (_age >= 0.35f) Destroy(gameObject);
            }
        }

        private sealed class Lit
        {
            internal Character Who;
            /// <summary>
            /// Time after which Shine fetches this character's materials again.
            /// </summary>
            internal float FetchAt;
            internal Light Lamp;
            internal readonly List<Material> Skins = new List<Material>();
        }

        internal enum Aim
        {
            None = 0,
            Ground = 1,
            Player = 2,
        }
    }
}

/*
 * Gives each player character a spotlight torch during darkness and answers questions about those
 * beams. A postfix on Character.Awake puts one FinalAscentTorchSync on the character's PhotonView
 * object. Once Install has run, FinalAscentTorches keeps one beam per living player each
 * LateUpdate while darkness lift is above zero: it creates the beam when needed, then aims, places
 * and tunes it, and removes beams of characters no longer listed. When lift falls to zero, it
 * destroys every beam. The static LitBy, AimOf and Seen methods read the same beam dictionary.
 * FinalAscentSelfGlow, started by Ensure, adds an unshadowed point light near the viewer.
 */
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentTorchAttach
    {
        private static void Postfix(Character __instance)
        {
            PhotonView photonView = __instance.GetComponentInParent<PhotonView>();
            // Only one sync component per view; the RPC cache is refreshed so Photon finds RPC
            // methods on the newly added component.
            if (photonView == null || photonView.GetComponent<FinalAscentTorchSync>() != null)
            {
                return;
            }
            photonView.gameObject.AddComponent<FinalAscentTorchSync>();
            photonView.RefreshRpcMonoBehaviourCache();
        }
    }

    internal sealed class FinalAscentTorches : MonoBehaviour
    {
        // One beam per live character.
        private readonly Dictionary<Character, Torch> _beams = new Dictionary<Character, Torch>();
        /// <summary>
        /// Scratch list reused by Sweep, so keys are removed only after enumerating the dictionary,
        /// since changing it mid-foreach would throw.
        /// </summary>
        private readonly List<Character> _gone = new List<Character>();
        private static FinalAscentTorches _instance;
        /// <summary>
        /// Makes the lamps-on log line appear once per dark period; Douse resets it.
        /// </summary>
        private bool _told;

        internal static void Install()
        {
            // Repeated calls return while the first host exists; DontDestroyOnLoad keeps the host
            // across scene loads.
            if (_instance != null) { return; }
            GameObject host = new GameObject("FA_Torches");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentTorches>();
        }

        private const string Tag = "[FinalAscent]";

        private void LateUpdate()
        {
            long tick = FinalAscentDarkness.ProbeBegin();
            LateTick();
            FinalAscentDarkness.ProbeAdd("Torches", tick);
        }

        /// <summary>
        /// Number of beams this frame that cast shadows with positive strength; reset to zero when
        /// darkness ends.
        /// </summary>
        internal static int Shadowed;
        private const float NightmareDim = 0.5f;

        private void LateTick()
        {
            float lift = FinalAscentDarkSky.Lift;
            // With no darkness, every beam is destroyed rather than only disabled.
            if (lift <= 0f)
            {
                Shadowed = 0;
                Douse();
                return;
            }
            int shadowed = 0;
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character who = all[i];
                if (who == null || who.data == null || who.refs == null || who.data.dead) { continue; }
                Torch torch = Lamp(who);
                if (torch == null || torch.Beam == null) { continue; }
                // An unlit torch throws nothing.
                if (!FinalAscentFlashlight.Burning(who)) { torch.Beam.enabled = false; torch.Aim = Vector3.zero; torch.Sway = Vector3.zero; continue; }
                Bodypart head;
                // Without a head bodypart the beam is hidden, but its aim and sway are kept.
                if (!who.refs.ragdoll.partDict.TryGetValue(BodypartType.Head, out head) || head == null)
                {
                    torch.Beam.enabled = false;
                    continue;
                }
                Vector3 look = who.data.lookDirection;
                // A near-zero look direction falls back to the head's forward, so LookRotation
                // gets a usable vector.
                if (look.sqrMagnitude < 0.001f) { look = head.transform.forward; }
                torch.Aim = Wobble(torch, look);
                // The lamp follows the ball when the body is rolled; an unrolled body keeps the
                // head spot.
                FinalAscentBallBody rolled = FinalAscentBallBody.Rolled(who);
                Vector3 at = rolled != null ? rolled.Middle + Vector3.up * (rolled.Radius + 0.1f) : head.transform.position;
                // A rolled body places the anchor 0.1 above the ball's top, so radius 0.5 puts it
                // 0.6 above Middle. Either way the light sits Ahead (0.25) further along the aim.
                torch.Beam.transform.position = at + torch.Aim * Ahead;
                torch.Beam.transform.rotation = Quaternion.LookRotation(torch.Aim);
                // Fade-in: the factor is lift times four, capped at 1. Lift 0.1 gives 0.4, and
                // full brightness is reached from lift 0.25.
                float waxing = Mathf.Clamp01(lift * 4f);
                float dim = FinalAscentWeatherApi.Nightmare("dark") ? NightmareDim : 1f;
                torch.Beam.intensity = FinalAscentLightKnobs.TorchBright * FinalAscentLightKnobs.LightGain * waxing
                    * dim * FinalAscentBlackout.Beam(who);
                torch.Beam.range = FinalAscentLightKnobs.TorchReach;
                torch.Beam.spotAngle = FinalAscentLightKnobs.TorchWide;
                torch.Beam.innerSpotAngle = Mathf.Min(FinalAscentLightKnobs.TorchCore, FinalAscentLightKnobs.TorchWide);
                torch.Beam.shadowStrength = FinalAscentLightKnobs.TorchShadow;
                // The viewer's own beam starts shadowing 1.6 away, scaled by body size, so the own
                // body is skipped; other beams use 0.3. A rolled ball raises this to at least its
                // diameter plus Ahead, so radius 0.5 gives 1.25.
                float clearance = who == FinalAscentViewer.Viewer
                    ? OwnBody * FinalAscentSizeBody.FactorOf(who) : OtherNear;
                if (rolled != null) { clearance = Mathf.Max(clearance, 2f * rolled.Radius + Ahead); }
                if (!Mathf.Approximately(torch.Beam.shadowNearPlane, clearance))
                {
                    // The stored near plane is clamped to the range 0.1 to 10.
                    torch.Beam.shadowNearPlane = Mathf.Clamp(clearance, 0.1f, 10f);
                }
                // With the lite mode off, every beam casts soft shadows. With it on, only the
                // viewer's beam casts hard shadows and the others cast none.
                LightShadows mode = !FinalAscentDarkLite.On
                    ? LightShadows.Soft
                    : who == FinalAscentViewer.Viewer ? LightShadows.Hard : LightShadows.None;
                if (torch.Beam.shadows != mode)
                {
                    torch.Beam.shadows = mode;
                    if (mode != LightShadows.None) { FinalAscentDarkness.ProbeMark("first torch shadow"); }
                }
                torch.Beam.enabled = true;
                if (torch.Beam.shadows != LightShadows.None && torch.Beam.shadowStrength > 0f) { shadowed++; }
            }
            Shadowed = shadowed;
            // Sweep runs after the loop and compares the beam keys against this frame's player
            // list.
            Sweep(all);
        }

        /// <summary>
        /// Returns the smoothed beam aim when the character has a torch with a non-zero aim.
        /// Otherwise it returns the raw look direction, or world forward when there is no data.
        /// </summary>
        internal static Vector3 AimOf(Character who)
        {
            Torch torch;
            if (_instance != null && who != null && _instance._beams.TryGetValue(who, out torch)
                && torch != null && torch.Aim.sqrMagnitude > 0.001f)
            {
                return torch.Aim;
            }
            return who != null && who.data != null ? who.data.lookDirection : Vector3.forward;
        }

        /// <summary>
        /// A point counts when it lies within range, not at the origin, and within half the spot
        /// angle of the beam's forward. A 60-degree spot accepts up to 30 degrees off-axis. The
        /// first match in dictionary order wins, so away is that beam's distance, not necessarily
        /// the nearest.
        /// </summary>
        internal static bool LitBy(Vector3 point, out float away)
        {
            away = 0f;
            if (_instance == null) { return false; }
            foreach (KeyValuePair<Character, Torch> pair in _instance._beams)
            {
                Light beam = pair.Value != null ? pair.Value.Beam : null;
                if (beam == null || !beam.enabled || beam.intensity <= 0.01f) { continue; }
                Vector3 offset = point - beam.transform.position;
                float distance = offset.magnitude;
                if (distance > beam.range || distance < 0.001f) { continue; }
                if (Vector3.Angle(beam.transform.forward, offset) > beam.spotAngle * 0.5f) { continue; }
                away = distance;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Describes only the viewer's enabled beam. The cone is given as cosines of the outer and
        /// inner half-angles: 60 degrees gives about 0.866. Strength is intensity over the undimmed
        /// maximum, clamped to 0..1, so a half-faded beam reports 0.5.
        /// </summary>
        internal static bool Seen(out Vector3 at, out Vector3 dir, out float reach, out Vector2 cone, out float strength)
        {
            at = Vector3.zero; dir = Vector3.forward; reach = 0f; cone = Vector2.zero; strength = 0f;
            Character viewer = FinalAscentViewer.Viewer;
            Torch mine;
            if (_instance == null || viewer == null || !_instance._beams.TryGetValue(viewer, out mine)
                || mine == null || mine.Beam == null || !mine.Beam.enabled || mine.Beam.intensity <= 0.01f) { return false; }
            Light beam = mine.Beam;
            at = beam.transform.position; dir = beam.transform.forward; reach = beam.range;
            cone = new Vector2(Mathf.Cos(beam.spotAngle * 0.5f * Mathf.Deg2Rad), Mathf.Cos(beam.innerSpotAngle * 0.5f * Mathf.Deg2Rad));
            float ceiling = FinalAscentLightKnobs.TorchBright * FinalAscentLightKnobs.LightGain;
            strength = ceiling > 0f ? Mathf.Clamp01(beam.intensity / ceiling) : 0f;
            return true;
        }

        private const float OtherNear = 0.3f;
        private const float OwnBody = 1.6f;
        /// <summary>
        /// Distance the light sits in front of its anchor along the aim.
        /// </summary>
        private const float Ahead = 0.25f;

        /// <summary>
        /// Spring-damped aim. Sway is pushed toward the look direction by Stiff, decays by Damp,
        /// and moves the aim by sway times dt. With dt 0.02, sway gains 1.7 times the difference,
        /// then keeps about 0.835 of itself. A zero aim, meaning a new or unlit torch, snaps
        /// straight to look. dt is capped at 0.05 to limit large jumps.
        /// </summary>
        private static Vector3 Wobble(Torch torch, Vector3 look)
        {
            if (torch.Aim.sqrMagnitude < 0.001f) { torch.Sway = Vector3.zero; return look; }
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            torch.Sway += (look - torch.Aim) * (Stiff * dt);
            torch.Sway *= Mathf.Exp(-Damp * dt);
            return (torch.Aim + torch.Sway * dt).normalized;
        }

        private Torch Lamp(Character who)
        {
            Torch torch;
            // If the Light was destroyed elsewhere, a fresh spot light replaces it under the same
            // key. A new beam starts at zero intensity until LateTick tunes it.
            if (_beams.TryGetValue(who, out torch) && torch != null && torch.Beam != null) { return torch; }
            GameObject host = new GameObject("FA_Torch");
            Light beam = host.AddComponent<Light>();
            beam.type = LightType.Spot;
            beam.range = FinalAscentLightKnobs.TorchReach;
            beam.spotAngle = FinalAscentLightKnobs.TorchWide;
            beam.innerSpotAngle = Mathf.Min(FinalAscentLightKnobs.TorchCore, FinalAscentLightKnobs.TorchWide);
            beam.color = Glow;
            beam.intensity = 0f;
            beam.shadows = LightShadows.Soft;
            beam.shadowStrength = 1f;
            beam.shadowNearPlane = OtherNear;
            torch = new Torch { Beam = beam };
            _beams[who] = torch;
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo(Tag + $" Darkness: lamps on - cone {FinalAscentLightKnobs.TorchWide:0}/{FinalAscentLightKnobs.TorchCore:0} degrees, "
                    + $"{FinalAscentLightKnobs.TorchReach:0}m, shadows {beam.shadows}. Values: {FinalAscentLightKnobs.Line()}");
            }
            return torch;
        }

        private void Sweep(List<Character> all)
        {
            _gone.Clear();
            foreach (KeyValuePair<Character, Torch> pair in _beams)
            {
                // Beams whose character is destroyed, has no data, is dead or is missing from this
                // frame's list are marked for removal.
                if (pair.Key == null || pair.Key.data == null || pair.Key.data.dead || !all.Contains(pair.Key))
                {
                    _gone.Add(pair.Key);
                }
            }
            for (int i = 0; i < _gone.Count; i++)
            {
                Torch torch;
                if (_beams.TryGetValue(_gone[i], out torch) && torch != null && torch.Beam != null)
                {
                    // The beam's whole host object is destroyed along with the light.
                    Destroy(torch.Beam.gameObject);
                }
                _beams.Remove(_gone[i]);
            }
        }

        private void Douse()
        {
            // The early return skips work on frames after the first dark-free one.
            if (_beams.Count == 0) { return; }
            foreach (Torch torch in _beams.Values)
            {
                if (torch != null && torch.Beam != null) { Destroy(torch.Beam.gameObject); }
            }
            _beams.Clear();
            _told = false;
        }

        private static readonly Color Glow = new Color(1.0f, 0.95f, 0.86f, 1f);
        private const float Stiff = 85f;
        private const float Damp = 9f;

        /// <summary>
        /// Aim is the smoothed unit direction and Sway its rate of change; a zero Aim means the
        /// torch is not yet aimed.
        /// </summary>
        private sealed class Torch
        {
            internal Light Beam;
            internal Vector3 Aim;
            internal Vector3 Sway;
        }
    }

    internal sealed class FinalAscentSelfGlow : MonoBehaviour
    {
        private static FinalAscentSelfGlow _instance;
        private Light _lamp;

        internal static void Ensure()
        {
            if (_instance != null) { return; }
            GameObject host = new GameObject("FA_SelfGlow");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentSelfGlow>();
        }

        private void LateUpdate()
        {
            float lift = FinalAscentDarkSky.Lift;
            Character viewer = FinalAscentViewer.Viewer;
            // The lamp is hidden, not destroyed, when darkness is off, there is no viewer, or dark
            // weather is impossible.
            if (lift <= 0f || viewer == null || FinalAscentWeatherApi.Impossible("dark"))
            {
                if (_lamp != null) { _lamp.enabled = false; }
                return;
            }
            if (_lamp == null)
            {
                // No shadows: this is the ball's own light.
                GameObject host = new GameObject("FA_SelfGlowLamp");
                // The lamp is a child of this persistent object, so it survives scene loads with
                // it.
                host.transform.SetParent(transform, false);
                _lamp = host.AddComponent<Light>();
                _lamp.type = LightType.Point;
                _lamp.shadows = LightShadows.None;
                _lamp.color = FinalAscentLightKnobs.SelfGlowColor;
            }
            Camera camera = Camera.main;
            Vector3 worldForward = camera != null ? camera.transform.forward : viewer.transform.forward;
            worldForward.Normalize();
            // The lamp is placed SelfGlowBack behind the viewer's center along the camera's
            // forward, between the viewer and a camera looking at it.
            _lamp.transform.position = viewer.Center - worldForward * FinalAscentLightKnobs.SelfGlowBack;
            // Color, reach and intensity are reapplied each frame, so knob changes show up live;
            // intensity scales linearly with lift.
            _lamp.color = FinalAscentLightKnobs.SelfGlowColor;
            _lamp.range = FinalAscentLightKnobs.SelfGlowReach;
            _lamp.intensity = FinalAscentLightKnobs.SelfGlow * FinalAscentLightKnobs.LightGain * lift;
            // A SelfGlow knob of zero or less leaves the lamp off.
            _lamp.enabled = FinalAscentLightKnobs.SelfGlow > 0f;
        }
    }
}

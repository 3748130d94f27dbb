using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// A spot lamp carried by each living climber once the sky darkens.
    /// The beam starts at the right hand (or above a rolled ball), points
    /// along the climber's look direction through a damped spring, and fades
    /// in with the dark. Lamps of dead or departed characters are destroyed.
    /// </summary>
    internal sealed class FinalAscentTorches : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";

        // Warm white for the beams; halved under the nightmare dark.
        private static readonly Color Glow = new Color(1f, 0.95f, 0.86f);
        private const float NightmareDim = 0.5f;

        // Spring stiffness and damping for the beam's sway, and how far
        // ahead of the hand the beam starts.
        private const float Stiff = 85f;
        private const float Damp = 9f;
        private const float Ahead = 0.25f;

        // Shadow near planes: the viewer's own lamp (scaled by body size)
        // and everyone else's.
        private const float OwnBody = 1.6f;
        private const float OtherNear = 0.3f;

        private static FinalAscentTorches _instance;

        private void LateUpdate()
        {
            // The timing probe wraps the whole tick, so an early return inside LateTick is still
            // measured.
            long from = FinalAscentDarkness.ProbeBegin();
            LateTick();
            FinalAscentDarkness.ProbeAdd("Torches", from);
        }

        private void LateTick()
        {
            float lift = FinalAscentDarkSky.Lift;
            // With no dark at all every lamp is destroyed rather than dimmed, and the shadow count
            // drops to zero.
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
                // Dead characters get no update here; Sweep then destroys their lamps later in
                // this tick.
                if (who == null || who.data == null || who.refs == null || who.data.dead)
                    continue;
                Torch torch = Lamp(who);
                if (torch == null || torch.Beam == null)
                    continue;
                if (!FinalAscentFlashlight.Burning(who))
                {
                    // Clearing Aim makes Wobble snap straight to the look direction when the lamp
                    // lights again, instead of springing in from a stale heading.
                    torch.Beam.enabled = false;
                    torch.Aim = Vector3.zero;
                    torch.Sway = Vector3.zero;
                    continue;
                }

                // The lamp rides the right hand; without one there is no beam.
                if (!who.refs.ragdoll.partDict.TryGetValue(BodypartType.Hand_R, out Bodypart hand) || hand == null)
                {
                    torch.Beam.enabled = false;
                    continue;
                }

                Vector3 heading = who.data.lookDirection;
                // A near-zero look direction would make LookRotation degenerate, so the hand's
                // forward stands in.
                if (heading.sqrMagnitude < 0.001f)
                    heading = hand.transform.forward;
                torch.Aim = Wobble(torch, heading);

                // On a rolled ball the beam starts just above the ball's top.
                FinalAscentBallBody rolled = FinalAscentBallBody.Rolled(who);
                Vector3 place = rolled != null
                    ? rolled.Middle + Vector3.up * (rolled.Radius + 0.1f)
                    : hand.transform.position;
                torch.Beam.transform.position = place + torch.Aim * Ahead;
                torch.Beam.transform.rotation = Quaternion.LookRotation(torch.Aim, Vector3.up);

                // Fades in with the dark; dimmer under the nightmare dark.
                float life = Mathf.Clamp01(lift * 4f);
                float nm = FinalAscentWeatherApi.Nightmare("dark") ? NightmareDim : 1f;
                torch.Beam.intensity = FinalAscentLightKnobs.TorchBright
                    * FinalAscentLightKnobs.LightGain * life * nm;
                torch.Beam.range = FinalAscentLightKnobs.TorchReach;
                torch.Beam.spotAngle = FinalAscentLightKnobs.TorchWide;
                torch.Beam.innerSpotAngle =
                    Mathf.Min(FinalAscentLightKnobs.TorchCore, FinalAscentLightKnobs.TorchWide);
                torch.Beam.shadowStrength = FinalAscentLightKnobs.TorchShadow;

                // Shadows start past the body; the viewer's own lamp starts
                // farther out, and a rolled ball pushes it past the ball.
                float near = who == FinalAscentViewer.Viewer
                    ? OwnBody * FinalAscentSizeBody.FactorOf(who) : OtherNear;
                // A rolled ball's shadows start past its far side: with radius 0.5 the near plane
                // is at least 2*0.5+0.25 = 1.25.
                if (rolled != null)
                    near = Mathf.Max(near,
                        2f * rolled.Radius + Ahead);
                // The near plane is written only when it changes; the stored value is clamped to
                // 0.1..10, so an out-of-range target differs every frame and is rewritten each
                // time.
                if (!Mathf.Approximately(torch.Beam.shadowNearPlane, near))
                    torch.Beam.shadowNearPlane = Mathf.Clamp(near, 0.1f, 10f);

                // Soft shadows unless the lite mode is on; then only the
                // viewer's own lamp casts hard shadows and the rest none.
                LightShadows wanted =
                    !FinalAscentDarkLite.On ? LightShadows.Soft
                    : who == FinalAscentViewer.Viewer ? LightShadows.Hard
                    : LightShadows.None;
                // Shadow mode is assigned only on change, so the probe mark fires when a lamp
                // switches to casting shadows, not every frame.
                if (torch.Beam.shadows != wanted)
                {
                    torch.Beam.shadows = wanted;
                    if (wanted != LightShadows.None)
                        FinalAscentDarkness.ProbeMark("first torch shadow");
                }
                torch.Beam.enabled = true;
                // Shadowed counts lamps that actually cast visible shadows this frame.
                if (torch.Beam.shadows != LightShadows.None && torch.Beam.shadowStrength > 0f)
                    shadowed++;
            }
            Shadowed = shadowed;

            // Lamps live on this object, not on the characters, so lamps of
            // characters that are gone are destroyed here.
            Sweep(all);
        }

        /// <summary>
        /// Where this character's lamp points, falling back to the look direction.
        /// </summary>
        internal static Vector3 AimOf(Character who)
        {
            // An aim below the threshold means the lamp has not swung yet, so the raw look
            // direction is returned instead.
            if (_instance != null && who != null
                && _instance._beams.TryGetValue(who, out Torch torch)
                && torch != null && torch.Aim.sqrMagnitude > 0.001f)
                return torch.Aim;
            // Vector3.forward is the last fallback when the character has no data.
            return who != null && who.data != null
                ? who.data.lookDirection : Vector3.forward;
        }

        /// <summary>
        /// Swings the beam toward the look direction through a damped spring.
        /// A lamp without an aim yet points straight along the look direction.
        /// </summary>
        private static Vector3 Wobble(Torch torch, Vector3 look)
        {
            // A lamp with no aim yet takes the look direction at once and drops any leftover sway.
            if (torch.Aim.sqrMagnitude < 0.001f)
            {
                torch.Sway = Vector3.zero;
                return look;
            }
            // A long frame is capped at 50 ms so one hitch cannot fling the spring past its
            // target.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // Sway gains speed toward the look direction, then decays by exp(-Damp*dt): at 60 fps
            // about 14% is lost each frame.
            torch.Sway += (look - torch.Aim) * (Stiff * dt);
            torch.Sway *= Mathf.Exp(-Damp * dt);
            // Normalising keeps Aim a unit vector, which LitBy and LookRotation rely on.
            return (torch.Aim + torch.Sway * dt).normalized;
        }

        private Torch Lamp(Character who)
        {
            // A lamp whose Light was destroyed elsewhere is replaced by a fresh one under the same
            // key.
            if (_beams.TryGetValue(who, out Torch torch) && torch != null && torch.Beam != null)
                return torch;

            Light beam = new GameObject("FA_Torch").AddComponent<Light>();
            beam.type = LightType.Spot;
            beam.range = FinalAscentLightKnobs.TorchReach;
            beam.spotAngle = FinalAscentLightKnobs.TorchWide;
            beam.innerSpotAngle =
                Mathf.Min(FinalAscentLightKnobs.TorchCore, FinalAscentLightKnobs.TorchWide);
            beam.color = Glow;
            // New lamps start dark; the tick sets the real intensity before enabling them.
            beam.intensity = 0f;
            beam.shadows = LightShadows.Soft;
            beam.shadowStrength = 1f;
            beam.shadowNearPlane = OtherNear;
            torch = new Torch { Beam = beam };
            _beams[who] = torch;

            // The settings line is logged once per dark spell; Douse resets the flag.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogInfo($"{Tag} Darkness: lamps on - cone "
                    + $"{FinalAscentLightKnobs.TorchWide:0}/{FinalAscentLightKnobs.TorchCore:0} degrees, "
                    + $"{FinalAscentLightKnobs.TorchReach:0}m, shadows {beam.shadows}. Values: "
                    + FinalAscentLightKnobs.Line());
            }
            return torch;
        }

        private readonly Dictionary<Character, Torch> _beams = new Dictionary<Character, Torch>();
        // Reused every frame.
        private readonly List<Character> _gone = new List<Character>();

        /// <summary>
        /// Written every tick; zero whenever the sky is not dark.
        /// </summary>
        internal static int Shadowed;

        /// <summary>True if any lit lamp cone reaches this point.</summary>
        internal static bool LitBy(Vector3 point, out float away)
        {
            away = 0f;
            if (_instance == null)
                return false;
            foreach (KeyValuePair<Character, Torch> entry in _instance._beams)
            {
                Light b = entry.Value != null ? entry.Value.Beam : null;
                // Disabled or nearly dark lamps give no shelter even if their cone covers the
                // point.
                if (b == null || !b.enabled || b.intensity <= 0.01f)
                    continue;
                Vector3 d = point - b.transform.position;
                float dist = d.magnitude;
                // A point sitting on the lamp itself is skipped because its angle to the beam is
                // undefined.
                if (dist > b.range || dist < 0.001f)
                    continue;
                // The spot angle is the full cone, so half of it is compared to the angle off the
                // beam axis.
                if (Vector3.Angle(b.transform.forward, d) > b.spotAngle * 0.5f)
                    continue;
                away = dist;
                return true;
            }
            return false;
        }

        /// <summary>One beam per carrier, swung independently.</summary>
        private sealed class Torch
        {
            public Light Beam;
            public Vector3 Aim;
            public Vector3 Sway;
        }

        private void Sweep(List<Character> all)
        {
            // Keys are gathered first because the dictionary cannot be changed while it is being
            // enumerated.
            _gone.Clear();
            foreach (KeyValuePair<Character, Torch> entry in _beams)
                if (entry.Key == null || entry.Key.data == null
                    || entry.Key.data.dead || !all.Contains(entry.Key))
                    _gone.Add(entry.Key);
            for (int j = 0; j < _gone.Count; j++)
            {
                if (_beams.TryGetValue(_gone[j], out Torch lamp) && lamp != null && lamp.Beam != null)
                    Destroy(lamp.Beam.gameObject);
                // The key is removed even when its Light is already gone, so stale entries never
                // pile up.
                _beams.Remove(_gone[j]);
            }
        }

        private void Douse()
        {
            if (_beams.Count == 0)
                return;
            foreach (Torch lamp in _beams.Values)
                if (lamp != null && lamp.Beam != null)
                    Destroy(lamp.Beam.gameObject);
            _beams.Clear();
            _told = false;
        }

        private bool _told;

        internal static void Install()
        {
            // Only one carrier object ever exists; repeated calls do nothing.
            if (_instance != null)
                return;
            GameObject carrier = new GameObject("FA_Torches");
            // The carrier survives scene loads, so lamps and the dictionary persist across levels.
            DontDestroyOnLoad(carrier);
            _instance = carrier.AddComponent<FinalAscentTorches>();
        }
    }

    /// <summary>
    /// A little light around the local player: one cheap point light without
    /// shadows, held behind the view so the surroundings stay readable.
    /// </summary>
    internal sealed class FinalAscentSelfGlow : MonoBehaviour
    {
        private static FinalAscentSelfGlow _instance;

        internal static void Ensure()
        {
            if (_instance != null)
                return;
            GameObject carrier = new GameObject("FA_SelfGlow");
            DontDestroyOnLoad(carrier);
            _instance = carrier.AddComponent<FinalAscentSelfGlow>();
        }

        private Light _lamp;

        private void LateUpdate()
        {
            float lift = FinalAscentDarkSky.Lift;
            Character me = FinalAscentViewer.Viewer;
            // With no viewer, no dark, or the dark marked impossible, the glow is only disabled,
            // never destroyed, so it can light again without rebuilding.
            if (lift <= 0f || me == null || FinalAscentWeatherApi.Impossible("dark"))
            {
                if (_lamp != null)
                    _lamp.enabled = false;
                return;
            }
            if (_lamp == null)
            {
                GameObject shell = new GameObject("FA_SelfGlowLamp");
                shell.transform.SetParent(transform, false);
                _lamp = shell.AddComponent<Light>();
                _lamp.type = LightType.Point;
                _lamp.shadows = LightShadows.None;
                _lamp.color = FinalAscentLightKnobs.SelfGlowColor;
            }
            // Behind the camera's view when there is a camera, otherwise
            // behind the body's own forward.
            Camera eyes = Camera.main;
            Vector3 toward = eyes != null ? eyes.transform.forward : me.transform.forward;
            toward.Normalize();
            // The glow sits behind the view so it lights what lies ahead without a bright spot in
            // the camera's face.
            _lamp.transform.position = me.Center - toward * FinalAscentLightKnobs.SelfGlowBack;
            _lamp.color = FinalAscentLightKnobs.SelfGlowColor;
            _lamp.range = FinalAscentLightKnobs.SelfGlowReach;
            _lamp.intensity = FinalAscentLightKnobs.SelfGlow * FinalAscentLightKnobs.LightGain * lift;
            // A zero SelfGlow setting switches the light off while still keeping it positioned.
            _lamp.enabled = FinalAscentLightKnobs.SelfGlow > 0f;
        }
    }
}

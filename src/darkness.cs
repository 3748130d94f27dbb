/*
 * Darkens the game's day-night sky on a timed fade, and adds a frame-time check that can switch to
 * a cheaper light setup and a rare creepy face swap for players. FinalAscentDarkSky patches
 * DayNightManager.UpdateCycle. Its prefix moves the shared Lift value toward Wanted. Its postfix
 * then scales down the sun, moon, flare and sky gradient that the game has just set, and turns the
 * sun and moon shadows off near full darkness. FinalAscentDarkLite.Watch reads Full to time its
 * measurement window, and FinalAscentCreepy.Shade is given the lift to roll faces on each entry
 * into full darkness. FinalAscentLightKnobs holds the shared tuning values.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Harmony runs Prefix before the game's UpdateCycle and Postfix after it, so the postfix
    /// overrides the lights and sky colors the game has just written for this frame.
    /// </summary>
    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class FinalAscentDarkSky
    {
        /// <summary>
        /// Lift moves by deltaTime / 5 each frame, so a full fade in either direction takes five
        /// seconds of scaled game time.
        /// </summary>
        private const float FadeSeconds = 5f;
        /// <summary>
        /// Sun and moon are pulled toward this tiny nonzero intensity rather than to zero.
        /// </summary>
        private const float Dim = 0.0001f;
        /// <summary>
        /// Target of the fade: true pulls Lift toward 1, false toward 0.
        /// </summary>
        internal static bool Wanted;
        /// <summary>
        /// Fade progress, kept within 0..1 by MoveTowards; 0 leaves the game's sky untouched.
        /// </summary>
        internal static float Lift;
        /// <summary>
        /// True only once the fade has fully arrived at 1, not while still rising.
        /// </summary>
        internal static bool Full => Lift >= 1f;
        /// <summary>
        /// Time.frameCount of the last Prefix run, or -1 before the first one.
        /// </summary>
        internal static int DrivenFrame = -1;
        /// <summary>
        /// Makes the sky-cap log line appear once per darkening; Drive clears it when Lift falls
        /// back to 0.
        /// </summary>
        private static bool _saidSky;

        /// <summary>
        /// Shader global IDs are looked up once so the per-frame gets and sets skip the string
        /// lookup.
        /// </summary>
        private static readonly int TopKey = Shader.PropertyToID("SkyTopColor");
        private static readonly int MidKey = Shader.PropertyToID("SkyMidColor");
        private static readonly int LowKey = Shader.PropertyToID("SkyBottomColor");
        /// <summary>
        /// Original shadow mode of each light whose shadows were switched off; a light with an
        /// entry has already been changed and is restored from it.
        /// </summary>
        private static readonly Dictionary<Light, LightShadows> _shadowed
            = new Dictionary<Light, LightShadows>();
        /// <summary>
        /// Shadows are removed only once Lift reaches this level and are restored as soon as it
        /// drops below.
        /// </summary>
        private const float ShadowOff = 0.99f;
        /// <summary>
        /// Remembers that the sky bodies were faded, so one reset call is made after Lift returns
        /// to 0.
        /// </summary>
        private static bool _discs;

        // Keep the sky's hue and direction, shorten it.
        private static Color Cap(Color had)
        {
            // Scales all three channels by one factor so hue is kept. With (0.4, 0.2, 0.1) and a
            // ceiling of 0.08, the scale is 0.2, giving (0.08, 0.04, 0.02), and alpha is left as
            // it was.
            float strongest = Mathf.Max(had.r, Mathf.Max(had.g, had.b));
            // The 0.001 floor keeps the divisor-based scale positive even if the knob is set to
            // zero or below.
            float ceiling = Mathf.Max(0.001f, FinalAscentLightKnobs.SkyCeiling);
            if (strongest <= ceiling) return had;
            float scale = ceiling / strongest;
            return new Color(had.r * scale, had.g * scale, had.b * scale, had.a);
        }

        private static void Prefix()
        {
            DrivenFrame = Time.frameCount;
            // Advancing Lift before UpdateCycle means the postfix in the same frame already uses
            // the new value.
            Drive();
        }

        internal static void Drive()
        {
            // Example: at 60 fps deltaTime is about 0.0167, so Lift steps about 0.0033 per frame
            // toward its target.
            Lift = Mathf.MoveTowards(
                Lift, Wanted ? 1f : 0f, Time.deltaTime / FadeSeconds);
            if (Lift <= 0f) _saidSky = false;
        }

        private static void Postfix(DayNightManager __instance)
        {
            // The discs fade over their own short span, in either direction.
            if (Lift > 0f)
            {
                _discs = true;
                FinalAscentSkyBodies.Fade(__instance, Lift, 0.004f);
            }
            else if (_discs)
            {
                _discs = false;
                FinalAscentSkyBodies.Fade(__instance, 0f);
            }
            // At zero, nothing below runs, so the game's own sun, moon, flare and sky values stand
            // unchanged.
            if (Lift <= 0f) return;
            // Sun, moon and flare fade with the darkness, on entry and exit.
            if (__instance.sun != null)
                __instance.sun.intensity = Mathf.Lerp(
                    __instance.sun.intensity, Dim, Lift);
            if (__instance.moon != null)
                __instance.moon.intensity = Mathf.Lerp(
                    __instance.moon.intensity, Dim, Lift);
            if (__instance.lensFlare != null)
                __instance.lensFlare.intensity = Mathf.Lerp(
                    __instance.lensFlare.intensity, 0f, Lift);
            // Above the threshold, shadows are stored and turned off. Below it, any stored modes
            // are put back, which also covers the exit fade.
            if (Lift >= ShadowOff)
            {
                NoShadows(__instance.sun);
                NoShadows(__instance.moon);
            }
            else if (_shadowed.Count > 0)
            {
                GiveBackShadows();
            }
            // Reads the gradient the game set this frame and blends it toward its capped version
            // by Lift, so the cap phases in and out with the fade.
            Color top = Shader.GetGlobalColor(TopKey);
            Color mid = Shader.GetGlobalColor(MidKey);
            Color low = Shader.GetGlobalColor(LowKey);
            Shader.SetGlobalColor(TopKey, Color.Lerp(top, Cap(top), Lift));
            Shader.SetGlobalColor(MidKey, Color.Lerp(mid, Cap(mid), Lift));
            Shader.SetGlobalColor(LowKey, Color.Lerp(low, Cap(low), Lift));
            // Logs the values before and after capping the first time the cap applies in each
            // darkening.
            if (!_saidSky)
            {
                _saidSky = true;
                Plugin.Log.LogInfo(
                    "[FinalAscent] Darkness: sky gradient capped at "
                    + $"{FinalAscentLightKnobs.SkyCeiling:0.###}. "
                    + $"Top {top} -> {Cap(top)}, "
                    + $"middle {mid} -> {Cap(mid)}, bottom {low} -> {Cap(low)}.");
            }
        }
        private static void NoShadows(Light one)
        {
            // Skips a missing light, one that already casts no shadows (nothing to restore), and
            // one already recorded, so its saved mode is never overwritten with None.
            if (one == null || one.shadows == LightShadows.None
                || _shadowed.ContainsKey(one)) return;
            _shadowed[one] = one.shadows;
            one.shadows = LightShadows.None;
            FinalAscentDarkness.ProbeMark("sun or moon shadows off");
        }

        internal static void GiveBackShadows()
        {
            // Restores every recorded light except ones destroyed meanwhile, then empties the
            // record so the next darkening saves fresh modes.
            if (_shadowed.Count == 0) return;
            foreach (KeyValuePair<Light, LightShadows> one in _shadowed)
            {
                if (one.Key != null) one.Key.shadows = one.Value;
            }
            _shadowed.Clear();
        }
    }

    /// <summary>
    /// Mutable static tuning values shared by the lighting code, with Line formatting them all into
    /// one log string.
    /// </summary>
    internal static class FinalAscentLightKnobs
    {
        // Torch
        internal static float TorchBright = 115f;
        internal static float TorchReach = 47f;
        internal static float TorchWide = 55f;
        internal static float TorchCore = 24f;
        internal static float TorchShadow = 1f;
        // Campfire
        internal static float FireBoost = 5f;
        internal static float FireLit = 6f;
        internal static float FireReachLeast = 12f;
        internal static float FireReachMost = 45f;
        internal static float FireSpread = 3f;
        internal static float FireMost = 120f;
        internal static float FireFlicker = 0.22f;
        // Self light
        internal static float SelfGlow = 4f;
        internal static float SelfGlowReach = 45f;
        internal static float SelfGlowBack = 2f;
        internal static Color SelfGlowColor = new Color(0.92f, 0.93f, 0.94f, 1f);
        // The campfire's flame itself
        internal static float FlameColor = 5f;
        internal static float FlameGlow = 1.5f;
        internal static float BloomFloor = 4f;
        internal static float SkyCeiling = 0.08f;
        internal static float MirrorFloor = 0f;
        internal static float GroundSpecular = 0f;
        internal static float BeaconGain = 20f;
        internal static float LavaMarkShare = 1f;
        internal static float BeaconFill = 1.5f;
        internal static float BeaconFillRadius = 50f;
        // Self-lit surfaces
        internal static float ShineGain = 1f;
        internal static float LavaShine = 4f;
        internal static float EmberShine = 4f;
        internal static float PostShine = 1f;
        internal static float AmbientFloor = 1f;
        // The unsettling face over the eyes and mouth
        internal static float CreepyChance = 0.02f;
        internal static float Stops = 5f;
        /// <summary>
        /// Exposure gain as a power of two. The default 5 stops gives 2^4 = 16.
        /// </summary>
        internal static float LightGain => Mathf.Pow(2f, Stops - 1f);

        internal static string Line()
        {
            return $"Flashlight: intensity {TorchBright:0.##}, range {TorchReach:0.##}, "
                + $"cone {TorchWide:0.##}/{TorchCore:0.##}, shadow {TorchShadow:0.##} | "
                + $"Campfire: boost {FireBoost:0.##}, lit {FireLit:0.##} (max {FireMost:0.##}), "
                + $"range {FireReachLeast:0.##}..{FireReachMost:0.##}, spread {FireSpread:0.##} | "
                + $"Flame: color x{FlameColor:0.##}, glow x{FlameGlow:0.##} | "
                + $"ambient floor {AmbientFloor:0.##} | sky ceiling {SkyCeiling:0.##} | "
                + $"smoothness x{GroundSpecular:0.##} | reflection x{MirrorFloor:0.##} | "
                + $"Bloom from {BloomFloor:0.##} | screen effects x{PostShine:0.##} | "
                + $"self-lit x{ShineGain:0.##} (lava x{LavaShine:0.##}, "
                + $"embers x{EmberShine:0.##}) | beacons x{BeaconGain:0.##} "
                + $"(lava x{LavaMarkShare:0.##}, filler up to {BeaconFill:0.#}/{BeaconFillRadius:0} m) | "
                + $"flicker {FireFlicker:0.##} | "
                + $"self light {SelfGlow:0.##} over {SelfGlowReach:0.#} m | "
                + $"exposure {Stops:0.##} stops";
        }
    }

    // A cheaper light setup for machines too slow for the full one.
    // Checked over a window, not one frame, so a single slow frame doesn't count.
    internal static class FinalAscentDarkLite
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// A mean above 33 ms per frame is slower than about 30 fps.
        /// </summary>
        private const float SlowMs = 33f;
        private const float Window = 5f;
        /// <summary>
        /// Full darkness must last 10 s of unscaled time before measuring starts, so the fade-in
        /// and setup frames are not counted.
        /// </summary>
        private const float Settle = 10f;
        /// <summary>
        /// Caps one frame's contribution at 0.25 s so a single long stall cannot dominate the mean.
        /// </summary>
        private const float Clamp = 0.25f;
        internal const int Beacons = 32;

        /// <summary>
        /// Once set, nothing here sets it back to false, so the lite setup lasts the rest of the
        /// session.
        /// </summary>
        internal static bool On { get; private set; }

        internal static void Begin()
        {
            // Measurement state is reset on every call, even when lite is already on.
            _fullSince = -1f;
            _windowStart = -1f;
            _sum = 0f;
            _frames = 0;
            if (On) return;
            // Falls back to "Auto" when the setting is absent. "CPU" or "None" switch to lite at
            // once, without measuring.
            string lighting = Plugin.Lighting != null ? Plugin.Lighting.Value : "Auto";
            if (lighting == "CPU" || lighting == "None")
            {
                Switch($"lighting setting is '{lighting}'");
                return;
            }
            if (FinalAscentLightBake.Ran)
            {
                Switch("this machine ran the CPU light bake during setup");
                return;
            }
            // The full-version notice is logged only once per session.
            if (!_toldFull)
            {
                _toldFull = true;
                Plugin.Log.LogInfo(
                    $"[FinalAscent] Darkness version: FULL (lighting '{lighting}', no CPU bake)"
                    + $" - switches to LITE for this session if, over {Window:0} s of full"
                    + $" Darkness, the mean frame time exceeds {SlowMs:0} ms.");
            }
        }

        /// <summary>
        /// Meant to be called each frame. It does nothing once lite is on.
        /// </summary>
        internal static void Watch()
        {
            if (On) return;
            float t = Time.unscaledTime;
            // Losing focus drops the current window but keeps the settle timer, while leaving full
            // darkness resets both.
            if (!FinalAscentDarkSky.Full || !Application.isFocused)
            {
                if (!FinalAscentDarkSky.Full) _fullSince = -1f;
                _windowStart = -1f;
                return;
            }
            if (_fullSince < 0f) _fullSince = t;
            if (t - _fullSince < Settle) return;
            // The first measured frame only stamps the window start, so its delta, which may span
            // the settle period, is not summed.
            if (_windowStart < 0f)
            {
                _windowStart = t;
                _sum = 0f;
                _frames = 0;
                return;
            }
            _sum += Mathf.Min(Time.unscaledDeltaTime, Clamp);
            _frames++;
            if (t - _windowStart < Window) return;
            // Example: 120 frames summing 5.0 s give a mean of about 41.7 ms, which exceeds 33, so
            // lite is switched on. After each check the window restarts from this frame.
            float mean = _frames > 0 ? _sum / _frames * 1000f : 0f;
            _windowStart = t;
            _sum = 0f;
            _frames = 0;
            if (mean > SlowMs)
            {
                Switch($"frame time in full Darkness {mean:0} ms on average over "
                    + $"{Window:0} s (threshold {SlowMs:0} ms)");
            }
        }

        private static void Switch(string why)
        {
            On = true;
            Plugin.Log.LogInfo(
                "[FinalAscent] Darkness version: LITE - " + why + ". "
                + "Ember, lava and fire lights without shadows, other players' "
                + $"flashlights without shadows, your own with hard ones, at most {Beacons} "
                + "light beacons, shadow atlas unchanged. "
                + "Applies to this session and this machine only.");
        }

        private static bool _toldFull;
        private static float _fullSince = -1f;
        private static float _windowStart = -1f;
        private static float _sum;
        private static int _frames;
    }

    // Gives a few players a creepy face while the darkness is full.
    internal static class FinalAscentCreepy
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Ordered by preference: Look first accepts only the first name of each list, then any
        /// name in the list.
        /// </summary>
        private static readonly string[] EyeNames
            = { "Eye_Zombie", "Eye_Inverted", "Eye_Dead" };
        private static readonly string[] MouthNames
            = { "Mouth_Smiley", "ZombieMouth", "Mouth_Teeth" };
        private static Texture _eyes;
        private static Texture _mouth;
        private static bool _looked;
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Every face changed in the current darkness round, kept so Clear can put the old textures
        /// back.
        /// </summary>
        private static readonly List<Face> _changed = new List<Face>();
        /// <summary>
        /// Skins and Was are parallel lists: Was[i] is the texture that Skins[i] had before the
        /// swap.
        /// </summary>
        private sealed class Face
        {
            internal Character Who;
            internal readonly List<Renderer> Skins = new List<Renderer>();
            internal readonly List<Texture> Was = new List<Texture>();
        }

        /// <summary>
        /// The pick depends only on the seed, the player's name and the round, so the same inputs
        /// always pick the same players.
        /// </summary>
        private static void Roll()
        {
            if (!Look()) return;
            int seed = FinalAscent.Seed;
            int won = 0;
            int asked = 0;
            foreach (Character one in PlayerHandler.GetAllPlayerCharacters())
            {
                if (one == null || one.refs == null || one.refs.customization == null)
                    continue;
                asked++;
                // A player counts as won only if the roll passes and at least one renderer was
                // actually swapped.
                if (Wins(seed, Name(one), _round) && Wear(one)) won++;
            }
            Plugin.Log.LogInfo(
                $"{Tag} Darkness {_round}: rolled for {asked} players at "
                + $"{FinalAscentLightKnobs.CreepyChance * 100f:0.#} % - {won} with "
                + "a creepy face.");
        }

        /// <summary>
        /// Incremented on each entry into full darkness, so every round gives a fresh roll for each
        /// player.
        /// </summary>
        private static int _round;

        private static bool _on;

        // Rolls anew each time the darkness becomes full.
        internal static void Shade(float lift)
        {
            // Below 0.999, any swapped faces are restored, so the next rise to full darkness rolls
            // again.
            if (lift < 0.999f)
            {
                if (_on) Clear();
                return;
            }
            if (_on) return;
            _on = true;
            _round++;
            Roll();
        }

        private static string Name(Character one)
        {
            // Prefers the Photon owner's UserId, then the owner's NickName, then characterName
            // when there is no owner, and "?" if the chosen value is null.
            Photon.Realtime.Player owner = ((MonoBehaviourPun)one).photonView != null
                ? ((MonoBehaviourPun)one).photonView.Owner : null;
            return owner == null ? (one.characterName ?? "?")
                : (string.IsNullOrEmpty(owner.UserId) ? owner.NickName : owner.UserId)
                    ?? "?";
        }

        private static bool Wins(int seed, string who, int round)
        {
            // FNV-1a style hashing: each input is XORed in and then multiplied by the prime, with
            // unchecked wraparound.
            unchecked
            {
                uint hash = 2166136261u;
                hash = (hash ^ (uint)seed) * 16777619u;
                hash = (hash ^ (uint)round) * 16777619u;
                for (int i = 0; i < who.Length; i++)
                {
                    hash = (hash ^ who[i]) * 16777619u;
                }
                // Maps the hash to 0..0.99999. With a chance of 0.02, a player wins when hash %
                // 100000 is below 2000, which is about 2 %.
                return (hash % 100000u) / 100000f
                    < FinalAscentLightKnobs.CreepyChance;
            }
        }

        // Finds the face textures ahead of time.
        internal static void Prepare()
        {
            // Runs the texture search ahead of time so the first roll does not pay for it.
            Look();
        }

        private static bool Look()
        {
            // Searches only once. A later call returns the cached result even if a texture was
            // missing, and succeeds if at least one of the two was found.
            if (_looked) return _eyes != null || _mouth != null;
            _looked = true;
            Texture[] all = Resources.FindObjectsOfTypeAll<Texture>();
            for (int i = 0; i < all.Length; i++)
            {
                Texture one = all[i];
                if (one == null) continue;
                if (_eyes == null && Rank(one.name, EyeNames) == 0) _eyes = one;
                if (_mouth == null && Rank(one.name, MouthNames) == 0) _mouth = one;
                if (_eyes != null && _mouth != null) break;
            }
            if (_eyes == null || _mouth == null)
            {
                // Second pass, reached only if a texture is still missing, accepts any listed name
                // instead of just the first.
                all = Resources.FindObjectsOfTypeAll<Texture>();
                for (int i = 0; i < all.Length; i++)
                {
                    Texture one = all[i];
                    if (one == null) continue;
                    if (_eyes == null && Rank(one.name, EyeNames) >= 0) _eyes = one;
                    if (_mouth == null && Rank(one.name, MouthNames) >= 0) _mouth = one;
                    if (_eyes != null && _mouth != null) break;
                }
            }
            Plugin.Log.LogInfo(
                $"[FinalAscent] Creepy face: eyes '{(_eyes != null ? _eyes.name : "MISSING")}',"
                + $" mouth '{(_mouth != null ? _mouth.name : "MISSING")}'.");
            return _eyes != null || _mouth != null;
        }

        /// <summary>
        /// Returns the index of the exact name match, or -1 when none matches.
        /// </summary>
        private static int Rank(string name, string[] list)
        {
            for (int i = 0; i < list.Length; i++)
            {
                if (name == list[i]) return i;
            }
            return -1;
        }

        private static bool Wear(Character one)
        {
            // Returns false when the customization refs are missing, so nothing is swapped or
            // recorded.
            CustomizationRefs skin = one.refs.customization.refs;
            if (skin == null) return false;
            var face = new Face { Who = one };
            if (_eyes != null && skin.EyeRenderers != null)
            {
                foreach (Renderer part in skin.EyeRenderers)
                {
                    // Reading Renderer.material gives that renderer its own material instance, so
                    // the swap affects only this player. The old texture is saved before it is
                    // replaced.
                    if (part == null || part.material == null) continue;
                    face.Skins.Add(part);
                    face.Was.Add(part.material.GetTexture(MainTex));
                    part.material.SetTexture(MainTex, _eyes);
                }
            }
            if (_mouth != null && skin.mouthRenderer != null
                && skin.mouthRenderer.material != null)
            {
                face.Skins.Add(skin.mouthRenderer);
                face.Was.Add(skin.mouthRenderer.material.GetTexture(MainTex));
                skin.mouthRenderer.material.SetTexture(MainTex, _mouth);
            }
            // A face with no swapped parts is not recorded and does not count as a win.
            if (face.Skins.Count == 0) return false;
            _changed.Add(face);
            Plugin.Log.LogInfo(
                $"[FinalAscent] Creepy face: '{one.characterName}' got it "
                + $"({face.Skins.Count} parts swapped).");
            return true;
        }

        internal static void Clear()
        {
            // Puts each saved texture back by index, skipping renderers or materials destroyed
            // since the swap.
            foreach (Face face in _changed)
            {
                for (int i = 0; i < face.Skins.Count; i++)
                {
                    if (face.Skins[i] != null && face.Skins[i].material != null)
                        face.Skins[i].material.SetTexture(MainTex, face.Was[i]);
                }
            }
            if (_changed.Count > 0)
            {
                Plugin.Log.LogInfo(
                    $"{Tag} Creepy face: {_changed.Count} face(s) restored.");
                _changed.Clear();
            }
            // Cleared even when no faces were changed, so Shade can start a new round.
            _on = false;
        }
    }
}

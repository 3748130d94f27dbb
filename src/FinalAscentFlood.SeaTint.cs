/*
 * Drives the flood's water sound and look each frame. Shore ambience plays as random lap and
 * gurgle one-shots on a lazily built pool of six 3D voices, and as looping layers whose clips load
 * by name and retry every 10 seconds when missing. Tint eases the water hue, depth and a silt
 * pulse, then writes them to the surface and sheet materials, the tone filter and global shader
 * values. Static helpers let the test menu queue flood tools by frame, gate them by reason strings
 * and steer the shark. Wakes and MiniTrail turn swimmer motion into shader wake slots, rings and
 * footsteps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent;

internal sealed partial class FinalAscentFlood : MonoBehaviour
{
    private void Laps(Vector3 ear, float move, float warn, float suck, float dt)
    {
        // With no shore points there is nowhere to place a sound, and SeaShot would index an empty
        // list.
        int shoreCount = _shores.Count;
        if (shoreCount == 0) return;
        // Density of sound scales with how many shore points exist: 3 shores give 0.5, and 6 or
        // more give the full rate.
        float spread = Mathf.Clamp01(shoreCount / 6f);
        // Warning silences laps: warn 0.4 leaves 0.4 of the rate, and any warn of about 0.67 or
        // more gives 0.
        float calm = 1f - Mathf.Clamp01(warn * 1.5f);
        // Fully underwater (Under 1) keeps only 0.3 of each one-shot's volume.
        float dry = 1f - 0.7f * Under;
        // Per-second rate; multiplied by dt below it becomes this frame's chance. Example: tide
        // share 0, move 0, 6 shores, warn 0 gives 0.35 laps a second, about 0.006 per frame at 60
        // fps.
        float lapRate = (Mathf.Lerp(0.35f, 0.6f, _tideShare) + 1.4f * Mathf.Min(move, 1.5f)) * spread * calm;
        // The clip check runs only after the roll succeeds, so loading is tried only when a lap is
        // due.
        if (SeaRoll() < lapRate * dt && SeaClips(LapSounds, _lapClips, ref _lapRetryAt, "laps"))
            SeaShot(ear, _lapClips, SeaRange(0.6f, LapPitchHigh), SeaRange(0.05f, LapLoudHigh) * SeaRange(0.35f, 1f) * dry);
        // Gurgles come only from falling water (negative _seaMotion, full rate at -1) or from
        // suction; a rising sea with no suck never gurgles.
        float gurgleRate = 3f * Mathf.Clamp01(-_seaMotion) * spread + 1.5f * suck * spread;
        if (SeaRoll() < gurgleRate * dt && SeaClips(GurgleSounds, _gurgleClips, ref _gurgleRetryAt, "gurgles"))
        {
            // Suction while the level is not clearly falling counts as draining and plays lower
            // and quieter than a falling-sea gurgle.
            bool draining = suck > 0f && _seaMotion > -0.05f;
            SeaShot(ear, _gurgleClips, draining ? SeaRange(0.35f, 0.45f) : SeaRange(0.45f, 0.65f), (draining ? 0.03f : 0.04f) * SeaRange(0.6f, 1f) * dry);
        }
    }

    /// <summary>
    /// Places one clip at a random shore point near the listener but not on top of them. Two points
    /// are drawn and the closer one at least 4 units away wins; if both are nearer than 4 units
    /// nothing plays.
    /// </summary>
    private void SeaShot(Vector3 ear, List<AudioClip> clips, float pitch, float volume)
    {
        int shoreCount = _shores.Count;
        Vector3 first = _shores[_seaDice.Next(shoreCount)];
        Vector3 second = _shores[_seaDice.Next(shoreCount)];
        float firstSq = (first - ear).sqrMagnitude;
        float secondSq = (second - ear).sqrMagnitude;
        float nearSq = 16f;
        bool firstFar = firstSq >= nearSq;
        bool secondFar = secondSq >= nearSq;
        Vector3 spot;
        // Example: distances squared 25 and 100 pick the first; 9 and 100 pick the second because
        // the first is too close.
        if (firstFar && (!secondFar || firstSq <= secondSq)) spot = first;
        else if (secondFar) spot = second;
        else return;
        // A busy pool drops the sound instead of cutting off a voice that is still playing.
        int voice = SeaVoice();
        if (voice < 0) return;
        AudioClip clip = clips[_seaDice.Next(clips.Count)];
        AudioSource source = _lapVoices[voice];
        source.transform.position = spot;
        source.pitch = pitch;
        // Underwater weight slides the filter from the open lap cutoff toward the muffled one.
        _lapDull[voice].cutoffFrequency = Mathf.Lerp(LapCutoff, Muffled, Under);
        source.PlayOneShot(clip, volume);
        // Voice is reserved until the clip ends at this pitch plus 0.1 s: a 2 s clip at pitch 0.5
        // holds it for 4.1 s.
        _lapFree[voice] = Time.time + clip.length / Mathf.Max(pitch, 0.1f) + 0.1f;
    }

    /// <summary>
    /// Returns the first free voice of six, or -1 when all are still reserved. The pool and its
    /// filters are created on first use as children of this object.
    /// </summary>
    private int SeaVoice()
    {
        if (_lapVoices == null)
        {
            _lapVoices = new AudioSource[6];
            _lapDull = new AudioLowPassFilter[6];
            _lapFree = new float[6];
            for (int i = 0; i < 6; i++)
            {
                GameObject holder = new GameObject("FA_TideLap");
                holder.transform.SetParent(transform, false);
                AudioSource source = holder.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // Fully 3D with linear falloff, so a lap fades out completely by 28 units.
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 3f;
                source.maxDistance = 28f;
                source.dopplerLevel = 0f;
                source.outputAudioMixerGroup = FinalAscentLarder.Bus();
                _lapVoices[i] = source;
                _lapDull[i] = holder.AddComponent<AudioLowPassFilter>();
                _lapDull[i].cutoffFrequency = LapCutoff;
            }
        }
        for (int i = 0; i < 6; i++)
            if (_lapVoices[i] != null && Time.time >= _lapFree[i]) return i;
        return -1;
    }

    /// <summary>
    /// Builds one looping, non-spatial layer from the first name in sounds that loads. On failure
    /// it returns null, sets retryAt 10 s ahead and warns; callers must pass the same retryAt field
    /// back so the wait holds.
    /// </summary>
    private AudioSource SeaLoop(string name, string[] sounds, float pitch, float cutoff, ref float retryAt, out AudioLowPassFilter dull)
    {
        dull = null;
        if (Time.time < retryAt) return null;
        AudioClip clip = null;
        foreach (string sound in sounds)
        {
            clip = FinalAscentLarder.Sound(sound);
            if (clip != null) break;
        }
        if (clip == null)
        {
            retryAt = Time.time + 10f;
            SeaMissing(name, sounds[0]);
            return null;
        }
        GameObject holder = new GameObject(name);
        holder.transform.SetParent(transform, false);
        AudioSource source = holder.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        // 2D blend plus a flat custom rolloff keeps the loop at one loudness regardless of where
        // the listener stands.
        source.spatialBlend = 0f;
        source.rolloffMode = AudioRolloffMode.Custom;
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
        source.maxDistance = 200f;
        source.playOnAwake = false;
        // Starts silent; SeaPlay sets the real volume and starts playback.
        source.volume = 0f;
        source.pitch = pitch;
        source.dopplerLevel = 0f;
        source.outputAudioMixerGroup = FinalAscentLarder.Bus();
        dull = holder.AddComponent<AudioLowPassFilter>();
        dull.cutoffFrequency = cutoff;
        Plugin.Log.LogInfo("[FinalAscent] Tide: sound layer '" + name + "' uses '" + clip.name + "'.");
        return source;
    }

    /// <summary>
    /// Keeps a cached list of every loadable clip for a one-shot layer. Destroyed clips are dropped
    /// first; a non-empty list returns true at once, and reloading is attempted only once retryAt
    /// has passed.
    /// </summary>
    private bool SeaClips(string[] sounds, List<AudioClip> into, ref float retryAt, string layer)
    {
        for (int i = into.Count - 1; i >= 0; i--)
            if (into[i] == null) into.RemoveAt(i);
        if (into.Count > 0) return true;
        if (Time.time < retryAt) return false;
        foreach (string sound in sounds)
        {
            AudioClip clip = FinalAscentLarder.Sound(sound);
            // Names that resolve to the same clip are added once, so repeats do not weight the
            // random pick.
            if (clip != null && !into.Contains(clip)) into.Add(clip);
        }
        if (into.Count == 0)
        {
            // Same 10 second back-off as SeaLoop, so a missing asset is not looked up every roll.
            retryAt = Time.time + 10f;
            SeaMissing(layer, sounds[0]);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Warns once per layer name for the process lifetime: the set's Add is false for a layer
    /// already reported.
    /// </summary>
    private static void SeaMissing(string layer, string sound)
    {
        if (SeaWarned.Add(layer))
            Plugin.Log.LogWarning("[FinalAscent] Tide: sound '" + sound + "' for '" + layer + "' not loaded - that layer stays silent for now.");
    }

    /// <summary>
    /// Applies volume every call but only starts or stops on a change of sign, so a playing loop is
    /// never restarted.
    /// </summary>
    private void SeaPlay(AudioSource one, float volume, bool randomStart)
    {
        one.volume = volume;
        if (volume > 0f && !one.isPlaying)
        {
            if (randomStart && one.clip != null)
                one.time = SeaRange(0f, Mathf.Max(one.clip.length - 1f, 0f));
            one.Play();
        }
        else if (volume <= 0f && one.isPlaying)
        {
            one.Stop();
        }
    }

    private float SeaRoll() => (float)_seaDice.NextDouble();

    private float SeaRange(float low, float high) => low + (high - low) * (float)_seaDice.NextDouble();

    /// <summary>
    /// Silences every sea sound and clears the shore cache and motion state, so the next pass
    /// rebuilds them.
    /// </summary>
    private void StopSea()
    {
        if (_sea != null)
        {
            _sea.Stop();
            _sea.volume = 0f;
        }
        if (_flow != null)
        {
            _flow.Stop();
            _flow.volume = 0f;
        }
        if (_lapVoices != null)
        {
            for (int i = 0; i < _lapVoices.Length; i++)
            {
                if (_lapVoices[i] != null) _lapVoices[i].Stop();
                // Clearing reservations makes every voice immediately available to SeaVoice again.
                _lapFree[i] = 0f;
            }
        }
        _seaBase = 0f;
        _flowBase = 0f;
        _seaMotion = 0f;
        // NaN compares unequal to every number, so no later drop reading can match it.
        _seaDropWas = float.NaN;
        _shores.Clear();
        _shoresOf = int.MinValue;
        _shoresAt = 0f;
    }

    /// <summary>
    /// Eases _humTide toward 1 in tide-only mode and 0 otherwise at 1 unit per second, snapping
    /// when the hum is not playing, and returns hum volume from 0.45 down to 0.2 as it rises.
    /// </summary>
    private float HumLoudNow()
    {
        float goal = TideOnly ? 1f : 0f;
        _humTide = _hum == null || !_hum.isPlaying ? goal : Mathf.MoveTowards(_humTide, goal, Time.deltaTime);
        return Mathf.Lerp(0.45f, 0.2f, _humTide);
    }

    /// <summary>
    /// Uses the blend HumLoudNow last computed, so pitch and filter follow the same fade as volume.
    /// </summary>
    private void TuneHum()
    {
        if (_hum == null) return;
        _hum.pitch = Mathf.Lerp(0.45f, 0.4f, _humTide);
        if (_humDull != null)
            _humDull.cutoffFrequency = Mathf.Lerp(HumCutoff, TideHumCutoff, _humTide);
    }

    /// <summary>
    /// Queues a tool request stamped with the current frame; a later Asked call consumes it.
    /// </summary>
    internal static void AskTool(FloodTool tool)
    {
        ToolAsks[tool] = Time.frameCount;
    }

    /// <summary>
    /// Removal makes each request fire once; the Count check skips the lookup when nothing is
    /// queued.
    /// </summary>
    private static bool Asked(FloodTool tool) => ToolAsks.Count > 0 && ToolAsks.Remove(tool);

    /// <summary>
    /// Drops requests older than 10 frames and logs each one.
    /// </summary>
    internal static void DropStaleAsks()
    {
        if (ToolAsks.Count == 0) return;
        // Stale keys are gathered into a separate reused list because the dictionary cannot be
        // changed while it is being enumerated.
        ToolStale.Clear();
        foreach (KeyValuePair<FloodTool, int> ask in ToolAsks)
            if (Time.frameCount - ask.Value > 10) ToolStale.Add(ask.Key);
        foreach (FloodTool tool in ToolStale)
        {
            ToolAsks.Remove(tool);
            Plugin.Log.LogInfo($"{Tag} Test menu: {tool} not handled - its Flat Shore pass did not run here.");
        }
    }

    /// <summary>
    /// Returns null when the tool can be used now, otherwise the reason shown in the test menu. The
    /// tide and local-character checks come first, so every tool case can assume both exist.
    /// </summary>
    internal static string ToolBlock(FloodTool tool)
    {
        FinalAscentFlood flood = _instance;
        if (flood == null || !flood._tideOn) return "NO FLAT SHORE TIDE";
        Character me = Character.localCharacter;
        if (me == null) return "NO SCOUT";
        switch (tool)
        {
            case FloodTool.Shark:
                return SharkHosting ? null : "HOST ONLY";
            case FloodTool.Dolphin:
                if (!SharkHosting) return "HOST ONLY";
                return flood.InAnyTide(me) ? null : "SWIM IN THE TIDE FIRST";
            case FloodTool.JellySting:
            case FloodTool.BlueSting:
                return StingCan(me) ? null : "CANNOT BE STUNG NOW";
            case FloodTool.Puff:
                if (flood._drawPlace < 0) return "NO TIDE DRAWN HERE";
                if (!PuffCan(me) || me.data.passedOut || me.data.fullyPassedOut) return "SCOUT CANNOT PUFF NOW";
                return null;
            case FloodTool.Clam:
            {
                if (flood._drawPlace < 0) return "NO TIDE DRAWN HERE";
                List<FinalAscentSnapClams.Clam> clams = FinalAscentSnapClams.Of(flood._drawPlace);
                return clams == null || clams.Count <= 0 ? "NO CLAMS HERE" : null;
            }
            default:
                // Other tools only need a tide drawn in the current place.
                return flood._drawPlace >= 0 ? null : "NO TIDE DRAWN HERE";
        }
    }

    internal static bool SharkOut => _instance != null && _instance._sharkMode != SharkMode.None;

    internal static string SharkToolState()
    {
        FinalAscentFlood flood = _instance;
        if (flood == null || flood._sharkMode == SharkMode.None)
            return flood != null && flood._sharkArmed ? "SUMMON  ·  ROLLED, WAITS FOR SWIMMER" : "SUMMON";
        return "SEND AWAY  ·  " + flood._sharkMode.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Null means a shark roll is allowed. ToolBlock already returns a reason when _instance is
    /// null, so the later dereferences cannot reach a missing instance.
    /// </summary>
    internal static string SharkRollBlock()
    {
        string block = ToolBlock(FloodTool.Shark);
        if (block != null) return block;
        if (_instance._sharkMode != SharkMode.None) return "SHARK IS OUT";
        return _instance._sharkArmed ? "ROLLED, WAITS FOR SWIMMER" : null;
    }

    /// <summary>
    /// Seconds until the scheduled shark roll, floored at 0, or -1 when none is scheduled or there
    /// is no flood.
    /// </summary>
    internal static float SharkRollIn()
    {
        FinalAscentFlood flood = _instance;
        if (flood == null || flood._sharkRollAt < 0f) return -1f;
        return Mathf.Max(0f, flood._sharkRollAt - Time.time);
    }

    internal static void ForceSharkRoll()
    {
        // Pulling the roll time to now makes SharkRollIn report 0.
        if (SharkRollBlock() == null)
            _instance._sharkRollAt = Time.time;
    }

    /// <summary>
    /// True when a living character is inside the tide of any box, each tested at its own floor's
    /// level.
    /// </summary>
    private bool InAnyTide(Character me)
    {
        if (!Living(me)) return false;
        for (int i = 0; i < _boxes.Count; i++)
            if (InTide(me, _boxes[i], LevelOf(_boxes[i].Floor))) return true;
        return false;
    }

    /// <summary>
    /// -1 whenever the tide is off or there is no flood.
    /// </summary>
    internal static int ToolPlace => _instance != null && _instance._tideOn ? _instance._drawPlace : -1;

    /// <summary>
    /// Stone weight tops out at 0.85, so the water never turns fully to the stone hue.
    /// </summary>
    internal static float Stone => Mathf.Clamp01(FinalAscentPetrifySunSky.Lift) * 0.85f;

    /// <summary>
    /// Several places share one hue; any place not listed falls back to the shore hue.
    /// </summary>
    private static Hue HueOf(Place place)
    {
        switch (place)
        {
            case Place.Tropics:
                return TropicsHue;
            case Place.Roots:
                return RootsHue;
            case Place.Alpine:
            case Place.Peak:
                return AlpineHue;
            case Place.Mesa:
                return MesaHue;
            case Place.Caldera:
            case Place.Kiln:
                return CalderaHue;
            case Place.Gloom:
            case Place.Citadel:
            case Place.Nadir:
                return GloomHue;
            default:
                return ShoreHue;
        }
    }

    private static float Lit() => Daylight() + FinalAscentThunder.Flash * 0.6f;

    /// <summary>
    /// Per-frame water look. Place is sampled every 0.5 s, hue and depth ease toward their goals, a
    /// silt pulse from Stir is layered on top, and the result goes to both materials and the tone
    /// filter.
    /// </summary>
    private void Tint()
    {
        if (Time.time >= _hueCheckAt)
        {
            _hueCheckAt = Time.time + 0.5f;
            _hueAt = FinalAscentPlace.Current();
        }
        Hue goal = TideOnly && _drawPlace >= 0 ? TideHue() : HueOf(_hueAt);
        // Exponential easing independent of frame rate: half of the gap closes in about 1.4 s. The
        // very first call snaps to the goal.
        _hue = _hueSet ? Hue.Lerp(_hue, goal, 1f - Mathf.Exp(-0.5f * Time.deltaTime)) : goal;
        DelugeLook();
        float depthGoal = TideOnly || Deluging ? 1f : 0f;
        // Depth changes at 0.5 per second, so a full switch takes 2 s.
        _tideDepth = _hueSet ? Mathf.MoveTowards(_tideDepth, depthGoal, Time.deltaTime / 2f) : depthGoal;
        _hueSet = true;

        // Silt starts at 1 right after Stir and reaches 0 after 10 s; the next line applies
        // smoothstep, so at 5 s it is still 0.5.
        float silt = 1f - Mathf.Clamp01((Time.time - _siltAt) / 10f);
        silt = silt * silt * (3f - 2f * silt);
        Hue mix = Hue.Lerp(Hue.Lerp(_hue, StoneHue, Stone), SiltHue, silt * 0.85f);
        float density = Mathf.Lerp(ClearDensity, 0.06f, silt);
        // Clear water sees 38 units, deep tide 28, and full silt 3. The murk vector's last term is
        // 2.2 over that distance, about 0.058 at 38.
        float clarity = Mathf.Lerp(Mathf.Lerp(38f, 28f, DepthLookOld ? 0f : _tideDepth), 3f, silt);
        Vector4 absorb = new Vector4(mix.Absorb.x, mix.Absorb.y, mix.Absorb.z, 0f);
        Shader.SetGlobalVector(MurkId, new Vector4(density, 0.5f, _view, 2.2f / Mathf.Max(clarity, 0.1f)));
        // Deep colour is raised to a floor set by the shallow colour, except where the canyon
        // share pulls it back to the hue's own deep colour.
        Color deep = Color.Lerp(PlainDeep(mix.Shallow, mix.Deep), mix.Deep, CanyonShare);
        Color night = NightHue();

        Material surface = _surfaceLook;
        if (surface != null)
        {
            surface.SetColor(SecondaryId, Tinted(mix.Top, night));
            surface.SetColor(PrimaryId, Tinted(mix.Body, night));
            surface.SetColor(ShallowId, mix.Shallow);
            surface.SetColor(DeepId, deep);
            surface.SetVector(AbsorbId, absorb);
            surface.SetFloat(DensityId, density);
            surface.SetFloat(ClarityId, clarity);
            surface.SetVector(BodyRampId, new Vector4(1.9f, 15.6f, 1.6f, DepthLookOld ? 0f : 1f));
            surface.SetFloat(CausticId, 0.4f * (1f - silt));
            surface.SetFloat(SurfaceId, _level);
            surface.SetFloat(MirrorId, MirrorNow(80f));
            surface.SetFloat(ShineId, 1f);
            surface.SetFloat(CrestFoamId, 1f);
            surface.SetFloat(ShoreLineId, 1f);
            Deepen(surface);
            CanyonWaterLook(surface, _level, false);
            Realism(surface);
        }

        Material sheet = _sheetLook;
        if (sheet != null)
        {
            sheet.SetColor(ShallowId, mix.Shallow);
            sheet.SetColor(DeepId, deep);
            sheet.SetVector(AbsorbId, absorb);
            sheet.SetFloat(DensityId, density);
            sheet.SetFloat(CausticId, 0.8f * (1f - silt));
            sheet.SetFloat(RayId, 0.22f * (1f - silt * 0.7f));
            sheet.SetFloat(WaveReachId, 110f);
            Deepen(sheet);
            CanyonWaterLook(sheet, _view, true);
        }

        if (_tone != null && _sheetShader != null)
        {
            // The tone filter is the shallow colour scaled so its brightest channel reaches 1,
            // with FoamFrozen as the lowest divisor; (0.2, 0.4, 0.5) becomes (0.4, 0.8, 1). Only
            // 35% of it is blended over Soft.
            float peak = Mathf.Max(mix.Shallow.r, Mathf.Max(mix.Shallow.g, mix.Shallow.b), FoamFrozen);
            Color filter = new Color(mix.Shallow.r / peak, mix.Shallow.g / peak, mix.Shallow.b / peak, 1f);
            _tone.colorFilter.value = Color.Lerp(Soft, filter, 0.35f);
        }
    }

    /// <summary>
    /// Lifts the deep colour so its luminance is at least about 0.68 of the shallow colour's (0.8
    /// to the power 2.2, over 0.9); darker hues are raised and brighter ones kept.
    /// </summary>
    private static Color PlainDeep(Color shallow, Color deep)
    {
        float want = Lum(shallow) * PlainLeastLinear / 0.9f;
        return Lifted(deep, want, Lum(deep));
    }

    private static float PlainLeastLinear => Mathf.Pow(0.8f, 2.2f);

    /// <summary>
    /// Relative luminance from linear channels, using the Rec. 709 weights.
    /// </summary>
    private static float Lum(Color c)
    {
        Color lin = c.linear;
        return 0.2126f * lin.r + 0.7152f * lin.g + 0.0722f * lin.b;
    }

    /// <summary>
    /// Multiplies in linear space and converts back to gamma so the tint darkens evenly; alpha is
    /// kept from the input.
    /// </summary>
    private static Color Tinted(Color c, Color by)
    {
        Color lin = c.linear;
        Color result = new Color(lin.r * by.r, lin.g * by.g, lin.b * by.b, 1f).gamma;
        result.a = c.a;
        return result;
    }

    /// <summary>
    /// Scales linear channels by want over current luminance, each capped at 1, so saturated
    /// colours can end up under the target. Colours already bright enough, or near black, return
    /// unchanged to avoid dividing by almost zero.
    /// </summary>
    private static Color Lifted(Color c, float want, float low)
    {
        if (low >= want || low < 1e-05f) return c;
        float scale = want / low;
        Color lin = c.linear;
        Color result = new Color(Mathf.Min(lin.r * scale, 1f), Mathf.Min(lin.g * scale, 1f), Mathf.Min(lin.b * scale, 1f), 1f).gamma;
        result.a = c.a;
        return result;
    }

    /// <summary>
    /// The old depth look ignores the tide depth blend and uses the shallow-water darkening values
    /// throughout.
    /// </summary>
    private void Deepen(Material look)
    {
        float depth = DepthLookOld ? 0f : _tideDepth;
        look.SetFloat(DarkFromId, Mathf.Lerp(5f, DarkFrom, depth));
        look.SetFloat(DarkAtId, Mathf.Lerp(50f, 25f, depth));
        look.SetFloat(DarkById, 0.1f);
        look.SetFloat(DeepAtId, DepthLookOld ? 60f : 25f);
    }

    internal static string DepthLookName => DepthLookOld ? "OLD (R16)" : "NEW";

    internal static void ToggleDepthLook()
    {
        DepthLookOld = !DepthLookOld;
        Plugin.Log.LogInfo("[FinalAscent] Test menu: water depth colour " + DepthLookName + ".");
    }

    /// <summary>
    /// Restarts the silt pulse that Tint fades over the next 10 s.
    /// </summary>
    private void Stir()
    {
        _siltAt = Time.time;
    }

    /// <summary>
    /// Checked at most every 2 s. The flag turns on when the light volume's alpha 3 units above the
    /// water at the camera's position is 0.15 or more, and stays on while the light map and volume
    /// keep sampling.
    /// </summary>
    private void Sky(Camera eye)
    {
        if (Time.time < _skyCheckAt || eye == null) return;
        _skyCheckAt = Time.time + 2f;
        bool on = false;
        if (Shader.GetGlobalTexture(LightMapId) != null)
        {
            try
            {
                LightVolume volume = LightVolume.Instance();
                if (volume != null && volume.lightMapData.Uncompressed != null)
                {
                    Vector3 at = eye.transform.position;
                    on = _skyOn || volume.SamplePositionAlpha(new Vector3(at.x, _view + 3f, at.z), false) >= 0.15f;
                }
            }
            catch (Exception)
            {
                // Any failure while sampling counts as no sky for this check.
                on = false;
            }
        }
        _skyOn = on;
        Shader.SetGlobalFloat(SkyOnId, on ? 1f : 0f);
    }

    /// <summary>
    /// The split water line is used only when no curve is set and the surface shader exists.
    /// </summary>
    private bool Splits => Curve == null && _surfaceShader != null;

    private void Waterline()
    {
        if (_sheetLook == null) return;
        bool splits = Splits;
        _sheetLook.SetFloat(SplitId, splits ? 1f : 0f);
        _sheetLook.SetFloat(LensId, 0.5f);
        _sheetLook.SetFloat(LineWidthId, LineWidth);
        // Time since surfacing drives the waterline effect; 100 stands for long ago when splitting
        // is off.
        _sheetLook.SetFloat(SurfacedId, splits ? Time.time - _surfacedAt : 100f);
    }

    private bool SheetWanted()
    {
        if (Under > 0.001f) return true;
        // The sheet stays up while just under the surface (raw depth above -1.2) or for 2.2 s
        // after surfacing.
        return Splits && (_rawDepth > -1.2f || Time.time - _surfacedAt < 2.2f);
    }

    /// <summary>
    /// With the split line, filter weight grows over the first 0.8 of raw depth: 0.4 gives half of
    /// Under.
    /// </summary>
    private float FilterWeight() => Splits ? Under * Mathf.Clamp01(_rawDepth / 0.8f) : Under;

    /// <summary>
    /// Tracks a smoothed horizontal speed per living character and passes up to eight wakes near
    /// the water height to shaders. With no split line it sends zero wakes and a zero flood state.
    /// </summary>
    private void Wakes()
    {
        int count = 0;
        if (Splits)
        {
            foreach (Character who in Character.AllCharacters)
            {
                if (who == null || who.data == null || who.data.dead) continue;
                Vector3 at = who.Center;
                if (!_swimmers.TryGetValue(who, out Swimmer swimmer))
                {
                    swimmer = new Swimmer { At = at };
                    _swimmers[who] = swimmer;
                }
                // Speed from this frame's movement; the delta is floored so a zero-length frame
                // cannot divide by zero.
                Vector3 pace = (at - swimmer.At) / Mathf.Max(Time.deltaTime, 0.001f);
                pace.y = 0f;
                // Smoothing closes about 10% of the gap per 60 fps frame, so a teleport shows only
                // as a short spike.
                swimmer.Pace = Vector3.Lerp(swimmer.Pace, pace, 1f - Mathf.Exp(-6f * Time.deltaTime));
                swimmer.At = at;
                // Position and speed are still updated for characters away from the surface or in
                // frozen water, so their speed stays current when they return.
                if (Mathf.Abs(at.y - _view) > 1.2f || FrozenAt(at)) continue;
                float strength = MiniTrail(who, Mathf.Min(swimmer.Pace.magnitude, 8f));
                // Beyond eight wakes, characters keep their tracking but are not drawn.
                if (count < 8)
                {
                    // A slow swimmer gets a fixed forward heading instead of dividing a near-zero
                    // vector.
                    Vector3 heading = strength > 0.05f ? swimmer.Pace / Mathf.Max(swimmer.Pace.magnitude, 0.001f) : Vector3.forward;
                    WakeSpots[count] = new Vector4(at.x, at.z, strength, 0f);
                    WakeHeads[count] = new Vector4(heading.x, heading.z, 0f, 0f);
                    count++;
                }
            }
            // Pruning runs only past 32 entries and removes just destroyed characters.
            if (_swimmers.Count > 32) Prune();
        }
        Shader.SetGlobalVectorArray(WakesId, WakeSpots);
        Shader.SetGlobalVectorArray(WakeDirsId, WakeHeads);
        Shader.SetGlobalFloat(WakeCountId, count);
        Shader.SetGlobalVector(FloodStateId, Splits ? new Vector4(_view, 1f, 0f, 0f) : Vector4.zero);
    }

    private void Prune()
    {
        List<Character> gone = null;
        foreach (KeyValuePair<Character, Swimmer> entry in _swimmers)
        {
            if (entry.Key == null)
            {
                if (gone == null) gone = new List<Character>();
                gone.Add(entry.Key);
            }
        }
        if (gone != null)
            foreach (Character who in gone) _swimmers.Remove(who);
    }

    internal static void DarkWater()
    {
        Shader.SetGlobalFloat(WaterDarkId, Mathf.Clamp01(FinalAscentDarkSky.Lift));
    }

    /// <summary>
    /// Resets the water look to start from nothing: the next Tint snaps instead of easing, and the
    /// -100 timestamps make silt and surfacing count as long finished.
    /// </summary>
    private void ClearWater()
    {
        _hueSet = false;
        _hueCheckAt = 0f;
        _siltAt = -100f;
        _surfacedAt = -100f;
        _rawDepth = -100f;
        _skyOn = false;
        _skyCheckAt = 0f;
        _swimmers.Clear();
        Shader.SetGlobalFloat(WakeCountId, 0f);
        Shader.SetGlobalVector(FloodStateId, Vector4.zero);
        Shader.SetGlobalFloat(SkyOnId, 0f);
        Shader.SetGlobalFloat(WaterDarkId, 0f);
        Shader.SetGlobalVector(MurkId, Vector4.zero);
        ClearOverWater();
    }

    /// <summary>
    /// Returns the character's gait, creating it at their current position. At 32 or more entries,
    /// destroyed characters are pruned before adding.
    /// </summary>
    private MiniGait GaitOf(Character who)
    {
        if (_gaits.TryGetValue(who, out MiniGait gait)) return gait;
        if (_gaits.Count >= 32)
        {
            _gaitsGone.Clear();
            foreach (Character known in _gaits.Keys)
                if (known == null) _gaitsGone.Add(known);
            foreach (Character gone in _gaitsGone)
                _gaits.Remove(gone);
        }
        gait = new MiniGait { At = who.Center };
        _gaits[who] = gait;
        return gait;
    }

    /// <summary>
    /// Reports whether a floating character is standing on unfrozen water, with the surface height
    /// in top. A surface below -1e30 means none was found; top is NaN when the float check fails.
    /// </summary>
    private bool MiniOnWater(Character who, out float top)
    {
        top = float.NaN;
        if (!_active || !FinalAscentSizeWater.Floats(who)) return false;
        Vector3 at = who.Center;
        top = SurfaceAt(at);
        return top > -1e+30f && FinalAscentSizeWater.Stands(who, top) && !FrozenAt(at);
    }

    /// <summary>
    /// Returns the speed used for this character's wake. A small floater on water emits a ring
    /// every 0.4 units travelled within 60 units of the camera, and can trigger a footstep splash.
    /// </summary>
    private float MiniTrail(Character who, float speed)
    {
        if (_splashShader == null || !MiniOnWater(who, out float top)) return speed;
        MiniGait gait = GaitOf(who);
        gait.Speed = speed;
        Vector3 at = who.Center;
        float moved = Flat(at - gait.At);
        // A jump of over 2 units is treated as a teleport: tracking restarts with no ring.
        if (moved > 2f)
        {
            gait.At = at;
            gait.Far = 0f;
            return speed;
        }
        // Below 0.3 units per second no ring is made and the anchor is left in place.
        if (speed < 0.3f) return speed;
        if (moved >= 0.4f)
        {
            gait.At = at;
            gait.Far += moved;
            Camera eye = Eye();
            if (eye != null && (at - eye.transform.position).sqrMagnitude < 3600f)
            {
                EmitRing(new Vector3(at.x, top, at.z), 0.9f, 0.4f, 1.9f);
                // A step needs at least 0.55 units of accumulated travel and 0.45 s since the last
                // step.
                if (gait.Far >= 0.55f && Time.time - gait.StepAt > 0.45f)
                    MiniStep(who, null);
            }
        }
        // A moving small swimmer's wake is 2.5 times stronger, capped at 8 like other speeds.
        return Mathf.Min(speed * 2.5f, 8f);
    }

    /// <summary>
    /// Plays a splash step only for a small character standing on water and covered to the surface
    /// height; false tells the caller no splash was played.
    /// </summary>
    internal static bool MiniStep(Character who, FootStepPlayer steps)
    {
        FinalAscentFlood flood = _instance;
        if (flood == null || !flood.MiniOnWater(who, out float top) || !FinalAscentSizeWater.Covered(who, top)) return false;
        flood.MiniSplash(who, steps, top);
        return true;
    }
}

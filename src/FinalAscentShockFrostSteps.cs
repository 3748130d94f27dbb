/*
 * Drives the flash-freeze weather's audio, icy footsteps and cold colour grade. A driver component
 * runs the frost audio tick each frame and times it with the probe. While the frost holds, a
 * Harmony prefix on the footstep player replaces each step with the ice-rock sound. The cold class
 * polls the player's place every quarter second, eases a cold amount and a separate hot amount
 * toward it, and publishes ice sky and sun colours as shader globals. BeginCamera fades fog
 * globals and chills the sky and noted lights. EndCamera must restore the raw values before the
 * next capture, or chilled colours would be read back and chilled again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// Calls the frost audio tick once per frame and passes the probe the timestamp taken just before
/// it, so the probe records how long the tick took.
/// </summary>
internal sealed class FinalAscentShockFrostAudioDriver : MonoBehaviour
{
    private void Update()
    {
        long Started = FinalAscentShockFrostProbe.Now;
        FinalAscentShockFrostAudio.Tick();
        FinalAscentShockFrostProbe.Add(8, Started);
    }
}

/// <summary>
/// Priority 200 is Harmony's Low level, so prefixes at normal priority run before this one.
/// </summary>
[HarmonyPatch(typeof(FootStepPlayer), "PlayStep")]
[HarmonyPriority(200)]
internal static class FinalAscentShockFrostSteps
{
    /// <summary>
    /// Surface index handed to StepSoundCollection.PlayStep. The prefix only checks that the
    /// iceRock array is non-empty before using it.
    /// </summary>
    private const int IceRock = 6;
    /// <summary>
    /// If either field reference is null, the prefix returns true and lets the game's own step run
    /// untouched.
    /// </summary>
    private static readonly AccessTools.FieldRef<FootStepPlayer, Character> Who = FinalAscentShockFrost.SafeRef<FootStepPlayer, Character>("character");
    private static readonly AccessTools.FieldRef<FootStepPlayer, bool> Stepped = FinalAscentShockFrost.SafeRef<FootStepPlayer, bool>("t");

    /// <summary>
    /// Wiring happens before patching, and returning true means the patch is always applied.
    /// </summary>
    private static bool Prepare() { FinalAscentShockFrost.Wire(); return true; }

    /// <summary>
    /// Returning true runs the original PlayStep. Returning false skips it, so this method both
    /// plays the ice sound and sets the t flag itself.
    /// </summary>
    private static bool Prefix(FootStepPlayer __instance)
    {
        if (!FinalAscentShockFrost.Holds || Who == null || Stepped == null) return true;

        StepSoundCollection SetOf = __instance.surfaceLookup;
        if (SetOf == null || SetOf.iceRock == null || SetOf.iceRock.Length == 0) return true;

        Character Walker = Who(__instance);
        if (Walker == null || Walker.data == null || Walker.data.isInWater || FinalAscentWeatherApi.Muted("shockfrost")) return true;

        Vector3 Feet = __instance.transform.position;
        // Inside a thaw the normal step sound plays, unless the feet rest on a frost sheet, where
        // the step stays icy.
        if (FinalAscentShockFrost.InThaw(Feet, 0f) && !OnSheet(__instance, Feet)) return true;

        SetOf.PlayStep(Feet, IceRock, __instance.audioSourceOverride);
        Stepped(__instance) = true;
        return false;
    }

    // A ray from the feet down to the floor finds the surface the player
    // rests on; if that surface is one of ours, it is ice.
    private static bool OnSheet(FootStepPlayer step, Vector3 feet)
    {
        // Casts three units straight down against the player's floor layers. A miss counts as not
        // on a sheet.
        return Physics.Linecast(feet, feet + Vector3.down * 3f, out RaycastHit Below, step.floorLayer)
            && Below.collider != null && Below.collider.GetComponentInParent<FinalAscentFrostSheetMark>() != null;
    }
}

// Cools the sky, the day lights and the fog while the place is cold, and hands
// every write back before the next read.
internal static class FinalAscentShockFrostCold
{
    /// <summary>
    /// None gives no cold, Hot raises both the cold and hot targets, and Gloom raises the cold
    /// target only.
    /// </summary>
    private enum Place { None, Hot, Gloom }

    private const string Tag = "[FinalAscent] Flash Freeze:";

    private const float PollEvery = 0.25f;

    // Eases in and out over two seconds.
    private const float EasePerSecond = 0.5f;

    private const float LampSearchEvery = 2f;

    /// <summary>
    /// Cold at or below this counts as off for logging, the lamp, the quad and the chill.
    /// </summary>
    private const float Floor = 0.001f;

    /// <summary>
    /// The published _TfaFrostCold is the cold times 0.8, so full cold publishes 0.8.
    /// </summary>
    private const float ScreenShare = 0.8f;

    private static readonly Color Hue = new Color(0.78f, 0.92f, 1.12f, 1f);

    /// <summary>
    /// Per-channel scale applied to the raw sky and sun colours as the hot ease rises.
    /// </summary>
    private static readonly Vector4 HotIce = new Vector4(0.60f, 0.78f, 1.14f, 1f);

    private static readonly int TopId = Shader.PropertyToID("SkyTopColor");
    private static readonly int MidId = Shader.PropertyToID("SkyMidColor");
    private static readonly int LowId = Shader.PropertyToID("SkyBottomColor");
    private static readonly int SpiritId = Shader.PropertyToID("HeightFogSpirit");

    /// <summary>
    /// _ease follows _target and _hotEase follows _hotTarget; _cold is _ease times the weather
    /// strength, recomputed each Tick.
    /// </summary>
    private static float _ease;
    private static float _hotEase;
    private static float _target;
    private static float _hotTarget;
    private static float _cold;
    private static float _nextPoll;
    private static float _nextLampSearch;
    private static int _scene;
    private static int _lightCount;
    /// <summary>
    /// True only between a BeginCamera that wrote globals or lights and the EndCamera that restores
    /// them.
    /// </summary>
    private static bool _applied;
    private static bool _toldOn;
    private static bool _toldNoLamp;

    // Live colours, captured fresh every frame, so whatever the game has
    // just written is what gets read and chilled.
    private static Vector4 _rawTop;
    private static Vector4 _rawMid;
    private static Vector4 _rawLow;
    private static Vector4 _rawSun;
    private static GameObject _quad;
    internal static Shader QuadShader;
    private static Material _quadMat;
    /// <summary>
    /// Built lazily on first call and kept through unused-asset unloads. Returns null while no
    /// shader is set.
    /// </summary>
    internal static Material QuadMaterial()
    {
        if (_quadMat == null && QuadShader != null)
        {
            _quadMat = new Material(QuadShader) { name = "FA_ShockFrostCold", hideFlags = HideFlags.DontUnloadUnusedAsset };
        }
        return _quadMat;
    }

    // Every light noted this frame, with the colour the game wrote into it.
    private const int MostLights = 32;
    private static readonly int[] FadeIds = new int[]
    {
        Shader.PropertyToID("HeightFogAmount"),
        Shader.PropertyToID("GloomSoften"),
        Shader.PropertyToID("BandFogAmount"),
        Shader.PropertyToID("_GlobalHazeAmount"),
        Shader.PropertyToID("RimFresnelIntensity"),
    };
    // The first FogIds fades follow the stronger of the eased cold and the
    // full strength; the rest follow the eased cold only.
    private const int FogIds = 3;
    /// <summary>
    /// Per camera, FadeRaw keeps each fade's raw value and FadeHeld says whether it was
    /// overwritten, so EndCamera restores only those.
    /// </summary>
    private static readonly float[] FadeRaw = new float[FadeIds.Length];
    private static readonly bool[] FadeHeld = new bool[FadeIds.Length];
    /// <summary>
    /// Parallel arrays filled by Note; only the first _lightCount entries are current.
    /// </summary>
    private static readonly Light[] Lights = new Light[MostLights];
    private static readonly Color[] LightRaw = new Color[MostLights];

    private const string FogShaderName = "GD/ScreenFog";
    /// <summary>
    /// Parallel lists: each renderer's original property block sits at the same index in LampKept.
    /// </summary>
    private static readonly System.Collections.Generic.List<Renderer> Lamps = new System.Collections.Generic.List<Renderer>();
    private static readonly System.Collections.Generic.List<MaterialPropertyBlock> LampKept = new System.Collections.Generic.List<MaterialPropertyBlock>();
    private static readonly int LampId = Shader.PropertyToID("_LightMap");
    private static Texture3D _white;

    private static readonly int ColdId = Shader.PropertyToID("_TfaFrostCold");

    private static readonly int IceMidId = Shader.PropertyToID("_TfaIceSkyMid");
    private static readonly int IceTopId = Shader.PropertyToID("_TfaIceSkyTop");
    private static readonly int IceSunId = Shader.PropertyToID("_TfaIceSun");

    /// <summary>
    /// The hot ease jumps straight to its target. The cold ease does so only on a late join;
    /// otherwise it starts at zero and eases in.
    /// </summary>
    internal static void Begin()
    {
        _scene = (int)SceneManager.GetActiveScene().handle;
        Aim();
        _hotEase = _hotTarget;
        _ease = FinalAscentShockFrost.LateJoin ? _target : 0f;
        _nextPoll = Time.time + PollEvery;
        // Zero makes the first lamp search happen on the first cold frame.
        _nextLampSearch = 0f;
        _toldNoLamp = false; // warn again once if no lamp is found
        Capture();
        Publish(_rawMid, _rawTop, _rawSun);
    }

    internal static void Tick()
    {
        if (Time.time >= _nextPoll)
        {
            _nextPoll = Time.time + PollEvery;

            // A changed scene releases everything before re-aiming.
            int Now = (int)SceneManager.GetActiveScene().handle;
            // Release zeroes both eases, so after a scene change the hot tint eases in too rather
            // than jumping as it does in Begin.
            if (Now != _scene) { _scene = Now; Release(); }
            Aim();
        }

        // At 60 frames per second a step is about 0.0083, so the ease crosses from 0 to 1 in about
        // two seconds.
        float Step = Time.deltaTime * EasePerSecond;
        _ease = Mathf.MoveTowards(_ease, _target, Step);
        _hotEase = Mathf.MoveTowards(_hotEase, _hotTarget, Step);
        _cold = _ease * FinalAscentShockFrost.Strength01;
        // With ease 0.5 and strength 1, cold is 0.5 and the global is 0.4.
        Shader.SetGlobalFloat(ColdId, _cold * ScreenShare);

        bool ColdNow = _cold > Floor;
        if (ColdNow != _toldOn)
        {
            _toldOn = ColdNow;
            Plugin.Log.LogInfo($"{Tag} cold light {(ColdNow ? "on" : "off")}.");
        }
        Lamp(ColdNow);

        EndCamera(); // hand back the last writes before reading
        Capture();
        // Publishes with raw colours, so the ice globals are current even between cameras.
        Publish(_rawMid, _rawTop, _rawSun);
    }

    // Holds the cold quad in front of the camera, matching the sheet's place.
    internal static void Frame(Camera eye, Transform sheet)
    {
        // When the cold falls to the floor, any missing input hides the quad rather than
        // destroying it.
        if (QuadShader == null || eye == null || sheet == null || _cold <= Floor)
        {
            HideQuad();
            return;
        }

        if (_quad == null)
        {
            _quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _quad.name = "FA_ShockFrostCold";
            // Destroy is deferred to the end of the frame, so the collider lingers for the current
            // frame.
            UnityEngine.Object.Destroy(_quad.GetComponent<Collider>());
            Renderer Drawn = _quad.GetComponent<MeshRenderer>();
            Drawn.sharedMaterial = QuadMaterial();
            Drawn.shadowCastingMode = ShadowCastingMode.Off;
            Drawn.receiveShadows = false;
            Drawn.lightProbeUsage = LightProbeUsage.Off;
            Drawn.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        Transform Held = _quad.transform;
        if (Held.parent != eye.transform)
        {
            Held.SetParent(eye.transform, false);
            // Layer is copied only on reparenting; local placement is recopied from the sheet
            // every call.
            _quad.layer = sheet.gameObject.layer;
        }
        Held.localPosition = sheet.localPosition;
        Held.localRotation = sheet.localRotation;
        Held.localScale = sheet.localScale;
        if (!_quad.activeSelf) _quad.SetActive(true);
    }

    // Fades the fog amounts and chills the sky and the noted lights for this
    // camera; EndCamera puts the raw values back.
    internal static void BeginCamera()
    {
        // Undoing a previous camera's writes first means this capture reads the game's own values,
        // not already chilled ones.
        EndCamera();
        Capture();

        // Because of the max, fog fades run wherever the strength is above the floor, even with no
        // cold target.
        float Fog = Mathf.Max(_cold, FinalAscentShockFrost.Strength01);
        if (_cold <= Floor && Fog <= Floor)
        {
            Publish(_rawMid, _rawTop, _rawSun);
            return;
        }

        _applied = true;
        // When either condition holds, the first fade id, HeightFogAmount, is left as the game set
        // it.
        bool KeepHeight = Shader.GetGlobalFloat(SpiritId) > 0.5f || FinalAscentSleepFogSky.Lift > 0f;
        for (int i = 0; i < FadeIds.Length; i++)
        {
            float Raw = Shader.GetGlobalFloat(FadeIds[i]);
            float By = i < FogIds ? Fog : _cold;
            FadeRaw[i] = Raw;
            // A raw zero is never touched. For example raw 0.6 with By 0.25 is written as 0.45.
            FadeHeld[i] = Raw != 0f && By > Floor && (i != 0 || !KeepHeight);
            if (FadeHeld[i]) Shader.SetGlobalFloat(FadeIds[i], Mathf.Lerp(Raw, 0f, By));
        }

        // Fog may be faded while the sky and lights stay raw; _applied is still true, so EndCamera
        // restores the fades.
        if (_cold <= Floor)
        {
            Publish(_rawMid, _rawTop, _rawSun);
            return;
        }

        Vector4 Top = Chill(_rawTop);
        Vector4 Mid = Chill(_rawMid);
        Shader.SetGlobalVector(TopId, Top);
        Shader.SetGlobalVector(MidId, Mid);
        Shader.SetGlobalVector(LowId, Chill(_rawLow));
        // LightRaw keeps the game's colour, so each camera chills from the same base instead of
        // compounding.
        for (int i = 0; i < _lightCount; i++)
            Lights[i].color = Chill(LightRaw[i]);
        Publish(Mid, Top, SunNow());
    }

    /// <summary>
    /// Restores the sky, noted lights and held fades, and does nothing unless BeginCamera applied
    /// something.
    /// </summary>
    internal static void EndCamera()
    {
        if (!_applied) return;
        _applied = false;

        Shader.SetGlobalVector(TopId, _rawTop);
        Shader.SetGlobalVector(MidId, _rawMid);
        Shader.SetGlobalVector(LowId, _rawLow);
        for (int i = 0; i < _lightCount; i++)
        {
            if (Lights[i] != null) Lights[i].color = LightRaw[i];
        }
        for (int i = 0; i < FadeIds.Length; i++)
        {
            if (FadeHeld[i]) Shader.SetGlobalFloat(FadeIds[i], FadeRaw[i]);
        }
    }

    /// <summary>
    /// Leaves the lamp blocks, quad and globals as they were before any cold, and resets the eases
    /// to zero.
    /// </summary>
    internal static void Release()
    {
        EndCamera();
        HideQuad();
        DropLamp();
        Array.Clear(Lights, 0, Lights.Length);
        _lightCount = 0;
        _ease = 0f;
        _hotEase = 0f;
        _cold = 0f;
        _toldOn = false;
        Shader.SetGlobalFloat(ColdId, 0f);
    }

    private static void HideQuad()
    {
        if (_quad != null && _quad.activeSelf) _quad.SetActive(false);
    }

    private static void Aim()
    {
        Place ToBe = Where();
        _target = ToBe != Place.None ? 1f : 0f;
        // Gloom sets _target to 1 but _hotTarget to 0; Hot sets both to 1.
        _hotTarget = ToBe == Place.Hot ? 1f : 0f;
    }

    // Read each poll.
    private static Place Where()
    {
        try
        {
            if (FinalAscent.Active)
            {
                FinalAscentStage Here = FinalAscentSegments.CurrentStage;
                // A stage with a Mod set gives no cold at all.
                if (Here == null || Here.Mod != null) return Place.None;
                return Here.Kind == ChainKind.Caldera || Here.Kind == ChainKind.Kiln ? Place.Hot
                    : Here.Kind == ChainKind.Gloom ? Place.Gloom : Place.None;
            }
            MapHandler Maps = MapHandler.Instance;
            if (Maps == null) return Place.None;
            int At = (int)Maps.GetCurrentSegment();
            if (At != (int)Segment.Caldera && At != (int)Segment.TheKiln) return Place.None;
            // In Caldera or TheKiln without the Spirit biome the place is Hot. With Spirit,
            // Caldera is Gloom and TheKiln is None.
            return Maps.BiomeIsPresent(Biome.BiomeType.Spirit) ? (At == (int)Segment.Caldera ? Place.Gloom : Place.None) : Place.Hot;
        }
        catch (Exception) { return Place.None; } // pre-load timing
    }

    private static void Capture()
    {
        _rawTop = Shader.GetGlobalVector(TopId);
        _rawMid = Shader.GetGlobalVector(MidId);
        _rawLow = Shader.GetGlobalVector(LowId);
        // The light list is rebuilt from scratch on every capture.
        _lightCount = 0;

        DayNightManager DayLamp = DayNightManager.instance;
        if (DayLamp != null) { Note(DayLamp.sun); Note(DayLamp.moon); }

        SpecialDayManager SpecialLamps = SpecialDayManager.instance;
        SpecialDayZone[] Suns = SpecialLamps != null ? SpecialLamps.zones : null;
        if (Suns != null)
        {
            for (int k = 0; k < Suns.Length; k++)
                if (Suns[k] != null) Note(Suns[k].specialLight);
        }

        // Captured last: SunNow reads the lights noted above.
        _rawSun = SunNow();
    }

    private static void Note(Light One)
    {
        // Lights that are missing, inactive or beyond the 32-entry limit are skipped without
        // notice.
        if (One != null && One.isActiveAndEnabled && _lightCount < MostLights)
        {
            Lights[_lightCount] = One;
            LightRaw[_lightCount] = One.color;
            _lightCount++;
        }
    }

    // The live directional the skybox reads, else the strongest noted
    // directional light, as linear colour times intensity.
    private static Vector4 SunNow()
    {
        Light Dusk = RenderSettings.sun;
        if (Dusk == null || !Dusk.isActiveAndEnabled || Dusk.type != LightType.Directional)
        {
            Dusk = null;
            float Strongest = 0f;
            for (int i = 0; i < _lightCount; i++)
            {
                Light One = Lights[i];
                if (One != null && One.type == LightType.Directional && One.intensity > Strongest)
                {
                    Strongest = One.intensity;
                    Dusk = One;
                }
            }
        }
        if (Dusk == null) return Vector4.zero;

        // Color.linear turns the gamma colour into linear space before the intensity scale.
        // Without any directional light the sun is zero.
        Color Sun = Dusk.color.linear * Dusk.intensity;
        return new Vector4(Sun.r, Sun.g, Sun.b, 1f);
    }

    /// <summary>
    /// Blends toward a blue-tinted grey of the same luminance. For example, raw (1, 0.5, 0) has
    /// luminance 0.5925; at cold 0.5 it becomes about (0.731, 0.523, 0.332).
    /// </summary>
    private static Color Chill(Color raw)
    {
        float Lum = raw.r * 0.299f + raw.g * 0.587f + raw.b * 0.114f;
        return Color.Lerp(raw, new Color(Hue.r * Lum, Hue.g * Lum, Hue.b * Lum, raw.a), _cold);
    }

    /// <summary>
    /// At hot ease 0 the given colours pass through. At 1 each becomes the raw colour scaled by
    /// HotIce, for example mid green times 0.78.
    /// </summary>
    private static void Publish(Vector4 mid, Vector4 top, Vector4 sun)
    {
        Shader.SetGlobalVector(IceMidId, Vector4.Lerp(mid, Vector4.Scale(_rawMid, HotIce), _hotEase));
        Shader.SetGlobalVector(IceTopId, Vector4.Lerp(top, Vector4.Scale(_rawTop, HotIce), _hotEase));
        Shader.SetGlobalVector(IceSunId, Vector4.Lerp(sun, Vector4.Scale(_rawSun, HotIce), _hotEase));
    }

    // While cold, finds the fog camera quads and holds a white _LightMap on
    // them; the property block they had goes back once the cold lets go.
    private static void Lamp(bool On)
    {
        // Called every Tick, so losing the cold hands the blocks back on the next frame.
        if (!On)
        {
            DropLamp();
            return;
        }

        // A new search runs only when nothing is held, or the first held renderer is gone, and at
        // most every two seconds.
        if ((Lamps.Count > 0 && Lamps[0] != null) || Time.time < _nextLampSearch) return;
        _nextLampSearch = Time.time + LampSearchEvery;
        DropLamp();
        CameraQuad[] Quads = UnityEngine.Object.FindObjectsByType<CameraQuad>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int q = 0; q < Quads.Length; q++)
        {
            Renderer Drawn = Quads[q].GetComponent<Renderer>();
            Material Look = Drawn != null ? Drawn.sharedMaterial : null;
            if (Look == null || Look.shader == null || Look.shader.name != FogShaderName) continue;
            // Two reads of the same block: one stays as the untouched original, the other gets the
            // white texture.
            MaterialPropertyBlock KeptBlock = new MaterialPropertyBlock();
            Drawn.GetPropertyBlock(KeptBlock);
            MaterialPropertyBlock Marked = new MaterialPropertyBlock();
            Drawn.GetPropertyBlock(Marked);
            Marked.SetTexture(LampId, White());
            Drawn.SetPropertyBlock(Marked);
            Lamps.Add(Drawn);
            LampKept.Add(KeptBlock);
        }
        // Warns once per Begin, not once per search.
        if (Lamps.Count == 0 && !_toldNoLamp)
        {
            _toldNoLamp = true;
            Plugin.Log.LogWarning($"{Tag} no '{FogShaderName}' quad found - baked lamp glow stays in the fog.");
        }
    }

    private static void DropLamp()
    {
        for (int i = 0; i < Lamps.Count; i++)
        {
            // An empty kept block is restored as null, which clears the property block from the
            // renderer.
            if (Lamps[i] != null)
                Lamps[i].SetPropertyBlock(LampKept[i].isEmpty ? null : LampKept[i]);
        }
        Lamps.Clear();
        LampKept.Clear();
    }

    /// <summary>
    /// A single white texel, filled once and then made non-readable; it is hidden and kept across
    /// scene loads.
    /// </summary>
    private static Texture3D White()
    {
        if (_white == null)
        {
            _white = new Texture3D(1, 1, 1, TextureFormat.RGBA32, false) { name = "FA_ShockFrostLamp", hideFlags = HideFlags.HideAndDontSave };
            _white.wrapMode = TextureWrapMode.Clamp;
            _white.filterMode = FilterMode.Point;
            _white.SetPixels32(new[] { new Color32(255, 255, 255, 255) });
            _white.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        }
        return _white;
    }
}

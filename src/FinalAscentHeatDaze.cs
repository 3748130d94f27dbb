using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zorro.Core;



namespace TrueFinalAscent;


// The sun heats you up. Go on too long and you overheat.
//
// Once the heat gauge climbs, a Volume of our own blurs the screen, weighted by the
// blur, by HotSunSky.Red and by the photosensitivity setting. It is switched off
// under water (FinalAscentFlood.Under). Past half the gauge, while the extreme sun
// is up, the scout lurches in a random direction every so often: the ball is swept
// if rolled, otherwise a few body parts are pushed.
/// <summary>
/// The local scout's heat made visible: the film over the screen, and the scout lurched.
/// </summary>
internal sealed class FinalAscentHeatDaze : MonoBehaviour {
    private const string Tag = "[FinalAscent] Heatstroke:";

    /// <summary>The endorsement key checked before the scout is made to stagger.</summary>
    private const string Key = "sun";

    /// <summary>The heat at which the blur reaches its full weight.</summary>
    private const float BlurFull = 0.5f;

    /// <summary>Below this heat the scout walks on as it always did.</summary>
    private const float StaggerFrom = BlurFull;

    /// <summary>The share of the usual heat decay kept while the extreme sun is up.</summary>
    internal const float DecayShare = 0.5f;

    private const float BlurFarStart = 10f;
    private const float BlurNearStart = 0.4f;
    private const float BlurRampFar = 30f;
    private const float BlurRampNear = 2.5f;
    private const float BlurFollow = 0.6f;

    private const float WobbleSpeed = 3f;

    /// <summary>Each lurch runs this long.</summary>
    private const float WobbleFor = 0.45f;

    /// <summary>The gap between lurches, from this apart...</summary>
    private const float GapLeastMild = 1.8f;
    private const float GapMostMild = 3f;

    /// <summary>...down to this one.</summary>
    private const float GapLeastWorst = 0.7f;
    private const float GapMostWorst = 1.3f;

    /// <summary>The worst of the staggering, at this much heat.</summary>
    private const float StaggerWorst = 0.9f;

    private static FinalAscentHeatDaze _instance;

    private float _blur;

    /// <summary>When the haze is to be tried again, while the post-processing volume isn't there.</summary>
    private float _retry;

    private Volume _haze;
    private DepthOfField _dof;

    private float _wobbleNext;
    private float _wobbleUntil;
    private Vector3 _wobbleDir;
    private bool _toldStagger;

    internal static void Ensure() {
        // Only one instance is made. DontDestroyOnLoad keeps it across scene loads.
        if (_instance != null) return;
        GameObject go = new GameObject("FA_HeatDaze");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<FinalAscentHeatDaze>();
    }

    /// <summary>
    /// The local scout's heat status, or 0 when there is no living scout to read it from.
    /// </summary>
    private static float Heat(Character me) {
        if (me == null || me.data == null || me.data.dead) return 0f;
        if (me.refs == null || me.refs.afflictions == null) return 0f;
        return me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hot);
    }

    private void Update() {
        float peak = FinalAscentPlace.InRun() ? FinalAscentHotSunSky.Red : 0f;
        float heat = peak > 0f ? Heat(Character.localCharacter) : 0f;

        // The blur creeps towards its target instead of snapping to it.
        _blur = Mathf.MoveTowards(_blur, Mathf.Clamp01(heat / BlurFull), Time.deltaTime * BlurFollow);

        GUIManager gui = GUIManager.instance;
        float softened = gui != null && gui.photosensitivity ? 0.5f : 1f;

        // Under the water the blur's gone.
        float eye = _blur * peak * softened * (1f - FinalAscentFlood.Under);
        // The volume is switched off rather than left at zero weight.
        if (eye <= 0.0001f) {
            if (_haze != null && _haze.enabled) {
                _haze.weight = 0f;
                _haze.enabled = false;
            }
            return;
        }
        if (!Build()) return;

        _haze.weight = eye;
        _haze.enabled = true;

        // With _blur 0 the blur runs from 10 to 40. With _blur 1 it runs from 0.4 to 2.9. With
        // _blur 0.5 it runs from 5.2 to 21.45.
        float start = Mathf.Lerp(BlurFarStart, BlurNearStart, _blur);
        _dof.gaussianStart.value = start;
        _dof.gaussianEnd.value = start + Mathf.Lerp(BlurRampFar, BlurRampNear, _blur);
    }

    private bool Build() {
        if (_haze != null) return true;
        if (Time.time < _retry) return false;

        // A profile of our own with a gaussian depth of field, on the layer of the scene's post volume.
        PostHandler post = FindFirstObjectByType<PostHandler>();
        // The scene is searched for the post volume at most once every 5 seconds, not on every
        // frame.
        if (post == null || post.volume == null) { _retry = Time.time + 5f; return false; }

        VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
        _dof = profile.Add<DepthOfField>(true);
        _dof.mode.overrideState = true;
        _dof.mode.value = DepthOfFieldMode.Gaussian;
        _dof.gaussianStart.overrideState = true;
        _dof.gaussianStart.value = BlurFarStart;
        _dof.gaussianEnd.overrideState = true;
        // This matches the start of 10 plus the far ramp of 30, the values used when _blur is 0.
        _dof.gaussianEnd.value = 40f;
        _dof.gaussianMaxRadius.overrideState = true;
        _dof.gaussianMaxRadius.value = 1.5f;
        _dof.highQualitySampling.overrideState = true;
        _dof.highQualitySampling.value = false;

        GameObject go = new GameObject("FA_HeatBlur");
        go.transform.SetParent(transform, false);
        // URP cameras pick volumes by layer, so sharing the scene volume's layer lets the same
        // cameras see this one.
        go.layer = post.volume.gameObject.layer;
        _haze = go.AddComponent<Volume>();
        _haze.isGlobal = true;
        _haze.priority = 904f;
        _haze.weight = 0f;
        _haze.sharedProfile = profile;

        Plugin.Log.LogInfo("[FinalAscent] Heatstroke: heat blur volume built.");
        return true;
    }

    private void FixedUpdate() {
        Character me = Character.localCharacter;
        float heat = FinalAscentHotSun.Extreme ? Heat(me) : 0f;

        // A heat of StaggerFrom or more comes only from a living scout with data, so the me.data
        // checks that follow never see a null scout.
        if (heat < StaggerFrom || me.data.passedOut || me.data.fullyPassedOut
            || me.data.isClimbingAnything || !me.data.isGrounded
            || FinalAscentWeatherApi.Spares(me, Key)) {
            // Clearing _wobbleUntil cuts off a lurch already under way. _wobbleNext is left alone,
            // so a lurch may start as soon as the conditions allow again.
            _wobbleUntil = 0f;
            return;
        }

        // Runs from 0 at heat 0.5 to 1 at heat 0.9. At heat 0.7 it is 0.5, so the next gap falls
        // between 1.25 s and 2.15 s.
        float severity = Mathf.InverseLerp(StaggerFrom, StaggerWorst, heat);
        if (Time.time >= _wobbleNext) {
            float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            _wobbleDir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            _wobbleUntil = Time.time + WobbleFor;
            _wobbleNext = Time.time + UnityEngine.Random.Range(
                Mathf.Lerp(GapLeastMild, GapLeastWorst, severity), Mathf.Lerp(GapMostMild, GapMostWorst, severity));

            // What the camera sees of it, as it happens.
            GamefeelHandler fx = GamefeelHandler.instance;
            // The first argument grows with severity, from 0.5 to 0.9.
            if (fx != null) fx.AddPerlinShake(Mathf.Lerp(StaggerFrom, StaggerWorst, severity), BlurFollow, WobbleSpeed);

            if (!_toldStagger) {
                _toldStagger = true;
                Plugin.Log.LogInfo($"{Tag} heat {heat * 100f:0} - the scout staggers.");
            }
        }
        if (Time.time >= _wobbleUntil) return;

        // Frame-rate independent easing. At a fixed step of 0.02 s, about 18% of the gap to the
        // lurch velocity is closed each step.
        float share = 1f - Mathf.Exp(-10f * Time.fixedDeltaTime);

        // Rolled into the ball, the lurch sweeps the ball instead.
        FinalAscentBallBody ball = FinalAscentBallBody.Rolled(me);
        // Returning here keeps the ball and the body parts from both being pushed in one step.
        if (ball != null) {
            ball.Sweep(_wobbleDir * WobbleSpeed, share, true);
            return;
        }

        // On its own two feet: ease the horizontal velocity of a few body parts towards the lurch.
        foreach (BodypartType type in Wobbled) {
            if (!me.refs.ragdoll.partDict.TryGetValue(type, out Bodypart bp)) continue;
            if (bp == null || bp.Rig == null || bp.Rig.isKinematic) continue;
            Vector3 vel = bp.Rig.linearVelocity;
            // Only the horizontal velocity is eased. The vertical part is kept as it was.
            Vector3 flat = Vector3.Lerp(new Vector3(vel.x, 0f, vel.z), _wobbleDir * WobbleSpeed, share);
            bp.Rig.linearVelocity = new Vector3(flat.x, vel.y, flat.z);
        }
    }

    /// <summary>
    /// Lets the stagger be logged again.
    /// </summary>
    internal static void Rearm() {
        if (_instance != null) _instance._toldStagger = false;
    }

    private static readonly BodypartType[] Wobbled = {
        BodypartType.Hip, BodypartType.Mid, BodypartType.Torso,
    };
}

/// <summary>
/// While the extreme sun is up, the local scout's heat decays at a share of its usual rate.
///
/// The decay rate is kept before the pass runs and put straight back after it, so the
/// changed value holds no longer than the one pass it was written for.
/// </summary>
[HarmonyPatch(typeof(CharacterAfflictions), "UpdateNormalStatuses")]
internal static class FinalAscentHeatDazeDecay {
    /// <summary>
    /// -1 means nothing is kept. It is reset after each restore, so a pass the prefix skipped
    /// leaves the decay rate alone.
    /// </summary>
    private static float _kept = -1f;

    /// <summary>
    /// Harmony runs a finalizer even when the patched pass throws, so the decay rate is always
    /// restored after the prefix has changed it.
    /// </summary>
    private static void Prefix(CharacterAfflictions __instance) {
        if (!FinalAscentHotSun.Extreme || __instance.character == null || !__instance.character.IsLocal
            || FinalAscentWeatherApi.Harmless("sun")) return;
        _kept = __instance.hotReductionPerSecond;
        __instance.hotReductionPerSecond = _kept * FinalAscentHeatDaze.DecayShare;
    }

    private static void Finalizer(CharacterAfflictions __instance) {
        if (_kept < 0f) return;
        __instance.hotReductionPerSecond = _kept;
        _kept = -1f;
    }
}

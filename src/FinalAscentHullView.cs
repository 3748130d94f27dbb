using System;
using BepInEx;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
///     Fog clears over a solo facility while it stands.
///     The shader's fog cutout is aimed at the parked hull ahead of the player and written
///     every frame after the game's own cutout handler. The amount follows how much fog there
///     is to clear and how far the hull stands from the camera.
///     It is full during the hull stage and fades at both edges so it does not snap: in when a
///     hull ahead is standing, out when the player is inside one or none stands ahead, and then
///     back to the handler's current zone. Torn down when the chain is.
/// </summary>
internal static class FinalAscentHullView
{
    /// <summary>
    /// Prefix shared by every log line from this view, so its lines can be picked out of the
    /// BepInEx log.
    /// </summary>
    private const string Tag = "[FinalAscent]";
    /// <summary>
    /// Cutout radius band around the hull point. Aim raises both ends by the hull's growth in
    /// height.
    /// </summary>
    private const float HullMin = 200f;
    private const float HullMax = 550f;
    /// <summary>
    /// Peak cutout amount, scaled down by Clarity, Reach and the fade level before it is written.
    /// </summary>
    private const float HullAmount = 0.6f;
    /// <summary>Seconds one hull takes to come into, and again to go out.</summary>
    private const float Fade = 1f;
    /// <summary>Fog share from which the hull starts to clear, and at which it has cleared fully.</summary>
    private const float ClearFrom = 0.35f;
    private const float ClearTo = 0.85f;

    /// <summary>The component that ticks the cutout every frame, created once Watch finds a hull stage.</summary>
    private static FinalAscentHullViewDriver _driver;
    /// <summary>
    /// Cached by CurrentZone and cleared by Reset, so a new scene looks the handler up again.
    /// </summary>
    private static FogCutoutHandler _handler;
    /// <summary>
    /// Set by Watch when some solo hull stage exists past the first slot. While false and not
    /// owning, Tick does nothing.
    /// </summary>
    private static bool _any;
    /// <summary>True once this driver has written the cutout and the handler has to be handed back before the game ticks again.</summary>
    private static bool _owning;
    /// <summary>
    /// The game's cutout amount, captured on taking over and replaced by the zone amount in
    /// HandBack. It is faded while handed back and written back on Reset and Stop.
    /// </summary>
    private static float _from;
    private static Vector3 _centre;

    /// <summary>
    /// Offset from the hull root to the cutout centre, before growth is added.
    /// </summary>
    private static readonly Vector3 HullPoint = new(-21.4f, 1184f, 1808f);
    /// <summary>
    /// Camera boxes relative to the hull root after Lead is subtracted. Only the high corner grows,
    /// by Back.
    /// </summary>
    private static readonly Vector3 KilnLo = new(-326f, 560f, 1717f);
    private static readonly Vector3 KilnHi = new(350f, 1195f, 2373f);
    private static readonly Vector3 CitadelLo = new(-174f, 651f, 1912f);
    private static readonly Vector3 CitadelHi = new(188f, 1226f, 2274f);
    private static readonly int PositionId = Shader.PropertyToID("FogCutoutPosition");
    private static readonly int MinId = Shader.PropertyToID("FogCutoutMin");
    private static readonly int MaxId = Shader.PropertyToID("FogCutoutMax");
    private static readonly int AmountId = Shader.PropertyToID("FogCutoutAmount");
    private static readonly int MaxFogId = Shader.PropertyToID("MAXFOG");

    /// <summary>
    /// Slot the cutout is aimed at. -1 means handed back, and then only the amount is written.
    /// </summary>
    private static int _shown = -1;
    private static float _level = 1f;
    private static float _min = HullMin;
    private static float _max = HullMax;
    /// <summary>
    /// Slot whose hull the camera has been inside. That hull is not aimed at again until Reset,
    /// even after the camera leaves.
    /// </summary>
    private static int _entered = -1;

    internal static void Reset()
    {
        if (_owning)
        {
            // HandBack runs first because it replaces _from with the zone's amount, which the next
            // line writes.
            HandBack();
            Shader.SetGlobalFloat(AmountId, _from);
            Plugin.Log.LogInfo($"{Tag} Hull view: new wiring, fog cutout handed back.");
        }
        _owning = false;
        _shown = -1;
        _level = 1f;
        _entered = -1;
        _any = false;
        _handler = null;
    }

    /// <summary>
    ///     Called once a settle completes: is there a solo hull stage past the first slot at all.
    ///     If so, the driver is created once and kept across scenes.
    /// </summary>
    internal static void Watch()
    {
        // Cleared first, so a build without a chain leaves Tick idle.
        _any = false;
        if (!FinalAscentBuilder.ChainBuild)
        {
            return;
        }

        var chain = FinalAscentChain.Instances;
        // Starts at 1 because IsHull rejects index 0. Stops at the first hull found.
        for (var i = 1; i < chain.Count && !_any; i++)
        {
            _any = IsHull(chain[i]);
        }

        if (_any && _driver == null)
        {
            var host = new GameObject("FA_HullView");
            UnityEngine.Object.DontDestroyOnLoad(host);
            _driver = host.AddComponent<FinalAscentHullViewDriver>();
        }
    }

    /// <summary>Left the run abandoned: hand the cutout back.</summary>
    internal static void Stop()
    {
        // Ownership is dropped before restoring, so a throw below still leaves Tick idle.
        if (_owning)
        {
            _owning = false;
            try
            {
                HandBack();
                Shader.SetGlobalFloat(AmountId, _from);
            }
            catch (Exception)
            {
                // the handler or its zone is already gone, nothing to restore
            }
        }

        // Tick stays idle until the next Watch.
        _any = false;
    }

    internal static void Tick()
    {
        if (!_owning && !_any)
        {
            return;
        }

        var want = Want();
        if (!_owning)
        {
            // Nothing to aim at and not owning, so the game's cutout is left untouched.
            if (want < 0)
            {
                return;
            }

            _owning = true;
            // _shown -1 against a wanted slot makes the first frames fade the game's own amount
            // down before Aim.
            _shown = -1;
            _level = 1f;
            // nothing has been written yet, so this reads the amount the game last wrote
            _from = Shader.GetGlobalFloat(AmountId);
        }

        // At 60 fps the step is about 0.0167, so switching targets takes about 60 frames out and
        // 60 frames in.
        var step = Time.deltaTime / Fade;
        if (_shown != want)
        {
            _level -= step;
            if (_level > 0f)
            {
                Write();
                return;
            }

            _level = 0f;
            if (want < 0)
            {
                // Fades in with the zone's amount, then releases ownership below once the level
                // reaches 1.
                HandBack();
                _shown = -1;
            }
            else
            {
                Aim(want);
            }
        }
        else if (_level < 1f)
        {
            _level = Mathf.Min(1f, _level + step);
        }
        else if (_shown < 0)
        {
            // Handed back and faded in again: nothing is being written, the game has it.
            _owning = false;
            return;
        }

        Write();
    }

    /// <summary>The slot whose hull to clear, or -1 to hand the cutout back to the game.</summary>
    private static int Want()
    {
        if (!FinalAscentBuilder.ChainBuild || MapHandler.Instance == null)
        {
            return -1;
        }

        var stage = FinalAscentSegments.CurrentStage;
        if (stage == null || stage.Ordinal < 0)
        {
            return -1;
        }

        var chain = FinalAscentChain.Instances;
        var mine = stage.Ordinal;
        // The own stage's hull is the target until the camera first gets inside it. With no
        // camera, Inside is true, so this latches at once.
        if (mine < chain.Count && _entered != mine && Standing(chain[mine]))
        {
            if (!Inside(chain[mine]))
            {
                return mine;
            }

            _entered = mine;
        }

        // Inside the current stage's Kiln or Citadel the game's own cutout applies
        var here = mine < chain.Count ? chain[mine] : null;
        // This test does not require Solo, so any Kiln or Citadel root counts here.
        if (here != null && here.Root != null && (here.Kind == ChainKind.Kiln || here.Kind == ChainKind.Citadel) && Inside(here))
        {
            return -1;
        }

        if (mine + 1 >= chain.Count || !Standing(chain[mine + 1]))
        {
            return -1;
        }

        return mine + 1;
    }

    private static bool IsHull(ChainInstance place) =>
        place != null && place.Index > 0 && place.Solo && place.Kind is ChainKind.Kiln or ChainKind.Citadel;

    private static bool Standing(ChainInstance place) =>
        IsHull(place) && place.Root != null && place.Root.activeInHierarchy;

    /// <summary>
    ///     Whether the camera stands within the hull's box, measured from the hull's root with
    ///     its grown extent. Without a camera this counts as inside.
    /// </summary>
    private static bool Inside(ChainInstance place)
    {
        var camera = MainCamera.instance != null ? MainCamera.instance.transform
            : Camera.main != null ? Camera.main.transform : null;
        if (camera == null)
        {
            return true;
        }

        // Bounds are inclusive on all three axes.
        var rel = camera.position - place.Root.transform.position - FinalAscentGrow.Lead(place);
        var isKiln = place.Kind == ChainKind.Kiln;
        var lo = isKiln ? KilnLo : CitadelLo;
        var hi = (isKiln ? KilnHi : CitadelHi) + FinalAscentGrow.Back(place);
        return rel.x >= lo.x && rel.x <= hi.x
            && rel.y >= lo.y && rel.y <= hi.y
            && rel.z >= lo.z && rel.z <= hi.z;
    }

    private static void Aim(int i)
    {
        var place = FinalAscentChain.Instances[i];
        var grow = FinalAscentGrow.Back(place);
        _centre = place.Root.transform.position + HullPoint + grow;
        // the radius band follows the hull's growth in height
        _min = HullMin + grow.y;
        _max = HullMax + grow.y;
        _shown = i;
        Plugin.Log.LogInfo($"{Tag} Hull view: fog cutout on the {place.Kind} hull of slot {i + 1} at {FinalAscentBuilder.Fmt(_centre)} " +
                           $"(min {_min:F0}, max {_max:F0}, amount {HullAmount:F1}).");
    }

    private static void Write()
    {
        if (_shown < 0)
        {
            // handed back: only the game's amount is faded
            Shader.SetGlobalFloat(AmountId, _from * _level);
            return;
        }

        Shader.SetGlobalVector(PositionId, _centre);
        Shader.SetGlobalFloat(MinId, _min);
        Shader.SetGlobalFloat(MaxId, _max);
        // Example: 0.6 × clarity 1 × reach 1 × level 0.5 gives 0.3.
        Shader.SetGlobalFloat(AmountId, HullAmount * Clarity() * Reach() * _level);
    }

    /// <summary>
    ///     Full while the hull is close, falling off smoothly between 70% and 95% of the
    ///     camera's far plane.
    /// </summary>
    private static float Reach()
    {
        var camera = Camera.main;
        if (camera == null)
        {
            return 1f;
        }

        var far = camera.farClipPlane;
        // With a far plane of 1000, the falloff runs from 700 to 950 m. This uses Camera.main even
        // where Inside found MainCamera.
        var away = Mathf.InverseLerp(far * 0.7f, far * 0.95f,
            Vector3.Distance(camera.transform.position, _centre));
        return 1f - Mathf.SmoothStep(0f, 1f, away);
    }

    /// <summary>
    ///     How much fog there is to clear: the fog reach's share while it scales, otherwise the
    ///     shader's MAXFOG against the ambience's maximum, smoothstepped between ClearFrom and ClearTo.
    /// </summary>
    private static float Clarity()
    {
        var ambience = AmbienceManager.instance;
        // A maximum of 1 or less is not divided by, and counts as full clarity.
        if (ambience == null || ambience.maxFog <= 1f)
        {
            return 1f;
        }

        var share = FinalAscentFogReach.Scaling
            ? FinalAscentFogReach.Share
            : Shader.GetGlobalFloat(MaxFogId) / ambience.maxFog;
        // Example: share 0.6 gives InverseLerp 0.5 and SmoothStep 0.5. A share below 0.35 gives 0,
        // and then no cutout.
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ClearFrom, ClearTo, share));
    }

    private static void HandBack()
    {
        var back = CurrentZone();
        if (back == null)
        {
            // Position, min and max keep their last written values, and the amount fades from 0.
            _from = 0f;
            Plugin.Log.LogInfo($"{Tag} Hull view: fog cutout released (no handler zone).");
            return;
        }

        Shader.SetGlobalVector(PositionId, back.transform.position);
        Shader.SetGlobalFloat(MinId, back.min);
        Shader.SetGlobalFloat(MaxId, back.max);
        _from = back.amount;
        Plugin.Log.LogInfo($"{Tag} Hull view: fog cutout back to zone '{back.name}'.");
    }

    private static FogCutoutZone CurrentZone()
    {
        if (_handler == null)
        {
            // Unity's null check also re-finds a handler that has been destroyed.
            _handler = UnityEngine.Object.FindFirstObjectByType<FogCutoutHandler>();
        }

        var zones = _handler != null ? _handler.cutoutZones : null;
        if (zones == null || zones.Length == 0)
        {
            return null;
        }

        // The handler's index is taken as one-based. The clamp maps 0 to the first zone and
        // overflow to the last.
        return zones[Mathf.Clamp(_handler.index - 1, 0, zones.Length - 1)];
    }
}

internal sealed class FinalAscentHullViewDriver : MonoBehaviour
{
    private bool _told;

    /// <summary>
    /// LateUpdate runs after every Update, so these writes land after the handler's.
    /// </summary>
    private void LateUpdate()
    {
        try
        {
            FinalAscentHullView.Tick();
        }
        catch (Exception e)
        {
            FinalAscentHullView.Stop();
            // The driver lives across scenes, so this error is logged at most once per session.
            if (!_told)
            {
                _told = true;
                Plugin.Log.LogError($"[FinalAscent] Hull view failed, off until the next stage - {e}");
            }
        }
    }
}

/*
 * Builds the flood's visible water sheet, its full-screen colour and blur look, the particle
 * medium around the camera, players' breath bubbles and the surge and hum loops, and hides or
 * restores the level's own water while the flood is up. Surface prefers a custom-shader grid and
 * otherwise falls back to two back-to-back planes wearing a copy of the game's water material,
 * found once and cached by VanillaWater, which also supplies noise and foam textures through Lend.
 * HideVanilla can reuse lists gathered earlier by Foresee when their level matches, and
 * ShowVanilla undoes everything HideVanilla and KeepFall recorded. Motes, Bubble, Submerge, Rush
 * and Hum are per-frame steps that create their objects lazily and ease levels over time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TrueFinalAscent;

internal sealed partial class FinalAscentFlood : MonoBehaviour
{
    // The surface, the shutter look, and the medium: motes, bubbles, the breath, the hum.
    private GameObject Surface()
    {
        // Called before any branch so the cache and _vanillaLayer are filled; the fallback planes
        // take the layer of whichever scene renderer wore the found water, keeping them drawn by
        // the same cameras.
        Material vanilla = VanillaWater();
        int layer = _vanillaLayer;
        if (_surfaceShader)
        {
            GameObject sheet0 = new GameObject("FA_FloodSurface");
            sheet0.transform.SetParent(transform, false);
            sheet0.AddComponent<MeshFilter>().sharedMesh = Grid();
            sheet0.AddComponent<MeshRenderer>();
            _surfaceLook = new Material(_surfaceShader);
            // Each Lend below silently leaves its slot unset when no game water or texture is
            // found, so this path still works where the scene has none.
            _surfaceLook.SetFloat("_WaveReach", 110f);
            _surfaceLook.SetFloat("_Edge", GridEdge);
            Lend(_surfaceLook, NoiseId, "_SeaNoise");
            Lend(_surfaceLook, Noise2Id, "_SeaNoise1");
            Lend(_surfaceLook, FoamId, "_Foam");
            Renderer kept0 = sheet0.GetComponent<MeshRenderer>();
            kept0.sharedMaterial = _surfaceLook;
            kept0.shadowCastingMode = ShadowCastingMode.Off;
            kept0.receiveShadows = false;
            return sheet0;
        }

        Shader waterShader;
        // With no scene water, a fresh material from the game's water shader by name is the last
        // resort; without that shader there is no surface at all.
        if (vanilla == null)
        {
            waterShader = Shader.Find("GD/Water-GD");
            if (waterShader == null) { Plugin.Log.LogWarning("[FinalAscent] Flash Flood: no water material found - underwater view only."); return null; }
            vanilla = new Material(waterShader);
        }
        // A copy, so nothing already running reads a different surface mid-grab.
        vanilla = new Material(vanilla);

        GameObject surface = new GameObject("FA_FloodSurface");
        surface.transform.SetParent(transform, false);

        // Two sheets back to back: the game's water material is single-sided, and which side it draws
        // from its culling preference, so seeing the surface from above and below ourselves needs both
        // faces present rather than trusting that it cannot get there.
        for (int face = 0; face < 2; face++)
        {
            GameObject sheet = GameObject.CreatePrimitive(PrimitiveType.Plane);
            UnityEngine.Object.Destroy(sheet.GetComponent<Collider>());
            sheet.name = face == 0 ? "Top" : "Bottom";
            sheet.layer = layer;
            sheet.transform.SetParent(surface.transform, false);
            sheet.transform.localScale = new Vector3(300f, 1f, 300f);
            // The second sheet is turned about x so its visible face points the other way from the
            // first.
            sheet.transform.localRotation = face == 0 ? Quaternion.identity : Quaternion.Euler(CritterCheckNear, 0f, 0f);
            MeshRenderer kept = (MeshRenderer)sheet.GetComponent<MeshRenderer>();
            kept.sharedMaterial = vanilla;
            kept.shadowCastingMode = ShadowCastingMode.Off;
            kept.receiveShadows = false;
        }
        return surface;
    }

    /// <summary>A flat grid whose rows fan out toward GridEdge far from the middle; built once and shared.</summary>
    private static Mesh Grid()
    {
        // Static, so every flood shares the one mesh for the life of the process.
        if (_grid) return _grid;
        const int n = 241;
        float[] a = new float[n];
        const float near = 120f;
        for (int i = 0; i < n; i++)
        {
            // Rows are spaced by s, a signed fraction of the half-width; the t^6 term keeps the
            // middle nearly even and throws the outer rows far out. At t = 0.5 the offset is 60
            // plus 1/64 of (GridEdge - 120), and at t = 1 it reaches exactly GridEdge.
            float s = (i - GridHalf) / 120f;
            float t = Mathf.Abs(s);
            a[i] = Mathf.Sign(s) * (t * near + Mathf.Pow(t, 6f) * (GridEdge - near));
        }
        // 241 x 241 = 58081 vertices, under 65536, so the default 16-bit index buffer still holds
        // them.
        Vector3[] v = new Vector3[n * n];
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
                v[j * n + i] = new Vector3(a[i], 0f, a[j]);
        int[] tri = new int[(n - 1) * (n - 1) * 6];
        int q = 0;
        for (int r = 0; r < n - 1; r++)
            for (int c = 0; c < n - 1; c++)
            {
                int k = r * n + c;
                // Two triangles per cell, both wound the same way, giving 240 x 240 x 2 faces.
                tri[q++] = k; tri[q++] = k + n; tri[q++] = k + 1;
                tri[q++] = k + 1; tri[q++] = k + n; tri[q++] = k + n + 1;
            }
        _grid = new Mesh { name = "FA_FloodGrid", vertices = v, triangles = tri };
        // Flat vertices alone would give a box with no height; this one is set by hand to Span
        // wide and 20 tall.
        _grid.bounds = new Bounds(Vector3.zero, new Vector3(Span, 20f, Span));
        // Keeps the shared mesh from being freed when unused assets are unloaded between scenes.
        _grid.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _grid;
    }

    private static Material VanillaWater()
    {
        if (_vanillaWater) return _vanillaWater;
        int scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        // Only the airport is ever recorded here, so other scenes without water search Resources
        // again on each call.
        if (scene == _noWaterScene) return null;        // a place this run knows has none: Resources at most once

        MeshRenderer[] all = Resources.FindObjectsOfTypeAll<MeshRenderer>();
        // Names in Waters are tried in order, so an earlier name wins even if a later one's
        // renderer comes first in the array.
        foreach (string name in Waters)
            foreach (MeshRenderer one in all)
                if (one != null && one.sharedMaterial != null && one.sharedMaterial.name == name)
                { _vanillaWater = one.sharedMaterial; _vanillaLayer = one.gameObject.layer; return _vanillaWater; }

        if (FinalAscentPlace.AtAirport())
        {
            _noWaterScene = scene;
            Plugin.Log.LogInfo("[FinalAscent] Flash Flood: no vanilla water in the airport - waves without its noise textures.");
        }
        return null;
    }

    /// <summary>Lend the water's own texture to a material, under a property name of its own.</summary>
    internal static void LendWater(Material into, string to, string from) { Lend(into, Shader.PropertyToID(to), from); }

    internal static float DayLight => SurfaceLight(Daylight());

    private static void Lend(Material into, int id, string from)
    {
        Material one = VanillaWater();
        // The texture is copied only when the source material has the property and it is set;
        // otherwise into keeps whatever it had.
        if (into != null && one != null && one.HasProperty(from))
        {
            Texture held = one.GetTexture(from);
            if (held != null) into.SetTexture(id, held);
        }
    }

    private void Shutter()
    {
        // The game's own post-processing object is only used to read its volume's layer, so this
        // volume is seen by the same cameras.
        PostHandler maker = FindFirstObjectByType<PostHandler>();
        if (maker == null || maker.volume == null)
        { Plugin.Log.LogWarning("[FinalAscent] Flash Flood: PEAK's shutter is missing - no color filter."); return; }

        // With the soft sheet shader present, the filter is the Soft colour with saturation
        // untouched; otherwise Filter with saturation dropped by 25.
        bool softLook = _sheetShader != null;
        VolumeProfile look = ScriptableObject.CreateInstance<VolumeProfile>();
        look.name = "FA_Flood";
        _tone = look.Add<ColorAdjustments>(false);
        _tone.colorFilter.overrideState = true; _tone.colorFilter.value = softLook ? Soft : Filter;
        _tone.saturation.overrideState = true; _tone.saturation.value = softLook ? 0f : -25f;
        _tone.postExposure.overrideState = true; _tone.postExposure.value = 0.3f;
        _blur = look.Add<DepthOfField>(false);
        _blur.mode.overrideState = true; _blur.mode.value = DepthOfFieldMode.Gaussian;
        // Gaussian depth of field: sharp nearer than 12 m, fully blurred by 50 m, at the smallest
        // radius and cheap sampling.
        _blur.gaussianStart.overrideState = true; _blur.gaussianStart.value = 12f;
        _blur.gaussianEnd.overrideState = true; _blur.gaussianEnd.value = 50f;
        _blur.gaussianMaxRadius.overrideState = true; _blur.gaussianMaxRadius.value = 1f;
        _blur.highQualitySampling.overrideState = true; _blur.highQualitySampling.value = false;
        Vignette rim = look.Add<Vignette>(false);
        rim.intensity.overrideState = true; rim.intensity.value = 0.15f;
        rim.smoothness.overrideState = true; rim.smoothness.value = 0.6f;
        rim.color.overrideState = true; rim.color.value = Shade;

        GameObject go = new GameObject("FA_FloodLook");
        go.transform.SetParent(transform, false);
        go.layer = maker.volume.gameObject.layer;
        _volume = go.AddComponent<Volume>();
        _volume.isGlobal = true;
        // Weight starts at 0, so the profile changes nothing until the weight is raised; priority
        // 850 sets where it ranks among other global volumes.
        _volume.priority = 850f;
        _volume.weight = 0f;
        _volume.sharedProfile = look;
    }

    // The medium: motes that ride the camera, then the players' breath bubbles.

    private void Motes(Camera eye)
    {
        if (_bubbleShader == null || eye == null) return;

        // Built only once; later calls just move it and toggle emission.
        if (_motes == null)
        {
            GameObject go = new GameObject("FA_FloodMotes");
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared straight after creation so module settings are applied before
            // the first Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 800;
            // At 30 per second for 6 seconds about 180 motes are alive at once, well under the 800
            // cap.
            main.startLifetime = 6f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(FoamFrozen, StrokeCost);
            main.startColor = (Color)new Color(0.55f, 0.78f, 0.74f, 0.16f);

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(MoteBox, 7f, MoteBox);
            shape.randomDirectionAmount = 1f;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 30f;
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = LapLoudHigh;
            noise.frequency = 0.4f;
            noise.quality = ParticleSystemNoiseQuality.Low;

            ParticleSystem.ColorOverLifetimeModule clock = ps.colorOverLifetime;
            clock.enabled = true;
            Gradient fades = new Gradient();
            // Alpha rises over the first 20% of a mote's life and falls over the last 20%, so none
            // pop in or out.
            fades.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
            clock.color = fades;

            Renderer look = go.GetComponent<ParticleSystemRenderer>();
            look.sharedMaterial = new Material(_bubbleShader);   // its own copy
            look.shadowCastingMode = ShadowCastingMode.Off;
            look.receiveShadows = false;
            ps.Play();
            _motes = ps;
        }

        // Surrounding the camera and simulating in world space: particles created here stay where the
        // camera has been, so nothing crosses the frame as the listener moves.
        _motes.transform.position = eye.transform.position;
        ParticleSystem.EmissionModule live = _motes.emission;
        // Emission follows how far the camera is under water; motes already spawned still finish
        // their lives after surfacing.
        live.enabled = Under > 0.5f;
        CanyonMotes(_motes);
    }

    private ParticleSystem Bubbles()
    {
        GameObject go = new GameObject("FA_FloodBubbles");
        go.transform.SetParent(transform, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 2500;
        main.startSpeed = 0f;
        main.startLifetime = 3f;
        main.startSize = 0.06f;
        main.startColor = (Color)new Color(0.85f, 0.97f, 1f, 0.9f);
        main.gravityModifier = 0f;

        ParticleSystem.EmissionModule emission = ps.emission;
        // Nothing is spawned on a timer; Bubble places every particle through Emit.
        emission.enabled = false;                   // bursts only

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = false;

        ParticleSystem.NoiseModule noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.25f;
        noise.frequency = 1.2f;
        noise.scrollSpeed = 0.5f;
        noise.quality = ParticleSystemNoiseQuality.Low;

        ParticleSystem.SizeOverLifetimeModule grow = ps.sizeOverLifetime;
        grow.enabled = true;
        // Each bubble grows from 0.8 to 1.25 times its 0.06 start size, about 0.048 to 0.075, over
        // its 3 seconds.
        grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.8f, 1f, 1.25f));

        ParticleSystem.ColorOverLifetimeModule clock = ps.colorOverLifetime;
        clock.enabled = true;
        Gradient fade = new Gradient();
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(1f, 0.85f), new GradientAlphaKey(0f, 1f) });
        clock.color = fade;

        ParticleSystemRenderer look = go.GetComponent<ParticleSystemRenderer>();
        look.sharedMaterial = new Material(_bubbleShader);   // its own copy
        look.renderMode = ParticleSystemRenderMode.Billboard;
        look.shadowCastingMode = ShadowCastingMode.Off;
        look.receiveShadows = false;
        ps.Play();
        return ps;
    }

    private void Bubble()
    {
        if (_bubbles == null) return;
        // One Breath record per character in _breath carries the mouth, the next exhale time and
        // the talk accumulator between frames.
        foreach (Character who in PlayerHandler.GetAllPlayerCharacters())
        {
            if (who == null || who.data == null || who.data.dead) continue;
            if (!_breath.TryGetValue(who, out Breath b))
            {
                b = new Breath
                {
                    Mouth = who.GetComponentInChildren<AnimatedMouth>(true),
                    Next = Time.time + Random.Range(0.5f, 5f),                      // staggered from each other
                };
                _breath[who] = b;
            }

            // No mouth at all still gets the breath, from where its head is.
            Vector3 at = b.Mouth != null && b.Mouth.mouthRenderer != null ? b.Mouth.mouthRenderer.transform.position : who.Head;
            // wet is the depth of the breath point below the surface at that spot; Emit receives
            // it along with the position.
            float wet = SurfaceAt(at) - at.y;
            // The continue also skips the breathing timer, so Next is left as it was until the
            // point is under again.
            if (wet <= 0.1f) { b.Talk = 0f; continue; }              // dry: no exhalation, and the talk count restarts
            bool local = who.IsLocal;
            if (local)
            {
                // Your own release comes from in front of the camera rather than the jaw.
                Camera eye = Eye();
                if (eye != null)
                {
                    // The local point is recomputed from the camera and its depth retaken; if no
                    // camera is found, the mouth or head point stands.
                    at = eye.transform.position + eye.transform.forward * 0.55f + Vector3.down * 0.15f;
                    wet = SurfaceAt(at) - at.y;
                }
            }
            if (b.Mouth != null && b.Mouth.isSpeaking)
            {
                // At 60 frames a second this adds 0.75 a frame, so a pip leaves on three frames in
                // four; at 20 frames it adds 2.25 and two pips leave most frames.
                b.Talk += 45f * Time.deltaTime;
                while (b.Talk >= 1f)                        // 45 pips a second, whatever the frame rate
                { b.Talk -= 1f; Emit(at, wet, true, local); }
                // While speaking, the breathing timer is skipped, so the next exhale is judged
                // only after speech stops.
                continue;
            }
            if (Time.time < b.Next) continue;

            // Breathing rate: passed out slowest, low on air fastest, a steady calm otherwise.
            bool passedOut = who.data.fullyPassedOut;
            // Fear only applies to the local player, whose air is the one tracked in _air: below a
            // quarter of AirMax.
            bool scared = who.IsLocal && _air < AirMax * 0.25f;
            b.Next = Time.time + (passedOut ? Random.Range(2f, 4f) : scared ? Random.Range(0.5f, 1.1f) : Random.Range(2.5f, 5f));
            // Integer Random.Range excludes its upper bound: 3 to 6 bubbles when passed out,
            // otherwise 2 to 4.
            int count = passedOut ? Random.Range(3, 7) : Random.Range(2, 5);
            for (int i = 0; i < count; i++) Emit(at, wet, false, local);

            // The local player's puffs are heard, not only seen, quietly.
            if (local) Play(BubbleSounds[Random.Range(0, BubbleSounds.Length)], 0.12f);
        }
    }

    /// <summary>
    /// Load runs first, so reading either property fills the shader cache if it is still empty.
    /// </summary>
    internal static Shader WaveShader { get { Load(); return _waveShader; } }
    internal static Shader SprayShader { get { Load(); return _sprayShader; } }

    private void HideVanilla()
    {
        // Without _weather the tide path handles hiding instead of this one.
        if (!_weather) { HideTideWater(); return; }

        // The renderers Foresee found for this level, or every renderer when none were found.
        bool seen = _foreseen != null && Mathf.Abs(_foreseenTo - _to) < 0.5f;
        IEnumerable<MeshRenderer> all = seen ? _foreseen : UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);

        // Falls are gathered only when none are held yet; when the foreseen falls are taken over,
        // the scan below must not add them a second time.
        bool known = _falls.Count == 0;
        if (known && seen && _foreseenFalls != null)
        { foreach (MeshRenderer one in _foreseenFalls) KeepFall(one); known = false; }
        // The foreseen lists are spent after one use; a later call searches the scene again.
        _foreseen = null;
        _foreseenFalls = null;

        foreach (MeshRenderer one in all)
        {
            Material fall = one == null || !one.enabled ? null : one.sharedMaterial;
            if (fall == null) continue;
            Shader shader = fall.shader;
            bool waterFall = IsFall(shader);
            if (!(waterFall || IsWater(shader))) continue;
            // Skips the flood's own surface planes, which wear a water shader too.
            if (one.transform.IsChildOf(transform)) continue;    // our own plane
            if (waterFall)
            {
                if (known) KeepFall(one);
                continue;
            }
            // A renderer whose top stands more than 1 unit above the level is left showing;
            // everything lower is hidden and remembered for ShowVanilla.
            if (one.bounds.max.y > _to + 1f) continue;           // water reaching above the level stays
            one.enabled = false;
            _hiddenWater.Add(one);
        }
    }
    /// <summary>Each kept fall shows only while its top stands above the surface.</summary>
    private void Submerge()
    {
        // Checked four times a second rather than every frame.
        if (_falls.Count == 0 || Time.time < _fallsAt) return;
        _fallsAt = Time.time + 0.25f;
        foreach ((MeshRenderer one, Vector3 at, float top) in _falls)
            if (one != null) one.enabled = top > SurfaceAt(at);
    }

    private static bool IsWater(Shader shader)
    {
        if (shader == null) return false;
        if (!WaterShaders.TryGetValue(shader, out bool water))
        {
            // Any shader whose name holds "Water" in any case counts, except waterfalls, so the
            // two tests never both hold; each result is cached per shader.
            water = shader.name.IndexOf("Water", System.StringComparison.OrdinalIgnoreCase) >= 0 && !IsFall(shader);
            WaterShaders[shader] = water;
        }
        return water;
    }
    private static bool IsFall(Shader shader)
    {
        if (shader == null) return false;
        if (!FallShaders.TryGetValue(shader, out bool fall))
        {
            fall = shader.name.IndexOf("Waterfall", System.StringComparison.OrdinalIgnoreCase) >= 0;
            FallShaders[shader] = fall;
        }
        return fall;
    }

    private void KeepFall(MeshRenderer one)
    {
        // Disabled renderers are not kept, so ShowVanilla only re-enables ones that were showing;
        // centre and top are fixed at this moment.
        if (one != null && one.enabled) _falls.Add((one, one.bounds.center, one.bounds.max.y));
    }
    /// <summary>Gathers ahead of time every fall and the water renderers at or below the coming level,
    /// so the hiding need not search the scene again.</summary>
    internal static void Foresee(float level)
    {
        // Load and VanillaWater are warmed here so the hiding step later does not pay for them.
        Load();
        VanillaWater();
        _foreseen = new List<MeshRenderer>();
        _foreseenFalls = new List<MeshRenderer>();
        _foreseenTo = level;
        foreach (MeshRenderer one in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            Material fall = one != null ? one.sharedMaterial : null;
            if (fall != null && IsFall(fall.shader)) _foreseenFalls.Add(one);
            else if (fall != null) { if (one.bounds.max.y <= level + 1f && IsWater(fall.shader)) _foreseen.Add(one); }
        }
    }

    private void ShowVanilla()
    {
        // Null entries are skipped because renderers may have been destroyed while hidden.
        foreach (Renderer one in _hiddenWater) if (one != null) one.enabled = true;
        _hiddenWater.Clear();
        foreach ((MeshRenderer one, Vector3 _, float _) in _falls)
            if (one != null) one.enabled = true;        // the falls return
        _falls.Clear();
    }

    private void Rush()
    {
        float want = 0f;
        if (!_draining && Time.time < _startedAt)
        {
            // During the lead-in the surge rises along a smooth step from 0 to 0.8 over _leadFor
            // seconds, measured from _begunAt; the Max keeps a zero lead time from dividing by
            // zero.
            want = 0.8f * Mathf.SmoothStep(0f, 1f, (Time.time - _begunAt) / Mathf.Max(_leadFor, FoamFrozen));
        }
        else if (_k < 1f)
        {
            // As _k nears 1 the surge fades over its last 0.2: at _k = 0.9 the factor is 0.5,
            // giving 0.4, or 0.275 while draining; at 0.8 or below it is full.
            want = (_draining ? 0.55f : 0.8f) * Mathf.Clamp01((1f - _k) / 0.2f);
        }
        if (WaterMuted || !_weather || _driven) want = 0f;
        // When the tide is seen, Sea runs and TideRush reshapes the target.
        if (_tideSeen) { Sea(); want = TideRush(want); }
        // The source is built only once something wants to be heard and the clip loads.
        if (_rush == null)
        {
            if (want <= 0f) return;
            AudioClip clip = FinalAscentLarder.Sound(RushSound);
            if (clip == null) return;
            GameObject go = new GameObject("FA_FloodRush");
            go.transform.SetParent(transform, false);
            _rush = go.AddComponent<AudioSource>();
            _rush.clip = clip;
            _rush.loop = true;
            _rush.spatialBlend = 0.0f;                  // no direction until the wall is placed
            _rush.rolloffMode = AudioRolloffMode.Custom;
            // Constant rolloff: the level is shaped by _rushBase and _rushNear instead.
            _rush.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
            _rush.maxDistance = 200f;
            _rush.dopplerLevel = 0.0f;
            _rush.playOnAwake = false;
            _rush.volume = 0f;
            _rush.pitch = 0.65f;                                             // a heavy slow roll
            _rush.outputAudioMixerGroup = FinalAscentLarder.Bus();
            _rushDull = go.AddComponent<AudioLowPassFilter>();
            _rushDull.cutoffFrequency = 22000f;
        }

        float near = _rushNear;
        Camera eye = Eye();
        if (eye != null)
        {
            Vector3 e = eye.transform.position;
            Vector3 at = NearestSurface(e);
            float apart = Vector3.Distance(e, at);
            // The source sits on the nearest surface point, so both panning and the distance ramp
            // follow the water's face.
            _rush.transform.position = at;               // the ramp and the panning both read how far off the wall is
            near = Near(apart);
            // Smooth step over 20 m: centred at 0, half directional at 10 m, fully placed from 20
            // m on.
            _rush.spatialBlend = Mathf.SmoothStep(0.0f, 1.0f, apart / 20f);        // directional only at a distance
        }
        // Distance loudness moves at most 1 per second and the base level 0.5 per second, so
        // neither jumps when the camera or the flood state changes.
        _rushNear = Mathf.MoveTowards(_rushNear, near, Time.deltaTime);

        // The low-pass cutoff slides from 22000 Hz toward Muffled as the camera goes under.
        if (_rushDull != null) _rushDull.cutoffFrequency = Mathf.Lerp(22000f, Muffled, Under);
        _rushBase = Mathf.MoveTowards(_rushBase, want, Time.deltaTime * 0.5f);
        _rush.volume = _rushBase * _rushNear;            // one ease times the other
        // Playing is tied to volume alone, so the loop stops once both eases reach zero and
        // resumes from the start when it rises again.
        if (_rush.volume > 0f && !_rush.isPlaying) _rush.Play();
        else if (_rush.volume <= 0f && _rush.isPlaying) _rush.Stop();
    }

    /// <summary>The nearest point of the surface: the wall's face past the clip, the nearer face inside
    /// a breach, otherwise straight above or below.</summary>
    private Vector3 NearestSurface(Vector3 at)
    {
        // The tide has its own nearest-point rule.
        if (!_weather) return TideNearest(at);
        float x = at.x;
        // _clipDir gives which side of _clipX counts as past the wall; there x is clamped to the
        // wall's face.
        if (_clipOn && (x - _clipX) * _clipDir > 0f) x = _clipX;     // past the wall: at the wall
        else if (InGap(x)) x = (x - _gapLo < _gapHi - x) ? _gapLo : _gapHi;   // in a breach: the nearer face
        return new Vector3(x, _level, at.z);
    }

    /// <summary>Full within 20 m, fading out over the next CritterCheckNear.</summary>
    private static float Near(float apart)
    {
        // Past 20 m the fraction grows toward 1 over CritterCheckNear metres and is shaped by the
        // 1.6 power: halfway through, 0.5^1.6 gives about 0.33.
        return Mathf.Pow(1f - Mathf.Clamp01((apart - 20f) / CritterCheckNear), 1.6f);
    }

    private void Hum()
    {
        // The hum scales with how far under the camera is, so above water it is silent.
        float want = HumLoudNow() * Under;
        if (_hum == null)
        {
            if (want <= 0f) return;
            // The same clip as the surge, played lower and filtered, so no second sound asset is
            // needed.
            AudioClip clip = FinalAscentLarder.Sound(RushSound);
            if (clip == null) return;
            GameObject go = new GameObject("FA_FloodHum");
            go.transform.SetParent(transform, false);
            _hum = go.AddComponent<AudioSource>();
            _hum.clip = clip;
            _hum.loop = true;
            _hum.spatialBlend = 0.0f;                    // no direction
            _hum.playOnAwake = false;
            _hum.pitch = 0.45f;                                              // deep and slow, below the surge
            _hum.volume = 0f;
            _hum.outputAudioMixerGroup = FinalAscentLarder.Bus();
            _humDull = go.AddComponent<AudioLowPassFilter>();
            _humDull.cutoffFrequency = HumCutoff;
        }
        TuneHum();
        // CanyonHum may change the target before it is applied; unlike the surge, the hum's volume
        // is set directly each frame with no easing here.
        CanyonHum(ref want);
        _hum.volume = want;
        if (want > 0f && !_hum.isPlaying) _hum.Play();
        else if (want <= 0f && _hum.isPlaying) _hum.Stop();
    }
}

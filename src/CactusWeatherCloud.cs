using System;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TrueFinalAscent;

// A particle cloud that follows the watched character: a sphere of smoke around its centre,
// as thick as the recipe's Thickness says, and stopped while that is zero.
internal sealed class FinalAscentCloudWork : MonoBehaviour
{
    // One cloud's recipe: which sphere, how much, how thick, how dense.
    internal sealed class Recipe
    {
        internal string Handle = "FA_Cloud";
        internal string Label = "Wolkenwerk";
        internal float Around = 26f;
        internal float FullRate = 430f;
        internal float Lifetime = 5f;
        internal float Smallest = 3f;
        internal float Biggest = 10f;
        internal Color Seed = new Color(0.8155f, 1f, 0.051f, 1f);
        internal Color Recolor = new Color(1f, 0f, 0.1648f, 0.502f);
        internal float Density = 0.85f;
        /// <summary>
        /// The default thickness is always zero, so a recipe that sets none keeps its cloud
        /// stopped.
        /// </summary>
        internal Func<float> Thickness = () => 0f;
    }

    internal static FinalAscentCloudWork Install(FinalAscentCloudWork already, Recipe how)
    {
        // An existing cloud is returned unchanged, so a second recipe for the same slot is
        // ignored.
        if (already != null)
            return already;
        var keeper = new GameObject(how.Handle);
        // The keeper survives scene loads, so one cloud serves every level.
        Object.DontDestroyOnLoad(keeper);
        var cloud = keeper.AddComponent<FinalAscentCloudWork>();
        cloud._how = how;
        return cloud;
    }

    private const string Tag = "[FinalAscent]";
    private const string ShaderName = "SmokeParticleSimple";
    private const string TextureName = "A_Texture 60";

    // Vanilla smoke materials to start from, in order of preference.
    private static readonly string[] Bases =
    {
        "SporeSmokeExplo", "HealingSporeSmoke", "PetrifyExplo", "SmokeKick",
    };

    private Recipe _how;

    private ParticleSystem _motes;

    // The cloud sits on the watched character's centre.
    private void LateUpdate()
    {
        if (_how == null)
            return;
        float thickness = _how.Thickness();
        Character watched = Character.observedCharacter;
        // Emission stops but live particles finish their lifetime, so the cloud thins out instead
        // of vanishing.
        if (thickness <= 0f || watched == null)
        {
            if (_motes != null && _motes.isPlaying)
                _motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            return;
        }
        // The particle system is built lazily on the first frame the cloud is wanted; if the
        // material is missing it is still built, just without a visible material.
        if (_motes == null)
            Build();
        if (_motes == null)
            return;
        transform.position = watched.Center;
        if (!_motes.isPlaying)
            _motes.Play();
        var emission = _motes.emission;
        // Emission scales linearly with thickness: at 0.5 thickness and the default 430 per
        // second, 215 particles per second.
        emission.rateOverTime = _how.FullRate * thickness;
    }

    private void Build()
    {
        _motes = gameObject.AddComponent<ParticleSystem>();

        var main = _motes.main;
        main.startLifetime = _how.Lifetime;
        // Zero speed with world simulation space lets the particles stay where they were born
        // while the emitter follows the character, so the cloud trails behind instead of moving
        // rigidly.
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(_how.Smallest, _how.Biggest);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = _how.Seed;
        main.gravityModifier = 0f;
        // At most 6000 particles; the default 430 per second with a 5-second life gives about 2150
        // live at full thickness.
        main.maxParticles = 6000;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Play is called only from LateUpdate once thickness is positive.
        main.playOnAwake = false;

        var shape = _motes.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = _how.Around;

        var emission = _motes.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;

        // The mist fades in and out over its life.
        var colour = _motes.colorOverLifetime;
        colour.enabled = true;
        colour.color = Fade();

        var rotation = _motes.rotationOverLifetime;
        rotation.enabled = true;
        // Each particle spins by up to one degree per second in either direction.
        rotation.z = new ParticleSystem.MinMaxCurve(-Mathf.Deg2Rad, Mathf.Deg2Rad);

        var noise = _motes.noise;
        noise.enabled = true;
        noise.strength = 0.1f;
        noise.frequency = 0.5f;
        noise.scrollSpeed = 0.1f;
        noise.damping = true;
        noise.quality = ParticleSystemNoiseQuality.Medium;
        noise.octaveCount = 1;
        noise.octaveMultiplier = 0.5f;
        noise.octaveScale = 2f;

        // Adding a ParticleSystem also adds its renderer, so this lookup is expected to find one.
        var render = GetComponent<ParticleSystemRenderer>();
        render.renderMode = ParticleSystemRenderMode.Billboard;
        render.shadowCastingMode = ShadowCastingMode.Off;
        render.receiveShadows = false;
        render.sharedMaterial = Cloth(_how);
        Plugin.Log.LogInfo(
            $"{Tag} {_how.Label} built: sphere {_how.Around:0}m, particles " +
            $"{_how.Smallest:0}-{_how.Biggest:0} size, {_how.FullRate:0}/s, material " +
            $"{(render.sharedMaterial != null ? render.sharedMaterial.shader.name : "none")}.");
    }

    // The cloud's material with a white recolour and a density of its own.
    internal static Material Puff(float density, string label = "Irrlicht")
    {
        // Uses the recipe defaults for everything the material does not read; only the label, the
        // recolour and the density differ.
        var how = new Recipe { Label = label, Recolor = Color.white, Density = density };
        return Cloth(how);
    }

    /// <summary>
    /// Every call makes a new material, so each cloud and each Puff caller owns its own copy, and
    /// changing one leaves the others and the vanilla base alone.
    /// </summary>
    private static Material Cloth(Recipe how)
    {
        // A vanilla smoke material is copied if there is one; otherwise the material is built
        // on the shader itself.
        Material seen = Base();
        Material cloth;
        if (seen != null)
        {
            cloth = new Material(seen);
            Plugin.Log.LogInfo(
                $"[FinalAscent] {how.Label}: material '{seen.name}' copied as base (shader '{seen.shader.name}').");
        }
        else
        {
            // Shader.Find can miss shaders that are loaded but not registered for lookup, so all
            // loaded shaders are searched next.
            Shader shader = Shader.Find(ShaderName) ?? Found();
            if (shader == null)
            {
                Plugin.Log.LogWarning(
                    $"[FinalAscent] {how.Label}: neither base nor shader '{ShaderName}' found - the cloud stays invisible.");
                // A null material leaves the renderer without one; the caller still logs and runs.
                return null;
            }
            cloth = new Material(shader);
            cloth.EnableKeyword("_FLIP_ON");
            Plugin.Log.LogWarning(
                $"[FinalAscent] {how.Label}: no base in stock - material built from scratch, which may look different.");
        }
        // The material is kept out of the scene and out of saving, and survives level unloads with
        // the cloud.
        cloth.hideFlags = HideFlags.HideAndDontSave;

        Texture tuft = FinalAscentLarder.Picture(TextureName);
        if (tuft != null)
            cloth.SetTexture("_Textureu", tuft);

        cloth.SetColor("_AlphaRemap", new Color(0.4596f, 0.82f, 0f, 0f));
        cloth.SetColor("_Color2", new Color(0.0723f, 0.1211f, 0.5283f, 0f));
        cloth.SetColor("_Color2Remap", new Color(0.1041f, 0.3018f, 0f, 0f));
        cloth.SetColor("_Color3Remap", new Color(0.2475f, 0.6439f, 0f, 0f));
        cloth.SetColor("_FinalAlphaRemap", new Color(0f, 0.6706f, 0f, 0f));
        cloth.SetColor("_DistortionScroll", new Color(0f, -0.01f, 0f, 0f));
        cloth.SetColor("_TexScroll", new Color(0f, 0.001f, 0f, 0f));
        cloth.SetColor("_Tint", new Color(1f, 1f, 1f, 0f));
        cloth.SetFloat("_Alpha", 1f);
        cloth.SetFloat("_Distortion", 0.02f);
        cloth.SetFloat("_DistortionScale", 15f);
        cloth.SetFloat("_Roundness", 1.76f);
        cloth.SetFloat("_RoundnessExp", 8f);
        cloth.SetFloat("_ShadowStr", 0.48f);
        cloth.SetFloat("_SkyBrightnessValue", 0.97f);
        cloth.SetFloat("_SunContribute", 0.66f);
        cloth.SetFloat("_SunGlowLighting", 1f);
        cloth.SetFloat("_TextureInfluence", 0.27f);
        cloth.SetFloat("_TextureRotateSpeed", 0.1f);

        // This cloud's own colour and density.
        cloth.SetColor("_Color3", how.Recolor);
        cloth.SetFloat("_Opacity", how.Density);
        return cloth;
    }

    private static Material Base()
    {
        for (int i = 0; i < Bases.Length; i++)
        {
            Material m = FinalAscentLarder.ByName(Bases[i]);
            if (m != null && m.shader != null)
                return m;
        }
        // With no named base, any material already on the smoke shader is the last choice before a
        // new material is built.
        return FinalAscentLarder.ByShader(ShaderName);
    }

    private static Shader Found()
    {
        foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
            if (s != null && s.name == ShaderName)
                return s;
        return null;
    }

    // Fades in and out over a particle's life.
    private static Gradient Fade()
    {
        var g = new Gradient();
        // Alpha climbs from 0 to full at just under half the lifetime, then falls back to 0, so no
        // particle pops in or out.
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.485f),
                new GradientAlphaKey(0f, 1f),
            });
        return g;
    }
}

// The windstorm's own dust: a copy of vanilla's 'WindSphere-Forest' - or of a rain sphere,
// rebuilt - with everything that is storm stripped off: storm tags, StormVisual, the camera
// veil and the wind chill. Vanilla's own sphere is never touched.
internal sealed class FinalAscentDustVisual : MonoBehaviour
{
    internal static FinalAscentDustVisual Make()
    {
        // Not retried every frame that still finds nothing.
        if (Time.unscaledTime < _retryAt)
            return null;

        // The original - or, failing that, one of vanilla's own rain spheres.
        GameObject source = FindOriginal();
        bool rebuilt = false;
        if (source == null)
        {
            source = FindRain();
            rebuilt = source != null;
        }
        if (source == null)
        {
            _retryAt = Time.unscaledTime + RetryEvery;
            if (!_missTold)
            {
                _missTold = true;
                Plugin.Log.LogWarning(
                    $"[FinalAscent] Windstorm: neither '{Original}' nor a rain sphere in the scene - the " +
                    "storm is limited to wind, haze and sound, with no flying particles.");
            }
            return null;
        }

        FogConfig fog = null;
        // A copy is made, so the vanilla sphere stays untouched.
        GameObject built = Object.Instantiate(source);

        int boards = 0;
        int boardsUp = 0;
        // The camera veils are counted before they are switched off, only so the log can say how
        // many had been on.
        foreach (CameraQuad q in built.GetComponentsInChildren<CameraQuad>(true))
        {
            MeshRenderer board = q.GetComponent<MeshRenderer>();
            if (board == null)
                continue;
            boards++;
            if (board.enabled)
                boardsUp++;
        }

        if (rebuilt)
        {
            // A rain sphere has rain values, so it is restyled to look like the wind sphere.
            built.name = $"FA_Gale (rain sphere rebuilt)";
            FinalAscentGaleRebuild.Restyle(built);
        }
        if (!rebuilt)
            built.name = "FA_Gale";
        Object.DontDestroyOnLoad(built);
        // Detached from any parent so it does not move or unload with the level object it was
        // copied from.
        built.transform.SetParent(null, false);

        foreach (Transform t in built.GetComponentsInChildren<Transform>(true))
        {
            // Storm tags go from every child, not only from the root.
            if (t.CompareTag("Wind") || t.CompareTag("Storm") || t.CompareTag("Rain"))
                t.tag = "Untagged";
        }
        // StormVisual is removed at once, so it cannot run on the copy even for a frame after
        // activation.
        foreach (StormVisual s in built.GetComponentsInChildren<StormVisual>(true))
            Object.DestroyImmediate(s);
        foreach (CameraQuad q in built.GetComponentsInChildren<CameraQuad>(true))
        {
            MeshRenderer board = q.GetComponent<MeshRenderer>();
            if (board != null)
                board.enabled = false;
        }
        foreach (FogConfig f in built.GetComponentsInChildren<FogConfig>(true))
        {
            // The zone link is cut so the copy's fog follows only the strength set in Show. If
            // there are several FogConfigs, the last one found is kept.
            f.useWindChillZoneIntensity = false;
            f.zone = null;
            fog = f;
        }

        var mine = built.AddComponent<FinalAscentDustVisual>();
        mine._fog = fog;
        mine._parts = built.GetComponentsInChildren<ParticleSystem>(true);
        foreach (ParticleSystem p in mine._parts)
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        built.SetActive(true);

        Plugin.Log.LogInfo(
            $"[FinalAscent] Windstorm: {(rebuilt ? $"Rain sphere '{source.name}' rebuilt as the storm (values of '{Original}' from level4)" : $"Borrowed vanilla's '{Original}'")}" +
            $" - {mine._parts.Length} particle system(s), " +
            $"{(mine._fog != null ? "FogConfig" : "NO FogConfig")}; " +
            $"camera veil: " + (boards == 0 ? "none" : $"{boardsUp} of {boards} were on, now off") +
            ". Strength and direction still come from us.");
        return mine;
    }

    // True while no wind sphere stands, but a rain sphere does to build the storm from.
    internal static bool NeedsRebuild() =>
        FindOriginal() == null && FindRain() != null;

    private static GameObject FindRain()
    {
        foreach (StormVisual s in Object.FindObjectsByType<StormVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (s != null && s.stormType == StormVisual.StormType.RainStorm &&
                s.GetComponentInChildren<ParticleSystemRenderer>(true) != null)
                return s.gameObject;
        }
        return null;
    }

    private static GameObject FindOriginal()
    {
        foreach (StormVisual s in Object.FindObjectsByType<StormVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (s != null && s.name == Original)
                return s.gameObject;
        }
        // Fall back to any stock wind sphere, before giving up entirely.
        foreach (StormVisual s in Object.FindObjectsByType<StormVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (s != null && s.CompareTag("Wind"))
                return s.gameObject;
        }
        return null;
    }

    private const string Tag = "[FinalAscent]";
    private const string Original = "WindSphere-Forest";
    private const float Wakes = 0.1f;
    private const float RetryEvery = 10f;
    private static readonly int GlobalWind = Shader.PropertyToID("GlobalWind");
    private static float _retryAt = -1f;
    private static bool _missTold;

    private ParticleSystem[] _parts;
    private FogConfig _fog;
    private bool _running;
    private bool _told;

    internal void Show(Vector3 where, Vector3 wind, float strength)
    {
        // A near-zero wind keeps the current facing, since LookRotation of a zero vector has no
        // direction.
        transform.SetPositionAndRotation(
            where,
            wind.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(wind.normalized) : transform.rotation);

        float now = strength * FinalAscentWindStorm.GaleLookNow();

        Shader.SetGlobalFloat(GlobalWind, now);
        if (_fog != null)
        {
            // The fog only takes values from 0 to 1, even when the combined strength goes beyond
            // 1.
            _fog.maxVal = Mathf.Clamp01(now);
            _fog.SetFog();
        }
        if (DayNightManager.instance != null)
            DayNightManager.instance.rainstormWindFactor = now;

        // Particles are started or stopped only when strength crosses 0.1, not every frame; the
        // shader value and fog are still updated every frame.
        bool up = strength > Wakes;
        if (up != _running)
        {
            _running = up;
            foreach (ParticleSystem p in _parts)
            {
                if (p == null)
                    continue;
                if (up)
                    p.Play(false);
                else
                    p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
        }
        if (!_told && _running)
        {
            _told = true;
            Plugin.Log.LogInfo(
                $"[FinalAscent] Windstorm running with vanilla's own particles: " +
                $"{_parts.Length} system(s), control 'GlobalWind' at " +
                $"{strength:0.00}.");
        }
    }

    private void OnDisable()
    {
        // The global wind and the rainstorm factor are reset here, otherwise they stay at the last
        // storm's strength after this object is disabled.
        Shader.SetGlobalFloat(GlobalWind, 0f);
        if (DayNightManager.instance != null)
            DayNightManager.instance.rainstormWindFactor = 0f;
    }
}

/*
 * Keeps one persistent object carrying a particle system and moves it onto
 * Character.observedCharacter every frame, with emission scaled by the recipe's Thickness. The
 * particle system and its material are built lazily, on the first frame with positive thickness
 * and a watched character. When thickness drops to zero the cloud only stops emitting. The
 * material comes from a vanilla smoke material copied by name, or from the smoke shader itself,
 * with fixed shader settings plus the recipe's colour and opacity. Puff reuses that material path
 * for callers outside the cloud.
 */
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
        internal Func<float> Thickness = () => 0f;
    }

    /// <summary>
    /// If a cloud is passed in, it is returned unchanged and the new recipe is ignored. Otherwise a
    /// new object is made that survives scene loads, so callers should store the result and hand it
    /// back on later calls.
    /// </summary>
    internal static FinalAscentCloudWork Install(FinalAscentCloudWork already, Recipe how)
    {
        if (already != null)
            return already;
        var keeper = new GameObject(how.Handle);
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

    /// <summary>
    /// Set only by Install. A component added any other way stays idle, because LateUpdate returns
    /// at once.
    /// </summary>
    private Recipe _how;

    /// <summary>
    /// Null until Build runs on the first frame that needs smoke.
    /// </summary>
    private ParticleSystem _motes;

    // The cloud sits on the watched character's centre.
    private void LateUpdate()
    {
        if (_how == null)
            return;
        float thickness = _how.Thickness();
        Character watched = Character.observedCharacter;
        if (thickness <= 0f || watched == null)
        {
            // StopEmitting, applied to children too, lets particles already alive fade out instead
            // of vanishing.
            if (_motes != null && _motes.isPlaying)
                _motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            return;
        }
        if (_motes == null)
            Build();
        if (_motes == null)
            return;
        // Particles simulate in world space, so moving the object only moves where new particles
        // are born. Those already emitted stay where they were.
        transform.position = watched.Center;
        if (!_motes.isPlaying)
            _motes.Play();
        var emission = _motes.emission;
        emission.rateOverTime = _how.FullRate * thickness;
    }

    private void Build()
    {
        _motes = gameObject.AddComponent<ParticleSystem>();

        var main = _motes.main;
        main.startLifetime = _how.Lifetime;
        main.startSpeed = 0f;
        // Each particle gets a random size between Smallest and Biggest, 3 to 10 by default, and a
        // random starting angle over a full turn.
        main.startSize = new ParticleSystem.MinMaxCurve(_how.Smallest, _how.Biggest);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = _how.Seed;
        main.gravityModifier = 0f;
        main.maxParticles = 6000;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false;

        var shape = _motes.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = _how.Around;

        var emission = _motes.emission;
        emission.enabled = true;
        // Starts at zero; LateUpdate sets the real rate right after Build returns.
        emission.rateOverTime = 0f;

        // The mist fades in and out over its life.
        var colour = _motes.colorOverLifetime;
        colour.enabled = true;
        colour.color = Fade();

        var rotation = _motes.rotationOverLifetime;
        rotation.enabled = true;
        // Each particle turns at a random speed between minus one and plus one degree per second,
        // given in radians.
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

        var render = GetComponent<ParticleSystemRenderer>();
        render.renderMode = ParticleSystemRenderMode.Billboard;
        render.shadowCastingMode = ShadowCastingMode.Off;
        render.receiveShadows = false;
        // Can be null when neither a base material nor the shader exists. The cloud then renders
        // nothing and the log reports "none".
        render.sharedMaterial = Cloth(_how);
        Plugin.Log.LogInfo(
            $"{Tag} {_how.Label} built: sphere {_how.Around:0}m, particles " +
            $"{_how.Smallest:0}-{_how.Biggest:0} size, {_how.FullRate:0}/s, material " +
            $"{(render.sharedMaterial != null ? render.sharedMaterial.shader.name : "none")}.");
    }

    // The cloud's material with a white recolour and a density of its own.
    internal static Material Puff(float density, string label = "Irrlicht")
    {
        // Builds a new material on every call. Only the label, a white Color3 and the opacity
        // differ from the defaults, since Cloth reads nothing else from the recipe.
        var how = new Recipe { Label = label, Recolor = Color.white, Density = density };
        return Cloth(how);
    }

    private static Material Cloth(Recipe how)
    {
        // A vanilla smoke material is copied if there is one; otherwise the material is built
        // on the shader itself.
        Material seen = Base();
        Material cloth;
        if (seen != null)
        {
            // Works on a copy, so the settings below leave the shared vanilla material as it was.
            cloth = new Material(seen);
            Plugin.Log.LogInfo(
                $"[FinalAscent] {how.Label}: material '{seen.name}' copied as base (shader '{seen.shader.name}').");
        }
        else
        {
            // Shader.Find is tried first, then a search of every loaded shader with that exact
            // name.
            Shader shader = Shader.Find(ShaderName) ?? Found();
            if (shader == null)
            {
                Plugin.Log.LogWarning(
                    $"[FinalAscent] {how.Label}: neither base nor shader '{ShaderName}' found - the cloud stays invisible.");
                return null;
            }
            cloth = new Material(shader);
            cloth.EnableKeyword("_FLIP_ON");
            Plugin.Log.LogWarning(
                $"[FinalAscent] {how.Label}: no base in stock - material built from scratch, which may look different.");
        }
        // Keeps the material out of the hierarchy and out of saved scenes.
        cloth.hideFlags = HideFlags.HideAndDontSave;

        Texture tuft = FinalAscentLarder.Picture(TextureName);
        // If the texture is absent, the copied base keeps its own texture and a scratch material
        // has none.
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
        // Tries the names in Bases order and takes the first material that has a shader. Failing
        // that, it falls back to any material using the smoke shader.
        for (int i = 0; i < Bases.Length; i++)
        {
            Material m = FinalAscentLarder.ByName(Bases[i]);
            if (m != null && m.shader != null)
                return m;
        }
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
        // Alpha is 0 at birth, peaks at 1 at 48.5% of a particle's life and returns to 0 at death.
        // With the default 5-second lifetime, the peak comes at about 2.4 seconds.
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

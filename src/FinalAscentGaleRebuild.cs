/*
 * Rebuilds a copied windstorm effect into a dust cloud. Restyle keeps the first particle system it
 * finds, destroys every other renderer's object, clones the first shared material and retunes it,
 * then hands system, renderer and material to Configure, which sets each particle module outright.
 * It also switches off the CameraQuad sheets and retunes every FogConfig. The textures it needs
 * come through Picture, which tries a name cache, then loaded textures, then the game's data files
 * via FromDisk, ReadRaw and Build. Prewarm can read the raw data on a pool thread beforehand, and
 * FromDisk then takes that result from Prepared under ReadGate instead of reading again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrueFinalAscent
{
    /// <summary>
    /// Rebuilds the Windstorm's dust cloud: retunes the rain particle system, hides the veil sheets and retunes the fog.
    /// </summary>
    internal static class FinalAscentGaleRebuild
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>
        /// Duration, Lifetime and Rate are in simulation seconds. With SimSpeed 20, a particle's
        /// 40-second life lasts 2 real seconds and the rate of 2 gives 40 particles per real
        /// second.
        /// </summary>
        private const float Duration = 5f;

        private const float SimSpeed = 20f;
        private const float Lifetime = 40f;
        private const float SizeLeast = 3f;
        private const float SizeMost = 10f;
        /// <summary>
        /// At a steady rate of 2 with a life of 40, about 80 particles are alive at once, which
        /// stays under this cap of 100.
        /// </summary>
        private const int MostParticles = 100;

        private const float StartGrey = 0.698113f;

        private const float ShapeRadius = 25f;

        private const float Rate = 2f;

        private const float SpinSway = 0.0349066f;

        /// <summary>
        /// Velocity over lifetime picks each particle's z speed at random between DriftMin and
        /// DriftMax.
        /// </summary>
        private const float DriftMin = 4f;

        private const float DriftMax = 2f;

        private const float NoiseStrength = 0.2f;

        private const float NoiseFrequency = 0.1f;
        private const float NoiseScroll = 0.05f;

        private const float TrailLife = 1f;

        private const float TrailStep = 0.2f;
        private const float TrailWidth = 0.2f;
        private const float TrailShadowBias = 0.5f;
        private const float StretchLength = 25f;

        /// <summary>
        /// Scale given to the particle holder. Because Configure uses Local scaling, this scale
        /// enlarges the emitter sphere and particle sizes threefold, e.g. radius 25 becomes 75.
        /// </summary>
        private const float ChildScale = 3f;

        private const int WindQueue = 3025;

        /// <summary>
        /// Names are matched exactly, both against loaded Texture2D names and against the name
        /// stored in the data file given beside each.
        /// </summary>
        private const string NoiseName = "A_Noise Cloud";

        private const string NoiseFile = "sharedassets0.assets";

        private const string FogTextureName = "A_Texture 74";

        private const string FogTextureFile = "resources.assets";

        /// <summary>
        /// Alpha keys for colour over lifetime, paired by index with FadeAlphas, so both arrays
        /// must be the same length. Particles fade in over the first 17% of life, stay opaque until
        /// about 32%, then fade out to the end; with a 40-second life that is full alpha from about
        /// 6.8 to 12.7 seconds.
        /// </summary>
        private static readonly float[] FadeTimes = { 0f, 0.17059587f, 0.31764707f, 1f };

        private static readonly float[] FadeAlphas = { 0f, 1f, 1f, 0f };

        /// <summary>
        /// Applied only to properties the cloned material's shader has; names absent from it are
        /// skipped.
        /// </summary>
        private static readonly Dictionary<string, float> WindFloats = new Dictionary<string, float>
        {
            { "_Cuttof", 0.085f },
            { "_MixToGray", 0.144f },
            { "_Value", 5f },
            { "_SunPower", 8f },
            { "_CavityMapBlend", 0.424f },
            { "_DepthFadeBlend", 0.767f },
            { "_SurfaceDepthBlend", 1f },
            { "_QueueOffset", 25f },
            { "_QueueControl", 0f },
            { "_AlphaClip", 0f },
        };

        /// <summary>
        /// White with alpha 58/255, about 0.23.
        /// </summary>
        private static readonly Color WindTintColor = new Color(1f, 1f, 1f, 58f / 255f);

        private static readonly Vector2 WindTiling = Vector2.one;

        private static readonly Vector2 WindOffset = Vector2.zero;

        /// <summary>
        /// Wind tint written to every FogConfig under the copy.
        /// </summary>
        private static readonly Color FogTint = new Color(0.66981f, 0.47708f, 0.50473f, 1f);

        /// <summary>
        /// Textures found or built so far, by name. A destroyed entry compares equal to null and is
        /// looked up again.
        /// </summary>
        private static readonly Dictionary<string, Texture> Pictures = new Dictionary<string, Texture>();
        /// <summary>
        /// Raw reads finished by the Prewarm worker, waiting for FromDisk to take them. Every
        /// access goes through ReadGate because the worker writes from another thread.
        /// </summary>
        private static readonly Dictionary<string, RawPicture> Prepared = new Dictionary<string, RawPicture>();
        private static readonly object ReadGate = new object();
        /// <summary>
        /// The worker writes this only through Interlocked.Exchange, and Prewarm returns at once
        /// while it is nonzero.
        /// </summary>
        private static int _warm; // 0 idle, 1 worker running, 2 worker done
        /// <summary>
        /// Handle of the last scene Prewarm looked at; starting at int.MinValue lets the first
        /// scene be checked.
        /// </summary>
        private static int _warmChecked = int.MinValue;

        // A texture as read from the game's data: size, format, mip count, body and texture settings.
        private sealed class RawPicture
        {
            internal int Width, Height, Format, Mips;
            /// <summary>
            /// Stays -1 when the data carries no m_CompleteImageSize, and Build then skips its
            /// length check.
            /// </summary>
            internal long Complete = -1;
            /// <summary>
            /// Set when m_ColorSpace is 0, and passed as the linear flag of the Texture2D
            /// constructor.
            /// </summary>
            internal bool Linear;
            internal byte[] Data;

            internal int Filter, Aniso, WrapU, WrapV;
        }

        /// <summary>
        /// Takes the newly created substitute to pieces: tints and retunes the particle system and hides the veil sheets.
        /// </summary>
        internal static void Restyle(GameObject copy)
        {
            // The first non-null shared material among the renderers becomes the template. The
            // first renderer that has a ParticleSystem is kept as the rain system, and each other
            // renderer's object is queued for removal, including any seen before the rain system
            // was found.
            Material exemplar = null;
            ParticleSystem rain = null;
            List<GameObject> spent = new List<GameObject>();
            foreach (ParticleSystemRenderer r in copy.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (exemplar == null && r.sharedMaterial != null)
                {
                    exemplar = r.sharedMaterial;
                }

                ParticleSystem ps = r.GetComponent<ParticleSystem>();
                if (rain == null && ps != null)
                {
                    rain = ps;
                    // Skipping the add keeps the chosen system out of the removal list.
                    continue;
                }

                spent.Add(r.gameObject);
            }

            // Editing a copy leaves the template shared material, and any renderer still using it,
            // unchanged. With no template, mat stays null and no material is assigned later.
            Material mat = exemplar != null ? new Material(exemplar) : null;
            string texFrom = "-";
            string tilingFrom = "-";
            if (mat != null)
            {
                mat.name = "FA_VFX_Wind";

                // Records the template's tiling before it is overwritten, for the log line.
                tilingFrom = mat.HasProperty("_Texture")
                    ? string.Format("{0:0.#}x{1:0.#}", mat.GetTextureScale("_Texture").x, mat.GetTextureScale("_Texture").y)
                    : "-";

                foreach (KeyValuePair<string, float> f in WindFloats)
                {
                    if (mat.HasProperty(f.Key))
                    {
                        mat.SetFloat(f.Key, f.Value);
                    }
                }

                if (mat.HasProperty("_Tint"))
                {
                    mat.SetColor("_Tint", WindTintColor);
                }

                // Fetched even when the shader lacks _Texture, so texFrom has an outcome for the
                // log.
                Texture noise = Picture(NoiseName, NoiseFile, out texFrom);
                if (mat.HasProperty("_Texture"))
                {
                    if (noise != null)
                    {
                        mat.SetTexture("_Texture", noise);
                    }

                    mat.SetTextureScale("_Texture", WindTiling);
                    mat.SetTextureOffset("_Texture", WindOffset);
                }

                // Clears every shader keyword inherited from the template.
                mat.shaderKeywords = new string[0];
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                mat.doubleSidedGI = false;
                mat.enableInstancing = false;

                mat.renderQueue = WindQueue;
            }

            // DestroyImmediate removes these at once, so the CameraQuad and FogConfig searches
            // below no longer see anything under them.
            foreach (GameObject go in spent)
            {
                UnityEngine.Object.DestroyImmediate(go);
            }

            GameObject holder;
            string rainFrom;
            if (rain != null)
            {
                holder = rain.gameObject;
                rainFrom = "'" + holder.name + "' converted";
            }
            else
            {
                // With no particle system in the copy, a fresh child is made. Adding a
                // ParticleSystem also gives it a renderer, which is fetched below.
                holder = new GameObject();
                holder.transform.SetParent(copy.transform, false);
                rain = holder.AddComponent<ParticleSystem>();
                rainFrom = "newly created";
            }

            holder.name = "Broad Wind";
            // Reset to the copy's origin so the emitter sphere is centred on it.
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one * ChildScale;
            // Clears whatever the converted system had already emitted before its modules are
            // rewritten.
            rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystemRenderer rend = holder.GetComponent<ParticleSystemRenderer>();
            // rend may be null, in which case Configure sets the modules only.
            Configure(rain, rend, mat);

            // Each CameraQuad with a MeshRenderer has that renderer turned off and is counted for
            // the log; quads without one are left alone.
            int veils = 0;
            foreach (CameraQuad quad in copy.GetComponentsInChildren<CameraQuad>(true))
            {
                MeshRenderer sheet = quad.GetComponent<MeshRenderer>();
                if (sheet != null)
                {
                    sheet.enabled = false;
                    veils++;
                }
            }

            string fogFrom = "-";
            // Every FogConfig under the copy gets the same values. The texture lookup repeats per
            // config, but after the first success it comes from the Pictures cache, and fogFrom
            // keeps the last outcome.
            foreach (FogConfig fog in copy.GetComponentsInChildren<FogConfig>(true))
            {
                fog.windTint = FogTint;
                fog.windSkyBrightnessValue = 0f;
                fog.windTextureInfluence = 0.5f;
                fog.windSphereScale = 0.5f;
                fog.windSpeed = new Vector2(0f, 1.5f);
                fog.windFogDensity = 37.79f;
                fog.WindFogTextureDensity = 151.4f;
                fog.windMixInfluence = 0.8f;
                fog.maxVal = 0.96f;
                fog.straightDown = false;
                Texture fogTexture = Picture(FogTextureName, FogTextureFile, out fogFrom);
                if (fogTexture != null)
                {
                    fog.windTexture = fogTexture;
                }
            }

            // exemplar is non-null inside this block, because mat exists only when it was cloned
            // from it.
            string matInfo = "material MISSING";
            if (mat != null)
            {
                bool hasTexture = mat.HasProperty("_Texture");
                Texture current = hasTexture ? mat.GetTexture("_Texture") : null;
                matInfo = "Material copied from '" + exemplar.name + "' (tiling " + tilingFrom + " -> "
                    + (hasTexture ? string.Format("{0:0.#}x{1:0.#}", mat.GetTextureScale("_Texture").x, mat.GetTextureScale("_Texture").y) : "-")
                    + ", image '" + (current != null ? current.name : "-") + "', "
                    + string.Format("Tint-Alpha {0:0.###}, ", mat.HasProperty("_Tint") ? mat.GetColor("_Tint").a : -1f)
                    + string.Format("Cuttof {0:0.###}, ", mat.HasProperty("_Cuttof") ? mat.GetFloat("_Cuttof") : -1f)
                    + string.Format("render queue {0})", mat.renderQueue);
            }

            // Reads back the values Configure left on the system, for the log.
            string systemInfo = rend == null
                ? "no renderer"
                : string.Format("{0} particles, {1} x{2:0}, ", rain.main.maxParticles, rend.renderMode, rend.lengthScale)
                    + string.Format("maxParticleSize {0:0.##}, probes {1}/{2}, ", rend.maxParticleSize, rend.lightProbeUsage, rend.reflectionProbeUsage)
                    + "trail " + (rain.trails.enabled ? "on" : "off") + ", noise " + (rain.noise.enabled ? "on" : "off");

            Plugin.Log.LogInfo(Tag + " Windstorm rebuilt: " + matInfo + "; rain system " + rainFrom + " to 'Broad Wind' (" + systemInfo + "), "
                + string.Format("{0} more removed, {1} veil(s) off; '{2}' {3}, ", spent.Count, veils, NoiseName, texFrom)
                + "'" + FogTextureName + "' " + fogFrom + ".");
        }

        private static void Configure(ParticleSystem ps, ParticleSystemRenderer rend, Material mat)
        {
            ParticleSystem.MainModule m;
            ParticleSystem.EmissionModule e;
            ParticleSystem.ShapeModule sh;
            ParticleSystem.VelocityOverLifetimeModule vel;
            ParticleSystem.LimitVelocityOverLifetimeModule limit;
            ParticleSystem.InheritVelocityModule inherit;
            ParticleSystem.LifetimeByEmitterSpeedModule lifeBySpeed;
            ParticleSystem.ForceOverLifetimeModule force;

            ParticleSystem.ColorOverLifetimeModule col;
            ParticleSystem.ColorBySpeedModule colBySpeed;
            ParticleSystem.SizeOverLifetimeModule size;
            ParticleSystem.SizeBySpeedModule sizeBySpeed;
            ParticleSystem.RotationOverLifetimeModule rotOv;
            ParticleSystem.RotationBySpeedModule rotBySpeed;
            ParticleSystem.ExternalForcesModule extF;
            ParticleSystem.NoiseModule noise;
            ParticleSystem.CollisionModule col3;
            ParticleSystem.TriggerModule trig;
            ParticleSystem.SubEmittersModule subEm;
            ParticleSystem.TextureSheetAnimationModule tsheet;
            ParticleSystem.LightsModule lights;
            ParticleSystem.CustomDataModule cdata;
            ParticleSystem.TrailModule tr;

            // Pairs FadeAlphas with FadeTimes by index. The colour keys are white at both ends, so
            // only alpha changes over a particle's life.
            GradientAlphaKey[] alphaKeys = new GradientAlphaKey[FadeTimes.Length];
            for (int i = 0; i < FadeTimes.Length; i++)
            {
                alphaKeys[i] = new GradientAlphaKey(FadeAlphas[i], FadeTimes[i]);
            }

            Gradient flatGradient = new Gradient
            {
                mode = GradientMode.Blend,
            };
            flatGradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f),
                },
                alphaKeys);

            ps.useAutoRandomSeed = true;

            // Each module property is a handle, so assignments through these local struct copies
            // write straight to the system. Every module is set or disabled explicitly, so nothing
            // of a converted system's old setup carries over.
            m = ps.main;
            m.duration = Duration;
            m.loop = true;
            m.prewarm = false;
            m.startDelay = 0f;
            m.startLifetime = Lifetime;
            m.startSpeed = 0f;
            m.startSize3D = false;
            m.startSize = new ParticleSystem.MinMaxCurve(SizeLeast, SizeMost);
            m.startRotation3D = false;
            // Random start angle anywhere in a full turn, in radians.
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.flipRotation = 0f;
            m.startColor = new Color(StartGrey, StartGrey, StartGrey, 1f);
            m.gravitySource = ParticleSystemGravitySource.Physics3D;
            m.gravityModifier = 0f;
            // Local simulation keeps live particles moving with the holder's transform.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.simulationSpeed = SimSpeed;
            m.useUnscaledTime = false;
            m.scalingMode = ParticleSystemScalingMode.Local;
            m.playOnAwake = true;
            m.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Rigidbody;
            m.maxParticles = MostParticles;
            m.stopAction = ParticleSystemStopAction.None;
            m.cullingMode = ParticleSystemCullingMode.Automatic;
            m.ringBufferMode = ParticleSystemRingBufferMode.Disabled;

            e = ps.emission;
            e.enabled = true;
            e.rateOverTime = Rate;
            e.rateOverDistance = 0f;
            // An empty array removes any bursts the converted system carried.
            e.SetBursts(new ParticleSystem.Burst[0]);

            sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = ShapeRadius;
            // Radius 25 with thickness 1 emits from the whole sphere volume, not only its surface.
            sh.radiusMode = ParticleSystemShapeMultiModeValue.Random;
            sh.radiusSpread = 0f;
            sh.radiusThickness = 1f;
            sh.arc = 360f;
            sh.arcMode = ParticleSystemShapeMultiModeValue.Random;
            sh.arcSpread = 0f;
            sh.position = Vector3.zero;
            sh.rotation = Vector3.zero;
            sh.scale = Vector3.one;
            sh.alignToDirection = false;
            sh.randomDirectionAmount = 0f;
            sh.sphericalDirectionAmount = 0f;
            sh.randomPositionAmount = 0f;

            vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Only z drifts: x and y stay zero, and each particle's z speed is a random constant
            // between the two drift values.
            vel.z = new ParticleSystem.MinMaxCurve(DriftMin, DriftMax);
            vel.orbitalX = 0f;
            vel.orbitalY = 0f;
            vel.orbitalZ = 0f;
            vel.orbitalOffsetX = 0f;
            vel.orbitalOffsetY = 0f;
            vel.orbitalOffsetZ = 0f;
            vel.radial = 0f;
            vel.speedModifier = 1f;

            limit = ps.limitVelocityOverLifetime;
            limit.enabled = false;

            inherit = ps.inheritVelocity;
            inherit.enabled = false;

            lifeBySpeed = ps.lifetimeByEmitterSpeed;
            lifeBySpeed.enabled = false;

            force = ps.forceOverLifetime;
            force.enabled = false;

            col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = flatGradient;
            colBySpeed = ps.colorBySpeed;
            colBySpeed.enabled = false;

            size = ps.sizeOverLifetime;
            size.enabled = false;

            sizeBySpeed = ps.sizeBySpeed;
            sizeBySpeed.enabled = false;

            rotOv = ps.rotationOverLifetime;
            rotOv.enabled = true;
            rotOv.separateAxes = false;
            // Spin about z, picked per particle between -SpinSway and +SpinSway radians per
            // second.
            rotOv.z = new ParticleSystem.MinMaxCurve(-SpinSway, SpinSway);

            rotBySpeed = ps.rotationBySpeed;
            rotBySpeed.enabled = false;

            extF = ps.externalForces;
            extF.enabled = false;

            noise = ps.noise;
            // Noise moves positions only, since its rotation and size amounts are zero.
            noise.enabled = true;
            noise.separateAxes = false;
            noise.strength = NoiseStrength;
            noise.frequency = NoiseFrequency;
            noise.damping = true;
            noise.octaveCount = 1;
            noise.octaveMultiplier = 0.5f;
            noise.octaveScale = 2f;
            noise.quality = ParticleSystemNoiseQuality.Medium;
            noise.scrollSpeed = NoiseScroll;
            noise.remapEnabled = false;
            noise.positionAmount = 1f;
            noise.rotationAmount = 0f;
            noise.sizeAmount = 0f;

            col3 = ps.collision;
            col3.enabled = false;

            trig = ps.trigger;
            trig.enabled = false;

            subEm = ps.subEmitters;
            subEm.enabled = false;

            tsheet = ps.textureSheetAnimation;
            tsheet.enabled = false;

            lights = ps.lights;
            lights.enabled = false;

            cdata = ps.customData;
            cdata.enabled = false;

            tr = ps.trails;
            // Ratio 1 gives every particle a trail, and lifetime 1 lets each trail point last as
            // long as the particle itself; dieWithParticles removes the trail when its particle
            // dies.
            tr.enabled = true;
            tr.mode = ParticleSystemTrailMode.PerParticle;
            tr.ratio = 1f;
            tr.lifetime = TrailLife;
            tr.minVertexDistance = TrailStep;
            tr.textureMode = ParticleSystemTrailTextureMode.Stretch;
            tr.textureScale = Vector2.one;
            tr.worldSpace = false;
            tr.dieWithParticles = true;
            tr.sizeAffectsWidth = true;
            tr.sizeAffectsLifetime = false;
            tr.inheritParticleColor = true;
            tr.colorOverLifetime = Color.white;
            tr.widthOverTrail = TrailWidth;
            tr.colorOverTrail = Color.white;
            tr.generateLightingData = false;
            tr.ribbonCount = 1;
            tr.shadowBias = TrailShadowBias;
            tr.splitSubEmitterRibbons = false;
            tr.attachRibbonsToTransform = false;

            if (rend != null)
            {
                rend.enabled = true;
                rend.renderMode = ParticleSystemRenderMode.Stretch;
                rend.lengthScale = StretchLength;
                rend.velocityScale = 0f;
                rend.cameraVelocityScale = 0f;
                rend.freeformStretching = false;
                rend.rotateWithStretchDirection = true;
                rend.sortMode = ParticleSystemSortMode.Distance;
                rend.sortingFudge = 0f;
                rend.normalDirection = 1f;
                rend.alignment = ParticleSystemRenderSpace.View;
                rend.pivot = Vector3.zero;
                rend.flip = Vector3.zero;
                rend.allowRoll = true;
                rend.shadowBias = 0f;
                rend.minParticleSize = 0f;
                // The max particle size is a fraction of the viewport: 100 views take the renderer's own
                // size cap out of play; Stretch mode uses lengthScale 25 with no velocity term.
                rend.maxParticleSize = 100f;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                rend.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                rend.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
                rend.maskInteraction = SpriteMaskInteraction.None;
                rend.sortingOrder = 0;
                rend.enableGPUInstancing = true;
                rend.applyActiveColorSpace = true;
                // Without a cloned material the renderer keeps its current material.
                if (mat != null)
                {
                    rend.sharedMaterial = mat;
                    // The trails draw with the same material as the particles.
                    rend.trailMaterial = mat;
                }
            }
        }

        /// <summary>
        /// Brings that image's pixels back: a texture still loaded by the game, otherwise decoded from the game's own data.
        /// </summary>
        private static Texture Picture(string name, string file, out string from)
        {
            Texture hit;
            // Unity's null check also catches a cached texture that has since been destroyed,
            // sending the lookup on to the scan.
            if (Pictures.TryGetValue(name, out hit) && hit != null)
            {
                from = "gemerkt";
                return hit;
            }

            // Covers every loaded Texture2D, including ones in no scene; the first exact name
            // match is cached and returned.
            Texture2D[] all = Resources.FindObjectsOfTypeAll<Texture2D>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == name)
                {
                    Pictures[name] = all[i];
                    from = "in memory";
                    return all[i];
                }
            }

            string how;
            Texture disk = FromDisk(name, file, out how);
            // from always gets a value for the log, whichever way the lookup ends.
            from = disk != null ? "from disk (" + how + ")" : "NOT found (" + how + ")";

            if (disk != null)
            {
                // Only successes are cached, so a miss runs the whole lookup again on the next
                // call.
                Pictures[name] = disk;
            }

            return disk;
        }

        private static Texture FromDisk(string name, string file, out string how)
        {
            how = "-";
            try
            {
                // Points the data-file reader at the game's data folder before any file is opened.
                FinalAscentDiskFile.Root = Application.dataPath;
                RawPicture raw;
                // A Prewarm result is taken and removed under the lock, so it is used at most
                // once; later calls read again unless Pictures already holds the texture.
                lock (ReadGate)
                {
                    if (Prepared.TryGetValue(name, out raw))
                    {
                        Prepared.Remove(name);
                    }
                }

                // With no prepared result, whether the worker has not finished, found nothing or
                // never ran, the read happens on the calling thread.
                if (raw == null)
                {
                    raw = ReadRaw(name, file);
                }

                if (raw == null)
                {
                    how = "not in " + file;
                    Plugin.Log.LogWarning(Tag + " Windstorm: image '" + name + "' is not in " + file + ".");
                    return null;
                }

                // Build runs inside the try as well, so an exception while uploading also ends as
                // "unreadable".
                return Build(name, raw, out how);
            }
            catch (Exception e)
            {
                how = "unreadable";
                Plugin.Log.LogWarning(Tag + " Windstorm: image '" + name + "' unreadable (" + e.Message + ").");
            }

            return null;
        }

        /// <summary>
        /// Reads the texture registered under that name out of the dump, main body or streaming file, whichever applies.
        /// </summary>
        private static RawPicture ReadRaw(string name, string file)
        {
            FinalAscentDiskFile df = FinalAscentDiskFile.Get(file);
            // Scans every object in the file, considering only entries with class id 28. The name
            // is read from the head first, so the full record is read only for a match, and the
            // first match wins.
            foreach (KeyValuePair<long, FinalAscentDiskFile.Entry> pair in df.Objects)
            {
                if (pair.Value.ClassId != 28)
                {
                    continue;
                }

                if (FinalAscentDiskData.S(df.ReadHead(pair.Key, "m_Name"), "m_Name") != name)
                {
                    continue;
                }

                Dictionary<string, object> data = df.Read(pair.Key);

                RawPicture raw = new RawPicture
                {
                    Width = FinalAscentDiskData.I(data, "m_Width"),
                    Height = FinalAscentDiskData.I(data, "m_Height"),
                    Format = FinalAscentDiskData.I(data, "m_TextureFormat"),
                    Mips = FinalAscentDiskData.I(data, "m_MipCount"),
                    Linear = FinalAscentDiskData.I(data, "m_ColorSpace") == 0,
                };

                // Crunched formats are not decoded here.
                int f = raw.Format;
                // Returned without image data; Build turns these down after logging the format.
                if (f == 28 || f == 29 || f == 64 || f == 65)
                {
                    return raw;
                }

                // When the record holds no image bytes inline, they are read from the stream file
                // at the recorded path, offset and size.
                byte[] img = FinalAscentDiskData.Bytes(data, "image data");
                if (img == null || img.Length == 0)
                {
                    Dictionary<string, object> s = FinalAscentDiskData.Map(data, "m_StreamData");
                    img = FinalAscentDiskFile.Stream(
                        FinalAscentDiskData.S(s, "path"),
                        FinalAscentDiskData.L(s, "offset"),
                        FinalAscentDiskData.L(s, "size"));
                }

                raw.Data = img;

                // Kept only when the record has the field; otherwise Complete stays -1.
                if (data.ContainsKey("m_CompleteImageSize"))
                {
                    raw.Complete = FinalAscentDiskData.L(data, "m_CompleteImageSize");
                }

                // Filter, anisotropy and wrap settings are copied so the built texture samples
                // like the game's own.
                Dictionary<string, object> ts = FinalAscentDiskData.Map(data, "m_TextureSettings");
                raw.Filter = FinalAscentDiskData.I(ts, "m_FilterMode");
                raw.Aniso = FinalAscentDiskData.I(ts, "m_Aniso");
                raw.WrapU = FinalAscentDiskData.I(ts, "m_WrapU");
                raw.WrapV = FinalAscentDiskData.I(ts, "m_WrapV");

                return raw;
            }

            // null means no texture of that name is in the file.
            return null;
        }

        /// <summary>
        /// Uploads the read texture as a live Texture2D.
        /// </summary>
        private static Texture Build(string name, RawPicture raw, out string how)
        {
            int f = raw.Format;
            // Set first so the log shows format, size and mip count even when the build is
            // refused.
            how = string.Format("{0} {1}x{2}, {3} mips", (TextureFormat)f, raw.Width, raw.Height, raw.Mips);
            if (f == 28 || f == 29 || f == 64 || f == 65)
            {
                Plugin.Log.LogWarning(string.Format("{0} Windstorm: image '{1}' is crunched (format {2}).", Tag, name, f));
                return null;
            }

            // Formats the device reports as unsupported are refused with a warning.
            if (!SystemInfo.SupportsTextureFormat((TextureFormat)f))
            {
                Plugin.Log.LogWarning(string.Format("{0} Windstorm: image '{1}' - this graphics card does not support format {2}.", Tag, name, (TextureFormat)f));
                return null;
            }

            byte[] data = raw.Data;
            // With a known complete size, the data must be at least that long; e.g. Complete 4096
            // with 4000 bytes read is rejected.
            if (raw.Complete >= 0)
            {
                if (data == null || data.Length < raw.Complete)
                {
                    Plugin.Log.LogWarning(string.Format("{0} Windstorm: image '{1}' too short ({2} of {3} bytes).", Tag, name, data != null ? data.Length : 0, raw.Complete));
                    return null;
                }
            }

            // The recorded mip count goes to the constructor so the layout LoadRawTextureData
            // expects matches the data.
            Texture2D tex = new Texture2D(raw.Width, raw.Height, (TextureFormat)f, raw.Mips, raw.Linear)
            {
                name = name + " (Platte)",
            };

            tex.LoadRawTextureData(data);
            // Mipmaps are not recalculated, and the CPU copy is released, so the texture can't be
            // read back afterwards.
            tex.Apply(false, true);

            // The stored integer settings are cast straight to Unity's enums.
            tex.filterMode = (FilterMode)raw.Filter;
            tex.anisoLevel = raw.Aniso;
            tex.wrapModeU = (TextureWrapMode)raw.WrapU;
            tex.wrapModeV = (TextureWrapMode)raw.WrapV;

            return tex;
        }

        /// <summary>
        /// Reads the windstorm's images off the main thread before the rebuild needs them.
        /// </summary>
        internal static void Prewarm()
        {
            // Does nothing while a worker is running or after one has finished.
            if (_warm != 0)
            {
                return;
            }

            int scene = SceneManager.GetActiveScene().handle;
            // Each scene handle is checked once. The handle is stored before NeedsRebuild, so a
            // scene that needs no rebuild is not asked again.
            if (scene == _warmChecked)
            {
                return;
            }

            _warmChecked = scene;
            if (!FinalAscentDustVisual.NeedsRebuild())
            {
                return;
            }

            // Set on the calling thread before the worker starts, so its file reads resolve
            // against the data folder.
            FinalAscentDiskFile.Root = Application.dataPath;
            _warm = 1;
            // Both images are read one after another on a pool thread, and each result lands in
            // Prepared for FromDisk to pick up.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Prepare(NoiseName, NoiseFile);
                    Prepare(FogTextureName, FogTextureFile);
                }
                finally
                {
                    // Inside finally so the state reaches 2 even if a read throws.
                    Interlocked.Exchange(ref _warm, 2);
                }
            });
        }

        private static void Prepare(string name, string file)
        {
            // Failures are swallowed. With nothing in Prepared, FromDisk reads the file again
            // itself.
            try
            {
                // Only the raw read happens here; creating the Texture2D is left to Build, called
                // from FromDisk.
                RawPicture raw = ReadRaw(name, file);
                if (raw != null)
                {
                    lock (ReadGate)
                    {
                        Prepared[name] = raw;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

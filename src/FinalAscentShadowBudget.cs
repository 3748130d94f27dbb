/*
 * Limits how many registered lights cast shadows, picking those nearest the camera and fading
 * their shadows in and out. Lights join through Enlist, which turns their shadows off, and leave
 * through Dismiss. A single persistent instance works in LateUpdate: while FinalAscentDarkSky.Lift
 * is above zero it keeps the URP additional-light shadow atlas at least AtlasSize, runs a brief
 * warm-up shadow light once per dark period, re-chooses casters every Every seconds and blends
 * shadow strength each frame. At zero lift it restores the atlas and re-arms the warm-up.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentShadowBudget : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// Most shadow casters in normal mode; Limit makes it zero in lite mode.
        /// </summary>
        internal const int Most = 6;
        /// <summary>
        /// Every: seconds between choices; Fade: seconds for a shadow to blend fully in or out;
        /// Keep: distance factor favoring lights already chosen.
        /// </summary>
        private const float Every = 0.25f;
        private const float Fade = 0.5f;
        private const float Keep = 0.8f;
        /// <summary>
        /// AtlasSize is the smallest atlas resolution used while dark; WarmAt is the lift that
        /// starts the warm-up, and WarmFrames how long it stays on.
        /// </summary>
        private const int AtlasSize = 4096;
        private const float WarmAt = 0.1f;
        private const int WarmFrames = 2;

        /// <summary>
        /// Registered lights, as a list for ordered passes and a dictionary for lookup; Enlist and
        /// Dismiss keep the two in step.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>();
        private static readonly Dictionary<Light, Entry> _byLamp = new Dictionary<Light, Entry>();

        private static FinalAscentShadowBudget _instance;
        private static int _casting;
        private float _next;
        private UniversalRenderPipelineAsset _atlas;
        private bool _atlasOn;
        private int _wasAtlas;
        private Light _warm;
        /// <summary>
        /// _warmState: 0 not yet run, 1 warm light on, 2 done until lift returns to zero.
        /// </summary>
        private int _warmState;
        private int _warmLeft;
        /// <summary>
        /// _grown records that this class raised the atlas, so a later switch to lite mode restores
        /// it.
        /// </summary>
        private bool _grown;

        private static int Limit
        {
            get { return FinalAscentDarkLite.On ? 0 : Most; }
        }

        internal static int Casting
        {
            get { return _casting; }
        }

        /// <summary>
        /// Creates the single instance on an object kept across scene loads; repeat calls do
        /// nothing.
        /// </summary>
        internal static void Install()
        {
            if (_instance != null)
            {
                return;
            }
            GameObject holder = new GameObject("FA_ShadowBudget");
            DontDestroyOnLoad(holder);
            _instance = holder.AddComponent<FinalAscentShadowBudget>();
        }

        /// <summary>
        /// Registers a light once; knob selects the TorchShadow strength multiplier. The light's
        /// shadows stay off until it is chosen, and _next is zeroed so the next LateTick chooses
        /// again at once.
        /// </summary>
        internal static void Enlist(Light lamp, bool knob)
        {
            if (lamp == null || _byLamp.ContainsKey(lamp))
            {
                return;
            }
            Install();
            lamp.shadows = LightShadows.None;
            Entry entry = new Entry { Lamp = lamp, Knob = knob };
            _entries.Add(entry);
            _byLamp[lamp] = entry;
            _instance._next = 0f;
        }

        internal static void Dismiss(Light lamp)
        {
            Entry entry;
            // ReferenceEquals lets a destroyed light, which Unity compares equal to null, still be
            // found and removed.
            if (ReferenceEquals(lamp, null) || !_byLamp.TryGetValue(lamp, out entry))
            {
                return;
            }
            _byLamp.Remove(lamp);
            _entries.Remove(entry);
        }

        private void LateUpdate()
        {
            // ProbeBegin and ProbeAdd time LateTick under the ShadowBudget label.
            long started = FinalAscentDarkness.ProbeBegin();
            LateTick();
            FinalAscentDarkness.ProbeAdd("ShadowBudget", started);
        }

        private void LateTick()
        {
            float lift = FinalAscentDarkSky.Lift;
            // No darkness: put the atlas back, report no casters, and re-arm the warm-up for the
            // next dark period.
            if (lift <= 0f)
            {
                if (_atlasOn)
                {
                    Atlas(false);
                }
                _casting = 0;
                _warmState = 0;
                if (_warm != null && _warm.enabled)
                {
                    _warm.enabled = false;
                }
                return;
            }
            if (!_atlasOn)
            {
                Atlas(true);
            }
            Warm(lift);
            float now = Time.unscaledTime;
            // Choices refresh every Every seconds, while Apply blends on every frame.
            if (now >= _next)
            {
                _next = now + Every;
                Choose();
            }
            Apply(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Once per dark period, when lift reaches WarmAt, enables a faint soft-shadow spot at the
        /// camera. In state 1 _warmLeft counts down from 2: the next call leaves 1 and returns, and
        /// the call after that reaches 0, disables the light and sets state 2.
        /// </summary>
        private void Warm(float lift)
        {
            if (_warmState == 2 || (_warmState == 0 && lift < WarmAt))
            {
                return;
            }
            if (_warmState == 1)
            {
                if (_warm != null && --_warmLeft > 0)
                {
                    return;
                }
                if (_warm != null)
                {
                    _warm.enabled = false;
                }
                _warmState = 2;
                return;
            }
            Transform view = MainCamera.instance != null
                ? MainCamera.instance.transform
                : (Camera.main != null ? Camera.main.transform : null);
            // Waits for a camera and for FinalAscentSceneScan.Spare before starting.
            if (view == null || !FinalAscentSceneScan.Spare)
            {
                return;
            }
            // The light is made once, as a child of this object, and reused in later dark periods.
            if (_warm == null)
            {
                GameObject holder = new GameObject("FA_ShadowWarm");
                holder.transform.SetParent(transform, false);
                _warm = holder.AddComponent<Light>();
                _warm.type = LightType.Spot;
                _warm.range = FinalAscentLightKnobs.TorchReach;
                _warm.spotAngle = FinalAscentLightKnobs.TorchWide;
                _warm.shadows = LightShadows.Soft;
                _warm.shadowNearPlane = 0.3f;
                _warm.shadowStrength = 0.05f;
                _warm.intensity = 0.001f;
            }
            _warm.transform.SetPositionAndRotation(view.position, view.rotation);
            _warm.enabled = true;
            _warmState = 1;
            _warmLeft = WarmFrames;
            FinalAscentDarkness.ProbeMark("shadow warm-up");
        }

        /// <summary>
        /// Re-checks the atlas and removes destroyed lights. It then marks up to Limit of the
        /// nearest active lights with positive intensity as Chosen, by repeated minimum search.
        /// With no camera, the previous choice stays in place.
        /// </summary>
        private void Choose()
        {
            if (_atlasOn)
            {
                // A changed pipeline asset, or lite mode switched on after growing, restores the
                // old resolution and reapplies for the current state.
                if (GraphicsSettings.currentRenderPipeline != _atlas || (_grown && FinalAscentDarkLite.On))
                {
                    Atlas(false);
                    Atlas(true);
                }
            }
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (_entries[i].Lamp == null)
                {
                    _byLamp.Remove(_entries[i].Lamp);
                    _entries.RemoveAt(i);
                }
            }
            Vector3 eye;
            if (MainCamera.instance != null)
            {
                eye = MainCamera.instance.transform.position;
            }
            else
            {
                Camera cam = Camera.main;
                if (cam == null)
                {
                    return;
                }
                eye = cam.transform.position;
            }
            int candidates = 0;
            // Scores are squared distances, so Keep is squared too: a chosen light at 10 m scores
            // 64 and stays ahead of a newcomer at 9 m (81) until that one comes within 8 m.
            float keepFactor = Keep * Keep;
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                entry.Picked = false;
                if (!entry.Lamp.isActiveAndEnabled || entry.Lamp.intensity <= 0f)
                {
                    // Inactive or unlit lights get the sentinel score and are never picked.
                    entry.Score = float.MaxValue;
                }
                else
                {
                    float distSq = (entry.Lamp.transform.position - eye).sqrMagnitude;
                    entry.Score = entry.Chosen ? distSq * keepFactor : distSq;
                    candidates++;
                }
            }
            int take = Mathf.Min(Limit, candidates);
            for (int n = 0; n < take; n++)
            {
                Entry best = null;
                for (int i = 0; i < _entries.Count; i++)
                {
                    Entry entry = _entries[i];
                    if (!entry.Picked && entry.Score != float.MaxValue)
                    {
                        if (best == null || entry.Score < best.Score)
                        {
                            best = entry;
                        }
                    }
                }
                if (best == null)
                {
                    break;
                }
                best.Picked = true;
            }
            for (int i = 0; i < _entries.Count; i++)
            {
                _entries[i].Chosen = _entries[i].Picked;
            }
        }

        /// <summary>
        /// Moves each Level toward 1 if chosen or 0 if not, at 1/Fade per second; at 60 frames per
        /// second that is about 0.033 per frame, half a second to full. Shadows turn on starting
        /// from strength 0, and off once a light is neither chosen nor above level 0. Strength is
        /// written only when it changes by more than 0.0001.
        /// </summary>
        private static void Apply(float dt)
        {
            float step = dt / Fade;
            int casting = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                if (entry.Lamp == null)
                {
                    continue;
                }
                entry.Level = Mathf.MoveTowards(entry.Level, entry.Chosen ? 1f : 0f, step);
                bool cast = entry.Chosen || entry.Level > 0f;
                if (cast != entry.Casting)
                {
                    if (cast)
                    {
                        entry.Lamp.shadowStrength = 0f;
                        entry.Wrote = 0f;
                        entry.Lamp.shadows = LightShadows.Soft;
                        FinalAscentDarkness.ProbeMark("first budget shadow caster");
                    }
                    else
                    {
                        entry.Lamp.shadows = LightShadows.None;
                    }
                    entry.Casting = cast;
                }
                if (cast)
                {
                    // Only lights with strength above zero count toward Casting.
                    float strength = (entry.Knob ? FinalAscentLightKnobs.TorchShadow : 1f) * entry.Level;
                    if (Mathf.Abs(strength - entry.Wrote) > 0.0001f)
                    {
                        entry.Lamp.shadowStrength = strength;
                        entry.Wrote = strength;
                    }
                    if (strength > 0f)
                    {
                        casting++;
                    }
                }
            }
            _casting = casting;
        }

        /// <summary>
        /// With on false, puts back the saved resolution if it was changed and forgets the asset.
        /// With on true, saves the current URP asset's resolution and, outside lite mode, raises it
        /// to AtlasSize when smaller; the logged tile tiers are left unchanged.
        /// </summary>
        private void Atlas(bool on)
        {
            if (!on)
            {
                if (_atlas != null && _atlas.additionalLightsShadowmapResolution != _wasAtlas)
                {
                    _atlas.additionalLightsShadowmapResolution = _wasAtlas;
                    Plugin.Log.LogInfo(string.Format("{0} Darkness: shadow atlas back to {1}.", Tag, _wasAtlas));
                }
                _atlas = null;
                _atlasOn = false;
                _grown = false;
                return;
            }
            // _atlasOn is set before the URP check, so LateTick does not retry a non-URP pipeline
            // every frame.
            _atlasOn = true;
            UniversalRenderPipelineAsset asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset == null)
            {
                return;
            }
            _atlas = asset;
            _wasAtlas = asset.additionalLightsShadowmapResolution;
            if (FinalAscentDarkLite.On)
            {
                _grown = false;
                Plugin.Log.LogInfo(string.Format("{0} Darkness (lite): shadow atlas stays at {1}; ", Tag, _wasAtlas)
                    + "no shadows on ember, lava and fire lights.");
                return;
            }
            if (_wasAtlas < AtlasSize)
            {
                asset.additionalLightsShadowmapResolution = AtlasSize;
                _grown = true;
                FinalAscentDarkness.ProbeMark("shadow atlas grown");
            }
            Plugin.Log.LogInfo(string.Format("{0} Darkness: shadow atlas {1} -> ", Tag, _wasAtlas)
                + string.Format("{0} (tile tiers ", asset.additionalLightsShadowmapResolution)
                + string.Format("{0}/", asset.additionalLightsShadowResolutionTierLow)
                + string.Format("{0}/", asset.additionalLightsShadowResolutionTierMedium)
                + string.Format("{0}, unchanged); shadows ", asset.additionalLightsShadowResolutionTierHigh)
                + string.Format("only for the {0} nearest ember, lava and fire lights ", Most)
                + "(additional light shadows " + (asset.supportsAdditionalLightShadows ? "on" : "OFF") + ").");
        }

        /// <summary>
        /// Chosen persists between choices, while Picked is scratch inside Choose. Level is the
        /// 0..1 blend, Casting whether shadows are on, and Wrote the last strength written to the
        /// light.
        /// </summary>
        private sealed class Entry
        {
            internal Light Lamp;
            internal bool Knob;
            internal bool Chosen;
            internal bool Picked;
            internal float Score;
            internal float Level;
            internal bool Casting;
            internal float Wrote = -1f;
        }
    }
}

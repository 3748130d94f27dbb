/*
 * Raises a fog layer over the players while the Sleeping Fog's Lift is above zero, and puts the
 * scene back afterwards. On the first LateUpdate of an episode it records the global FogHeight,
 * the real Gloom fog's height and the lighting profile, and blends the lighting toward a gloomy
 * profile. Then, every frame, it sets the fog height from the players' spread, thickens the
 * height-fog shader values through a ledger, marks the local player as in fog and moves a fog
 * surface to that height. Release restores heights, lighting and the ledger, then reapplies the
 * stage profile's shader values.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
namespace TrueFinalAscent
{
    internal sealed class FinalAscentGloomBand : MonoBehaviour
    {
        /// <summary>
        /// Shader property IDs for the global values read and written here.
        /// </summary>
        private static readonly int FogHeightKey = Shader.PropertyToID("FogHeight");
        private static readonly int HeightFogAmountKey = Shader.PropertyToID("HeightFogAmount");
        private static readonly int GloomSoftenKey = Shader.PropertyToID("GloomSoften");
        private static readonly int DeepFogColorKey = Shader.PropertyToID("DeepFogColor");

        /// <summary>
        /// Name fragments in priority order; Beacon takes the earliest fragment that matches any
        /// profile.
        /// </summary>
        private static readonly string[] Wanted = new[]
        {
            "Gloom", "Swamp Profile", "Void Profile", "Caldera Profile",
        };

        private static readonly Color Deep = new Color(0.105f, 0.075f, 0.145f, 1.0f);

        private const string Tag = "[FinalAscent]";
        /// <summary>
        /// The fog sits this far above the highest living player; Sink is how far below the lowest
        /// one it ends while fading.
        /// </summary>
        private const float Drown = 25.0f;
        private const float Sink = 40.0f;
        private static FinalAscentGloomBand _instance;
        private Fog _fog;
        /// <summary>
        /// _looked and _lookedScene make Find search only once per scene.
        /// </summary>
        private bool _looked;
        private int _lookedScene = -1;
        /// <summary>
        /// _was and _fogWas hold the global and Gloom fog heights from before the take-over.
        /// </summary>
        private float _was;
        private float _fogWas;
        /// <summary>
        /// _held is true from take-over until Release; _heldScene is the scene where it started.
        /// </summary>
        private bool _held;
        private int _heldScene = -1;
        /// <summary>
        /// Profile in effect at take-over, compared in Settle to detect a stage change during the
        /// fog.
        /// </summary>
        private DayNightProfile _homeAtStart;
        private const string ApiKey = "sleepfog";
        /// <summary>
        /// Whether the weather API owned the sleepfog key at take-over; it lets Home fall back to
        /// the map segment and makes Drowning follow the Gloom's enabled state.
        /// </summary>
        private static bool _apiHome;
        /// <summary>
        /// Profile from before Beacon's blend, used by Daylight when Home gives none; _litScene is
        /// the scene where the blend happened.
        /// </summary>
        private DayNightProfile _wasProfile;
        private int _litScene = -1;
        private readonly FinalAscentLedger _book = new FinalAscentLedger();
        private GameObject _sheet;
        private bool _built;
        /// <summary>
        /// Lift value at the moment the fog stopped being wanted; 0 means not sinking.
        /// </summary>
        private float _sinkFrom;
        /// <summary>
        /// Shared profile list, searched again only when the scene handle changes.
        /// </summary>
        private static DayNightProfile[] _profiles;
        private static int _profilesScene;
        /// <summary>
        /// True while taken over and a Gloom fog exists.
        /// </summary>
        internal static bool Drowning { get; private set; }
        /// <summary>
        /// True while Beacon's lighting blend is in place.
        /// </summary>
        internal static bool Lit { get; private set; }

        internal static void Install()
        {
            if (_instance != null)
            {
                return;
            }
            var host = new GameObject("FA_GloomBand");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentGloomBand>();
        }

        private void LateUpdate()
        {
            int scene = (int)SceneManager.GetActiveScene().handle;
            // _heldScene is only set at take-over, so before the first one this branch runs every
            // frame; a change releases the old scene's state and, unless fog is still wanted,
            // drops Lift to 0 so the fog does not carry over.
            if (scene != _heldScene)
            {
                if (_held)
                {
                    Release();
                }
                if (!FinalAscentSleepFogSky.Wanted)
                {
                    FinalAscentSleepFogSky.Lift = 0.0f;
                }
            }
            float thick = FinalAscentSleepFogSky.Lift;
            Character me = Character.localCharacter;
            // Lighting goes back as soon as the fog is no longer wanted, while Lift is still
            // fading the fog itself.
            if (!FinalAscentSleepFogSky.Wanted)
            {
                Daylight();
            }
            // Release returns at once when nothing was taken over, so calling it every frame is
            // harmless.
            if (thick <= 0.0f || me == null)
            {
                Release();
                return;
            }
            // Find runs before the take-over block so that _fog is current when its height is
            // recorded.
            Find();
            float level = Level();
            // Snapshots are taken once per episode, before anything is written, so Release can put
            // back the pre-fog values.
            if (!_held)
            {
                _held = true;
                _heldScene = scene;
                _apiHome = FinalAscentWeatherApi.Owns(ApiKey);
                _homeAtStart = Home();
                _was = Shader.GetGlobalFloat(FogHeightKey);
                _fogWas = _fog != null ? _fog.fogHeight : 0.0f;
                Drowning = _fog != null;
                Beacon();
                Plugin.Log.LogInfo("[FinalAscent] Sleeping Fog: fog level taken over. Global was at "
                    + $"{_was:0.#}, real Gloom " + (_fog != null ? "'" + _fog.name + "' at " + _fogWas.ToString("0.#") : "none") + ".");
            }
            if (_apiHome)
            {
                Drowning = _fog != null && _fog.isActiveAndEnabled;
            }
            // Height, fog flag, tint, surface and Gloom height are set every frame because the
            // level follows the players as they move.
            Shader.SetGlobalFloat(FogHeightKey, level);
            me.data.isInFog = true;
            Gloomy(thick);
            Character eye = FinalAscentViewer.Viewer;
            // The surface follows the viewer when there is one, otherwise the local player.
            Sheet(eye != null ? eye : me, level);
            if (_fog != null)
            {
                _fog.fogHeight = level;
            }
        }

        private void Release()
        {
            if (!_held)
            {
                return;
            }
            _held = false;
            // Resetting _sinkFrom makes the next episode start from the full open level.
            _sinkFrom = 0.0f;
            Drowning = false;
            Shader.SetGlobalFloat(FogHeightKey, _was);
            if (_fog != null)
            {
                _fog.fogHeight = _fogWas;
            }
            if (Character.localCharacter != null && Character.localCharacter.data != null)
            {
                Character.localCharacter.data.isInFog = false;
            }
            if (_sheet != null)
            {
                _sheet.SetActive(false);
            }
            Daylight();
            // Settle runs after the ledger is returned, so the profile's own values are written
            // last.
            _book.Return("[FinalAscent] Sleeping Fog");
            Settle();
            Plugin.Log.LogInfo($"{Tag} Sleeping Fog: fog level restored to {_was:0.#}.");
        }

        private static DayNightProfile Home()
        {
            // The stage profile comes first; the map segment's profile is used only when the API
            // owns the fog and FinalAscent is not active.
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            if (stage != null)
            {
                return stage.Profile;
            }
            if (!_apiHome || FinalAscent.Active || Singleton<MapHandler>.Instance == null)
            {
                return null;
            }
            // Any exception while reading the segment gives null, the same as having no profile.
            try
            {
                return MapHandler.CurrentMapSegment.dayNightProfile;
            }
            catch (Exception)
            {
            }
            return null;
        }

        private void Settle()
        {
            DayNightProfile profile = Home();
            DayNightManager day = DayNightManager.instance;
            // Settles only when the home profile is the manager's current or incoming one;
            // otherwise nothing is written.
            if (profile == null || day == null || day.currentProfile != profile && day.newProfile != profile)
            {
                return;
            }
            // Names written from the profile, so the zeroing below leaves them alone.
            var covered = new HashSet<string>();
            if (profile.globalShaderFloats != null)
            {
                foreach (ShaderParameters sp in profile.globalShaderFloats)
                {
                    covered.Add(Put(day, sp.parameter, sp.paramValue));
                }
            }
            if (profile.animatedGlobalShaderFloats != null)
            {
                foreach (AnimatedShaderParameters sp2 in profile.animatedGlobalShaderFloats)
                {
                    // Animated values are evaluated at the current time of day.
                    covered.Add(Put(day, sp2.parameter, sp2.paramValue.Evaluate(day.timeOfDayNormalized)));
                }
            }
            if (profile.globalStaticShaderFloats != null)
            {
                foreach (ShaderParameters sp3 in profile.globalStaticShaderFloats)
                {
                    covered.Add(Put(day, sp3.parameter, sp3.paramValue));
                }
            }
            if (profile.globalStaticShaderColors != null)
            {
                foreach (ShaderParametersColors sp4 in profile.globalStaticShaderColors)
                {
                    Shader.SetGlobalColor(day.getShaderValue(sp4.parameter), sp4.paramValue);
                }
            }
            // When the stage changed during the fog, these two values are zeroed unless the new
            // profile sets them itself.
            if (profile != _homeAtStart)
            {
                foreach (string name in new[] { "HeightFogAmount", "GloomSoften" })
                {
                    if (!covered.Contains(name))
                    {
                        Shader.SetGlobalFloat(name, 0.0f);
                    }
                }
            }
            Plugin.Log.LogInfo($"[FinalAscent] Sleeping Fog: controls of stage '{profile.name}' restored"
                + (profile != _homeAtStart ? " (stage changed during the fog)." : "."));
            _homeAtStart = null;
        }

        private static string Put(DayNightManager day, DayNightManager.ShaderParams which, float value)
        {
            // Resolves the parameter to its shader name and returns that name for the covered set.
            string name = day.getShaderValue(which);
            Shader.SetGlobalFloat(name, value);
            return name;
        }

        private float Level()
        {
            Span(out float top, out float low);
            // Base level: 25 above the highest living player.
            float open = top + Drown;
            float lift = FinalAscentSleepFogSky.Lift;
            if (!FinalAscentSleepFogSky.Wanted)
            {
                // On the first frame the fog is no longer wanted, the current Lift is remembered
                // as the start of sinking.
                if (_sinkFrom <= 0.0f)
                {
                    _sinkFrom = lift;
                }
            }
            else if (_sinkFrom > 0.0f && lift >= _sinkFrom)
            {
                // If the fog is wanted again and Lift has climbed back to that start, sinking is
                // cancelled.
                _sinkFrom = 0.0f;
            }
            if (_sinkFrom <= 0.0f)
            {
                return open;
            }
            // Example: _sinkFrom 1 and Lift 0.5 give ebb 0.5, cubed 0.125; with top 100 and low 80
            // the level is 125 + (40 - 125) * 0.125 = 114.375. The cube keeps the fog high early
            // and drops it fastest near the end.
            float ebb = Mathf.Clamp01(1.0f - lift / _sinkFrom);
            float sink = ebb * ebb * ebb;
            return Mathf.Lerp(open, low - Sink, sink);
        }

        private static void Span(out float top, out float low)
        {
            // Dead and fully passed-out players are ignored; if none remain, both bounds fall back
            // to the local player's height, or to 0.
            top = float.MinValue;
            low = float.MaxValue;
            List<Character> all = PlayerHandler.GetAllPlayerCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character one = all[i];
                if (one == null || one.data == null || one.data.dead || one.data.fullyPassedOut)
                {
                    continue;
                }
                float high = one.Center.y;
                if (high > top)
                {
                    top = high;
                }
                if (high < low)
                {
                    low = high;
                }
            }
            // top still at MinValue means no player was counted.
            if (top > float.MinValue)
            {
                return;
            }
            top = Character.localCharacter != null ? Character.localCharacter.Center.y : 0.0f;
            low = top;
        }

        private void Daylight()
        {
            if (!Lit)
            {
                return;
            }
            Lit = false;
            var day = DayNightManager.instance;
            // Goes back to the stage profile, or else to the one saved by Beacon.
            DayNightProfile back = Home() ?? _wasProfile;
            // Blends back only in the scene where Beacon blended, and only if the manager is not
            // already heading to that profile.
            bool own = SceneManager.GetActiveScene().handle == (SceneHandle)_litScene;
            if (day != null && back != null && back != day.newProfile && own)
            {
                day.BlendProfiles(back);
                Plugin.Log.LogInfo($"[FinalAscent] Sleeping Fog: lighting back to '{back.name}' - while the fog is still fading out.");
            }
            _wasProfile = null;
        }

        private void Beacon()
        {
            var day = DayNightManager.instance;
            if (day == null)
            {
                return;
            }
            var scene = SceneManager.GetActiveScene();
            int handle = (int)scene.handle;
            if (_profiles == null || handle != _profilesScene)
            {
                _profiles = Resources.FindObjectsOfTypeAll<DayNightProfile>();
                _profilesScene = handle;
            }
            DayNightProfile[] everything = _profiles;
            // Comma-separated list of all profile names, used only in the log lines.
            string listed = "";
            foreach (DayNightProfile one in everything)
            {
                if (one != null)
                {
                    listed += (listed.Length > 0 ? ", " : "") + one.name;
                }
            }
            DayNightProfile chosen = null;
            // The outer loop over Wanted keeps the priority: a "Gloom" match wins over any "Swamp
            // Profile" match, whatever the profile order.
            foreach (string name in Wanted)
            {
                foreach (DayNightProfile one in everything)
                {
                    if (one != null && one.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        chosen = one;
                        break;
                    }
                }
                if (chosen != null)
                {
                    break;
                }
            }
            // No blend when nothing matches or the match is already current; Lit stays false and
            // only the shader tint applies.
            if (chosen == null || chosen == day.currentProfile)
            {
                Plugin.Log.LogInfo("[FinalAscent] Sleeping Fog: no suitable light profile (found: " + (listed.Length > 0 ? listed : "none") + ") - sticking with the tint.");
                return;
            }
            // The current profile is saved before blending so Daylight can go back to it.
            _wasProfile = day.currentProfile;
            Lit = true;
            _litScene = handle;
            day.BlendProfiles(chosen);
            Plugin.Log.LogInfo($"[FinalAscent] Sleeping Fog: lighting blended to '{chosen.name}' (previously '" + (_wasProfile != null ? _wasProfile.name : "none") + "'). Available: " + listed + ".");
        }

        private void Gloomy(float thick)
        {
            // Base values come through the ledger, then each moves toward full fog by thick: a
            // HeightFogAmount of 0.2 at thick 0.5 becomes 0.6.
            float amount = _book.Was("HeightFogAmount", Shader.GetGlobalFloat(HeightFogAmountKey));
            float soften = _book.Was("GloomSoften", Shader.GetGlobalFloat(GloomSoftenKey));
            Color deep = _book.Was("DeepFogColor", Shader.GetGlobalColor(DeepFogColorKey));
            _book.SetFloat("HeightFogAmount", Mathf.Lerp(amount, 1.0f, thick));
            _book.SetFloat("GloomSoften", Mathf.Lerp(soften, 1.0f, thick));
            _book.SetColor("DeepFogColor", Color.Lerp(deep, Deep, thick));
        }

        private void Sheet(Character me, float level)
        {
            // Built at most once; a failed build leaves _sheet null and returns here until Find
            // clears _built in a new scene.
            if (!_built)
            {
                _built = true;
                _sheet = Raise();
            }
            if (_sheet == null)
            {
                return;
            }
            _sheet.SetActive(true);
            // Centred on the character horizontally, at the fog level vertically.
            _sheet.transform.position = new Vector3(me.Center.x, level, me.Center.z);
        }

        private GameObject Raise()
        {
            MeshFilter oldMesh = null;
            MeshRenderer oldRenderer = null;
            if (_fog != null)
            {
                oldMesh = _fog.GetComponentInChildren<MeshFilter>(true);
                oldRenderer = _fog.GetComponentInChildren<MeshRenderer>(true);
            }
            var sheet = new GameObject("FA_GloomSheet");
            DontDestroyOnLoad(sheet);
            MeshFilter f = sheet.AddComponent<MeshFilter>();
            MeshRenderer r = sheet.AddComponent<MeshRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Copying the real Gloom's mesh, materials and world scale makes the sheet match it.
            if (oldMesh != null && oldRenderer != null && oldMesh.sharedMesh != null)
            {
                f.sharedMesh = oldMesh.sharedMesh;
                r.sharedMaterials = oldRenderer.sharedMaterials;
                sheet.transform.localScale = oldMesh.transform.lossyScale;
                Plugin.Log.LogInfo("[FinalAscent] Sleeping Fog: fog surface taken over from the real Gloom "
                    + $"('{oldRenderer.sharedMaterial}').");
                return sheet;
            }
            Material material = FabricSurface();
            if (material == null)
            {
                // No material means no sheet; the tint from Gloomy still applies.
                Destroy(sheet);
                Plugin.Log.LogWarning("[FinalAscent] Sleeping Fog: no fog material ('GD/FogSurface') to find - sticking with the tint.");
                return null;
            }
            // The components from the copy path are removed, since the faces below carry their
            // own.
            Destroy(f);
            Destroy(r);
            // A temporary primitive supplies Unity's quad mesh and is then destroyed.
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Mesh mesh = quad.GetComponent<MeshFilter>().sharedMesh;
            Destroy(quad);
            // Two faces turned opposite ways about X let the surface show from above and below,
            // each scaled to 4000 by 4000.
            for (int side = 0; side < 2; side++)
            {
                var face = new GameObject(side == 0 ? "Down" : "Up");
                face.transform.SetParent(sheet.transform, false);
                face.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = face.AddComponent<MeshRenderer>();
                mr.sharedMaterial = material;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                face.transform.localRotation = Quaternion.Euler(side == 0 ? 90.0f : -90.0f, 0.0f, 0.0f);
                face.transform.localScale = new Vector3(4000.0f, 4000.0f, 1.0f);
            }
            Plugin.Log.LogInfo($"[FinalAscent] Sleeping Fog: built own fog surface (double-sided), material '{material.name}'.");
            return sheet;
        }

        private static Material FabricSurface()
        {
            return FinalAscentLarder.ByShader("FogSurface");
        }

        private void Find()
        {
            int scene = (int)SceneManager.GetActiveScene().handle;
            if (_looked && scene == _lookedScene)
            {
                return;
            }
            _looked = true;
            _lookedScene = scene;
            _fog = null;
            // A missing sheet may be built again in the new scene.
            if (_sheet == null)
            {
                _built = false;
            }
            foreach (Fog one in Resources.FindObjectsOfTypeAll<Fog>())
            {
                // FindObjectsOfTypeAll also returns assets and prefabs; requiring a valid scene
                // keeps only objects in a loaded scene, and the first such Fog is used.
                if (one != null && one.gameObject.scene.IsValid())
                {
                    _fog = one;
                    return;
                }
            }
        }
    }
}

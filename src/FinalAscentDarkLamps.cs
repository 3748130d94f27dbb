/*
 * Brightens the lights around each lit gloom safe zone while FinalAscentDarkSky.Lift is above
 * zero, and puts everything back once it returns to zero. Each LateUpdate walks the zone list.
 * Look finds and caches a zone's own non-directional lights, Take boosts them from their recorded
 * originals, and Make adds a warm point light only to zones that have none. Every light touched is
 * kept in _known with its original values, and any light not claimed again in a frame goes to Put,
 * which restores or destroys it. Douse does the same for all of them at once and gives muted
 * renderers their shadows back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal sealed class FinalAscentDarkLamps : MonoBehaviour
    {
        private const string Tag = "[FinalAscent]";
        private const float Boost = 1.5f;

        private static FinalAscentDarkLamps _instance;

        /// <summary>
        /// Every light being driven, with its original intensity, range and baking output. Both the
        /// zone's own lights and placed lights are kept here.
        /// </summary>
        private readonly Dictionary<Light, Lamp> _known = new Dictionary<Light, Lamp>();
        /// <summary>
        /// The placed light for each zone, so the same one is reused every frame and can be removed
        /// once the zone has lights of its own.
        /// </summary>
        private readonly Dictionary<Peak.GloomSafeZone, Light> _made = new Dictionary<Peak.GloomSafeZone, Light>();
        /// <summary>
        /// Lights claimed in the current frame. Any light in _known that is missing from this set
        /// is restored at the end of LateTick.
        /// </summary>
        private readonly HashSet<Light> _now = new HashSet<Light>();
        /// <summary>
        /// _off, _probe and _stale are reusable scratch lists, so no new lists are allocated each
        /// frame.
        /// </summary>
        private readonly List<Light> _off = new List<Light>();
        private readonly HashSet<Peak.GloomSafeZone> _seen = new HashSet<Peak.GloomSafeZone>();
        /// <summary>
        /// Per-zone scan results, so that GetComponentsInChildren runs only every few seconds for
        /// each zone.
        /// </summary>
        private readonly Dictionary<Peak.GloomSafeZone, Sight> _sights = new Dictionary<Peak.GloomSafeZone, Sight>();
        private readonly List<Light> _probe = new List<Light>();
        private readonly List<Peak.GloomSafeZone> _stale = new List<Peak.GloomSafeZone>();
        /// <summary>
        /// Original shadow casting mode of each renderer whose shadows were turned off; Speak
        /// writes these back.
        /// </summary>
        private readonly Dictionary<Renderer, ShadowCastingMode> _quiet = new Dictionary<Renderer, ShadowCastingMode>();

        private float _nextTidy;

        private static readonly Color Warm = new Color(1.0f, 0.8f, 0.52f, 1f);

        /// <summary>
        /// Power and Reach are the base values that boosting starts from. Wrote and WroteReach are
        /// the values last written, used to spot changes made elsewhere. Born starts the fade-in,
        /// and Ours marks placed lights, which are destroyed rather than restored.
        /// </summary>
        private sealed class Lamp
        {
            internal float Power;
            internal float Reach;
            internal LightBakingOutput Baked;
            internal bool Ours;
            internal float Wrote;
            internal float WroteReach;
            internal float Born;
        }

        /// <summary>
        /// Lets other components ask whether a light is driven here. Returns false before Install
        /// and for null.
        /// </summary>
        internal static bool Owns(Light one)
        {
            return _instance != null && one != null && _instance._known.ContainsKey(one);
        }

        /// <summary>
        /// Step is how many levels up the lights were found, with 0 meaning under the zone itself.
        /// Parent and Grand are the zone's ancestors at scan time, so reparenting the zone
        /// invalidates the cache. Next is the unscaled time of the next forced rescan.
        /// </summary>
        private sealed class Sight
        {
            internal int Step;
            internal Transform Parent;
            internal Transform Grand;
            internal readonly List<Light> Lights = new List<Light>();
            internal float Next;
        }

        private const float FadeIn = 3f;

        /// <summary>
        /// Creates a single persistent holder object; calls made while the instance exists do
        /// nothing.
        /// </summary>
        internal static void Install()
        {
            if (_instance != null)
            {
                return;
            }
            GameObject holder = new GameObject("FA_DarkLamps");
            Object.DontDestroyOnLoad(holder);
            _instance = holder.AddComponent<FinalAscentDarkLamps>();
        }

        /// <summary>
        /// Lift clamped to 0..1 and then squared, so boosts ease in: a Lift of 0.5 gives 0.25.
        /// </summary>
        private static float Glow
        {
            get
            {
                float x = Mathf.Clamp01(FinalAscentDarkSky.Lift);
                return x * x;
            }
        }

        private void LateUpdate()
        {
            long t0 = FinalAscentDarkness.ProbeBegin();
            LateTick();
            FinalAscentDarkness.ProbeAdd("DarkLamps", t0);
        }

        private void LateTick()
        {
            // A Lift at or below zero ends the effect: everything is restored and no scan happens.
            if (FinalAscentDarkSky.Lift <= 0f)
            {
                Douse();
                return;
            }
            _now.Clear();
            IReadOnlyList<Peak.GloomSafeZone> zones = Peak.GloomSafeZone.ALL_GLOOM_SAFE_ZONES;
            for (int z = 0; z < zones.Count; z++)
            {
                Peak.GloomSafeZone zone = zones[z];
                if (zone == null || !zone.isLit)
                {
                    continue;
                }
                Feed(zone);
            }
            // Lights are collected first and passed to Put afterwards, because Put removes entries
            // from _known and a dictionary can't change while it is being enumerated. Destroyed
            // lights are collected here too.
            _off.Clear();
            foreach (KeyValuePair<Light, Lamp> pair in _known)
            {
                if (pair.Key == null || !_now.Contains(pair.Key))
                {
                    _off.Add(pair.Key);
                }
            }
            for (int i = 0; i < _off.Count; i++)
            {
                Put(_off[i]);
            }
            Tidy();
        }

        /// <summary>
        /// Claims every light that Look found for the zone, then lets Make add or remove the placed
        /// light depending on whether any were found. Tell logs the zone the first time it is
        /// handled.
        /// </summary>
        private void Feed(Peak.GloomSafeZone zone)
        {
            Sight seen = Look(zone);
            int found = seen.Lights.Count;
            for (int i = 0; i < found; i++)
            {
                Light one = seen.Lights[i];
                Take(one, zone, i == 0 && seen.Step == 0);
                _now.Add(one);
            }
            Light made = Make(zone, found);
            if (made != null)
            {
                _now.Add(made);
            }
            Tell(zone, found);
        }

        private const float Relook = 5f;
        private const float RelookEmpty = 60f;
        private const int LookSteps = 2;

        /// <summary>
        /// Returns the cached scan while it is fresh, the zone's parent chain is unchanged and
        /// Still passes; otherwise it rescans. The search starts at the zone's own subtree and, if
        /// that has no lights, widens to its parent's subtree, stopping at the first level that has
        /// any. Directional, placed and beacon lights are skipped.
        /// </summary>
        private Sight Look(Peak.GloomSafeZone zone)
        {
            Transform hearth = zone.transform;
            Transform parent = hearth.parent;
            Transform grand = parent != null ? parent.parent : null;
            float now = Time.unscaledTime;

            Sight seen;
            if (_sights.TryGetValue(zone, out seen)
                && now < seen.Next
                && seen.Parent == parent
                && seen.Grand == grand
                && Still(seen))
            {
                return seen;
            }

            if (seen == null)
            {
                seen = new Sight();
                _sights[zone] = seen;
            }
            seen.Lights.Clear();
            seen.Step = 0;
            seen.Parent = parent;
            seen.Grand = grand;
            // The low 8 bits of the instance id add 0 to 1 s, so zones don't all rescan in the
            // same frame. For example, id & 255 = 128 gives a 5.5 s wait.
            seen.Next = now + Relook + (zone.GetInstanceID() & 255) / 255f;

            Transform root = hearth;
            for (int up = 0; up < LookSteps && root != null; root = root.parent, up++)
            {
                // Inactive objects are included, so disabled lights are found as well; Take later
                // switches them on.
                root.GetComponentsInChildren(true, _probe);
                for (int i = 0; i < _probe.Count; i++)
                {
                    Light one = _probe[i];
                    if (one == null || one.type == LightType.Directional
                        || IsOurs(one) || FinalAscentDarkBeacons.Owns(one))
                    {
                        continue;
                    }
                    seen.Lights.Add(one);
                }
                if (seen.Lights.Count > 0)
                {
                    seen.Step = up;
                    break;
                }
            }
            _probe.Clear();
            if (seen.Lights.Count == 0)
            {
                // A zone with no lights is scanned again only after about 60 s, because a placed
                // light serves it in the meantime.
                seen.Next = now + RelookEmpty + (zone.GetInstanceID() & 255) / 255f;
            }
            return seen;
        }

        /// <summary>
        /// The cached list is stale once any entry has been destroyed or has since become a placed
        /// or beacon light.
        /// </summary>
        private bool Still(Sight seen)
        {
            for (int i = 0; i < seen.Lights.Count; i++)
            {
                Light one = seen.Lights[i];
                if (one == null || IsOurs(one) || FinalAscentDarkBeacons.Owns(one))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// At most once per second, drops cache entries whose zone object has been destroyed;
        /// Unity's null check is true for destroyed keys.
        /// </summary>
        private void Tidy()
        {
            float now = Time.unscaledTime;
            if (_sights.Count == 0 || now < _nextTidy)
            {
                return;
            }
            _nextTidy = now + 1f;
            _stale.Clear();
            foreach (KeyValuePair<Peak.GloomSafeZone, Sight> pair in _sights)
            {
                if (pair.Key == null)
                {
                    _stale.Add(pair.Key);
                }
            }
            for (int i = 0; i < _stale.Count; i++)
            {
                _sights.Remove(_stale[i]);
            }
            _stale.Clear();
        }

        private bool IsOurs(Light one)
        {
            Lamp lamp;
            return _known.TryGetValue(one, out lamp) && lamp.Ours;
        }

        private void Take(Light one, Peak.GloomSafeZone zone, bool first)
        {
            Lamp lamp;
            // The first time a light is seen, its current values are recorded as the originals to
            // restore later.
            if (!_known.TryGetValue(one, out lamp))
            {
                lamp = new Lamp
                {
                    Power = one.intensity,
                    Reach = one.range,
                    Baked = one.bakingOutput,
                    Ours = false,
                    Wrote = one.intensity,
                    WroteReach = one.range,
                    Born = Time.unscaledTime,
                };
                _known[one] = lamp;
            }
            one.enabled = true;
            // If the light's value differs from the one last written here, something else changed
            // it. That value becomes the new base, so boosts don't stack on top of it.
            if (Mathf.Abs(one.intensity - lamp.Wrote) > 0.0001f)
            {
                lamp.Power = one.intensity;
            }
            if (Mathf.Abs(one.range - lamp.WroteReach) > 0.0001f)
            {
                lamp.Reach = one.range;
            }
            // The fade combines Glow with a 3 s ramp that starts when the light is first claimed.
            // With Lift 0.8, Glow is 0.64; 1.5 s after Born the ramp is 0.5, so fade is 0.32 and
            // each factor moves 32% of the way from 1 toward its knob.
            float fade = Glow * Mathf.Clamp01((Time.unscaledTime - lamp.Born) / FadeIn);
            one.intensity = lamp.Power
                * Mathf.Lerp(1f, FinalAscentLightKnobs.FireBoost, fade)
                * Mathf.Lerp(1f, FinalAscentLightKnobs.LightGain, fade);
            // Range moves toward the base times FireSpread, but never toward less than Least. A
            // base range of 8 at full fade ends up at 20 or more.
            one.range = Mathf.Lerp(lamp.Reach, Mathf.Max(lamp.Reach * FinalAscentLightKnobs.FireSpread, Least), fade);
            lamp.Wrote = one.intensity;
            lamp.WroteReach = one.range;

            // Marking the light realtime and not baked makes Unity light with it at runtime, so
            // the new values take effect. Put and Douse restore the recorded output.
            if (one.bakingOutput.lightmapBakeType != LightmapBakeType.Realtime)
            {
                LightBakingOutput baking = one.bakingOutput;
                baking.lightmapBakeType = LightmapBakeType.Realtime;
                baking.isBaked = false;
                one.bakingOutput = baking;
            }
        }

        private const float Least = 20f;

        /// <summary>
        /// When the zone has lights of its own, any placed light is removed and null is returned.
        /// Otherwise a warm, shadowless point light is created once, 0.4 above the zone; it is
        /// enlisted with the shadow budget, the zone's renderers stop casting shadows, and the
        /// light is recorded as Ours. Its range and intensity are then set on every call.
        /// </summary>
        private Light Make(Peak.GloomSafeZone zone, int found)
        {
            Light made;
            bool has = _made.TryGetValue(zone, out made) && made != null;
            if (found > 0)
            {
                if (has)
                {
                    Put(made);
                    _made.Remove(zone);
                }
                return null;
            }
            if (!has)
            {
                GameObject holder = new GameObject("FA_Glow");
                holder.transform.SetParent(zone.transform, false);
                holder.transform.localPosition = Vector3.up * 0.4f;
                made = holder.AddComponent<Light>();
                made.type = LightType.Point;
                made.color = Warm;
                made.shadows = LightShadows.None;
                FinalAscentShadowBudget.Enlist(made, true);
                Mute(zone.transform);
                _made[zone] = made;
                _known[made] = new Lamp { Power = 0f, Reach = 0f, Ours = true, Born = Time.unscaledTime };
            }
            // A radius of 0.5 or less falls back to 6. The range is 2.5 times that, clamped to the
            // knob limits, so the fallback gives 15 before clamping.
            float protect = zone.statusProtectionRadius > 0.5f ? zone.statusProtectionRadius : 6f;
            made.range = Mathf.Clamp(protect * 2.5f,
                FinalAscentLightKnobs.FireReachLeast, FinalAscentLightKnobs.FireReachMost);
            // A seed taken from the instance id keeps different fires flickering out of step.
            // There are two Perlin layers, a slow one at 3.1 and a faster one at 11.3 with 0.4
            // weight, each centred on zero. The flicker uses Time.time, so it follows the game's
            // time scale, while the fade uses unscaled time.
            float seed = (made.GetInstanceID() & 4095) * 0.37f;
            float t = Time.time;
            float wander = 1f + (Mathf.PerlinNoise(seed, t * 3.1f) - 0.5f) * FinalAscentLightKnobs.FireFlicker
                             + (Mathf.PerlinNoise(seed + 19f, t * 11.3f) - 0.5f) * FinalAscentLightKnobs.FireFlicker * 0.4f;
            // The base comes from the radius times FireLit, clamped between 4 and FireMost. It is
            // then scaled by Glow, flicker, LightGain and the 3 s fade from Born.
            made.intensity = Mathf.Clamp(protect * FinalAscentLightKnobs.FireLit, 4f,
                FinalAscentLightKnobs.FireMost) * Glow * wander * FinalAscentLightKnobs.LightGain
                * Mathf.Clamp01((Time.unscaledTime - _known[made].Born) / FadeIn);
            made.enabled = true;
            return made;
        }

        /// <summary>
        /// Records each renderer's shadow mode only the first time it is seen, so a second call
        /// can't overwrite the original with Off.
        /// </summary>
        private void Mute(Transform hearth)
        {
            if (hearth == null)
            {
                return;
            }
            Renderer[] all = hearth.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Renderer one = all[i];
                if (one == null || _quiet.ContainsKey(one))
                {
                    continue;
                }
                _quiet[one] = one.shadowCastingMode;
                one.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Restores the recorded shadow modes, skipping renderers that were destroyed, and then
        /// forgets them.
        /// </summary>
        private void Speak()
        {
            foreach (KeyValuePair<Renderer, ShadowCastingMode> kv in _quiet)
            {
                if (kv.Key != null)
                {
                    kv.Key.shadowCastingMode = kv.Value;
                }
            }
            _quiet.Clear();
        }

        /// <summary>
        /// Placed lights leave the shadow budget and their objects are destroyed. Other lights get
        /// their original intensity, range and baking output back. The entry is then dropped from
        /// _known, so a later Take records fresh originals.
        /// </summary>
        private void Put(Light one)
        {
            Lamp lamp;
            if (one != null && _known.TryGetValue(one, out lamp))
            {
                if (lamp.Ours)
                {
                    FinalAscentShadowBudget.Dismiss(one);
                    Object.Destroy(one.gameObject);
                }
                else
                {
                    one.intensity = lamp.Power;
                    one.range = lamp.Reach;
                    one.bakingOutput = lamp.Baked;
                }
            }
            _known.Remove(one);
        }

        /// <summary>
        /// Logs each zone once, until Douse clears _seen.
        /// </summary>
        private void Tell(Peak.GloomSafeZone zone, int found)
        {
            if (!_seen.Add(zone))
            {
                return;
            }
            Plugin.Log.LogInfo("[FinalAscent] Darkness: source '" + zone.gameObject.name + "' "
                + string.Format("(protection radius {0:0.#}m) - ", zone.statusProtectionRadius)
                + (found > 0
                    ? string.Format("{0} light(s) of its own, turned up x{1:0.#}", found, Boost)
                    : "NO light, placed one")
                + ".");
        }

        private void Douse()
        {
            // The cache is dropped so the next rise in Lift rescans every zone.
            _sights.Clear();
            // With nothing to restore, only the record of logged zones is reset.
            if (_known.Count == 0)
            {
                _seen.Clear();
                return;
            }
            foreach (KeyValuePair<Light, Lamp> pair in _known)
            {
                if (pair.Key == null)
                {
                    continue;
                }
                if (pair.Value.Ours)
                {
                    FinalAscentShadowBudget.Dismiss(pair.Key);
                    Object.Destroy(pair.Key.gameObject);
                }
                else
                {
                    pair.Key.intensity = pair.Value.Power;
                    pair.Key.range = pair.Value.Reach;
                    pair.Key.bakingOutput = pair.Value.Baked;
                }
            }
            _known.Clear();
            _made.Clear();
            _seen.Clear();
            Speak();
        }
    }
}

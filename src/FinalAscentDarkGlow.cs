using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    // In the darkness the lava keeps glowing: while the dark sky has any lift, every lava of the
    // scene gets an orange light above it, fading in with the dark. The beacons read these lights
    // as lava (Owns) instead of as a lamp of their own.
    internal sealed class FinalAscentDarkGlow : MonoBehaviour
    {
        private const string Name = "FA_DarkGlow";
        /// <summary>The lava is looked for at most this often, in seconds.</summary>
        private const float Look = 3f;
        private const float Bright = 6f;
        private const float Reach = 25f;
        private static readonly Color Ember = new Color(1f, 0.42f, 0.12f, 1f);

        private static FinalAscentDarkGlow _instance;
        private static readonly HashSet<Transform> Mine = new HashSet<Transform>();
        private static readonly Dictionary<Lava, Light> Glows = new Dictionary<Lava, Light>();
        private float _lookAt;

        /// <summary>Calling this again does nothing. The host survives scene loads.</summary>
        internal static void Install()
        {
            if (_instance != null) return;
            var host = new GameObject("FA_DarkGlowHost");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentDarkGlow>();
        }

        /// <summary>The light is one of the lava glows made here.</summary>
        internal static bool Owns(Transform light) => light != null && Mine.Contains(light);

        private void Update()
        {
            float lift = FinalAscentDarkSky.Wanted ? Mathf.Clamp01(FinalAscentDarkSky.Lift) : 0f;
            if (lift <= 0f)
            {
                if (Glows.Count > 0) Douse();
                return;
            }
            if (Time.unscaledTime >= _lookAt)
            {
                _lookAt = Time.unscaledTime + Look;
                foreach (Lava lava in Object.FindObjectsByType<Lava>(FindObjectsSortMode.None))
                    if (lava != null && !Glows.ContainsKey(lava)) Glows[lava] = Make(lava);
            }
            foreach (KeyValuePair<Lava, Light> glow in Glows)
                if (glow.Value != null) glow.Value.intensity = Bright * lift;
        }

        private static Light Make(Lava lava)
        {
            var made = new GameObject(Name);
            made.transform.SetParent(lava.transform, false);
            made.transform.localPosition = Vector3.up * 2f;
            Light light = made.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Ember;
            light.range = Reach;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            Mine.Add(made.transform);
            return light;
        }

        private static void Douse()
        {
            foreach (Light light in Glows.Values)
                if (light != null) Object.Destroy(light.gameObject);
            Glows.Clear();
            Mine.Clear();
        }
    }
}

/*
 * Supplies the floor lava key's dose, cadence, look and warning banner. Dose and Every give the
 * per-step amount and interval by level. Paint swaps each pool material to the cursed shader,
 * which Look loads once from a bundle beside the plugin, or only changes its values. It records
 * the original shader and values by material instance ID so it can paint them back. Upcoming reads
 * perma, fierce and room properties to decide whether lava is due. Ramp and DressWarn give the
 * curse colours, and Owned destroys the font materials made for a banner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TrueFinalAscent
{
    /// <summary>
    /// THE FLOOR IS CURSED: the floor lava key. A bundled shader,
    /// `truefinalascent.cursed.bundle`, replaces the lava pool's shader;
    /// when the bundle does not load, only the colours change. The
    /// warning banner is dressed in the curse colours.
    /// </summary>
    internal static class FinalAscentCursedFloor
    {
        private const string Tag = "[FinalAscent]";
        private const string Key = "floorlava";
        private const string WarnText = "warn.x.floorlava";

        /// <summary>
        /// Blow intervals in seconds at full and at mild stage.
        /// </summary>
        private const float FullEvery = 0.5f;
        private const float MildEvery = 2.0f;
        /// <summary>
        /// Points per level. Dose turns them into points / 100 + 0.001, so Normal's 5 gives 0.051
        /// and Nightmare's 10 gives 0.101.
        /// </summary>
        private const int PointsRelaxed = 3;
        private const int PointsNormal = 5;
        private const int PointsHard = 6;
        private const int PointsBrutal = 8;
        private const int PointsNightmare = 10;
        internal const float Lie = 0.45f;
        internal const float Touch = 0.30f;
        internal const float Creep = 0.35f;

        /// <summary>
        /// Glow is used both for the cursed shader's glow and for the banner's glow power. DarkGlow
        /// replaces it when the bundled shader is absent.
        /// </summary>
        private const float Glow = 0.85f;
        private const float DarkGlow = 0.03f;
        private const float Opacity = 0.88f;
        private const float HotOpacity = 0.96f;
        private const float Flicker = 0.0f;

        /// <summary>
        /// Window, in seconds of elapsed time after a menu roll's due value, during which Upcoming
        /// reports lava as coming.
        /// </summary>
        private const float MenuEarly = 8.5f;
        private const float MenuLate = 14.5f;

        /// <summary>The dose per step, by the key's level.</summary>
        internal static float Dose()
        {
            int points;
            // Nightmare overrides the level. Any level not listed falls back to Normal.
            if (FinalAscentWeatherApi.Nightmare(Key))
            {
                points = PointsNightmare;
            }
            else
            {
                switch (FinalAscentWeatherApi.Level(Key))
                {
                    case ApoLevel.Relaxed: points = PointsRelaxed; break;
                    case ApoLevel.Extreme: points = PointsHard; break;
                    case ApoLevel.Impossible: points = PointsBrutal; break;
                    default: points = PointsNormal; break;
                }
            }
            return points / 100f + 0.001f;
        }

        /// <summary>The blow cadence by stage: every half second at full,
        /// every two seconds otherwise.</summary>
        internal static float Every(bool full) { return full ? FullEvery : MildEvery; }

        // -- the cursed paint --------------------------------------------

        private static readonly int GlowId = Shader.PropertyToID("_Glow");
        private static readonly int OpacityId = Shader.PropertyToID("_Opacity");

        /// <summary>The original shader per pool material and its values,
        /// for the swap back.</summary>
        private static readonly Dictionary<int, Shader> LavaShader = new Dictionary<int, Shader>();
        /// <summary>
        /// Keyed by material instance ID: x holds glow, y opacity, z hot opacity, w flicker.
        /// </summary>
        private static readonly Dictionary<int, Vector4> Lava = new Dictionary<int, Vector4>();

        private static readonly int HotOpacityId = Shader.PropertyToID("_HotOpacity");
        private static readonly int FlickerId = Shader.PropertyToID("_Flicker");

        private static readonly Color TextGlow = new Color(0.45f, 0.08f, 0.75f, 0.85f);
        private static readonly Color TextUnder = new Color(0f, 0f, 0f, 0.95f);
        private static readonly Color TextRim = new Color(0.04f, 0f, 0.07f, 1f);

        private const string BundleFile = "truefinalascent.cursed.bundle";
        private const string ShaderName = "TrueFinalAscent/CursedFloor";
        /// <summary>
        /// _loaded is set before any work, so a missing bundle or shader is logged and tried only
        /// once.
        /// </summary>
        private static Shader _shader;
        private static bool _loaded;

        /// <summary>The bundled cursed shader, or null when the bundle is
        /// absent or the shader does not run here.</summary>
        private static Shader Look()
        {
            if (_loaded) return _shader;
            _loaded = true;
            // The bundle is looked for beside the plugin assembly, or in "." when that directory
            // is null.
            string path = Path.Combine(
                Path.GetDirectoryName(typeof(FinalAscentCursedFloor).Assembly.Location) ?? ".",
                BundleFile);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning(Tag + " The Floor Is Cursed: '" + BundleFile + "' is not included - plain black floor.");
                return null;
            }
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Plugin.Log.LogWarning(Tag + " The Floor Is Cursed: '" + BundleFile + "' cannot be opened - plain black floor.");
                return null;
            }
            try
            {
                // The last shader that matches the name and runs here is taken. It is flagged so
                // unused-asset cleanup keeps it after Unload(false) releases the bundle.
                foreach (Shader candidate in bundle.LoadAllAssets<Shader>())
                {
                    if (candidate == null || !candidate.isSupported || candidate.name != ShaderName) continue;
                    candidate.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                    _shader = candidate;
                }
            }
            finally
            {
                bundle.Unload(false);
            }
            if (_shader == null)
            {
                Plugin.Log.LogWarning(Tag + " The Floor Is Cursed: '" + ShaderName + "' is missing from the bundle or does not run here.");
            }
            return _shader;
        }

        /// <summary>The cursed shader, or the original one back: swap plus
        /// the curse values. Values alone when the bundle does not run.</summary>
        internal static void Paint(Material one, bool cursed)
        {
            if (one == null) return;
            // The original shader and values are recorded only on first sight. A second cursed
            // paint therefore never stores the cursed state as the original.
            int i = one.GetInstanceID();
            Shader original;
            if (!LavaShader.TryGetValue(i, out original))
            {
                original = one.shader;
                LavaShader[i] = original;
            }
            Vector4 apo;
            if (!Lava.TryGetValue(i, out apo))
            {
                apo = new Vector4(one.GetFloat(GlowId), one.GetFloat(OpacityId),
                    one.GetFloat(HotOpacityId), one.GetFloat(FlickerId));
                Lava[i] = apo;
            }
            // The bundle is loaded only when curse is painted. Swapping back always restores the
            // recorded shader.
            Shader look = cursed ? Look() : null;
            one.shader = look != null ? look : original;
            // Example: with the bundle, cursed values are (0.85, 0.88, 0.96, 0). Without it, glow
            // drops to 0.03.
            Vector4 to = cursed
                ? new Vector4(look != null ? Glow : DarkGlow, Opacity, HotOpacity, 0f)
                : apo;
            one.SetFloat(GlowId, to.x);
            one.SetFloat(OpacityId, to.y);
            one.SetFloat(HotOpacityId, to.z);
            one.SetFloat(FlickerId, to.w);
        }

        /// <summary>True when the floor lava is coming this climb: the perma
        /// key, an expected fierce roll, the key at extreme, a planned
        /// roll in the room, or a menu roll around its due window.</summary>
        internal static bool Upcoming()
        {
            // When perma is active it decides alone: the key must be perma and extreme.
            if (FinalAscentPerma.Active) return FinalAscentPerma.Extreme && FinalAscentPerma.Is(Key);
            if (FinalAscentFierce.Expected() || FinalAscentWeatherApi.ExtremeOf(Key)) return true;
            if (!PhotonNetwork.InRoom) return false;
            Hashtable h = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.CustomProperties : null;
            if (h == null) return false;
            // Any non-empty APOEP string in the room properties counts as a planned roll.
            if (h.TryGetValue("APOEP", out object p) && p is string pair && pair.Length > 0) return true;
            // APOEN must read "menu|" followed by a number. Example: "menu|100" parses to a due of
            // 100, and the result is true while its elapsed age is between 8.5 and 14.5.
            if (!h.TryGetValue("APOEN", out object n) || !(n is string next) || !next.StartsWith("menu|", StringComparison.Ordinal)) return false;
            if (!double.TryParse(next.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out double due)) return false;
            double age = FinalAscentWeatherCycle.Elapsed(due);
            return age >= MenuEarly && age <= MenuLate;
        }

        // -- the dressing ------------------------------------------------

        /// <summary>The curse colours: dark purple at both ends, a bright
        /// violet in the middle.</summary>
        internal static Gradient Ramp()
        {
            // Five colour keys running from dark purple through violet to a pale peak at 0.6 and
            // back, with Creep (0.35) placing the first violet key. Alpha stays fully opaque.
            Gradient g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.18f, 0.02f, 0.28f), 0f),
                    new GradientColorKey(new Color(0.45f, 0.12f, 0.70f), Creep),
                    new GradientColorKey(new Color(0.8f, 0.65f, 1.0f), 0.6f),
                    new GradientColorKey(new Color(0.45f, 0.12f, 0.70f), 0.8f),
                    new GradientColorKey(new Color(0.18f, 0.02f, 0.28f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f)
                });
            return g;
        }

        // -- the warning banner ------------------------------------------

        /// <summary>Rewrites the banner's text when a translation exists and
        /// gives its TextMeshPro faces glow, underlay and outline in the
        /// curse colours.</summary>
        internal static void DressWarn(GameObject banner)
        {
            if (banner == null) return;
            // The text is rewritten only when the lookup returns something other than the key
            // itself.
            string left = FinalAscentText.Get(WarnText);
            bool lava = left != WarnText;
            // The component added here keeps every font material touched below, so they are
            // destroyed together with the banner.
            FinalAscentCursedFloor.Owned hued = banner.AddComponent<FinalAscentCursedFloor.Owned>();
            TextMeshProUGUI[] all = banner.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (lava) all[i].text = left;
                // Reads each text's own font material instance, whose colour and keyword changes
                // apply to that text.
                Material m = all[i].fontMaterial;
                if (m == null) continue;
                // Each effect is switched on only when the material has its colour property.
                if (m.HasProperty("_GlowColor"))
                {
                    m.EnableKeyword("GLOW_ON");
                    m.SetColor("_GlowColor", TextGlow);
                    m.SetFloat("_GlowOuter", 0.55f);
                    m.SetFloat("_GlowPower", FinalAscentCursedFloor.Glow);
                }
                if (m.HasProperty("_UnderlayColor"))
                {
                    m.EnableKeyword("UNDERLAY_ON");
                    m.SetColor("_UnderlayColor", TextUnder);
                    m.SetFloat("_UnderlaySoftness", 0.6f);
                    m.SetFloat("_UnderlayDilate", 0.4f);
                }
                if (m.HasProperty("_OutlineColor")) m.SetColor("_OutlineColor", TextRim);
                // Recomputes the text's mesh padding after the effect settings change.
                all[i].UpdateMeshPadding();
                hued.Materials.Add(m);
            }
            // Legacy UI Text receives the translated text as well, but not the colours.
            if (lava)
            {
                Text[] legacy = banner.GetComponentsInChildren<Text>(true);
                for (int i = 0; i < legacy.Length; i++) legacy[i].text = left;
            }
            Plugin.Log.LogInfo(Tag + " The Floor Is Cursed: warning reads '" + (lava ? left : "(lava text)") + "' in curse colours.");
        }

        // Destroys the font material instances the banner dressing created.
        private sealed class Owned : MonoBehaviour
        {
            internal readonly List<Material> Materials = new List<Material>();

            /// <summary>
            /// Destroys the kept font materials when the banner is destroyed.
            /// </summary>
            private void OnDestroy()
            {
                for (int i = 0; i < Materials.Count; i++)
                {
                    if (Materials[i] != null) Object.Destroy(Materials[i]);
                }
            }
        }
    }
}

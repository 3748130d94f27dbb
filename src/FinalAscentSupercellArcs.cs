using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrueFinalAscent
{
    internal sealed partial class FinalAscentSupercell
    {
        private static class Arcs
        {
            /// <summary>
            /// This is both the fade length and the lifetime. At age 0.2 s the alpha is 0.5, or
            /// 0.25 in photosensitive mode.
            /// </summary>
            private const float Life = 0.4f; // seconds an arc is seen
            private static Material _glow;

            private static readonly Color Blue = new Color(0.7f, 0.86f, 1f, 1f);
            private static readonly Color Gold = new Color(1f, 0.88f, 0.4f, 1f);
            /// <summary>
            /// Every drawn arc is listed here until Tick destroys it.
            /// </summary>
            private static readonly List<One> Live = new List<One>();

            // One jagged arc between two points, on its own world-space renderer. It
            // fades out over its short life and destroys itself.
            private sealed class One
            {
                internal LineRenderer Line;
                internal Vector3 From, To;
                internal float Born;
                internal float Next;
                internal Color Ink;
            }

            internal static void Draw(Vector3 from, Vector3 to, bool mega)
            {
                Material glow = Glow();
                if (glow == null) return; // no shader: the ball still forms and discharges, it is simply dark

                GameObject go = new GameObject("FA_SupercellArc");
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = glow;
                line.useWorldSpace = true;
                // A mega arc is drawn thicker and gold.
                line.widthMultiplier = Units(mega ? 0.12f : 0.07f);
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.alignment = LineAlignment.View;
                const int Segments = 8;
                line.positionCount = Segments;

                One arc = new One
                {
                    Line = line, From = from, To = to, Born = Time.time, Ink = mega ? Gold : Blue
                };
                // The arc is kinked once at birth, so it never shows as a straight line.
                Kink(arc);
                Live.Add(arc);
            }

            // Fades each arc and re-kinks it now and then; the photosensitive mode holds
            // it still and at half the brightness.
            internal static void Tick()
            {
                bool still = FinalAscentThunder.Photosensitive;
                for (int i = Live.Count - 1; i >= 0; i--)
                {
                    One arc = Live[i];
                    float age = Time.time - arc.Born;
                    // An arc whose object is gone is dropped from the list too.
                    if (arc.Line == null || age >= Life)
                    {
                        if (arc.Line != null) Object.Destroy(arc.Line.gameObject);
                        Live.RemoveAt(i);
                        continue;
                    }
                    // In photosensitive mode an arc keeps its first shape.
                    if (!still && Time.time >= arc.Next) Kink(arc);

                    Color ink = arc.Ink;
                    ink.a = (1f - age / Life) * (still ? 0.5f : 1f);
                    arc.Line.startColor = arc.Line.endColor = ink;
                }
            }

            private static void Kink(One arc)
            {
                // The shape changes every 0.06 s.
                arc.Next = Time.time + 0.06f;
                int count = arc.Line.positionCount;
                float jag = Vector3.Distance(arc.From, arc.To) * 0.12f; // it wanders off the straight line, that is all it is worth
                for (int k = 0; k < count; k++)
                {
                    float t = (float)k / (count - 1);
                    Vector3 p = Vector3.Lerp(arc.From, arc.To, t);
                    if (k > 0 && k < count - 1) p += Random.insideUnitSphere * jag; // the ends are fixed, the middle jumps
                    arc.Line.SetPosition(k, p);
                }
            }

            internal static Material Glow()
            {
                if (_glow != null) return _glow;
                // The first shader found is cached for every arc, halo and core.
                Shader shader = Shader.Find("Sprites/Default")
                    ?? Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) return null;
                _glow = new Material(shader) { name = "FA_SupercellGlow" };
                FinalAscentFlood.OverWater(_glow);
                return _glow;
            }

        }
    }
}

/*
 * Draws a full-screen overlay of triangles rooted along all four screen edges, which lengthen
 * inward as the value passed to Show rises, plus a green quad whose alpha ramps from 0 at 0.85 to
 * 1 at 1. Show creates the canvas host on first use, reseeds the random thorn list whenever the
 * graphic goes from hidden to visible, then stores the value and marks the vertices dirty. The
 * next canvas rebuild calls OnPopulateMesh, which reads that shared list and _grow to rebuild the
 * whole mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    /// <summary>
    /// A flesh-wall for the thorn-fill. It walks down the whole border of the screen in
    /// close-packed, wide, astride teeth that grow inward as the load rises. From load 0.85
    /// a solid fill fades in over the whole screen.
    /// </summary>
    internal sealed class FinalAscentThornVeil : MaskableGraphic
    {
        /// <summary>
        /// Sorting order of the overlay canvas; overlay canvases with a lower order draw beneath
        /// it.
        /// </summary>
        private const int Order = 29000;
        /// <summary>
        /// Base thorn length as a fraction of a screen dimension: flesh teeth reach 0.8–1.05 of it
        /// times the depth across their edge, and spines reach 0.5–1 of it times the shorter screen
        /// side.
        /// </summary>
        private const float Reach = 0.62f;
        /// <summary>
        /// Width-to-length ratio of flesh teeth; Seed also uses it to space them.
        /// </summary>
        private const float FleshAspect = 0.34f;
        private const float SpineAspect = 0.05f;
        /// <summary>
        /// Also the lower bound of the random width factor given to flesh teeth in Seed.
        /// </summary>
        private const float FillFrom = 0.85f;

        private static FinalAscentThornVeil _instance;
        private readonly List<Thorn> _thorns = new List<Thorn>();
        private float _grow;

        internal static void Show(float grow)
        {
            // The instance is only deactivated and kept, so later calls reuse it.
            if (grow <= 0f)
            {
                if (_instance != null && _instance.gameObject.activeSelf)
                {
                    _instance.gameObject.SetActive(false);
                }
                return;
            }

            if (_instance == null)
            {
                Build();
            }
            // Reseeding only on the hidden-to-visible step keeps the layout fixed while shown and
            // reads the screen size at that moment.
            if (!_instance.gameObject.activeSelf)
            {
                _instance.Seed();
                _instance.gameObject.SetActive(true);
            }

            _instance._grow = grow;
            _instance.SetVerticesDirty();
        }

        private static void Build()
        {
            // DontDestroyOnLoad keeps the host across scene loads; the host is left active and the
            // child inactive, so the first Show sees activeSelf false and seeds before drawing.
            var host = new GameObject("FA_ThornVeil");
            DontDestroyOnLoad(host);
            var canvas = host.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = Order;
            var go = new GameObject("Thorns", typeof(RectTransform));
            go.transform.SetParent(host.transform, false);
            var rt = go.GetComponent<RectTransform>();
            // Stretching to the full canvas makes rectTransform.rect match the screen, which the
            // edge roots in OnPopulateMesh rely on.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            _instance = go.AddComponent<FinalAscentThornVeil>();
            // Keeps the overlay from blocking pointer input to UI beneath it.
            _instance.raycastTarget = false;
            host.SetActive(true);
            go.SetActive(false);
        }

        private void Seed()
        {
            _thorns.Clear();
            float min = Mathf.Min(Screen.width, Screen.height);
            for (int pass = 0; pass < 2; pass++)
            {
                // The first pass lays the flesh teeth, the second the spines over them.
                bool spine = pass == 1;
                for (int e = 0; e < 4; e++)
                {
                    // Edges 0 and 1 are bottom and top, so ew runs along the edge and eh is the
                    // depth across it; 2 and 3 swap them.
                    float ew = e < 2 ? Screen.width : Screen.height;
                    float eh = e < 2 ? Screen.height : Screen.width;
                    // Keyed to the visible tooth's own pitch so neighbours overlap whatever resolution.
                    float tooth = spine ? Reach * FleshAspect * 1.1f * min : Reach * FleshAspect * 0.75f * eh;
                    // For a 1920x1080 bottom edge, the flesh pitch is 0.62*0.34*0.75*1080 ≈ 170.7,
                    // giving round(11.25) = 11 teeth. Each tooth's base is 0.85–1.15 × 0.34 × its
                    // length, so the teeth overlap.
                    int n = Mathf.Max(spine ? 5 : 6, Mathf.RoundToInt(ew / tooth));
                    for (int i = 0; i < n; i++)
                    {
                        // Each tooth sits at a random point between 12% and 88% of its own slot i,
                        // so At stays inside (0, 1).
                        float long_ = spine
                            ? Random.Range(0.5f, 1f) * Reach * min
                            : Random.Range(0.8f, 1.05f) * Reach * eh;
                        _thorns.Add(new Thorn
                        {
                            Edge = e,
                            At = (i + Random.Range(0.12f, 0.88f)) / n,
                            Long = long_,
                            Wide = spine
                                ? Mathf.Max(3f, long_ * SpineAspect)
                                : long_ * FleshAspect * Random.Range(FillFrom, 1.15f),
                            Lean = spine ? Random.Range(-20f, 20f) : Random.Range(-14f, 14f),
                            Spine = spine,
                            Delay = spine ? Random.Range(0.12f, 0.3f) : Random.Range(0f, 0.2f)
                        });
                    }
                }
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;

            // The fill is added before the thorns so they draw over it; a value of 0.925 gives
            // alpha 0.5.
            if (_grow >= FillFrom)
            {
                float f = Mathf.InverseLerp(FillFrom, 1f, _grow);
                Quad(vh, r, new Color(Fill.r, Fill.g, Fill.b, f));
            }

            for (int k = 0; k < _thorns.Count; k++)
            {
                Thorn t = _thorns[k];
                // Remaps the value so a thorn starts at its Delay and is full length at 1; with
                // Delay 0.2 and a value of 0.6, g = 0.4/0.8 = 0.5.
                float g = Mathf.Clamp01((_grow - t.Delay) / (1f - t.Delay));
                if (g <= 0f)
                {
                    continue;
                }

                Vector2 root;
                Vector2 dir;
                switch (t.Edge)
                {
                    case 0: // bottom
                        root = new Vector2(r.xMin + t.At * r.width, r.yMin);
                        dir = Vector2.up;
                        break;
                    case 1: // top
                        root = new Vector2(r.xMin + t.At * r.width, r.yMax);
                        dir = Vector2.down;
                        break;
                    case 2: // left
                        root = new Vector2(r.xMin, r.yMin + t.At * r.height);
                        dir = Vector2.right;
                        break;
                    default: // right
                        root = new Vector2(r.xMax, r.yMin + t.At * r.height);
                        dir = Vector2.left;
                        break;
                }

                // The perpendicular is taken before the lean, so the base stays flat on the edge
                // while only the tip swings.
                Vector2 right = new Vector2(dir.y, -dir.x);
                // Rotates the direction by Lean degrees about the screen's z axis.
                dir = Quaternion.Euler(0f, 0f, t.Lean) * (Vector3)dir;
                float len = t.Long * g;
                float half = t.Wide * 0.5f;
                Vector2 tip = root + dir * len;

                // Colours blend from base to tip across the triangle.
                Color32 baseCol = t.Spine ? (Color32)SpineBase : FleshDeep;
                Color32 tipCol = t.Spine ? (Color32)SpineTip : FleshTip;
                int i0 = vh.currentVertCount;
                vh.AddVert(root - right * half, baseCol, Vector4.zero);
                vh.AddVert(root + right * half, baseCol, Vector4.zero);
                vh.AddVert(tip, tipCol, Vector4.zero);
                vh.AddTriangle(i0, i0 + 1, i0 + 2);
            }
        }

        /// <summary>
        /// Adds two triangles covering r with one flat colour.
        /// </summary>
        private static void Quad(VertexHelper vh, Rect r, Color c)
        {
            int i = vh.currentVertCount;
            vh.AddVert(new Vector2(r.xMin, r.yMin), c, Vector4.zero);
            vh.AddVert(new Vector2(r.xMin, r.yMax), c, Vector4.zero);
            vh.AddVert(new Vector2(r.xMax, r.yMax), c, Vector4.zero);
            vh.AddVert(new Vector2(r.xMax, r.yMin), c, Vector4.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        private static readonly Color FleshDeep = new Color(0.16f, 0.36f, 0.14f, 1f);
        private static readonly Color FleshTip = new Color(0.40f, 0.66f, 0.28f, 1f);
        private static readonly Color SpineBase = new Color(0.86f, 0.82f, 0.62f, 1f);
        private static readonly Color SpineTip = new Color(1f, 0.98f, 0.88f, 1f);
        private static readonly Color Fill = new Color(0.22f, 0.46f, 0.19f, 1f);

        /// <summary>
        /// One tooth: Edge 0–3 is bottom, top, left, right; At is the fraction along that edge;
        /// Long and Wide are the full length and base width in pixels; Lean is in degrees; Delay is
        /// the value at which it starts to grow.
        /// </summary>
        private struct Thorn
        {
            internal int Edge;
            internal float At;
            internal float Wide;
            internal float Long;
            internal float Lean;
            internal bool Spine;
            internal float Delay;
        }
    }
}

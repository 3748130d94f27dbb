using UnityEngine;
using UnityEngine.UI;

namespace TrueFinalAscent
{
    /// <summary>
    /// Stacks the mod's own bottom HUD elements so that none of them overlaps another.
    /// The roots are checked in order, and each one is lifted above the ones already
    /// placed, with a small gap between them. The height they take up, in screen pixels,
    /// is published as <see cref="TopPixels"/>.
    /// </summary>
    [DefaultExecutionOrder(600)]
    internal sealed class FinalAscentBottomHud : MonoBehaviour
    {
        private static FinalAscentBottomHud _instance;

        private static readonly string[] Names =
        {
            "FA_FloodAir", "FA_Flashlight", "FA_GhostJet", "FA_AvalanchePrompt",
            "FA_ClamPrompt", "FA_Flutter", "FA_GalaxyHint", "FA_SpikeBootsHint", "FA_HayFeverHint"
        };

        private const float Gap = 6f;

        private readonly RectTransform[] _roots = new RectTransform[Names.Length];
        private readonly float[] _home = new float[Names.Length];
        private int _children = -1;
        private Canvas _canvas;

        /// <summary>The top of the stacked elements, in screen pixels.</summary>
        internal static float TopPixels { get; private set; }

        internal static void Install()
        {
            if (_instance != null) return;
            var host = new GameObject("FA_BottomHud");
            Object.DontDestroyOnLoad(host);
            _instance = host.AddComponent<FinalAscentBottomHud>();
        }

        private void LateUpdate()
        {
            // This is reset every frame, so it reads 0 whenever the canvas is gone or nothing was
            // placed.
            TopPixels = 0f;
            GUIManager gui = GUIManager.instance;
            Canvas canvas = gui != null ? gui.hudCanvas : null;
            if (canvas == null || !canvas.isActiveAndEnabled)
            {
                return;
            }

            Find(canvas);
            float protection = float.MinValue; // highest top so far, in root coordinates
            for (int i = 0; i < _roots.Length; i++)
            {
                RectTransform root = _roots[i];
                if (root == null || !root.gameObject.activeSelf)
                {
                    continue;
                }
                if (!Extent(i, root, out float low, out float high))
                {
                    continue;
                }
                // lift this root so its bottom clears everything placed before it
                float push = protection > float.MinValue ? Mathf.Max(0f, protection + Gap - low) : 0f;
                Vector2 anchored = root.anchoredPosition;
                if (!Mathf.Approximately(anchored.y, _home[i] + push))
                {
                    root.anchoredPosition = new Vector2(anchored.x, _home[i] + push);
                }
                protection = Mathf.Max(protection, high + push);
            }

            if (protection > float.MinValue)
            {
                // protection is in canvas units, and the root canvas's scale factor turns it into
                // screen pixels.
                TopPixels = protection * canvas.rootCanvas.scaleFactor;
            }
        }

        private void Find(Canvas canvas)
        {
            if (canvas != _canvas)
            {
                _canvas = canvas;
                _children = -1;    // new canvas: the cache belongs to the old one
                System.Array.Clear(_roots, 0, _roots.Length);
            }
            int children = canvas.transform.childCount;
            // Roots are looked up again only when the canvas's child count changes.
            if (children == _children)
            {
                return;            // nothing added or removed since the last search
            }
            _children = children;
            for (int i = 0; i < _roots.Length; i++)
            {
                // A destroyed root compares equal to null, so it is looked up again.
                if (_roots[i] == null) // look up only what is still missing
                {
                    // Transform.Find with a plain name searches only the canvas's direct children.
                    _roots[i] = canvas.transform.Find(Names[i]) as RectTransform;
                    // The home height is recorded when a root is first found, before this class
                    // has moved it.
                    _home[i] = _roots[i] != null ? _roots[i].anchoredPosition.y : 0f;
                }
            }
        }

        /// <summary>
        /// The vertical extent of a root at its home position. A root that is anchored at
        /// the bottom gives its own box. For any other root, the boxes of its
        /// bottom-anchored children are used.
        /// </summary>
        private bool Extent(int index, RectTransform root, out float low, out float high)
        {
            low = float.MaxValue;
            high = float.MinValue;

            // An anchorMax.y of 0 puts the whole anchor at the bottom edge, so sizeDelta.y is the
            // full height.
            if (root.anchorMax.y <= 0f)
            {
                // Extents are taken at the home position, not the current one, so the push does
                // not pile up frame after frame. A home of 20, a pivot of 0.5 and a height of 40
                // give a span of 0 to 40.
                low = _home[index] - root.pivot.y * root.sizeDelta.y;
                high = low + root.sizeDelta.y;
                return true;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i) as RectTransform;
                if (child == null || child.anchorMax.y > 0f) // only bottom-anchored children
                {
                    continue;
                }
                float bottom = child.anchoredPosition.y - child.pivot.y * child.sizeDelta.y;
                low = Mathf.Min(low, bottom);
                high = Mathf.Max(high, bottom + child.sizeDelta.y);
            }
            // A root with no bottom-anchored child yields no extent and is skipped.
            return high > low;
        }
    }
}

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TrueFinalAscent
{
    /// <summary>Gives the blue graphics under registered UI roots the colour of
    /// the apocalypse level being shown, fading in and out, and applies the
    /// dark theme to the graphics of themed roots.</summary>
    [UnityEngine.DefaultExecutionOrder(32000)]
    internal sealed class FinalAscentAccent : MonoBehaviour
    {
        /// <summary>
        /// Seconds between full walks of every open root; roots that wake up are walked sooner.
        /// </summary>
        private const float Rescan = 0.5f;

        private static FinalAscentAccent _instance;
        private static readonly List<Transform> _roots = new List<Transform>();
        // Whether each root was active at the last scan; a root that becomes
        // active again is walked on the very next frame.
        private static readonly List<bool> _open = new List<bool>();
        /// <summary>
        /// Roots found inactive at the latest scan; their entries are skipped for the frame so
        /// hidden graphics keep whatever colour they last had.
        /// </summary>
        private static readonly HashSet<Transform> _closedNow = new HashSet<Transform>();
        private static readonly HashSet<Transform> _skip = new HashSet<Transform>();
        // Roots whose graphics also follow the dark theme.
        private static readonly HashSet<Transform> _themed = new HashSet<Transform>();
        // Roots whose tint is held off for now.
        private static readonly HashSet<Transform> _calm = new HashSet<Transform>();
        private static readonly Dictionary<Graphic, Entry> _entries = new Dictionary<Graphic, Entry>();
        private static readonly List<Graphic> _scratch = new List<Graphic>();
        private static readonly List<Graphic> _gone = new List<Graphic>();
        private float _nextScan;
        private float _nextTarget;
        private bool _tinted;
        private Color _tint;
        private bool _night;

        /// <summary>How long the colour takes to fade in and out.</summary>
        internal const float Fade = 0.45f;
        private float _blend;
        private Color _shownTint;
        private bool _forceScan;

        /// <summary>Tints a root's whole hierarchy.</summary>
        /// <param name="except">Parts of the root that keep their own
        /// colour.</param>
        internal static void AddRoot(Transform root, params Component[] except)
        {
            if (root == null) return;
            if (_instance == null)
            {
                GameObject go = new GameObject("FA_Accent");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<FinalAscentAccent>();
            }
            if (!_roots.Contains(root))
            {
                _roots.Add(root);
                _open.Add(false);
                _instance._nextScan = 0f;
            }
            // A difficulty change should read straight away, not when the next
            // scan comes round.
            _instance._nextTarget = 0f;
            // Parts destroyed with old screens are dropped here so the set does not grow across
            // scenes.
            _skip.RemoveWhere(delegate(Transform gone) { return gone == null; });
            if (except != null)
            {
                foreach (Component c in except)
                    if (c != null) _skip.Add(c.transform);
            }
        }

        /// <summary>Registers a root whose graphics also follow the dark
        /// theme.</summary>
        internal static void Theme(Transform root)
        {
            if (root == null) return;
            AddRoot(root);
            _themed.RemoveWhere(delegate(Transform gone) { return gone == null; });
            _themed.Add(root);
        }

        /// <summary>Holds a root's tint off while <paramref name="on"/> is
        /// set.</summary>
        internal static void Calm(Transform root, bool on)
        {
            if (root == null) return;
            _calm.RemoveWhere(delegate(Transform gone) { return gone == null; });
            if (on) _calm.Add(root);
            else _calm.Remove(root);
        }

        /// <summary>Makes the next frame rescan every root.</summary>
        internal static void Refresh()
        {
            if (_instance != null)
            {
                _instance._nextScan = 0f;
                _instance._forceScan = true;
            }
        }

        private static bool InDropList(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
                if (p.name == "Dropdown List") return true;
            return false;
        }

        private static bool IsBlue(Color c)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            // Narrower than Tintable: a graphic enrols only if clearly blue, but once enrolled its
            // colour may drift within the looser Tintable band and still take the tint.
            return h >= 0.55f && h <= 0.70f && s >= 0.45f && v >= 0.25f;
        }

        private static bool Same(Color a, Color b)
        {
            // Per-channel tolerance of about one 8-bit step, so float rounding in a colour written
            // back by Unity does not read as the game changing it.
            return Mathf.Abs(a.r - b.r) < 0.003f
                && Mathf.Abs(a.g - b.g) < 0.003f
                && Mathf.Abs(a.b - b.b) < 0.003f
                && Mathf.Abs(a.a - b.a) < 0.003f;
        }

        /// <summary>What the scene is showing: the run's base level while in a
        /// run, otherwise the chosen level.</summary>
        private static bool Target(out Color tint, out bool night)
        {
            tint = Color.white;
            night = false;
            bool on;
            ApoLevel level;
            if (FinalAscentPlace.InRun())
            {
                on = FinalAscentApocalypse.Active;
                level = FinalAscentApoLevel.Base;
            }
            else
            {
                on = FinalAscentApocalypse.Wanted;
                level = FinalAscentApoLevel.Chosen;
            }
            if (!on || level == ApoLevel.Off) return false;
            tint = FinalAscentApoLevel.ColorOf(level);
            night = level == ApoLevel.Nightmare;
            return true;
        }

        /// <summary>The tint's hue, with saturation and brightness scaled by
        /// the original colour's own.</summary>
        internal static Color Mix(Color original, Color tint)
        {
            float h, s, v, th, ts, tv;
            Color.RGBToHSV(original, out h, out s, out v);
            Color.RGBToHSV(tint, out th, out ts, out tv);
            // Saturation is scaled against 0.7, so an original at s 0.35 keeps half the tint's
            // saturation and anything at 0.7 or above keeps all of it; brightness multiplies, so v
            // 0.5 under a tint of v 0.8 gives 0.4.
            Color m = Color.HSVToRGB(th, ts * Mathf.Clamp01(s / 0.7f), Mathf.Clamp01(v * tv));
            // Alpha stays the original's so faded or hidden graphics stay that way.
            m.a = original.a;
            return m;
        }

        /// <summary>Only bluish colours that are neither grey nor near black
        /// take the tint.</summary>
        private static bool Tintable(Color c)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            return h >= 0.5f && h <= 0.75f && s >= 0.08f && v >= 0.1f;
        }

        private static bool Skipped(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
                if (_skip.Contains(p)) return true;
            return false;
        }

        private void LateUpdate()
        {
            if (_roots.Count == 0) return;

            // Unscaled time keeps the scan and fade running while the game is paused with a time
            // scale of zero.
            bool scanDue = Time.unscaledTime >= _nextScan;
            if (scanDue) _nextScan = Time.unscaledTime + Rescan;
            // A forced scan walks every open root at once, even between the half-second ticks.
            Scan(scanDue || _forceScan);
            _forceScan = false;

            if (Time.unscaledTime >= _nextTarget)
            {
                // The wanted level is read at most five times a second; AddRoot zeroes this to
                // read it at once.
                _nextTarget = Time.unscaledTime + 0.2f;
                _tinted = Target(out _tint, out _night);
            }
            // Under the nightmare the tint follows the level's live ink.
            if (_tinted && _night) _tint = FinalAscentApoLevel.InkNow(ApoLevel.Nightmare);

            // The mix itself fades, both ways.
            float dt = Time.unscaledDeltaTime;
            // Taken before the blend moves: when the fade starts from nothing the shown colour
            // jumps to the target, since there is no visible old colour to chase from.
            bool jump = _blend <= 0.001f;
            // A full fade from 0 to 1 takes Fade seconds at any frame rate.
            _blend = Mathf.MoveTowards(_blend, _tinted ? 1f : 0f, dt / Fade);
            if (_tinted)
            {
                // Frame-rate independent chase from the colour's last on-screen
                // value, so a change settles rather than snapping.
                _shownTint = jump ? _tint : Color.Lerp(_shownTint, _tint, 1f - Mathf.Exp(-dt * 6f / Fade));
            }
            // Eased, because a straight blend spends three quarters of the fade
            // with either the old colour or the new clearly showing.
            float eased = _blend * _blend * (3f - 2f * _blend);
            // Smoothstep: at blend 0.25 the eased weight is 0.156, at 0.5 it stays 0.5.
            bool dark = FinalAscentTheme.Dark;

            if (_entries.Count == 0) return;
            _gone.Clear();
            foreach (KeyValuePair<Graphic, Entry> kv in _entries)
            {
                Graphic g = kv.Key;
                Entry e = kv.Value;
                // A destroyed Unity object compares equal to null; it is collected and removed
                // after the loop, since the dictionary cannot change while being enumerated.
                if (g == null)
                {
                    _gone.Add(g);
                    continue;
                }
                if (e.Root != null && _closedNow.Contains(e.Root))
                    continue;               // closed roots are left alone
                Color now = g.color;
                // Anything other than the colour this component last wrote is taken as the game's
                // new base colour, so the tint follows it instead of overwriting it.
                if (!Same(now, e.Applied))
                    e.Original = now;       // the game changed the colour itself
                if (NightText(g, e, eased)) continue;
                Color want = (eased > 0f
                    && !e.Plain
                    && (e.Root == null || !_calm.Contains(e.Root))
                    && Tintable(e.Original))
                    ? Color.Lerp(e.Original, Mix(e.Original, _shownTint), eased)
                    : e.Original;
                if (dark && e.Themed) want = FinalAscentTheme.Map(want, e.Glyph);
                if (!Same(now, want)) g.color = want;
                // Recorded even when unchanged, so the next frame can tell the game's own writes
                // apart from ours.
                e.Applied = want;
                Night(g, e, eased, dark);
            }
            foreach (Graphic g in _gone) _entries.Remove(g);
        }

        /// <summary>Paints a text in the live title style while the nightmare
        /// is fully shown; returns whether it did.</summary>
        private bool NightText(Graphic g, Entry e, float eased)
        {
            TMP_Text tmp = g as TMP_Text;
            if (tmp == null) return false;
            // Text switches to the title style only once the fade is complete; during the fade it
            // takes the ordinary blended tint instead.
            if (_night && eased >= 0.999f && !e.Plain
                && (e.Root == null || !_calm.Contains(e.Root))
                && Tintable(e.Original))
            {
                e.NightText = true;
                AscentTitle.PaintLive(tmp, NameStyle.Scoutmaster);
                // Stored as applied so the colour set by the painter is not mistaken for a change
                // made by the game.
                e.Applied = tmp.color;
                return true;
            }
            if (e.NightText)
            {
                e.NightText = false;
                // Rebuilds the mesh so per-vertex colours left by the title style give way to the
                // plain colour.
                tmp.SetVerticesDirty();
            }
            return false;
        }

        /// <summary>Drives the night mesh effect on a graphic while the
        /// nightmare tint is showing, and switches it off afterwards.</summary>
        private void Night(Graphic g, Entry e, float eased, bool dark)
        {
            bool want = _night && eased > 0f
                && !e.Plain
                && (e.Root == null || !_calm.Contains(e.Root))
                && Tintable(e.Original) && !(g is TMP_Text);
            // The mesh effect is only added once it is first wanted, and left untouched once it is
            // off.
            if (!want && (e.Night == null || !e.Night.Active)) return;
            if (e.Night == null)
            {
                e.Night = g.GetComponent<FinalAscentNightMesh>();
                if (e.Night == null) e.Night = g.gameObject.AddComponent<FinalAscentNightMesh>();
            }
            e.Night.Active = want;
            e.Night.Original = e.Original;
            e.Night.Eased = eased;
            e.Night.Dark = dark && e.Themed;
            e.Night.Glyph = e.Glyph;
            // The effect reads its fields when the mesh is rebuilt, so the mesh is dirtied every
            // frame while it animates.
            g.SetVerticesDirty();
        }

        /// <summary>Enrols the graphics of active roots: blue ones, and on
        /// themed roots every one outside a dropdown list. A root is walked
        /// when the scan is due or when it has just become active.</summary>
        private static void Scan(bool due)
        {
            _closedNow.Clear();
            // Walked backwards so removing a destroyed root keeps _roots and _open in step at the
            // right indices.
            for (int i = _roots.Count - 1; i >= 0; i--)
            {
                Transform root = _roots[i];
                if (root == null) { _roots.RemoveAt(i); _open.RemoveAt(i); continue; }
                bool open = root.gameObject.activeInHierarchy;
                bool woke = open && !_open[i];
                _open[i] = open;
                if (!open) { _closedNow.Add(root); continue; }
                if (!due && !woke) continue;
                bool themed = _themed.Contains(root);
                _scratch.Clear();
                // Includes inactive children, so parts shown later are already enrolled when they
                // appear.
                root.GetComponentsInChildren(true, _scratch);
                for (int j = 0; j < _scratch.Count; j++)
                {
                    Graphic g = _scratch[j];
                    if (g == null) continue;
                    bool plain = Skipped(g.transform);
                    // Themed roots enrol every graphic except those in a dropdown's open list,
                    // even parts kept from the tint; these still take the dark map.
                    bool drop = themed && !InDropList(g.transform);
                    if (plain && !drop) continue;
                    Entry e;
                    if (_entries.TryGetValue(g, out e))
                    {
                        // A graphic first enrolled on a plain root gains theming once its root is
                        // themed.
                        if (drop && !e.Themed)
                        {
                            e.Themed = true;
                            e.Glyph = FinalAscentTheme.IsGlyph(g);
                        }
                    }
                    else if (drop || IsBlue(g.color))
                        _entries[g] = new Entry
                        {
                            Original = g.color, Applied = g.color,
                            Themed = drop, Glyph = drop && FinalAscentTheme.IsGlyph(g),
                            Plain = plain, Root = root
                        };
                }
            }
        }

        private sealed class Entry
        {
            internal Color Original;
            internal Color Applied;
            internal bool Themed;
            internal bool Glyph;    // the map's read mode, via IsGlyph
            internal bool Plain;    // under a part passed to AddRoot as an exception
            internal Transform Root;// closed roots leave their entries alone
            internal FinalAscentNightMesh Night;
            internal bool NightText;
        }
    }

    /// <summary>Paints a tinted graphic's vertices with the night colours,
    /// faded in with the tint, and adds twinkling stars on larger
    /// graphics.</summary>
    [DisallowMultipleComponent]
    internal sealed class FinalAscentNightMesh : BaseMeshEffect
    {
        /// <summary>Horizontal span of the night colours, in root canvas
        /// units.</summary>
        private const float Span = 220f;

        /// <summary>Graphics smaller than this get no stars.</summary>
        private const float StarMinWidth = 40f;
        private const float StarMinHeight = 24f;

        /// <summary>Graphic area per star.</summary>
        private const float StarArea = 4900f;
        private const int StarMost = 40;

        /// <summary>Half-size of a star's diamond in graphic units.</summary>
        private const float StarSize = 2.6f;

        /// <summary>Fraction of each star's period during which it is
        /// lit.</summary>
        private const float Shine = 0.5f;

        internal bool Active;
        internal Color Original;
        internal float Eased;
        internal bool Dark;
        internal bool Glyph;    // glyph graphics get no stars
        private UIVertex _v;

        private static readonly Color StarInk = new Color(0.95f, 0.97f, 1f, 1f);

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!Active || !IsActive() || vh.currentVertCount == 0) return;

            RectTransform rect = graphic.rectTransform;
            Rect r = rect.rect;
            Canvas canvas = graphic.canvas;
            Transform root = canvas != null ? canvas.rootCanvas.transform : null;
            float now = Time.unscaledTime;

            int parade = vh.currentVertCount;
            Vector2 solid = Vector2.zero;
            for (int i = 0; i < parade; i++)
            {
                vh.PopulateUIVertex(ref _v, i);
                Vector3 world = rect.TransformPoint(_v.position);
                if (root != null) world = root.InverseTransformPoint(world);
                // Vertical position within the rect, 0 at the bottom and 1 at the top; a
                // zero-height rect uses the middle.
                float face = r.height > 0f ? Mathf.Clamp01((_v.position.y - r.yMin) / r.height) : 0.5f;
                // Horizontal position comes from the root canvas, so neighbouring graphics share
                // one continuous band of night colours.
                _v.color = Paint(AscentTitle.NightAt(world.x / Span, face, now));
                vh.SetUIVertex(_v, i);
                // The average uv0 of the existing vertices is reused for the stars, so they sample
                // the graphic's own texture and show on a sprite as well as a plain fill.
                solid += (Vector2)_v.uv0;
            }
            if (!Glyph && r.width >= StarMinWidth && r.height >= StarMinHeight)
                Stars(vh, r, solid / parade, now);
        }

        /// <summary>The graphic's colour blended towards the night colour by
        /// the fade; under the dark theme from its mapped colour.</summary>
        private Color32 Paint(Color night)
        {
            Color basis = Dark ? FinalAscentTheme.Map(Original, Glyph) : Original;
            return Color.Lerp(basis, new Color(night.r, night.g, night.b, Original.a), Eased);
        }

        /// <summary>Adds diamond-shaped stars, each lit for part of its own
        /// period of 1.8 to 3.6 seconds and placed anew each period.</summary>
        private void Stars(VertexHelper vh, Rect rect, Vector2 solid, float now)
        {
            // One star per 4900 units of area, at least one and at most 40; a 300 by 200 graphic
            // gets 12.
            int stars = Mathf.Clamp(Mathf.RoundToInt(rect.width * rect.height / StarArea), 1, StarMost);
            uint seed = (uint)GetInstanceID();
            for (int s = 0; s < stars; s++)
            {
                // Period between 1.8 and 3.6 s, offset per instance by the low ten bits of its id
                // so identical graphics do not blink together.
                float period = 1.8f + 1.8f * Frac(s * 0.618f + (seed & 1023u) * 0.001f);
                float phase = (now + period * Frac(s * 0.371f + 0.13f)) / period;
                int bar = Mathf.FloorToInt(phase);
                float t = phase - bar;
                // Half a sine over the lit part of the period, zero for the rest.
                float light = t < Shine ? Mathf.Sin(Mathf.PI * t / Shine) : 0f;
                if (light <= 0.01f) continue;
                // Hashing the period count gives each blink a new place while keeping the place
                // fixed within one blink.
                uint h = Mix(seed, (uint)s, (uint)bar);
                float x = 0.06f + 0.88f * (h % 1000u) / 1000f;   // band in, off the edges
                float y = 0.12f + 0.76f * ((h >> 10) % 1000u) / 1000f;  // off the top/bottom rims
                Vector3 at = new Vector3(
                    rect.xMin + rect.width * x,
                    rect.yMin + rect.height * y, 0f);
                // Largest at the blink's peak.
                float size = StarSize * (0.6f + 0.8f * light * light * light);
                Color32 ink = new Color(StarInk.r, StarInk.g, StarInk.b,
                    light * (Dark ? 0.85f : 1f));
                int first = vh.currentVertCount;
                vh.AddVert(at + new Vector3(0f, size, 0f), ink, solid);
                vh.AddVert(at + new Vector3(size, 0f, 0f), ink, solid);
                vh.AddVert(at + new Vector3(0f, -size, 0f), ink, solid);
                vh.AddVert(at + new Vector3(-size, 0f, 0f), ink, solid);
                // Two triangles make up the diamond from its top, right, bottom and left points.
                vh.AddTriangle(first, first + 1, first + 2);
                vh.AddTriangle(first + 2, first + 3, first);
            }
        }

        private static float Frac(float x) { return x - Mathf.Floor(x); }

        private static uint Mix(uint a, uint b, uint c)
        {
            uint x = a * 2654435761u ^ b * 2246822519u ^ c * 3266489917u;
            x = (x ^ (x >> 15)) * 0x2C1B3C6Du;
            return x ^ (x >> 12);
        }
    }

    /// <summary>Keeps a text painted in the live title style.</summary>
    internal sealed class FinalAscentNightInk : MonoBehaviour
    {
        private TMP_Text _text;
        private System.Func<bool> _when;
        private System.Func<Color> _rest;
        private bool _painting;

        /// <summary>Paints while <paramref name="when"/> holds (always when it
        /// is null). Once it lets go, the text's colour is set to
        /// <paramref name="rest"/>.</summary>
        internal static void Attach(TMP_Text text, System.Func<bool> when = null,
            System.Func<Color> rest = null)
        {
            if (text == null) return;
            FinalAscentNightInk ink = text.GetComponent<FinalAscentNightInk>();
            if (ink == null) ink = text.gameObject.AddComponent<FinalAscentNightInk>();
            ink._text = text;
            ink._when = when;
            ink._rest = rest;
        }

        private void LateUpdate()
        {
            if (_text == null) return;
            bool on = _when == null || _when();
            if (on) AscentTitle.PaintLive(_text, NameStyle.Scoutmaster);
            else if (_painting && _rest != null) _text.color = _rest();
            _painting = on;
        }
    }

    /// <summary>Paints a TMP_Dropdown's caption and one row of its open list
    /// in the live title style. The row is looked up once per list
    /// object rather than every frame.</summary>
    internal sealed class FinalAscentNightDrop : MonoBehaviour
    {
        /// <summary>
        /// The open list object is held in a private field of the dropdown, reached through a field
        /// reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<TMP_Dropdown, GameObject> ListOf =
            AccessTools.FieldRefAccess<TMP_Dropdown, GameObject>("m_Dropdown");

        private TMP_Dropdown _drop;
        private int _row;
        private System.Func<bool> _caption;
        private readonly List<Toggle> _scratch = new List<Toggle>();
        private GameObject _list;
        private TMP_Text _label;

        /// <param name="row">The index, among the open list's active toggles,
        /// of the row whose label is painted.</param>
        /// <param name="caption">When set, the caption is painted each frame it
        /// returns true.</param>
        internal static void Attach(TMP_Dropdown drop, int row,
            System.Func<bool> caption)
        {
            if (drop == null) return;
            FinalAscentNightDrop nd = drop.GetComponent<FinalAscentNightDrop>();
            if (nd == null) nd = drop.gameObject.AddComponent<FinalAscentNightDrop>();
            nd._drop = drop;
            nd._row = row;
            nd._caption = caption;
            nd._list = null;
            nd._label = null;
        }

        private void LateUpdate()
        {
            if (_drop == null) return;
            if (_drop.captionText != null && _caption != null && _caption())
                AscentTitle.PaintLive(_drop.captionText, NameStyle.Scoutmaster);
            GameObject list = ListOf(_drop);
            // The row is searched again only when the list object changes, since each opening of
            // the dropdown builds a new one.
            if (list != _list)
            {
                _list = list;
                _label = list != null ? Row(list) : null;
            }
            if (_label != null) AscentTitle.PaintLive(_label, NameStyle.Scoutmaster);
        }

        private TMP_Text Row(GameObject list)
        {
            _scratch.Clear();
            list.GetComponentsInChildren(true, _scratch);
            int active = 0;
            TMP_Text label = null;
            for (int i = 0; i < _scratch.Count; i++)
            {
                Toggle t = _scratch[i];
                if (t == null || !t.gameObject.activeSelf) continue;
                // Counts active toggles only, so the template row and hidden rows do not shift the
                // index.
                if (active++ == _row)
                {
                    label = t.GetComponentInChildren<TMP_Text>(true);
                    break;
                }
            }
            _scratch.Clear();
            return label;
        }
    }
}

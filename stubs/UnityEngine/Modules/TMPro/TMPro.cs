// Stand-in of TextMeshPro (TMPro) and UnityEngine.TextCore glyph types, written from the mod's callers in src/.
// No font engine runs: ForceMeshUpdate lays the text out as a row of quads (rich-text tags and link tags parsed,
// each character fontSize/2 wide) so the mod's vertex code has a text info to work on; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public GlyphRect(Rect rect) : this((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height)
        {
        }

        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            this.width = width;
            this.height = height;
            horizontalBearingX = bearingX;
            horizontalBearingY = bearingY;
            horizontalAdvance = advance;
        }

        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    public class Glyph
    {
        public Glyph()
        {
        }

        public Glyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale = 1f, int atlasIndex = 0)
        {
            this.index = index;
            this.metrics = metrics;
            this.glyphRect = glyphRect;
            this.scale = scale;
            this.atlasIndex = atlasIndex;
        }

        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; } = 1f;
        public int atlasIndex { get; set; }
    }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        TopJustified = 264,
        Left = 513,
        Center = 514,
        Right = 516,
        Justified = 520,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        BaselineLeft = 2049,
        Baseline = 2050,
        BaselineRight = 2052,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100,
        CaplineLeft = 8193,
        Capline = 8194,
        CaplineRight = 8196
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
        PreserveWhitespaceNoWrap = 3
    }

    public enum TMP_TextElementType
    {
        Character = 0,
        Sprite = 1
    }

    [Flags]
    public enum TMP_VertexDataUpdateFlags
    {
        None = 0,
        Vertices = 1,
        Uv0 = 2,
        Uv2 = 4,
        Uv4 = 8,
        Colors32 = 16,
        All = 255
    }

    public class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_TextElement
    {
        public uint unicode { get; set; }
        public Glyph glyph { get; set; }
        public uint glyphIndex { get; set; }
        public float scale { get; set; } = 1f;
    }

    public class TMP_Character : TMP_TextElement
    {
        public TMP_Character()
        {
        }

        public TMP_Character(uint unicode, Glyph glyph)
        {
            this.unicode = unicode;
            this.glyph = glyph;
            glyphIndex = glyph?.index ?? 0;
        }
    }

    public class TMP_SpriteGlyph : Glyph
    {
        public Sprite sprite;
    }

    public class TMP_SpriteCharacter : TMP_TextElement
    {
        public TMP_SpriteCharacter()
        {
        }

        public TMP_SpriteCharacter(uint unicode, TMP_SpriteGlyph glyph)
        {
            this.unicode = unicode;
            this.glyph = glyph;
            glyphIndex = glyph?.index ?? 0;
        }

        public string name { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();
        public Texture2D atlasTexture { get; set; }
        public int atlasWidth { get; set; }
        public int atlasHeight { get; set; }
        public int atlasPadding { get; set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => HasCharacter((uint)character, searchFallbacks, tryAddCharacter);

        /// <summary>
        /// tryAddCharacter is ignored, so a missing character is never added to the atlas, as a
        /// dynamic TextMeshPro font asset can do; each fallback is asked with default arguments, so
        /// only its own table counts.
        /// </summary>
        public bool HasCharacter(uint character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (characterLookupTable.ContainsKey(character))
            {
                return true;
            }
            if (searchFallbacks && fallbackFontAssetTable != null)
            {
                foreach (var f in fallbackFontAssetTable)
                {
                    if (f != null && f.HasCharacter(character))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; set; } = new List<TMP_SpriteGlyph>();
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new List<TMP_SpriteCharacter>();

        /// <summary>
        /// Does nothing here, whereas TextMeshPro rebuilds the asset's glyph and character lookups
        /// from the two lists.
        /// </summary>
        public void UpdateLookupTables()
        {
        }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int stringLength;
        public TMP_TextElementType elementType;
        public TMP_FontAsset fontAsset;
        public TMP_SpriteAsset spriteAsset;
        public int materialReferenceIndex;
        public float pointSize;
        public int lineNumber;
        public int vertexIndex;
        public Vector3 topLeft;
        public Vector3 bottomLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float baseLine;
        public float descender;
        public float scale;
        public Color32 color;
        public FontStyles style;
        public bool isVisible;
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int hashCode;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string linkId;

        public string GetLinkID() => linkId ?? "";
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public int vertexCount;
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector4[] tangents;
        public Vector4[] uvs0;
        public Vector2[] uvs2;
        public Color32[] colors32;
        public int[] triangles;
        public Material material;

        // Grows or shrinks the vertex arrays to size quads (4 vertices, 6 indices each), keeping what fits.
        public void ResizeMeshInfo(int size)
        {
            int vc = size * 4;
            Array.Resize(ref vertices, vc);
            Array.Resize(ref normals, vc);
            Array.Resize(ref tangents, vc);
            Array.Resize(ref uvs0, vc);
            Array.Resize(ref uvs2, vc);
            Array.Resize(ref colors32, vc);
            int old = triangles == null ? 0 : triangles.Length / 6;
            Array.Resize(ref triangles, size * 6);
            for (int q = old; q < size; q++)
            {
                int v = q * 4, t = q * 6;
                triangles[t] = v;
                triangles[t + 1] = v + 1;
                triangles[t + 2] = v + 2;
                triangles[t + 3] = v + 2;
                triangles[t + 4] = v + 3;
                triangles[t + 5] = v;
            }
            vertexCount = Math.Min(vertexCount, vc);
        }
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int linkCount;
        public int lineCount;
        public int materialCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];

        public TMP_TextInfo()
        {
        }

        public TMP_TextInfo(TMP_Text textComponent)
        {
            this.textComponent = textComponent;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tag = new Regex("<(/?)([a-zA-Z-]+)(?:=\"?([^\">]*)\"?)?[^>]*>");

        protected bool m_isLayoutDirty;
        private string _text = "";
        private TMP_TextInfo _textInfo;

        public event Action<TMP_TextInfo> OnPreRenderText;

        public virtual string text
        {
            get => _text;
            set
            {
                _text = value ?? "";
                havePropertiesChanged = true;
                SetVerticesDirty();
            }
        }

        public TMP_TextInfo textInfo => _textInfo ?? (_textInfo = new TMP_TextInfo(this));
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        /// <summary>
        /// Returns and replaces the shared material; TextMeshPro's getter hands out a per-instance
        /// copy instead, so edits made through this property here reach every text that shares the
        /// material.
        /// </summary>
        public virtual Material fontMaterial
        {
            get => fontSharedMaterial;
            set => fontSharedMaterial = value;
        }

        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float characterWidthAdjustment { get; set; }
        public Vector4 margin { get; set; }
        public bool havePropertiesChanged { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public float alpha
        {
            get => color.a;
            set
            {
                var c = color;
                c.a = value;
                color = c;
            }
        }

        public float preferredWidth => GetPreferredValues().x;

        // Truncated when the text, laid out in the rect's width, is taller or wider than the rect and overflow cuts it.
        public bool isTextTruncated
        {
            get
            {
                if (overflowMode == TextOverflowModes.Overflow || rectTransform == null)
                {
                    return false;
                }
                var r = rectTransform.rect;
                var size = GetPreferredValues(text, textWrappingMode == TextWrappingModes.NoWrap ? float.PositiveInfinity : r.width, 0f);
                return size.y > r.height + 0.01f || (textWrappingMode == TextWrappingModes.NoWrap && size.x > r.width + 0.01f);
            }
        }

        // Each character is fontSize/2 wide and lines are 1.2 fontSize apart: no font metrics exist here.
        private float CharWidth => fontSize * 0.5f + characterSpacing * fontSize * 0.01f;
        private float LineHeight => fontSize * 1.2f;

        internal string Visible(string s) => richText ? Tag.Replace(s ?? "", "") : (s ?? "");

        public Vector2 GetPreferredValues() => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(text, width, height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var lines = Lines(Visible(text), width);
            float w = 0f;
            foreach (var l in lines)
            {
                w = Math.Max(w, l.Length * CharWidth);
            }
            return new Vector2(w + margin.x + margin.z, lines.Count * LineHeight + margin.y + margin.w);
        }

        public Vector2 GetRenderedValues() => GetRenderedValues(true);

        public Vector2 GetRenderedValues(bool onlyVisibleCharacters)
        {
            var r = rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity;
            var lines = Lines(Visible(text), textWrappingMode == TextWrappingModes.Normal ? r : float.PositiveInfinity);
            float w = 0f;
            foreach (var l in lines)
            {
                w = Math.Max(w, (onlyVisibleCharacters ? l.TrimEnd().Length : l.Length) * CharWidth);
            }
            return new Vector2(w, lines.Count * LineHeight);
        }

        // Breaks at newlines, and at spaces when a line would be wider than width (0 or less means no limit).
        private List<string> Lines(string s, float width)
        {
            var result = new List<string>();
            foreach (var raw in s.Split('\n'))
            {
                if (width <= 0f || float.IsInfinity(width) || raw.Length * CharWidth <= width)
                {
                    result.Add(raw);
                    continue;
                }
                int perLine = Math.Max(1, (int)(width / Math.Max(1e-3f, CharWidth)));
                var line = new StringBuilder();
                foreach (var word in raw.Split(' '))
                {
                    if (line.Length > 0 && line.Length + 1 + word.Length > perLine)
                    {
                        result.Add(line.ToString());
                        line.Clear();
                    }
                    if (line.Length > 0)
                    {
                        line.Append(' ');
                    }
                    line.Append(word);
                }
                result.Add(line.ToString());
            }
            return result;
        }

        /// <summary>
        /// Both arguments are ignored, so layout runs even on an inactive object. Layout has
        /// already pushed the vertex data into the mesh when OnPreRenderText fires, so vertex edits
        /// made in a handler show only after a later UpdateVertexData call.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            Layout();
            havePropertiesChanged = false;
            OnPreRenderText?.Invoke(textInfo);
        }

        // Fills textInfo: one quad per visible character on a row, links from <link="id"> tags.
        private void Layout()
        {
            var info = textInfo;
            var chars = new List<TMP_CharacterInfo>();
            var links = new List<TMP_LinkInfo>();
            var open = new Stack<(string id, int first)>();
            string s = _text ?? "";
            int visibleIndex = 0;
            float x = 0f, y = 0f;
            int line = 0;
            int i = 0;
            while (i < s.Length)
            {
                // Every matched tag is dropped from the output, but only link changes any state:
                // bold, color, size and other style tags have no effect here, unlike TextMeshPro.
                // A '<' that does not start a full tag at this position is laid out as an ordinary
                // character.
                if (richText && s[i] == '<')
                {
                    var m = Tag.Match(s, i);
                    if (m.Success && m.Index == i)
                    {
                        string name = m.Groups[2].Value.ToLowerInvariant();
                        if (name == "link")
                        {
                            if (m.Groups[1].Value == "/")
                            {
                                if (open.Count > 0)
                                {
                                    var (id, first) = open.Pop();
                                    links.Add(new TMP_LinkInfo
                                    {
                                        textComponent = this,
                                        linkId = id,
                                        hashCode = id.GetHashCode(),
                                        linkTextfirstCharacterIndex = first,
                                        linkTextLength = chars.Count - first
                                    });
                                }
                            }
                            else
                            {
                                open.Push((m.Groups[3].Value, chars.Count));
                            }
                        }
                        i += m.Length;
                        continue;
                    }
                }
                // Whitespace still gets a character info but no quad, and its vertexIndex is 0.
                // For "a b" the three characters get vertex indices 0, 0 and 4, giving 8 vertices
                // and 12 triangle indices.
                char c = s[i];
                bool visible = !char.IsWhiteSpace(c);
                var ci = new TMP_CharacterInfo
                {
                    character = c,
                    index = i,
                    stringLength = 1,
                    elementType = TMP_TextElementType.Character,
                    fontAsset = font,
                    materialReferenceIndex = 0,
                    pointSize = fontSize,
                    lineNumber = line,
                    isVisible = visible,
                    color = color,
                    style = fontStyle,
                    scale = 1f,
                    origin = x,
                    xAdvance = x + CharWidth,
                    baseLine = y,
                    ascender = y + fontSize * 0.8f,
                    descender = y - fontSize * 0.2f,
                    vertexIndex = visible ? visibleIndex * 4 : 0
                };
                ci.bottomLeft = new Vector3(x, y - fontSize * 0.2f, 0f);
                ci.topLeft = new Vector3(x, y + fontSize * 0.8f, 0f);
                ci.topRight = new Vector3(x + CharWidth, y + fontSize * 0.8f, 0f);
                ci.bottomRight = new Vector3(x + CharWidth, y - fontSize * 0.2f, 0f);
                chars.Add(ci);
                if (visible)
                {
                    visibleIndex++;
                }
                // Only a newline moves to the next row; rect width, wrapping mode and alignment
                // never shift positions here, unlike TextMeshPro, so quads start at x 0 and run
                // left to right.
                if (c == '\n')
                {
                    x = 0f;
                    y -= LineHeight;
                    line++;
                }
                else
                {
                    x += CharWidth;
                }
                i++;
            }
            info.characterCount = chars.Count;
            if (info.characterInfo == null || info.characterInfo.Length < chars.Count)
            {
                info.characterInfo = new TMP_CharacterInfo[Math.Max(8, chars.Count)];
            }
            chars.CopyTo(info.characterInfo);
            info.linkCount = links.Count;
            info.linkInfo = links.ToArray();
            info.lineCount = line + 1;
            info.materialCount = 1;
            int vc = visibleIndex * 4;
            var mi = new TMP_MeshInfo
            {
                mesh = info.meshInfo != null && info.meshInfo.Length > 0 && info.meshInfo[0].mesh != null ? info.meshInfo[0].mesh : new Mesh(),
                vertexCount = vc,
                vertices = new Vector3[vc],
                normals = new Vector3[vc],
                tangents = new Vector4[vc],
                uvs0 = new Vector4[vc],
                uvs2 = new Vector2[vc],
                colors32 = new Color32[vc],
                triangles = new int[visibleIndex * 6],
                material = fontSharedMaterial
            };
            foreach (var ci in chars)
            {
                if (!ci.isVisible)
                {
                    continue;
                }
                int v = ci.vertexIndex;
                mi.vertices[v] = ci.bottomLeft;
                mi.vertices[v + 1] = ci.topLeft;
                mi.vertices[v + 2] = ci.topRight;
                mi.vertices[v + 3] = ci.bottomRight;
                mi.uvs0[v] = new Vector4(0f, 0f, 0f, 1f);
                mi.uvs0[v + 1] = new Vector4(0f, 1f, 0f, 1f);
                mi.uvs0[v + 2] = new Vector4(1f, 1f, 0f, 1f);
                mi.uvs0[v + 3] = new Vector4(1f, 0f, 0f, 1f);
                for (int k = 0; k < 4; k++)
                {
                    mi.colors32[v + k] = ci.color;
                    mi.normals[v + k] = Vector3.back;
                    mi.tangents[v + k] = new Vector4(-1f, 0f, 0f, 1f);
                }
                int t = v / 4 * 6;
                mi.triangles[t] = v;
                mi.triangles[t + 1] = v + 1;
                mi.triangles[t + 2] = v + 2;
                mi.triangles[t + 3] = v + 2;
                mi.triangles[t + 4] = v + 3;
                mi.triangles[t + 5] = v;
            }
            info.meshInfo = new[] { mi };
            UpdateVertexData(TMP_VertexDataUpdateFlags.All);
        }

        public void UpdateVertexData() => UpdateVertexData(TMP_VertexDataUpdateFlags.All);

        // Copies the text info's vertex data into each material's mesh.
        public virtual void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
            // flags is ignored: every mesh gets all of its channels re-uploaded, while TextMeshPro
            // uploads only the flagged ones.
            if (_textInfo?.meshInfo == null)
            {
                return;
            }
            for (int i = 0; i < _textInfo.meshInfo.Length; i++)
            {
                var mi = _textInfo.meshInfo[i];
                if (mi.mesh == null)
                {
                    continue;
                }
                UpdateGeometry(mi.mesh, i);
            }
        }

        public virtual void UpdateGeometry(Mesh mesh, int index)
        {
            var mi = _textInfo.meshInfo[index];
            mesh.vertices = mi.vertices;
            mesh.SetUVs(0, mi.uvs0);
            mesh.uv2 = mi.uvs2;
            mesh.colors32 = mi.colors32;
            mesh.SetTriangles(mi.triangles, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Empty here; TextMeshPro recomputes the padding from the material's shader properties.
        /// </summary>
        public virtual void UpdateMeshPadding()
        {
        }

        public override void SetVerticesDirty()
        {
            base.SetVerticesDirty();
            m_isLayoutDirty = true;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public OptionData(Sprite image)
            {
                this.image = image;
            }

            public OptionData(string text, Sprite image)
            {
                this.text = text;
                this.image = image;
            }

            public string text { get; set; }
            public Sprite image { get; set; }
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        private GameObject m_Dropdown;
        private int _value;

        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        public TMP_Text itemText { get; set; }
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value
        {
            get => _value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool notify)
        {
            int v = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            if (v == _value)
            {
                return;
            }
            _value = v;
            RefreshShownValue();
            if (notify)
            {
                onValueChanged.Invoke(v);
            }
        }

        public void RefreshShownValue()
        {
            if (captionText != null)
            {
                captionText.text = _value >= 0 && _value < options.Count ? options[_value].text ?? "" : "";
            }
        }

        public void AddOptions(List<OptionData> options)
        {
            this.options.AddRange(options);
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            foreach (var o in options)
            {
                this.options.Add(new OptionData(o));
            }
            RefreshShownValue();
        }

        public void AddOptions(List<Sprite> options)
        {
            foreach (var o in options)
            {
                this.options.Add(new OptionData(o));
            }
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
            RefreshShownValue();
        }

        /// <summary>
        /// Opens no list here, so no option items are built; TMP_Dropdown creates the list from the
        /// template.
        /// </summary>
        public void Show()
        {
        }

        /// <summary>
        /// Only forgets the list reference; TMP_Dropdown also destroys the open list object.
        /// </summary>
        public void Hide()
        {
            m_Dropdown = null;
        }
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Name = 5,
            EmailAddress = 6,
            Password = 7,
            Pin = 8,
            Custom = 9
        }

        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string _text = "";

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public int caretPosition { get; set; }
        public float pointSize { get; set; } = 14f;
        /// <summary>
        /// Never becomes true here, since nothing in this class takes focus.
        /// </summary>
        public bool isFocused { get; private set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get => _text;
            set => Set(value, true);
        }

        public void SetTextWithoutNotify(string input) => Set(input, false);

        /// <summary>
        /// contentType and lineType are not applied to the assigned text, while TMP_InputField
        /// filters it by them; only characterLimit trims it, so with a limit of 3, "hello" becomes
        /// "hel".
        /// </summary>
        private void Set(string input, bool notify)
        {
            input = input ?? "";
            if (characterLimit > 0 && input.Length > characterLimit)
            {
                input = input.Substring(0, characterLimit);
            }
            if (input == _text)
            {
                return;
            }
            _text = input;
            if (textComponent != null)
            {
                textComponent.text = input;
            }
            caretPosition = Math.Min(caretPosition, input.Length);
            if (notify)
            {
                onValueChanged.Invoke(input);
            }
        }
    }
}

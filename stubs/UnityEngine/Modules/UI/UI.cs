// Stand-in of uGUI (UnityEngine.UI) and its event system (UnityEngine.EventSystems), written from the mod's callers
// in src/. Graphics build their vertices through OnPopulateMesh/ModifyMesh when rebuilt; nothing is drawn.
// Button.onClick and the value events of Toggle, Slider and Scrollbar invoke their listeners.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The eventSystem argument is dropped here; Unity's BaseEventData keeps it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }

        public bool used { get; private set; }

        public void Use() => used = true;
        public void Reset() => used = false;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();
        private GameObject _selected;

        /// <summary>
        /// Registers on construction and never unregisters; Unity adds an event system to this list
        /// in OnEnable and removes it in OnDisable, so here a disabled one can still be current.
        /// </summary>
        public EventSystem()
        {
            Systems.Add(this);
        }

        // The first live event system, like Unity's: the one made first stays current.
        public static EventSystem current
        {
            get
            {
                Systems.RemoveAll(s => s == null);
                return Systems.Count > 0 ? Systems[0] : null;
            }
            set
            {
                if (value != null)
                {
                    Systems.Remove(value);
                    Systems.Insert(0, value);
                }
            }
        }

        public GameObject currentSelectedGameObject => _selected;

        /// <summary>
        /// Both overloads only store the object; Unity's version also sends deselect and select
        /// events to the old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => _selected = selected;
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) => _selected = selected;

        // No pointer exists here, so it is over nothing.
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4,
        MaxUpdateValue = 5
    }

    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> _verts = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public VertexHelper()
        {
        }

        public int currentVertCount => _verts.Count;

        public void Clear()
        {
            _verts.Clear();
            _indices.Clear();
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = _verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => _verts[i] = vertex;

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent)
        {
            _verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, normal = normal, tangent = tangent });
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            _verts.Add(v);
        }

        public void AddVert(UIVertex v) => _verts.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }

        /// <summary>
        /// Copies only positions, colours and the xy of uv0; Unity's FillMesh also writes uv1 to
        /// uv3, normals and tangents.
        /// </summary>
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            var pos = new Vector3[_verts.Count];
            var col = new Color32[_verts.Count];
            var uv = new Vector2[_verts.Count];
            for (int i = 0; i < pos.Length; i++)
            {
                pos[i] = _verts[i].position;
                col[i] = _verts[i].color;
                uv[i] = new Vector2(_verts[i].uv0.x, _verts[i].uv0.y);
            }
            mesh.vertices = pos;
            mesh.colors32 = col;
            mesh.uv = uv;
            mesh.SetTriangles(_indices.ToArray(), 0);
        }

        public void Dispose() => Clear();
    }

    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private Material _material;
        private RectTransform _rect;

        public static Material defaultGraphicMaterial { get; } = new Material(Shader.Find("UI/Default"));

        /// <summary>
        /// Setting color here does not mark the vertices dirty, while Unity's setter calls
        /// SetVerticesDirty when the colour changes.
        /// </summary>
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public bool verticesDirty { get; private set; } = true;
        public bool materialDirty { get; private set; } = true;

        public RectTransform rectTransform => _rect != null ? _rect : (_rect = GetComponent<RectTransform>());
        public Canvas canvas => GetComponentInParent<Canvas>();
        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public virtual Material material
        {
            get => _material != null ? _material : defaultGraphicMaterial;
            set
            {
                _material = value;
                SetMaterialDirty();
            }
        }

        /// <summary>
        /// Only a flag is set; Unity also registers the graphic for a canvas rebuild, whereas here
        /// vertices are rebuilt only when a caller runs Rebuild with PreRender.
        /// </summary>
        public virtual void SetVerticesDirty() => verticesDirty = true;
        public virtual void SetMaterialDirty() => materialDirty = true;

        // The canvas would call this before drawing; here a caller does, and gets the built vertices.
        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender)
            {
                return;
            }
            if (verticesDirty)
            {
                UpdateGeometry();
                verticesDirty = false;
            }
            // The material flag is cleared without applying anything, where Unity pushes material
            // and texture to the CanvasRenderer.
            materialDirty = false;
        }

        private VertexHelper _built;

        protected virtual void UpdateGeometry()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var m in GetComponents<IMeshModifier>())
            {
                // Disabled modifiers are skipped here; Unity calls every IMeshModifier and leaves
                // each BaseMeshEffect to check IsActive itself.
                if (m is Behaviour b && !b.enabled)
                {
                    continue;
                }
                m.ModifyMesh(vh);
            }
            _built = vh;
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        private Graphic _graphic;

        protected Graphic graphic => _graphic != null ? _graphic : (_graphic = GetComponent<Graphic>());

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4
        }

        public enum Origin360
        {
            Bottom = 0,
            Right = 1,
            Top = 2,
            Left = 3
        }

        /// <summary>
        /// No Image setting changes the geometry: the inherited OnPopulateMesh always builds one
        /// quad over the rect, where Unity builds sliced, tiled and filled meshes from the sprite.
        /// </summary>
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        /// <summary>
        /// Stored as given; Unity clamps fillAmount to 0 to 1.
        /// </summary>
        public float fillAmount { get; set; } = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public override Texture mainTexture => sprite != null ? sprite.texture : base.mainTexture;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        /// <summary>
        /// Never read when building vertices, whereas Unity's RawImage maps uvRect onto the quad.
        /// </summary>
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public override Texture mainTexture => texture != null ? texture : base.mainTexture;
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition
        {
            None = 0,
            ColorTint = 1,
            SpriteSwap = 2,
            Animation = 3
        }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }

        public Image image
        {
            get => targetGraphic as Image;
            set => targetGraphic = value;
        }

        // Interactable unless this or a parent CanvasGroup turns interaction off.
        public virtual bool IsInteractable()
        {
            if (!interactable)
            {
                return false;
            }
            var t = transform;
            while (t != null)
            {
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable)
                    {
                        return false;
                    }
                    if (g.enabled && g.ignoreParentGroups)
                    {
                        return true;
                    }
                }
                t = t.parent;
            }
            return true;
        }

        /// <summary>
        /// Empty here; Unity's Selectable records the hover and runs the colour, sprite or
        /// animation transition.
        /// </summary>
        public virtual void OnPointerEnter(PointerEventData eventData)
        {
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
        }

        public virtual void Select()
        {
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            Press();
        }

        private void Press()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            onClick.Invoke();
        }
    }

    public class ToggleGroup : UIBehaviour
    {
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool _isOn;

        public Graphic graphic { get; set; }
        public ToggleGroup group { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        /// <summary>
        /// Ignores group and graphic: Unity's Toggle also notifies its ToggleGroup, which may
        /// switch other toggles off, and fades the graphic.
        /// </summary>
        private void Set(bool value, bool notify)
        {
            if (_isOn == value)
            {
                return;
            }
            _isOn = value;
            if (notify)
            {
                onValueChanged.Invoke(value);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
            {
                isOn = !isOn;
            }
        }
    }

    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        public class SliderEvent : UnityEvent<float>
        {
        }

        private float _value;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        public float value
        {
            get => wholeNumbers ? Mathf.Round(_value) : _value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>
        /// Only the stored value changes; Unity's Slider also moves fillRect and handleRect to
        /// match.
        /// </summary>
        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers)
            {
                v = Mathf.Round(v);
            }
            if (_value == v)
            {
                return;
            }
            _value = v;
            if (notify)
            {
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float _value;

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        /// <summary>
        /// Stored unclamped; Unity clamps size to 0 to 1.
        /// </summary>
        public float size { get; set; } = 0.2f;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp01(value);
                if (_value == v)
                {
                    return;
                }
                _value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(float input) => _value = Mathf.Clamp01(input);
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
            AutoHideAndExpandViewport = 2
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Vector2 velocity { get; set; }

        // 0 = bottom, 1 = top: the content's position inside the room it can move in.

        public void StopMovement() => velocity = Vector2.zero;

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null)
            {
                return;
            }
            // Unity adds both axes of the flipped delta to the position and clamps under
            // MovementType.Clamped; here the horizontal delta is subtracted and movementType is
            // ignored.
            var delta = data.scrollDelta;
            delta.y *= -1f;
            var ap = content.anchoredPosition;
            if (vertical)
            {
                ap.y += delta.y * scrollSensitivity;
            }
            if (horizontal)
            {
                ap.x -= delta.x * scrollSensitivity;
            }
            content.anchoredPosition = ap;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner
        {
            UpperLeft = 0,
            UpperRight = 1,
            LowerLeft = 2,
            LowerRight = 3
        }

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing; Unity queues a layout rebuild for the rect.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1,
            ConstantPhysicalSize = 2
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2
        }

        public enum Unit
        {
            Centimeters = 0,
            Millimeters = 1,
            Inches = 2,
            Points = 3,
            Picas = 4
        }

        public ScaleMode uiScaleMode { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;
    }

    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects
        {
            None = 0,
            TwoD = 1,
            ThreeD = 2,
            All = 3
        }
    }
}

// Stand-in of UnityEngine.InputSystem (Input System package, shipped here in the UnityEngine stand-in), written from the mod's callers in src/.
// Keys and the mouse are driven by the stand-in's host (StandIn.Host.PressKey / HoldKey / SetMousePosition).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space,
        Enter,
        Tab,
        Backquote,
        Quote,
        Semicolon,
        Comma,
        Period,
        Slash,
        Backslash,
        LeftBracket,
        RightBracket,
        Minus,
        Equals,
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        Digit1,
        Digit2,
        Digit3,
        Digit4,
        Digit5,
        Digit6,
        Digit7,
        Digit8,
        Digit9,
        Digit0,
        LeftShift,
        RightShift,
        LeftAlt,
        RightAlt,
        AltGr = RightAlt,
        LeftCtrl,
        RightCtrl,
        LeftMeta,
        RightMeta,
        LeftWindows = LeftMeta,
        RightWindows = RightMeta,
        LeftApple = LeftMeta,
        RightApple = RightMeta,
        LeftCommand = LeftMeta,
        RightCommand = RightMeta,
        ContextMenu,
        Escape,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        Backspace,
        PageDown,
        PageUp,
        Home,
        End,
        Insert,
        Delete,
        CapsLock,
        NumLock,
        PrintScreen,
        ScrollLock,
        Pause,
        NumpadEnter,
        NumpadDivide,
        NumpadMultiply,
        NumpadPlus,
        NumpadMinus,
        NumpadPeriod,
        NumpadEquals,
        Numpad0,
        Numpad1,
        Numpad2,
        Numpad3,
        Numpad4,
        Numpad5,
        Numpad6,
        Numpad7,
        Numpad8,
        Numpad9,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
        OEM1,
        OEM2,
        OEM3,
        OEM4,
        OEM5,
        IMESelected
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }

        /// <summary>
        /// Only the control's own name follows the slash, so the space key gives "/space"; the
        /// package's path also names the device, as in "/Keyboard/space".
        /// </summary>
        public string path => "/" + name;
    }

    public class ButtonControl : InputControl
    {
        internal Func<int> pressFrame;
        internal Func<bool> held;
        internal Func<int> releaseFrame;

        public bool isPressed => held();
        public bool wasPressedThisFrame => pressFrame() == Time.frameCount && Time.frameCount > 0;
        public bool wasReleasedThisFrame => releaseFrame() == Time.frameCount && Time.frameCount > 0;

        public float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }

        /// <summary>
        /// This is the enum name, so Digit1 reads "Digit1"; the package gives the key's label, such
        /// as "1".
        /// </summary>
        public string displayName => keyCode.ToString();
    }

    public class Vector2Control : InputControl
    {
        internal Func<Vector2> read;

        public Vector2 ReadValue() => read();

        public Vector2 value => read();
    }

    public abstract class InputDevice
    {
        public bool enabled => true;

        public bool added => true;

        public int deviceId { get; internal set; }

        public virtual void MakeCurrent()
        {
        }
    }

    public class Keyboard : InputDevice
    {
        private static readonly Keyboard Instance = new Keyboard();
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current => InputState.keyboardPresent ? Instance : null;

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl k))
                {
                    k = new KeyControl
                    {
                        keyCode = key,
                        name = key.ToString().ToLowerInvariant(),
                        pressFrame = () => InputState.PressFrame(key),
                        held = () => InputState.IsHeld(key),
                        releaseFrame = () => InputState.ReleaseFrame(key)
                    };
                    keys[key] = k;
                }
                return k;
            }
        }

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl backquoteKey => this[Key.Backquote];

        /// <summary>
        /// releaseFrame is fixed at -1, so anyKey.wasReleasedThisFrame is never true in this stub,
        /// unlike the package; a new control is also built on every read.
        /// </summary>
        public ButtonControl anyKey => new ButtonControl
        {
            name = "anyKey",
            pressFrame = InputState.AnyPressFrame,
            held = InputState.AnyHeld,
            releaseFrame = () => -1
        };
    }

    public class Mouse : InputDevice
    {
        private static readonly Mouse Instance = new Mouse();

        public static Mouse current => InputState.mousePresent ? Instance : null;

        public Vector2Control position { get; } = new Vector2Control { name = "position", read = () => InputState.mousePosition };
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll", read = () => InputState.mouseScroll };
        /// <summary>
        /// Always zero here, while the package reports how far the mouse moved.
        /// </summary>
        public Vector2Control delta { get; } = new Vector2Control { name = "delta", read = () => Vector2.zero };

        public ButtonControl leftButton { get; } = new ButtonControl
        {
            name = "leftButton",
            pressFrame = () => InputState.PressFrame(InputState.MouseLeft),
            held = () => InputState.IsHeld(InputState.MouseLeft),
            releaseFrame = () => InputState.ReleaseFrame(InputState.MouseLeft)
        };

        public ButtonControl rightButton { get; } = new ButtonControl
        {
            name = "rightButton",
            pressFrame = () => InputState.PressFrame(InputState.MouseRight),
            held = () => InputState.IsHeld(InputState.MouseRight),
            releaseFrame = () => InputState.ReleaseFrame(InputState.MouseRight)
        };

        public ButtonControl middleButton { get; } = new ButtonControl
        {
            name = "middleButton",
            pressFrame = () => InputState.PressFrame(InputState.MouseMiddle),
            held = () => InputState.IsHeld(InputState.MouseMiddle),
            releaseFrame = () => InputState.ReleaseFrame(InputState.MouseMiddle)
        };
    }

    public enum InputActionType
    {
        Value = 0,
        Button = 1,
        PassThrough = 2
    }

    public struct InputBinding
    {
        public InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null)
        {
            this.path = path;
            this.action = action;
            this.groups = groups;
            this.processors = processors;
            this.interactions = interactions;
            this.name = name;
            overridePath = null;
        }

        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string action { get; set; }
        public string groups { get; set; }
        public string processors { get; set; }
        public string interactions { get; set; }
        public string effectivePath => !string.IsNullOrEmpty(overridePath) ? overridePath : path;

        public string ToDisplayString()
        {
            string p = effectivePath ?? string.Empty;
            int slash = p.LastIndexOf('/');
            string last = slash >= 0 ? p.Substring(slash + 1) : p;
            // Takes the text after the last slash and upper-cases its first letter, so
            // "<Keyboard>/space" gives "Space" and "<Mouse>/leftButton" gives "LeftButton"; the
            // package uses the control's display name instead.
            return last.Length > 0 ? char.ToUpperInvariant(last[0]) + last.Substring(1) : last;
        }
    }

    public sealed class InputAction
    {
        private readonly List<InputBinding> bindingList = new List<InputBinding>();
        private object value;

        /// <summary>
        /// interactions, processors and expectedControlType are ignored, so no interaction or
        /// processor ever shapes the values this action reports.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null)
            {
                bindingList.Add(new InputBinding(binding, name));
            }
        }

        public string name { get; }
        public InputActionType type { get; }
        /// <summary>
        /// Starts enabled in this stub, while an action in the package starts disabled until Enable
        /// is called.
        /// </summary>
        public bool enabled { get; private set; } = true;
        public UnityEngine.InputSystem.Utilities.ReadOnlyArray<InputBinding> bindings => new UnityEngine.InputSystem.Utilities.ReadOnlyArray<InputBinding>(bindingList.ToArray());

        public void AddBinding(string path)
        {
            bindingList.Add(new InputBinding(path, name));
        }

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            InputBinding b = bindingList[bindingIndex];
            b.overridePath = path;
            bindingList[bindingIndex] = b;
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        /// <summary>Pressed when a key or mouse button of one of its bindings is held (or the host set a value).</summary>
        public bool IsPressed()
        {
            // No read checks enabled, so a disabled action still reports presses here; the package
            // reports nothing for a disabled action.
            if (value is bool b)
            {
                return b;
            }
            foreach (InputBinding binding in bindingList)
            {
                if (InputState.TryKeyOfPath(binding.effectivePath, out Key key) && InputState.IsHeld(key))
                {
                    return true;
                }
            }
            return false;
        }

        public bool WasPressedThisFrame()
        {
            foreach (InputBinding binding in bindingList)
            {
                if (InputState.TryKeyOfPath(binding.effectivePath, out Key key) && InputState.PressFrame(key) == Time.frameCount)
                {
                    return true;
                }
            }
            return false;
        }

        public bool WasReleasedThisFrame()
        {
            foreach (InputBinding binding in bindingList)
            {
                if (InputState.TryKeyOfPath(binding.effectivePath, out Key key) && InputState.ReleaseFrame(key) == Time.frameCount)
                {
                    return true;
                }
            }
            return false;
        }

        public bool triggered => WasPressedThisFrame();

        /// <summary>
        /// Without a host value, only float is read from the bindings (1 or 0 from IsPressed), and
        /// every other type, such as a Vector2 from a composite, gives default; the package throws
        /// when the type does not match the control.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (value is TValue v)
            {
                return v;
            }
            if (typeof(TValue) == typeof(float))
            {
                return (TValue)(object)(IsPressed() ? 1f : 0f);
            }
            return default;
        }

        /// <summary>Stand-in: the host sets the value the action reads.</summary>
        internal void SetValue(object v) => value = v;

        public string GetBindingDisplayString()
        {
            List<string> parts = new List<string>();
            foreach (InputBinding b in bindingList)
            {
                parts.Add(b.ToDisplayString());
            }
            return string.Join(" | ", parts);
        }
    }

    public class InputActionAsset
    {
        private readonly List<InputAction> actions = new List<InputAction>();

        public void AddAction(InputAction action) => actions.Add(action);

        /// <summary>
        /// Only plain action names match, case-insensitively; the package also accepts "map/action"
        /// paths and action IDs.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction a in actions)
            {
                if (string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase))
                {
                    return a;
                }
            }
            if (throwIfNotFound)
            {
                throw new ArgumentException("No action '" + actionNameOrId + "' in asset");
            }
            return null;
        }

        public IEnumerator<InputAction> GetEnumerator() => actions.GetEnumerator();
    }

    public static class InputSystem
    {
        /// <summary>The project-wide actions; null unless the host supplies them.</summary>
        public static InputActionAsset actions { get; set; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] array;

        public ReadOnlyArray(TValue[] array)
        {
            this.array = array;
        }

        public int Count => array?.Length ?? 0;

        public TValue this[int index] => array[index];

        public TValue[] ToArray() => array != null ? (TValue[])array.Clone() : new TValue[0];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? new TValue[0])).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// An empty component here, while the package's module turns input actions into UI pointer and
    /// navigation events.
    /// </summary>
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}

namespace UnityEngine.StandIn
{
    using UnityEngine.InputSystem;

    internal static class InputState
    {
        internal const Key MouseLeft = (Key)1001;
        internal const Key MouseRight = (Key)1002;
        internal const Key MouseMiddle = (Key)1003;

        internal static bool keyboardPresent = true;
        internal static bool mousePresent = true;
        internal static Vector2 mousePosition;
        internal static Vector2 mouseScroll;

        private static readonly HashSet<Key> PressNext = new HashSet<Key>();
        private static readonly HashSet<Key> Held = new HashSet<Key>();
        private static readonly HashSet<Key> PressedOnce = new HashSet<Key>();
        private static readonly Dictionary<Key, int> Pressed = new Dictionary<Key, int>();
        private static readonly Dictionary<Key, int> Released = new Dictionary<Key, int>();

        private static readonly HashSet<Key> Kept = new HashSet<Key>();

        internal static void Press(Key key) => PressNext.Add(key);

        /// <summary>Held from the next frame until let go; let go, it reads released the frame after.</summary>
        internal static void Hold(Key key, bool down)
        {
            if (down)
            {
                Kept.Add(key);
                PressNext.Add(key);
            }
            else if (Kept.Remove(key))
            {
                PressedOnce.Add(key);
            }
        }

        /// <summary>Called at the start of each frame (after Time advanced).</summary>
        internal static void BeginFrame()
        {
            int frame = Time.frameCount;
            foreach (Key k in PressedOnce)
            {
                Held.Remove(k);
                Released[k] = frame;
            }
            PressedOnce.Clear();
            foreach (Key k in PressNext)
            {
                if (!Held.Contains(k))
                {
                    Pressed[k] = frame;
                    Held.Add(k);
                    if (!Kept.Contains(k))
                    {
                        PressedOnce.Add(k);
                    }
                }
            }
            PressNext.Clear();
            mouseScroll = Vector2.zero;
        }

        internal static int PressFrame(Key key) => Pressed.TryGetValue(key, out int f) ? f : -1;
        internal static int ReleaseFrame(Key key) => Released.TryGetValue(key, out int f) ? f : -1;
        internal static bool IsHeld(Key key) => Held.Contains(key);

        internal static int AnyPressFrame()
        {
            int best = -1;
            foreach (KeyValuePair<Key, int> kv in Pressed)
            {
                if ((int)kv.Key < 1000 && kv.Value > best)
                {
                    best = kv.Value;
                }
            }
            return best;
        }

        internal static bool AnyHeld()
        {
            foreach (Key k in Held)
            {
                if ((int)k < 1000)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool TryKeyOfPath(string path, out Key key)
        {
            key = Key.None;
            int button = Array.IndexOf(new[] { "<Mouse>/leftButton", "<Mouse>/rightButton", "<Mouse>/middleButton" }, path);
            if (button >= 0)
            {
                key = MouseLeft + button;
                return true;
            }
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string name = path.Substring("<Keyboard>/".Length);
            if (name.Length == 1 && char.IsDigit(name[0]))
            {
                name = "Digit" + name;
            }
            if (string.Equals(name, "ctrl", StringComparison.OrdinalIgnoreCase))
            {
                name = "LeftCtrl";
            }
            return Enum.TryParse(name, true, out key) && key != Key.None;
        }

    }
}

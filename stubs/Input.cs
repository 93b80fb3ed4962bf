// Stand-in for Unity's Input System (not the real package): keyboard, mouse, controls, actions and
// bindings, driven by the host program instead of hardware.
//
// Host driving:
//   Keyboard.current.Press(Key.H); ... Keyboard.current.Release(Key.H);   (or Keyboard.current[Key.H].Press())
//   Mouse.current.leftButton.Press(); Mouse.current.Move(new Vector2(5, 0)); Mouse.current.Scroll(v)
//   action.SetValue(new Vector2(0, 1)); action.ClearValue();   // override what an InputAction reads
// Timing: a press/release/move is stamped with UnityEngine.Time.frameCount at the moment it happens;
// wasPressedThisFrame / a non-zero mouse delta hold while Time.frameCount still
// equals that stamp. So press between frames *after* the frame counter has moved to the frame that
// should see it (or from inside that frame). Keyboard.current / Mouse.current exist by default and
// may be set to null (no device) or to new instances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>Read-only view of (part of) an array.</summary>
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;
        readonly int start, length;

        public ReadOnlyArray(TValue[] array) { this.array = array; start = 0; length = array?.Length ?? 0; }
        public ReadOnlyArray(TValue[] array, int index, int length) { this.array = array; start = index; this.length = length; }

        public int Count => length;
        public TValue this[int index]
        {
            get
            {
                if (index < 0 || index >= length) throw new ArgumentOutOfRangeException(nameof(index));
                return array[start + index];
            }
        }

        public Enumerator GetEnumerator() => new Enumerator(array, start, length);
        IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);

        public struct Enumerator : IEnumerator<TValue>
        {
            readonly TValue[] array;
            readonly int start, end;
            int index;
            internal Enumerator(TValue[] array, int start, int length) { this.array = array; this.start = start; end = start + length; index = start - 1; }
            public bool MoveNext() => ++index < end;
            public void Reset() => index = start - 1;
            public TValue Current => array[index];
            object IEnumerator.Current => Current;
            public void Dispose() { }
        }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>Keyboard keys, numbered as in the real Input System (A = 15, F1 = 94, OEM1 = 106); the alias names (AltGr, LeftWindows, ...) are left out so that every value has one name.</summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
        IMESelected,
    }

    public enum InputActionType { Value, Button, PassThrough }

    /// <summary>A device: a named set of controls.</summary>
    public abstract class InputDevice : InputControl
    {
        readonly List<InputControl> all = new List<InputControl>();
        /// <summary>
        /// Only ButtonControl.Press sets this here; releases, mouse moves and scrolls leave it
        /// unchanged, while a real device takes a new time from every state update.
        /// </summary>
        public double lastUpdateTime { get; internal set; }
        protected InputDevice(string name) : base(name, null) { }
        public override object ReadValueAsObject() => null;
        internal T Add<T>(T control) where T : InputControl { all.Add(control); return control; }

        /// <summary>Finds a control by its path under the device, e.g. "space", "leftButton", "delta/x".</summary>
        public InputControl TryGetChildControl(string path)
        {
            // Only the first segment is matched, by name or alias, ignoring case; a second one
            // only picks x or y of a Vector2Control, and other extra segments are ignored, so
            // "leftButton/foo" gives the left button where the real lookup gives null.
            string[] parts = path.Split('/');
            InputControl found = all.FirstOrDefault(c => string.Equals(c.name, parts[0], StringComparison.OrdinalIgnoreCase) ||
                                                        c.aliases.Any(a => string.Equals(a, parts[0], StringComparison.OrdinalIgnoreCase)));
            if (found is Vector2Control vector && parts.Length > 1)
                return string.Equals(parts[1], "x", StringComparison.OrdinalIgnoreCase) ? vector.x :
                       string.Equals(parts[1], "y", StringComparison.OrdinalIgnoreCase) ? vector.y : null;
            return found;
        }
    }

    public class Keyboard : InputDevice
    {
        static Keyboard currentKeyboard = new Keyboard();
        readonly KeyControl[] keys;

        /// <summary>The keyboard in use; the default one exists from the start, null means no keyboard.</summary>
        public static Keyboard current { get => currentKeyboard; set => currentKeyboard = value; }

        public Keyboard() : base("Keyboard")
        {
            keys = new KeyControl[(int)Key.IMESelected + 1];
            foreach (Key key in Enum.GetValues(typeof(Key)))
                if (key != Key.None && keys[(int)key] == null) keys[(int)key] = Add(new KeyControl(this, key));
            anyKey = Add(new AnyKeyControl(this));
        }

        public KeyControl this[Key key]
        {
            get
            {
                if (key <= Key.None || (int)key >= keys.Length) throw new ArgumentOutOfRangeException(nameof(key));
                return keys[(int)key];
            }
        }

        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(keys, 1, keys.Length - 1);
        public AnyKeyControl anyKey { get; }

        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];

        /// <summary>Text typed this frame, in order (host: Type("...")).</summary>
        public event Action<char> onTextInput;

        // Host driving.
        public void Press(Key key) => this[key].Press();
        public void Release(Key key) => this[key].Release();
        /// <summary>
        /// Each char reaches onTextInput at once, inside this call, rather than during an input
        /// update as on a real keyboard.
        /// </summary>
        public void Type(string text) { foreach (char c in text ?? "") onTextInput?.Invoke(c); }
    }

    public class Mouse : InputDevice
    {
        static Mouse currentMouse = new Mouse();

        /// <summary>The mouse in use; the default one exists from the start, null means no mouse.</summary>
        public static Mouse current { get => currentMouse; set => currentMouse = value; }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        /// <summary>Movement during the current frame (zero in later frames).</summary>
        public Vector2Control delta { get; }
        /// <summary>Scroll during the current frame (zero in later frames).</summary>
        public Vector2Control scroll { get; }
        public Vector2Control position { get; }

        public Mouse() : base("Mouse")
        {
            leftButton = Add(new ButtonControl(this, "leftButton", "Left Button", "LMB"));
            rightButton = Add(new ButtonControl(this, "rightButton", "Right Button", "RMB"));
            middleButton = Add(new ButtonControl(this, "middleButton", "Middle Button", "MMB"));
            forwardButton = Add(new ButtonControl(this, "forwardButton", "Forward", "Forward"));
            backButton = Add(new ButtonControl(this, "backButton", "Back", "Back"));
            delta = Add(new Vector2Control(this, "delta", "Delta", perFrame: true));
            scroll = Add(new Vector2Control(this, "scroll", "Scroll", perFrame: true));
            position = Add(new Vector2Control(this, "position", "Position", perFrame: false));
        }

        // Host driving.
        /// <summary>Moves by amount: adds to this frame's delta and to position.</summary>
        public void Move(Vector2 amount) { delta.Add(amount); position.Set(position.ReadValue() + amount); }
        public void Scroll(Vector2 amount) => scroll.Add(amount);
    }

    /// <summary>Human-readable names for control paths such as "&lt;Keyboard&gt;/e".</summary>
    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 1 << 1, UseShortNames = 1 << 2 }

        /// <summary>"&lt;Keyboard&gt;/e" gives "E [Keyboard]" (with OmitDevice: "E"); UseShortNames gives e.g. "LMB" for the left mouse button.</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None,
            InputControl control = null)
        {
            // The control argument is unused: names come from the current Keyboard or Mouse when
            // the path resolves there, else from Humanize of the path text, not from control
            // layouts as in the real method.
            if (string.IsNullOrEmpty(path)) return string.Empty;
            Split(path, out string device, out string rest);
            InputControl resolved = Resolve(path);
            string name = resolved != null
                ? (options & HumanReadableStringOptions.UseShortNames) != 0 && resolved.shortDisplayName != null ? resolved.shortDisplayName : resolved.displayName
                : Humanize(rest);
            if (string.IsNullOrEmpty(device) || (options & HumanReadableStringOptions.OmitDevice) != 0) return name;
            return name + " [" + device + "]";
        }

        internal static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            Split(path, out string device, out string rest);
            // Only Keyboard, Mouse and Pointer paths resolve, and only to the current devices;
            // other devices, usage paths and a null current device give null, so such bindings
            // read nothing, unlike real ones, which resolve against every matching device.
            InputDevice target = string.Equals(device, "Keyboard", StringComparison.OrdinalIgnoreCase) ? Keyboard.current :
                                 string.Equals(device, "Mouse", StringComparison.OrdinalIgnoreCase) || string.Equals(device, "Pointer", StringComparison.OrdinalIgnoreCase) ? Mouse.current : null;
            return target?.TryGetChildControl(rest);
        }

        static void Split(string path, out string device, out string rest)
        {
            device = null; rest = path;
            if (path.StartsWith("<"))
            {
                int close = path.IndexOf('>');
                if (close > 0)
                {
                    device = path.Substring(1, close - 1);
                    rest = path.Substring(close + 1).TrimStart('/');
                }
            }
            else if (path.StartsWith("/"))
            {
                int slash = path.IndexOf('/', 1);
                device = slash > 0 ? path.Substring(1, slash - 1) : path.Substring(1);
                rest = slash > 0 ? path.Substring(slash + 1) : "";
            }
        }

        internal static string Humanize(string name)
        {
            if (string.IsNullOrEmpty(name)) return name ?? "";
            var builder = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i == 0) builder.Append(char.ToUpperInvariant(c));
                else if (c == '/') builder.Append('/');
                else if (char.IsUpper(c) || (char.IsDigit(c) && !char.IsDigit(name[i - 1]))) builder.Append(' ').Append(c);
                else builder.Append(c);
            }
            return builder.ToString();
        }
    }

    /// <summary>A binding of an action to a control path (or a composite / a part of one).</summary>
    public struct InputBinding : IEquatable<InputBinding>
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;

        public InputBinding(string path, string action = null, string groups = null, string processors = null,
            string interactions = null, string name = null)
        {
            this.path = path; this.action = action; this.groups = groups; this.processors = processors;
            this.interactions = interactions; this.name = name; overridePath = null; isComposite = false; isPartOfComposite = false;
        }

        public bool Equals(InputBinding other) => path == other.path && overridePath == other.overridePath && name == other.name && action == other.action && isComposite == other.isComposite && isPartOfComposite == other.isPartOfComposite;
        public override bool Equals(object obj) => obj is InputBinding other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(path, overridePath, name, action);
        public override string ToString() => (action != null ? action + ":" : "") + effectivePath;
    }

    /// <summary>
    /// An action reading its bindings: plain control paths ("&lt;Keyboard&gt;/e", "&lt;Mouse&gt;/delta") and
    /// "2DVector"/"Dpad" composites (parts up/down/left/right). ReadValue returns the host override
    /// (SetValue) if any, else the strongest bound control.
    /// </summary>
    public class InputAction
    {
        readonly List<InputBinding> bindingList = new List<InputBinding>();
        object overrideValue;
        int overridePressFrame = -1;

        public string name { get; }
        public InputActionType type { get; }
        public ReadOnlyArray<InputBinding> bindings => bindingList.ToArray();

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name; this.type = type;
            // expectedControlType is ignored, and interactions and processors are stored on the
            // binding but never applied when reading, which a real action does.
            if (binding != null) bindingList.Add(new InputBinding(binding, name, null, processors, interactions));
        }

        // ---- reading ----

        public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(ReadValueAsObject());

        public object ReadValueAsObject()
        {
            if (overrideValue != null) return overrideValue;
            object best = null;
            float bestMagnitude = -1f;
            for (int i = 0; i < bindingList.Count; i++)
            {
                InputBinding binding = bindingList[i];
                if (binding.isPartOfComposite) continue;
                object value = binding.isComposite ? CompositeValue(i) : InputControlPath.Resolve(binding.effectivePath)?.ReadValueAsObject();
                float magnitude = Magnitude(value);
                if (value != null && magnitude > bestMagnitude) { best = value; bestMagnitude = magnitude; }
            }
            return best;
        }

        /// <summary>
        /// Here a non-Button action counts as pressed at any non-zero magnitude, so a mouse delta
        /// of (0.2, 0) presses it, while a real action waits for the press point, 0.5 by default;
        /// an override needs more than 0.5.
        /// </summary>
        public bool IsPressed() => overrideValue != null ? Magnitude(overrideValue) > 0.5f : Buttons().Any(b => b.isPressed) || (type != InputActionType.Button && Magnitude(ReadValueAsObject()) > 0f);
        /// <summary>
        /// The override stamp is set at any non-zero magnitude, so SetValue(0.3f) makes this true
        /// while IsPressed stays false; a real action judges both by its press point.
        /// </summary>
        public bool WasPressedThisFrame() => overridePressFrame == Time.frameCount || Buttons().Any(b => b.wasPressedThisFrame);

        IEnumerable<ButtonControl> Buttons() =>
            bindingList.Where(b => !b.isComposite).Select(b => InputControlPath.Resolve(b.effectivePath)).OfType<ButtonControl>();

        object CompositeValue(int index)
        {
            var value = Vector2.zero;
            bool any = false;
            for (int i = index + 1; i < bindingList.Count && bindingList[i].isPartOfComposite; i++)
            {
                if (InputControlPath.Resolve(bindingList[i].effectivePath) is not ButtonControl button) continue;
                any = true;
                if (!button.isPressed) continue;
                switch (bindingList[i].name?.ToLowerInvariant())
                {
                    case "up": value.y += 1; break;
                    case "down": value.y -= 1; break;
                    case "left": value.x -= 1; break;
                    case "right": value.x += 1; break;
                    case "positive": value.x += 1; break;
                    case "negative": value.x -= 1; break;
                }
            }
            if (!any) return null;
            // Composite parameters are not read, and a path carrying any, such as
            // "1DAxis(whichSideWins=1)", misses the float case: with only its negative part
            // pressed it returns (-1, 0), which ReadValue<float> turns into 1. A 2DVector with W
            // and D held gives about (0.71, 0.71) whatever its mode.
            string composite = bindingList[index].path?.ToLowerInvariant();
            if (composite == "1daxis" || composite == "axis") return value.x;
            return value.sqrMagnitude > 1f ? value.normalized : value;
        }

        static float Magnitude(object value) => value switch
        {
            null => 0f,
            float f => Math.Abs(f),
            bool b => b ? 1f : 0f,
            Vector2 v => v.magnitude,
            _ => 1f,
        };

        internal static TValue Convert<TValue>(object value) where TValue : struct
        {
            if (value == null) return default;
            if (value is TValue same) return same;
            // A real action throws when the asked type differs from the control's; these pairs
            // convert instead: a float above 0.5 reads as true, and a Vector2 reads as its length,
            // so (0.6, 0.8) gives 1.
            object result = value switch
            {
                float f when typeof(TValue) == typeof(bool) => f > 0.5f,
                float f when typeof(TValue) == typeof(Vector2) => new Vector2(f, 0),
                bool b when typeof(TValue) == typeof(float) => b ? 1f : 0f,
                Vector2 v when typeof(TValue) == typeof(float) => v.magnitude,
                _ => null,
            };
            if (result == null) throw new InvalidOperationException($"Cannot read value of type {typeof(TValue).Name} from a {value.GetType().Name}");
            return (TValue)result;
        }

        // ---- host driving ----

        /// <summary>Overrides what the action reads (e.g. a Vector2 for Move, 1f/true for a button).</summary>
        public void SetValue(object value)
        {
            bool was = overrideValue != null && Magnitude(overrideValue) > 0f;
            overrideValue = value;
            bool now = value != null && Magnitude(value) > 0f;
            if (!was && now) overridePressFrame = Time.frameCount;
        }

        public void ClearValue() => SetValue(null);

        public override string ToString() => name;

        /// <summary>What a callback receives.</summary>
        public struct CallbackContext
        {
            /// <summary>
            /// Only the control is carried, and no action here raises started, performed or
            /// canceled callbacks to pass one.
            /// </summary>
            public CallbackContext(InputControl control) { this.control = control; }
            public InputControl control { get; }
        }
    }

    /// <summary>Base of every control: names plus a boxed value.</summary>
    public abstract class InputControl
    {
        internal string[] aliases = Array.Empty<string>();

        public string name { get; }
        public string displayName { get; protected set; }
        public string shortDisplayName { get; protected set; }
        public InputDevice device { get; }
        public InputControl parent { get; }
        public string path => device == null || device == this ? "/" + name : "/" + device.name + "/" + (parent != null && parent != device ? parent.name + "/" : "") + name;
        public string layout => GetType().Name.Replace("Control", "");

        protected InputControl(string name, InputDevice device, InputControl parent = null)
        {
            this.name = name; this.device = device; this.parent = parent ?? device;
            displayName = InputControlPath.Humanize(name);
        }

        public abstract object ReadValueAsObject();
        public override string ToString() => layout + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(string name, InputDevice device, InputControl parent = null) : base(name, device, parent) { }
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        readonly Func<float> source;
        internal AxisControl(string name, InputDevice device, InputControl parent, Func<float> source) : base(name, device, parent) { this.source = source; }
        protected AxisControl(string name, InputDevice device) : base(name, device) { }
        public override float ReadValue() => source != null ? source() : 0f;
    }

    /// <summary>A button; the host presses and releases it, stamped with Time.frameCount.</summary>
    public class ButtonControl : AxisControl
    {
        bool down;
        int pressFrame = -1;

        public bool isPressed => down;
        /// <summary>Pressed during the current Time.frameCount.</summary>
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;

        public ButtonControl(InputDevice device, string name, string displayName = null, string shortDisplayName = null) : base(name, device)
        {
            if (displayName != null) this.displayName = displayName;
            this.shortDisplayName = shortDisplayName;
        }

        public override float ReadValue() => down ? 1f : 0f;

        /// <summary>Host: press (no effect if already down).</summary>
        public void Press()
        {
            if (down) return;
            down = true; pressFrame = Time.frameCount;
            if (device != null) device.lastUpdateTime = Time.realtimeSinceStartupAsDouble;
            OnChanged(true);
        }

        /// <summary>Host: release (no effect if already up).</summary>
        public void Release()
        {
            if (!down) return;
            down = false;
            OnChanged(false);
        }

        internal virtual void OnChanged(bool pressed) { }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }

        public KeyControl(Keyboard keyboard, Key key) : base(keyboard, ControlName(key), DisplayName(key))
        {
            keyCode = key;
            string enumName = key.ToString();
            if (!string.Equals(enumName, name, StringComparison.OrdinalIgnoreCase)) aliases = new[] { enumName };
        }

        internal override void OnChanged(bool pressed)
        {
            if (device is Keyboard keyboard) keyboard.anyKey.Refresh();
        }

        /// <summary>Control names as in paths: "a", "space", "1" for Digit1, "leftShift", "numpad1", "f5".</summary>
        static string ControlName(Key key)
        {
            string text = key.ToString();
            if (text.StartsWith("Digit")) return text.Substring(5);
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// These names are fixed, not taken from the keyboard layout as on a real keyboard, and
        /// Humanize sets a digit off from a letter, so F10 shows as "F 10" where the real key reads
        /// "F10".
        /// </summary>
        static string DisplayName(Key key)
        {
            string text = key.ToString();
            if (text.StartsWith("Digit")) return text.Substring(5);
            return key switch
            {
                Key.LeftCtrl => "Left Control", Key.RightCtrl => "Right Control", Key.Backquote => "`", Key.Quote => "'",
                Key.Semicolon => ";", Key.Comma => ",", Key.Period => ".", Key.Slash => "/", Key.Backslash => "\\",
                Key.LeftBracket => "[", Key.RightBracket => "]", Key.Minus => "-", Key.Equals => "=",
                _ => InputControlPath.Humanize(text),
            };
        }
    }

    /// <summary>Pressed while any key is down.</summary>
    public class AnyKeyControl : ButtonControl
    {
        public AnyKeyControl(Keyboard keyboard) : base(keyboard, "anyKey", "Any Key") { }

        internal void Refresh()
        {
            bool any = ((Keyboard)device).allKeys.Any(k => k.isPressed);
            if (any && !isPressed) Press(); else if (!any && isPressed) Release();
        }
    }

    /// <summary>
    /// Two axes. A perFrame control (mouse delta/scroll) reads its accumulated value only during the
    /// Time.frameCount in which it was changed, and zero afterwards.
    /// </summary>
    public class Vector2Control : InputControl<Vector2>
    {
        readonly bool perFrame;
        Vector2 current;
        int frame = -1;

        public AxisControl x { get; }
        public AxisControl y { get; }

        public Vector2Control(InputDevice device, string name, string displayName = null, bool perFrame = false) : base(name, device)
        {
            this.perFrame = perFrame;
            if (displayName != null) this.displayName = displayName;
            x = new AxisControl("x", device, this, () => ReadValue().x);
            y = new AxisControl("y", device, this, () => ReadValue().y);
        }

        public override Vector2 ReadValue() => !perFrame || frame == Time.frameCount ? current : Vector2.zero;

        /// <summary>Host: sets the value (for a perFrame control, this frame's value).</summary>
        public void Set(Vector2 value)
        {
            current = value; frame = Time.frameCount;
        }

        /// <summary>Host: adds to the value (a perFrame control starts from zero in a new frame).</summary>
        public void Add(Vector2 amount) => Set(ReadValue() + amount);
    }
}

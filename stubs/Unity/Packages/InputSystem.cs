// Stand-in for the Input System package (UnityEngine.InputSystem): devices and controls whose state the host sets through InputDriver.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9,
        Backslash = 10, LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14,
        A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27, N = 28,
        O = 29, P = 30, Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40,
        Digit1 = 41, Digit2 = 42, Digit3 = 43, Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47, Digit8 = 48, Digit9 = 49, Digit0 = 50,
        LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, AltGr = RightAlt, LeftCtrl = 55, RightCtrl = 56,
        LeftMeta = 57, RightMeta = 58, LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta,
        LeftCommand = LeftMeta, RightCommand = RightMeta, ContextMenu = 59, Escape = 60,
        LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64, Backspace = 65, PageDown = 66, PageUp = 67, Home = 68, End = 69,
        Insert = 70, Delete = 71, CapsLock = 72, NumLock = 73, PrintScreen = 74, ScrollLock = 75, Pause = 76,
        NumpadEnter = 77, NumpadDivide = 78, NumpadMultiply = 79, NumpadPlus = 80, NumpadMinus = 81, NumpadPeriod = 82, NumpadEquals = 83,
        Numpad0 = 84, Numpad1 = 85, Numpad2 = 86, Numpad3 = 87, Numpad4 = 88, Numpad5 = 89, Numpad6 = 90, Numpad7 = 91, Numpad8 = 92, Numpad9 = 93,
        F1 = 94, F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103, F11 = 104, F12 = 105,
        OEM1 = 106, OEM2 = 107, OEM3 = 108, OEM4 = 109, OEM5 = 110
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public abstract object ReadValueAsObject();
        /// <summary>Child control by name ("leftButton", "x", "escape"...), case-insensitive; null if none.</summary>
        internal virtual InputControl Child(string childName) => null;
        public override string ToString() => GetType().Name + ":" + name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        internal readonly Dictionary<string, InputControl> m_Controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        protected InputDevice() { name = GetType().Name; device = this; }

        internal T Add<T>(T control, string controlName) where T : InputControl
        {
            control.name = controlName; control.device = this;
            m_Controls[controlName] = control;
            if (control is Vector2Control v) { v.x.device = v.y.device = this; }
            return control;
        }

        public override object ReadValueAsObject() => null;
        internal override InputControl Child(string childName) => m_Controls.TryGetValue(childName, out InputControl c) ? c : null;
        public virtual void MakeCurrent() { }

        /// <summary>Clears the one-frame flags and values (called at the end of every frame).</summary>
        internal virtual void EndFrame()
        {
            foreach (InputControl c in m_Controls.Values)
                switch (c)
                {
                    case ButtonControl b: b.EndFrame(); break;
                    case Vector2Control v: v.EndFrame(); break;
                }
        }
    }

    public class Keyboard : InputDevice
    {
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        static Keyboard s_Current;
        /// <summary>
        /// Reading current first syncs with the host. After an EngineLoop.Reset this builds a fresh
        /// Keyboard, so controls taken from the earlier device stop changing, which Unity's devices
        /// never do.
        /// </summary>
        public static Keyboard current { get { InputDriver.Sync(); return s_Current; } private set => s_Current = value; }

        public Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None || m_Keys.ContainsKey(k)) continue;
                string n = k >= Key.Digit1 && k <= Key.Digit0 ? ((int)k - (int)Key.Digit1 + 1) % 10 + "" : char.ToLowerInvariant(k.ToString()[0]) + k.ToString().Substring(1);
                m_Keys[k] = Add(new KeyControl(k), n);
            }
            anyKey = Add(new AnyKeyControl(this), "anyKey");
        }

        public KeyControl this[Key key] => m_Keys.TryGetValue(key, out KeyControl c) ? c : throw new ArgumentOutOfRangeException(nameof(key));
        internal IEnumerable<KeyControl> AllKeys => m_Keys.Values;

        public AnyKeyControl anyKey { get; }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];

        internal override InputControl Child(string childName)
        {
            InputControl c = base.Child(childName);
            if (c == null && Enum.TryParse(childName, true, out Key k) && m_Keys.TryGetValue(k, out KeyControl kc)) c = kc;
            return c;
        }

        public override void MakeCurrent() => current = this;
    }

    public class Pointer : InputDevice
    {
        static Pointer s_Current;
        public static Pointer current { get { InputDriver.Sync(); return s_Current; } internal set => s_Current = value; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }

        public Pointer()
        {
            position = Add(new Vector2Control(), "position");
            delta = Add(new Vector2Control { m_OneFrame = true }, "delta");
        }

        public override void MakeCurrent() => current = this;
    }

    public class Mouse : Pointer
    {
        static Mouse s_Current;
        public static new Mouse current { get { InputDriver.Sync(); return s_Current; } private set => s_Current = value; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        public Mouse()
        {
            scroll = Add(new Vector2Control { m_OneFrame = true }, "scroll");
            leftButton = Add(new ButtonControl(), "leftButton");
            rightButton = Add(new ButtonControl(), "rightButton");
            middleButton = Add(new ButtonControl(), "middleButton");
        }

        public override void MakeCurrent() { base.MakeCurrent(); current = this; }
    }

    /// <summary>No touchscreen is connected in the stand-in: current is always null.</summary>
    public class Touchscreen : Pointer
    {
        public static new Touchscreen current => null;
        public TouchControl primaryTouch { get; }
    }

    /// <summary>No gamepad is connected in the stand-in: current is always null.</summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad current => null;
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl startButton { get; }
    }

    /// <summary>The device list: a Keyboard and a Mouse.</summary>
    public static class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();

        /// <summary>Back to the start state: a fresh Keyboard and Mouse, nothing else.</summary>
        internal static void ResetDevices()
        {
            s_Devices.Clear();
            var k = new Keyboard(); s_Devices.Add(k); k.MakeCurrent();
            var m = new Mouse(); s_Devices.Add(m); m.MakeCurrent();
            m.position.m_Value = new Vector2(-1f, -1f); // off-screen until the host moves it
        }

        internal static void EndFrame() { foreach (InputDevice d in s_Devices) d.EndFrame(); }

        internal static InputDevice FindDevice(string layout)
        {
            InputDriver.Sync();
            // Only the Keyboard, Mouse and Pointer layouts resolve. Other layouts such as Gamepad
            // or Touchscreen give null, so bindings to them read nothing.
            switch (layout.ToLowerInvariant())
            {
                case "keyboard": return Keyboard.current;
                case "mouse": return Mouse.current;
                case "pointer": return Pointer.current;
                default: return null;
            }
        }

        static bool s_Initialized;
        internal static void EnsureInitialized() { if (!s_Initialized) { s_Initialized = true; ResetDevices(); } }
    }

    /// <summary>
    /// Stand-in-only API (not Unity's) for the host and the tests: sets device state. A press lasts one
    /// frame: wasPressedThisFrame is true during the next EngineLoop.Frame, and the control is released
    /// (wasReleasedThisFrame) in the frame after. Holds stay until released. Mouse delta and scroll last
    /// one frame. The one-frame flags clear at EngineLoop.FrameEnded; EngineLoop.Reset resets all devices.
    /// </summary>
    public static class InputDriver
    {
        static int s_LastFrame;
        static bool s_PointerPlaced;
        static readonly HashSet<ButtonControl> s_ReleaseAfterFrame = new HashSet<ButtonControl>();

        /// <summary>Presses <paramref name="key"/> for one frame.</summary>
        public static void Press(Key key) => Press(Keyboard.current[key]);
        /// <summary>Holds <paramref name="key"/> down (true) or releases it (false).</summary>
        public static void Hold(Key key, bool down) => Hold(Keyboard.current[key], down);
        /// <summary>Clicks a mouse button (0 left, 1 right, 2 middle) for one frame.</summary>
        public static void PressMouse(int button) => Press(MouseButton(button));
        public static void HoldMouse(int button, bool down) => Hold(MouseButton(button), down);

        /// <summary>Moves the pointer to screen pixels <paramref name="pos"/>; delta holds the move for one frame.</summary>
        public static void SetMousePosition(Vector2 pos)
        {
            Sync();
            Mouse m = Mouse.current;
            if (s_PointerPlaced) m.delta.m_Value += pos - m.position.m_Value;
            m.position.m_Value = pos;
            s_PointerPlaced = true;
        }
        /// <summary>Scrolls the wheel by <paramref name="y"/> for one frame.</summary>
        public static void Scroll(float y) { Sync(); Mouse.current.scroll.m_Value += new Vector2(0f, y); }

        /// <summary>Presses a button control for one frame.</summary>
        public static void Press(ButtonControl button)
        {
            Sync();
            if (button.m_Down) return;
            button.m_Down = true; button.m_PressedFlag = true;
            s_ReleaseAfterFrame.Add(button);
        }
        public static void Hold(ButtonControl button, bool down)
        {
            Sync();
            s_ReleaseAfterFrame.Remove(button);
            if (button.m_Down == down) return;
            button.m_Down = down;
            if (down) button.m_PressedFlag = true; else button.m_ReleasedFlag = true;
        }

        /// <summary>Releases everything: a fresh Keyboard and Mouse.</summary>
        public static void Reset() { s_ReleaseAfterFrame.Clear(); s_PointerPlaced = false; InputSystem.ResetDevices(); s_LastFrame = Time.frameCount; Hook(); }

        static ButtonControl MouseButton(int button)
        {
            Sync();
            switch (button)
            {
                case 0: return Mouse.current.leftButton;
                case 1: return Mouse.current.rightButton;
                case 2: return Mouse.current.middleButton;
                default: throw new ArgumentOutOfRangeException(nameof(button));
            }
        }

        /// <summary>Detects an EngineLoop.Reset (the frame count went back) and keeps the end-of-frame hook subscribed.</summary>
        internal static void Sync()
        {
            InputSystem.EnsureInitialized();
            if (Time.frameCount < s_LastFrame) Reset();
            else Hook();
        }

        static void Hook()
        {
            EngineLoop.FrameEnded -= OnFrameEnded;
            EngineLoop.FrameEnded += OnFrameEnded;
        }

        static void OnFrameEnded()
        {
            s_LastFrame = Time.frameCount;
            InputSystem.EndFrame();
            foreach (ButtonControl b in s_ReleaseAfterFrame) { b.m_Down = false; b.m_ReleasedFlag = true; }
            s_ReleaseAfterFrame.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal Func<float> m_Read;
        public override float ReadValue() => m_Read != null ? m_Read() : 0f;
    }

    public class ButtonControl : AxisControl
    {
        internal bool m_Down, m_PressedFlag, m_ReleasedFlag;

        public virtual bool isPressed => m_Down;
        public virtual bool wasPressedThisFrame => m_PressedFlag;
        public virtual bool wasReleasedThisFrame => m_ReleasedFlag;
        public override float ReadValue() => isPressed ? 1f : 0f;
        internal void EndFrame() { m_PressedFlag = false; m_ReleasedFlag = false; }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) { keyCode = key; }
    }

    public class AnyKeyControl : ButtonControl
    {
        readonly Keyboard m_Keyboard;
        internal AnyKeyControl(Keyboard keyboard) { m_Keyboard = keyboard; }
        bool Any(Func<KeyControl, bool> f) { foreach (KeyControl k in m_Keyboard.AllKeys) if (f(k)) return true; return false; }
        public override bool isPressed => Any(k => k.isPressed);
        public override bool wasPressedThisFrame => Any(k => k.wasPressedThisFrame);
        public override bool wasReleasedThisFrame => Any(k => k.wasReleasedThisFrame) && !isPressed;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 m_Value;
        internal bool m_OneFrame;

        public AxisControl x { get; }
        public AxisControl y { get; }

        public Vector2Control()
        {
            x = new AxisControl { name = "x", m_Read = () => m_Value.x };
            y = new AxisControl { name = "y", m_Read = () => m_Value.y };
        }

        public override Vector2 ReadValue() => m_Value;
        internal override InputControl Child(string childName) =>
            string.Equals(childName, "x", StringComparison.OrdinalIgnoreCase) ? x : string.Equals(childName, "y", StringComparison.OrdinalIgnoreCase) ? y : null;
        internal void EndFrame() { if (m_OneFrame) m_Value = Vector2.zero; }
    }

    public class TouchControl
    {
        public ButtonControl press { get; }
    }
}

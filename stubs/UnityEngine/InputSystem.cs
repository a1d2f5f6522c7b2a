// Stand-in for Unity's Input System (and the legacy UnityEngine.Input names the game refers to):
// devices, controls, state events and the input update, written from the game's calls.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine
{
    /// <summary>
    /// Empty in this stub. Unity's legacy Input class reads keys, axes, mouse buttons and touches.
    /// </summary>
    public static class Input
    {
    }

    /// <summary>
    /// This stub has only None. Unity's KeyCode lists every keyboard key, mouse button and joystick
    /// button.
    /// </summary>
    public enum KeyCode
    {
        None = 0
    }
}

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static readonly Dictionary<string, Type> s_Layouts = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        static readonly List<(InputDevice device, object state, double time)> s_Queue = new List<(InputDevice, object, double)>();
        static int s_NextDeviceId = 1;
        // Counts input updates; a button press or release belongs to the update in which its event was applied.
        internal static int s_UpdateCount;

        public static event Action onBeforeUpdate;
        public static event Action onAfterUpdate;
        public static InputSettings settings { get; } = new InputSettings();

        // A desktop player starts with a keyboard and a mouse. Device classes call Start before their
        // .current is read, so these exist from the first frame.
        internal static void Start() { }

        static InputSystem()
        {
            s_Layouts["Keyboard"] = typeof(Keyboard);
            s_Layouts["Mouse"] = typeof(Mouse);
            s_Layouts["Gamepad"] = typeof(Gamepad);
            s_Layouts["Touchscreen"] = typeof(Touchscreen);
            s_Layouts["Pen"] = typeof(Pen);
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }

        public static void RegisterLayout<T>(string name = null) where T : InputDevice
        {
            s_Layouts[name ?? typeof(T).Name] = typeof(T);
        }

        internal static string LayoutOf(Type type)
        {
            foreach (var pair in s_Layouts) if (pair.Value == type) return pair.Key;
            return type.Name;
        }

        internal static Type LayoutType(string layout)
        {
            Type type;
            return s_Layouts.TryGetValue(layout, out type) ? type : null;
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            return (TDevice)AddDevice(LayoutOf(typeof(TDevice)), name);
        }

        public static InputDevice AddDevice(string layout, string name = null)
        {
            var type = LayoutType(layout);
            if (type == null) throw new ArgumentException("Cannot find layout '" + layout + "'", nameof(layout));
            var device = (InputDevice)Activator.CreateInstance(type, true);
            device.m_Layout = LayoutOf(type);
            device.m_Name = UniqueName(name ?? device.m_Layout);
            device.m_DeviceId = s_NextDeviceId++;
            AddDevice(device);
            return device;
        }

        static string UniqueName(string name)
        {
            string result = name;
            for (int i = 1; s_Devices.Exists(d => string.Equals(d.m_Name, result, StringComparison.OrdinalIgnoreCase)); i++) result = name + i;
            return result;
        }

        public static void AddDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (device.added) return;
            s_Devices.Add(device);
            device.m_Added = true;
            device.OnAdded();
            device.MakeCurrent();
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !device.added) return;
            s_Devices.Remove(device);
            device.m_Added = false;
            device.OnRemoved();
        }

        public static void EnableDevice(InputDevice device) { device.m_Enabled = true; }

        /// <summary>
        /// The keepSendingEvents argument is ignored here. Events queued for a disabled device are
        /// dropped in Update either way. In Unity, the argument decides whether the backend keeps
        /// delivering events for the device.
        /// </summary>
        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false) { device.m_Enabled = false; }

        // The added device of the type that was updated last; among equals the one added last.
        public static TDevice GetDevice<TDevice>() where TDevice : InputDevice
        {
            TDevice result = null;
            foreach (var device in s_Devices)
                if (device is TDevice d && (result == null || d.lastUpdateTime >= result.lastUpdateTime)) result = d;
            return result;
        }

        public static void SetDeviceUsage(InputDevice device, InternedString usage)
        {
            device.m_Usage = usage;
        }

        internal static List<InputDevice> devicesList => s_Devices;

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            s_Queue.Add((device, state, time));
        }

        // One input update: deltas restart from zero, onBeforeUpdate runs (its handlers may queue more
        // events), every queued event for an added, enabled device is applied in order, then onAfterUpdate.
        public static void Update()
        {
            s_UpdateCount++;
            InputState.currentUpdateType = InputUpdateType.Dynamic;
            foreach (var device in s_Devices.ToArray()) device.BeginUpdate();
            onBeforeUpdate?.Invoke();
            var events = s_Queue.ToArray();
            s_Queue.Clear();
            foreach (var (device, state, time) in events)
            {
                if (!device.added || !device.enabled) continue;
                device.m_LastUpdateTime = time >= 0 ? time : Time.realtimeSinceStartupAsDouble;
                device.OnStateEvent(state);
            }
            onAfterUpdate?.Invoke();
        }
    }

    public class InputSettings
    {
        public enum BackgroundBehavior
        {
            ResetAndDisableNonBackgroundDevices,
            IgnoreFocus
        }

        public enum UpdateMode
        {
            ProcessEventsInDynamicUpdate = 1
        }

        public BackgroundBehavior backgroundBehavior { get; set; } = BackgroundBehavior.ResetAndDisableNonBackgroundDevices;
        /// <summary>
        /// In this stub the update mode is fixed and read-only. In Unity, updateMode can be set,
        /// for example to process events in fixed updates or only when updates are run manually.
        /// </summary>
        public UpdateMode updateMode { get; } = UpdateMode.ProcessEventsInDynamicUpdate;
    }

    public static class CommonUsages
    {
        public static readonly InternedString LeftHand = new InternedString("LeftHand");
        public static readonly InternedString RightHand = new InternedString("RightHand");
    }

    /// <summary>
    /// Empty in this stub. Unity's PlayerInput component holds an action asset, control schemes and
    /// callbacks.
    /// </summary>
    public class PlayerInput : MonoBehaviour
    {
    }

    public enum TouchPhase
    {
        None,
        Began,
        Moved,
        Ended,
        Canceled,
        Stationary
    }

    public abstract class InputControl
    {
        internal string m_Name;
        internal string m_Layout;
        internal InputControl m_Parent;
        internal InputDevice m_Device;
        internal readonly List<InputControl> m_Children = new List<InputControl>();

        public string name => m_Name;
        public string layout => m_Layout;
        public InputDevice device => m_Device;
        public string path => m_Parent == null ? "/" + m_Name : m_Parent.path + "/" + m_Name;

        internal T Add<T>(string name, string layout, T child) where T : InputControl
        {
            child.m_Name = name; child.m_Layout = layout; child.m_Parent = this;
            m_Children.Add(child);
            return child;
        }

        // A control below this one by a path of child names such as "leftStick/up".
        internal InputControl Find(string relativePath)
        {
            var control = this;
            foreach (var part in relativePath.Split('/'))
            {
                if (part.Length == 0) continue;
                var next = control.m_Children.Find(c => string.Equals(c.m_Name, part, StringComparison.OrdinalIgnoreCase));
                if (next == null) return null;
                control = next;
            }
            return control;
        }

        internal void Collect(List<InputControl> into)
        {
            foreach (var child in m_Children) { into.Add(child); child.Collect(into); }
        }

        internal void SetDevice(InputDevice device)
        {
            m_Device = device;
            foreach (var child in m_Children) child.SetDevice(device);
        }

    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        internal int m_DeviceId;
        internal bool m_Added;
        internal bool m_Enabled = true;
        internal double m_LastUpdateTime;
        internal InternedString m_Usage;
        InputControl[] m_AllControls;

        public int deviceId => m_DeviceId;
        public bool added => m_Added;
        public bool enabled => m_Enabled;
        /// <summary>
        /// Always false in this stub, including for the keyboard and mouse added at start. In
        /// Unity, devices that the platform reports are native.
        /// </summary>
        public bool native => false;
        public bool canRunInBackground => false;
        public double lastUpdateTime => m_LastUpdateTime;

        public ReadOnlyArray<InputControl> allControls
        {
            get
            {
                if (m_AllControls == null) { var list = new List<InputControl>(); Collect(list); m_AllControls = list.ToArray(); }
                return new ReadOnlyArray<InputControl>(m_AllControls);
            }
        }

        // Each device type keeps its own .current; MakeCurrent points it at this device.
        public virtual void MakeCurrent() { }
        internal virtual void OnAdded() { SetDevice(this); }
        internal virtual void OnRemoved() { }
        internal virtual void BeginUpdate() { }
        internal abstract void OnStateEvent(object state);
    }

    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }
        static Keyboard() { InputSystem.Start(); }

        readonly KeyControl[] m_Keys;
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }

        public Keyboard()
        {
            var keys = (Key[])Enum.GetValues(typeof(Key));
            m_Keys = new KeyControl[keys.Length - 1];
            for (int i = 1; i < keys.Length; i++)
            {
                string n = keys[i].ToString();
                m_Keys[i - 1] = Add(char.ToLowerInvariant(n[0]) + n.Substring(1), "Key", new KeyControl { keyCode = keys[i] });
            }
            anyKey = Add("anyKey", "AnyKey", new AnyKeyControl());
            shiftKey = Add("shift", "Button", new ButtonControl());
        }

        // Keys in Key order; Key.None has no control.
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(m_Keys);
        public KeyControl this[Key key] => key == Key.None ? null : m_Keys[(int)key - 1];

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl iKey => this[Key.I];
        public KeyControl kKey => this[Key.K];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl tKey => this[Key.T];
        public KeyControl xKey => this[Key.X];

        public override void MakeCurrent() { current = this; }
        internal override void OnRemoved() { if (current == this) current = null; }

        internal override void OnStateEvent(object state)
        {
            if (!(state is KeyboardState s)) return;
            bool any = false;
            foreach (var key in m_Keys) { bool down = s.Get(key.keyCode); key.Set(down ? 1 : 0); any |= down; }
            anyKey.Set(any ? 1 : 0);
            shiftKey.Set(s.Get(Key.LeftShift) || s.Get(Key.RightShift) ? 1 : 0);
        }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }

        public Pointer()
        {
            position = Add("position", "Vector2", new Vector2Control());
        }

        /// <summary>
        /// Here a Pen, like a bare Pointer, ignores every state event, and its position never
        /// changes. In Unity, a pen takes its own state with position, pressure and buttons.
        /// </summary>
        internal override void OnStateEvent(object state) { }
    }

    public class Pen : Pointer
    {
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; private set; }
        static Mouse() { InputSystem.Start(); }

        public DeltaControl delta { get; }
        public DeltaControl scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }

        public Mouse()
        {
            delta = Add("delta", "Delta", new DeltaControl());
            scroll = Add("scroll", "Delta", new DeltaControl());
            leftButton = Add("leftButton", "Button", new ButtonControl());
            rightButton = Add("rightButton", "Button", new ButtonControl());
            middleButton = Add("middleButton", "Button", new ButtonControl());
            forwardButton = Add("forwardButton", "Button", new ButtonControl());
            backButton = Add("backButton", "Button", new ButtonControl());
        }

        public override void MakeCurrent() { current = this; }
        internal override void OnRemoved() { if (current == this) current = null; }

        // Delta and scroll add up over the events of one update and restart at zero on the next.
        internal override void BeginUpdate()
        {
            delta.Set(Vector2.zero);
            scroll.Set(Vector2.zero);
        }

        internal override void OnStateEvent(object state)
        {
            if (!(state is MouseState s)) return;
            position.Set(s.position);
            delta.Set(delta.ReadValue() + s.delta);
            scroll.Set(scroll.ReadValue() + s.scroll);
            leftButton.Set(s.Get(MouseButton.Left) ? 1 : 0);
            rightButton.Set(s.Get(MouseButton.Right) ? 1 : 0);
            middleButton.Set(s.Get(MouseButton.Middle) ? 1 : 0);
            forwardButton.Set(s.Get(MouseButton.Forward) ? 1 : 0);
            backButton.Set(s.Get(MouseButton.Back) ? 1 : 0);
        }
    }

    public class Gamepad : InputDevice
    {
        static readonly List<Gamepad> s_All = new List<Gamepad>();
        public static Gamepad current { get; private set; }
        static Gamepad() { InputSystem.Start(); }
        // The added gamepads, in the order they were added.
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(s_All.ToArray());

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        float m_LowMotor, m_HighMotor;
        bool m_HapticsPaused;

        public Gamepad()
        {
            dpad = Add("dpad", "Dpad", new DpadControl());
            buttonSouth = Add("buttonSouth", "Button", new ButtonControl());
            buttonWest = Add("buttonWest", "Button", new ButtonControl());
            buttonNorth = Add("buttonNorth", "Button", new ButtonControl());
            buttonEast = Add("buttonEast", "Button", new ButtonControl());
            leftStickButton = Add("leftStickPress", "Button", new ButtonControl());
            rightStickButton = Add("rightStickPress", "Button", new ButtonControl());
            leftShoulder = Add("leftShoulder", "Button", new ButtonControl());
            rightShoulder = Add("rightShoulder", "Button", new ButtonControl());
            startButton = Add("start", "Button", new ButtonControl());
            selectButton = Add("select", "Button", new ButtonControl());
            leftStick = Add("leftStick", "Stick", new StickControl());
            rightStick = Add("rightStick", "Stick", new StickControl());
            leftTrigger = Add("leftTrigger", "Button", new ButtonControl());
            rightTrigger = Add("rightTrigger", "Button", new ButtonControl());
        }

        // Rumble keeps the requested motor speeds; nothing shakes.
        public virtual void SetMotorSpeeds(float lowFrequency, float highFrequency) { m_LowMotor = lowFrequency; m_HighMotor = highFrequency; }
        public virtual void PauseHaptics() { m_HapticsPaused = true; }
        public virtual void ResumeHaptics() { m_HapticsPaused = false; }
        public virtual void ResetHaptics() { m_LowMotor = m_HighMotor = 0; m_HapticsPaused = false; }

        public override void MakeCurrent() { current = this; }
        internal override void OnAdded() { base.OnAdded(); s_All.Add(this); }
        internal override void OnRemoved() { s_All.Remove(this); if (current == this) current = null; }

        internal override void OnStateEvent(object state)
        {
            if (!(state is GamepadState s)) return;
            dpad.up.Set(s.Get(GamepadButton.DpadUp) ? 1 : 0);
            dpad.down.Set(s.Get(GamepadButton.DpadDown) ? 1 : 0);
            dpad.left.Set(s.Get(GamepadButton.DpadLeft) ? 1 : 0);
            dpad.right.Set(s.Get(GamepadButton.DpadRight) ? 1 : 0);
            buttonSouth.Set(s.Get(GamepadButton.South) ? 1 : 0);
            buttonWest.Set(s.Get(GamepadButton.West) ? 1 : 0);
            buttonNorth.Set(s.Get(GamepadButton.North) ? 1 : 0);
            buttonEast.Set(s.Get(GamepadButton.East) ? 1 : 0);
            leftStickButton.Set(s.Get(GamepadButton.LeftStick) ? 1 : 0);
            rightStickButton.Set(s.Get(GamepadButton.RightStick) ? 1 : 0);
            leftShoulder.Set(s.Get(GamepadButton.LeftShoulder) ? 1 : 0);
            rightShoulder.Set(s.Get(GamepadButton.RightShoulder) ? 1 : 0);
            startButton.Set(s.Get(GamepadButton.Start) ? 1 : 0);
            selectButton.Set(s.Get(GamepadButton.Select) ? 1 : 0);
            leftStick.Set(s.leftStick);
            rightStick.Set(s.rightStick);
            leftTrigger.Set(s.leftTrigger);
            rightTrigger.Set(s.rightTrigger);
        }
    }

    public class Touchscreen : Pointer
    {
        public static Touchscreen current { get; private set; }
        static Touchscreen() { InputSystem.Start(); }

        readonly TouchControl[] m_Touches = new TouchControl[10];
        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(m_Touches);

        public Touchscreen()
        {
            for (int i = 0; i < m_Touches.Length; i++) m_Touches[i] = Add("touch" + i, "Touch", new TouchControl());
        }

        public override void MakeCurrent() { current = this; }
        internal override void OnRemoved() { if (current == this) current = null; }

        internal override void BeginUpdate()
        {
            foreach (var touch in m_Touches) touch.delta.Set(Vector2.zero);
        }

        // A TouchState goes to the touch with its id that is still in progress; a touch that is not
        // yet known takes the first free slot (one not pressed and not released in this update).
        internal override void OnStateEvent(object state)
        {
            if (!(state is TouchState s)) return;
            TouchControl slot = Array.Find(m_Touches, t => t.InProgress && t.touchId.ReadValue() == s.touchId);
            bool begins = s.phase == TouchPhase.Began || s.phase == TouchPhase.Moved || s.phase == TouchPhase.Stationary;
            if (slot == null && begins) slot = Array.Find(m_Touches, t => !t.press.isPressed && !t.press.wasReleasedThisFrame);
            if (slot == null) return;
            slot.Apply(s);
            position.Set(s.position);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Value;
        public override float ReadValue() { return m_Value; }
        internal virtual void Set(float value) { m_Value = value; }
    }

    // Pressed at or above half travel. A press or release is remembered with the number of the input
    // update that applied it, so wasPressedThisFrame/wasReleasedThisFrame hold until the next update.
    public class ButtonControl : AxisControl
    {
        int m_PressedUpdate = -1, m_ReleasedUpdate = -1;

        public bool isPressed => m_Value >= 0.5f;
        public bool wasPressedThisFrame => m_PressedUpdate == InputSystem.s_UpdateCount;
        public bool wasReleasedThisFrame => m_ReleasedUpdate == InputSystem.s_UpdateCount;

        internal override void Set(float value)
        {
            bool was = isPressed;
            m_Value = value;
            if (!was && isPressed) m_PressedUpdate = InputSystem.s_UpdateCount;
            if (was && !isPressed) m_ReleasedUpdate = InputSystem.s_UpdateCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class AnyKeyControl : ButtonControl
    {
    }

    public class IntegerControl : InputControl<int>
    {
        internal int m_Value;
        public override int ReadValue() { return m_Value; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 m_Value;
        public override Vector2 ReadValue() { return m_Value; }
        internal virtual void Set(Vector2 value) { m_Value = value; }
    }

    public class DeltaControl : Vector2Control
    {
    }

    // A stick with its four directions as buttons, each the positive part of one axis.
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public StickControl()
        {
            up = Add("up", "Button", new ButtonControl());
            down = Add("down", "Button", new ButtonControl());
            left = Add("left", "Button", new ButtonControl());
            right = Add("right", "Button", new ButtonControl());
        }

        /// <summary>
        /// No deadzone is applied here, so a small stick value such as (0.05, 0) reaches right as
        /// 0.05. Unity's gamepad sticks pass through a stick deadzone processor by default.
        /// </summary>
        internal override void Set(Vector2 value)
        {
            m_Value = value;
            up.Set(Mathf.Max(0, value.y)); down.Set(Mathf.Max(0, -value.y));
            left.Set(Mathf.Max(0, -value.x)); right.Set(Mathf.Max(0, value.x));
        }
    }

    // The d-pad's value is made from its four buttons.
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public DpadControl()
        {
            up = Add("up", "Button", new ButtonControl());
            down = Add("down", "Button", new ButtonControl());
            left = Add("left", "Button", new ButtonControl());
            right = Add("right", "Button", new ButtonControl());
        }

        /// <summary>
        /// A diagonal gives (1, 1) here. Unity's d-pad normalizes it to length 1, giving about
        /// (0.71, 0.71).
        /// </summary>
        public override Vector2 ReadValue()
        {
            return new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
        }
    }

    public class TouchPressControl : ButtonControl
    {
    }

    public class TouchPhaseControl : InputControl<TouchPhase>
    {
        internal TouchPhase m_Value;
        public override TouchPhase ReadValue() { return m_Value; }
    }

    // One finger slot of a touchscreen. It is pressed while its phase is Began, Moved or Stationary.
    public class TouchControl : InputControl<TouchState>
    {
        public TouchPressControl press { get; }
        public IntegerControl touchId { get; }
        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        public AxisControl pressure { get; }
        public TouchPhaseControl phase { get; }

        public TouchControl()
        {
            press = Add("press", "TouchPress", new TouchPressControl());
            touchId = Add("touchId", "Integer", new IntegerControl());
            position = Add("position", "Vector2", new Vector2Control());
            delta = Add("delta", "Delta", new DeltaControl());
            pressure = Add("pressure", "Axis", new AxisControl());
            phase = Add("phase", "TouchPhase", new TouchPhaseControl());
        }

        internal bool InProgress => press.isPressed;

        public override TouchState ReadValue()
        {
            return new TouchState { touchId = touchId.m_Value, phase = phase.m_Value, position = position.m_Value, delta = delta.m_Value, pressure = pressure.m_Value };
        }

        // A state without its own delta moves the touch by the change of position.
        internal void Apply(TouchState s)
        {
            bool was = InProgress;
            var moved = s.delta != Vector2.zero ? s.delta : was ? s.position - position.m_Value : Vector2.zero;
            touchId.m_Value = s.touchId;
            phase.m_Value = s.phase;
            position.Set(s.position);
            delta.Set(delta.m_Value + moved);
            pressure.Set(s.pressure);
            press.Set(s.phase == TouchPhase.Began || s.phase == TouchPhase.Moved || s.phase == TouchPhase.Stationary ? 1 : 0);
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum InputUpdateType
    {
        None = 0,
        Dynamic = 1,
        BeforeRender = 4
    }

    public static class InputState
    {
        // The type of the update running now, or of the last one.
        public static InputUpdateType currentUpdateType { get; internal set; }
    }

    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3,
        North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11,
        Start = 12, Select = 13,
        X = West, Y = North, A = South, B = East
    }

    public enum MouseButton
    {
        Left, Right, Middle, Forward, Back
    }

    public struct KeyboardState
    {
        ulong m_Low, m_High;

        public KeyboardState(params Key[] pressedKeys)
        {
            m_Low = m_High = 0;
            foreach (var key in pressedKeys)
            {
                int bit = (int)key;
                if (bit < 64) m_Low |= 1UL << bit; else m_High |= 1UL << (bit - 64);
            }
        }

        internal bool Get(Key key)
        {
            int bit = (int)key;
            return ((bit < 64 ? m_Low >> bit : m_High >> (bit - 64)) & 1) != 0;
        }
    }

    public struct MouseState
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        // A copy with the button set or cleared; this state stays as it is.
        public MouseState WithButton(MouseButton button, bool state = true)
        {
            var copy = this;
            if (state) copy.buttons |= (ushort)(1 << (int)button); else copy.buttons &= (ushort)~(1 << (int)button);
            return copy;
        }

        internal bool Get(MouseButton button) { return (buttons & (1 << (int)button)) != 0; }
    }

    public struct GamepadState
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        // A copy with the button set or cleared; this state stays as it is.
        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            var copy = this;
            if (value) copy.buttons |= 1u << (int)button; else copy.buttons &= ~(1u << (int)button);
            return copy;
        }

        internal bool Get(GamepadButton button) { return (buttons & (1u << (int)button)) != 0; }
    }

    public struct TouchState
    {
        public int touchId;
        public TouchPhase phase;
        public Vector2 position;
        public Vector2 delta;
        public float pressure;
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class InputControlLayoutAttribute : Attribute
    {
        public Type stateType { get; set; }
        public string displayName { get; set; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;

        public ReadOnlyArray(TValue[] array) { m_Array = array; }

        public int Count => m_Array == null ? 0 : m_Array.Length;
        public TValue this[int index] => m_Array[index];

        public IEnumerator<TValue> GetEnumerator()
        {
            return ((IEnumerable<TValue>)(m_Array ?? Array.Empty<TValue>())).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public struct InternedString
    {
        readonly string m_Value;
        public InternedString(string text) { m_Value = text; }
    }
}

namespace UnityEngine.InputSystem.HID
{
    public class HID : InputDevice
    {
        internal override void OnStateEvent(object state) { }
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    /// <summary>
    /// Empty in this stub. Unity's EnhancedTouch Touch reports a finger's touch id, phase, position
    /// and history.
    /// </summary>
    public struct Touch
    {
    }
}

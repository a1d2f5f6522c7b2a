/*
 * Presents XInput controllers as Input System gamepads whenever no other usable gamepad is
 * present. Initialize registers the layout and creates a persistent host before the first scene
 * loads. Before each input update the host reads four XInput slots, adds or removes one virtual
 * device per slot, and queues normalized state. Rumble requests from a device go back out through
 * XInputSetState.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;

namespace SeltaVik
{
[InputControlLayout(stateType = typeof(GamepadState), displayName = "Fennoria Windows Controller")]
public sealed class WindowsFallbackGamepad002 : Gamepad
{
    /// <summary>
    /// Set by the poller right after AddDevice, and used as the XInput slot for rumble.
    /// </summary>
    internal int UserIndex;
    float low, high;
    public override void SetMotorSpeeds(float lowFrequency, float highFrequency)
    {
        low = Mathf.Clamp01(lowFrequency); high = Mathf.Clamp01(highFrequency);
        WindowsXInputFallback002.Rumble(UserIndex, low, high);
    }
    /// <summary>
    /// Pausing sends zero to the motors but keeps low and high, so ResumeHaptics can restore them.
    /// </summary>
    public override void PauseHaptics() => WindowsXInputFallback002.Rumble(UserIndex, 0, 0);
    public override void ResumeHaptics() => WindowsXInputFallback002.Rumble(UserIndex, low, high);
    public override void ResetHaptics() { low = high = 0; WindowsXInputFallback002.Rumble(UserIndex, 0, 0); }
}

[Preserve]
public sealed class WindowsXInputFallback002 : MonoBehaviour
{
    const string Layout = "FennoriaWindowsFallback002";
    const int Slots = 4;
    /// <summary>
    /// Cleared for the rest of the session once the native library or entry point is missing;
    /// polling and rumble then stop.
    /// </summary>
    static bool backendAvailable = true;
    /// <summary>
    /// Masks[i] is tested to press Buttons[i]; the two arrays must stay the same length (14) and in
    /// matching order.
    /// </summary>
    static readonly ushort[] Masks = { 0x1000, 0x2000, 0x4000, 0x8000, 0x0100, 0x0200, 0x0020, 0x0010, 0x0040, 0x0080,
                                       0x0001, 0x0002, 0x0004, 0x0008 };
    static readonly GamepadButton[] Buttons = {
        GamepadButton.A, GamepadButton.B, GamepadButton.X, GamepadButton.Y, GamepadButton.LeftShoulder, GamepadButton.RightShoulder,
        GamepadButton.Select, GamepadButton.Start, GamepadButton.LeftStick, GamepadButton.RightStick, GamepadButton.DpadUp,
        GamepadButton.DpadDown, GamepadButton.DpadLeft, GamepadButton.DpadRight
    };
    /// <summary>
    /// Sequential layout so these structs match the native state and vibration records passed by
    /// pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct PhysicalPad { public ushort buttons; public byte leftTrigger, rightTrigger; public short leftX, leftY, rightX, rightY; }
    [StructLayout(LayoutKind.Sequential)] struct PhysicalState { public uint packet; public PhysicalPad pad; }
    [StructLayout(LayoutKind.Sequential)] struct Motors { public ushort low, high; }
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")] static extern uint GetPhysicalState(uint user, out PhysicalState state);
    [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")] static extern uint SetPhysicalMotors(uint user, ref Motors motors);
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Initialize()
    {
        InputSystem.RegisterLayout<WindowsFallbackGamepad002>(Layout);
        var host = new GameObject(Layout); DontDestroyOnLoad(host); host.AddComponent<WindowsXInputFallback002>();
    }
    internal static void Rumble(int index,float low,float high)
    {
        if (!backendAvailable || index < 0 || index >= Slots) return;
        // Nonzero rumble is ignored while the window is unfocused, but zero still goes through so
        // motors can be stopped.
        if (!Application.isFocused && (low > 0 || high > 0)) return;
        try
        {
            // 0..1 scales to 0..65535, so full strength sends 65535.
            var motors = new Motors { low = (ushort)Mathf.RoundToInt(Mathf.Clamp01(low) * 65535f), high = (ushort)Mathf.RoundToInt(Mathf.Clamp01(high) * 65535f) };
            SetPhysicalMotors((uint)index, ref motors);
        }
        catch (System.DllNotFoundException) { backendAvailable = false; }
        catch (System.EntryPointNotFoundException) { backendAvailable = false; }
    }

    readonly WindowsFallbackGamepad002[] devices = new WindowsFallbackGamepad002[Slots];
    /// <summary>
    /// Per slot, true while input is held back until the pad reports a neutral packet.
    /// </summary>
    readonly bool[] neutralRequired = new bool[Slots];
    /// <summary>
    /// Guards against re-entering BeforeInput while a poll is already running.
    /// </summary>
    bool polling;
    void OnEnable() => InputSystem.onBeforeUpdate += BeforeInput;
    void OnDisable()
    {
        InputSystem.onBeforeUpdate -= BeforeInput;
        for (int i = 0; i < Slots; i++) Remove(i);
    }
    void Remove(int index)
    {
        var pad = devices[index];
        if (pad != null && pad.added) { pad.ResetHaptics(); InputSystem.RemoveDevice(pad); }
        devices[index] = null; neutralRequired[index] = true;
    }
    static bool HasUsableNativePad()
    {
        foreach (var pad in Gamepad.all)
            if (!(pad is WindowsFallbackGamepad002) && pad.added && pad.enabled) return true;
        return false;
    }
    /// <summary>
    /// Negatives divide by 32768 and positives by 32767, so both extremes map exactly to -1 and 1.
    /// </summary>
    static float Axis(short value) => value < 0 ? value / 32768f : value / 32767f;
    /// <summary>
    /// Neutral means no buttons, both triggers at most 25 of 255, and every stick axis within
    /// ±7208.
    /// </summary>
    static bool Neutral(PhysicalPad pad) => pad.buttons == 0 && pad.leftTrigger <= 25 && pad.rightTrigger <= 25 &&
        Mathf.Abs(pad.leftX) <= 7208 && Mathf.Abs(pad.leftY) <= 7208 && Mathf.Abs(pad.rightX) <= 7208 && Mathf.Abs(pad.rightY) <= 7208;
    static GamepadState Normalize(PhysicalPad pad)
    {
        var state = new GamepadState { leftStick = new Vector2(Axis(pad.leftX), Axis(pad.leftY)),
            rightStick = new Vector2(Axis(pad.rightX), Axis(pad.rightY)), leftTrigger = pad.leftTrigger / 255f, rightTrigger = pad.rightTrigger / 255f };
        for (int i = 0; i < Masks.Length; i++)
            if ((pad.buttons & Masks[i]) != 0) state = state.WithButton(Buttons[i]);
        return state;
    }
    void BeforeInput()
    {
        // BeforeRender updates are skipped, so each slot is polled once per regular input update.
        if (polling || InputState.currentUpdateType == InputUpdateType.BeforeRender) return;
        polling = true;
        try
        {
            // Any other enabled gamepad takes over, and all virtual devices are removed so input
            // is not doubled.
            if (!backendAvailable || HasUsableNativePad()) { for (int i = 0; i < Slots; i++) Remove(i); return; }
            for (int i = 0; i < Slots; i++)
            {
                if (!Application.isFocused)
                {
                    neutralRequired[i] = true;
                    // Unfocused slots get an all-released state so nothing stays held while the
                    // game is in the background.
                    if (devices[i] != null && devices[i].added) { devices[i].ResetHaptics(); InputSystem.QueueStateEvent(devices[i], new GamepadState()); }
                    continue;
                }
                // A nonzero result means the slot has no controller, so its device is removed.
                if (GetPhysicalState((uint)i, out var physical) != 0) { Remove(i); continue; }
                if (devices[i] == null || !devices[i].added)
                {
                    devices[i] = (WindowsFallbackGamepad002)InputSystem.AddDevice(Layout, "FennoriaWindowsPad002_" + i);
                    devices[i].UserIndex = i; neutralRequired[i] = true;
                }
                // After a focus pause, require one neutral packet before exposing
                // state. This prevents held keyboard/gamepad combinations from
                // becoming newly pressed on focus restoration.
                if (neutralRequired[i] && Neutral(physical.pad)) neutralRequired[i] = false;
                InputSystem.QueueStateEvent(devices[i], neutralRequired[i] ? new GamepadState() : Normalize(physical.pad));
            }
        }
        catch (System.DllNotFoundException) { backendAvailable = false; for (int i = 0; i < Slots; i++) Remove(i); }
        catch (System.EntryPointNotFoundException) { backendAvailable = false; for (int i = 0; i < Slots; i++) Remove(i); }
        finally { polling = false; }
    }
}
}

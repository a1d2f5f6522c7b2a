// Stand-in for the Unity player's part of input (the operating system's, for a real player): at the start
// of each frame, before any Update, it queues that frame's scripted events into the Input System stand-in's
// devices and runs one input update (InputSystem.Update).
//
// The player argument --input-script FILE (the game does not read it) names a text file of events, one a line:
//   <frame> key down|up <Key>                   Key names as in UnityEngine.InputSystem.Key: W, Enter, Space, Escape, UpArrow, Digit1...
//   <frame> mouse move <x> <y>                  screen pixels, (0,0) at the bottom left
//   <frame> mouse down|up left|right|middle|forward|back
//   <frame> pad down|up <control>               buttonSouth, buttonEast, buttonWest, buttonNorth, leftShoulder, rightShoulder,
//                                               leftTrigger, rightTrigger, start, select, leftStickPress, rightStickPress, dpad/up...
//   <frame> pad stick left|right <x> <y>        -1..1 on each axis
//   <frame> touch down|move|up <id> <x> <y>
//   # a comment; blank lines are skipped
// <frame> counts as Time.frameCount: the first frame is 1. Events run in file order at the start of their frame;
// a line whose frame has passed runs at the next frame. Keyboard and mouse events go to the current keyboard and
// mouse; the first pad or touch event adds a gamepad or touchscreen when there is none.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

static class InputScript
{
    static readonly List<(int frame, int line, Action apply)> s_Events = new List<(int, int, Action)>();
    static int s_Next;
    static readonly HashSet<Key> s_Keys = new HashSet<Key>();
    static MouseState s_Mouse;
    static GamepadState s_PadState;
    static Gamepad s_Pad;
    static Touchscreen s_Touch;

    static readonly Dictionary<string, GamepadButton> s_PadButtons = new Dictionary<string, GamepadButton>(StringComparer.OrdinalIgnoreCase)
    {
        ["buttonSouth"] = GamepadButton.South, ["buttonEast"] = GamepadButton.East, ["buttonWest"] = GamepadButton.West,
        ["buttonNorth"] = GamepadButton.North, ["leftShoulder"] = GamepadButton.LeftShoulder, ["rightShoulder"] = GamepadButton.RightShoulder,
        ["start"] = GamepadButton.Start, ["select"] = GamepadButton.Select, ["leftStickPress"] = GamepadButton.LeftStick,
        ["rightStickPress"] = GamepadButton.RightStick, ["dpad/up"] = GamepadButton.DpadUp, ["dpad/down"] = GamepadButton.DpadDown,
        ["dpad/left"] = GamepadButton.DpadLeft, ["dpad/right"] = GamepadButton.DpadRight
    };

    public static void Attach(string[] args)
    {
        int at = Array.IndexOf(args, "--input-script");
        if (at >= 0 && at + 1 < args.Length) Load(args[at + 1]);
        StandInPlayer.BeforeFrame += BeforeFrame;
    }

    static void BeforeFrame()
    {
        while (s_Next < s_Events.Count && s_Events[s_Next].frame <= Time.frameCount) s_Events[s_Next++].apply();
        InputSystem.Update();
    }

    static void Load(string file)
    {
        var lines = File.ReadAllLines(file);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Action apply = null;
            int frame;
            try { if (w.Length >= 4) apply = Parse(w); } catch (FormatException) { }
            if (apply == null || !int.TryParse(w[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out frame))
                throw new FormatException(file + ":" + (i + 1) + ": not an input event: " + line);
            s_Events.Add((frame, i, apply));
        }
        // By frame, and in file order within a frame.
        s_Events.Sort((a, b) => a.frame != b.frame ? a.frame.CompareTo(b.frame) : a.line.CompareTo(b.line));
    }

    static float F(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

    // The action for one event line, or null when the line is not one.
    static Action Parse(string[] w)
    {
        string device = w[1].ToLowerInvariant(), verb = w[2].ToLowerInvariant();
        bool down = verb == "down";
        switch (device)
        {
            case "key":
                Key key;
                if ((!down && verb != "up") || !Enum.TryParse(w[3], true, out key) || key == Key.None) return null;
                return () => { if (down) s_Keys.Add(key); else s_Keys.Remove(key); InputSystem.QueueStateEvent(Keyboard.current ?? InputSystem.AddDevice<Keyboard>(), new KeyboardState(new List<Key>(s_Keys).ToArray())); };
            case "mouse":
                if (verb == "move" && w.Length == 5)
                {
                    var to = new Vector2(F(w[3]), F(w[4]));
                    return () => { s_Mouse.delta = to - s_Mouse.position; s_Mouse.position = to; QueueMouse(); };
                }
                MouseButton button;
                if ((!down && verb != "up") || !Enum.TryParse(w[3], true, out button)) return null;
                return () => { s_Mouse.delta = Vector2.zero; s_Mouse = s_Mouse.WithButton(button, down); QueueMouse(); };
            case "pad":
                if (verb == "stick" && w.Length == 6)
                {
                    bool left = w[3].ToLowerInvariant() == "left";
                    var value = new Vector2(F(w[4]), F(w[5]));
                    return () => { if (left) s_PadState.leftStick = value; else s_PadState.rightStick = value; QueuePad(); };
                }
                if (!down && verb != "up") return null;
                if (w[3].Equals("leftTrigger", StringComparison.OrdinalIgnoreCase)) return () => { s_PadState.leftTrigger = down ? 1 : 0; QueuePad(); };
                if (w[3].Equals("rightTrigger", StringComparison.OrdinalIgnoreCase)) return () => { s_PadState.rightTrigger = down ? 1 : 0; QueuePad(); };
                GamepadButton padButton;
                if (!s_PadButtons.TryGetValue(w[3], out padButton)) return null;
                return () => { s_PadState = s_PadState.WithButton(padButton, down); QueuePad(); };
            case "touch":
                int id;
                if (w.Length != 6 || !int.TryParse(w[3], out id)) return null;
                var phase = down ? UnityEngine.InputSystem.TouchPhase.Began : verb == "move" ? UnityEngine.InputSystem.TouchPhase.Moved : verb == "up" ? UnityEngine.InputSystem.TouchPhase.Ended : UnityEngine.InputSystem.TouchPhase.None;
                if (phase == UnityEngine.InputSystem.TouchPhase.None) return null;
                var at = new Vector2(F(w[4]), F(w[5]));
                return () =>
                {
                    if (s_Touch == null || !s_Touch.added) s_Touch = Touchscreen.current ?? InputSystem.AddDevice<Touchscreen>();
                    InputSystem.QueueStateEvent(s_Touch, new TouchState { touchId = id, phase = phase, position = at, pressure = phase == UnityEngine.InputSystem.TouchPhase.Ended ? 0 : 1 });
                };
        }
        return null;
    }

    static void QueueMouse()
    {
        InputSystem.QueueStateEvent(Mouse.current ?? InputSystem.AddDevice<Mouse>(), s_Mouse);
    }

    static void QueuePad()
    {
        if (s_Pad == null || !s_Pad.added) s_Pad = Gamepad.current ?? InputSystem.AddDevice<Gamepad>();
        InputSystem.QueueStateEvent(s_Pad, s_PadState);
    }
}

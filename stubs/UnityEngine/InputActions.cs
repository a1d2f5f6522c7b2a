// Stand-in for Unity's Input System actions: the UI module's actions, their bindings and binding
// overrides, written from the game's calls.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        // For a part of a direction composite: "up", "down", "left" or "right".
        public string name { get; set; }
        public string path { get; set; }
        public Guid id { get; set; }
        public string overridePath { get; set; }
        public string overrideProcessors { get; set; }
        public string overrideInteractions { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction
    {
        static int s_NextId;
        readonly InputBinding[] m_Bindings;

        public string name { get; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_Bindings);

        // Each binding is a control path such as "<Keyboard>/enter", optionally with the composite part it stands for.
        internal InputAction(string name, params (string part, string path)[] bindings)
        {
            this.name = name;
            m_Bindings = new InputBinding[bindings.Length];
            for (int i = 0; i < bindings.Length; i++)
                m_Bindings[i] = new InputBinding { name = bindings[i].part, path = bindings[i].path, id = new Guid(++s_NextId, 0, 0, new byte[8]) };
        }

        internal InputBinding[] bindingArray => m_Bindings;

        // The controls a path names on the added, enabled devices of its layout (or a layout derived from it).
        static IEnumerable<InputControl> Resolve(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<') yield break;
            int close = path.IndexOf('>');
            if (close < 0) yield break;
            var type = InputSystem.LayoutType(path.Substring(1, close - 1));
            if (type == null) yield break;
            foreach (var device in InputSystem.devicesList.ToArray())
            {
                if (!device.enabled || !type.IsInstanceOfType(device)) continue;
                var control = device.Find(path.Substring(close + 1));
                if (control != null) yield return control;
            }
        }

        static Vector2 Direction(string part)
        {
            switch (part) { case "up": return Vector2.up; case "down": return Vector2.down; case "left": return Vector2.left; case "right": return Vector2.right; }
            return Vector2.zero;
        }

        // The strongest value among the bound controls.
        internal Vector2 ReadVector2()
        {
            var best = Vector2.zero;
            foreach (var binding in m_Bindings)
                foreach (var control in Resolve(binding.effectivePath))
                {
                    var v = control is Vector2Control v2 ? v2.ReadValue() : control is AxisControl a ? Direction(binding.name) * a.ReadValue() : Vector2.zero;
                    if (v.sqrMagnitude > best.sqrMagnitude) best = v;
                }
            return best;
        }

        // True when a bound button went down in the last input update.
        internal bool WasPressedThisFrame()
        {
            foreach (var binding in m_Bindings)
                foreach (var control in Resolve(binding.effectivePath))
                    if (control is ButtonControl b && b.wasPressedThisFrame) return true;
            return false;
        }
    }

    public class InputActionReference
    {
        public InputAction action { get; internal set; }
    }

    public static class InputActionRebindingExtensions
    {
        // Puts the override path, processors and interactions of the given binding on the action's binding.
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, InputBinding bindingOverride)
        {
            var bindings = action.bindingArray;
            bindings[bindingIndex].overridePath = bindingOverride.overridePath;
            bindings[bindingIndex].overrideProcessors = bindingOverride.overrideProcessors;
            bindings[bindingIndex].overrideInteractions = bindingOverride.overrideInteractions;
        }

        // The bindings that carry an override, as JSON: {"bindings":[{"action","id","path","interactions","processors"}]}.
        public static string SaveBindingOverridesAsJson(this InputAction action)
        {
            var json = new StringBuilder("{\"bindings\":[");
            bool first = true;
            foreach (var b in action.bindingArray)
            {
                if (b.overridePath == null && b.overrideProcessors == null && b.overrideInteractions == null) continue;
                if (!first) json.Append(',');
                first = false;
                json.Append("{\"action\":").Append(Quote(action.name)).Append(",\"id\":").Append(Quote(b.id.ToString()))
                    .Append(",\"path\":").Append(Quote(b.overridePath)).Append(",\"interactions\":").Append(Quote(b.overrideInteractions))
                    .Append(",\"processors\":").Append(Quote(b.overrideProcessors)).Append('}');
            }
            return json.Append("]}").ToString();
        }

        static string Quote(string s)
        {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}

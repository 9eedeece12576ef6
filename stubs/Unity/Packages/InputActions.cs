// Stand-in for the Input System's actions (InputAction, InputActionReference): actions read the controls their binding paths name.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    /// <summary>
    /// An action bound by paths such as "&lt;Keyboard&gt;/escape", "&lt;Mouse&gt;/leftButton", "&lt;Mouse&gt;/position",
    /// "&lt;Mouse&gt;/scroll/y", "&lt;Pointer&gt;/position". Like Unity's, it reads nothing
    /// until Enable() is called. Paths are resolved on every read.
    /// </summary>
    public class InputAction
    {
        internal readonly List<string> m_Bindings = new List<string>();

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        /// <summary>
        /// Only the binding path is kept. The interactions, processors and expectedControlType are
        /// ignored, whereas Unity applies them.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding)) m_Bindings.Add(binding);
        }

        public void Enable() => enabled = true;

        IEnumerable<InputControl> Controls()
        {
            if (!enabled) yield break;
            foreach (string path in m_Bindings)
            {
                InputControl c = Resolve(path);
                if (c != null) yield return c;
            }
        }

        internal static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<') return null;
            int close = path.IndexOf('>');
            if (close < 0) return null;
            InputControl c = InputSystem.FindDevice(path.Substring(1, close - 1));
            foreach (string part in path.Substring(close + 1).Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (c == null) return null;
                c = c.Child(part);
            }
            return c;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            TValue first = default;
            bool any = false;
            foreach (InputControl c in Controls())
            {
                // A control whose value is not a TValue is skipped. Unity throws
                // InvalidOperationException when the requested type does not match the control's
                // value type.
                if (!(c.ReadValueAsObject() is TValue v)) continue;
                if (!any) { first = v; any = true; }
                if (!EqualityComparer<TValue>.Default.Equals(v, default)) return v; // the actuated control wins
            }
            return first;
        }

        public bool WasPressedThisFrame() { foreach (InputControl c in Controls()) if (c is ButtonControl b && b.wasPressedThisFrame) return true; return false; }

        public override string ToString() => name ?? "<Unnamed>";
    }

    /// <summary>An asset that points at an action (made with Create in the stand-in).</summary>
    public class InputActionReference : ScriptableObject
    {
        InputAction m_Action;

        public InputAction action => m_Action;
        public void Set(InputAction action) { m_Action = action; name = action?.name; }

        public static InputActionReference Create(InputAction action)
        {
            if (action == null) return null;
            var reference = CreateInstance<InputActionReference>();
            reference.Set(action);
            return reference;
        }

        public override string ToString() => "InputActionReference(" + name + ")";
    }
}

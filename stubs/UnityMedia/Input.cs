// Stand-in for Unity's Input System and LethalCompanyInputUtils (Unity engine, Rune580): actions bound by control path; the host presses and releases controls through InputHost.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Imitates Unity's Input System and LethalCompanyInputUtils. InputHost keeps the set of held
    /// control paths. Each new press or release goes to every enabled action that has a binding
    /// with that normalized path. An action raises started and performed when its first control is
    /// pressed, and canceled when its last held control is released.
    /// </summary>
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }
    public enum InputActionType { Value, Button, PassThrough }
    public enum Key { None, Space, Enter, Tab, Escape, LeftShift, LeftCtrl, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    // What the player does: press and release a control by path ("<Keyboard>/x", "<Mouse>/leftButton"), scroll the
    // wheel.
    public static class InputHost
    {
        static readonly HashSet<string> down = new HashSet<string>();
        internal static readonly List<InputAction> actions = new List<InputAction>();
        static Vector2 scroll;

        static InputHost()
        {
            EngineLoop.Render += EndFrame;
        }

        public static void Press(string path)
        {
            path = Norm(path);
            if (!down.Add(path)) return;
            foreach (var a in actions.ToArray()) if (a.enabled && a.BoundTo(path)) a.Press(path);
        }

        public static void Release(string path)
        {
            path = Norm(path);
            if (!down.Remove(path)) return;
            foreach (var a in actions.ToArray()) if (a.enabled && a.BoundTo(path)) a.Release(path);
        }

        // The wheel moved by delta during this frame.
        public static void Scroll(Vector2 delta) => scroll += delta;

        internal static string Norm(string path) => (path ?? "").Trim().ToLowerInvariant();
        internal static bool IsDown(string path) => down.Contains(path);
        internal static Vector2 ScrollDelta => scroll;

        static void EndFrame()
        {
            scroll = Vector2.zero;
        }
    }

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public class InputAction
    {
        public struct CallbackContext
        {
            internal InputAction _action;
            internal InputControl _control;
            internal InputActionPhase _phase;

            public InputAction action => _action;
            public InputControl control => _control;
            public InputActionPhase phase => _phase;
            public bool started => _phase == InputActionPhase.Started;
            public bool performed => _phase == InputActionPhase.Performed;
            public bool canceled => _phase == InputActionPhase.Canceled;
            public TValue ReadValue<TValue>() where TValue : struct => _action.ReadValue<TValue>();
            public bool ReadValueAsButton() => _action.ReadValueAsButton();
        }

        readonly List<InputBinding> _bindings = new List<InputBinding>();
        int _held;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) _bindings.Add(new InputBinding { path = binding });
            InputHost.actions.Add(this);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            phase = InputActionPhase.Waiting;
        }

        public bool IsPressed() => _held > 0;
        public bool ReadValueAsButton() => _held > 0;

        /// <summary>
        /// Only float and bool give a real value here, taken from whether any bound control is
        /// held. Any other value type gives its default. Unity instead reads the bound control's
        /// own value type and throws when the types don't match.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            float v = _held > 0 ? 1f : 0f;
            if (typeof(TValue) == typeof(float)) return (TValue)(object)v;
            if (typeof(TValue) == typeof(bool)) return (TValue)(object)(_held > 0);
            return default;
        }

        // Like Unity's: "X" for a key, "LMB" for the left mouse button.
        public string GetBindingDisplayString()
        {
            if (_bindings.Count == 0) return "";
            string path = _bindings[0].effectivePath ?? "";
            string control = path.Substring(path.LastIndexOf('/') + 1);
            switch (control.ToLowerInvariant())
            {
                case "leftbutton": return "LMB";
                case "rightbutton": return "RMB";
                case "middlebutton": return "MMB";
                // Any other control shows its last path segment with the first letter in capitals.
                // Unity uses the control's display name, so a key such as leftShift reads
                // "LeftShift" here but "Left Shift" in Unity.
                default: return control.Length == 0 ? "" : char.ToUpperInvariant(control[0]) + control.Substring(1);
            }
        }

        internal bool BoundTo(string path)
        {
            foreach (var b in _bindings) if (InputHost.Norm(b.effectivePath) == path) return true;
            return false;
        }

        internal void Press(string path)
        {
            if (_held++ > 0) return;
            var control = new ButtonControl(path);
            Raise(started, InputActionPhase.Started, control);
            Raise(performed, InputActionPhase.Performed, control);
        }

        internal void Release(string path)
        {
            if (_held == 0 || --_held > 0) return;
            Raise(canceled, InputActionPhase.Canceled, new ButtonControl(path));
            phase = InputActionPhase.Waiting;
        }

        void Raise(Action<CallbackContext> handlers, InputActionPhase p, InputControl control)
        {
            phase = p;
            handlers?.Invoke(new CallbackContext { _action = this, _control = control, _phase = p });
        }
    }

    public abstract class InputControl
    {
        protected InputControl(string path)
        {
            this.path = path;
            name = path.Substring(path.LastIndexOf('/') + 1);
        }

        public string path { get; }
        public string name { get; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(string path) : base(path) { }
        public abstract TValue ReadValue();
    }

    public class Keyboard
    {
        static Keyboard _current;
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// This is never null, because a keyboard is created on first use. In Unity, current is
        /// null when no keyboard device is present.
        /// </summary>
        public static Keyboard current => _current ?? (_current = new Keyboard());

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var control))
                {
                    string n = key.ToString();
                    keys[key] = control = new KeyControl("<keyboard>/" + n.ToLowerInvariant(), key);
                }
                return control;
            }
        }
    }

    public class Mouse
    {
        static Mouse _current;
        public static Mouse current => _current ?? (_current = new Mouse());

        public ButtonControl leftButton { get; } = new ButtonControl("<mouse>/leftbutton");
        public ButtonControl rightButton { get; } = new ButtonControl("<mouse>/rightbutton");
        public Vector2Control scroll { get; } = new Vector2Control("<mouse>/scroll");
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal ButtonControl(string path) : base(path) { }

        public bool isPressed => InputHost.IsDown(path);
        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string path, Key key) : base(path) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2Control(string path) : base(path) { }
        public override Vector2 ReadValue() => InputHost.ScrollDelta;
    }
}

namespace LethalCompanyInputUtils.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class InputActionAttribute : Attribute
    {
        public InputActionAttribute(string kbmPath) { KbmPath = kbmPath; }
        public string KbmPath { get; }
        public string Name { get; set; }
    }

    // Makes an enabled InputAction for each [InputAction] property, bound to its keyboard/mouse path.
    public abstract class LcInputActions
    {
        protected LcInputActions()
        {
            foreach (var p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attr = p.GetCustomAttribute<InputActionAttribute>();
                if (attr == null || p.PropertyType != typeof(UnityEngine.InputSystem.InputAction)) continue;
                var action = new UnityEngine.InputSystem.InputAction(attr.Name ?? p.Name, UnityEngine.InputSystem.InputActionType.Button, attr.KbmPath);
                action.Enable();
                p.SetValue(this, action);
            }
        }
    }
}

namespace LethalCompanyInputUtils
{
    // Stand-in for LethalCompanyInputUtils' own plug-in entry, so that plug-ins depending on it load.
    [BepInEx.BepInPlugin("com.rune580.LethalCompanyInputUtils", "LethalCompany InputUtils", "0.7.7")]
    public sealed class LethalCompanyInputUtilsPlugin : BepInEx.BaseUnityPlugin
    {
    }
}

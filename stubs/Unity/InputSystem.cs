// Stand-in for Unity's Input System actions (not the real engine): named actions with bindings and an enabled state;
// no devices.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        public InputBinding(string path) { this.path = path; overridePath = null; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction
    {
        readonly List<InputBinding> _bindings = new List<InputBinding>();
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name; this.type = type;
            if (binding != null) _bindings.Add(new InputBinding(binding));
        }
        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public IReadOnlyList<InputBinding> bindings => _bindings.ToArray();
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void AddBinding(string path) => _bindings.Add(new InputBinding(path));
        public void ApplyBindingOverride(string newPath)
        {
            for (int i = 0; i < _bindings.Count; i++) { var b = _bindings[i]; b.overridePath = newPath; _bindings[i] = b; }
        }
        public void RemoveAllBindingOverrides()
        {
            for (int i = 0; i < _bindings.Count; i++) { var b = _bindings[i]; b.overridePath = null; _bindings[i] = b; }
        }
        public bool IsPressed() => false;
        public bool WasPressedThisFrame() => false;
        public bool WasReleasedThisFrame() => false;
        public bool triggered => false;
        public override string ToString() => name;
    }
}

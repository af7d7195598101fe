// Stand-in for Unity's Input System actions (not the real engine): named actions with bindings and an enabled state;
// no devices (a stand-in-only Press/Release changes a button's state).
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
        // Stand-in only (there are no devices): Press/Release put the button down/up from the next frame the player loop
        // runs, as a device's press would land; IsPressed reads the state of the current frame, and WasPressed/
        // WasReleasedThisFrame (triggered) are true only in the frame the state changed. A disabled action reads nothing.
        bool _down; int _changed = -1;
        public void Press() => Set(true);
        public void Release() => Set(false);
        void Set(bool down) { if (_down != down) (_down, _changed) = (down, Time.frameCount + 1); }
        public bool IsPressed() => enabled && (Time.frameCount >= _changed ? _down : !_down);
        public bool WasPressedThisFrame() => enabled && _down && Time.frameCount == _changed;
        public bool WasReleasedThisFrame() => enabled && !_down && Time.frameCount == _changed;
        public bool triggered => WasPressedThisFrame();
        public override string ToString() => name;
    }
}

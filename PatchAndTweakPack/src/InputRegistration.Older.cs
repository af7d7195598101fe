/*
 * Registers a custom InputAction under an InputKey into the caller's action, per-device toggle and
 * tag dictionaries, returning true only when the action was newly added.
 */
using System.Collections.Generic;
using System;
using UnityEngine.InputSystem;

namespace ValuablesPatchpack;

internal static class InputRegistration {
    internal static bool Add(InputKey key, InputAction action, string tag, bool? toggle,
        Dictionary<InputKey, InputAction> actions, Dictionary<InputKey, bool> keyboard,
        Dictionary<InputKey, bool> gamepad, Dictionary<string, InputKey> tags) {
        // Only values outside the declared InputKey members that also carry the 0x40000000 bit are
        // accepted, so a built-in key returns false before any dictionary is touched.
        if (Enum.IsDefined(typeof(InputKey), key) || ((int)key & 0x40000000) == 0 || action == null) return false;
        if (actions.TryGetValue(key, out var existing) && !ReferenceEquals(existing, action)) return false;
        var added = false;
        if (!actions.ContainsKey(key)) { actions.Add(key, action); added = true; }
        if (toggle.HasValue) {
            // The single toggle value serves both devices; never overwrite an existing per-device entry.
            if (!keyboard.ContainsKey(key)) keyboard.Add(key, toggle.Value);
            if (!gamepad.ContainsKey(key)) gamepad.Add(key, toggle.Value);
        }
        if (!string.IsNullOrEmpty(tag) && tags != null && !tags.ContainsKey(tag)) tags.Add(tag, key);
        if (added) action.Enable();
        return added;
    }
}

/*
 * Takes over KeybindLib's custom-key registration when the game's InputManager lacks the
 * inputToggle field that KeybindLib's transpilers look for. Apply confirms that case, resolves the
 * InputManager dictionaries and Keybind properties by reflection, turns both KeybindLib
 * transpilers into pass-throughs, and hooks InputManager so Register copies each queued keybind
 * into those dictionaries. Other hooks log the Sprint bindings, the keyboard crouch toggle and any
 * failure in Start, to show whether saved controls loaded.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine.InputSystem;
using Logger = BepInEx.Logging.Logger;

namespace ValuablesPatchpack
{
    internal static class KeybindCompat
    {
        /// <summary>
        /// Filled once by Apply before any hook is installed; each hook below reads them.
        /// </summary>
        private static FieldInfo _registered, _actions, _keyboard, _gamepad, _tags;
        private static PropertyInfo _key, _action, _tag, _toggle;
        private static FieldInfo _defaultToggle;
        private static object _plugin;
        private static Action<string> _log;
        private static bool _warned;

        internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (plugin == null || !ModuleSettings.KeybindEnabled) return false;
            Assembly keybindLib = plugin.GetType().Assembly;
            Type injector = keybindLib.GetType("KeybindLib.Patches.InputManagerPatch");
            MethodInfo initTranspiler = AccessTools.DeclaredMethod(injector, "InitializeInputsTranspiler");
            MethodInfo startTranspiler = AccessTools.DeclaredMethod(injector, "StartTranspiler");
            // Returns false when the game still has inputToggle under any binding, when either
            // transpiler is missing, or when the init transpiler no longer loads the string
            // "inputToggle".
            if (typeof(InputManager).GetField("inputToggle", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) != null ||
                initTranspiler == null || startTranspiler == null ||
                !PatchProcessor.ReadMethodBody(initTranspiler).Any(i => i.Key == OpCodes.Ldstr && Equals(i.Value, "inputToggle")))
                return false;

            _actions = AccessTools.Field(typeof(InputManager), "inputActions");
            _keyboard = AccessTools.Field(typeof(InputManager), "inputToggleKeyboardMouse");
            _gamepad = AccessTools.Field(typeof(InputManager), "inputToggleGamepad");
            _tags = AccessTools.Field(typeof(InputManager), "tagDictionary");
            _registered = AccessTools.Field(plugin.GetType(), "registeredKeybinds");
            Type keybind = keybindLib.GetType("KeybindLib.Classes.Keybind");
            _key = keybind?.GetProperty("inputKey"); _action = keybind?.GetProperty("inputAction"); _tag = keybind?.GetProperty("tag");
            _toggle = keybind?.GetProperty("toggle"); _defaultToggle = _toggle?.PropertyType.GetField("defaultValue");
            // Once the case applies, a missing member means a changed layout, so Apply throws
            // before installing any hook.
            if (_actions == null || _keyboard == null || _gamepad == null || _tags == null || _registered == null ||
                 _key == null || _action == null || _tag == null || _toggle == null || _defaultToggle == null)
                throw new MissingMemberException("KeybindLib/input registration layout changed");

            _plugin = plugin; _log = log;
            harmony.Patch(initTranspiler, new HarmonyMethod(typeof(KeybindCompat), nameof(PassThrough)));
            harmony.Patch(startTranspiler, new HarmonyMethod(typeof(KeybindCompat), nameof(PassThrough)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(InputManager), "InitializeInputs"), postfix: new HarmonyMethod(typeof(KeybindCompat), nameof(InitializePostfix)));
            // Start gets three hooks: registration before it, the checkpoint log after it, and a
            // finalizer that logs failures.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(InputManager), "Start"), prefix: new HarmonyMethod(typeof(KeybindCompat), nameof(StartPrefix)), postfix: new HarmonyMethod(typeof(KeybindCompat), nameof(LoadedPostfix)), finalizer: new HarmonyMethod(typeof(KeybindCompat), nameof(StartFinalizer)));
            MethodInfo load = AccessTools.DeclaredMethod(typeof(InputManager), "LoadKeyBindings", new[] { typeof(string) });
            // The LoadKeyBindings(string) overload is optional; when present, the checkpoint is
            // also logged after it.
            if (load != null) harmony.Patch(load, postfix: new HarmonyMethod(typeof(KeybindCompat), nameof(LoadedPostfix)));
            log("KeybindLib compatibility active: replaced the removed inputToggle field injection with idempotent keyboard/gamepad custom-key registration. Startup input diagnostics enabled.");
            return true;
        }

        /// <summary>
        /// Hands back the incoming instructions as the result and returns false, so the KeybindLib
        /// transpiler's own body never runs.
        /// </summary>
        private static bool PassThrough(IEnumerable<CodeInstruction> __0, ref IEnumerable<CodeInstruction> __result) { __result = __0; return false; }
        private static void InitializePostfix(InputManager __instance) => Register(__instance);
        private static void StartPrefix(InputManager __instance)
        {
            Register(__instance); _log("InputManager.Start entered; saved controls should load next.");
        }

        /// <summary>
        /// Runs after InitializeInputs and again before Start, so InputRegistration.Add is called
        /// for every queued keybind on both passes.
        /// </summary>
        private static void Register(InputManager manager)
        {
            try
            {
                if (!(_registered.GetValue(_plugin) is IEnumerable queued)) return;
                var actions = (Dictionary<InputKey, InputAction>)_actions.GetValue(manager);
                var keyboard = (Dictionary<InputKey, bool>)_keyboard.GetValue(manager);
                var gamepad = (Dictionary<InputKey, bool>)_gamepad.GetValue(manager);
                // tags uses as, so a different type passes null on; the other three casts throw,
                // and the catch logs that.
                var tags = _tags.GetValue(manager) as Dictionary<string, InputKey>;

                foreach (object queuedKeybind in queued)
                {
                    object toggle = _toggle.GetValue(queuedKeybind);
                    InputKey key = (InputKey)_key.GetValue(queuedKeybind);
                    InputAction action = _action.GetValue(queuedKeybind) as InputAction;
                    string tag = _tag.GetValue(queuedKeybind) as string;
                    // With no toggle object, null is passed; otherwise its defaultValue field is
                    // unboxed as a bool.
                    bool? defaultToggle = toggle == null ? (bool?)null : (bool)_defaultToggle.GetValue(toggle);
                    InputRegistration.Add(key, action, tag, defaultToggle,
                        actions, keyboard, gamepad, tags);
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged; later ones are swallowed.
                if (!_warned) { _warned = true; _log("Custom key registration failed: " + ex.GetBaseException()); }
            }
        }

        private static void LoadedPostfix(InputManager __instance)
        {
            var actions = _actions.GetValue(__instance) as Dictionary<InputKey, InputAction>;
            var keyboard = _keyboard.GetValue(__instance) as Dictionary<InputKey, bool>;
            string bindings = "unavailable";
            // Joins every effective binding path of Sprint with commas; "unavailable" stays when
            // the dictionary or the Sprint entry is missing.
            if (actions != null && actions.TryGetValue(InputKey.Sprint, out InputAction sprint))
                bindings = string.Join(", ", sprint.bindings.Select(b => b.effectivePath));
            // A null toggle concatenates as an empty string, so the log then reads "keyboard
            // crouch toggle=.".
            bool? toggle = keyboard != null && keyboard.TryGetValue(InputKey.ToggleCrouchKeyboardMouse, out bool v) ? v : (bool?)null;
            _log("Input startup checkpoint: Sprint=" + bindings + "; keyboard crouch toggle=" + toggle + ".");
        }

        private static Exception StartFinalizer(Exception __exception)
        {
            if (__exception != null)
                _log("InputManager.Start failed (saved controls may not have loaded): " + __exception);
            // Returning the same exception keeps it thrown; the finalizer only logs.
            return __exception;
        }
    }
}

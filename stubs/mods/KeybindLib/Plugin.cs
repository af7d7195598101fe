// Stand-in for the KeybindLib mod (not the real mod): custom key bindings for the game's InputManager. Built for the
// game before its input rework, its transpilers inject the queued keys through the InputManager field "inputToggle",
// which the current game no longer has, so patching fails and no custom key is registered.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using KeybindLib.Classes;
using KeybindLib.Patches;
using UnityEngine.InputSystem;

namespace KeybindLib
{
    [BepInPlugin("bulletbot.keybindlib", "KeybindLib", "1.0.0")]
    public class KeybindLibPlugin : BaseUnityPlugin
    {
        internal static KeybindLibPlugin instance;
        internal List<Keybind> registeredKeybinds = new List<Keybind>();

        void Awake()
        {
            instance = this;
            var harmony = new Harmony("bulletbot.keybindlib");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(InputManager), "InitializeInputs"), transpiler: new HarmonyMethod(typeof(InputManagerPatch), nameof(InputManagerPatch.InitializeInputsTranspiler)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(InputManager), "Start"), transpiler: new HarmonyMethod(typeof(InputManagerPatch), nameof(InputManagerPatch.StartTranspiler)));
        }

        /// <summary>Queues a custom key; its InputKey value lies outside the game's own (bit 0x40000000).</summary>
        public static Keybind Register(string name, string defaultBinding, bool? defaultToggle = null, string tag = null)
        {
            var key = (InputKey)(0x40000000 | (instance.registeredKeybinds.Count + 1));
            var keybind = new Keybind(key, new InputAction(name, binding: defaultBinding), tag, defaultToggle == null ? null : new Toggle { defaultValue = defaultToggle.Value });
            instance.registeredKeybinds.Add(keybind);
            return keybind;
        }
    }
}

namespace KeybindLib.Classes
{
    public class Keybind
    {
        public Keybind(InputKey inputKey, InputAction inputAction, string tag, Toggle toggle)
        {
            this.inputKey = inputKey;
            this.inputAction = inputAction;
            this.tag = tag;
            this.toggle = toggle;
        }

        public InputKey inputKey { get; }
        public InputAction inputAction { get; }
        public string tag { get; }
        public Toggle toggle { get; }
    }

    public class Toggle
    {
        public bool defaultValue;
    }
}

namespace KeybindLib.Patches
{
    public static class InputManagerPatch
    {
        // Before InitializeInputs returns: AddKeybinds(this, this.inputToggle).
        public static IEnumerable<CodeInstruction> InitializeInputsTranspiler(IEnumerable<CodeInstruction> instructions)
            => BeforeReturn(instructions, AccessTools.Field(typeof(InputManager), "inputToggle"), nameof(AddKeybinds));

        // Before Start returns: AddToggles(this, this.inputToggle).
        public static IEnumerable<CodeInstruction> StartTranspiler(IEnumerable<CodeInstruction> instructions)
            => BeforeReturn(instructions, AccessTools.Field(typeof(InputManager), "inputToggle"), nameof(AddToggles));

        static List<CodeInstruction> BeforeReturn(IEnumerable<CodeInstruction> instructions, FieldInfo toggles, string hook)
        {
            var code = new List<CodeInstruction>();
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ret)
                {
                    var first = new CodeInstruction(OpCodes.Ldarg_0);
                    instruction.MoveLabelsTo(first);
                    code.Add(first);
                    code.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    code.Add(new CodeInstruction(OpCodes.Ldfld, toggles));
                    code.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(InputManagerPatch), hook)));
                }
                code.Add(instruction);
            }
            return code;
        }

        public static void AddKeybinds(InputManager manager, Dictionary<InputKey, bool> toggles)
        {
            foreach (var keybind in KeybindLibPlugin.instance.registeredKeybinds)
            {
                manager.inputActions[keybind.inputKey] = keybind.inputAction;
                keybind.inputAction.Enable();
                if (keybind.tag != null) manager.tagDictionary[keybind.tag] = keybind.inputKey;
            }
            AddToggles(manager, toggles);
        }

        public static void AddToggles(InputManager manager, Dictionary<InputKey, bool> toggles)
        {
            foreach (var keybind in KeybindLibPlugin.instance.registeredKeybinds.Where(k => k.toggle != null))
                toggles[keybind.inputKey] = keybind.toggle.defaultValue;
        }
    }
}

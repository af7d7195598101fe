/*
 * Makes UpgradeStand.GetWeightedUpgradeExcluding honor MoreUpgrades' per-item skip check and price
 * multiplier by rewriting its IL. Apply needs the marker method it checks for, binds two
 * MoreUpgrades functions to delegates and runs Transpile through Harmony. Transpile finds the one
 * loop over Item candidates, swaps the read of ShopManager's multiplier for a per-item call, and
 * inserts a skip test at the top of the loop body. Any mismatch leaves the IL unchanged and logs
 * once, and _applied reports the outcome back to Apply.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace ValuablesPatchpack
{
    internal static class MoreUpgradesShopCompat
    {
        private static Func<Item, bool> _skip;
        private static Func<Item, float> _multiplier;
        private static Action<string> _log;
        private static bool _warned;
        private static bool _applied;

        internal static bool Apply(HarmonyLib.Harmony harmony, object plugin, Action<string> log)
        {
            if (plugin == null || !ModuleSettings.MoreUpgradesEnabled) return false;
            Assembly assembly = plugin.GetType().Assembly;
            Type patch = assembly.GetType("MoreUpgrades.Patches.UpgradeStandPatch");
            // Without the method named here, Apply returns false without patching; with it present
            // but the API members missing, Apply throws.
            if (patch?.GetMethod("__ModlistOriginal_GetWeightedUpgradeExcludingTranspiler",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) == null)
                return false;
            MethodInfo skipMethod = patch.GetMethod("GetWeightedUpgradeExcluding",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(Item) }, null);
            MethodInfo multiplierMethod = assembly.GetType("MoreUpgrades.Classes.MoreUpgradesAPI")?.GetMethod(
                "ItemValueMultiplier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { typeof(Item) }, null);
            MethodInfo selectMethod = typeof(UpgradeStand).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .SingleOrDefault(m => m.Name == "GetWeightedUpgradeExcluding" && m.GetParameters().Length == 4);
            if (skipMethod == null || multiplierMethod == null || selectMethod == null)
                throw new MissingMemberException("MoreUpgrades shop API changed");
            _skip = AccessTools.MethodDelegate<Func<Item, bool>>(skipMethod);
            _multiplier = AccessTools.MethodDelegate<Func<Item, float>>(multiplierMethod);
            _log = log; _applied = false;
            // Harmony runs the transpiler inside Patch, so _applied is already set when it is read
            // on the next line.
            harmony.Patch(selectMethod, transpiler: new HarmonyMethod(typeof(MoreUpgradesShopCompat), nameof(Transpile)));
            if (_applied) log("MoreUpgrades shop compatibility ready: current upgrade selection respects disabled upgrades and per-item price multipliers.");
            return _applied;
        }

        /// <summary>
        /// The IL calls these static wrappers by MethodInfo, since a delegate held in a field
        /// cannot be the target of a call instruction.
        /// </summary>
        private static bool Skip(Item item) { return _skip(item); }
        private static float Multiplier(Item item) { return _multiplier(item); }

        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = instructions.ToList();
            _applied = false;
            // Candidates are calls to an Item-returning get_Current directly followed by a store
            // to a local; stopping one short of the end keeps code[i + 1] in range.
            int[] getter = Enumerable.Range(0, Math.Max(0, code.Count - 1)).Where(i =>
                code[i].operand is MethodInfo method && method.Name == "get_Current" && method.ReturnType == typeof(Item) && LocalIndex(code[i + 1]) >= 0).ToArray();
            if (getter.Length != 1) return Unchanged(code, "candidate loop not uniquely identified");
            int store = getter[0] + 1, loc = LocalIndex(code[store]);
            if (store + 4 >= code.Count) return Unchanged(code, "candidate loop is incomplete");
            IList<LocalVariableInfo> locals = __originalMethod.GetMethodBody()?.LocalVariables;
            if (locals == null || loc >= locals.Count || locals[loc].LocalType != typeof(Item)) return Unchanged(code, "candidate local type changed");
            // Searches at most 12 instructions past the store for a load of Item.itemType with a
            // bne.un two later, whose label is the loop's continue target. The count keeps i + 2
            // in range. A miss yields 0, which no match can be, since the range starts after the
            // store.
            int filter = Enumerable.Range(store + 1, Math.Min(12, code.Count - store - 3)).FirstOrDefault(i =>
                code[i].operand is FieldInfo f && f.DeclaringType == typeof(Item) && f.Name == "itemType" &&
                (code[i + 2].opcode == OpCodes.Bne_Un || code[i + 2].opcode == OpCodes.Bne_Un_S) && code[i + 2].operand is Label);
            if (filter == 0) return Unchanged(code, "native item-type continue branch changed");
            // The skip test goes in front of this instruction, so an instruction carrying
            // exception-block markers is refused.
            if (code[store + 1].blocks.Count != 0) return Unchanged(code, "candidate boundary has exception metadata");

            // Preserve other lists. Skip disabled mod upgrades only in the exact native per-item filter loop.
            CodeInstruction load = LoadFor(code[store]);
            int[] multiplierReads = Enumerable.Range(0, Math.Max(0, code.Count - 1)).Where(i =>
                code[i].opcode == OpCodes.Ldsfld && code[i].operand is FieldInfo instanceField && instanceField.DeclaringType == typeof(ShopManager) && instanceField.Name == "instance" &&
                code[i + 1].opcode == OpCodes.Ldfld && code[i + 1].operand is FieldInfo multiplierField && multiplierField.DeclaringType == typeof(ShopManager) && multiplierField.Name == "itemValueMultiplier").ToArray();
            if (multiplierReads.Length != 1) return Unchanged(code, "native price multiplier not uniquely identified");
            int multiplierRead = multiplierReads[0];
            // Rewritten in place, two instructions for two: loading the item and calling
            // Multiplier leaves one value on the stack where the field's value was, and labels on
            // the first instruction stay attached.
            code[multiplierRead].opcode = load.opcode; code[multiplierRead].operand = load.operand;
            code[multiplierRead + 1].opcode = OpCodes.Call;
            code[multiplierRead + 1].operand = AccessTools.DeclaredMethod(typeof(MoreUpgradesShopCompat), nameof(Multiplier));

            CodeInstruction itemLoad = LoadFor(code[store]);
            // Labels on the first instruction after the store move to the inserted load, so jumps
            // into the loop body still pass through the skip test.
            code[store + 1].MoveLabelsTo(itemLoad);
            // When Skip returns true, this branches to the same continue target as the native
            // item-type filter. The insert comes after the multiplier edit, so the index
            // multiplierRead stays valid.
            code.InsertRange(store + 1, new[] { itemLoad,
                new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(MoreUpgradesShopCompat), nameof(Skip))),
                new CodeInstruction(OpCodes.Brtrue, code[filter + 2].operand) });
            _applied = true;
            return code;
        }

        private static IEnumerable<CodeInstruction> Unchanged(List<CodeInstruction> code, string reason)
        {
            if (!_warned) { _warned = true; _log?.Invoke("MoreUpgrades shop compatibility skipped: " + reason + ". Native selection retained."); }
            return code;
        }

        /// <summary>
        /// Gives the slot written by a stloc form, or -1 for any other instruction; the operand of
        /// stloc and stloc.s may be a LocalBuilder, a LocalVariableInfo, an int or a byte.
        /// </summary>
        internal static int LocalIndex(CodeInstruction instruction)
        {
            if (instruction.opcode == OpCodes.Stloc_0) return 0; if (instruction.opcode == OpCodes.Stloc_1) return 1;
            if (instruction.opcode == OpCodes.Stloc_2) return 2; if (instruction.opcode == OpCodes.Stloc_3) return 3;
            if (instruction.opcode != OpCodes.Stloc && instruction.opcode != OpCodes.Stloc_S) return -1;
            var builder = instruction.operand as System.Reflection.Emit.LocalBuilder;
            if (builder != null) return builder.LocalIndex;
            var variable = instruction.operand as LocalVariableInfo;
            if (variable != null) return variable.LocalIndex;
            return instruction.operand is int value ? value : instruction.operand is byte index ? index : -1;
        }
        /// <summary>
        /// Builds the matching load for a store: stloc.2 gives ldloc.2, stloc.s gives ldloc.s with
        /// the same operand. Each call makes a new instruction, so the two loads above are
        /// separate.
        /// </summary>
        internal static CodeInstruction LoadFor(CodeInstruction store)
        {
            if (store.opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
            if (store.opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
            if (store.opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
            if (store.opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
            return new CodeInstruction(store.opcode == OpCodes.Stloc_S ? OpCodes.Ldloc_S : OpCodes.Ldloc, store.operand);
        }
    }
}

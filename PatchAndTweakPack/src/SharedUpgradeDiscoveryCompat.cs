/*
 * Rewrites SharedUpgradesPlus's DiscoveredUpgrades so that one AccessTools.Field lookup against
 * StatsManager calls FindField instead, a plain reflection walk that returns null for a missing
 * field. Apply checks the plugin type, method signature and return type, then patches with a
 * transpiler. The transpiler sets _applied only when it finds exactly one matching call, and Apply
 * returns that flag and logs only on success. The matched shape is: load the StatsManager type
 * token, convert it to a Type, load a local, call Field, compare the result with null, and branch
 * on false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValuablesPatchpack
{
    internal static class SharedUpgradeDiscoveryCompat
    {
        /// <summary>
        /// Written by Transpile during harmony.Patch and read back by Apply straight afterwards.
        /// </summary>
        private static bool _applied;

        internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (!ModuleSettings.SharedUpgradesEnabled ||
                plugin?.GetType().FullName != "SharedUpgradesPlus.SharedUpgradesPlus")
                return false;
            var discovery = plugin.GetType().Assembly
                .GetType("SharedUpgradesPlus.Services.DiscoveryService")
                ?.GetMethod("DiscoveredUpgrades",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(StatsManager) }, null);
            if (discovery?.ReturnType.FullName != "SharedUpgradesPlus.Models.DiscoveredUpgradesResult") return false;
            // Reset before patching so a transpiler that finds no site reports false.
            _applied = false;
            harmony.Patch(discovery,
                transpiler: new HarmonyMethod(typeof(SharedUpgradeDiscoveryCompat), "Transpile"));
            if (_applied && log != null)
                log("SharedUpgradesPlus: expected missing-field discovery probes are quiet; native/modded classification and upgrade sharing are unchanged.");
            return _applied;
        }

        // Quiet field lookup: a missing field is an expected answer here and
        // simply yields null.
        internal static FieldInfo FindField(Type type, string name)
        {
            // A null or empty name yields null without any lookup.
            if (string.IsNullOrEmpty(name)) return null;
            // Using DeclaredOnly at each level finds private fields of base classes, which a
            // single lookup on the derived type does not return.
            for (Type current = type; current != null; current = current.BaseType)
            {
                var found = current.GetField(name, BindingFlags.Instance | BindingFlags.Static |
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (found != null) return found;
            }
            return null;
        }

        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            _applied = false;
            // Candidates start at index 3 and stop three before the end, keeping i-3 and i+3 in
            // range; with 10 instructions, i runs from 3 to 6.
            var sites = Enumerable.Range(3, Math.Max(0, code.Count - 6)).Where(i =>
                code[i].opcode == OpCodes.Call && code[i].operand is MethodInfo field &&
                field.DeclaringType == typeof(AccessTools) && field.Name == "Field" &&
                field.ReturnType == typeof(FieldInfo) &&
                field.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(Type), typeof(string) }) &&
                code[i - 3].opcode == OpCodes.Ldtoken && Equals(code[i - 3].operand, typeof(StatsManager)) &&
                code[i - 2].opcode == OpCodes.Call && code[i - 2].operand is MethodInfo type &&
                type.DeclaringType == typeof(Type) && type.Name == "GetTypeFromHandle" &&
                IsLocal(code[i - 1].opcode) &&
                code[i + 1].opcode == OpCodes.Ldnull &&
                code[i + 2].opcode == OpCodes.Call && code[i + 2].operand is MethodInfo inequality &&
                inequality.DeclaringType == typeof(FieldInfo) && inequality.Name == "op_Inequality" &&
                (code[i + 3].opcode == OpCodes.Brfalse || code[i + 3].opcode == OpCodes.Brfalse_S)).ToList();
            // No match, or several matches, leaves the method unchanged.
            if (sites.Count != 1) return code;
            int site = sites[0];
            // Only the call target changes. FindField takes (Type, string) and returns FieldInfo,
            // so the stack and the null comparison that follows stay valid.
            code[site].operand = typeof(SharedUpgradeDiscoveryCompat)
                .GetMethod("FindField", BindingFlags.Static | BindingFlags.NonPublic);
            _applied = true;
            return code;
        }

        /// <summary>
        /// Accepts the load-local opcodes for slots 0 to 3 and the short and long indexed forms.
        /// </summary>
        private static bool IsLocal(OpCode code)
        {
            return code == OpCodes.Ldloc || code == OpCodes.Ldloc_S || code == OpCodes.Ldloc_0 ||
                code == OpCodes.Ldloc_1 || code == OpCodes.Ldloc_2 || code == OpCodes.Ldloc_3;
        }
    }
}

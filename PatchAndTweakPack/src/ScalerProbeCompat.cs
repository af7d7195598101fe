/*
 * Rewrites ScalerCore's EnemyHandler.FindGroundMarker(EnemyParent, Transform) so that its
 * reflective lookup of the feetTransform field calls SharedUpgradeDiscoveryCompat.FindField
 * instead of AccessTools.Field. Apply proceeds only for a plugin typed exactly ScalerCore.Plugin
 * that has a method with that signature returning Transform. It reports success only if Transpile,
 * run during Patch, changed exactly one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class ScalerProbeCompat
    {
        static bool _applied;

        internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (!ModuleSettings.ScalerCoreEnabled || plugin?.GetType().FullName != "ScalerCore.Plugin") return false;
            var method = plugin.GetType().Assembly.GetType("ScalerCore.Handlers.EnemyHandler")
                ?.GetMethod("FindGroundMarker", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                    null, new[] { typeof(EnemyParent), typeof(Transform) }, null);
            if (method?.ReturnType != typeof(Transform)) return false;
            _applied = false;
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ScalerProbeCompat), nameof(Transpile)));
            if (_applied) log?.Invoke("ScalerCore: expected missing feetTransform probes are quiet; ground-marker lookup, fallback and scaling remain unchanged.");
            return _applied;
        }

        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            _applied = false;
            // Local-variable store and load opcodes in their short, long and numbered forms.
            bool IsStore(OpCode op) => op == OpCodes.Stloc || op == OpCodes.Stloc_S || op == OpCodes.Stloc_0 || op == OpCodes.Stloc_1 || op == OpCodes.Stloc_2 || op == OpCodes.Stloc_3;
            bool IsLoad(OpCode op) => op == OpCodes.Ldloc || op == OpCodes.Ldloc_S || op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3;
            // The range starts at 1 and yields Count - 4 indices, so code[i - 1] and code[i + 3]
            // always exist; with 10 instructions, i runs from 1 to 6. The match is ldstr
            // feetTransform, AccessTools.Field(Type, string), a local store, a local load and
            // ldnull.
            var lookups = Enumerable.Range(1, Math.Max(0, code.Count - 4)).Where(i =>
                code[i].opcode == OpCodes.Call && code[i].operand is MethodInfo method &&
                method.DeclaringType == typeof(AccessTools) && method.Name == nameof(AccessTools.Field) &&
                method.ReturnType == typeof(FieldInfo) && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(Type), typeof(string) }) &&
                code[i - 1].opcode == OpCodes.Ldstr && Equals(code[i - 1].operand, "feetTransform") &&
                IsStore(code[i + 1].opcode) && IsLoad(code[i + 2].opcode) && code[i + 3].opcode == OpCodes.Ldnull).ToArray();
            // Zero or several matches leave the method unchanged.
            if (lookups.Length != 1) return code;
            // Only the operand changes, so the Type and name already pushed are passed to
            // FindField instead.
            code[lookups[0]].operand = typeof(SharedUpgradeDiscoveryCompat).GetMethod(nameof(SharedUpgradeDiscoveryCompat.FindField), BindingFlags.Static | BindingFlags.NonPublic);
            _applied = true;
            return code;
        }
    }
}

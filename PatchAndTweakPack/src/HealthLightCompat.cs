/*
 * Lets health packs from enabled, attributed sources skip the light-intensity step of LightLogic
 * when their light is missing, while the rest of the method runs as usual. Apply rewrites
 * LightLogic with Transpile first, and adds StartPrefix to Start only when that rewrite succeeds.
 * StartPrefix records a per-instance Policy, and the injected OmitLight call reads it every time
 * the step is reached. Transpile reports success through the shared _adapted flag, so Apply clears
 * it before patching and checks it right after.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    // Source attribution is the asset owner, not mere namespace adjacency. The
    // light omission preserves healing, consumption and the native animation.
    internal static class HealthLightCompat
    {
        /// <summary>
        /// _silly enables the name-based owner fallback in StartPrefix; _adapted becomes true only
        /// when Transpile has inserted the branch.
        /// </summary>
        private static bool _silly, _adapted;
        private static Action<string> _log;
        /// <summary>
        /// Weak keys let destroyed packs drop their entries; ConditionalWeakTable.Add throws on an
        /// existing key, so StartPrefix removes first.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemHealthPack, Policy> Policies =
            new ConditionalWeakTable<ItemHealthPack, Policy>();
        /// <summary>
        /// Holds one entry per owner and prefab pair, so each pair is logged once per process.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static readonly FieldInfo PackLight = typeof(ItemHealthPack).GetField("propLight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo LightComponent = typeof(PropLight).GetField("lightComponent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private sealed class Policy { public string Owner; public string Name; }
        /// <summary>
        /// Reads CodeInstruction.labels by reflection and yields null if the field is absent, which
        /// makes Transpile leave the method unchanged.
        /// </summary>
        private static IList Labels(CodeInstruction instruction) =>
            typeof(CodeInstruction).GetField("labels")?.GetValue(instruction) as IList;

        // Returns true only after the IL adaptation has been applied.
        internal static bool Apply(Harmony harmony, bool silly, Action<string> log)
        {
            _silly = silly; _log = log;
            MethodInfo start = typeof(ItemHealthPack).GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo light = typeof(ItemHealthPack).GetMethod("LightLogic", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (start == null || light == null || PackLight?.FieldType != typeof(PropLight) || LightComponent?.FieldType != typeof(Light)) return false;
            _adapted = false;
            harmony.Patch(light, transpiler: new HarmonyMethod(typeof(HealthLightCompat), nameof(Transpile)));
            // On false, LightLogic keeps its IL and Start gets no prefix, so no policy is ever
            // recorded.
            if (!_adapted) return false;
            harmony.Patch(start, prefix: new HarmonyMethod(typeof(HealthLightCompat), nameof(StartPrefix)));
            log?.Invoke("Source-attributed health items: omit only a nonexistent consumption light; native fade timing, material emission, healing and item consumption remain intact.");
            return true;
        }

        internal static void StartPrefix(ItemHealthPack __instance)
        {
            if (__instance == null) return;
            Policies.Remove(__instance);
            ItemVisualSource source = __instance.GetComponentInParent<ItemVisualSource>();
            // Strips each trailing "(Clone)" (seven characters) plus whitespace, e.g. "Item Health
            // Pizza (Clone)(Clone)" becomes "Item Health Pizza (Clone)", then "Item Health Pizza".
            string prefab = __instance.gameObject.name;
            while (prefab.EndsWith("(Clone)", StringComparison.Ordinal)) prefab = prefab.Substring(0, prefab.Length - 7).TrimEnd();
            string owner = source?.Owner;
            // Retained SillyValuables diagnostic fallback only when provenance is absent.
            if (owner == null && _silly && (prefab == "Item Health Turkey Leg" || prefab == "Item Health Pizza"))
                owner = "Sangrento.SillyValuables";
            // No policy for unattributed packs, the two semibotrpg owners, or an owner whose
            // module is disabled at Start.
            if (string.IsNullOrEmpty(owner) || owner == "rpgmod.semibotrpg" || owner == "nakeem.semibotrpg" || !ModuleSettings.EnabledFor(owner)) return;
            Policies.Add(__instance, new Policy { Owner = owner, Name = source?.PrefabName ?? prefab });
        }

        internal static bool OmitLight(ItemHealthPack pack)
        {
            Policy policy;
            // The module setting is checked again here, so disabling it after Start brings back
            // the native light step.
            if (pack == null || !Policies.TryGetValue(pack, out policy) || !ModuleSettings.EnabledFor(policy.Owner)) return false;
            PropLight prop = PackLight.GetValue(pack) as PropLight;
            // Unity's overloaded != treats a destroyed Light as null, so only a live Light keeps
            // the native step.
            if (prop != null && LightComponent.GetValue(prop) is Light light && light != null) return false;
            // The use animation may run repeatedly; preserving its timer while
            // skipping the unavailable channel keeps consumption unchanged.
            if (Reported.Add(policy.Owner + "|" + policy.Name))
                _log?.Invoke($"[{policy.Owner}] {policy.Name}: skipped only the missing health-use light; native healing, consumption, fade timer and material animation retained.");
            return true;
        }

        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> code = instructions.ToList();
            _adapted = false;
            // A method that already calls OmitLight is returned unchanged, leaving _adapted false.
            if (code.Any(c => c.operand is MethodInfo m && m.DeclaringType == typeof(HealthLightCompat) && m.Name == nameof(OmitLight))) return code;
            // The single store to originalIntensity marks the end of the light span.
            int[] defaults = Enumerable.Range(0, code.Count).Where(i => code[i].opcode == OpCodes.Stfld && code[i].operand is FieldInfo f && f.DeclaringType == typeof(PropLight) && f.Name == "originalIntensity").ToArray();
            if (defaults.Length != 1) return code;
            int end = defaults[0];
            // The span starts at the only this.propLight.lightComponent load before that store
            // whose range to the store contains Light.set_intensity.
            int[] uses = Enumerable.Range(0, Math.Max(0, code.Count - 2)).Where(i => code[i].opcode == OpCodes.Ldarg_0 && code[i + 1].opcode == OpCodes.Ldfld && Equals(code[i + 1].operand, PackLight) && code[i + 2].opcode == OpCodes.Ldfld && code[i + 2].operand is FieldInfo ch && ch.DeclaringType == typeof(PropLight) && ch.Name == "lightComponent" && i < end && code.Skip(i).Take(end - i).Any(c => c.operand is MethodInfo m && m.DeclaringType == typeof(Light) && m.Name == "set_intensity")).ToArray();
            // The instruction after the store must begin loading this.material, which becomes the
            // branch target.
            if (uses.Length != 1 || end + 2 >= code.Count || code[end + 1].opcode != OpCodes.Ldarg_0 || code[end + 2].opcode != OpCodes.Ldfld || !(code[end + 2].operand is FieldInfo mat) || mat.DeclaringType != typeof(ItemHealthPack) || mat.Name != "material") return code;
            int start = uses[0];
            CodeInstruction[] span = code.Skip(start).Take(end - start + 1).ToArray();
            MethodInfo[] calls = span.Select(c => c.operand).OfType<MethodInfo>().ToArray();
            // The span's calls must be exactly AnimationCurve.Evaluate, Light.set_intensity and
            // Light.get_intensity, in that order.
            if (calls.Length != 3 || calls[0].DeclaringType != typeof(AnimationCurve) || calls[0].Name != "Evaluate" || calls[1].DeclaringType != typeof(Light) || calls[1].Name != "set_intensity" || calls[2].DeclaringType != typeof(Light) || calls[2].Name != "get_intensity") return code;
            // Only a linear span: no branch, no foreign store, no protected
            // block, and no label past its first instruction.
            if (span.Any(c => c.blocks.Count != 0 || c.opcode.FlowControl == FlowControl.Branch || c.opcode.FlowControl == FlowControl.Cond_Branch || (c.opcode == OpCodes.Stfld && !Equals(c.operand, code[end].operand))) || span.Any(c => Labels(c) == null) || span.Skip(1).Any(c => Labels(c).Count != 0) || Labels(code[end + 1]) == null) return code;
            Label skip = generator.DefineLabel(); Labels(code[end + 1]).Add(skip);
            // Moving the labels to the new ldarg.0 routes every jump into the span through the
            // OmitLight check.
            CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0); code[start].MoveLabelsTo(load);
            // Inserts: load this, call OmitLight, and branch past the span, including the
            // originalIntensity store, when it returns true.
            code.InsertRange(start, new[] { load, new CodeInstruction(OpCodes.Call, typeof(HealthLightCompat).GetMethod(nameof(OmitLight), BindingFlags.Static | BindingFlags.NonPublic)), new CodeInstruction(OpCodes.Brtrue, skip) });
            _adapted = true; return code;
        }
    }
}

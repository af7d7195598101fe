/*
 * Lets PhysGrabObject.OverrideTimersTick survive a missing Collider when it restores a physics
 * material, by turning its single Collider.material assignment into a call to RestoreMaterial.
 * Apply patches the method and reports success only if Transpile, which Harmony runs during the
 * Patch call, found the exact GetComponent<Collider>, SemiFunc.PhysicMaterialPhysGrabObject,
 * set_material sequence and set _adapted. At run time RestoreMaterial skips the assignment for a
 * null collider only when ModuleSettings enables the item's source. It logs each source and prefab
 * pair at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class ColliderMaterialCompat
    {
        /// <summary>
        /// _adapted is written by Transpile and read by Apply right after Patch returns, so it only
        /// describes the patch call just made.
        /// </summary>
        static Action<string> _log; static bool _adapted;
        internal static bool Apply(Harmony harmony, Action<string> log)
        {
            _log = log;
            var method = typeof(PhysGrabObject).GetMethod("OverrideTimersTick", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (method == null) return false;
            _adapted = false;
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ColliderMaterialCompat), nameof(Transpile)));
            if (_adapted) log?.Invoke("Source-owned item collider reset: ignore only an absent Collider during material restoration; native timers, valid collider materials and physics components remain unchanged.");
            return _adapted;
        }
        /// <summary>
        /// Caches source attribution for each object; the weak table lets destroyed PhysGrabObjects
        /// be collected without any removal code.
        /// </summary>
        static readonly ConditionalWeakTable<PhysGrabObject, Policy> Policies = new ConditionalWeakTable<PhysGrabObject, Policy>();
        /// <summary>
        /// Logged Owner|Name keys shared by all objects, capped at 256 entries in RestoreMaterial.
        /// </summary>
        static readonly HashSet<string> Reported = new HashSet<string>();
        sealed class Policy { internal string Owner, Name, Key; internal bool Reported; }
        /// <summary>
        /// Looks up the nearest ItemVisualSource on the object or its parents once. An unattributed
        /// object gets a null Owner and its GameObject name, so an object named Crate gets the key
        /// unknown|Crate.
        /// </summary>
        static Policy PolicyFor(PhysGrabObject owner)
        {
            if (Policies.TryGetValue(owner, out var existing)) return existing;
            var source = owner.GetComponentInParent<ItemVisualSource>();
            var policy = new Policy { Owner = source?.Owner, Name = source?.PrefabName ?? owner.gameObject.name };
            policy.Key = (policy.Owner ?? "unknown") + "|" + policy.Name;
            Policies.Add(owner, policy);
            return policy;
        }
        static void RestoreMaterial(Collider collider, PhysicsMaterial material, PhysGrabObject owner)
        {
            // Only a null collider with a known owner is handled; every other case falls through
            // to the plain assignment.
            if (collider == null && owner != null)
            {
                var policy = PolicyFor(owner);
                // The rpgmod.semibotrpg source is never tolerated or logged; any other source is
                // tolerated only when it has an owner that ModuleSettings enables.
                bool semiBot = policy.Owner == "rpgmod.semibotrpg", enabled = !semiBot && !string.IsNullOrEmpty(policy.Owner) && ModuleSettings.EnabledFor(policy.Owner);
                // Unattributed objects are logged only while component diagnostics are on. Each
                // object reports once, and a key is logged only while fewer than 256 keys are
                // recorded.
                if (!policy.Reported && !semiBot && (enabled || (string.IsNullOrEmpty(policy.Owner) && ModuleSettings.ComponentDiagnostics)))
                {
                    policy.Reported = true;
                    if (Reported.Count < 256 && Reported.Add(policy.Key)) _log?.Invoke("Collider material reset on " + policy.Name + " (source " + (policy.Owner ?? "unattributed") + "): " + (enabled ? "ignored the missing Collider only; no components/cache entries changed." : "missing Collider; original exception retained."));
                }
                // When not enabled, the assignment below still runs on the null collider, so the
                // original failure is kept.
                if (enabled) return;
            }
            collider.material = material;
        }
        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            _adapted = false;
            // Leaves the method untouched when any instruction already calls into this class.
            if (code.Any(c => c.operand is MethodInfo added && added.DeclaringType == typeof(ColliderMaterialCompat))) return code;
            bool Matches(CodeInstruction c)
            {
                if (c.opcode != OpCodes.Callvirt || !(c.operand is MethodInfo m) || m.DeclaringType != typeof(Collider) || m.Name != "set_material") return false;
                return m.GetParameters().Select(x => x.ParameterType).SequenceEqual(new[] { typeof(PhysicsMaterial) });
            }
            var assignments = Enumerable.Range(0, code.Count).Where(i => Matches(code[i])).ToArray();
            // Requires exactly one material assignment, with two earlier instructions available to
            // inspect.
            if (assignments.Length != 1 || assignments[0] < 2) return code;
            int cursor = assignments[0];
            if (!(code[cursor - 1].operand is MethodInfo source) || source.DeclaringType != typeof(SemiFunc) || source.Name != "PhysicMaterialPhysGrabObject") return code;
            // The setter must be fed directly by GetComponent<Collider>() and then
            // SemiFunc.PhysicMaterialPhysGrabObject, and must sit outside any exception block so
            // the insertion cannot shift a try boundary.
            if (!(code[cursor - 2].operand is MethodInfo component) || component.Name != "GetComponent" || !component.IsGenericMethod || !component.GetGenericArguments().SequenceEqual(new[] { typeof(Collider) }) || code[cursor].blocks.Count != 0) return code;
            // The stack already holds collider and material. Pushing this and turning callvirt
            // into a static call matches RestoreMaterial(collider, material, owner). Labels move
            // to the new ldarg so branches that targeted the setter still run the push.
            var ldarg = new CodeInstruction(OpCodes.Ldarg_0);
            code[cursor].MoveLabelsTo(ldarg);
            code[cursor].opcode = OpCodes.Call;
            code[cursor].operand = typeof(ColliderMaterialCompat).GetMethod(nameof(RestoreMaterial), BindingFlags.Static | BindingFlags.NonPublic);
            code.Insert(cursor, ldarg);
            _adapted = true;
            return code;
        }
    }
}

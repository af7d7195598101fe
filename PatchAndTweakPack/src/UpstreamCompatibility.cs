/*
 * Applies three runtime Harmony adaptations, each only after confirming the target method and the
 * expected instruction pattern exist. Each Apply returns whether the change took effect and logs a
 * line when it did. For FragileValuables, a prefix skips one UI handler when the discover graphic
 * has no target. For PhysGrabObject.OverrideTimersTick, one collider material assignment is
 * rerouted through a helper that may skip a null Collider. For ScalerCore, one field lookup call
 * is swapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class FragileValuablesCompat
{
    internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
    {
        if (plugin == null || !ModuleSettings.FragileEnabled) return false;
        // A missing type or method leaves target null, which then fails the void-return check.
        MethodInfo target = plugin.GetType().Assembly
            .GetType("REPO_FragileValuables.UI.ValuableUIPatcher")?
            .GetMethod("OnStart", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(ValuableDiscoverGraphic.State).MakeByRefType(), typeof(ValuableDiscoverGraphic) }, null);
        if (target?.ReturnType != typeof(void)) return false;
        var body = PatchProcessor.ReadMethodBody(target).ToArray();
        // The handler body must read ValuableDiscoverGraphic.target and call
        // GetComponent<ValuableObject>; otherwise the handler is left unpatched.
        if (!body.Any(i => i.Value is FieldInfo f && f.DeclaringType == typeof(ValuableDiscoverGraphic) && f.Name == "target") ||
            !body.Any(i => i.Value is MethodInfo m && m.Name == "GetComponent" && m.IsGenericMethod &&
                           m.GetGenericArguments().SequenceEqual(new[] { typeof(ValuableObject) }))) return false;
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(FragileValuablesCompat), nameof(TargetAvailable)));
        log?.Invoke("FragileValuables: skip only its discovery-color customization when no target exists; native discovery and item behavior remain active.");
        return true;
    }
    /// <summary>
    /// Harmony binds __1 to the handler's second argument. Returning false skips the handler, which
    /// happens only while the module is enabled and the graphic or its target is null.
    /// </summary>
    private static bool TargetAvailable(ValuableDiscoverGraphic __1) => !ModuleSettings.FragileEnabled || __1 != null && __1.target != null;
}

internal static class ColliderMaterialCompat
{
    /// <summary>
    /// Per-object attribution cache; its entries do not keep a PhysGrabObject alive.
    /// </summary>
    private static readonly ConditionalWeakTable<PhysGrabObject, Policy> Policies = new();
    private static readonly HashSet<string> Reported = new();
    private static Action<string> _log;
    private static bool _adapted;
    internal static bool Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        MethodInfo method = typeof(PhysGrabObject).GetMethod("OverrideTimersTick", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (method == null) return false;
        _adapted = false;
        harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ColliderMaterialCompat), nameof(Transpile)));
        if (_adapted) log?.Invoke("Source-owned item collider reset: ignore only an absent Collider during material restoration; native timers, valid collider materials and physics components remain unchanged.");
        return _adapted;
    }
    private sealed class Policy { internal string Owner, Name, Key; internal bool Reported; }
    /// <summary>
    /// Owner and name come from the nearest ItemVisualSource among the parents, falling back to the
    /// object's name, and are fixed at first lookup. With no source, Key becomes "unknown|"
    /// followed by the name.
    /// </summary>
    private static Policy PolicyFor(PhysGrabObject owner)
    {
        if (Policies.TryGetValue(owner, out Policy existing)) return existing;
        var source = owner.GetComponentInParent<ItemVisualSource>();
        var policy = new Policy { Owner = source?.Owner, Name = source?.PrefabName ?? owner.gameObject.name };
        policy.Key = (policy.Owner ?? "unknown") + "|" + policy.Name;
        Policies.Add(owner, policy);
        return policy;
    }
    /// <summary>
    /// Stands in for the Collider.set_material call and receives the collider, the material and the
    /// PhysGrabObject. Only a null collider on an attributed, enabled, non-excluded owner skips the
    /// assignment. Every other case runs the same assignment as the unpatched code.
    /// </summary>
    private static void RestoreMaterial(Collider collider, PhysicsMaterial material, PhysGrabObject owner)
    {
        if (collider == null && owner != null)
        {
            var policy = PolicyFor(owner);
            bool excluded = policy.Owner == "rpgmod.semibotrpg" || policy.Owner == "nakeem.semibotrpg";
            bool enabled = !excluded && !string.IsNullOrEmpty(policy.Owner) && ModuleSettings.EnabledFor(policy.Owner);
            if (!policy.Reported && !excluded &&
                (enabled || string.IsNullOrEmpty(policy.Owner) && ModuleSettings.ComponentDiagnostics))
            {
                policy.Reported = true;
                // Logs at most once per object and once per owner|name key, and stops adding keys
                // after 256.
                if (Reported.Count < 256 && Reported.Add(policy.Key))
                    _log?.Invoke("Collider material reset on " + policy.Name + " (source " + (policy.Owner ?? "unattributed") + "): " +
                                 (enabled ? "ignored the missing Collider only; no components/cache entries changed." : "missing Collider; original exception retained."));
            }
            if (enabled) return;
        }
        collider.material = material;
    }
    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        _adapted = false;
        // An already adapted body is returned unchanged with _adapted false, so a repeated Apply
        // returns false.
        if (code.Any(c => c.operand is MethodInfo t && t.DeclaringType == typeof(ColliderMaterialCompat))) return code;
        int[] calls = Enumerable.Range(0, code.Count).Where(i =>
        {
            if (code[i].opcode != OpCodes.Callvirt || code[i].operand is not MethodInfo m || m.DeclaringType != typeof(Collider) ||
                m.Name != "set_material") return false;
            return m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(PhysicsMaterial) });
        }).ToArray();
        // Requires exactly one setter call with at least two instructions before it, because those
        // two are inspected next. The setter must also sit outside any exception block.
        if (calls.Length != 1 || calls[0] < 2) return code;
        int call = calls[0];
        if (code[call - 1].operand is not MethodInfo source || source.DeclaringType != typeof(SemiFunc) ||
            source.Name != "PhysicMaterialPhysGrabObject" || code[call - 2].operand is not MethodInfo getComponent ||
            getComponent.Name != "GetComponent" || !getComponent.IsGenericMethod ||
            !getComponent.GetGenericArguments().SequenceEqual(new[] { typeof(Collider) }) || code[call].blocks.Count != 0) return code;

        // ldarg.0 pushes the PhysGrabObject as RestoreMaterial's third argument. Moving the
        // setter's labels onto this load keeps any branch to the setter running the load first.
        CodeInstruction load = new(OpCodes.Ldarg_0);
        code[call].MoveLabelsTo(load);
        code[call].opcode = OpCodes.Call;
        code[call].operand = typeof(ColliderMaterialCompat).GetMethod(nameof(RestoreMaterial), BindingFlags.Static | BindingFlags.NonPublic);
        code.Insert(call, load);
        _adapted = true;
        return code;
    }
}

internal static class ScalerProbeCompat
{
    private static bool _applied;
    internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
    {
        if (!ModuleSettings.ScalerCoreEnabled || plugin?.GetType().FullName != "ScalerCore.Plugin") return false;
        MethodInfo target = plugin.GetType().Assembly.GetType("ScalerCore.Handlers.EnemyHandler")?
            .GetMethod("FindGroundMarker", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(EnemyParent), typeof(Transform) }, null);
        if (target?.ReturnType != typeof(Transform)) return false;
        _applied = false;
        harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ScalerProbeCompat), nameof(Transpile)));
        if (_applied) log?.Invoke("ScalerCore: expected missing feetTransform probes are quiet; ground-marker lookup, fallback and scaling remain unchanged.");
        return _applied;
    }
    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        _applied = false;
        // Scans indices 1 through Count-4, so the instruction before and the three after each
        // candidate exist; with 10 instructions that is 1 through 6. The pattern is ldstr
        // "feetTransform", AccessTools.Field(Type, string), a local store, a local load and
        // ldnull.
        int[] calls = Enumerable.Range(1, Math.Max(0, code.Count - 4)).Where(i =>
            code[i].opcode == OpCodes.Call && code[i].operand is MethodInfo m && m.DeclaringType == typeof(AccessTools) &&
            m.Name == "Field" && m.ReturnType == typeof(FieldInfo) &&
            m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(Type), typeof(string) }) &&
            code[i - 1].opcode == OpCodes.Ldstr && Equals(code[i - 1].operand, "feetTransform") && IsStore(code[i + 1].opcode) &&
            IsLoad(code[i + 2].opcode) && code[i + 3].opcode == OpCodes.Ldnull).ToArray();
        if (calls.Length != 1) return code;
        // Only the called method changes. The following store and null comparison stay in place,
        // so the replacement must accept the same two arguments and return a FieldInfo.
        code[calls[0]].operand = typeof(SharedUpgradeDiscoveryCompat).GetMethod(nameof(SharedUpgradeDiscoveryCompat.FindField),
            BindingFlags.Static | BindingFlags.NonPublic);
        _applied = true;
        return code;
    }
    /// <summary>
    /// These accept the long, short and indexed opcode forms, but do not check that the store and
    /// load use the same local.
    /// </summary>
    private static bool IsStore(OpCode op) => op == OpCodes.Stloc || op == OpCodes.Stloc_S || op == OpCodes.Stloc_0 || op == OpCodes.Stloc_1 || op == OpCodes.Stloc_2 || op == OpCodes.Stloc_3;
    private static bool IsLoad(OpCode op) => op == OpCodes.Ldloc || op == OpCodes.Ldloc_S || op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3;
}

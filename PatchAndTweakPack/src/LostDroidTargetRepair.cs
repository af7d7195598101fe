/*
 * Rewrites one distance check in the Lost Droid's StateRSwing so that a missing target no longer
 * breaks it. Apply confirms the plugin, type, method and field shapes, then runs FindDistance over
 * a copy of the body. It installs the GuardDistance transpiler only when exactly one matching
 * pattern is found. GuardDistance repeats that search on the instructions Harmony supplies and
 * folds the Vector3.Distance computation into one call to DistanceOrOutOfRange. It returns the
 * body unchanged if the pattern or its labels do not line up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class LostDroidTargetRepair
{
    /// <summary>
    /// Binding flags for finding _targetPlayer on the droid type itself, whatever its visibility,
    /// without searching base classes.
    /// </summary>
    private const BindingFlags SourceField = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Reflection handle on CodeInstruction's labels field; GuardDistance reads it to make sure no
    /// jump lands inside the span it rewrites.
    /// </summary>
    private static readonly FieldInfo Labels = typeof(CodeInstruction).GetField("labels");

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        if (!ModuleSettings.WesleysEnemiesEnabled || !Chainloader.PluginInfos.TryGetValue("WesleysEnemies", out var info) || info.Instance == null) return;
        var droid = info.Instance.GetType().Assembly.GetType("WesleysEnemies.AI.LostDroid");
        if (droid == null || !typeof(Component).IsAssignableFrom(droid)) return;
        var method = AccessTools.DeclaredMethod(droid, "StateRSwing", Type.EmptyTypes);
        if (method?.ReturnType != typeof(void) || method.IsStatic) return;
        var target = AccessTools.DeclaredField(droid, "_targetPlayer");
        if (target?.FieldType != typeof(PlayerAvatar)) return;

        // Turns the raw opcode/operand pairs into CodeInstruction objects so that this dry run and
        // the transpiler can share the same matcher.
        var code = PatchProcessor.ReadMethodBody(method).Select(i => new CodeInstruction(i.Key, i.Value)).ToList();
        if (FindDistance(code, target) < 0) return;
        harmony.Patch(method, transpiler: new(typeof(LostDroidTargetRepair), nameof(GuardDistance)));
        log?.Invoke("Wesley's Enemies: Lost Droid now follows its existing out-of-range swing transition if its target disappears.");
    }

    private static int FindDistance(List<CodeInstruction> code, FieldInfo target)
    {
        var transform = typeof(Component).GetProperty("transform")?.GetGetMethod();
        var position = typeof(Transform).GetProperty("position")?.GetGetMethod();
        var distance = typeof(Vector3).GetMethod("Distance", new[] { typeof(Vector3), typeof(Vector3) });
        if (target == null || transform == null || position == null || distance == null) return -1;

        int found = -1;
        // The bound keeps i through i+7 in range; the length check on the five-instruction window
        // below covers the rest.
        for (int i = 0; i + 7 < code.Count; i++)
        {
            // Matches target.transform.position and this.transform.position passed to
            // Vector3.Distance; whatever loads the object before index i is left in place.
            if (code[i].opcode != OpCodes.Ldfld || !Equals(code[i].operand, target) || !Equals(code[i + 1].operand, transform) || !Equals(code[i + 2].operand, position) || code[i + 3].opcode != OpCodes.Ldarg_0 || !Equals(code[i + 4].operand, transform) || !Equals(code[i + 5].operand, position) || !Equals(code[i + 6].operand, distance)) continue;
            var local = code.Skip(i + 7).Take(5).ToArray();
            // The result must then be stored to a local, reloaded, compared less-than against 1f
            // and stored again, so only the within-one-unit check is accepted.
            if (local.Length != 5 || local[0].opcode != OpCodes.Stloc_S || local[1].opcode != OpCodes.Ldloc_S || !Equals(local[0].operand, local[1].operand) || local[2].opcode != OpCodes.Ldc_R4 || !Equals(local[2].operand, 1f) || local[3].opcode != OpCodes.Clt || local[4].opcode != OpCodes.Stloc_S) continue;
            // A second match returns -1, so a body with more than one match is never patched.
            if (found >= 0) return -1; found = i;
        }
        return found;
    }

    private static IEnumerable<CodeInstruction> GuardDistance(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var code = instructions.ToList();
        var index = FindDistance(code, __originalMethod.DeclaringType.GetField("_targetPlayer", SourceField));
        // A label or exception block on index+1 through index+6 means control could enter
        // mid-sequence, so the code is returned unmodified; an unreadable labels field counts the
        // same way.
        if (index < 0 || code.Skip(index + 1).Take(6).Any(i => Labels?.GetValue(i) is not System.Collections.IList labels || labels.Count != 0 || i.blocks.Count != 0)) return code;

        // The stack now holds the target from the ldfld and then this, which matches
        // DistanceOrOutOfRange's two parameters; its float result feeds the unchanged stloc.
        code[index + 1].opcode = OpCodes.Ldarg_0; code[index + 1].operand = null;
        code[index + 2].opcode = OpCodes.Call; code[index + 2].operand = typeof(LostDroidTargetRepair).GetMethod(nameof(DistanceOrOutOfRange), BindingFlags.NonPublic | BindingFlags.Static);
        // The remaining four instructions become nops rather than being removed, which keeps the
        // instruction count and positions stable.
        for (int i = index + 3; i <= index + 6; i++) { code[i].opcode = OpCodes.Nop; code[i].operand = null; }
        return code;
    }

    /// <summary>
    /// Unity's null check also catches a destroyed avatar; for such a target the +Infinity result
    /// makes the following "less than 1f" comparison false.
    /// </summary>
    private static float DistanceOrOutOfRange(PlayerAvatar target, Component source) => target == null ? float.PositiveInfinity : Vector3.Distance(target.transform.position, source.transform.position);
}

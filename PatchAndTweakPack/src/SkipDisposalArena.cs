/*
 * Optionally skips the disposal arena after a lost level by retargeting one IsLevelArena call
 * inside RunManager.ChangeLevel. Apply binds the host-side setting and installs the transpiler,
 * which checks the surrounding instruction pattern before swapping that call for ArenaOrSkip; any
 * mismatch leaves the method as it was and logs why. At run time ArenaOrSkip answers true for real
 * arenas and, when the skip applies, for ordinary levels too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValuablesPatchpack;

internal static class SkipDisposalArena
{
    // Optional only: False leaves the game's existing post-loss handling completely unchanged.
    private static ConfigEntry<bool>? _skip;
    private static readonly FieldInfo? Labels = typeof(CodeInstruction).GetField("labels");
    private static Action<string>? _log;

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        _skip = ModuleSettings.File.Bind("Run flow", "Skip disposal arena", false,
            "Skip the disposal arena after a failed level and use the game's normal post-arena cleanup instead. "
            + "Multiplayer returns everyone to the lobby menu; offline starts a fresh run. The loss still resets "
            + "progress and uses normal failed-save handling. Only the current host's choice applies. "
            + "Save changes before the next loss; no restart needed.");
        // The match is on exact parameter types, so a changed signature makes Find return null and
        // the feature stays off.
        var method = Find(typeof(RunManager), "ChangeLevel",
            typeof(bool), typeof(bool), typeof(RunManager.ChangeLevelType));
        if (method == null) { log?.Invoke("Skip disposal arena unavailable: native run transition API changed."); return; }
        harmony.Patch(method, transpiler: new HarmonyMethod(typeof(SkipDisposalArena),
            nameof(Transpile)));
    }

    // Requires configuration, session authority, and a normal levelled run.
    private static bool ArenaOrSkip(Level level)
        => SemiFunc.IsLevelArena(level) || (_skip != null && _skip.Value
           && SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel(level));

    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var helper = Find(typeof(SkipDisposalArena), nameof(ArenaOrSkip), typeof(Level));
        // Code that already calls ArenaOrSkip is returned unchanged, so it is not rewritten twice.
        if (code.Any(i => i.Calls(helper))) return code;
        var arena = Find(typeof(SemiFunc), "IsLevelArena", typeof(Level));
        var reset = Find(typeof(RunManager), "ResetProgress");
        var select = Find(typeof(RunManager), "SetArenaLevel");
        if (arena == null || reset == null || select == null) return Unsupported(code);
        // Exactly two IsLevelArena calls and one SetArenaLevel call are required; only the first
        // arena check is rewritten.
        int[] checks = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(arena)).ToArray();
        int[] selects = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(select)).ToArray();
        if (checks.Length != 2 || selects.Length != 1)
            return Unsupported(code);
        int first = checks[0], placement = selects[0];
        // Bounds are checked before first + 3 and placement + 1 are indexed, and the first check
        // must be followed by a brfalse.
        if (first + 3 >= code.Count || placement <= first + 3 || placement + 1 >= code.Count || !FalseBranch(code[first + 1]))
            return Unsupported(code);
        // The brfalse target must be the labelled ldarg.0 just before SetArenaLevel, and the true
        // path must start with ldarg.0 and a ResetProgress call; so when the helper returns true
        // on a normal level, execution falls through to ResetProgress instead of branching toward
        // the arena selection.
        if (code[first + 1].operand is not Label end || code[placement - 1].opcode != OpCodes.Ldarg_0
            || !HasLabel(code[placement - 1], end) || code[first + 2].opcode != OpCodes.Ldarg_0
            || !code[first + 3].Calls(reset))
            return Unsupported(code);
        // Some earlier ldarg.2, the method's second bool, must be followed by a brfalse whose
        // target label sits on the instruction right after SetArenaLevel.
        if (!Enumerable.Range(0, first).Any(i => i + 1 < first
                && code[i].opcode == OpCodes.Ldarg_2 && FalseBranch(code[i + 1])
                && code[i + 1].operand is Label pending && HasLabel(code[placement + 1], pending)))
            return Unsupported(code);
        // Only the call target changes; both methods take one Level, so the argument already on
        // the stack is reused.
        code[first].operand = helper;
        _log?.Invoke("Skip disposal arena ready: optional host-only run-flow setting; native loss cleanup retained.");
        return code;
    }

    private static bool FalseBranch(CodeInstruction instruction)
        => instruction.opcode == OpCodes.Brfalse || instruction.opcode == OpCodes.Brfalse_S;

    private static MethodInfo? Find(Type owner, string name, params Type[] args) => owner.GetMethod(name,
        BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic
        | BindingFlags.Public | BindingFlags.Static, null, args, null);

    private static bool HasLabel(CodeInstruction instruction, object label)
        => (Labels?.GetValue(instruction) as System.Collections.IList)?.Contains(label) == true;

    private static IEnumerable<CodeInstruction> Unsupported(List<CodeInstruction> code)
    {
        _log?.Invoke("Skip disposal arena inactive: unsupported run-transition layout; native behavior retained.");
        return code;
    }
}

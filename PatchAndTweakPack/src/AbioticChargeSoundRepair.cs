/*
 * Stops the Energy Pistol charge sound from going out as a network message every frame by
 * rewriting the controller's Update in IL. Apply looks up the controller type in the plugin's
 * assembly, along with its Update and its two parameterless sound methods, and patches Update with
 * Transpile only when all three exist. Harmony runs Transpile during Patch, so the static
 * _rewritten count is set before Apply reads it. Rewrite turns one Play send and one Stop send
 * into direct calls on the same object.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace ValuablesPatchpack;

internal static class AbioticChargeSoundRepair
{
    internal const string Controller =
        "AbioticFactorValuables.MiscScripts.PassiveRechargeController";
    private const string Play = "PlayChargeSoundRPC";
    private const string Stop = "StopChargeSoundRPC";

    private static MethodInfo _play;
    private static MethodInfo _stop;
    private static int _rewritten;

    internal static bool Apply(Harmony harmony, object plugin, System.Action<string> log)
    {
        if (plugin == null || !ModuleSettings.AbioticEnabled) return false;
        var type = plugin.GetType().Assembly.GetType(Controller);
        var method = type == null
            ? null
            : AccessTools.DeclaredMethod(type, "Update", System.Type.EmptyTypes);
        _play = type == null
            ? null
            : AccessTools.DeclaredMethod(type, Play, System.Type.EmptyTypes);
        _stop = type == null
            ? null
            : AccessTools.DeclaredMethod(type, Stop, System.Type.EmptyTypes);
        if (method != null && _play != null && _stop != null)
            harmony.Patch(method,
                transpiler: new HarmonyMethod(typeof(AbioticChargeSoundRepair), nameof(Transpile)));
        // Only a count of 2 means both sends were replaced; if Patch was skipped, _rewritten keeps
        // its earlier value, which starts at 0.
        var ok = _rewritten == 2;
        log?.Invoke(ok
            ? "Abiotic Factor Valuables: the Energy Pistol charge sound no longer sends a " +
              "network message every frame."
            : "Abiotic Factor Valuables: the Energy Pistol charge sound changed, so it was " +
              "left as it is.");
        return ok;
    }

    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        _rewritten = Rewrite(code, _play, _stop);
        return code;
    }

    /// <summary>Points both RPC call sites at local methods and pads out the old arguments.</summary>
    internal static int Rewrite(
        List<CodeInstruction> code,
        MethodInfo play,
        MethodInfo stop)
    {
        var playAt = -1;
        var stopAt = -1;
        var found = 0;
        // Starting at 2 and stopping while i + 3 is still in range lets Sends read two
        // instructions before and three after each candidate without leaving the list.
        for (var i = 2; i + 3 < code.Count; i++)
        {
            if (!Sends(code, i)) continue;
            found++;
            if ((string)code[i].operand == Play) playAt = i;
            else stopAt = i;
        }
        // Any result other than exactly one Play match and one Stop match, such as a third send or
        // two of the same name, returns 0 and leaves the IL untouched.
        if (found != 2 || playAt < 0 || stopAt < 0) return 0;
        Local(code, playAt, play);
        Local(code, stopAt, stop);
        return 2;
    }

    /// <summary>
    /// The compiled call is the Photon RPC on the component's photonView field, by name, with
    /// a target of 0 and an empty argument list.
    /// </summary>
    private static bool Sends(List<CodeInstruction> code, int at)
    {
        if (code[at].opcode != OpCodes.Ldstr) return false;
        var name = code[at].operand as string;
        if (name != Play && name != Stop) return false;
        if (code[at - 2].opcode != OpCodes.Ldarg_0 ||
            code[at - 1].opcode != OpCodes.Ldfld ||
            (code[at - 1].operand as FieldInfo)?.Name != "photonView") return false;
        if (code[at + 1].opcode != OpCodes.Ldc_I4_0) return false;
        if ((code[at + 2].operand as MethodInfo)?.Name != "Empty") return false;
        return code[at + 3].operand is MethodInfo { Name: "RPC" } method &&
               method.DeclaringType == typeof(Photon.Pun.PhotonView);
    }

    private static void Local(List<CodeInstruction> code, int at, MethodInfo method)
    {
        // The ldarg.0 before the ldfld stays, so it now supplies the instance for the direct call
        // in place of the photonView load.
        code[at - 1].opcode = OpCodes.Call;
        code[at - 1].operand = method;
        // The name, target, argument array and RPC call become nops rather than being removed, so
        // list indices and any labels on those instructions stay valid.
        for (var i = at; i <= at + 3; i++)
        {
            code[i].opcode = OpCodes.Nop;
            code[i].operand = null;
        }
    }
}

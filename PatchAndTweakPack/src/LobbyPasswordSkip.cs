using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Steamworks.Data;

namespace ValuablesPatchpack;

// Skips the password prompt when creating a lobby: the game's decision to show it is passed
// through Decide, which, when the option is on and no lobby is current yet, sets an empty
// password and answers no.
internal static class LobbyPasswordSkip
{
    private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
    private static Action<string> _log;
    private static AccessTools.FieldRef<SteamLobbyManager, Lobby> _lobby;
    private static AccessTools.FieldRef<DataDirector, string> _password;
    private static bool _failed;

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        _enabled = ModuleSettings.File.Bind("Lobby", "Skip password prompt when hosting", false,
            "Skip the password prompt when you create a private lobby, and the lobby has no password. " +
            "Joining a lobby that has a password still asks for it. Each player sets their own. Applies " +
            "straight away.");
        _lobby = AccessTools.FieldRefAccess<SteamLobbyManager, Lobby>("currentLobby");
        _password = AccessTools.FieldRefAccess<DataDirector, string>("networkPassword");

        var create = AccessTools.EnumeratorMoveNext(AccessTools.DeclaredMethod(typeof(NetworkConnect), "CreateLobby"));
        if (create == null) throw new MissingMethodException(typeof(NetworkConnect).FullName, "CreateLobby");
        harmony.Patch(create, transpiler: new(typeof(LobbyPasswordSkip), nameof(Transpile)));
    }

    private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var decide = typeof(LobbyPasswordSkip).GetMethod(nameof(Decide), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        if (code.Any(instruction => instruction.Calls(decide))) return code;
        var branch = Branch(code);
        if (branch < 0)
        {
            _log?.Invoke("Lobby password skip unavailable: the game's lobby code has changed, so the prompt stays.");
            return code;
        }
        code.Insert(branch, new(OpCodes.Call, decide));
        return code;
    }

    // Finds where the game decides whether to show the password prompt. Accepted only where
    // the method opens exactly one page: the first conditional branch between the
    // "HasPassword" read and that page-open must test a value that was just stored and
    // loaded again.
    private static int Branch(List<CodeInstruction> code)
    {
        var read = code.FindIndex(instruction => instruction.opcode == OpCodes.Ldstr && instruction.operand as string == "HasPassword");
        if (read < 0 || code.Count(OpensPage) != 1) return -1;
        var opens = code.FindIndex(OpensPage);
        for (var check = read + 1; check < opens; check++)
            if (code[check].opcode == OpCodes.Brfalse || code[check].opcode == OpCodes.Brfalse_S)
            {
                if (!code[check - 1].opcode.Name.StartsWith("ldloc") || !code[check - 2].opcode.Name.StartsWith("stloc")) return -1;
                return check;
            }
        return -1;
    }

    private static bool OpensPage(CodeInstruction instruction) =>
        instruction.operand is System.Reflection.MethodInfo method && method.Name == nameof(MenuManager.PageOpen);

    private static bool Decide(bool prompt)
    {
        if (_failed) return prompt;
        try
        {
            if (!LobbyPasswordPolicy.Skip(prompt, _enabled.Value, _lobby(SteamLobbyManager.instance).Id.IsValid)) return prompt;
            _password(DataDirector.instance) = "";
            _log?.Invoke("Lobby: skipped the password prompt.");
            return false;
        }
        catch (Exception error)
        {
            _failed = true;
            _log?.Invoke("Lobby password skip unavailable: " + error.GetBaseException().Message);
            return prompt;
        }
    }
}

// Whether to skip the prompt: only when the game would show it, the option is on and no
// lobby is current.
internal static class LobbyPasswordPolicy
{
    internal static bool Skip(bool prompt, bool enabled, bool hasLobby) => prompt && enabled && !hasLobby;
}

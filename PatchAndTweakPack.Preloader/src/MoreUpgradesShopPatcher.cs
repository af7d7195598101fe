/*
 * Replaces two MoreUpgrades methods whose names end in Transpiler with a body that returns their
 * single argument unchanged. Before doing so, it keeps the old body in a private static backup
 * method. This happens only when the mod's method walks a dictionary ValueCollection enumerator
 * and the game's matching method reads Current from a generic IEnumerator. The backup method's
 * presence marks a method as rewritten, and restoring copies it back and deletes it. CopyBody does
 * the IL cloning in both directions.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ValuablesPatchpack;

internal static class MoreUpgradesShopPatcher
{
    /// <summary>
    /// Restore locates the backups by these names, and their presence stops RewriteOne from running
    /// twice.
    /// </summary>
    internal const string BackupName = "__ModlistOriginal_GetWeightedUpgradeExcludingTranspiler";
    internal const string InventoryBackupName = "__ModlistOriginal_GetAllItemsFromStatsManagerTranspiler";

    internal static int Rewrite(ModuleDefinition mod, ModuleDefinition game)
    {
        // Each RewriteOne call returns 0 or 1, so the sum is at most 2; the 4 and 0 pick the
        // game's overload by parameter count.
        return RewriteOne(mod, game, "MoreUpgrades.Patches.UpgradeStandPatch", "GetWeightedUpgradeExcludingTranspiler", BackupName, "UpgradeStand", "GetWeightedUpgradeExcluding", 4)
            + RewriteOne(mod, game, "MoreUpgrades.Patches.ShopManagerPatch", "GetAllItemsFromStatsManagerTranspiler", InventoryBackupName, "ShopManager", "GetAllItemsFromStatsManager", 0);
    }

    private static int RewriteOne(ModuleDefinition mod, ModuleDefinition game, string typeName, string methodName,
        string backupName, string nativeType, string nativeMethod, int parameterCount)
    {
        var type = mod.GetType(typeName);
        // The method must be static with exactly one parameter, since the replacement body returns
        // argument 0.
        var legacy = type?.Methods.SingleOrDefault(m => m.Name == methodName && m.IsStatic && m.Parameters.Count == 1);
        var native = game.GetType(nativeType)?.Methods.SingleOrDefault(m => m.Name == nativeMethod && m.Parameters.Count == parameterCount);
        // Returns 0 if either method is missing, the game method has no body, or a backup already
        // exists.
        if (legacy == null || native == null || !native.HasBody || type!.Methods.Any(m => m.Name == backupName)) return 0;
        bool walksValueEnumerator = legacy.HasBody && legacy.Body.Instructions.Any(i => i.Operand is TypeReference typeReference && typeReference.FullName.Contains("/ValueCollection/Enumerator"));
        bool usesGenericEnumerator = native.Body.Instructions.Any(i => i.Operand is MethodReference method && method.Name == "get_Current"
            && method.DeclaringType.FullName.StartsWith("System.Collections.Generic.IEnumerator`1", StringComparison.Ordinal));
        // Rewrites only when both tests hold; otherwise the mod's method is left as compiled.
        if (!walksValueEnumerator || !usesGenericEnumerator) return 0;
        // Same return type and parameter list as the original, so CopyBody can map parameter
        // references by index.
        var backup = new MethodDefinition(backupName,
            MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig, legacy.ReturnType);
        foreach (var p in legacy.Parameters) backup.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes, p.ParameterType));
        CopyBody(legacy, backup); type.Methods.Add(backup);
        // The fresh body discards the old IL and returns the first argument, so the method passes
        // its input through unchanged.
        legacy.Body = new MethodBody(legacy); var il = legacy.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ret); return 1;
    }

    internal static int Restore(ModuleDefinition mod)
        => RestoreOne(mod, "MoreUpgrades.Patches.UpgradeStandPatch", "GetWeightedUpgradeExcludingTranspiler", BackupName)
         + RestoreOne(mod, "MoreUpgrades.Patches.ShopManagerPatch", "GetAllItemsFromStatsManagerTranspiler", InventoryBackupName);

    private static int RestoreOne(ModuleDefinition mod, string typeName, string methodName, string backupName)
    {
        var type = mod.GetType(typeName);
        var backup = type?.Methods.SingleOrDefault(m => m.Name == backupName);
        // Matched by name and a single parameter only, without a static check.
        var legacy = type?.Methods.SingleOrDefault(m => m.Name == methodName && m.Parameters.Count == 1);
        if (backup == null || legacy == null) return 0;
        // Removing the backup lets a later Rewrite apply again.
        CopyBody(backup, legacy); type!.Methods.Remove(backup); return 1;
    }

    internal static void CopyBody(MethodDefinition source, MethodDefinition target)
    {
        // The copy gets new variable and instruction objects so that it shares no per-body objects
        // with the source.
        var body = new MethodBody(target) { InitLocals = source.Body.InitLocals, MaxStackSize = source.Body.MaxStackSize };
        var variables = source.Body.Variables.ToDictionary(v => v, v => new VariableDefinition(v.VariableType));
        foreach (var v in source.Body.Variables) body.Variables.Add(variables[v]);
        // A placeholder is created for every instruction first, so forward branch targets can be
        // mapped before they are filled in.
        var instructions = source.Body.Instructions.ToDictionary(i => i, _ => Instruction.Create(OpCodes.Nop));
        Instruction? Map(Instruction? instruction) => instruction == null ? null : instructions[instruction];
        foreach (var old in source.Body.Instructions)
        {
            var copied = instructions[old]; copied.OpCode = old.OpCode;
            // Branches, switch tables and variables are remapped to the copies, and parameters are
            // mapped by index onto the target's parameters; any other operand, such as a method,
            // type, field or constant, is reused as is.
            copied.Operand = old.Operand switch
            {
                Instruction branchTarget => instructions[branchTarget],
                Instruction[] all => all.Select(i => instructions[i]).ToArray(),
                VariableDefinition variable => variables[variable],
                ParameterDefinition parameter => target.Parameters[parameter.Index],
                _ => old.Operand
            };
            body.Instructions.Add(copied);
        }
        // Handler bounds go through Map, so a null end such as FilterStart on a non-filter handler
        // stays null.
        foreach (var handler in source.Body.ExceptionHandlers)
            body.ExceptionHandlers.Add(new ExceptionHandler(handler.HandlerType)
            {
                CatchType = handler.CatchType,
                TryStart = Map(handler.TryStart), TryEnd = Map(handler.TryEnd),
                HandlerStart = Map(handler.HandlerStart), HandlerEnd = Map(handler.HandlerEnd),
                FilterStart = Map(handler.FilterStart)
            });
        // Assigning replaces the target's previous body; the source body is left intact.
        target.Body = body;
    }
}

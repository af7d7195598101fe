/*
 * Finds each MoreUpgrades.dll under the plugin folder and checks that it is the expected unsigned
 * plugin. Depending on a module setting, it then either rewrites or restores the DLL with
 * Mono.Cecil. When enabled, calls to one-parameter InputManager key methods that the game no
 * longer declares are sent to generated static wrappers, which call the two-parameter overload
 * with false; the shop patcher then runs on the same module. When disabled, wrapper calls turn
 * back into instance calls and the shop patcher restores its backups. New bytes are written only
 * after a hash-keyed backup has been verified and the file on disk is confirmed unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ValuablesPatchpack;

internal static class MoreUpgradesInputPatcher
{
    /// <summary>
    /// Restore finds wrapper calls by this full name, so it must match the namespace and type name
    /// created in Rewrite.
    /// </summary>
    internal const string HelperName = "ModlistPatchpackCompat.MoreUpgradesInputApi";
    /// <summary>
    /// The only method names treated as input calls, both when redirecting and when restoring.
    /// </summary>
    private static readonly string[] Names = { "KeyUp", "KeyDown", "KeyHold" };
    private static readonly ManualLogSource Log = Logger.CreateLogSource("patchandtweakpack MoreUpgrades");

    internal static void Prepare()
    {
        // Each matching DLL at any depth is handled on its own, so an exception in one is logged
        // and the loop moves on to the next.
        if (!Directory.Exists(Paths.PluginPath)) return;
        foreach (var path in Directory.EnumerateFiles(Paths.PluginPath, "MoreUpgrades.dll", SearchOption.AllDirectories))
        {
            try
            {
                // Reading the whole file into memory keeps the module off an open handle, so the
                // path can be replaced later; the original bytes also feed the backup and the
                // on-disk comparison in Save.
                var original = File.ReadAllBytes(path); byte[] updated;
                using var input = new MemoryStream(original);
                var module = ModuleDefinition.ReadModule(input);
                try
                {
                    var type = module.GetType("MoreUpgrades.Plugin");
                    // Skips any DLL whose assembly name differs, that lacks the plugin type with a
                    // three-argument BepInPlugin attribute carrying this GUID, or that has a
                    // public key.
                    if (module.Assembly.Name.Name != "MoreUpgrades" || type == null || !type.CustomAttributes.Any(a => a.AttributeType.FullName == "BepInEx.BepInPlugin" && a.ConstructorArguments.Count == 3 && Equals(a.ConstructorArguments[0].Value, "bulletbot.moreupgrades")) || module.Assembly.Name.HasPublicKey) continue;
                    int changed;
                    var enabled = ModuleSettings.MoreUpgradesEnabled;
                    if (enabled)
                    {
                        // The game assembly is opened only when enabling, to look up the
                        // InputManager and shop methods being targeted, and it is disposed when
                        // this block ends.
                        using var game = ModuleDefinition.ReadModule(Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll"));
                        changed = Rewrite(module, game) + MoreUpgradesShopPatcher.Rewrite(module, game);
                    }
                    else changed = Restore(module) + MoreUpgradesShopPatcher.Restore(module);
                    // An already rewritten or already restored DLL yields zero changes and is left
                    // untouched, so repeated launches do nothing further.
                    if (changed == 0) continue;
                    // The module is serialized to memory first, so a write failure leaves the DLL
                    // on disk as it was.
                    using (var output = new MemoryStream()) { module.Write(output); updated = output.ToArray(); }
                    Save(path, original, updated, enabled);
                    Log.LogInfo(enabled
                        ? $"Prepared {changed} MoreUpgrades input/shop compatibility change(s). Native input blocking and current shop rules retained."
                        : $"MoreUpgrades module disabled: restored {changed} original input/shop part(s).");
                }
                finally { module?.Dispose(); }
            }
            catch (Exception ex) { Log.LogError("Could not prepare MoreUpgrades input compatibility; backup retained if created: " + ex); }
        }
    }

    /// <summary>
    /// Flattens types recursively through nested types at any depth, each parent before its nested
    /// types.
    /// </summary>
    private static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> types) => types.SelectMany(t => new[] { t }.Concat(AllTypes(t.NestedTypes)));
    /// <summary>
    /// Matches only an instance reference to Assembly-CSharp's InputManager named KeyUp, KeyDown or
    /// KeyHold that returns bool and takes a single InputKey.
    /// </summary>
    private static bool Legacy(MethodReference? method) => method is { HasThis: true, DeclaringType.FullName: "InputManager" }
        && method.DeclaringType.Scope?.Name == "Assembly-CSharp" && Names.Contains(method.Name)
        && method.ReturnType.MetadataType == MetadataType.Boolean && method.Parameters.Count == 1
        && method.Parameters[0].ParameterType.FullName == "InputKey";

    internal static int Rewrite(ModuleDefinition mod, ModuleDefinition game)
    {
        // Without an InputManager in the game assembly there is nothing to redirect to.
        var inputManager = game.GetType("InputManager"); if (inputManager == null) return 0;
        var helper = mod.GetType(HelperName); int changed = 0;
        // The helper's own wrappers are skipped so their calls are never redirected; types and
        // instructions are snapshotted with ToArray because the helper type may be added while
        // looping.
        foreach (var type in AllTypes(mod.Types).ToArray()) if (type != helper) foreach (var method in type.Methods.Where(m => m.HasBody))
            foreach (var site in method.Body!.Instructions.Where(i => i.OpCode == OpCodes.Callvirt && i.Operand is MethodReference).ToArray())
            {
                // A site is left alone if the game still declares a one-parameter bool overload
                // with this name, because the original call still resolves.
                if (site.Operand is not MethodReference legacy || !Legacy(legacy) || inputManager.Methods.Any(m => m.Name == legacy.Name && m.HasThis && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.FullName == "InputKey" && m.ReturnType.MetadataType == MetadataType.Boolean)) continue;
                // The target must be the single non-generic overload whose second bool parameter
                // is optional with default false; more than one match throws, which Prepare logs,
                // and that DLL is not written.
                var intended = inputManager.Methods.SingleOrDefault(m => m.Name == legacy.Name && m.HasThis && !m.HasGenericParameters
                    && m.ReturnType.MetadataType == MetadataType.Boolean && m.Parameters.Count == 2
                    && m.Parameters[0].ParameterType.FullName == "InputKey" && m.Parameters[1].ParameterType.MetadataType == MetadataType.Boolean
                    && m.Parameters[1].IsOptional && m.Parameters[1].HasConstant && Equals(m.Parameters[1].Constant, false));
                if (intended == null) continue;
                // The helper is created only on the first redirect, as an abstract sealed
                // (static-style) type, so a DLL with no affected calls gains no new type.
                if (helper == null) { helper = new TypeDefinition("ModlistPatchpackCompat", "MoreUpgradesInputApi", TypeAttributes.Abstract | TypeAttributes.Sealed, mod.TypeSystem.Object); mod.Types.Add(helper); }
                // One wrapper per name is shared by every site; three KeyDown sites all call the
                // same KeyDown wrapper.
                var wrapper = helper.Methods.SingleOrDefault(m => m.Name == legacy.Name);
                if (wrapper == null)
                {
                    wrapper = new MethodDefinition(legacy.Name, MethodAttributes.Assembly | MethodAttributes.Static | MethodAttributes.HideBySig, mod.TypeSystem.Boolean);
                    wrapper.Parameters.Add(new ParameterDefinition("manager", ParameterAttributes.None, mod.ImportReference(legacy.DeclaringType))); wrapper.Parameters.Add(new ParameterDefinition("key", ParameterAttributes.None, mod.ImportReference(legacy.Parameters[0].ParameterType))); helper.Methods.Add(wrapper);
                    // The body loads manager and key, pushes 0 as the bool argument and calls the
                    // overload virtually, so KeyDown(manager, key) becomes manager.KeyDown(key,
                    // false).
                    var il = wrapper.Body.GetILProcessor(); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Callvirt, mod.ImportReference(intended)); il.Emit(OpCodes.Ret);
                }
                // The instance and key already on the stack become the wrapper's two arguments, so
                // only the opcode and operand need to change.
                site.OpCode = OpCodes.Call; site.Operand = wrapper; changed++;
            }
        return changed;
    }

    internal static int Restore(ModuleDefinition mod)
    {
        // With no helper type, the module was never rewritten and nothing is restored.
        var helper = mod.GetType(HelperName); if (helper == null) return 0; int changed = 0;
        foreach (var type in AllTypes(mod.Types)) foreach (var method in type.Methods.Where(m => m.HasBody))
            foreach (var i in method.Body!.Instructions.Where(i => i.OpCode == OpCodes.Call && i.Operand is MethodReference).ToArray())
                if (i.Operand is MethodReference { DeclaringType.FullName: HelperName } call && Names.Contains(call.Name) && !call.HasThis && call.Parameters.Count == 2 && call.Parameters[0].ParameterType.FullName == "InputManager" && call.Parameters[1].ParameterType.FullName == "InputKey")
                {
                    // The rebuilt instance reference uses the wrapper's first parameter type as
                    // its declaring type; the same two stack values then serve as this and key.
                    var legacy = new MethodReference(call.Name, mod.TypeSystem.Boolean, call.Parameters[0].ParameterType) { HasThis = true };
                    legacy.Parameters.Add(new ParameterDefinition(call.Parameters[1].ParameterType));
                    i.OpCode = OpCodes.Callvirt; i.Operand = legacy; changed++;
                }
        // The helper is removed only if at least one site was reverted; a helper with no remaining
        // callers is kept.
        if (changed > 0) mod.Types.Remove(helper); return changed;
    }

    private static void Save(string path, byte[] original, byte[] updated, bool enabled)
    {
        // The backup folder is keyed by the lowercase hex SHA-256 of the pre-change bytes, so each
        // distinct input gets its own folder.
        using var sha = SHA256.Create(); var hash = BitConverter.ToString(sha.ComputeHash(original)).Replace("-", "").ToLowerInvariant();
        var directory = BackupPaths.DirectoryFor("MoreUpgrades-input", hash); Directory.CreateDirectory(directory);
        // The file name records which direction was being applied when the backup was taken.
        var backup = Path.Combine(directory, enabled ? "MoreUpgrades.dll.original" : "MoreUpgrades.dll.before-disable");
        // An existing backup is never overwritten; the next check throws if its contents differ
        // from the current original.
        if (!File.Exists(backup)) File.WriteAllBytes(backup, original);
        if (!File.ReadAllBytes(backup).SequenceEqual(original)) throw new IOException("MoreUpgrades input backup verification failed");
        // Re-reading the path catches any change since the start of Prepare; the exception is
        // logged there, and the next launch retries.
        if (!File.ReadAllBytes(path).SequenceEqual(original)) throw new IOException("MoreUpgrades changed during input preparation; retry next launch");
        // Writing to a sibling file and swapping it in with File.Replace keeps a half-written DLL
        // from ever taking the original path.
        var pending = path + ".modlist-input.pending"; File.WriteAllBytes(pending, updated); File.Replace(pending, path, null); Log.LogInfo("Verified pre-change backup: " + backup);
    }
}

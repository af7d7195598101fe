/*
 * Uses Mono.Cecil to rewrite listed plugin DLLs so their calls to a two-float
 * PlayerController.OverrideSpeed work with the game's three-float overload, or to undo that
 * rewrite. Prepare finds each file and confirms its BepInPlugin GUID, then calls Rewrite or
 * Restore according to the per-plugin setting. Rewrite adds a static helper type that forwards to
 * the three-float overload and points each matching call at it. Restore points those calls back
 * and removes the helper. When a pass changes calls, Prepare backs up the original bytes and swaps
 * in the new assembly through a pending file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ValuablesPatchpack;

internal static class LegacySpeedPatcher {
    /// <summary>
    /// Full name of the injected helper type. Rewrite throws if the type already exists, and
    /// Restore uses its presence to detect an earlier rewrite.
    /// </summary>
    internal const string HelperName = "ModlistPatchpackCompat.LegacySpeedApi";
    /// <summary>
    /// Maps a DLL file name, matched case-insensitively on disk, to the BepInPlugin GUID that file
    /// must declare before it is changed.
    /// </summary>
    private static readonly Dictionary<string, string> Supported = new(StringComparer.OrdinalIgnoreCase) {
        ["ExtraBattleUpgrades.dll"] = "DarkSpider90.ExtraBattleUpgrades",
        ["JNL_Assist.dll"] = "HERO.JNL_Assist",
        ["WesleysEnemies.dll"] = "WesleysEnemies",
        ["SteampunkItems.dll"] = "SteampunkItems",
    };
    private static readonly ManualLogSource Log = Logger.CreateLogSource("patchandtweakpack speed API");

    /// <summary>
    /// Flattens a type list together with all nested types, depth first, so calls inside nested
    /// classes are found too.
    /// </summary>
    private static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> types) => types.SelectMany(t => new[] { t }.Concat(Types(t.NestedTypes)));

    internal static void Prepare() {
        if (!Directory.Exists(Paths.PluginPath)) return;
        foreach (var spec in Supported) {
            foreach (var path in Directory.EnumerateFiles(Paths.PluginPath, spec.Key, SearchOption.AllDirectories)) {
                try {
                    var original = File.ReadAllBytes(path);
                    byte[] rewritten;
                    using var mod = ModuleDefinition.ReadModule(new MemoryStream(original));
                    // Skips the file if no type carries a three-argument plugin attribute whose
                    // first argument is the expected GUID, so a same-named DLL from another mod is
                    // left alone. Strong-named assemblies are skipped as well.
                    if (!Types(mod.Types).Any(t => t.CustomAttributes.Any(a => a.AttributeType.FullName == "BepInEx.BepInPlugin" && a.ConstructorArguments.Count == 3 && Equals(a.ConstructorArguments[0].Value, spec.Value))) || mod.Assembly.Name.HasPublicKey) continue;
                    var enable = ModuleSettings.EnabledFor(spec.Value);
                    int count;
                    if (enable) {
                        // Assembly-CSharp is read only in this branch, because Restore needs
                        // nothing from the game.
                        using var game = ModuleDefinition.ReadModule(Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll"));
                        count = Rewrite(mod, game);
                    } else {
                        count = Restore(mod);
                    }
                    // Zero means nothing changed or a shape check failed, so neither the file nor
                    // any backup is written. A Restore that removed the helper but found no calls
                    // also ends here, and the disk copy stays as it was.
                    if (count == 0) continue;
                    using (var stream = new MemoryStream()) {
                        mod.Write(stream);
                        rewritten = stream.ToArray();
                    }
                    string hash;
                    // The lowercase hex SHA-256 of the bytes before the change names the backup
                    // folder, so each distinct input gets its own folder.
                    using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(original)).Replace("-", "").ToLowerInvariant();
                    var dir = BackupPaths.DirectoryFor("speed-api", hash);
                    Directory.CreateDirectory(dir);
                    var backup = Path.Combine(dir, Path.GetFileName(path) + (enable ? ".original" : ".before-disable"));
                    // An existing backup is never overwritten. The suffix records whether the
                    // backup was taken before an adaptation or before a restore.
                    if (!File.Exists(backup)) File.WriteAllBytes(backup, original);
                    // The stored backup and the file on disk must both still equal the bytes read
                    // at the start. Otherwise the swap is aborted through the catch below.
                    if (!File.ReadAllBytes(backup).SequenceEqual(original) || !File.ReadAllBytes(path).SequenceEqual(original)) throw new IOException("Speed API backup/concurrent change check failed");
                    var pending = path + ".modlist-speed.pending";
                    File.WriteAllBytes(pending, rewritten);
                    // The new bytes go to a sibling pending file first, and File.Replace then
                    // swaps it onto the real path.
                    File.Replace(pending, path, null);
                    Log.LogInfo((enable ? "Adapted " : "Restored ") + count + " OverrideSpeed call(s) for " + spec.Value + "; backup: " + backup);
                } catch (Exception e) {
                    // A failure is logged for that file only, and the loop continues with the next
                    // file.
                    Log.LogError("Speed API preparation failed for " + spec.Value + ": " + e);
                }
            }
        }
    }

    internal static int Rewrite(ModuleDefinition mod, ModuleDefinition game) {
        var type = game.GetType("PlayerController");
        // Returns 0 if the game has no PlayerController, or if it already has the two-parameter
        // overload and so needs no adaptation.
        if (type == null || type.Methods.Any(m => m.Name == "OverrideSpeed" && m.Parameters.Count == 2)) return 0;
        // The target must be instance void OverrideSpeed(float, float, float = -1f).
        // SingleOrDefault gives null if none matches and throws if several do.
        var method = type.Methods.SingleOrDefault(m => m.Name == "OverrideSpeed" && m.HasThis && m.ReturnType.MetadataType == MetadataType.Void && m.Parameters.Count == 3 && m.Parameters.All(p => p.ParameterType.MetadataType == MetadataType.Single) && m.Parameters[2].IsOptional && m.Parameters[2].HasConstant && Equals(m.Parameters[2].Constant, -1f));
        if (method == null) return 0;
        var calls = Types(mod.Types).SelectMany(t => t.Methods).Where(m => m.HasBody).SelectMany(m => m.Body.Instructions).Where(i => i.OpCode == OpCodes.Callvirt && i.Operand is MethodReference call && call.HasThis && call.DeclaringType.FullName == "PlayerController" && call.DeclaringType.Scope?.Name == "Assembly-CSharp" && call.Name == "OverrideSpeed" && call.ReturnType.MetadataType == MetadataType.Void && call.Parameters.Count == 2 && call.Parameters.All(p => p.ParameterType.MetadataType == MetadataType.Single)).ToList();
        if (calls.Count == 0) return 0;
        // A second type with this name would collide, so this throws and Prepare logs the error.
        if (mod.GetType(HelperName) != null) throw new InvalidOperationException("Unexpected speed helper collision");
        var helper = new TypeDefinition("ModlistPatchpackCompat", "LegacySpeedApi", TypeAttributes.Abstract | TypeAttributes.Sealed, mod.TypeSystem.Object);
        mod.Types.Add(helper);
        var api = new MethodDefinition("OverrideSpeed", MethodAttributes.Assembly | MethodAttributes.Static | MethodAttributes.HideBySig, mod.TypeSystem.Void);
        api.Parameters.Add(new ParameterDefinition("controller", ParameterAttributes.None, mod.ImportReference(type)));
        api.Parameters.Add(new ParameterDefinition("speed", ParameterAttributes.None, mod.TypeSystem.Single));
        api.Parameters.Add(new ParameterDefinition("time", ParameterAttributes.None, mod.TypeSystem.Single));
        helper.Methods.Add(api);
        // The helper forwards its three arguments and adds -1f. For example,
        // controller.OverrideSpeed(2f, 5f) becomes a call to controller.OverrideSpeed(2f, 5f,
        // -1f).
        var il = api.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldarg_2);
        il.Emit(OpCodes.Ldc_R4, -1f);
        il.Emit(OpCodes.Callvirt, mod.ImportReference(method));
        il.Emit(OpCodes.Ret);
        // The old call left the instance and two floats on the stack, which are exactly the static
        // helper's three arguments, so only the opcode and operand change.
        foreach (var call in calls) {
            call.OpCode = OpCodes.Call;
            call.Operand = api;
        }
        return calls.Count;
    }

    internal static int Restore(ModuleDefinition mod) {
        var helper = mod.GetType(HelperName);
        if (helper == null) return 0;
        // Takes the declaring type of the helper's forwarded call as the PlayerController
        // reference for the restored calls. Single throws unless the helper holds exactly one such
        // call.
        var source = helper.Methods.SelectMany(m => m.Body.Instructions).Select(i => i.Operand).OfType<MethodReference>().Single(m => m.Name == "OverrideSpeed");
        var target = new MethodReference("OverrideSpeed", mod.TypeSystem.Void, source.DeclaringType) { HasThis = true };
        target.Parameters.Add(new ParameterDefinition(mod.TypeSystem.Single));
        target.Parameters.Add(new ParameterDefinition(mod.TypeSystem.Single));
        int count = 0;
        // Each call into the helper, from any type other than the helper itself, becomes a virtual
        // call to PlayerController.OverrideSpeed(float, float) again.
        foreach (var method in Types(mod.Types).Where(t => t != helper).SelectMany(t => t.Methods).Where(m => m.HasBody))
            foreach (var instruction in method.Body.Instructions)
                if (instruction.OpCode == OpCodes.Call && instruction.Operand is MethodReference call && call.DeclaringType.FullName == HelperName) { instruction.OpCode = OpCodes.Callvirt; instruction.Operand = target; count++; }
        // Removing the helper lets a later Rewrite pass its collision check.
        mod.Types.Remove(helper);
        return count;
    }
}

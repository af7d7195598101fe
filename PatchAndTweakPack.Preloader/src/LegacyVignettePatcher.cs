/*
 * Rewrites installed plugin assemblies so that their calls to a seven-argument
 * PostProcessing.VignetteOverride go through a generated static helper, which forwards to the
 * game's eight-argument overload with 999 as the last argument; when settings disable this,
 * Restore undoes the rewrite. Prepare finds each listed file under the plugin folder and checks
 * that it has no public key and declares the expected BepInPlugin id. It then runs Rewrite or
 * Restore on an in-memory copy. A changed module is written only after the original bytes are
 * backed up under a folder keyed by their SHA-256 hash and both copies are re-read and compared.
 * Rewrite and Restore find each other's work through the helper type name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ValuablesPatchpack;

internal static class LegacyVignettePatcher
{
    /// <summary>
    /// Maps a plugin file name to the BepInPlugin id that the assembly must pass as its first
    /// attribute argument; keys compare case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string> Supported = new(StringComparer.OrdinalIgnoreCase) { ["WesleysEnemies.dll"] = "WesleysEnemies", ["AbioticFactorValuables.dll"] = "AbioticFactorValuables", ["RosayValuablesAPI.dll"] = "Rosay.RosayValuablesAPI" };
    /// <summary>
    /// Full type names of the old signature, in order; they also match the first seven parameters
    /// of the newer overload.
    /// </summary>
    private static readonly string[] Parameters = ["UnityEngine.Color", "System.Single", "System.Single", "System.Single", "System.Single", "System.Single", "UnityEngine.GameObject"];
    internal const string HelperName = "ModlistPatchpackCompat.LegacyVignetteApi";

    private static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> types)
    {
        // Flattens nested types recursively, so methods in types nested at any depth are searched
        // too.
        return types.SelectMany(t => new[] { t }.Concat(Types(t.NestedTypes)));
    }

    internal static void Prepare()
    {
        if (!Directory.Exists(BepInEx.Paths.PluginPath)) return;
        ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("patchandtweakpack vignette API");
        foreach (KeyValuePair<string, string> spec in Supported)
        {
            foreach (string path in Directory.EnumerateFiles(BepInEx.Paths.PluginPath, spec.Key, SearchOption.AllDirectories))
            {
                try
                {
                    byte[] before = File.ReadAllBytes(path);
                    using var module = ModuleDefinition.ReadModule(new MemoryStream(before));
                    // Skips strong-named assemblies and any file whose plugin attribute lacks the
                    // expected id, such as another mod that shares the file name.
                    if (module.Assembly.Name.HasPublicKey || !Types(module.Types).Any(t => t.CustomAttributes.Any(a => a.AttributeType.FullName == "BepInEx.BepInPlugin" && a.ConstructorArguments.Count == 3 && Equals(a.ConstructorArguments[0].Value, spec.Value)))) continue;
                    bool enabled = ModuleSettings.EnabledFor(spec.Value);
                    int changed;
                    if (enabled)
                    {
                        using var game = ModuleDefinition.ReadModule(Path.Combine(BepInEx.Paths.ManagedPath, "Assembly-CSharp.dll"));
                        changed = Rewrite(module, game);
                    }
                    else changed = Restore(module);
                    // Zero means nothing matched, so no backup or write happens.
                    if (changed == 0) continue;
                    byte[] result; using (MemoryStream ms = new()) { module.Write(ms); result = ms.ToArray(); }
                    // The hash of the original bytes names the backup folder, so different builds
                    // of the same file get separate backups.
                    string hash; using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(before)).Replace("-", "").ToLowerInvariant();
                    string backup = Path.Combine(BackupPaths.DirectoryFor("vignette-api", hash), Path.GetFileName(path) + (enabled ? ".original" : ".before-disable"));
                    // An existing backup is never overwritten; the next check aborts if it differs
                    // from the bytes just read.
                    if (!File.Exists(backup)) File.WriteAllBytes(backup, before);
                    // Re-reading the plugin also catches another writer changing it after it was
                    // read; the exception is logged and only this file is skipped.
                    if (!File.ReadAllBytes(backup).SequenceEqual(before) || !File.ReadAllBytes(path).SequenceEqual(before)) throw new IOException("Vignette backup/concurrent-change verification failed");
                    // The result goes to a temporary file first and is swapped in with
                    // File.Replace; null keeps no extra replacement backup.
                    string temp = path + ".ptp-vignette.pending"; File.WriteAllBytes(temp, result); File.Replace(temp, path, null);
                    log.LogInfo((enabled ? "Adapted " : "Restored ") + changed + " legacy vignette call(s) for " + spec.Value + "; native priority default retained. Verified backup: " + backup);
                }
                catch (Exception ex) { log.LogError("Vignette preparation failed for " + spec.Value + "; other modules continue: " + ex); }
            }
        }
    }

    internal static int Rewrite(ModuleDefinition mod, ModuleDefinition game)
    {
        TypeDefinition post = game.GetType("PostProcessing");
        // If the game still has the old seven-parameter method, there is nothing to adapt.
        if (post == null || post.Methods.Any(m => m.Name == "VignetteOverride" && m.HasThis && m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(Parameters))) return 0;
        // SingleOrDefault throws if two overloads match; Prepare catches that and skips the file.
        MethodDefinition target = post.Methods.SingleOrDefault(m => m.Name == "VignetteOverride" && m.HasThis && m.ReturnType.MetadataType == MetadataType.Void && m.Parameters.Count == 8 && m.Parameters.Take(7).Select(p => p.ParameterType.FullName).SequenceEqual(Parameters) && m.Parameters[7].ParameterType.MetadataType == MetadataType.Int32 && m.Parameters[7].IsOptional && m.Parameters[7].HasConstant && Equals(m.Parameters[7].Constant, 999));
        if (target == null) return 0;
        // Only callvirt instructions are matched, and only those that bind to Assembly-CSharp's
        // PostProcessing with the exact old signature.
        Instruction[] calls = Types(mod.Types).SelectMany(t => t.Methods).Where(m => m.HasBody).SelectMany(m => m.Body.Instructions).Where(i => i.OpCode == OpCodes.Callvirt && i.Operand is MethodReference r && r.HasThis && r.Name == "VignetteOverride" && r.DeclaringType.FullName == "PostProcessing" && r.DeclaringType.Scope?.Name == "Assembly-CSharp" && r.ReturnType.MetadataType == MetadataType.Void && r.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(Parameters)).ToArray();
        if (calls.Length == 0) return 0;
        // An already patched module has no old calls left and returns above, so finding the helper
        // here means an unexpected state.
        if (mod.GetType(HelperName) != null) throw new InvalidOperationException("Unexpected legacy vignette helper collision");
        MethodReference old = (MethodReference)calls[0].Operand;
        TypeDefinition owner = new("ModlistPatchpackCompat", "LegacyVignetteApi", TypeAttributes.Abstract | TypeAttributes.Sealed | TypeAttributes.NotPublic, mod.TypeSystem.Object);
        mod.Types.Add(owner);
        MethodDefinition method = new("VignetteOverride", MethodAttributes.Assembly | MethodAttributes.Static | MethodAttributes.HideBySig, mod.TypeSystem.Void);
        // The receiver becomes the first parameter, so the static helper consumes the same stack
        // the callvirt did: the instance, then seven arguments.
        method.Parameters.Add(new ParameterDefinition("instance", ParameterAttributes.None, mod.ImportReference(old.DeclaringType)));
        foreach (ParameterDefinition p in old.Parameters) method.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes, mod.ImportReference(p.ParameterType)));
        owner.Methods.Add(method);
        ILProcessor il = method.Body.GetILProcessor();
        foreach (ParameterDefinition p in method.Parameters) il.Emit(OpCodes.Ldarg, p);
        il.Emit(OpCodes.Ldc_I4, 999);
        il.Emit(OpCodes.Callvirt, mod.ImportReference(target));
        il.Emit(OpCodes.Ret);
        // The stack layout is unchanged, so only the opcode and target are swapped at each site.
        foreach (var call in calls) { call.OpCode = OpCodes.Call; call.Operand = method; }
        return calls.Length;
    }

    internal static int Restore(ModuleDefinition mod)
    {
        TypeDefinition helper = mod.GetType(HelperName);
        if (helper == null) return 0;
        MethodDefinition impl = helper.Methods.Single();
        // Rebuilds the old method reference from the helper: the first parameter type is the
        // declaring type, and the rest are the seven arguments.
        MethodReference target = new("VignetteOverride", mod.TypeSystem.Void, impl.Parameters[0].ParameterType) { HasThis = true };
        foreach (var p in impl.Parameters.Skip(1)) target.Parameters.Add(new ParameterDefinition(p.ParameterType));
        int restored = 0;
        // The helper itself is excluded, since its own body calls the newer overload.
        foreach (MethodDefinition m in Types(mod.Types).Where(t => t != helper).SelectMany(t => t.Methods).Where(m => m.HasBody))
            foreach (Instruction i in m.Body.Instructions)
                if (i.OpCode == OpCodes.Call && i.Operand is MethodReference r && r.DeclaringType.FullName == HelperName) { i.OpCode = OpCodes.Callvirt; i.Operand = target; restored++; }
        // The helper is removed only after every call site has been redirected away from it.
        mod.Types.Remove(helper);
        return restored;
    }
}

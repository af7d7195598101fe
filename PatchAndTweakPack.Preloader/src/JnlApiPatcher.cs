/*
 * Edits every JNL_Assist.dll found under the plugin folder so that its Yappuccino calls to
 * ChatManager.PossessChat and PlayerVoiceChat.OverridePitch work against a game build whose
 * methods gained optional trailing parameters. When the module is enabled, Rewrite adds static
 * helper methods that forward the old arguments to the new signature and points each matching call
 * at them. When it is disabled, Restore points those calls back at the old instance signature and
 * removes the helper type. Prepare keeps a backup of the bytes before each edit and writes the
 * result through a pending file and File.Replace.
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

internal static class JnlApiPatcher
{
    internal const string HelperName = "ModlistPatchpackCompat.JnlYappuccinoApi";
    /// <summary>
    /// Flattens a type list depth-first, each type followed by all of its nested types, so that
    /// searches also see nested classes.
    /// </summary>
    private static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> values) => values.SelectMany(t => new[] { t }.Concat(Types(t.NestedTypes)));
    internal static void Prepare()
    {
        if (!Directory.Exists(Paths.PluginPath)) return;
        var log = Logger.CreateLogSource("patchandtweakpack JNL API");
        foreach (var path in Directory.EnumerateFiles(Paths.PluginPath, "JNL_Assist.dll", SearchOption.AllDirectories))
        {
            try
            {
                var before = File.ReadAllBytes(path);
                // The setting is read once per file, and it chooses between adapting and
                // restoring.
                var enabled = ModuleSettings.JnlEnabled;
                using var mod = ModuleDefinition.ReadModule(new MemoryStream(before));
                // Preserve signed assemblies. Identify the actual
                // JNL_Assist plugin attribute, not any type naming an author.
                if (mod.Assembly.Name.HasPublicKey || !Types(mod.Types).Any(t => t.CustomAttributes.Any(a => a.AttributeType.FullName == "BepInEx.BepInPlugin"
                    && a.ConstructorArguments.Count == 3 && Equals(a.ConstructorArguments[0].Value, "HERO.JNL_Assist")))) continue;
                int changed;
                if (enabled)
                {
                    // The game assembly is loaded only for adapting, because only Rewrite compares
                    // against the game's current method signatures.
                    using var game = ModuleDefinition.ReadModule(Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll"));
                    changed = Rewrite(mod, game);
                }
                else changed = Restore(mod);
                // An unchanged module is never rewritten, so repeated launches with the same
                // setting leave the file and the backups alone.
                if (changed == 0) continue;
                byte[] after;
                using (var ms = new MemoryStream()) { mod.Write(ms); after = ms.ToArray(); }
                // The SHA-256 of the pre-edit bytes, as lowercase hex, keys the backup directory,
                // so each distinct input gets its own backup location.
                string hash; using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(before)).Replace("-", "").ToLowerInvariant();
                string directory = BackupPaths.DirectoryFor("jnl-api", hash);
                Directory.CreateDirectory(directory);
                string backup = Path.Combine(directory, "JNL_Assist.dll" + (enabled ? ".original" : ".before-disable"));
                // An existing backup is kept, and the check below then demands that it still
                // equals the current input.
                if (!File.Exists(backup)) File.WriteAllBytes(backup, before);
                // The file on disk is reread so that a change made by someone else since the first
                // read aborts the edit instead of being overwritten.
                if (!File.ReadAllBytes(backup).SequenceEqual(before) || !File.ReadAllBytes(path).SequenceEqual(before))
                    throw new IOException("JNL API backup/concurrent-change verification failed");
                string pending = path + ".modlist-jnl.pending";
                File.WriteAllBytes(pending, after);
                File.Replace(pending, path, null);
                log.LogInfo((enabled ? "Adapted " : "Restored ") + changed + " Yappuccino chat/pitch calls. Voice uses native zero-oscillation defaults; the retired Boolean has no current equivalent. Verified backup: " + backup);
            }
            catch (Exception ex) { log.LogError("JNL compatibility preparation failed; other modules continue: " + ex); }
        }
    }
    /// <summary>
    /// For each of the two call names, returns how many call sites were redirected. A name is
    /// skipped when the caller type or its matching call sites are missing, when the game still has
    /// the old signature, or when no single new overload fits.
    /// </summary>
    internal static int Rewrite(ModuleDefinition mod, ModuleDefinition game)
    {
        int changed = 0;
        foreach (var name in new[] { "PossessChat", "OverridePitch" })
        {
            string owner = name == "PossessChat" ? "ChatManager" : "PlayerVoiceChat";
            string callerType = name == "PossessChat" ? "Yappuccino_Plugin" : "Yappuccino_Plugin2";
            var candidates = mod.GetType(callerType)?.Methods.Where(m => m.HasBody).ToArray();
            if (candidates is null) continue;
            // A site must be a callvirt to the Assembly-CSharp method of that exact name and old
            // parameter list: eight parameters for PossessChat and five for OverridePitch.
            var sites = candidates.SelectMany(m => m.Body.Instructions).Where(i => i.OpCode == OpCodes.Callvirt
                && i.Operand is MethodReference { HasThis: true } r && r.DeclaringType.FullName == owner
                && r.DeclaringType.Scope?.Name == "Assembly-CSharp" && r.Name == name && r.ReturnType.MetadataType == MetadataType.Void
                && (name == "PossessChat"
                    ? r.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(new[] { "ChatManager/PossessChatID", "System.String", "System.Single", "UnityEngine.Color", "System.Single", "System.Boolean", "System.Int32", "UnityEngine.Events.UnityEvent" })
                    : r.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(new[] { "System.Single", "System.Single", "System.Single", "System.Single", "System.Boolean" }))).ToArray();
            if (sites.Length == 0) continue;
            // Every site passed the same signature filter, so the first operand stands for all of
            // them.
            var old = (MethodReference)sites[0].Operand;
            var gameType = game.GetType(owner); if (gameType is null) continue;
            if (gameType.Methods.Any(m => m.Name == name && m.HasThis && m.ReturnType.MetadataType == MetadataType.Void && m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(old.Parameters.Select(p => p.ParameterType.FullName)))) continue;
            // The new overload must keep the old leading parameters and add one optional string
            // defaulting to null (9 in all) or two optional floats defaulting to 0 (6 in all).
            var gameMethod = gameType.Methods.SingleOrDefault(m => m.Name == name && m.HasThis && m.ReturnType.MetadataType == MetadataType.Void
                && m.Parameters.Count == (name == "PossessChat" ? 9 : 6)
                && m.Parameters.Take(name == "PossessChat" ? 8 : 4).Select(p => p.ParameterType.FullName).SequenceEqual(old.Parameters.Take(name == "PossessChat" ? 8 : 4).Select(p => p.ParameterType.FullName))
                && (name == "PossessChat"
                    ? m.Parameters[8].ParameterType.MetadataType == MetadataType.String && m.Parameters[8].IsOptional && m.Parameters[8].HasConstant && m.Parameters[8].Constant is null
                    : m.Parameters.Skip(4).All(p => p.ParameterType.MetadataType == MetadataType.Single && p.IsOptional && p.HasConstant && Equals(p.Constant, 0.0f))));
            if (gameMethod is null) continue;
            var helpers = mod.GetType(HelperName);
            // One helper type holds both helper methods, so it is created only by whichever name
            // needs it first.
            if (helpers is null) { helpers = new TypeDefinition("ModlistPatchpackCompat", "JnlYappuccinoApi", Mono.Cecil.TypeAttributes.Sealed | Mono.Cecil.TypeAttributes.Abstract, mod.TypeSystem.Object); mod.Types.Add(helpers); }
            if (helpers.Methods.Any(m => m.Name == name)) throw new InvalidOperationException("Unexpected JNL helper collision");
            var helper = new MethodDefinition(name, MethodAttributes.Static | MethodAttributes.HideBySig | MethodAttributes.Public, mod.TypeSystem.Void);
            // Helper parameter 0 is the former call target, and the rest repeat the old parameter
            // list, so the call site's stack layout still fits.
            helper.Parameters.Add(new ParameterDefinition("instance", ParameterAttributes.None, mod.ImportReference(old.DeclaringType)));
            foreach (var p in old.Parameters) helper.Parameters.Add(new ParameterDefinition(mod.ImportReference(p.ParameterType)));
            helpers.Methods.Add(helper);
            var il = helper.Body.GetILProcessor();
            // Copy exactly the caller-provided settings. Missing equivalence
            // yields game-safe defaults.
            int copied = name == "PossessChat" ? 8 : 4;
            // The loop bound includes index 0. For PossessChat it loads the instance plus the 8
            // old arguments; for OverridePitch it loads the instance plus the four floats, and the
            // old Boolean argument is not passed on.
            for (int i = 0; i <= copied; i++) il.Emit(OpCodes.Ldarg, helper.Parameters[i]);
            // These constants fill the new trailing parameters with the same values as their
            // declared defaults.
            if (name == "PossessChat") il.Emit(OpCodes.Ldnull);
            else { il.Emit(OpCodes.Ldc_R4, 0f); il.Emit(OpCodes.Ldc_R4, 0f); }
            il.Emit(OpCodes.Callvirt, mod.ImportReference(gameMethod));
            il.Emit(OpCodes.Ret);
            // A call to the static helper consumes the same stack values as the original virtual
            // call, so no other instruction needs to change.
            foreach (var site in sites) { site.OpCode = OpCodes.Call; site.Operand = helper; changed++; }
        }
        return changed;
    }
    /// <summary>
    /// Undoes Rewrite using only the helper type, and returns 0 if that type is absent.
    /// </summary>
    internal static int Restore(ModuleDefinition mod)
    {
        var helper = mod.GetType(HelperName); if (helper is null) return 0;
        // For each helper, a reference back to the original instance method is built: the type of
        // parameter 0 becomes the declaring type, and the remaining parameters become the
        // signature.
        var calls = helper.Methods.ToDictionary(m => m.Name, m => { var r = new MethodReference(m.Name, mod.TypeSystem.Void, m.Parameters[0].ParameterType) { HasThis = true }; foreach (var p in m.Parameters.Skip(1)) r.Parameters.Add(new ParameterDefinition(p.ParameterType)); return r; });
        int restored = 0;
        // The helper's own bodies are skipped, since they call the game method and not the helper.
        foreach (var method in Types(mod.Types).Where(t => t != helper).SelectMany(t => t.Methods).Where(m => m.HasBody))
            foreach (var ins in method.Body.Instructions)
                if (ins.OpCode == OpCodes.Call && ins.Operand is MethodReference r && r.DeclaringType.FullName == HelperName && calls.TryGetValue(r.Name, out var original))
                { ins.OpCode = OpCodes.Callvirt; ins.Operand = original; restored++; }
        // The type is removed only after all calls to it have been redirected, so no reference to
        // it is left behind.
        mod.Types.Remove(helper);
        return restored;
    }
}

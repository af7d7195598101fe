/*
 * Adapts an installed REPOPresents plugin assembly to the REPOLib and game assemblies present at
 * load time, or undoes that adaptation when the module is turned off. Prepare finds each candidate
 * DLL. In enabled mode it runs the registration rewrite here plus the pool, spawn,
 * registration-default and lookup rewriters; in disabled mode it runs Restore. Each rewriter
 * returns a count of changed parts, and the file is rewritten only when the sum is nonzero, after
 * the original bytes are backed up under a hash-keyed directory and checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Linq;
namespace ValuablesPatchpack;
internal static class PresentsApiPatcher {
    private static readonly ManualLogSource Log = Logger.CreateLogSource("patchandtweakpack REPOPresents");
    /// <summary>
    /// Cecil's Module.Types holds only top-level types, so this flattens nested types at every
    /// depth, letting call sites inside nested classes be found too.
    /// </summary>
    private static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> source) => source.SelectMany(t => new[]{t}.Concat(Types(t.NestedTypes)));
    internal static void Prepare() {
        if(!Directory.Exists(Paths.PluginPath))return;
        // Each match is handled on its own; the outer catch logs a failure and the loop moves on
        // to the next file.
        foreach(string path in Directory.EnumerateFiles(Paths.PluginPath,"REPOPresents.dll",SearchOption.AllDirectories)) {
            try {
                byte[] bytes=File.ReadAllBytes(path);
                // Reading from the byte copy keeps the exact image that is later hashed, backed up
                // and compared with the file on disk.
                ModuleDefinition mod=ModuleDefinition.ReadModule(new MemoryStream(bytes));
                try {
                    // The assembly is skipped unless its name is REPOPresents, some type carries a
                    // three-argument BepInPlugin attribute whose first argument is REPOPresents,
                    // and it has no strong-name public key, since rewriting would break the
                    // signature.
                    if(mod.Assembly.Name.Name!="REPOPresents"||!Types(mod.Types).Any(t=>t.CustomAttributes.Any(a=>a.AttributeType.FullName=="BepInEx.BepInPlugin"&&a.ConstructorArguments.Count==3&&Equals(a.ConstructorArguments[0].Value,"REPOPresents")))||mod.Assembly.Name.HasPublicKey)continue;
                    bool enabled=ModuleSettings.PresentsEnabled;
                    int changed=0;
                    if(!enabled) changed=Restore(mod);
                    else {
                        string repoPath=Directory.EnumerateFiles(Paths.PluginPath,"REPOLib.dll",SearchOption.AllDirectories).FirstOrDefault();
                        // Enabled mode needs REPOLib; without it the file is left untouched. If
                        // several copies exist, the first one enumerated is used.
                        if(repoPath==null)continue;
                        using var repo=ModuleDefinition.ReadModule(repoPath);using var game=ModuleDefinition.ReadModule(Path.Combine(Paths.ManagedPath,"Assembly-CSharp.dll"));
                        changed=Rewrite(mod,repo)+PresentsPoolPatcher.Rewrite(mod,game)+PresentsSpawnPatcher.Rewrite(mod,repo,game)+PresentsRegistrationDefaults.Rewrite(mod,repo)+PresentsLookupPatcher.Rewrite(mod,repo);
                    }
                    if(changed==0)continue;
                    byte[] outBytes;using(var ms=new MemoryStream()){mod.Write(ms);outBytes=ms.ToArray();}
                    // Lowercase hex SHA-256 of the unpatched bytes, 64 characters, keys the backup
                    // directory so each distinct original gets its own backup.
                    string sha;using(SHA256 h=SHA256.Create())sha=BitConverter.ToString(h.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
                    string backupDir=BackupPaths.DirectoryFor("REPOPresents",sha);Directory.CreateDirectory(backupDir);
                    // The backup name depends on the mode. An existing backup is never
                    // overwritten, so the first copy written for a given hash is kept.
                    string backup=Path.Combine(backupDir,enabled?"REPOPresents.dll.original":"REPOPresents.dll.before-disable");if(!File.Exists(backup))File.WriteAllBytes(backup,bytes);
                    // Throws if a stored backup differs from the bytes just read, or if the plugin
                    // file changed since it was read; the catch then logs the error and the file
                    // stays as it was.
                    if(!File.ReadAllBytes(backup).SequenceEqual(bytes)||!File.ReadAllBytes(path).SequenceEqual(bytes))throw new IOException("REPOPresents backup verification/concurrent change check failed");
                    // The patched image goes to a sibling file first and File.Replace then swaps
                    // it in, so the plugin path is not left half-written.
                    string pending=path+".modlist-presents.pending";File.WriteAllBytes(pending,outBytes);File.Replace(pending,path,null);
                    Log.LogInfo((enabled?"Adapted ":"Restored ")+changed+" REPOPresents registration/pool/spawn/lookup part(s). Verified backup: "+backup);
                } finally {mod?.Dispose();}
            } catch(Exception e){Log.LogError("REPOPresents preparation failed; other modules continue: "+e);}
        }
    }
    /// <summary>
    /// Full name of the injected helper type; the namespace and type name are split out of it when
    /// the type is created.
    /// </summary>
    internal const string HelperName="ModlistPatchpackCompat.REPOPresentsValuableApi";
    internal static int Rewrite(ModuleDefinition mod,ModuleDefinition repo){
        var valuables=repo.GetType("REPOLib.Modules.Valuables");var api=valuables?.Methods.SingleOrDefault(m=>m.Name=="RegisterValuable"&&m.IsStatic&&m.Parameters.Count==1&&m.Parameters[0].ParameterType.FullName=="UnityEngine.GameObject"&&m.ReturnType.FullName=="PrefabRef");
        // Finds call sites compiled against a void-returning RegisterValuable(GameObject), which
        // no longer matches the PrefabRef-returning REPOLib method found above.
        if(api==null)return 0;var calls=Types(mod.Types).SelectMany(t=>t.Methods).Where(m=>m.HasBody).SelectMany(m=>m.Body.Instructions).Where(i=>i.OpCode==OpCodes.Call&&i.Operand is MethodReference x&&x.DeclaringType.FullName=="REPOLib.Modules.Valuables"&&x.DeclaringType.Scope?.Name=="REPOLib"&&x.Name=="RegisterValuable"&&!x.HasThis&&x.Parameters.Count==1&&x.Parameters[0].ParameterType.FullName=="UnityEngine.GameObject"&&x.ReturnType.MetadataType==MetadataType.Void).ToList();
        if(calls.Count==0)return 0;
        // A helper that already exists while old-signature calls remain is an inconsistent state,
        // so this aborts rather than add a second helper.
        if(mod.GetType(HelperName)!=null)throw new InvalidOperationException("Unexpected existing REPOPresents helper with unresolved calls");
        // Abstract plus Sealed is the IL form of a C# static class.
        var helperType=new TypeDefinition("ModlistPatchpackCompat",HelperName.Substring(HelperName.LastIndexOf('.')+1),TypeAttributes.Class|TypeAttributes.Abstract|TypeAttributes.Sealed,mod.TypeSystem.Object);mod.Types.Add(helperType);
        var helper=new MethodDefinition("RegisterValuable",MethodAttributes.Assembly|MethodAttributes.Static|MethodAttributes.HideBySig,mod.TypeSystem.Void);helper.Parameters.Add(new ParameterDefinition("prefab",ParameterAttributes.None,mod.ImportReference(api.Parameters[0].ParameterType)));helperType.Methods.Add(helper);
        // Pop drops the returned PrefabRef, so the helper keeps the void signature that the
        // existing callers expect and their stack stays balanced.
        var il=helper.Body.GetILProcessor();il.Emit(OpCodes.Ldarg_0);il.Emit(OpCodes.Call,mod.ImportReference(api));il.Emit(OpCodes.Pop);il.Emit(OpCodes.Ret);
        foreach(var call in calls)call.Operand=helper;return calls.Count;
    }
    internal static int Restore(ModuleDefinition mod){
        // The other patchers restore first, and their counts are returned even when no helper is
        // present.
        int restored=PresentsPoolPatcher.Restore(mod)+PresentsSpawnPatcher.Restore(mod)+PresentsLookupPatcher.Restore(mod);
        var helper=mod.GetType(HelperName);if(helper==null)return restored;
        // Takes the REPOLib declaring type from the helper's own call, so restored calls point at
        // the same assembly scope.
        var apiRef=mod.GetType(HelperName).Methods.SelectMany(m=>m.Body.Instructions).Select(i=>i.Operand).OfType<MethodReference>().SingleOrDefault(m=>m.DeclaringType.FullName=="REPOLib.Modules.Valuables"&&m.Name=="RegisterValuable");if(apiRef==null)return restored;
        // Rebuilds the void-returning signature that callers used before the rewrite.
        var original=new MethodReference("RegisterValuable",mod.TypeSystem.Void,apiRef.DeclaringType){HasThis=false};original.Parameters.Add(new ParameterDefinition(apiRef.Parameters[0].ParameterType));
        // Any call to any method on the helper type is redirected, and the helper's own body is
        // skipped.
        int count=0;foreach(var m in Types(mod.Types).Where(t=>t!=helper).SelectMany(t=>t.Methods).Where(m=>m.HasBody))foreach(var ins in m.Body.Instructions)if(ins.OpCode==OpCodes.Call&&ins.Operand is MethodReference x&&x.DeclaringType.FullName==HelperName){ins.Operand=original;count++;}
        mod.Types.Remove(helper);return count+restored;
    }
}
internal static class PresentsPoolPatcher {
    /// <summary>
    /// Name of the private copy that holds the original body; its presence marks the method as
    /// already patched.
    /// </summary>
    internal const string BackupName="__ModlistOriginal_GetValuablesByVolumeType";
    internal static int Rewrite(ModuleDefinition mod,ModuleDefinition game){
        var type=mod.GetType("REPOPresents.ValuableUtil");
        var method=type?.Methods.SingleOrDefault(m=>m.Name=="GetValuablesByVolumeType"&&m.IsStatic&&m.Parameters.Count==2);
        // An existing backup means the method is already patched, so nothing is done.
        if(method==null||!method.HasBody||type.Methods.Any(m=>m.Name==BackupName))return 0;
        var fields=method.Body.Instructions.Select(i=>i.Operand).OfType<FieldReference>().Where(f=>f.DeclaringType.FullName=="LevelValuables").ToList();
        var native=game.GetType("LevelValuables");
        // Requires exactly seven LevelValuables field operands, counted per instruction rather
        // than per distinct field. Each must be List<GameObject> in the plugin while the game's
        // field of the same name is List<PrefabRef>; any mismatch leaves the method alone.
        if(fields.Count!=7||fields.Any(f=>f.FieldType.FullName!="System.Collections.Generic.List`1<UnityEngine.GameObject>"||native?.Fields.SingleOrDefault(n=>n.Name==f.Name)?.FieldType.FullName!="System.Collections.Generic.List`1<PrefabRef>"))return 0;
        var ctor=method.Body.Instructions.Select(i=>i.Operand).OfType<MethodReference>().SingleOrDefault(m=>m.Name==".ctor"&&m.DeclaringType.FullName==method.ReturnType.FullName&&m.Parameters.Count==0);
        if(ctor==null||method.ReturnType.FullName!="System.Collections.Generic.List`1<UnityEngine.GameObject>")return 0;
        // The backup gets the same parameters and a copy of the original body.
        var backup=new MethodDefinition(BackupName,Mono.Cecil.MethodAttributes.Private|Mono.Cecil.MethodAttributes.Static|Mono.Cecil.MethodAttributes.HideBySig,method.ReturnType);foreach(var p in method.Parameters)backup.Parameters.Add(new ParameterDefinition(p.Name,p.Attributes,p.ParameterType));MoreUpgradesShopPatcher.CopyBody(method,backup);type.Methods.Add(backup);
        // The new body only returns a freshly built empty list, so callers receive no valuables
        // instead of reading fields whose type changed.
        method.Body=new MethodBody(method);var il=method.Body.GetILProcessor();il.Emit(OpCodes.Newobj,ctor);il.Emit(OpCodes.Ret);return 1;
    }
    internal static int Restore(ModuleDefinition mod){
        var type=mod.GetType("REPOPresents.ValuableUtil");var backup=type?.Methods.SingleOrDefault(m=>m.Name==BackupName);var method=type?.Methods.SingleOrDefault(m=>m.Name=="GetValuablesByVolumeType"&&m.Parameters.Count==2);
        // Copies the saved body back and removes the backup; returns 1, or 0 when either method is
        // missing.
        if(backup==null||method==null)return 0;MoreUpgradesShopPatcher.CopyBody(backup,method);type.Methods.Remove(backup);return 1;
    }
}

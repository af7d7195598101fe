/*
 * Rewrites compiled plugin assemblies at preload time so their calls to older game method
 * signatures (chat possession, hurting other players, input tag formatting) reach the signatures
 * the installed game provides, or undoes that rewrite when the module's setting is off. Prepare
 * finds the supported plugin files, picks Rewrite or Restore, and writes the result in place after
 * a content-hashed backup. Rewrite adds a static adapter to a helper type and points the matching
 * callvirt sites at it, but only when a suitable newer game method exists. Restore turns adapter
 * calls back into callvirt instructions and drops the helper type.
 */
namespace ValuablesPatchpack;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;

internal static class LegacyGameApiPatcher {
    /// <summary>
    /// Full name of the injected helper type; Rewrite creates it and Restore finds and removes it
    /// by this name, so both must agree.
    /// </summary>
    internal const string HelperName = "ModlistPatchpackCompat.LegacyGameApi";
    /// <summary>
    /// Maps a plugin file name, matched case-insensitively, to the BepInPlugin GUID that must also
    /// be found inside the file before it is touched.
    /// </summary>
    private static readonly Dictionary<string,string> Supported = new(StringComparer.OrdinalIgnoreCase) {
        ["REPOPresents.dll"]="REPOPresents", ["REPOGambling.dll"]="DirtyGames.REPOGambling", ["SteampunkItems.dll"]="SteampunkItems" };
    /// <summary>
    /// Parameter type full names of the legacy signatures in Cecil notation, where '/' separates a
    /// nested type from its owner; they are compared in order.
    /// </summary>
    private static readonly string[] ChatArgs = ["ChatManager/PossessChatID", "System.String", "System.Single", "UnityEngine.Color", "System.Single", "System.Boolean", "System.Int32", "UnityEngine.Events.UnityEvent"];
    private static readonly string[] HurtArgs = ["System.Int32", "UnityEngine.Vector3", "System.Boolean", "System.Int32"];
    private static readonly string[] InputArgs = ["System.String", "System.String", "System.String"];
    /// <summary>
    /// Flattens a type tree depth first, each type before its nested types, so searches also reach
    /// nested classes.
    /// </summary>
    private static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> types)
        => types.SelectMany(t => (new[]{t}).Concat(Types(t.NestedTypes)));
    /// <summary>
    /// Each file is handled inside its own try, so a failure is logged and the loop continues with
    /// the next file.
    /// </summary>
    internal static void Prepare() {
        if (!Directory.Exists(BepInEx.Paths.PluginPath)) return;
        ManualLogSource log = Logger.CreateLogSource("patchandtweakpack game API");
        foreach (KeyValuePair<string,string> item in Supported)
            foreach (string path in Directory.EnumerateFiles(BepInEx.Paths.PluginPath,item.Key,SearchOption.AllDirectories)) {
                try {
                    byte[] old=File.ReadAllBytes(path);
                    using ModuleDefinition mod=ModuleDefinition.ReadModule(new MemoryStream(old));
                    // Strong-named assemblies are skipped, since rewriting would invalidate their
                    // signature, as are files with the right name but a different plugin GUID.
                    if(mod.Assembly.Name.HasPublicKey||!Identified(mod,item.Value)) continue;
                    bool enabled=ModuleSettings.EnabledFor(item.Value);
                    int count;
                    if(enabled) { using ModuleDefinition game=ModuleDefinition.ReadModule(Path.Combine(BepInEx.Paths.ManagedPath,"Assembly-CSharp.dll")); count=Rewrite(mod,game); }
                    else count=Restore(mod);
                    // Zero means nothing matched or nothing was there to undo, and the file is
                    // left untouched.
                    if(count==0) continue;
                    byte[] patched;
                    using(MemoryStream stream=new()){ mod.Write(stream); patched=stream.ToArray(); }
                    // The lowercase hex SHA-256 of the unmodified bytes picks the backup folder,
                    // so differing versions of the same file never share a backup; the suffix
                    // separates backups taken before adapting from those taken before restoring.
                    string hash; using(var sha=SHA256.Create()) hash=BitConverter.ToString(sha.ComputeHash(old)).Replace("-","").ToLowerInvariant();
                    string backup=Path.Combine(BackupPaths.DirectoryFor("game-api",hash),Path.GetFileName(path)+(enabled?".original":".before-disable"));
                    // An existing backup is kept; the check below confirms it equals the bytes
                    // just read and that the file on disk has not changed since it was read.
                    if(!File.Exists(backup)) File.WriteAllBytes(backup,old);
                    if(!File.ReadAllBytes(backup).SequenceEqual(old)||!File.ReadAllBytes(path).SequenceEqual(old))
                        throw new IOException("Game API backup/concurrent-change verification failed");
                    string pending=path+".ptp-api.pending";
                    // The patched bytes go to a sibling file first and are then swapped in with
                    // File.Replace, with no extra backup copy.
                    File.WriteAllBytes(pending,patched); File.Replace(pending,path,null);
                    log.LogInfo((enabled?"Adapted ":"Restored ")+count+" legacy chat/health/input call(s) for "+item.Value+"; native defaults and input formatter retained. Verified backup: "+backup);
                } catch(Exception error) { log.LogError("Game API preparation failed for "+item.Value+"; other modules continue: "+error); }
            }
    }
    /// <summary>
    /// Matches a BepInPlugin attribute built with three constructor arguments whose first, the
    /// GUID, equals the given string.
    /// </summary>
    private static bool Identified(ModuleDefinition mod,string guid)
        => Types(mod.Types).Any(t=>t.CustomAttributes.Any(a=>a.AttributeType.FullName=="BepInEx.BepInPlugin" && a.ConstructorArguments.Count==3 && Equals(a.ConstructorArguments[0].Value,guid)));
    /// <summary>
    /// True only for an instance method declared on the named type in Assembly-CSharp with exactly
    /// this name, return type and ordered parameter types.
    /// </summary>
    private static bool Shape(MethodReference method,string owner,string name,string result,string[] args) {
        if(!method.HasThis||method.DeclaringType.FullName!=owner||method.DeclaringType.Scope?.Name!="Assembly-CSharp"||method.Name!=name||method.ReturnType.FullName!=result) return false;
        return method.Parameters.Select(p=>p.ParameterType.FullName).SequenceEqual(args);
    }
    /// <summary>
    /// Returns the number of redirected call sites; each legacy method contributes either all of
    /// its sites or none.
    /// </summary>
    internal static int Rewrite(ModuleDefinition mod,ModuleDefinition game) {
        int total=0;
        foreach(string name in new[] { "PossessChat", "HurtOther", "InputDisplayReplaceTags" }) {
            // PossessChat is adapted for REPOPresents and REPOGambling, HurtOther only for
            // REPOPresents, and InputDisplayReplaceTags only for SteampunkItems.
            if(!(name=="PossessChat"?(Identified(mod,"REPOPresents")||Identified(mod,"DirtyGames.REPOGambling")):name=="HurtOther"?Identified(mod,"REPOPresents"):Identified(mod,"SteampunkItems"))) continue;
            string owner=name=="PossessChat"?"ChatManager":name=="HurtOther"?"PlayerHealth":"InputManager";
            string result=name=="InputDisplayReplaceTags"?"System.String":"System.Void"; string[] args=name=="PossessChat"?ChatArgs:name=="HurtOther"?HurtArgs:InputArgs;
            // Only callvirt instructions are collected; a plain call to the same method is left
            // alone.
            Instruction[] sites=Types(mod.Types).SelectMany(t=>t.Methods).Where(m=>m.HasBody).SelectMany(m=>m.Body.Instructions)
                .Where(i=>i.OpCode==OpCodes.Callvirt&&i.Operand is MethodReference method&&Shape(method,owner,name,result,args)).ToArray();
            if(sites.Length==0) continue;
            // If the game type is missing, or it still has the exact legacy signature, the
            // existing calls already resolve and nothing changes.
            TypeDefinition? callableType=game.GetType(owner); if(callableType==null||callableType.Methods.Any(m=>m.Name==name&&m.HasThis&&m.ReturnType.FullName==result&&m.Parameters.Select(p=>p.ParameterType.FullName).SequenceEqual(args))) continue;
            MethodDefinition? callable=null;
            if(name=="InputDisplayReplaceTags") {
                // The input case is accepted only when the game's instance method now returns void
                // and merely forwards its three strings to a static string-returning SemiFunc
                // method of the same name; the adapter then calls that static method to get the
                // string the legacy caller expects.
                MethodDefinition? native=callableType.Methods.SingleOrDefault(m=>m.Name==name&&m.HasThis&&m.ReturnType.MetadataType==MetadataType.Void
                    &&m.Parameters.Select(p=>p.ParameterType.FullName).SequenceEqual(args));
                TypeDefinition? semi=game.GetType("SemiFunc");
                MethodDefinition? staticOverload=semi?.Methods.SingleOrDefault(m=>m.Name==name&&m.IsStatic
                    &&m.ReturnType.MetadataType==MetadataType.String&&m.Parameters.Select(p=>p.ParameterType.FullName)
                    .SequenceEqual(args));
                Instruction[]? body=native?.Body?.Instructions.Where(i=>i.OpCode!=OpCodes.Nop).ToArray();
                if(staticOverload==null||body==null) continue;
                // Ignoring nops, the body must be exactly: load the three string arguments, call,
                // pop, return; any other body is skipped.
                if(!body.Select(i=>i.OpCode).SequenceEqual([OpCodes.Ldarg_1,OpCodes.Ldarg_2,OpCodes.Ldarg_3,OpCodes.Call,OpCodes.Pop,OpCodes.Ret])) continue;
                if(!(body[3].Operand is MethodReference forwarded)||forwarded.FullName!=staticOverload.FullName) continue;
                callable=staticOverload;
            } else {
                // The newer method must equal the legacy one plus a trailing optional parameter: a
                // string defaulting to null for PossessChat, a bool defaulting to false for
                // HurtOther. For example, legacy HurtOther(int, Vector3, bool, int) matches a game
                // HurtOther(int, Vector3, bool, int, bool = false).
                callable=callableType.Methods.SingleOrDefault(m=>m.Name==name&&m.HasThis&&m.ReturnType.MetadataType==MetadataType.Void&&m.Parameters.Count==args.Length+1
                    &&m.Parameters.Take(args.Length).Select(p=>p.ParameterType.FullName).SequenceEqual(args)
                    &&m.Parameters.Last().IsOptional&&m.Parameters.Last().HasConstant&&(name=="PossessChat"?m.Parameters.Last().ParameterType.MetadataType==MetadataType.String&&m.Parameters.Last().Constant==null:m.Parameters.Last().ParameterType.MetadataType==MetadataType.Boolean&&Equals(m.Parameters.Last().Constant,false)));
                if(callable==null) continue;
            }
            // The legacy signature is taken from the first site; all sites share it because Shape
            // matched each against the same exact parameter list.
            MethodReference old=(MethodReference)sites[0].Operand; TypeDefinition? type=mod.GetType(HelperName);
            if(type==null){type=new TypeDefinition("ModlistPatchpackCompat","LegacyGameApi",TypeAttributes.Abstract|TypeAttributes.Sealed,mod.TypeSystem.Object);mod.Types.Add(type);}
            // A second adapter with the same name would make Restore's name lookup ambiguous, so a
            // collision aborts this file.
            if(type.Methods.Any(m=>m.Name==name)) throw new InvalidOperationException("Unexpected game API helper collision");
            // The adapter is static and takes the old receiver as its first parameter, so each
            // site's stack layout fits a call to it unchanged.
            MethodDefinition adapter=new MethodDefinition(name,MethodAttributes.Static|MethodAttributes.Assembly|MethodAttributes.HideBySig,mod.ImportReference(old.ReturnType));
            adapter.Parameters.Add(new ParameterDefinition("instance",ParameterAttributes.None,mod.ImportReference(old.DeclaringType)));
            foreach(ParameterDefinition p in old.Parameters) adapter.Parameters.Add(new ParameterDefinition(p.Name,p.Attributes,mod.ImportReference(p.ParameterType)));
            type.Methods.Add(adapter); ILProcessor il=adapter.Body.GetILProcessor();
            // The input path never uses the receiver, so an explicit check throws null, which
            // raises NullReferenceException, keeping the null-receiver failure the old callvirt
            // had.
            if(name=="InputDisplayReplaceTags") { Instruction callNative=Instruction.Create(OpCodes.Ldarg,adapter.Parameters[1]);
                il.Emit(OpCodes.Ldarg_0);il.Emit(OpCodes.Brtrue,callNative);il.Emit(OpCodes.Ldnull);il.Emit(OpCodes.Throw);il.Append(callNative);
                foreach(ParameterDefinition p in adapter.Parameters.Skip(2))il.Emit(OpCodes.Ldarg,p); il.Emit(OpCodes.Call,mod.ImportReference(callable!));
            } else { foreach(ParameterDefinition p in adapter.Parameters)il.Emit(OpCodes.Ldarg,p);
                // The default of the extra trailing parameter must be pushed explicitly, because
                // optional defaults are not filled in at IL level; callvirt still rejects a null
                // receiver.
                il.Emit(name=="PossessChat"?OpCodes.Ldnull:OpCodes.Ldc_I4_0);il.Emit(OpCodes.Callvirt,mod.ImportReference(callable!));
            } il.Emit(OpCodes.Ret);
            // Each site switches from callvirt to call because the adapter is static.
            foreach(Instruction x in sites){x.OpCode=OpCodes.Call;x.Operand=adapter;total++;}
        }
        return total;
    }
    /// <summary>
    /// Returns the number of call sites restored; the helper type is removed from the module even
    /// when that number is zero.
    /// </summary>
    internal static int Restore(ModuleDefinition mod) {
        TypeDefinition? helper=mod.GetType(HelperName); if(helper==null) return 0;
        // Rebuilds each legacy instance reference from its adapter, with the first parameter's
        // type as the declaring type and the rest as parameters, reversing Rewrite. A helper call
        // with no entry here makes the lookup below throw, which Prepare logs.
        Dictionary<string,MethodReference> virt=helper.Methods.ToDictionary(m=>m.Name,m=>{
            MethodReference reference=new MethodReference(m.Name,m.ReturnType,m.Parameters[0].ParameterType){HasThis=true};
            foreach(ParameterDefinition p in m.Parameters.Skip(1)) reference.Parameters.Add(new ParameterDefinition(p.ParameterType));
            return reference; });
        int count=0;
        // Every call to a helper method outside the helper type becomes a callvirt to the rebuilt
        // reference again.
        foreach(MethodDefinition method in Types(mod.Types).Where(t=>t!=helper).SelectMany(t=>t.Methods).Where(m=>m.HasBody))
            foreach(Instruction i in method.Body.Instructions)
                if(i.OpCode==OpCodes.Call && i.Operand is MethodReference r && r.DeclaringType.FullName==HelperName){i.OpCode=OpCodes.Callvirt;i.Operand=virt[r.Name];count++;}
        mod.Types.Remove(helper); return count;
    }
}

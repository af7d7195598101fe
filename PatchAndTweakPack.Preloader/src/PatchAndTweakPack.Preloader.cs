/*
 * Keeps an outdated SillyValuables plugin working against a newer Assembly-CSharp by adding bridge
 * methods to the game and pointing the plugin's calls at them. Initialize runs each sibling
 * module's preparation in isolation and, when this module is disabled, renames the plugin's
 * bridged call names back. When enabled, Patch gathers the plugin's method references into
 * Assembly-CSharp that match no game method. It adds one uniquely named shim per signature: either
 * a forwarder that supplies constant defaults or a hand-built ReleaseObjectRPC body.
 * RewriteSillyReferences then renames the plugin's references to those shims on disk; both on-disk
 * rewrites keep a hash-keyed backup and verify the file before replacing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Text;
using System.Security.Cryptography;

namespace ValuablesPatchpack {
/// <summary>
/// Follows the BepInEx preloader patcher shape: TargetDLLs chooses the assemblies, Initialize runs
/// first, and Patch receives each targeted assembly.
/// </summary>
public static class SillyApiCompatPatcher {
    static readonly ManualLogSource Log = Logger.CreateLogSource("patchandtweakpack API");

	/// <summary>
	/// Marks a renamed reference; the full form is this prefix, the original method name, "__",
	/// then 12 hex digest characters.
	/// </summary>
	private const string BridgePrefix = "__SillyValuablesFix__";

     /// <summary>
     /// Example: "__SillyValuablesFix__Foo__0123456789ab" gives "Foo", because the last "__" sits
     /// just before the digest. Unprefixed names come back unchanged. So does a prefixed name with
     /// no later "__", because its last "__" then lies inside the prefix and fails the length test.
     /// </summary>
     static string OriginalName(string name) {
        if (!name.StartsWith(BridgePrefix, StringComparison.Ordinal)) return name;
        int end = name.LastIndexOf("__", StringComparison.Ordinal);
        return end > BridgePrefix.Length ? name.Substring(BridgePrefix.Length, end - BridgePrefix.Length) : name;
    }

    /// <summary>
    /// Empty when no SillyValuables.dll is found or the module is off, so Patch is then never
    /// handed the game assembly.
    /// </summary>
    public static IEnumerable<string> TargetDLLs => SillyPaths().Any() && ModuleSettings.SillyEnabled
        ? new[] { "Assembly-CSharp.dll" } : Array.Empty<string>();

    public static void Initialize() {
        // Settings are activated and modules registered before any Prepare call or SillyEnabled
        // check reads them.
        StartupSettings.Activate();
        ModuleSettings.RegisterKnownModules();
        try { MoreUpgradesInputPatcher.Prepare(); } catch (Exception ex) { Log.LogError("MoreUpgrades input preparation failed; other modules continue: " + ex); }
        try { PresentsApiPatcher.Prepare(); } catch (Exception ex) { Log.LogError("REPOPresents preparation failed; other modules continue: " + ex); }
        try { LegacyGameApiPatcher.Prepare(); } catch (Exception ex) { Log.LogError("Legacy chat/health/input preparation failed; other modules continue: " + ex); }
        try { LegacySpeedPatcher.Prepare(); } catch (Exception ex) { Log.LogError("Legacy speed preparation failed; other modules continue: " + ex); }
        try { LegacyVignettePatcher.Prepare(); } catch (Exception ex) { Log.LogError("Vignette API preparation failed; other modules continue: " + ex); }
        try { JnlApiPatcher.Prepare(); } catch (Exception ex) { Log.LogError("JNL chat/pitch preparation failed; other modules continue: " + ex); }
        try { LegacyMemberPatcher.Prepare(); } catch (Exception ex) { Log.LogError("Legacy member API preparation failed; other modules continue: " + ex); }
        // Patch adds no bridges while disabled, so references renamed on an earlier launch would
        // no longer resolve; they are renamed back here.
        if (!ModuleSettings.SillyEnabled) RestoreOriginalCallNames();
    }

    public static void Patch(AssemblyDefinition assembly) {
        if (!ModuleSettings.SillyEnabled) return;
        ModuleDefinition module = assembly.MainModule;
        Dictionary<string, Wanted> wanted;
        // A scan failure returns before RewriteSillyReferences, so the plugin file is left
        // untouched.
        try { wanted = CollectMissingCalls(module); }
        catch (Exception ex) { Log.LogError("Scanning plugins failed, nothing patched: " + ex); return; }

        int fixedCount = 0;
        // Sorting by signature keeps the order of work and logs the same from launch to launch.
        foreach (var w in wanted.Values.OrderBy(x => x.Sig)) {
            try {
                TypeDefinition type = module.GetType(w.Type);
                if (type == null) {
                    Log.LogWarning(w.Sig + ": type no longer exists, can't fix (used by " + string.Join(", ", w.Mods) + ").");
                    continue;
                }
                // A bridge with this name already exists on the type, so a second one is not
                // added.
                if (type.Methods.Any(m => m.Name == w.BridgeName)) continue;
                // This one instance signature gets a hand-written body; every other signature is
                // tried as a shorter overload of an existing method.
                MethodDefinition shim = w.Type == "PhysGrabber" && w.Name == "ReleaseObjectRPC" && w.HasThis && w.Params.SequenceEqual(new[] { "System.Boolean", "System.Single" })
                    ? ReleaseObjectRpcShim(module, type)
                    : DefaultsShim(module, type, w);
                if (shim == null) {
                    Log.LogWarning(w.Sig + " is missing and can't be rebuilt automatically (used by " + string.Join(", ", w.Mods) + ").");
                    continue;
                }
                // The shim is renamed to the bridge name so it never clashes with a real game
                // overload of the same signature.
                shim.Name = w.BridgeName;
                type.Methods.Add(shim);
                fixedCount++;
                Log.LogInfo("Added compatibility bridge for " + w.Sig + " (" + string.Join(", ", w.Mods) + ").");
            } catch (Exception ex) {
                Log.LogWarning(w.Sig + ": couldn't add it, skipped. " + ex.Message);
            }
        }
        Log.LogInfo(fixedCount == 0
            ? "No supported outdated SillyValuables calls found."
            : $"Prepared {fixedCount} SillyValuables compatibility bridge(s); original game API overloads unchanged.");
        // Runs after the bridges are added, because the rewrite renames only references whose
        // bridge now exists on the game type.
        RewriteSillyReferences(module);
    }

    /// <summary>
    /// One entry per distinct missing signature; Mods collects the plugin folders that call it,
    /// sorted and without duplicates.
    /// </summary>
    sealed class Wanted {
        public string Type, Name, Return;
        public bool HasThis;
        public string[] Params;
        public readonly SortedSet<string> Mods = new();
        public string Sig => $"{Type}.{Name}({string.Join(", ", Params)})";
        /// <summary>
        /// The digest covers type, name, static-ness, return type and parameters, so overloads that
        /// differ only in those still get distinct bridge names.
        /// </summary>
        public string BridgeName => BridgePrefix + Name + "__" + Digest(Key(Type, Name, HasThis, Return, Params)).Substring(0, 12);
    }

    static Dictionary<string, Wanted> CollectMissingCalls(ModuleDefinition game) {
        // Signature keys of every game method, nested types included, used to tell real calls from
        // missing ones.
        HashSet<string> existing = new(
            game.Types.SelectMany(AllTypes).SelectMany(t => t.Methods)
                .Select(m => Key(m.DeclaringType.FullName, m.Name, m.HasThis, m.ReturnType.FullName,
                                 m.Parameters.Select(p => p.ParameterType.FullName))));
        var result = new Dictionary<string, Wanted>();
        if (!Directory.Exists(Paths.PluginPath)) return result;

        foreach (string dll in SillyPaths()) {
            if (Path.GetFileName(dll).StartsWith("MMHOOK", StringComparison.OrdinalIgnoreCase)) continue;
            try {
                using ModuleDefinition mod = ModuleDefinition.ReadModule(dll, new ReaderParameters { ReadingMode = ReadingMode.Deferred, ReadSymbols = false });
                string modName = PluginFolderName(dll);
                foreach (MemberReference mr in mod.GetMemberReferences()) {
                    // Only plain method references are considered; field references and generic
                    // method instances are skipped.
                    if (!(mr is MethodReference m) || mr is MethodSpecification) continue;
                    TypeReference declaring = m.DeclaringType;
                    if (declaring == null || declaring.IsGenericInstance) continue;
                    // Only calls into the game assembly can be bridged; constructors and generic
                    // methods are excluded because no shim is built for them.
                    if (declaring.Scope?.Name != "Assembly-CSharp" || m.HasGenericParameters || m.Name == ".ctor" || m.Name == ".cctor") continue;
                    string[] paramTypes = m.Parameters.Select(p => p.ParameterType.FullName).ToArray();
                    // A reference already renamed on an earlier launch is keyed by its original
                    // signature, so its bridge is rebuilt each launch.
                    string originalName = OriginalName(m.Name);
                    string k = Key(declaring.FullName, originalName, m.HasThis, m.ReturnType.FullName, paramTypes);
                    // Skips calls that still resolve, but only when the name is unchanged; renamed
                    // references always need their bridge.
                    if (m.Name == originalName && existing.Contains(k)) continue;
                    if (!result.TryGetValue(k, out Wanted w)) result[k] = w = new Wanted {
                        Type = declaring.FullName, Name = originalName, HasThis = m.HasThis, Return = m.ReturnType.FullName, Params = paramTypes
                    };
                    w.Mods.Add(modName);
                }
            } catch (Exception ex) { Log.LogWarning("Couldn't scan " + dll + " for outdated calls, skipped. " + ex.Message); }
        }
        return result;
    }

    /// <summary>
    /// Depth-first walk that yields a type and then all of its nested types at every level.
    /// </summary>
    static IEnumerable<TypeDefinition> AllTypes(TypeDefinition t) {
        yield return t;
        foreach (TypeDefinition n in t.NestedTypes)
            foreach (TypeDefinition inner in AllTypes(n)) yield return inner;
    }

    /// <summary>
    /// Example: instance void Foo(int, float) on T gives
    /// "T::Foo|True|System.Void|System.Int32,System.Single".
    /// </summary>
    static string Key(string type, string name, bool hasThis, string ret, IEnumerable<string> ps) =>
        type + "::" + name + "|" + hasThis + "|" + ret + "|" + string.Join(",", ps);

    /// <summary>
    /// Example: "plugins/SomeMod/sub/SillyValuables.dll" gives "SomeMod", while a dll lying
    /// directly in plugins gives its own name without the extension.
    /// </summary>
    static string PluginFolderName(string path) {
        string rel = path.Substring(Paths.PluginPath.Length).TrimStart('\\', '/');
        string first = rel.Split('\\', '/')[0];
        return first.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(first) : first;
    }

    static bool Matches(MethodDefinition m, Wanted w, int count) {
        if (m.Name != w.Name || m.HasThis != w.HasThis || m.HasGenericParameters || m.ReturnType.FullName != w.Return) return false;
        if (m.Parameters.Count != count) return false;
        for (int i = 0; i < count; i++)
            if (m.Parameters[i].ParameterType.FullName != w.Params[i]) return false;
        return true;
    }

    // Bridges a subset overload to the matching longer method, supplying CURRENT constant defaults.
    static MethodDefinition DefaultsShim(ModuleDefinition module, TypeDefinition type, Wanted w) {
        int n = w.Params.Length;
        // Candidates must share name, static-ness and return type, and their first n parameter
        // types must match the outdated call.
        MethodDefinition target = type.Methods
            .Where(m => m.Name == w.Name && m.HasThis == w.HasThis && !m.HasGenericParameters && m.ReturnType.FullName == w.Return)
            .Where(m => m.Parameters.Count >= n && Enumerable.Range(0, n).All(i => m.Parameters[i].ParameterType.FullName == w.Params[i]))
            .Where(m => m.Parameters.Skip(n).All(CanEmitDefault)) // must have current defaults for the rest
            .OrderBy(m => m.Parameters.Count).FirstOrDefault();
        if (target == null) return null;

        MethodDefinition shim = NewShim(target, n);
        ILProcessor il = shim.Body.GetILProcessor();
        // For instance targets, "this" is loaded first; Ldarg with a ParameterDefinition resolves
        // the shifted argument index.
        if (target.HasThis) il.Emit(OpCodes.Ldarg_0);
        for (int i = 0; i < n; i++) il.Emit(OpCodes.Ldarg, shim.Parameters[i]);
        foreach (ParameterDefinition p in target.Parameters.Skip(n)) EmitDefault(il, p);
        // A virtual target is called virtually, as the outdated call was, so overrides still run.
        il.Emit(target.IsVirtual ? OpCodes.Callvirt : OpCodes.Call, target);
        il.Emit(OpCodes.Ret);
        return shim;
    }

    /// <summary>
    /// The shim is public, never virtual, and static only when the target is; it copies the first
    /// paramCount parameter names and types but no defaults or attributes.
    /// </summary>
    static MethodDefinition NewShim(MethodDefinition target, int paramCount) {
        MethodAttributes attrs = MethodAttributes.Public | MethodAttributes.HideBySig |
                                 (target.IsStatic ? MethodAttributes.Static : 0);
        var shim = new MethodDefinition(target.Name, attrs, target.ReturnType);
        for (int i = 0; i < paramCount; i++) {
            ParameterDefinition p = target.Parameters[i];
            shim.Parameters.Add(new ParameterDefinition(p.Name, ParameterAttributes.None, p.ParameterType));
        }
        return shim;
    }

    static bool CanEmitDefault(ParameterDefinition p) {
        // Only constants that can be loaded with a single IL instruction qualify; by-ref
        // parameters, null defaults for value types and non-null defaults of nullable (generic)
        // parameter types are rejected.
        if (!p.HasConstant || p.ParameterType.IsByReference) return false;
        object c = p.Constant;
        // A null default is accepted only for types not marked as value types, since Ldnull cannot
        // stand in for a struct.
        if (c == null) return p.ParameterType.IsValueType is false;
        return !p.ParameterType.IsGenericInstance && c is bool or int or uint or short or ushort or byte or sbyte or char or long or ulong or float or double or string;
    }

    /// <summary>
    /// Each accepted constant becomes one load instruction; the default branch widens int, short,
    /// ushort, byte, sbyte and char through Convert.ToInt32.
    /// </summary>
    static void EmitDefault(ILProcessor il, ParameterDefinition p) {
        switch (p.Constant) {
            case null: il.Emit(OpCodes.Ldnull); return;
            case bool b: il.Emit(OpCodes.Ldc_I4, b ? 1 : 0); return;
            case float f: il.Emit(OpCodes.Ldc_R4, f); return;
            case double d: il.Emit(OpCodes.Ldc_R8, d); return;
            case long l: il.Emit(OpCodes.Ldc_I8, l); return;
            // Casting to long keeps the same 64 bits, so ulong values above long.MaxValue load
            // correctly.
            case ulong l: il.Emit(OpCodes.Ldc_I8, (long)l); return;
            case string s: il.Emit(OpCodes.Ldstr, s); return;
            // The cast keeps the same 32 bits, so uint values above int.MaxValue load correctly.
            case uint u: il.Emit(OpCodes.Ldc_I4, unchecked((int)u)); return;
            default: il.Emit(OpCodes.Ldc_I4, Convert.ToInt32(p.Constant)); return;
        }
    }

    /// <summary>
    /// Searches the plugin folder recursively, so several copies of the plugin are each handled.
    /// </summary>
    static IEnumerable<string> SillyPaths() =>
        Directory.Exists(Paths.PluginPath)
            ? Directory.GetFiles(Paths.PluginPath, "SillyValuables.dll", SearchOption.AllDirectories)
            : Array.Empty<string>();

     /// <summary>
     /// Lowercase hex of the SHA-256 of the UTF-8 bytes, 64 characters long.
     /// </summary>
     static string Digest(string value) => Digest(Encoding.UTF8.GetBytes(value));
    static string Digest(byte[] data) {
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Renames the plugin's outdated references to the bridges Patch added, then replaces the
    /// plugin file on disk.
    /// </summary>
    static void RewriteSillyReferences(ModuleDefinition game) {
        foreach (string dll in SillyPaths()) {
            try {
                byte[] original = File.ReadAllBytes(dll);
                byte[] updated; int changes = 0;
                // The module is read from an in-memory copy, so the file is not held open while it
                // is replaced and the original bytes stay available for the backup and
                // comparisons.
                using (var stream = new MemoryStream(original))
                using (ModuleDefinition mod = ModuleDefinition.ReadModule(stream, new ReaderParameters { ReadSymbols = false })) {
                    // Other assemblies that happen to share the file name are left alone.
                    if (mod.Assembly.Name.Name != "SillyValuables") continue;
                    if (mod.Assembly.Name.HasPublicKey) { Log.LogWarning("Signed SillyValuables build skipped: " + dll); continue; }
                    foreach (MemberReference mr in mod.GetMemberReferences()) {
                        if (!(mr is MethodReference m) || mr is MethodSpecification) continue;
                        if (m.DeclaringType?.Scope?.Name != "Assembly-CSharp") continue;
                        Wanted w = new() { Type = m.DeclaringType.FullName, Name = OriginalName(m.Name), HasThis = m.HasThis, Return = m.ReturnType.FullName,
                                           Params = m.Parameters.Select(p => p.ParameterType.FullName).ToArray() };
                        // The digest is recomputed from the original name, so an already renamed
                        // reference yields its own name and is skipped.
                        if (m.Name == w.BridgeName) continue;
                        TypeDefinition type = game.GetType(w.Type);
                        // A reference is renamed only when its bridge really exists; calls that
                        // could not be bridged keep their current name.
                        if (type == null || !type.Methods.Any(x => x.Name == w.BridgeName)) continue;
                        m.Name = w.BridgeName; changes++;
                    }
                    if (changes == 0) { Log.LogInfo("SillyValuables references already compatible: " + dll); continue; }
                    using var output = new MemoryStream(); mod.Write(output); updated = output.ToArray();
                }
                // Keying the backup folder by the content hash keeps one backup per distinct
                // original file.
                string backupDir = BackupPaths.DirectoryFor("SillyValuables", Digest(original));
                Directory.CreateDirectory(backupDir);
                string backup = Path.Combine(backupDir, "SillyValuables.dll.original");
                // An existing backup is never overwritten, and the check below proves it holds
                // exactly these bytes before the file is replaced.
                if (!File.Exists(backup)) File.WriteAllBytes(backup, original);
                if (!File.ReadAllBytes(backup).SequenceEqual(original)) throw new IOException("Backup verification failed");
                // If the file changed since it was read, the rewritten bytes would be stale, so
                // this launch gives up on it.
                if (!File.ReadAllBytes(dll).SequenceEqual(original)) throw new IOException("SillyValuables changed during preload; retry next launch");
                // The new bytes go to a temporary file first, and File.Replace then swaps it in
                // for the plugin.
                string temp = dll + ".svfix.pending"; File.WriteAllBytes(temp, updated); File.Replace(temp, dll, null);
                Log.LogInfo($"Updated {changes} outdated SillyValuables reference(s). Original backup: {backup}");
            } catch (Exception ex) { Log.LogError("Could not prepare SillyValuables; original backup is retained: " + ex); }
        }
    }

    /// <summary>
    /// Strips bridge names from the plugin's game-method references, using the same backup,
    /// verification and replace steps as the rewrite.
    /// </summary>
    static void RestoreOriginalCallNames() {
        foreach (string dll in SillyPaths()) {
            try {
                byte[] current = File.ReadAllBytes(dll);
                byte[] restored; int count = 0;
                using (var inStream = new MemoryStream(current))
                using (ModuleDefinition mod = ModuleDefinition.ReadModule(inStream, new ReaderParameters { ReadSymbols = false })) {
                    if (mod.Assembly.Name.Name != "SillyValuables" || mod.Assembly.Name.HasPublicKey) continue;
                    foreach (MemberReference mr in mod.GetMemberReferences()) {
                        if (!(mr is MethodReference m)) continue;
                        if (m.DeclaringType?.Scope?.Name != "Assembly-CSharp") continue;
                        string original = OriginalName(m.Name);
                        if (original == m.Name) continue;
                        m.Name = original; count++;
                    }
                    if (count == 0) continue;
                    using var output = new MemoryStream(); mod.Write(output); restored = output.ToArray();
                }
                // A separate backup folder keyed by the current file's hash keeps these backups
                // apart from the rewrite's.
                string backupDir = BackupPaths.DirectoryFor("disabled-SillyValuables", Digest(current));
                Directory.CreateDirectory(backupDir);
                string backup = Path.Combine(backupDir, "SillyValuables.dll.before-disable");
                if (!File.Exists(backup)) File.WriteAllBytes(backup, current);
                if (!File.ReadAllBytes(backup).SequenceEqual(current)) throw new IOException("Disable backup verification failed");
                if (!File.ReadAllBytes(dll).SequenceEqual(current)) throw new IOException("SillyValuables changed while disabling its module");
                string temp = dll + ".vp-disable.pending"; File.WriteAllBytes(temp, restored); File.Replace(temp, dll, null);
                Log.LogInfo($"SillyValuables module disabled: restored {count} original call name(s). Backup: {backup}");
            } catch (Exception ex) { Log.LogError("Could not undo SillyValuables compatibility redirection: " + ex); }
        }
    }

    /// <summary>
    /// Builds the instance method: if isLocal is false it returns; otherwise it saves grabbed,
    /// calls ReleaseObject(-1, _disableTimer), and sets grabDisableTimer to _disableTimer only when
    /// grabbed was false beforehand. _physGrabEnded is never read.
    /// </summary>
    static MethodDefinition ReleaseObjectRpcShim(ModuleDefinition module, TypeDefinition type) {
        FieldDefinition isLocal = type.Fields.FirstOrDefault(f => f.Name == "isLocal" && f.FieldType.MetadataType == MetadataType.Boolean);
        FieldDefinition grabbed = type.Fields.FirstOrDefault(f => f.Name == "grabbed" && f.FieldType.MetadataType == MetadataType.Boolean);
        FieldDefinition grabDisableTimer = type.Fields.FirstOrDefault(f => f.Name == "grabDisableTimer" && f.FieldType.MetadataType == MetadataType.Single);
        MethodDefinition releaseObject = type.Methods.FirstOrDefault(m => m.Name == "ReleaseObject" && m.HasThis && m.Parameters.Count == 2 && m.Parameters[0].ParameterType.MetadataType == MetadataType.Int32 && m.Parameters[1].ParameterType.MetadataType == MetadataType.Single);
        // Returns null when any required field or the ReleaseObject(int, float) overload is
        // absent, so Patch logs the call as unbridgeable.
        if (isLocal == null || grabbed == null || grabDisableTimer == null || releaseObject == null) return null;

        TypeSystem ts = module.TypeSystem;
        var shim = new MethodDefinition("ReleaseObjectRPC", MethodAttributes.Public | MethodAttributes.HideBySig, ts.Void) {
            Parameters = { new ParameterDefinition("_physGrabEnded", ParameterAttributes.None, ts.Boolean), new ParameterDefinition("_disableTimer", ParameterAttributes.None, ts.Single) }
        };
        var wasGrabbed = new VariableDefinition(ts.Boolean);
        shim.Body.Variables.Add(wasGrabbed);
        // The saved grabbed value lives in a local, which starts zeroed.
        shim.Body.InitLocals = true;
        ILProcessor il = shim.Body.GetILProcessor();
        // The final Ret is created first so that both early-exit branches can target it before it
        // is appended.
        var done = il.Create(OpCodes.Ret);
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, isLocal); il.Emit(OpCodes.Brfalse, done);
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, grabbed); il.Emit(OpCodes.Stloc, wasGrabbed);
        // Argument 0 is this, so Ldarg_2 loads _disableTimer; the grabbed value was saved
        // beforehand because it is read again after ReleaseObject returns.
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldc_I4_M1); il.Emit(OpCodes.Ldarg_2); il.Emit(OpCodes.Call, releaseObject);
        il.Emit(OpCodes.Ldloc, wasGrabbed); il.Emit(OpCodes.Brtrue, done);
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_2); il.Emit(OpCodes.Stfld, grabDisableTimer);
        il.Append(done);
        return shim;
    }
}
}

/*
 * Rewrites a fixed set of plugin assemblies in the BepInEx plugin folder so that references to
 * game or Unity members that no longer exist resolve again, and can undo that rewrite. Prepare
 * finds each listed file and confirms its BepInPlugin GUID. Depending on the saved setting, it
 * then runs either Rewrite (plus the registration adapter for one GUID) or Restore, and writes the
 * result back only when something changed. Rewrite redirects matching sites to static bridge
 * methods on a helper type added to the plugin; each bridge forwards to the game's surviving
 * member. A renamed material type is instead renamed in place and flagged by an empty marker type.
 * Restore uses that helper type and marker to turn every bridged site back into its direct
 * reference.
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

internal static class LegacyMemberPatcher
{
    /// <summary>
    /// Full name of the helper type that holds every bridge method; Restore looks it up by this
    /// name, so the two must stay in step.
    /// </summary>
    internal const string HelperName = "ModlistPatchpackCompat.LegacyMemberApi";
    /// <summary>
    /// Empty type added only to record that material references were renamed; its presence blocks a
    /// second rename and tells Restore to reverse it.
    /// </summary>
    internal const string RenameMarkerName = "ModlistPatchpackCompat.LegacyPhysicsMaterial";

    private const string Otaku = "JustOtaku.JustOtakus_Valuables";
    private const string Rosay = "Rosay.RosayValuablesAPI";
    private const string Wesley = "WesleysEnemies";
    private const string Abiotic = "AbioticFactorValuables";
    private const string Presents = "REPOPresents";
    private const string Backrooms = "Backrooms";
    private const string Tokucade = "Caigan.TokucadeLoot";
    private const string Registration = "RegisterValuable";
    private const string Valuables = "REPOLib.Modules.Valuables";
    private const string Prefab = "UnityEngine.GameObject";
    private const string CameraField = "localCameraTransform";
    private const string OldMaterial = "PhysicMaterial";
    private const string NewMaterial = "PhysicsMaterial";
    private const string Float = "System.Single";
    private const string Int = "System.Int32";
    private const string Bool = "System.Boolean";

    /// <summary>
    /// Maps a plugin file name, matched case-insensitively, to the GUID its BepInPlugin attribute
    /// must carry before it is touched.
    /// </summary>
    private static readonly Dictionary<string, string> Supported = new(StringComparer.OrdinalIgnoreCase)
    {
        ["JustOtakus_Valuables.dll"] = Otaku,
        ["RosayValuablesAPI.dll"] = Rosay,
        ["WesleysEnemies.dll"] = Wesley,
        ["AbioticFactorValuables.dll"] = Abiotic,
        ["REPOPresents.dll"] = Presents,
        ["Backrooms.dll"] = Backrooms,
        ["TokucadeLoot.dll"] = Tokucade
    };

    /// <summary>
    /// Describes one removed instance method by its owner's full name in Assembly-CSharp, name,
    /// return type and exact parameter type names, and lists the plugin GUIDs whose call sites are
    /// rewritten for it.
    /// </summary>
    private sealed class Call(
        string owner,
        string name,
        string result,
        string[] args,
        params string[] guids)
    {
        internal readonly string Owner = owner;
        internal readonly string Name = name;
        internal readonly string Result = result;
        internal readonly string[] Args = args;
        internal readonly string[] Guids = guids;
    }

    /// <summary>
    /// Type names use Cecil's full-name form, so a nested type appears as
    /// "ChatManager/PossessChatID".
    /// </summary>
    private static readonly Call[] Calls =
    {
        new("ParticleScriptExplosion", "Spawn", "ParticlePrefabExplosion",
            ["UnityEngine.Vector3", Float, Int, Int, Float, Bool, Bool, Float], Otaku, Rosay),
        new("ChatManager", "PossessChat", "System.Void",
            ["ChatManager/PossessChatID", "System.String", Float, "UnityEngine.Color", Float, Bool, Int,
                "UnityEngine.Events.UnityEvent"], Otaku, Tokucade),
        new("PhysGrabObjectImpactDetector", "DestroyObject", "System.Void",
            [Bool], Otaku, Presents),
        new("Sound", "PlayLoop", "System.Void", [Bool, Float, Float, Float], Presents),
        new("PlayerHealth", "Hurt", "System.Void", [Int, Bool, Int], Wesley)
    };

    /// <summary>
    /// Flattens top-level types and all nested types recursively, so members of nested classes are
    /// scanned too.
    /// </summary>
    private static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> types) =>
        types.SelectMany(t => new[] { t }.Concat(Types(t.NestedTypes)));

    private static IEnumerable<Instruction> Instructions(ModuleDefinition mod) =>
        Types(mod.Types)
            .SelectMany(t => t.Methods)
            .Where(m => m.HasBody)
            .SelectMany(m => m.Body.Instructions);

    /// <summary>
    /// A module counts as the plugin only if some type carries a three-argument BepInPlugin
    /// attribute whose first argument equals the GUID.
    /// </summary>
    private static bool Identified(ModuleDefinition mod, string guid) => Types(mod.Types).Any(t => t.CustomAttributes.Any(a =>
        a.AttributeType.FullName == "BepInEx.BepInPlugin" &&
        a.ConstructorArguments.Count == 3 &&
        Equals(a.ConstructorArguments[0].Value, guid)));

    internal static void Prepare()
    {
        // With no plugin folder there is nothing to patch.
        if (!Directory.Exists(Paths.PluginPath)) return;
        var log = Logger.CreateLogSource("patchandtweakpack member API");
        foreach (var candidate in Supported)
        {
            foreach (var file in Directory.EnumerateFiles(
                         Paths.PluginPath, candidate.Key, SearchOption.AllDirectories))
            {
                try
                {
                    // The bytes are read once and reused for parsing, hashing and backup
                    // comparison, so the file stays unlocked while Cecil works on the in-memory
                    // copy.
                    var original = File.ReadAllBytes(file);
                    using var module = ModuleDefinition.ReadModule(new MemoryStream(original));
                    // Strong-named assemblies and files whose GUID does not match are skipped
                    // unchanged.
                    if (module.Assembly.Name.HasPublicKey || !Identified(module, candidate.Value))
                    {
                        continue;
                    }

                    // When the setting is off, Restore undoes earlier bridges instead of adding
                    // new ones.
                    var enabled = ModuleSettings.EnabledFor(candidate.Value);
                    int changed;
                    if (enabled)
                    {
                        using var game = ModuleDefinition.ReadModule(Path.Combine(
                            Paths.ManagedPath, "Assembly-CSharp.dll"));
                        using var physics = ModuleDefinition.ReadModule(Path.Combine(
                            Paths.ManagedPath, "UnityEngine.PhysicsModule.dll"));
                        // The REPOLib registration adapter runs only for the one GUID whose plugin
                        // calls it; the counts from both steps are summed.
                        changed = Rewrite(module, game, physics, candidate.Value) +
                                  (candidate.Value == Tokucade
                                      ? AdaptRegistration(module)
                                      : 0);
                    }
                    else
                    {
                        // The user's saved preference is the authority:
                        // clear previously installed bridges.
                        changed = Restore(module);
                    }

                    // A zero count means nothing matched, so the file on disk is left
                    // byte-for-byte untouched.
                    if (changed == 0) continue;
                    using var rewritten = new MemoryStream();
                    module.Write(rewritten);
                    var replacement = rewritten.ToArray();
                    using var sha256 = SHA256.Create();
                    // Lowercase hex SHA-256 of the original bytes (64 characters after the dashes
                    // are removed) keys the backup directory, so each distinct original gets its
                    // own backup.
                    var hash = BitConverter.ToString(sha256.ComputeHash(original))
                        .Replace("-", "").ToLowerInvariant();
                    // The suffix records which direction produced the backup: ".original" before
                    // adapting, ".before-disable" before restoring.
                    var backup = Path.Combine(
                        BackupPaths.DirectoryFor("member-api", hash),
                        Path.GetFileName(file) + (enabled ? ".original" : ".before-disable"));
                    // An existing backup for the same hash is kept rather than overwritten.
                    if (!File.Exists(backup))
                    {
                        File.WriteAllBytes(backup, original);
                    }
                    // Aborts if the stored backup differs from what was read, or if the plugin
                    // file changed on disk since it was read; the exception is caught below and
                    // the file is not replaced.
                    if (!File.ReadAllBytes(backup).SequenceEqual(original) ||
                        !File.ReadAllBytes(file).SequenceEqual(original))
                    {
                        throw new IOException("Member API backup/concurrent-change verification failed");
                    }
                    // The new bytes go to a side file first and are then swapped in with
                    // File.Replace, without any extra backup file from that call.
                    var temp = file + ".ptp-member.pending";
                    File.WriteAllBytes(temp, replacement);
                    File.Replace(temp, file, null);
                    log.LogInfo(
                        (enabled ? "Adapted " : "Restored ") + changed + " removed game/Unity member " +
                        "reference(s) for " + candidate.Value +
                        "; native defaults retained. Verified backup: " + backup);
                }
                catch (Exception ex)
                {
                    // One failing plugin is logged and the loop moves on to the next file and
                    // candidate.
                    log.LogError("Member API preparation failed for " +
                                 candidate.Value + "; other modules continue: " + ex);
                }
            }
        }
    }

    internal static int Rewrite(ModuleDefinition mod, ModuleDefinition game,
        ModuleDefinition physics, string guid)
    {
        // Rewrite is also reachable directly, so it checks the GUID again and returns 0 for a
        // module of another plugin.
        if (!Identified(mod, guid)) return 0;
        var count = 0;
        foreach (var call in Calls.Where(c => c.Guids.Contains(guid)))
        {
            count += RewriteCall(mod, game, call);
        }

        // Only this GUID gets the camera field bridge.
        if (guid == Rosay) count += RewriteCamera(mod, game);

        // These three GUIDs get the physics material type rename.
        if (guid == Otaku || guid == Abiotic || guid == Backrooms)
            count += RenameMaterial(mod, physics);

        return count;
    }

    /// <summary>
    /// Matches an instance method reference into Assembly-CSharp whose owner, name, return type and
    /// full parameter type list all equal the Call entry exactly.
    /// </summary>
    private static bool Shape(MethodReference method, Call call) =>
        method.HasThis &&
        method.DeclaringType.FullName == call.Owner &&
        method.DeclaringType.Scope?.Name == "Assembly-CSharp" &&
        method.Name == call.Name &&
        method.ReturnType.FullName == call.Result &&
        method.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(call.Args);

    /// <summary>
    /// Accepts an optional parameter only if its constant can be emitted by EmitDefault: a bool,
    /// int or float value, or null for class, object or string types; anything else (for example a
    /// Vector3 default) makes the overload unusable.
    /// </summary>
    private static bool NativeDefault(ParameterDefinition parameter)
    {
        if (!parameter.IsOptional || !parameter.HasConstant) return false;
        return parameter.ParameterType.MetadataType switch
        {
            MetadataType.Boolean => parameter.Constant is bool,
            MetadataType.Int32 => parameter.Constant is int,
            MetadataType.Single => parameter.Constant is float,
            MetadataType.Class => parameter.Constant is null,
            MetadataType.Object => parameter.Constant is null,
            MetadataType.String => parameter.Constant is null,
            _ => false
        };
    }

    /// <summary>
    /// Pushes the parameter's default constant: bools become ldc.i4 1 or 0, ints ldc.i4, floats
    /// ldc.r4, and every other case ldnull, matching what NativeDefault admitted.
    /// </summary>
    private static void EmitDefault(ILProcessor il, ParameterDefinition parameter)
    {
        switch (parameter.Constant)
        {
            case bool value: il.Emit(OpCodes.Ldc_I4, value ? 1 : 0); break;
            case int number: il.Emit(OpCodes.Ldc_I4, number); break;
            case float number: il.Emit(OpCodes.Ldc_R4, number); break;
            default: il.Emit(OpCodes.Ldnull); break;
        }
    }

    private static MethodDefinition NewBridge(ModuleDefinition mod, string name,
        TypeReference result)
    {
        // Reuses the helper type if an earlier bridge in this run already created it; otherwise it
        // adds a static (abstract sealed) class derived from object.
        var helper = mod.GetType(HelperName);
        if (helper == null)
        {
            helper = new TypeDefinition(
                "ModlistPatchpackCompat", "LegacyMemberApi",
                TypeAttributes.AnsiClass | TypeAttributes.AutoLayout |
                TypeAttributes.Abstract | TypeAttributes.Sealed,
                mod.TypeSystem.Object);
            mod.Types.Add(helper);
        }
        // Bridge names must be unique within the helper, because Restore finds a bridge by name
        // alone; a clash throws and Prepare logs it without writing.
        if (helper.Methods.Any(m => m.Name == name))
        {
            throw new InvalidOperationException("Unexpected member API helper collision");
        }
        // Bridges are internal static methods; their parameter list and body are filled in by the
        // caller.
        var method = new MethodDefinition(name,
            MethodAttributes.Assembly | MethodAttributes.Static |
            MethodAttributes.HideBySig, result);
        helper.Methods.Add(method);
        return method;
    }

    private static int RewriteCall(ModuleDefinition mod, ModuleDefinition game, Call call)
    {
        // Only callvirt sites are matched, so sites already turned into calls to a bridge do not
        // match again.
        var sites = Instructions(mod).Where(i =>
                i.OpCode == OpCodes.Callvirt &&
                i.Operand is MethodReference method &&
                Shape(method, call)).ToArray();
        if (sites.Length == 0) return 0;

        // If the owner type is gone from the game, or the exact signature still exists, there is
        // nothing to adapt and the sites stay as they are.
        var gameType = game.GetType(call.Owner);
        if (gameType == null) return 0;
        var overloads = gameType.Methods.Where(m =>
                m.Name == call.Name && m.HasThis &&
                m.ReturnType.FullName == call.Result)
            .ToArray();
        if (overloads.Any(m => m.Parameters.Select(p => p.ParameterType.FullName)
                .SequenceEqual(call.Args)))
        {
            return 0;
        }

        // Exactly one older overload with a compatible prefix and only native
        // defaults longer is safe. On an API ambiguity, leave the direct
        // member reference intact and do not invent a semantic signature.
        var wider = overloads.Where(m =>
            m.Parameters.Count > call.Args.Length &&
            m.Parameters.Take(call.Args.Length)
                .Select(p => p.ParameterType.FullName).SequenceEqual(call.Args) &&
            m.Parameters.Skip(call.Args.Length).All(NativeDefault)).ToArray();
        // Example: with Args [Int, Bool, Int], a single game overload Hurt(int, bool, int, int)
        // whose fourth parameter is optional with constant 0 is accepted; zero or two such
        // overloads leave the module unchanged.
        if (wider.Length != 1) return 0;

        // Every site passed Shape, so the first site's reference gives the signature that all
        // sites share.
        var old = (MethodReference)sites[0].Operand;
        // The bridge is static, so the former receiver becomes an explicit first parameter
        // followed by the original parameters.
        var helper = NewBridge(mod, call.Name, old.ReturnType);
        helper.Parameters.Add(new ParameterDefinition("instance",
            ParameterAttributes.None, old.DeclaringType));
        foreach (var param in old.Parameters)
        {
            helper.Parameters.Add(new ParameterDefinition(param.Name,
                param.Attributes, param.ParameterType));
        }

        var il = helper.Body.GetILProcessor();
        // Loads the receiver and all original arguments in order; in the example above that is
        // four ldarg instructions.
        foreach (var param in helper.Parameters) il.Emit(OpCodes.Ldarg, param);
        // Appends defaults for the extra trailing parameters; the example emits ldc.i4 0 for the
        // fourth.
        foreach (var param in wider[0].Parameters.Skip(call.Args.Length))
        {
            EmitDefault(il, param);
        }
        // Calls the wider game overload through an imported reference, so the plugin binds to it
        // at run time.
        il.Emit(OpCodes.Callvirt, mod.ImportReference(wider[0]));
        il.Emit(OpCodes.Ret);

        // Each site switches from callvirt to a static call of the bridge; the stack already holds
        // the receiver and the original arguments in the order the bridge expects.
        foreach (var site in sites)
        {
            site.OpCode = OpCodes.Call;
            site.Operand = helper;
        }
        return sites.Length;
    }

    private static int RewriteCamera(ModuleDefinition mod, ModuleDefinition game)
    {
        const string transform = "UnityEngine.Transform";
        // Matches loads of the Transform field on PlayerAvatar in Assembly-CSharp.
        var sites = Instructions(mod).Where(i =>
            i.OpCode == OpCodes.Ldfld && i.Operand is FieldReference f &&
            f.Name == CameraField &&
            f.DeclaringType.FullName == "PlayerAvatar" &&
            f.DeclaringType.Scope?.Name == "Assembly-CSharp" &&
            f.FieldType.FullName == transform).ToArray();
        if (sites.Length == 0) return 0;

        var type = game.GetType("PlayerAvatar");
        // If the game still has the field, nothing needs bridging.
        if (type == null || type.Fields.Any(f => f.Name == CameraField))
        {
            return 0;
        }
        var holder = type.Fields.SingleOrDefault(f =>
            f.Name == "localCamera" && f.FieldType.FullName == "PlayerLocalCamera");
        // The replacement value is taken from a single localCamera field of type
        // PlayerLocalCamera, which is used only when it is a MonoBehaviour and so has the
        // Component.transform getter.
        if (holder == null || (holder.FieldType as TypeDefinition)?.BaseType
                ?.FullName != "UnityEngine.MonoBehaviour")
        {
            return 0;
        }

        var old = (FieldReference)sites[0].Operand;
        var helper = NewBridge(mod, CameraField, old.FieldType);
        helper.Parameters.Add(new ParameterDefinition("instance",
            ParameterAttributes.None, old.DeclaringType));
        // Builds an instance reference to Component.get_transform, scoped to the same assembly as
        // the Transform type.
        var get = new MethodReference("get_transform", old.FieldType,
            new TypeReference("UnityEngine", "Component", mod, old.FieldType.Scope))
        {
            HasThis = true
        };
        var il = helper.Body.GetILProcessor();
        var getTransform = Instruction.Create(OpCodes.Callvirt, get);
        // Reads localCamera from the instance; dup keeps a copy for the getter call after the null
        // test consumes one.
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldfld, mod.ImportReference(holder));
        il.Emit(OpCodes.Dup);
        il.Emit(OpCodes.Brtrue, getTransform);
        // A null localCamera yields a null Transform instead of a call on null.
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ldnull);
        il.Emit(OpCodes.Ret);
        // The branch target is appended last, so the non-null path calls get_transform on the
        // duplicated reference and returns its result.
        il.Append(getTransform);
        il.Emit(OpCodes.Ret);
        foreach (var site in sites)
        {
            // ldfld consumes the instance and pushes a value, the same stack effect as a static
            // call taking one argument.
            site.OpCode = OpCodes.Call;
            site.Operand = helper;
        }
        return sites.Length;
    }

    private static int AdaptRegistration(ModuleDefinition mod)
    {
        var repoPaths = Directory.EnumerateFiles(
            Paths.PluginPath, "REPOLib.dll", SearchOption.AllDirectories).ToArray();
        // Zero or several copies of REPOLib.dll leave the registration untouched, since it is
        // unclear which one is in use.
        if (repoPaths.Length != 1) return 0;
        using var repo = ModuleDefinition.ReadModule(repoPaths[0]);
        return RewriteRegistration(mod, repo);
    }

    internal static int RewriteRegistration(ModuleDefinition mod, ModuleDefinition repo)
    {
        // Matches static void RegisterValuable(GameObject) calls into REPOLib's Valuables module.
        var sites = Instructions(mod).Where(i =>
            i.OpCode == OpCodes.Call && i.Operand is MethodReference call &&
            !call.HasThis && call.Name == Registration &&
            call.DeclaringType.FullName == Valuables &&
            call.DeclaringType.Scope?.Name == "REPOLib" &&
            call.ReturnType.MetadataType == MetadataType.Void &&
            call.Parameters.Count == 1 &&
            call.Parameters[0].ParameterType.FullName == Prefab).ToArray();
        if (sites.Length == 0) return 0;

        var type = repo.GetType(Valuables);
        var overloads = type?.Methods.Where(m =>
                m.Name == Registration && m.IsStatic &&
                m.Parameters.Count == 1 &&
                m.Parameters[0].ParameterType.FullName == Prefab)
            .ToArray();
        // Proceeds only when REPOLib has exactly one static RegisterValuable(GameObject) and it
        // returns a value, meaning the void form the plugin expects is absent.
        if (overloads is not { Length: 1 } || overloads[0].ReturnType.MetadataType == MetadataType.Void)
        {
            return 0;
        }
        var target = (MethodReference)sites[0].Operand;
        // Reference to the non-void overload, built on the plugin's own declaring type reference,
        // with the return type imported into the plugin.
        var original = new MethodReference(
            Registration,
            mod.ImportReference(overloads[0].ReturnType),
            target.DeclaringType);
        original.Parameters.Add(new ParameterDefinition(target.Parameters[0].ParameterType));

        // The bridge keeps the void shape that the call sites expect.
        var helper = NewBridge(mod, Registration, mod.TypeSystem.Void);
        helper.Parameters.Add(new ParameterDefinition(
            "prefab", ParameterAttributes.None, target.Parameters[0].ParameterType));
        var il = helper.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, original);
        // Discards the returned value so the bridge's void stack contract holds.
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ret);
        // Sites are already static calls, so only the operand changes.
        foreach (var site in sites) site.Operand = helper;
        return sites.Length;
    }

    /// <summary>
    /// Type references named UnityEngine.&lt;name&gt; that resolve to UnityEngine.PhysicsModule.
    /// </summary>
    private static TypeReference[] MaterialReferences(ModuleDefinition mod, string name) =>
        mod.GetTypeReferences().Where(t =>
            t.Namespace == "UnityEngine" && t.Name == name &&
            t.Scope?.Name == "UnityEngine.PhysicsModule").ToArray();

    private static int RenameMaterial(ModuleDefinition mod, ModuleDefinition physics)
    {
        var sites = MaterialReferences(mod, OldMaterial);
        // Skips if there is nothing to rename, if references already use the new name, or if the
        // marker shows an earlier rename.
        if (sites.Length == 0 || MaterialReferences(mod, NewMaterial).Length != 0 ||
            mod.GetType(RenameMarkerName) != null)
        {
            return 0;
        }

        // Renames only if Collider has exactly one single-argument set_material setter that takes
        // PhysicsMaterial, so the new name is known to exist.
        var collider = physics.GetType("UnityEngine.Collider");
        var setter = collider?.Methods.Where(m =>
                m.Name == "set_material" && m.Parameters.Count == 1)
            .ToArray();
        if (setter is not { Length: 1 } ||
            setter[0].Parameters[0].ParameterType.FullName != "UnityEngine.PhysicsMaterial")
        {
            return 0;
        }

        // Renaming the reference in place redirects every use of it; for example three old
        // references give a count of 3.
        foreach (var site in sites) site.Name = NewMaterial;
        mod.Types.Add(new TypeDefinition(
            "ModlistPatchpackCompat", "LegacyPhysicsMaterial",
            TypeAttributes.AnsiClass | TypeAttributes.AutoLayout |
            TypeAttributes.Abstract | TypeAttributes.Sealed,
            mod.TypeSystem.Object));
        return sites.Length;
    }

    internal static int Restore(ModuleDefinition mod)
    {
        var count = 0;
        // A missing helper means no bridges were installed.
        var helper = mod.GetType(HelperName);
        if (helper != null)
        {
            // The helper's own bodies are excluded so that only the plugin's call sites are
            // rewritten back.
            foreach (var site in Types(mod.Types)
                         .Where(t => t != helper)
                         .SelectMany(t => t.Methods)
                         .Where(m => m.HasBody)
                         .SelectMany(m => m.Body.Instructions)
                         .Where(i => i.OpCode == OpCodes.Call &&
                                     i.Operand is MethodReference { DeclaringType.FullName: HelperName }))
            {
                // Bridges are found by name alone, which is why NewBridge keeps names unique.
                var method = helper.Methods.Single(m => m.Name == ((MethodReference)site.Operand).Name);
                // The registration bridge's first call operand gives REPOLib's declaring type; the
                // site again calls the void static form.
                if (method.Name == Registration)
                {
                    var native = (MethodReference)method.Body.Instructions
                        .First(x => x.OpCode == OpCodes.Call).Operand;
                    var original = new MethodReference(
                        Registration, mod.TypeSystem.Void, native.DeclaringType);
                    original.Parameters.Add(new ParameterDefinition(
                        native.Parameters[0].ParameterType));
                    site.Operand = original;
                    count++;
                    continue;
                }
                // The camera bridge becomes ldfld again, declared on the bridge's first parameter
                // type and typed by its return type.
                if (method.Name == CameraField)
                {
                    site.OpCode = OpCodes.Ldfld;
                    site.Operand = new FieldReference(
                        CameraField, method.ReturnType,
                        method.Parameters[0].ParameterType);
                    count++;
                    continue;
                }

                // Any other bridge becomes a callvirt on an instance method whose owner is the
                // first parameter's type and whose parameters are the rest, matching the reference
                // before the rewrite.
                var target = new MethodReference(
                    method.Name, method.ReturnType, method.Parameters[0].ParameterType)
                {
                    HasThis = true
                };
                foreach (var param in method.Parameters.Skip(1))
                {
                    target.Parameters.Add(new ParameterDefinition(param.ParameterType));
                }
                site.OpCode = OpCodes.Callvirt;
                site.Operand = target;
                count++;
            }
            // The helper is removed only after every call to it has been redirected.
            mod.Types.Remove(helper);
        }

        // The marker alone records a rename, so without it references named PhysicsMaterial are
        // left alone.
        var marker = mod.GetType(RenameMarkerName);
        if (marker != null)
        {
            foreach (var site in MaterialReferences(mod, NewMaterial))
            {
                site.Name = OldMaterial;
                count++;
            }
            mod.Types.Remove(marker);
        }
        return count;
    }
}

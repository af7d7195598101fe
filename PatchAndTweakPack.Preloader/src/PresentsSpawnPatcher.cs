/*
 * Reroutes a mod assembly's static calls to REPOLib's SpawnValuable that take a ValuableObject
 * through a generated adapter. The adapter looks up the valuable by name in REPOLib's AllValuables
 * list and passes the matching PrefabRef to the other SpawnValuable overload. Rewrite reads the
 * two REPOLib members and PrefabRef from the other modules, scans every method body in the mod,
 * adds a static helper class, and points each matched call at it. Restore finds that helper by
 * full name, points the calls back at a rebuilt SpawnValuable reference, and removes the helper.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using TypeAttributes = Mono.Cecil.TypeAttributes;

namespace ValuablesPatchpack
{
    internal static class PresentsSpawnPatcher
    {
        /// <summary>
        /// Full name that both the duplicate check and Restore use to find the helper, so it must
        /// match the namespace and name given when the helper is built.
        /// </summary>
        internal const string HelperName = "ModlistPatchpackCompat.REPOPresentsSpawnApi";
        /// <summary>
        /// Flattens types depth first, each type before its nested types, so methods inside nested
        /// classes are scanned too.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<TypeDefinition> Types(System.Collections.Generic.IEnumerable<TypeDefinition> types) => types.SelectMany(t => new[] { t }.Concat(Types(t.NestedTypes)));

        /// <summary>
        /// Returns the number of call sites rewritten, or 0 when a member is missing, nothing
        /// matches, or no get_name reference exists. The module is only changed after all of these
        /// checks pass.
        /// </summary>
        internal static int Rewrite(ModuleDefinition mod, ModuleDefinition repo, ModuleDefinition game)
        {
            var spawn = repo.GetType("REPOLib.Modules.Valuables")?.Methods
                .SingleOrDefault(m => m.Name == "SpawnValuable" && m.IsStatic &&
                    m.ReturnType.FullName == "UnityEngine.GameObject" && m.Parameters.Count == 3 &&
                    m.Parameters[0].ParameterType.FullName == "PrefabRef" && m.Parameters[1].ParameterType.FullName == "UnityEngine.Vector3" && m.Parameters[2].ParameterType.FullName == "UnityEngine.Quaternion");
            var getAllValuables = repo.GetType("REPOLib.Modules.Valuables")?.Methods
                .SingleOrDefault(m => m.Name == "get_AllValuables" && m.IsStatic && m.Parameters.Count == 0 && m.ReturnType.FullName == "System.Collections.Generic.IReadOnlyList`1<PrefabRef>");
            var refType = game.GetType("PrefabRef");
            // PrefabName is read through PrefabRef's generic base, so a base that isn't a generic
            // instance stops the rewrite.
            if (spawn == null || getAllValuables == null || !(refType?.BaseType is GenericInstanceType prefabBase)) return 0;

            var methods = Types(mod.Types).SelectMany(t => t.Methods).Where(m => m.HasBody).ToList();
            // Matches only plain call opcodes to a static SpawnValuable whose declaring type comes
            // from the REPOLib scope.
            var calls = methods.SelectMany(m => m.Body.Instructions).Where(i =>
                i.OpCode == OpCodes.Call && i.Operand is MethodReference m &&
                m.DeclaringType.FullName == "REPOLib.Modules.Valuables" && m.DeclaringType.Scope?.Name == "REPOLib" && !m.HasThis && m.Name == "SpawnValuable" &&
                m.ReturnType.FullName == "UnityEngine.GameObject" && m.Parameters.Count == 3 && m.Parameters[0].ParameterType.FullName == "ValuableObject" &&
                m.Parameters[1].ParameterType.FullName == "UnityEngine.Vector3" && m.Parameters[2].ParameterType.FullName == "UnityEngine.Quaternion").ToList();
            if (calls.Count == 0) return 0;
            // After a rewrite, the calls target the adapter and the check above returns 0 first,
            // so this throws only when a helper exists alongside unrewritten calls.
            if (mod.GetType(HelperName) != null) throw new InvalidOperationException("Unexpected existing Presents spawn adapter");
            var getName = methods.SelectMany(m => m.Body.Instructions).Select(i => i.Operand).OfType<MethodReference>()
                .FirstOrDefault(m => m.DeclaringType.FullName == "UnityEngine.Object" && m.Name == "get_name");
            // The adapter's name lookup reuses a get_name reference already present in the module;
            // without one, the module stays untouched.
            if (getName == null) return 0;

            var original = (MethodReference)calls[0].Operand;
            var helper = new TypeDefinition("ModlistPatchpackCompat", "REPOPresentsSpawnApi", TypeAttributes.AutoClass | TypeAttributes.AnsiClass | TypeAttributes.Abstract | TypeAttributes.Sealed, mod.TypeSystem.Object);
            mod.Types.Add(helper);
            var adapter = new MethodDefinition("SpawnValuable", MethodAttributes.Assembly | MethodAttributes.Static | MethodAttributes.HideBySig, mod.ImportReference(spawn.ReturnType));
            // Copies the first match's parameters so the adapter fits every call site, since all
            // matches share one signature.
            foreach (var parameter in original.Parameters) adapter.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, mod.ImportReference(parameter.ParameterType)));
            helper.Methods.Add(adapter);
            adapter.Body.InitLocals = true;
            var presets = (GenericInstanceType)mod.ImportReference(getAllValuables.ReturnType);
            // get_Item returns the open T of IReadOnlyList`1, so the imported element type needs a
            // generic parameter for that return type to refer to.
            if (presets.ElementType.GenericParameters.Count == 0) presets.ElementType.GenericParameters.Add(new GenericParameter("T", presets.ElementType));
            var getItem = new MethodReference("get_Item", presets.ElementType.GenericParameters[0], presets) { HasThis = true };
            getItem.Parameters.Add(new ParameterDefinition(mod.TypeSystem.Int32));
            // Count is declared on IReadOnlyCollection`1, not IReadOnlyList`1, so a reference
            // closed over PrefabRef is built in the same scope.
            var generic = new TypeReference("System.Collections.Generic", "IReadOnlyCollection`1", mod, presets.ElementType.Scope);
            generic.GenericParameters.Add(new GenericParameter("T", generic));
            var collection = new GenericInstanceType(generic); collection.GenericArguments.Add(mod.ImportReference(refType));
            var getCount = new MethodReference("get_Count", mod.TypeSystem.Int32, collection) { HasThis = true };
            var getPrefabName = new MethodReference("get_PrefabName", mod.TypeSystem.String, mod.ImportReference(prefabBase)) { HasThis = true };
            var list = new VariableDefinition(presets); var i = new VariableDefinition(mod.TypeSystem.Int32); var prefab = new VariableDefinition(mod.ImportReference(refType));
            adapter.Body.Variables.Add(list); adapter.Body.Variables.Add(i); adapter.Body.Variables.Add(prefab);
            var il = adapter.Body.GetILProcessor();
            // Labels are created first so branches can target them before they are appended. The
            // layout is a jump to the bottom test, then the body, the increment and the test.
            var check = Instruction.Create(OpCodes.Ldloc, i); var body = Instruction.Create(OpCodes.Ldloc, list); var next = Instruction.Create(OpCodes.Ldloc, i);
            il.Emit(OpCodes.Call, mod.ImportReference(getAllValuables)); il.Emit(OpCodes.Stloc, list); il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Stloc, i); il.Emit(OpCodes.Br, check);
            il.Append(body); il.Emit(OpCodes.Ldloc, i); il.Emit(OpCodes.Callvirt, getItem); il.Emit(OpCodes.Stloc, prefab);
            // Brfalse skips null entries; otherwise PrefabName is compared with the first
            // argument's name using string equality.
            il.Emit(OpCodes.Ldloc, prefab); il.Emit(OpCodes.Brfalse, next); il.Emit(OpCodes.Ldloc, prefab); il.Emit(OpCodes.Callvirt, getPrefabName); il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Callvirt, mod.ImportReference(getName));
            il.Emit(OpCodes.Call, mod.ImportReference(typeof(string).GetMethod("op_Equality", new[] { typeof(string), typeof(string) })));
            il.Emit(OpCodes.Brfalse, next);
            // The first match is spawned with the caller's position and rotation, and its result
            // is returned at once.
            il.Emit(OpCodes.Ldloc, prefab); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldarg_2); il.Emit(OpCodes.Call, mod.ImportReference(spawn)); il.Emit(OpCodes.Ret);
            il.Append(next); il.Emit(OpCodes.Ldc_I4_1); il.Emit(OpCodes.Add); il.Emit(OpCodes.Stloc, i);
            il.Append(check); il.Emit(OpCodes.Ldloc, list); il.Emit(OpCodes.Callvirt, getCount); il.Emit(OpCodes.Blt, body);
            // With three entries where only index 1 matches, the loop returns at i=1. With no
            // match, i reaches 3, Blt falls through, and null is returned.
            il.Emit(OpCodes.Ldnull); il.Emit(OpCodes.Ret);
            // Only the operand changes; the arguments already on the stack match the adapter's
            // parameters.
            foreach (var call in calls) call.Operand = adapter;
            return calls.Count;
        }

        internal static int Restore(ModuleDefinition mod)
        {
            var helper = mod.GetType(HelperName);
            if (helper == null) return 0;
            // Single throws unless the helper holds exactly one method.
            var adapter = helper.Methods.Single();
            var original = adapter.Body.Instructions.Select(i => i.Operand).OfType<MethodReference>()
                .Single(m => m.Name == "SpawnValuable" && m.DeclaringType.FullName == "REPOLib.Modules.Valuables");
            // A new MethodReference is static by default, giving Valuables.SpawnValuable with the
            // adapter's return and parameter types.
            var replacement = new MethodReference("SpawnValuable", adapter.ReturnType, original.DeclaringType);
            foreach (var parameter in adapter.Parameters) replacement.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
            var count = 0;
            var methods = Types(mod.Types).Where(t => t != helper).SelectMany(t => t.Methods).Where(m => m.HasBody);
            // Any call whose target is declared on the helper is repointed, whatever its name.
            foreach (var c in methods.SelectMany(m => m.Body.Instructions)
                .Where(i => i.OpCode == OpCodes.Call && i.Operand is MethodReference m && m.DeclaringType.FullName == HelperName))
            { c.Operand = replacement; count++; }
            // The helper is removed only after every call outside it has been repointed.
            mod.Types.Remove(helper);
            return count;
        }
    }
}

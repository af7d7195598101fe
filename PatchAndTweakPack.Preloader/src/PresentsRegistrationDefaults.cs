/*
 * Rewrites one helper method in a patched module so that its single-argument call into REPOLib's
 * valuable registration calls a two-argument overload instead, passing a new list that holds
 * "Valuables - Generic". Rewrite first checks that the helper's body is exactly the expected
 * four-instruction call-and-discard. It then checks in the REPOLib module that both two-argument
 * overloads exist, that the ValuableObject one loads that same string, and that the GameObject one
 * calls it. If any check fails, it returns 0 and leaves the module untouched.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Linq;

namespace ValuablesPatchpack;

internal static class PresentsRegistrationDefaults
{
    /// <summary>
    /// Returns 1 when the helper body was replaced and 0 otherwise; mod is the module being edited
    /// and repo is the module that holds REPOLib.Modules.Valuables.
    /// </summary>
    internal static int Rewrite(ModuleDefinition mod, ModuleDefinition repo)
    {
        var shim = mod.GetType(PresentsApiPatcher.HelperName)
            ?.Methods.SingleOrDefault(m => m.Name == "RegisterValuable" &&
                                           m.Parameters.Count == 1);
        if (shim == null || !shim.HasBody) return 0;
        var ins = shim.Body.Instructions;
        if (ins.Count != 4 || ins[0].OpCode != OpCodes.Ldarg_0 ||
            ins[1].OpCode != OpCodes.Call || ins[2].OpCode != OpCodes.Pop ||
            ins[3].OpCode != OpCodes.Ret) return 0;
        if (ins[1].Operand is not MethodReference sdk ||
            sdk.Name != "RegisterValuable" ||
            sdk.DeclaringType.FullName != "REPOLib.Modules.Valuables" ||
            sdk.Parameters.Count != 1 || sdk.ReturnType.FullName != "PrefabRef")
            return 0;

        var target = repo.GetType("REPOLib.Modules.Valuables")?.Methods
            .SingleOrDefault(m => m.Name == "RegisterValuable" && m.IsStatic &&
                m.ReturnType.FullName == "PrefabRef" && m.Parameters.Count == 2 &&
                m.Parameters[0].ParameterType.FullName == "UnityEngine.GameObject" &&
                m.Parameters[1].ParameterType.FullName ==
                    "System.Collections.Generic.List`1<System.String>");
        if (target == null || !target.HasBody) return 0;

        var fallback = repo.GetType("REPOLib.Modules.Valuables")?.Methods
            .SingleOrDefault(m => m.Name == "RegisterValuable" && m.IsStatic &&
                m.HasBody && m.Parameters.Count == 2 &&
                m.Parameters[0].ParameterType.FullName == "ValuableObject" &&
                m.Parameters[1].ParameterType.FullName ==
                    "System.Collections.Generic.List`1<System.String>" &&
                m.ReturnType.FullName == "PrefabRef");
        if (fallback == null ||
            !fallback.Body.Instructions.Any(i => i.OpCode == OpCodes.Ldstr &&
                Equals(i.Operand, "Valuables - Generic")) ||
            !target.Body.Instructions.Any(i => i.Operand is MethodReference call &&
                call.FullName == fallback.FullName)) return 0;

        var genericList = (GenericInstanceType)mod.ImportReference(
            target.Parameters[1].ParameterType);
        // The imported List`1 may come without a declared generic parameter. Add's parameter has
        // to be typed as that parameter (T, not string) so the reference matches List<T>.Add(T)
        // when the call is resolved.
        if (genericList.ElementType.GenericParameters.Count == 0)
            genericList.ElementType.GenericParameters.Add(
                new GenericParameter("T", genericList.ElementType));

        var listCtor = new MethodReference(".ctor", mod.TypeSystem.Void, genericList)
            { HasThis = true };
        var listAdd = new MethodReference("Add", mod.TypeSystem.Void, genericList)
            { HasThis = true };
        listAdd.Parameters.Add(new ParameterDefinition(
            genericList.ElementType.GenericParameters[0]));

        shim.Body = new MethodBody(shim);
        var il = shim.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Newobj, listCtor);
        // Stack after each step: argument; argument and list; argument, list and list; then the
        // string on top. Add consumes the copied list and the string, leaving argument and list
        // for the registration call, whose PrefabRef result is popped so the shim still returns
        // nothing.
        il.Emit(OpCodes.Dup);
        il.Emit(OpCodes.Ldstr, "Valuables - Generic");
        il.Emit(OpCodes.Callvirt, listAdd);
        // The shim's argument goes to the overload that takes its type, so a ValuableObject shim
        // calls the ValuableObject overload.
        il.Emit(OpCodes.Call, mod.ImportReference(
            sdk.Parameters[0].ParameterType.FullName == "ValuableObject" ? fallback : target));
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ret);
        return 1;
    }
}

/*
 * Checks that the shim body and the REPOLib overloads have exactly the expected shapes, then
 * replaces the shim body in memory with IL that builds the default tag list and calls the matching
 * overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ValuablesPatchpack;

/// <summary>
/// Redirects a one-argument RegisterValuable wrapper to the two-argument overload of its type,
/// passing a list holding only the default "Valuables - Generic" tag. Returns 1 when rewritten, 0
/// when any shape check fails.
/// </summary>
internal static class PresentsRegistrationDefaults {
    internal static int Rewrite(ModuleDefinition mod, ModuleDefinition repo) {
        // If the helper has more than one one-argument RegisterValuable, SingleOrDefault throws
        // instead of returning null.
        var shim = mod.GetType(PresentsApiPatcher.HelperName)
            ?.Methods.SingleOrDefault(m => m.Name == "RegisterValuable" && m.Parameters.Count == 1);
        if (shim == null || !shim.HasBody) return 0;
        var ins = shim.Body.Instructions;
        // The shim body must be exactly ldarg.0, call, pop, ret, where the call is to the
        // one-argument Valuables.RegisterValuable returning PrefabRef. Any other body is left
        // alone.
        if (ins.Count != 4 || ins[0].OpCode != OpCodes.Ldarg_0 || ins[1].OpCode != OpCodes.Call || ins[2].OpCode != OpCodes.Pop || ins[3].OpCode != OpCodes.Ret ||
            !(ins[1].Operand is MethodReference call) || call.Name != "RegisterValuable" || call.DeclaringType.FullName != "REPOLib.Modules.Valuables" || call.Parameters.Count != 1 || call.ReturnType.FullName != "PrefabRef") return 0;
        var overload = repo.GetType("REPOLib.Modules.Valuables")?.Methods.SingleOrDefault(m => m.Name == "RegisterValuable" && m.IsStatic && m.ReturnType.FullName == "PrefabRef" && m.Parameters.Count == 2 && m.Parameters[0].ParameterType.FullName == "UnityEngine.GameObject" && m.Parameters[1].ParameterType.FullName == "System.Collections.Generic.List`1<System.String>");
        if (overload == null || !overload.HasBody) return 0;
        var fallback = repo.GetType("REPOLib.Modules.Valuables").Methods.SingleOrDefault(m => m.Name == "RegisterValuable" && m.IsStatic && m.HasBody && m.Parameters.Count == 2 && m.Parameters[0].ParameterType.FullName == "ValuableObject" && m.Parameters[1].ParameterType.FullName == "System.Collections.Generic.List`1<System.String>" && m.ReturnType.FullName == "PrefabRef");
        // Both checks tie the injected tag to REPOLib's own code: the ValuableObject overload must
        // contain the literal, and the GameObject overload must call it.
        if (fallback == null || !fallback.Body.Instructions.Any(i => i.OpCode == OpCodes.Ldstr && Equals(i.Operand, "Valuables - Generic")) || !overload.Body.Instructions.Any(i => i.Operand is MethodReference reference && reference.FullName == fallback.FullName)) return 0;
        var list = (GenericInstanceType)mod.ImportReference(overload.Parameters[1].ParameterType);
        // The imported open List`1 may have no generic parameter, so T is added to let Add be
        // declared as Add(T).
        if (list.ElementType.GenericParameters.Count == 0) list.ElementType.GenericParameters.Add(new GenericParameter("T", list.ElementType));
        var ctor = new MethodReference(".ctor", mod.TypeSystem.Void, list) { HasThis = true };
        var add = new MethodReference("Add", mod.TypeSystem.Void, list) { HasThis = true };
        add.Parameters.Add(new ParameterDefinition(list.ElementType.GenericParameters[0]));
        shim.Body = new MethodBody(shim);
        var il = shim.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        // The stack goes [arg], then [arg, list] after newobj, then [arg, list, list] after dup.
        // Add consumes the list and the tag and leaves [arg, list]. The call returns PrefabRef,
        // which pop discards as the old body did.
        il.Emit(OpCodes.Newobj, ctor);
        il.Emit(OpCodes.Dup);
        il.Emit(OpCodes.Ldstr, "Valuables - Generic");
        il.Emit(OpCodes.Callvirt, add);
        // The shim's parameter type chooses the overload: a ValuableObject argument goes to the
        // fallback, and anything else goes to the GameObject overload.
        il.Emit(OpCodes.Call, mod.ImportReference(call.Parameters[0].ParameterType.FullName == "ValuableObject" ? fallback : overload));
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ret);
        return 1;
    }
}

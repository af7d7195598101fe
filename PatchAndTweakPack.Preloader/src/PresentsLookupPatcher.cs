/*
 * Redirects a REPOPresents call away from REPOLib's GetValuableByName and can undo it. Rewrite
 * acts only when REPOLib's method is a deprecation stub that logs an error and returns null. It
 * then adds a helper type whose same-named method returns null, stores the REPOLib assembly
 * identity in a literal field, and repoints the call. Restore uses that field to rebuild the
 * REPOLib reference, repoints helper calls back and deletes the helper.
 */
using Mono.Cecil.Cil;
using Mono.Cecil;
using System;
using System.Linq;

namespace ValuablesPatchpack
{
	internal static class PresentsLookupPatcher
	{
		internal const string HelperName = "ModlistPatchpackCompat.REPOPresentsLookupApi";
		/// <summary>
		/// Returns 1 when the single call was redirected and 0 when any shape check fails; only mod
		/// is changed.
		/// </summary>
		internal static int Rewrite(ModuleDefinition mod, ModuleDefinition repo)
		{
			Instruction[] instructions = repo.GetType("REPOLib.Modules.Valuables")?.Methods.SingleOrDefault(m => m.Name == "GetValuableByName" && m.IsStatic && m.ReturnType.FullName == "ValuableObject" && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.String)?.Body?.Instructions.Where(i => i.OpCode != OpCodes.Nop).ToArray();
			// With nops dropped, the stub must read exactly: ldstr the deprecation message, call
			// GetStackTrace, call Concat, ldc.i4.0, call LogError, ldnull, ret.
			if(instructions == null || !instructions.Select(i => i.OpCode).SequenceEqual(new[] { OpCodes.Ldstr, OpCodes.Call, OpCodes.Call, OpCodes.Ldc_I4_0, OpCodes.Call, OpCodes.Ldnull, OpCodes.Ret }) || !Equals(instructions[0].Operand, "This method is deprecated! ") || !Call(instructions[1], "REPOLib.Modules.Utilities", "GetStackTrace") || !Call(instructions[2], "System.String", "Concat") || !Call(instructions[4], "REPOLib.Logger", "LogError")) return 0;
			MethodDefinition destroy = mod.GetType("REPOPresents.ValuablePresent")?.Methods.SingleOrDefault(m => m.Name == "OnDestroy" && m.HasBody && m.Parameters.Count == 0 && !m.IsStatic && m.ReturnType.MetadataType == MetadataType.Void);
			if(destroy == null) return 0;
			Instruction[] calls = destroy.Body.Instructions.Where(i => i.OpCode == OpCodes.Call && i.Operand is MethodReference { DeclaringType.FullName: "REPOLib.Modules.Valuables", DeclaringType.Scope.Name: "REPOLib", Name: "GetValuableByName", HasThis: false, ReturnType.FullName: "ValuableObject", Parameters.Count: 1 } call && call.Parameters[0].ParameterType.MetadataType == MetadataType.String).ToArray();
			if(calls.Length == 0) return 0;
			// Several lookup calls, or no GameObject.GetComponent<ValuableObject> in OnDestroy,
			// mean the body has an unexpected shape, so nothing is changed.
			if(calls.Length != 1 || !destroy.Body.Instructions.Any(i => i.Operand is GenericInstanceMethod { Name: "GetComponent", DeclaringType.FullName: "UnityEngine.GameObject", GenericArguments.Count: 1, GenericArguments: [{ FullName: "ValuableObject" }] })) return 0;
			// An existing type with the helper name would make the added type a duplicate, so this
			// throws.
			if(mod.GetType(HelperName) != null) throw new InvalidOperationException("Unexpected Presents lookup helper collision");
			if(calls[0].Operand is not MethodReference lookup || lookup.DeclaringType.Scope is not AssemblyNameReference original) return 0;
			TypeDefinition helper = new("ModlistPatchpackCompat", "REPOPresentsLookupApi", TypeAttributes.Abstract|TypeAttributes.Sealed|TypeAttributes.AnsiClass, mod.TypeSystem.Object);
			helper.Fields.Add(new FieldDefinition("OriginalAssembly", FieldAttributes.Assembly|FieldAttributes.Static|FieldAttributes.Literal|FieldAttributes.HasDefault, mod.TypeSystem.String){ Constant = original.FullName });
			MethodDefinition method = new(lookup.Name,MethodAttributes.Assembly|MethodAttributes.HideBySig|MethodAttributes.Static,mod.ImportReference(lookup.ReturnType));
			method.Parameters.Add(new(mod.TypeSystem.String));
			method.Body.Instructions.Add(Instruction.Create(OpCodes.Ldnull));
			method.Body.Instructions.Add(Instruction.Create(OpCodes.Ret));
			helper.Methods.Add(method);
			mod.Types.Add(helper);
			calls[0].Operand=method;
			return 1;
		}
		static bool Call(Instruction i, string owner, string name) => i.Operand is MethodReference { DeclaringType.FullName: var type, Name: var method } && type == owner && method == name;
		internal static int Restore(ModuleDefinition mod)
		{
			TypeDefinition helper = mod.GetType(HelperName);
			if(helper == null) return 0;
			MethodDefinition method = helper.Methods.Single();
			// Single and First throw when the helper lacks exactly one method or the field, or no
			// assembly reference matches, before any instruction is changed.
			string identity = (string)helper.Fields.Single(f => f.Name == "OriginalAssembly").Constant;
			AssemblyNameReference assembly = mod.AssemblyReferences.First(r => r.FullName == identity);
			MethodReference original = new("GetValuableByName", method.ReturnType, new TypeReference("REPOLib.Modules","Valuables",mod,assembly));
			original.Parameters.Add(new(mod.TypeSystem.String));
			int count = 0;
			// Only top-level types other than the helper are scanned, and every call to any helper
			// method is repointed and counted.
			foreach(MethodDefinition caller in mod.Types.Where(t => t != helper).SelectMany(t => t.Methods).Where(m => m.HasBody))
				foreach(Instruction i in caller.Body.Instructions)
					if(i.OpCode == OpCodes.Call && i.Operand is MethodReference { DeclaringType.FullName: HelperName }) { i.Operand = original; count++; }
			// Removal comes last so no instruction is left referring to the deleted type.
			mod.Types.Remove(helper);
			return count;
		}
	}
}

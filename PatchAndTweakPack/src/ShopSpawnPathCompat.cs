/*
 * Redirects the resource path used by the shop-items plugin's SpawnItem. The transpiler finds the
 * single sequence that loads "Items/", loads a local and concatenates the two strings. It replaces
 * that sequence with a call to PathFor on the method's first argument, the Item. PathFor returns
 * the prefab's registered ResourcePath, or "Items/" plus the item name when none is registered.
 * Apply reports success through _applied, which Transpile sets only after rewriting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    /// <summary>
    /// Spawn from the registered prefab resource path instead of guessing it from
    /// the item name; the guessed Items/ path remains the fallback when no path
    /// is registered.
    /// </summary>
    internal static class ShopSpawnPathCompat
    {
        private static bool _applied;

        internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (plugin == null || !ModuleSettings.ShopSpawnEnabled) return false;
            var original = plugin.GetType().Assembly
                .GetType("REPO_All_Shop_Items_in_Level.Plugin")
                ?.GetMethod("SpawnItem", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(Item), typeof(Vector3), typeof(Quaternion), typeof(bool) }, null);
            // A missing type or method, or a return type other than GameObject, leaves the plugin
            // unpatched.
            if (original?.ReturnType != typeof(GameObject)) return false;
            _applied = false;
            harmony.Patch(original,
                transpiler: new HarmonyMethod(typeof(ShopSpawnPathCompat), nameof(Transpile)));
            if (_applied) log("ALL Shop Items in Level: item spawns use registered prefab resource paths, including aliases and asset bundles, instead of guessing Items/<item name>.");
            return _applied;
        }

        internal static string PathFor(Item item)
        {
            // An item named Foo with no registered path gives "Items/Foo"; a null item gives just
            // "Items/", since concatenating null adds nothing.
            return item?.prefab == null || string.IsNullOrEmpty(item.prefab.ResourcePath)
                ? "Items/" + item?.name
                : item.prefab.ResourcePath;
        }

        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            _applied = false;
            // If the expected shape is not found, the original method is left untouched.
            var sites = Enumerable.Range(0, Math.Max(0, code.Count - 2))
                .Where(i => code[i].opcode == OpCodes.Ldstr && Equals(code[i].operand, "Items/") &&
                    (code[i + 1].opcode == OpCodes.Ldloc_0 || code[i + 1].opcode == OpCodes.Ldloc ||
                     code[i + 1].opcode == OpCodes.Ldloc_S) &&
                    code[i + 2].opcode == OpCodes.Call &&
                    code[i + 2].operand is MethodInfo m && m.DeclaringType == typeof(string) &&
                    m.Name == "Concat" && m.GetParameters().Length == 2 &&
                    m.GetParameters().All(p => p.ParameterType == typeof(string))).ToList();
            if (sites.Count != 1) return code;
            int start = sites[0];
            for (int i = start + 1; i <= start + 2; i++)
            {
                // A label or exception block between the loads would let another
                // branch reach the rewritten sequence.
                if (code[i].blocks.Count != 0) return code;
                // Labels are read through the public labels field; if that cannot be read, the
                // rewrite is abandoned.
                var labels = typeof(CodeInstruction).GetField("labels")?.GetValue(code[i]) as System.Collections.IList;
                if (labels == null || labels.Count != 0) return code;
            }
            // The three instructions become ldarg.0, call PathFor and nop. This keeps the
            // instruction count and positions, so branch targets elsewhere stay valid, and any
            // labels on the first instruction now mark the new load.
            code[start].opcode = OpCodes.Ldarg_0;
            code[start].operand = null;
            code[start + 1].opcode = OpCodes.Call;
            code[start + 1].operand = AccessTools.DeclaredMethod(typeof(ShopSpawnPathCompat), nameof(PathFor));
            code[start + 2].opcode = OpCodes.Nop;
            code[start + 2].operand = null;
            _applied = true;
            return code;
        }
    }
}

/*
 * Rebuilds MoreUpgrades' shop inventory changes on ShopManager.GetAllItemsFromStatsManager with a
 * transpiler of its own. It runs only when MoreUpgrades exposes a renamed original transpiler as a
 * marker. Apply binds MoreUpgrades' item filter and per-item value multiplier to delegates,
 * patches the target, and reports success through _applied, which Transpile sets. Transpile finds
 * exactly one foreach item read, one MoveNext loop branch and one read of
 * `this.itemValueMultiplier`. It swaps that read for a per-item multiplier call and inserts a skip
 * check after the item is stored. Any failed shape check returns the method unchanged and logs one
 * warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ValuablesPatchpack
{
    internal static class MoreShopInventoryCompat
    {
        private static Func<Item, bool> _skip;
        private static Func<Item, float> _multiplier;
        private static Action<string> _log;
        private static bool _applied;
        private static bool _warned;

        internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (plugin == null || !ModuleSettings.MoreUpgradesEnabled) return false;
            var asm = plugin.GetType().Assembly;
            var patch = asm.GetType("MoreUpgrades.Patches.ShopManagerPatch");
            // Without the marker method Apply returns false without logging, leaving MoreUpgrades'
            // own behaviour in place.
            if (patch?.GetMethod("__ModlistOriginal_GetAllItemsFromStatsManagerTranspiler",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) == null) return false;
            var skip = patch.GetMethod("GetAllItemsFromStatsManager",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { typeof(Item) }, null);
            var api = asm.GetType("MoreUpgrades.Classes.MoreUpgradesAPI");
            var multiplier = api?.GetMethod("ItemValueMultiplier",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { typeof(Item) }, null);
            var target = AccessTools.DeclaredMethod(typeof(ShopManager), "GetAllItemsFromStatsManager", Type.EmptyTypes);
            // When the marker exists but the filter, multiplier or target is missing, the mismatch
            // is raised as an exception instead of being ignored.
            if (skip == null || multiplier == null || target == null)
                throw new MissingMemberException("MoreUpgrades shop inventory API changed");
            _skip = AccessTools.MethodDelegate<Func<Item, bool>>(skip);
            _multiplier = AccessTools.MethodDelegate<Func<Item, float>>(multiplier);
            _log = log;
            // Harmony runs the transpiler during Patch, so resetting the flag here means the
            // return value reflects only this patch attempt.
            _applied = false;
            harmony.Patch(target, transpiler: new HarmonyMethod(
                typeof(MoreShopInventoryCompat), nameof(Transpile)));
            if (_applied) log("MoreUpgrades shop inventory compatibility ready: disabled-item filtering and per-item pricing retained; native stock rules unchanged.");
            return _applied;
        }

        /// <summary>
        /// Static wrappers give the emitted Call instructions plain methods to target, since the IL
        /// cannot call the stored delegates directly.
        /// </summary>
        private static bool Skip(Item item) { return _skip(item); }
        private static float Multiplier(Item item) { return _multiplier(item); }

        internal static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = instructions.ToList();
            _applied = false;
            // Indices start at 1 and stop before the last instruction, so both i - 1 (the
            // enumerator load) and i + 1 (the store to a local) exist.
            var reads = Enumerable.Range(1, Math.Max(0, code.Count - 2)).Where(i =>
                code[i].operand is MethodInfo method && method.Name == "get_Current" &&
                method.DeclaringType == typeof(IEnumerator<Item>) &&
                method.ReturnType == typeof(Item) &&
                MoreUpgradesShopCompat.LocalIndex(code[i + 1]) >= 0).ToList();
            // A foreach loop ends with MoveNext followed by a true branch back to the body; the
            // instruction before it loads the enumerator.
            var moves = Enumerable.Range(1, Math.Max(0, code.Count - 2)).Where(i =>
                code[i].operand is MethodInfo method && method.DeclaringType == typeof(System.Collections.IEnumerator) &&
                method.Name == "MoveNext" &&
                (code[i + 1].opcode == OpCodes.Brtrue || code[i + 1].opcode == OpCodes.Brtrue_S) &&
                code[i + 1].operand is Label).ToList();
            var multiplierReads = Enumerable.Range(0, Math.Max(0, code.Count - 1)).Where(i =>
                code[i].opcode == OpCodes.Ldarg_0 &&
                code[i + 1].opcode == OpCodes.Ldfld &&
                code[i + 1].operand is FieldInfo field && field.DeclaringType == typeof(ShopManager) &&
                field.Name == "itemValueMultiplier").ToList();
            // Requiring exactly one of each site avoids rewriting the wrong loop or price read
            // when the game method has changed.
            if (reads.Count != 1 || moves.Count != 1 || multiplierReads.Count != 1) return Unchanged(code,
                "native inventory loop/price sites not unique");
            int read = reads[0], store = read + 1, branch = moves[0], price = multiplierReads[0];
            var body = __originalMethod.GetMethodBody();
            var itemLocal = MoreUpgradesShopCompat.LocalIndex(code[store]);
            // The price read must lie between the item store and the loop branch, inside the loop
            // body, and the instruction after the store must not open or close an exception block,
            // since the check is inserted there.
            if (body == null || itemLocal >= body.LocalVariables.Count ||
                body.LocalVariables[itemLocal].LocalType != typeof(Item) ||
                store + 1 >= code.Count || branch <= store || price <= store ||
                price >= branch || code[store + 1].blocks.Count != 0)
                return Unchanged(code, "native item local or loop boundary changed");
            // Both sites must load the enumerator the same way, which ties the MoveNext branch to
            // the same loop as the item read.
            var receiver = code[branch - 1];
            if (receiver.opcode != code[read - 1].opcode ||
                !Equals(receiver.operand, code[read - 1].operand))
                return Unchanged(code, "enumerator receivers differ");
            // In a compiled foreach an unconditional branch before the body jumps to the
            // condition, which starts at this enumerator load; that branch's label is the loop's
            // continue point.
            var labels = typeof(CodeInstruction).GetField("labels")?.GetValue(receiver) as System.Collections.IList;
            if (labels == null) return Unchanged(code, "native continue labels unavailable");
            var continues = code.Take(read - 1).Where(item =>
                (item.opcode == OpCodes.Br || item.opcode == OpCodes.Br_S) &&
                item.operand is Label && labels.Contains(item.operand)).ToList();
            if (continues.Count != 1) return Unchanged(code, "native continue target not unique");
            var loadItem = MoreUpgradesShopCompat.LoadFor(code[store]);
            // The two instructions `ldarg.0; ldfld itemValueMultiplier` are rewritten in place to
            // load the item and call Multiplier, keeping the instruction count and labels
            // unchanged.
            code[price].opcode = loadItem.opcode;
            code[price].operand = loadItem.operand;
            code[price + 1].opcode = OpCodes.Call;
            code[price + 1].operand = AccessTools.DeclaredMethod(typeof(MoreShopInventoryCompat),
                nameof(Multiplier));
            var loadForChecks = MoreUpgradesShopCompat.LoadFor(code[store]);
            // Jumps that targeted the first body instruction after the store now land on the skip
            // check first.
            code[store + 1].MoveLabelsTo(loadForChecks);
            // This insert shifts every later index by three; the price site lies after the store,
            // which is why it was rewritten before the insert.
            code.InsertRange(store + 1, new[]
            {
                loadForChecks,
                new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(
                    typeof(MoreShopInventoryCompat), nameof(Skip))),
                new CodeInstruction(OpCodes.Brtrue, continues[0].operand)
            });
            _applied = true;
            return code;
        }

        private static IEnumerable<CodeInstruction> Unchanged(List<CodeInstruction> code, string reason)
        {
            // The warning is logged at most once per process, even when Transpile runs again.
            if (!_warned)
            {
                _warned = true;
                _log?.Invoke("MoreUpgrades shop inventory compatibility skipped: " + reason + ". Native inventory retained.");
            }
            return code;
        }
    }
}

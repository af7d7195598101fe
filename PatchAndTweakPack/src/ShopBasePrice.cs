using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValuablesPatchpack
{
    // The base price multipliers: each item's "Base price multiplier" (bound by ItemTuning) and
    // the shop-wide "All items percent". They scale the price the game works out inside GetValue,
    // before it is stored, so discounts, markups and the Shop price curve all start from the new
    // price and price colors take it as the usual one. AdvanceMyShop's prefix stores its own price
    // and skips that body, so while its module is on the prefix gets the same scale. Host only.
    // Prices are set when the shop is stocked, so a change shows in the next shop.
    internal static class ShopBasePrice
    {
        private static readonly AccessTools.FieldRef<ItemAttributes, bool> ForSale
            = AccessTools.FieldRefAccess<ItemAttributes, bool>("shopItem");

        private static ConfigEntry<int> _all;
        private static Action<string> _log;
        private static bool _applied;
        private static bool _failed;

        internal static void Apply(Harmony harmony, Action<string> log)
        {
            _log = log;
            _all = ModuleSettings.File.Bind("Shop price scale", "All items percent", 100,
                new ConfigDescription("Host only. Scales every shop item's base price before discounts and markups, "
                    + "on top of each item's own Base price multiplier. 100 = unchanged, 50 = half, 200 = double. "
                    + "The game's lowest price of $1K still applies. Takes effect on the next shop.",
                    new AcceptableValueRange<int>(ShopBasePricePolicy.MinimumPercent, ShopBasePricePolicy.MaximumPercent)));
            var getValue = AccessTools.DeclaredMethod(typeof(ItemAttributes), "GetValue", Type.EmptyTypes);
            if (getValue == null)
            {
                if (log != null)
                    log("Base price multipliers unavailable: the game's pricing has changed.");
                return;
            }
            _applied = false;
            // First, so the call sits before the conversion while conv.i4 still directly precedes
            // the store; PriceBaselineCapture then inserts its observer between the two and records
            // the scaled price.
            harmony.Patch(getValue, transpiler: new HarmonyMethod(typeof(ShopBasePrice), nameof(Transpile)) { priority = Priority.First });
            bool native = _applied;
            ApplyAdvance(harmony, log);
            if (log != null)
                log(native
                    ? "Base price multipliers ready: the host's per-item and all-items price scales apply from the next shop."
                    : "Base price multipliers unavailable: the game's price layout has changed; prices stay as they are.");
        }

        private static void ApplyAdvance(Harmony harmony, Action<string> log)
        {
            // The AdvanceMyShop prefix is patched only when that module is enabled, as for the
            // price baselines.
            Chainloader.PluginInfos.TryGetValue("Dj_Haski.AdvanceMyShop", out PluginInfo shop);
            if (shop?.Instance == null || !ModuleSettings.AdvanceMyShopEnabled) return;
            MethodInfo prefix = shop.Instance.GetType().Assembly
                .GetType("AdvanceMyShop.ItemAttributesPatch")?
                .GetMethod("Prefix", BindingFlags.Static | BindingFlags.Public
                    | BindingFlags.NonPublic, null, new[] { typeof(ItemAttributes) }, null);
            _applied = false;
            if (prefix != null)
                harmony.Patch(prefix, transpiler: new HarmonyMethod(typeof(ShopBasePrice), nameof(TranspileAdvance)) { priority = Priority.First });
            if (!_applied && log != null)
                log("Base price multipliers do not reach AdvanceMyShop's prices: its pricing layout has changed.");
        }

        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo scale = AccessTools.Method(typeof(ShopBasePrice), nameof(Scale));
            // Another Harmony instance may already have scaled this method.
            if (code.Any(i => i.Calls(scale))) return code;
            // The single store of the int price, straight after its conv.i4, as PriceBaselineCapture
            // expects too. Starting at 1 keeps the conversion's index in range.
            int[] stores = Enumerable.Range(1, Math.Max(0, code.Count - 1)).Where(
                i => code[i].opcode == OpCodes.Stfld
                    && code[i].operand is FieldInfo field
                    && field.DeclaringType == typeof(ItemAttributes)
                    && field.Name == "value"
                    && field.FieldType == typeof(int)).ToArray();
            if (stores.Length != 1 || code[stores[0] - 1].opcode != OpCodes.Conv_I4 || code[stores[0] - 1].blocks.Count != 0)
                return code;
            // The float price on the stack goes through Scale with the item pushed after it, so the
            // stack is the same for the conversion. Jumps to the conversion land on the load.
            CodeInstruction conversion = code[stores[0] - 1];
            var item = new CodeInstruction(OpCodes.Ldarg_0);
            conversion.MoveLabelsTo(item);
            code.InsertRange(stores[0] - 1, new[] { item, new CodeInstruction(OpCodes.Call, scale) });
            _applied = true;
            return code;
        }

        internal static IEnumerable<CodeInstruction> TranspileAdvance(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo scale = AccessTools.Method(typeof(ShopBasePrice), nameof(Scale));
            if (code.Any(i => i.Calls(scale))) return code;
            // The layout PriceBaselineCapture checks: one individualApply read, the float local 2
            // as the price after its rolls, and the single store of the price reading it after.
            int[] reads = Enumerable.Range(0, code.Count).Where(
                i => code[i].opcode == OpCodes.Ldsfld
                    && code[i].operand is FieldInfo field
                    && field.DeclaringType?.FullName == "AdvanceMyShop.PluginConfig"
                    && field.Name == "individualApply").ToArray();
            int[] stores = Enumerable.Range(2, Math.Max(0, code.Count - 2)).Where(
                i => code[i].opcode == OpCodes.Stfld
                    && code[i].operand is FieldInfo field
                    && field.DeclaringType == typeof(ItemAttributes)
                    && field.Name == "value").ToArray();
            IList<LocalVariableInfo> locals = __originalMethod?.GetMethodBody()?.LocalVariables;
            if (reads.Length != 1 || stores.Length != 1 || stores[0] <= reads[0]
                || code[stores[0] - 1].opcode != OpCodes.Conv_I4
                || code[stores[0] - 2].opcode != OpCodes.Ldloc_2
                || locals == null || locals.Count <= 2 || locals[2].LocalType != typeof(float)
                || code[reads[0]].blocks.Count != 0)
                return code;
            // Local 2 is scaled once before the read, so its own per-item multiplier works from
            // the new price and PriceBaselineCapture, inserted after this, records it there as the
            // usual price.
            var load = new CodeInstruction(OpCodes.Ldloc_2);
            code[reads[0]].MoveLabelsTo(load);
            code.InsertRange(reads[0], new[]
            {
                load,
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, scale),
                new CodeInstruction(OpCodes.Stloc_2)
            });
            _applied = true;
            return code;
        }

        /// <summary>
        /// Off the host, for items not for sale, and after a failure, the price passes through.
        /// </summary>
        private static float Scale(float price, ItemAttributes item)
        {
            if (_failed || item == null || !ForSale(item) || !SemiFunc.IsMasterClientOrSingleplayer()) return price;
            try
            {
                return ShopBasePricePolicy.Price(price, _all.Value / 100f * ItemTuning.BasePrice(item.item));
            }
            catch (Exception e)
            {
                // Once, rather than once per item from here on.
                _failed = true;
                _log?.Invoke("Base price multipliers stopped; prices stay as they are: " + e.GetBaseException().Message);
                return price;
            }
        }
    }
}

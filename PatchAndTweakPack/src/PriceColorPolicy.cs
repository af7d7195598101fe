/*
 * Compares a shop item's current price with a recorded base price to pick a display shade, and
 * captures those base prices by patching the game's pricing code with Harmony.
 * PriceBaselineCapture puts a transpiler on ItemAttributes.GetValue and a prefix on ValueDiscount.
 * When the optional shop module is enabled and its prefix has the expected shape, it also puts a
 * transpiler on that prefix. Each hook hands the observed price to the same Record method, which
 * forwards it to ShopPriceBaselines. PriceColorPolicy holds the pure pieces: the shade ramps, the
 * rounded mean used as a shared reference, float-to-baseline conversion, and validation of the
 * packet the master client publishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class PriceColorPolicy
    {
        /// <summary>
        /// Upper bound on entries in one packet; Decode rejects larger packets, and
        /// ShopPriceBaselines stops storing new items at this count, which also bounds what the
        /// master can publish.
        /// </summary>
        internal const int MaxEntries = 512;
        /// <summary>
        /// Byte budget for the UTF-8 encoded item names of one packet, summed across all entries
        /// and enforced on both the publishing and the decoding side.
        /// </summary>
        internal const int MaxIdentityBytes = 16384;

        /// <summary>
        /// RGB components on a 0 to 1 scale plus an integer weight that Color passes through or
        /// raises to a floor; the palette constants leave Weight at zero because Blend takes the
        /// weight from its caller.
        /// </summary>
        internal struct Shade
        {
            internal float R;
            internal float G;
            internal float B;
            internal int Weight;
        }

        /// <summary>
        /// Palette anchors; Color blends between adjacent pairs, with orange as the meeting point
        /// of the discount and markup ramps.
        /// </summary>
        private static readonly Shade BaseOrange = new Shade { R = 1f, G = .52f, B = .12f };
        private static readonly Shade DiscountYellow = new Shade { R = 1f, G = .95f, B = .12f };
        private static readonly Shade DiscountGreen = new Shade { R = .15f, G = 1f, B = .25f };
        private static readonly Shade FreeTeal = new Shade { R = .08f, G = .88f, B = .74f };
        private static readonly Shade MarkupRed = new Shade { R = 1f, G = .18f, B = .14f };
        private static readonly Shade DeepRed = new Shade { R = .68f, G = .055f, B = .07f };

        /// <summary>
        /// Linear interpolation where t = 0 gives a and t = 1 gives b; every caller in Color keeps
        /// t within that range.
        /// </summary>
        private static float Lerp(float a, float b, float t)
        {
            return a * (1 - t) + b * t;
        }

        private static Shade Blend(Shade from, Shade to, float t, int weight)
        {
            return new Shade
            {
                R = Lerp(from.R, to.R, t),
                G = Lerp(from.G, to.G, t),
                B = Lerp(from.B, to.B, t),
                Weight = weight
            };
        }

        /// <summary>
        /// Returns the caller's own colour and weight untouched when the inputs cannot be compared.
        /// Otherwise it picks a shade from the price-to-baseline ratio, using a discount ramp
        /// (orange, yellow, green) or a markup ramp (orange, red, deep red), and reserves teal for
        /// a zero price.
        /// </summary>
        internal static Shade Color(int baseline, int price,
            float red, float green, float blue, int weight)
        {
            // Markup requires a recorded positive base. Never classify a nonzero
            // price as markup when the reference is missing or zero.
            if (baseline < 0 || price < 0 || (baseline == 0 && price > 0))
                return new Shade { R = red, G = green, B = blue, Weight = weight };

            // Keep zero distinct from cheap small-dollar discounts.
            if (price == 0)
                return new Shade { R = FreeTeal.R, G = FreeTeal.G,
                    B = FreeTeal.B, Weight = Math.Max(weight, 600) };

            // Example: baseline 100 and price 75 give ratio 0.75, so t = 2 × 0.25 = 0.5 and the
            // shade sits halfway from orange to yellow (R 1, G 0.735, B 0.12). At ratio 0.5 both
            // branches meet at pure yellow, and the lower branch approaches green as the ratio
            // nears zero.
            double ratio = (double)price / baseline;
            if (ratio <= 1)
                return ratio >= .5
                    ? Blend(BaseOrange, DiscountYellow, (float)(2 * (1 - ratio)), weight)
                    : Blend(DiscountYellow, DiscountGreen,
                        (float)(1 - 2 * ratio), weight);

            // Markup is the fraction above the baseline, so baseline 100 and price 130 give 0.3.
            double markup = ratio - 1;
            // A markup of 10% or more imposes a weight floor in steps of 100, from 500 up to 900
            // at double the price or more. Smaller markups keep the caller's weight, and because
            // of Math.Max a caller weight already above the floor is kept.
            int minimumWeight = markup >= 1 ? 900
                : markup >= .75 ? 800
                : markup >= .5 ? 700
                : markup >= .25 ? 600
                : markup >= .1 ? 500
                : weight;
            weight = Math.Max(weight, minimumWeight);
            // Continuing the example, markup 0.3 takes the first ramp with t = 0.6 (R 1, G about
            // 0.316, B about 0.132) and a weight of at least 600. Past 0.5 the second ramp starts
            // at MarkupRed and is clamped at DeepRed from markup 1 onward, so every price at
            // double the baseline or above gets the same shade.
            return markup <= .5
                ? Blend(BaseOrange, MarkupRed, (float)(2 * markup), weight)
                : Blend(MarkupRed, DeepRed,
                    (float)Math.Min(1, 2 * markup - 1), weight);
        }

        /// <summary>
        /// Integer mean of sum over count, rounded half up by adding count / 2 before dividing: 250
        /// over 2 copies gives 125, and 10 over 4 gives 3 rather than 2. A count of zero yields 0
        /// instead of dividing by zero.
        /// </summary>
        internal static int Reference(long sum, int count)
        {
            return count > 0 ? (int)((sum + count / 2) / count) : 0;
        }

        /// <summary>
        /// Converts a float price into a non-negative int baseline by truncating toward zero, so
        /// 12.9 becomes 12. NaN, infinities, negatives and values above int.MaxValue are rejected,
        /// and baseline stays 0 on failure.
        /// </summary>
        internal static bool TryBaseline(float raw, out int baseline)
        {
            baseline = 0;
            if (float.IsNaN(raw) || float.IsInfinity(raw)
                || raw < 0 || raw > int.MaxValue)
                return false;
            baseline = (int)raw;
            return true;
        }

        // Accepts only the exact master custom-property layout and current round:
        // { Version, Round, PhotonViewID ids, int baselines, item names }.
        internal static bool Decode(object raw, int round, out int[] ids,
            out int[] prices, out string[] names)
        {
            ids = prices = null;
            names = null;
            // The first slot must be the int format version 1 and the second the caller's round,
            // so a packet from an earlier round is refused outright.
            object[] packet = raw as object[];
            if (packet == null || packet.Length != 5 || !(packet[0] is int)
                || (int)packet[0] != 1 || !(packet[1] is int) || (int)packet[1] != round)
                return false;
            ids = packet[2] as int[];
            prices = packet[3] as int[];
            names = packet[4] as string[];
            // The element types must be exactly int[], int[] and string[], all three the same
            // length and no longer than MaxEntries.
            if (ids == null || prices == null || names == null
                || ids.Length > MaxEntries || ids.Length != prices.Length
                || ids.Length != names.Length)
                return false;
            // Keep the decoded packet bounded as well as its element count.
            var items = new HashSet<int>();
            int encodedBytes = 0;
            // Each entry needs a positive view id, a non-negative price, a name of 1 to 256
            // characters and an id not seen before. The running UTF-8 byte total of the names must
            // stay within MaxIdentityBytes, and a single bad entry rejects the whole packet.
            for (int i = 0; i < ids.Length; i++)
            {
                if (ids[i] <= 0 || prices[i] < 0 || names[i] == null
                    || names[i].Length == 0 || names[i].Length > 256
                    || !items.Add(ids[i]))
                    return false;
                encodedBytes += Encoding.UTF8.GetByteCount(names[i]);
                if (encodedBytes > MaxIdentityBytes)
                    return false;
            }
            // The results are shallow copies, so later changes to the arrays held in the property
            // object do not alter what the caller keeps.
            ids = (int[])ids.Clone();
            prices = (int[])prices.Clone();
            names = (string[])names.Clone();
            return true;
        }
    }

    /// <summary>
    /// Installs the Harmony hooks that observe base prices and routes every observation through
    /// Record; after the first exception, observation stays off.
    /// </summary>
    internal static class PriceBaselineCapture
    {
        private static Action<string> _log;
        /// <summary>
        /// Set on the first exception from any observation; once true, every hook returns without
        /// recording.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Resolved by name so the transpilers can emit calls to the private observers and can
        /// detect an earlier insertion of the same call; renaming those methods leaves these fields
        /// null.
        /// </summary>
        private static readonly MethodInfo NativeObserver =
            typeof(PriceBaselineCapture).GetMethod("NativeBase",
            BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo AdvanceObserver =
            typeof(PriceBaselineCapture).GetMethod("AdvanceBase",
            BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// Each patch is applied on its own, so a missing GetValue or ValueDiscount overload skips
        /// only that hook. advanceMyShop is used only to reach the module's assembly through its
        /// runtime type.
        /// </summary>
        internal static void Apply(Harmony harmony, object advanceMyShop, Action<string> log)
        {
            _log = log;
            MethodInfo nativeGet = AccessTools.DeclaredMethod(typeof(ItemAttributes),
                "GetValue", Type.EmptyTypes);
            if (nativeGet != null)
                harmony.Patch(nativeGet, transpiler: new HarmonyMethod(
                    typeof(PriceBaselineCapture), "NativeTranspile"));
            MethodInfo discount = AccessTools.DeclaredMethod(typeof(ItemAttributes),
                "ValueDiscount", new[] { typeof(float), typeof(int) });
            if (discount != null)
                harmony.Patch(discount,
                    prefix: new HarmonyMethod(typeof(PriceBaselineCapture), "BeforeDiscount"));

            // The AdvanceMyShop prefix is patched only when that module is enabled.
            if (advanceMyShop == null || !ModuleSettings.AdvanceMyShopEnabled) return;
            // Looks for a static Prefix taking exactly one ItemAttributes. A missing class or
            // method leaves prefix null, and the null-conditional return-type check then logs and
            // stops.
            MethodInfo prefix = advanceMyShop.GetType().Assembly
                .GetType("AdvanceMyShop.ItemAttributesPatch")?
                .GetMethod("Prefix", BindingFlags.Static | BindingFlags.Public
                    | BindingFlags.NonPublic, null, new[] { typeof(ItemAttributes) }, null);
            if (prefix?.ReturnType != typeof(bool))
            {
                if (log != null) log(
                    "AdvanceMyShop price-baseline API is unsupported; native price coloring remains available.");
                return;
            }
            // A transpiler observes the base price before the prefix adjusts it.
            harmony.Patch(prefix, transpiler: new HarmonyMethod(
                typeof(PriceBaselineCapture), "AdvanceTranspile"));
        }

        /// <summary>
        /// Harmony prefix on ValueDiscount that records the item's stored value as a native
        /// baseline before the discount runs. Its own try covers the field read, because Record
        /// catches only failures inside ShopPriceBaselines.Record.
        /// </summary>
        private static void BeforeDiscount(ItemAttributes __instance)
        {
            if (_failed) return;
            try
            {
                Record(__instance, ShopPriceBaselines.CurrentPrice(__instance), false);
            }
            catch (Exception ex)
            {
                _failed = true;
                if (_log != null) _log(
                    "Price-baseline observation stopped; original discounts continue: "
                    + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// The parameter order matches the stack built by the injected code: the duplicated
        /// converted int first, then the instance pushed by ldarg.0. The call consumes both and
        /// leaves the original value for the store.
        /// </summary>
        private static void NativeBase(int price, ItemAttributes item)
        { Record(item, price, false); }

        /// <summary>
        /// Receives the instance and the module's float local. Values that TryBaseline rejects are
        /// dropped silently, and the true flag marks a module baseline, which Store lets replace an
        /// earlier native one.
        /// </summary>
        private static void AdvanceBase(ItemAttributes item, float price)
        {
            int baseline;
            if (PriceColorPolicy.TryBaseline(price, out baseline))
                Record(item, baseline, true);
        }

        private static void Record(ItemAttributes item, int baseline, bool advance)
        {
            // The latch is checked again here because the transpiled observers call Record
            // directly, without passing through BeforeDiscount.
            if (_failed) return;
            try { ShopPriceBaselines.Record(item, baseline, advance); }
            catch (Exception ex)
            {
                _failed = true;
                if (_log != null) _log(
                    "Price-baseline observation stopped; original pricing continues: "
                    + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Moves every label from one instruction to another by reflection on the labels field, so
        /// branches that targeted the original now land on the inserted instruction. It returns
        /// false with nothing moved if the field is absent or not a list, and both transpilers then
        /// leave the method unchanged.
        /// </summary>
        private static bool MoveLabels(CodeInstruction from, CodeInstruction to)
        {
            FieldInfo field = typeof(CodeInstruction).GetField("labels");
            var source = field?.GetValue(from) as System.Collections.IList;
            if (source == null)
                return false;
            var target = field.GetValue(to) as System.Collections.IList;
            if (target == null)
                return false;
            // A branch can enter through an exact captured label identity.
            foreach (object label in source)
                target.Add(label);
            source.Clear();
            return true;
        }

        internal static IEnumerable<CodeInstruction> NativeTranspile(
            IEnumerable<CodeInstruction> instructions)
        {
            // Requires exactly one int store to ItemAttributes.value, directly after a conv.i4,
            // with no exception-block marker on that store; the index check guarantees the
            // preceding instruction exists. Any other shape is logged and leaves the method
            // untouched.
            List<CodeInstruction> code = instructions.ToList();
            // Two Harmony instances may inspect the same method. Never insert a
            // second immutable identity observation.
            if (code.Any(i => i.Calls(NativeObserver))) return code;
            // Match the native int value assignment only.
            int[] matches = Enumerable.Range(0, code.Count).Where(
                i => code[i].opcode == OpCodes.Stfld
                    && code[i].operand is FieldInfo field
                    && field.DeclaringType == typeof(ItemAttributes)
                    && field.Name == "value"
                    && field.FieldType == typeof(int)).ToArray();
            // Unknown native layout means no observation. Native display code
            // keeps the authoritative value; colors simply remain unchanged.
            if (matches.Length != 1 || matches[0] < 1
                || code[matches[0] - 1].opcode != OpCodes.Conv_I4
                || code[matches[0]].blocks.Count != 0)
            {
                if (_log != null) _log(
                    "Native shop-price layout is unsupported; baseline capture left unchanged.");
                return code;
            }

            // Insert before the store and take over its labels, so every jump
            // to the store also passes the observer.
            int store = matches[0];
            // The stack before the store is [instance, value]. Dup and ldarg.0 raise it to
            // [instance, value, value, instance], and the call brings it back to [instance,
            // value], so the stfld sees exactly what it did before.
            var observe = new CodeInstruction(OpCodes.Dup);
            if (!MoveLabels(code[store], observe))
                return code;
            // Dup passes the converted value; negative values are ignored on record.
            code.InsertRange(store, new[]
            {
                observe,
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, NativeObserver)
            });
            return code;
        }

        internal static IEnumerable<CodeInstruction> AdvanceTranspile(
            IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        {
            // Accepts the module prefix only with one read of individualApply and one store to
            // ItemAttributes.value after it, fed by ldloc.2 then conv.i4. Local 2 must be a float
            // in the original method body, the read must carry no block marker, and
            // NextAppliableMultiplier must be referenced exactly once.
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo capture = AdvanceObserver;
            // Guard against double application.
            if (code.Any(i => i.Calls(capture))) return code;

            int[] multiplierReads = Enumerable.Range(0, code.Count).Where(
                i => code[i].opcode == OpCodes.Ldsfld
                    && code[i].operand is FieldInfo field
                    && field.DeclaringType?.FullName == "AdvanceMyShop.PluginConfig"
                    && field.Name == "individualApply").ToArray();
            // The value store must read the float local 2 after the single
            // individualApply read.
            IList<LocalVariableInfo> locals = __originalMethod?.GetMethodBody()?.LocalVariables;
            // Candidates start at index 2 so that both instructions checked before the store
            // always exist.
            int[] stores = Enumerable.Range(2, Math.Max(0, code.Count - 2)).Where(
                i => code[i].opcode == OpCodes.Stfld
                    && code[i].operand is FieldInfo field
                    && field.DeclaringType == typeof(ItemAttributes)
                    && field.Name == "value").ToArray();
            if (multiplierReads.Length != 1 || stores.Length != 1 || stores[0] <= multiplierReads[0]
                || code[stores[0] - 1].opcode != OpCodes.Conv_I4
                || code[stores[0] - 2].opcode != OpCodes.Ldloc_2
                || locals == null || locals.Count <= 2 || locals[2].LocalType != typeof(float)
                || code[multiplierReads[0]].blocks.Count != 0
                || code.Count(i => i.operand is MethodInfo method
                    && method.DeclaringType?.FullName == "AdvanceMyShop.PluginConfig"
                    && method.Name == "NextAppliableMultiplier") != 1)
            {
                if (_log != null) _log(
                    "AdvanceMyShop pricing layout is unsupported; random discount colors require a verified baseline.");
                return code;
            }

            // Insert before the individualApply read, passing local 2 as the
            // base price and taking over that instruction's labels.
            int insert = multiplierReads[0];
            // ldarg.0 and ldloc.2 push the instance and the float local, and the static call
            // consumes both, so the stack at the individualApply read is unchanged. Local 2 is
            // captured as it stands just before that read.
            var observe = new CodeInstruction(OpCodes.Ldarg_0);
            if (!MoveLabels(code[insert], observe))
                return code;
            code.InsertRange(insert, new[]
            {
                observe,
                new CodeInstruction(OpCodes.Ldloc_2),
                new CodeInstruction(OpCodes.Call, capture)
            });
            return code;
        }
    }
}

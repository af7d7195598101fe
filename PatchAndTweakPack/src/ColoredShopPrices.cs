/*
 * Tints shop price labels, and may change their font weight, by rewriting each matching
 * WorldSpaceUIValue.Show overload so the colour it loads from colorCost first passes through
 * NativeCost. NativeCost reads the label, grabbed object and price through field accessors and
 * hands them to Apply, which asks ShopPriceBaselines and PriceColorPolicy for the shade. A weak
 * per-label record of original and applied weight lets RestoreWeight, also reached from the Show
 * postfix, undo only the weight this code set. An exception during coloring switches it off for
 * good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class ColoredShopPrices
{
    private static readonly ConditionalWeakTable<TMP_Text, Weight> Weights = new();
    private static AccessTools.FieldRef<WorldSpaceUIValue, PhysGrabObject> _body = null!;
    private static AccessTools.FieldRef<WorldSpaceUIValue, TextMeshProUGUI> _text = null!;
    private static AccessTools.FieldRef<WorldSpaceUIValue, int> _price = null!;
    private static Action<string>? _log;
    /// <summary>
    /// Set by the first exception in ApplyCore and never cleared, so every later call returns the
    /// native colour.
    /// </summary>
    private static bool _failed;

    private sealed class Weight
    {
        internal FontWeight Original;
        internal FontWeight Applied;
    }

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        _body = AccessTools.FieldRefAccess<WorldSpaceUIValue, PhysGrabObject>("currentPhysGrabObject");
        _text = AccessTools.FieldRefAccess<WorldSpaceUIValue, TextMeshProUGUI>("text");
        _price = AccessTools.FieldRefAccess<WorldSpaceUIValue, int>("value");
        // Only instance Show overloads with four parameters and a bool third parameter are
        // patched, each with the same postfix and transpiler.
        foreach (var method in typeof(WorldSpaceUIValue).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                     .Where(m => m.Name == "Show" && m.GetParameters().Length == 4
                                  && m.GetParameters()[2].ParameterType == typeof(bool)))
        {
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(ColoredShopPrices), nameof(Shown)), transpiler: new HarmonyMethod(typeof(ColoredShopPrices), nameof(Transpile)));
        }
    }

    internal static Color Apply(TMP_Text text, ItemAttributes? item, int price, Color native)
    {
        if (_failed)
        {
            RestoreWeight(text);
            return native;
        }

        try
        {
            return ApplyCore(text, item, price, native);
        }
        catch (Exception error)
        {
            _failed = true;
            RestoreWeight(text);
            _log?.Invoke("Price coloring stopped; original prices remain: " + error.GetBaseException().Message);
            return native;
        }
    }

    private static Color ApplyCore(TMP_Text text, ItemAttributes? item, int price, Color native)
    {
        if (!ShopPriceBrowser.Colored || !SemiFunc.RunIsShop() || !ShopPriceBaselines.TryGet(item, out var baseline))
        {
            RestoreWeight(text);
            return native;
        }

        // A label seen for the first time stores its weight as both values; if its weight no
        // longer equals the last applied one, other code changed it and that becomes the new
        // original, e.g. applied Bold but now Normal makes Normal the original.
        if (!Weights.TryGetValue(text, out var weight))
            Weights.Add(text, weight = new Weight { Original = text.fontWeight, Applied = text.fontWeight });
        else if (text.fontWeight != weight.Applied)
            weight.Original = text.fontWeight;

        var shade = PriceColorPolicy.Color(
            baseline, price, native.r, native.g, native.b, (int)weight.Original);
        weight.Applied = (FontWeight)shade.Weight;
        if (text.fontWeight != weight.Applied)
            text.fontWeight = weight.Applied;
        // Only RGB is replaced; alpha always comes from the native colour.
        return new Color(shade.R, shade.G, shade.B, native.a);
    }

    private static void RestoreWeight(TMP_Text? text)
    {
        if (text == null || !Weights.TryGetValue(text, out var weight))
            return;
        // The weight is put back only while the label still shows the applied weight and that
        // differs from the original, so a weight other code set since is left alone; the entry is
        // dropped either way.
        if (text.fontWeight == weight.Applied && text.fontWeight != weight.Original)
            text.fontWeight = weight.Original;
        Weights.Remove(text);
    }

    private static Color NativeCost(Color native, WorldSpaceUIValue owner)
    {
        var text = _text(owner);
        var body = _body(owner);
        if (text == null || body == null)
        {
            RestoreWeight(text);
            return native;
        }
        return Apply(text, body.GetComponent<ItemAttributes>(), _price(owner), native);
    }

    /// <summary>
    /// __0 and __2 are Show's first and third arguments. Calls naming a PhysGrabObject other than
    /// the stored one, or a StaticGrabObject while one is stored, are ignored; otherwise a false
    /// third argument or no stored object restores the weight.
    /// </summary>
    private static void Shown(WorldSpaceUIValue __instance, object __0, bool __2)
    {
        var current = _body(__instance);
        if ((__0 is PhysGrabObject grabbed && current != grabbed)
            || (__0 is StaticGrabObject && current != null))
            return;
        if (!__2 || current == null)
            RestoreWeight(_text(__instance));
    }

    internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var helper = typeof(ColoredShopPrices).GetMethod(nameof(NativeCost),
            BindingFlags.NonPublic | BindingFlags.Static)!;
        // Code that already calls NativeCost is returned as is, so a second transpile does not
        // insert the call twice.
        if (code.Any(i => i.Calls(helper))) return code;
        var load = Enumerable.Range(0, code.Count).Where(i =>
            code[i].opcode == OpCodes.Ldfld && code[i].operand is FieldInfo field
            && field.DeclaringType == typeof(WorldSpaceUIValue) && field.Name == "colorCost"
            && field.FieldType == typeof(Color)).ToArray();
        // Zero or several colorCost loads, or one inside an exception block, leave Show untouched
        // apart from a log line.
        if (load.Length != 1 || code[load[0]].blocks.Count != 0)
        {
            _log?.Invoke("Native price-text layout unsupported; nearby price coloring remains available.");
            return code;
        }
        // Right after the load, ldarg.0 pushes the instance and the call replaces the Color on the
        // stack with NativeCost's result, so the code that follows still sees one Color.
        var resume = load[0] + 1;
        code.InsertRange(resume, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, helper),
        });
        return code;
    }
}

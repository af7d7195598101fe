/*
 * Binds the shop price curve's options under one config section and hands them to
 * ShopPriceCurve.Hook as delegates. Each delegate reads its entry's current Value when called, so
 * a changed setting is seen at the next pricing without binding again. Category multipliers get
 * one entry per name in SemiFunc.itemType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ValuablesPatchpack
{
    // Bound and applied here so the option sits with the rest of the host section rather
    // than inside the code that does the pricing.
    internal static class ShopPriceCurveSettings
    {
        // The section all of the options below come under.
        private const string Section = "Shop price curve";

        /// <summary>
        /// Every Bind goes through ModuleSettings.File, so it has to be set before this runs. A
        /// null advanceMyShop only means Hook patches GetValue and leaves that plugin alone.
        /// </summary>
        internal static void Apply(Harmony harmony, object advanceMyShop, Action<string> log)
        {
            // Off by default, so no price moves until a host turns it on; Hook's Active check
            // reads this on every GetValue call.
            ConfigEntry<bool> enabled = ModuleSettings.File.Bind(Section, "Enabled", false,
                "Price shop items here, on a bell curve from free to double, with most near their normal price. "
                + "While this is on, AdvanceMyShop's pricing is skipped, including its multipliers and rolls, and the multipliers below are used instead. "
                + "With this off, nothing here changes prices. Host only. Applies from the next shop.");
            ConfigEntry<int> rolled = ModuleSettings.File.Bind(Section, "Items rolled percent", ShopPriceCurvePolicy.DefaultRolled,
                new ConfigDescription("How many shop items roll on the curve. The rest keep their normal price. "
                    + "Host only. Applies from the next shop.", new AcceptableValueRange<int>(0, 100)));
            // At 40, a Box-Muller draw of 1.0 gives a shift of 0.4, so a baseline of 100 lands at
            // 140.
            ConfigEntry<int> spread = ModuleSettings.File.Bind(Section, "Spread percent", ShopPriceCurvePolicy.DefaultSpread,
                new ConfigDescription("How wide the curve is. About two in three rolled items land within this much of their normal price. "
                    + "Higher makes free and double items more common. Host only. Applies from the next shop.", new AcceptableValueRange<int>(1, 100)));
            // At 100, Flattened ignores the bell. An even draw of 0.25 gives a shift of -0.5, so a
            // baseline of 200 lands at 100.
            ConfigEntry<int> flatten = ModuleSettings.File.Bind(Section, "Flatten percent", 0,
                new ConfigDescription("Flattens the bell curve. At 0 most rolled items land near their normal price. Higher evens out the odds, and at 100 every price from free to double is equally likely. "
                    + "Spread percent matters less as this rises, and not at all at 100. Host only. Applies from the next shop.", new AcceptableValueRange<int>(0, 100)));
            // A multiplier of 0 makes Scaled return 0. That item's baseline is free, and it is
            // never rolled, because rolling needs a baseline above 0.
            var range = new AcceptableValueRange<float>(0f, 10f);
            ConfigEntry<float> basePrice = ModuleSettings.File.Bind(Section, "Base price multiplier", 1f,
                new ConfigDescription("Multiplies every shop item's normal price. Set 1 to leave it as it is. "
                    + "Host only. Applies from the next shop.", range));
            var categories = new Dictionary<string, ConfigEntry<float>>();
            // The key is the enum name, which is what Place looks up through
            // Category(item).ToString(). Any name without an entry multiplies by 1.
            foreach (string name in Enum.GetNames(typeof(SemiFunc.itemType)))
            {
                categories[name] = ModuleSettings.File.Bind(Section, "Multiplier for " + name, 1f,
                    new ConfigDescription("Multiplies the normal price of " + name + " items, on top of the base price multiplier. "
                        + "Set 1 to leave it as it is. Host only. Applies from the next shop.", range));
            }

            // When AdvanceMyShop is loaded but switched off in ModuleSettings, Hook logs and
            // returns before patching GetValue, so the curve is not applied at all.
            ShopPriceCurve.Hook(harmony, advanceMyShop, ModuleSettings.AdvanceMyShopEnabled, log,
                () => enabled.Value,
                () => rolled.Value,
                () => spread.Value,
                () => flatten.Value,
                () => basePrice.Value,
                name => categories.TryGetValue(name, out ConfigEntry<float> entry) ? entry.Value : 1f);
        }
    }
}

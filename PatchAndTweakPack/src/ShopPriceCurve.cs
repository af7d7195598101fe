using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValuablesPatchpack
{
    // The shop price curve, run inside PatchAndTweakPack so its option and its host
    // setting sit with the rest rather than in a file of their own.
    //
    // AdvanceMyShop's ItemAttributesPatch.Prefix rewrites every item's price with its
    // own rolls and multipliers. Switching this on makes it stand down for its pricing
    // and uses the curve below instead, set from a postfix on GetValue().
    internal static class ShopPriceCurve
    {
        /// <summary>
        /// A class so that the price can be a ConditionalWeakTable value, which has to be a
        /// reference type.
        /// </summary>
        private sealed class Landed
        {
            internal int Price;
        }

        private static readonly Random Rolls = new Random();
        // Items already priced this round, by their component. Weakly held so anything
        // that has been freed is forgotten along with it.
        private static readonly ConditionalWeakTable<ItemAttributes, Landed> Done
            = new ConditionalWeakTable<ItemAttributes, Landed>();

        /// <summary>
        /// Private fields of the game's class, read and written by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemAttributes, int> Price
            = AccessTools.FieldRefAccess<ItemAttributes, int>("value");
        private static readonly AccessTools.FieldRef<ItemAttributes, bool> ForSale
            = AccessTools.FieldRefAccess<ItemAttributes, bool>("shopItem");
        private static readonly AccessTools.FieldRef<ItemAttributes, SemiFunc.itemType> Category
            = AccessTools.FieldRefAccess<ItemAttributes, SemiFunc.itemType>("itemType");

        private static Func<bool> _on;
        private static Func<int> _rolled;
        private static Func<int> _spread;
        private static Func<int> _flatten;
        private static Func<float> _base;
        private static Func<string, float> _category;
        private static Action<string> _log;
        private static bool _failed;

        /// <summary>
        /// _failed is tested first, so after a failure the option is no longer read and both
        /// patches let everything through.
        /// </summary>
        private static bool Active { get { return !_failed && _on(); } }

        internal static void Hook(Harmony harmony, object advanceMyShop, bool allowed,
            Action<string> log,
            Func<bool> on, Func<int> rolled, Func<int> spread, Func<int> flatten,
            Func<float> basePrice, Func<string, float> category)
        {
            _log = log;
            _on = on;
            _rolled = rolled;
            _spread = spread;
            _flatten = flatten;
            _base = basePrice;
            _category = category;

            if (advanceMyShop != null)
            {
                // Taken from the plugin that is really loaded.
                var advance = advanceMyShop.GetType().Assembly
                    .GetType("AdvanceMyShop.ItemAttributesPatch")
                    ?.GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                // SkipAdvance sets a bool __result, so it can only go on a Prefix that returns
                // bool.
                if (!allowed || advance?.ReturnType != typeof(bool))
                {
                    // They would overwrite the curve in turn and both would claim the prices.
                    if (log != null)
                        log("Shop price curve stands down so that prices are not changed twice: AdvanceMyShop is switched off in [Mods] or has changed.");
                    return;
                }

                harmony.Patch(advance, prefix: new HarmonyMethod(typeof(ShopPriceCurve), nameof(SkipAdvance)));
            }

            var getValue = AccessTools.DeclaredMethod(typeof(ItemAttributes), "GetValue", Type.EmptyTypes);
            if (getValue == null)
            {
                if (log != null)
                    log("Shop price curve is unavailable: the game's pricing has changed.");
                return;
            }
            harmony.Patch(getValue, postfix: new HarmonyMethod(typeof(ShopPriceCurve), nameof(AfterPricing)));
        }

        /// <summary>
        /// Skips AdvanceMyShop's Prefix and has it report true. The game's own GetValue still runs,
        /// so the postfix below sees the game's price.
        /// </summary>
        private static bool SkipAdvance(ref bool __result)
        {
            if (!Active) return true;
            __result = true;
            return false;
        }

        private static void AfterPricing(ItemAttributes __instance)
        {
            if (!Active) return;
            try { Place(__instance); }
            catch (Exception e)
            {
                // Once, rather than once per item from here on.
                _failed = true;
                _log?.Invoke("Shop price curve stopped; prices stay as they are: " + e.GetBaseException().Message);
            }
        }

        private static void Place(ItemAttributes item)
        {
            // Only items for sale, and only where this game decides the prices.
            if (item == null || !ForSale(item) || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Already priced: the same price again rather than a second roll.
            if (Done.TryGetValue(item, out var landed))
            {
                Set(item, landed.Price);
                return;
            }

            // The baseline is the game's own price with the base and category multipliers.
            int baseline = ShopPriceCurvePolicy.Scaled(Price(item), _base(), _category(Category(item).ToString()));
            ShopPriceBaselines.Record(item, baseline, true);

            int price = baseline;
            // A baseline of 0 stays 0 whatever the shift, so it is not rolled.
            if (baseline > 0 && ShopPriceCurvePolicy.Rolled(Rolls.NextDouble(), _rolled()))
            {
                // The shift is held between -100% and +100%, so the price lands between
                // nothing and double.
                double shift = ShopPriceCurvePolicy.Shift(Rolls.NextDouble(), Rolls.NextDouble(), _spread());
                double flat = ShopPriceCurvePolicy.Flattened(shift, Rolls.NextDouble(), Rolls.NextDouble(), _flatten());
                price = ShopPriceCurvePolicy.Price(baseline, flat);
            }
            // Stored before Set, so a GetValue that runs again finds this price and does not roll
            // twice. Add throws on a key already present, and the lookup above rules that out.
            Done.Add(item, new Landed { Price = price });
            Set(item, price);

            // Only where it lands at nothing or at double: a log line for every item is
            // too many to be worth reading.
            if (baseline > 0 && (price == 0 || price >= (long)baseline * 2))
                _log?.Invoke("Shop price curve: " + (item.item != null ? item.item.name : null) + " " + baseline + " -> " + price);
        }

        private static void Set(ItemAttributes item, int price)
        {
            // An unchanged price sends no RPC.
            if (Price(item) == price) return;
            Price(item) = price;

            // The other players are sent the new price through the game's own RPC.
            if (!SemiFunc.IsMultiplayer()) return;
            var view = item.GetComponent<Photon.Pun.PhotonView>();
            // A view id of 0 has not been allocated on the network, so there is nothing to send
            // through.
            if (view != null && view.ViewID != 0)
                view.RPC("GetValueRPC", Photon.Pun.RpcTarget.Others, price);
        }
    }
}

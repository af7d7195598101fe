// Stand-in for the AdvanceMyShop mod (not the real mod): its Harmony prefix on ItemAttributes.GetValue prices every
// shop item itself, on the host: a roll in the item's value range times its own price multiplier, then, with
// individual multipliers on, the next multiplier in its list. It then skips the game's pricing, so the game's price
// (and anything that scales it) never lands, and the price it stores is not the item's usual price.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AdvanceMyShop
{
    [BepInPlugin("Dj_Haski.AdvanceMyShop", "AdvanceMyShop", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("Dj_Haski.AdvanceMyShop").Patch(AccessTools.DeclaredMethod(typeof(ItemAttributes), "GetValue"),
            prefix: new HarmonyMethod(typeof(ItemAttributesPatch), nameof(ItemAttributesPatch.Prefix)));
    }

    /// <summary>The mod's settings.</summary>
    public static class PluginConfig
    {
        public static bool enabled = true;
        public static float priceMultiplier = 1f;
        public static bool individualApply;
        public static readonly Queue<float> individualMultipliers = new Queue<float>();

        /// <summary>The next item's own multiplier: the list's next entry, or 1 once it is used up.</summary>
        public static float NextAppliableMultiplier() => individualMultipliers.Count > 0 ? individualMultipliers.Dequeue() : 1f;
    }

    public static class ItemAttributesPatch
    {
        public static bool Prefix(ItemAttributes __instance)
        {
            if (!PluginConfig.enabled || !__instance.shopItem || !SemiFunc.IsMasterClientOrSingleplayer()) return true;
            Item item = __instance.item;
            float roll = Random.Range(item.value.valueMin, item.value.valueMax);
            float price = roll * PluginConfig.priceMultiplier;
            if (PluginConfig.individualApply) price *= PluginConfig.NextAppliableMultiplier();
            __instance.value = (int)price;
            return false;
        }
    }
}

// Stand-in for the MoreUpgrades mod (not the real mod): a plug-in built against the older game API. It reads keys
// with the one-argument input calls, and its shop transpilers were written for the game's older item loops.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;

namespace MoreUpgrades
{
    [BepInPlugin("bulletbot.moreupgrades", "MoreUpgrades", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>The mod's own upgrades by name.</summary>
        public static readonly Dictionary<string, Item> Upgrades = new Dictionary<string, Item>();

        /// <summary>Whether the upgrade menu key went down, came up or is held.</summary>
        public static bool Poll(InputKey key) => InputManager.instance.KeyDown(key) || InputManager.instance.KeyUp(key) || InputManager.instance.KeyHold(key);

        /// <summary>Whether <paramref name="item"/> is the upgrade named <paramref name="upgrade"/>.</summary>
        public static bool Skip(Item item, string upgrade) => item != null && item.name == upgrade;

        /// <summary>
        /// Inserts the upgrade's check after the List&lt;Item&gt; index of the older game's loops; the current loops
        /// enumerate instead, so there is none and this throws.
        /// </summary>
        internal static void InsertSkip(List<CodeInstruction> codes, Item upgrade)
        {
            int index = codes.FindIndex(c => c.operand is MethodInfo { Name: "get_Item" });
            if (index < 0) throw new InvalidOperationException("MoreUpgrades: no item list loop to check " + upgrade.name + " in");
            codes.InsertRange(index + 1, new[] { new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Ldstr, upgrade.name), CodeInstruction.Call(typeof(Plugin), nameof(Skip)), new CodeInstruction(OpCodes.Pop) });
        }
    }
}

namespace MoreUpgrades.Patches
{
    public static partial class UpgradeStandPatch
    {
        public static IEnumerable<CodeInstruction> GetWeightedUpgradeExcludingTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            foreach (Item upgrade in Plugin.Upgrades.Values) Plugin.InsertSkip(codes, upgrade);
            return codes;
        }
    }

    public static partial class ShopManagerPatch
    {
        public static IEnumerable<CodeInstruction> GetAllItemsFromStatsManagerTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);
            foreach (Item upgrade in Plugin.Upgrades.Values) Plugin.InsertSkip(codes, upgrade);
            return codes;
        }
    }
}

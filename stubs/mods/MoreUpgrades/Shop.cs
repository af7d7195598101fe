// Stand-in for the MoreUpgrades mod (not the real mod), its shop side: each of its upgrades can be switched off or
// given its own price multiplier, which its own shop transpilers (see Plugin.cs) no longer bring into the current
// game's item loops. Its manager takes a fixed Photon view ID in Awake, so a manager made while an earlier one still
// lives holds the same ID twice.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace MoreUpgrades.Classes
{
    public static class MoreUpgradesAPI
    {
        /// <summary>Upgrades switched off, by name: they are kept out of the shop and off upgrade stands.</summary>
        public static readonly HashSet<string> DisabledUpgrades = new HashSet<string>();

        /// <summary>Upgrades' own price multipliers, by name.</summary>
        public static readonly Dictionary<string, float> PriceMultipliers = new Dictionary<string, float>();

        public static bool Disabled(Item item) => item != null && DisabledUpgrades.Contains(item.name);

        /// <summary>An upgrade's own price multiplier; other items keep the shop's.</summary>
        public static float ItemValueMultiplier(Item item) =>
            item != null && PriceMultipliers.TryGetValue(item.name, out float multiplier) ? multiplier : ShopManager.instance.itemValueMultiplier;
    }

    public class MoreUpgradesManager : MonoBehaviour
    {
        public static MoreUpgradesManager instance;

        void Awake()
        {
            instance = this;
            GetComponent<PhotonView>().ViewID = 876842;
        }
    }
}

namespace MoreUpgrades.Patches
{
    public static partial class UpgradeStandPatch
    {
        /// <summary>Whether an upgrade stand must pass over <paramref name="item"/>.</summary>
        public static bool GetWeightedUpgradeExcluding(Item item) => Classes.MoreUpgradesAPI.Disabled(item);
    }

    public static partial class ShopManagerPatch
    {
        /// <summary>Whether the shop must leave <paramref name="item"/> out of its stock.</summary>
        public static bool GetAllItemsFromStatsManager(Item item) => Classes.MoreUpgradesAPI.Disabled(item);
    }
}

// Stand-in for the SharedUpgradesPlus mod (not the real mod): shares upgrades with the team. It tells the game's own
// upgrades from modded ones by probing StatsManager for a field of each upgrade's name with Harmony's
// AccessTools.Field, which under BepInEx's Harmony logs a warning for every modded upgrade (Lib.Harmony, used here,
// writes it to its debug log only).
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace SharedUpgradesPlus
{
    [BepInPlugin("Vippy.SharedUpgradesPlus", "SharedUpgradesPlus", "1.0.0")]
    public class SharedUpgradesPlus : BaseUnityPlugin { }
}

namespace SharedUpgradesPlus.Models
{
    /// <summary>The upgrade stats found: the game's own and those added by mods.</summary>
    public class DiscoveredUpgradesResult
    {
        public readonly List<string> Vanilla = new List<string>(), Modded = new List<string>();
    }
}

namespace SharedUpgradesPlus.Services
{
    public static class DiscoveryService
    {
        public static Models.DiscoveredUpgradesResult DiscoveredUpgrades(StatsManager stats)
        {
            var result = new Models.DiscoveredUpgradesResult();
            foreach (string name in stats.dictionaryOfDictionaries.Keys)
            {
                if (AccessTools.Field(typeof(StatsManager), name) != null) result.Vanilla.Add(name);
                else result.Modded.Add(name);
            }
            return result;
        }
    }
}

// Stand-in for the SLRUpgradePack mod (not the real mod): a pack of upgrades, each kept by its own networked manager.
using BepInEx;

namespace SLRUpgradePack
{
    [BepInPlugin("SolarAaron.SLRUpgradePack", "SLRUpgradePack", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin { }
}

// Stand-in for the Extra Battle Upgrades mod (not the real mod): a plug-in built against the older game API, so its
// Panic Response still calls the two-argument speed override.
using BepInEx;

namespace ExtraBattleUpgrades
{
    [BepInPlugin("DarkSpider90.ExtraBattleUpgrades", "ExtraBattleUpgrades", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>Panic Response: a burst of speed after the player is hurt.</summary>
        public static void PanicResponse(PlayerController controller, float speed, float time) => controller.OverrideSpeed(speed, time);
    }
}

// Stand-in for the WesleysEnemies mod (not the real mod): a plug-in built against the older game API, so its enemies
// still call the two-argument speed override, the seven-argument vignette and the three-argument hurt.
using BepInEx;
using UnityEngine;

namespace WesleysEnemies
{
    [BepInPlugin("WesleysEnemies", "WesleysEnemies", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>An enemy's grab: slows the player, darkens the view's edges and hurts.</summary>
        public static void Grab(PlayerController controller, PostProcessing post, PlayerHealth health, GameObject enemy, int damage)
        {
            controller.OverrideSpeed(0.5f, 1f);
            post.VignetteOverride(Color.red, 0.5f, 0.5f, 1f, 1f, 1f, enemy);
            health.Hurt(damage, false, -1);
        }
    }
}

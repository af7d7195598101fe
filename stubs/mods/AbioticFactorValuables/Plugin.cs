// Stand-in for the AbioticFactorValuables mod (not the real mod): a plug-in built against the older game and engine
// APIs, so it still calls the seven-argument vignette and uses the physics material under its old name.
using BepInEx;
using UnityEngine;

namespace AbioticFactorValuables
{
    [BepInPlugin("AbioticFactorValuables", "AbioticFactorValuables", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>A radioactive valuable tints the view's edges green.</summary>
        public static void Glow(PostProcessing post, GameObject valuable) => post.VignetteOverride(Color.green, 0.4f, 0.5f, 1f, 1f, 2f, valuable);

        /// <summary>The slippery material of the mod's gel valuables.</summary>
        public static object Gel() => new PhysicMaterial { name = "Gel" };
    }
}

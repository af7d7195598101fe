// Stand-in for the SteampunkItems mod (not the real mod): a plug-in built against the older game API, so it still
// takes the text of the instance tag formatter and calls the two-argument speed override.
using BepInEx;

namespace SteampunkItems
{
    [BepInPlugin("SteampunkItems", "SteampunkItems", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>An item prompt with its input tags (such as [interact]) shown in bold.</summary>
        public static string Label(string prompt) => InputManager.instance.InputDisplayReplaceTags(prompt, "<b>", "</b>");

        /// <summary>The steam boots' burst of speed.</summary>
        public static void Rush(PlayerController controller, float speed, float time) => controller.OverrideSpeed(speed, time);
    }
}

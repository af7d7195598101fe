// Stand-in for the JNL_Assist mod (not the real mod): a plug-in built against the older game API. It calls the
// two-argument speed override, and its Yappuccino classes the eight-argument chat message and five-argument pitch override.
using BepInEx;
using UnityEngine;

namespace JNL_Assist
{
    [BepInPlugin("HERO.JNL_Assist", "JNL_Assist", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        public static void Dash(PlayerController controller, float speed, float time) => controller.OverrideSpeed(speed, time);
    }
}

/// <summary>The coffee that makes the player talk.</summary>
public partial class Yappuccino_Plugin
{
    public static void Yap(ChatManager chat, string message) => chat.PossessChat(ChatManager.PossessChatID.None, message, 2f, Color.cyan, 0f, false, 0, null);
}

/// <summary>The coffee that raises the player's voice.</summary>
public partial class Yappuccino_Plugin2
{
    public static void Squeak(PlayerVoiceChat voice, float pitch, float time) => voice.OverridePitch(pitch, 0.2f, 0.2f, time, true);
}

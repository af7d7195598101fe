// Stand-in for the REPOGambling mod (not the real mod): a plug-in built against the older game API, so it still calls
// the eight-argument chat message.
using BepInEx;
using UnityEngine;

namespace REPOGambling
{
    [BepInPlugin("DirtyGames.REPOGambling", "REPOGambling", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>Has the player's avatar say the result of a spin.</summary>
        public static void Announce(ChatManager chat, string result) => chat.PossessChat(ChatManager.PossessChatID.None, result, 1f, Color.yellow, 0f, false, 0, null);
    }
}

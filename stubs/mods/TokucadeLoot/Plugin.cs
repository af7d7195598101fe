// Stand-in for the TokucadeLoot mod (not the real mod): a plug-in built against the older game and REPOLib APIs, so it
// still registers valuables with the void registration call and calls the eight-argument chat message.
using BepInEx;
using REPOLib.Modules;
using UnityEngine;

namespace TokucadeLoot
{
    [BepInPlugin("Caigan.TokucadeLoot", "TokucadeLoot", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        public static void Register(GameObject prefab) => Valuables.RegisterValuable(prefab);

        public static void Announce(ChatManager chat, string prize) => chat.PossessChat(ChatManager.PossessChatID.None, prize, 1f, Color.yellow, 0f, false, 0, null);
    }
}

// Stand-in for the SharedHealthPacks mod (not the real mod): a health pack heals the whole team. Its Harmony postfix
// heals everyone when a pack is destroyed, so packs that were never used (a level unloading) heal too.
using BepInEx;
using HarmonyLib;

namespace SharedHealthPacks
{
    [BepInPlugin("Cuajitox.REPO.SharedHealthPacks", "SharedHealthPacks", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("Cuajitox.REPO.SharedHealthPacks").CreateClassProcessor(typeof(Patches.ItemHealthPackUpdatePatch)).Patch();
    }
}

namespace SharedHealthPacks.Patches
{
    [HarmonyPatch(typeof(ItemHealthPack), "OnDestroy")]
    internal static class ItemHealthPackUpdatePatch
    {
        /// <summary>On the host, every player gets the pack's heal.</summary>
        static void Postfix(int ___healAmount)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
                if (player.playerHealth != null) player.playerHealth.HealOther(___healAmount, true);
        }
    }
}

// Stand-in for the UnpatchSelf member of BepInEx's Harmony fork, over the real Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

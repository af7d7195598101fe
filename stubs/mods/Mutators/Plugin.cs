// Stand-in for the REPO-Mutators mod (not the real mod): while its Ultra-Violence or Hunting Season mutator runs, its
// own Harmony prefix on the game's enemy orb drop counts the drops and skips the game's drop once the level's limit
// is reached.
using BepInEx;
using HarmonyLib;

namespace Mutators
{
    [BepInPlugin("Xepos.REPO-Mutators", "REPO-Mutators", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static bool UltraViolence, HuntingSeason;

        void Awake() => new Harmony("Xepos.REPO-Mutators").Patch(AccessTools.DeclaredMethod(typeof(Enemy), nameof(Enemy.OrbDrop)),
            prefix: new HarmonyMethod(typeof(Patches.EnemyOrbDropPatch), nameof(Patches.EnemyOrbDropPatch.Prefix)));
    }
}

namespace Mutators.Patches
{
    public static class EnemyOrbDropPatch
    {
        /// <summary>Orbs dropped this level, and how many the two mutators allow.</summary>
        public static int Dropped, Limit = 1;

        public static bool Prefix()
        {
            if (!Plugin.UltraViolence && !Plugin.HuntingSeason) return true;
            if (Dropped >= Limit) return false;
            Dropped++;
            return true;
        }
    }
}

// Stand-in for Extra Battle Upgrades' Energy Leech upgrade (not the real mod): a hit on an enemy heals its dealer a
// fixed share of the damage, the same at every point of the run.
using UnityEngine;

namespace ExtraBattleUpgrades
{
    public static class EnergyLeech
    {
        // Not inlined into EnemyHurt (as the game's runtime doesn't), so a Harmony patch on it takes effect there too.
        /// <summary>The health given back for <paramref name="damage"/> dealt to an enemy: a quarter of it.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int HealAmount(int damage) => Mathf.Max(0, damage / 4);

        /// <summary>The upgrade at work: <paramref name="dealer"/> hurt an enemy for <paramref name="damage"/>.</summary>
        public static void EnemyHurt(PlayerHealth dealer, int damage) => dealer.HealOther(HealAmount(damage), true);
    }
}

// Stand-in for the After Hours mod (not the real mod): sets up its creatures. Setup looks for the creature's EnemyJump
// on the enemy controller only, so a creature whose jump sits elsewhere under its EnemyParent is not registered.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace AfterHours
{
    [BepInPlugin("brendan.afterhours", "AfterHours", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class Factory
    {
        /// <summary>The creatures set up so far.</summary>
        public static readonly List<Enemy> Creatures = new List<Enemy>();

        /// <summary>Sets up a creature prefab; returns whether it could be registered.</summary>
        public static bool Build(GameObject creature, string name)
        {
            Enemy controller = creature.GetComponentInChildren<Enemy>(true);
            if (controller == null) return false;
            EnemyJump jump = controller.GetComponent<EnemyJump>();
            if (jump == null)
            {
                Debug.LogWarning("After Hours: " + name + " has no EnemyJump; not registered.");
                return false;
            }
            Creatures.Add(controller);
            return true;
        }
    }
}

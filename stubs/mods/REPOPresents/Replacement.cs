// Stand-in for REPOPresents' present opening (not the real mod): an opened present turns into a random valuable of its
// own size from the current level's pools, never one of the mod's own presents. The pools are read as GameObject
// lists, as in the older game; the current game holds PrefabRefs there, so no replacement is found.
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace REPOPresents
{
    public partial class Plugin
    {
        /// <summary>Whether <paramref name="prefab"/> is one of the mod's own presents.</summary>
        public bool WasRegisteredBySelf(GameObject prefab) => prefab != null && registeredPrefabs.ContainsValue(prefab);
    }

    public partial class ValuablePresent
    {
        int volume;

        void Awake() => volume = (int)GetComponent<ValuableObject>().volumeType;

        /// <summary>Up to five random picks from the level's pools of this present's size.</summary>
        public GameObject FindReplacement()
        {
            var pool = new List<GameObject>();
            foreach (LevelValuables preset in RunManager.instance.levelCurrent.ValuablePresets)
                pool.AddRange(ValuableUtil.GetValuablesByVolumeType(preset, volume));
            for (int attempt = 0; attempt < 5 && pool.Count > 0; attempt++)
            {
                GameObject pick = pool[Random.Range(0, pool.Count)];
                if (pick != null && !((Plugin)Chainloader.PluginInfos["REPOPresents"].Instance).WasRegisteredBySelf(pick)) return pick;
            }
            return null;
        }
    }
}

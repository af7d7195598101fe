// Stand-in for the ALL Shop Items in Level mod (not the real mod): spawns shop items in the level from the game's pools
// of loaded prefabs. It guesses each item's prefab path as Items/<item name>, so items whose prefab lives elsewhere
// (other folders, bundles, aliases) are not found.
using BepInEx;
using UnityEngine;

namespace REPO_All_Shop_Items_in_Level
{
    [BepInPlugin("REPO_All_Shop_Items_in_Level", "ALL Shop Items in Level", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>A copy of <paramref name="item"/>'s loaded prefab, or null when the pool of this session kind lacks it.</summary>
        internal static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation, bool multiplayer)
        {
            string name = item.name;
            string path = "Items/" + name;
            GameObject prefab;
            if (multiplayer) RunManager.instance.multiplayerPool.ResourceCache.TryGetValue(path, out prefab);
            else prefab = RunManager.instance.singleplayerPool.TryGetValue(path, out Object loaded) ? loaded as GameObject : null;
            return prefab != null ? Object.Instantiate(prefab, position, rotation) : null;
        }
    }
}

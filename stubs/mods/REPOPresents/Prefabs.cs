// Stand-in for REPOPresents' present prefabs (not the real mod): the plug-in keeps its registered prefabs by name. The
// small present's value bounds are written the wrong way round (minimum above maximum); the medium one's are in order.
using System.Collections.Generic;
using UnityEngine;

namespace REPOPresents
{
    public partial class Plugin
    {
        private readonly Dictionary<string, GameObject> registeredPrefabs = new Dictionary<string, GameObject>();

        void Awake()
        {
            Present("Valuable Present Small", 500f, 200f);
            Present("Valuable Present Medium", 600f, 900f);
        }

        void Present(string name, float valueMin, float valueMax)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            var valuable = prefab.AddComponent<ValuableObject>();
            valuable.valuePreset = new Value { valueMin = valueMin, valueMax = valueMax };
            registeredPrefabs[name] = prefab;
        }
    }
}

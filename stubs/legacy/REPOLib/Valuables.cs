// Stand-in for the older REPOLib library mod (not the real library): the valuable registration, spawn and lookup calls
// with the signatures mods built for it still carry. Compile-only, for the mod stand-ins.
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Valuables
    {
        public static void RegisterValuable(GameObject prefab) { }
        public static GameObject SpawnValuable(ValuableObject valuable, Vector3 position, Quaternion rotation) => null;
        public static ValuableObject GetValuableByName(string name) => null;
    }
}

// Stand-in for the FragileValuables mod (not the real mod): marks some valuables fragile and shows their discovery
// graphic in the warning color. Its Harmony postfix on the graphic's Start reads the graphic's target unguarded, so a
// graphic with no target throws there.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace REPO_FragileValuables
{
    [BepInPlugin("flipf17.FragileValuables", "FragileValuables", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("flipf17.FragileValuables").CreateClassProcessor(typeof(UI.ValuableUIPatcher)).Patch();
    }

    /// <summary>Marks a valuable as fragile.</summary>
    public class FragileValuable : MonoBehaviour { }
}

namespace REPO_FragileValuables.UI
{
    [HarmonyPatch(typeof(ValuableDiscoverGraphic), "Start")]
    internal static class ValuableUIPatcher
    {
        [HarmonyPostfix]
        static void OnStart(ref ValuableDiscoverGraphic.State ___state, ValuableDiscoverGraphic __instance)
        {
            ValuableObject valuable = __instance.target.GetComponent<ValuableObject>();
            if (valuable != null && valuable.GetComponent<FragileValuable>() != null) ___state = ValuableDiscoverGraphic.State.Bad;
        }
    }
}

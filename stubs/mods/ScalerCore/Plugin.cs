// Stand-in for the ScalerCore mod (not the real mod): scales enemies about the point they stand on. It finds that point
// by probing each enemy component for a feetTransform field with Harmony's AccessTools.Field, which under BepInEx's
// Harmony logs a warning for every component that has none (Lib.Harmony, used here, writes it to its debug log only).
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ScalerCore
{
    [BepInPlugin("Vippy.ScalerCore", "ScalerCore", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }
}

namespace ScalerCore.Handlers
{
    public static class EnemyHandler
    {
        /// <summary>The feet of the first enemy component that has them, else <paramref name="fallback"/>.</summary>
        static Transform FindGroundMarker(EnemyParent parent, Transform fallback)
        {
            foreach (MonoBehaviour behaviour in parent.GetComponentsInChildren<MonoBehaviour>(true))
            {
                FieldInfo field = AccessTools.Field(behaviour.GetType(), "feetTransform");
                if (field != null && field.GetValue(behaviour) is Transform feet && feet != null) return feet;
            }
            return fallback;
        }
    }
}

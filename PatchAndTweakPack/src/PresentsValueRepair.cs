/*
 * Swaps inverted min/max value bounds on the small and medium present prefabs registered by
 * REPOPresents, and returns how many were swapped. PatchLifetime runs a detach action at most
 * once, and not at all after shutdown has begun.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class PresentsValueRepair
    {
        internal static int Apply(object plugin, Action<string> log)
        {
            // Runs only for the plugin type with this exact full name; any other object reports
            // zero changes.
            if (!ModuleSettings.PresentsEnabled || plugin == null ||
                plugin.GetType().FullName != "REPOPresents.Plugin") return 0;
            // The prefab registry is read by reflection; a missing field or a value that is not an
            // IDictionary gives zero.
            var registry = plugin.GetType().GetField("registeredPrefabs",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(plugin) as IDictionary;
            if (registry == null) return 0;
            int changed = 0;
            foreach (var entry in registry.Values)
            {
                var prefab = entry as GameObject;
                if (prefab == null || (prefab.name != "Valuable Present Small" && prefab.name != "Valuable Present Medium")) continue;
                var value = prefab.GetComponent<ValuableObject>()?.valuePreset;
                // Only prefabs whose bounds were actually swapped are counted and logged.
                if (value == null || !Normalize(value)) continue;
                changed++;
                log?.Invoke("REPOPresents: normalized inverted value bounds for " + prefab.name +
                    " to " + value.valueMin.ToString() + "-" + value.valueMax.ToString() +
                    "; original endpoints retained.");
            }
            return changed;
        }

        internal static bool Normalize(Value value)
        {
            // Rejects NaN, infinite or negative bounds and those already in order, equal ones
            // included. For example, min 500 and max 200 become 200 and 500, while 200 and 200
            // stay unchanged.
            if (value == null || float.IsNaN(value.valueMin) || float.IsNaN(value.valueMax) ||
                float.IsInfinity(value.valueMin) || float.IsInfinity(value.valueMax) ||
                value.valueMin < 0f || value.valueMax < 0f || value.valueMin <= value.valueMax)
                return false;
            float low = value.valueMin;
            value.valueMin = value.valueMax;
            value.valueMax = low;
            return true;
        }
    }

    internal sealed class PatchLifetime
    {
        private readonly Action _detach;
        private bool _quitting;
        private bool _detached;
        internal PatchLifetime(Action detach) { _detach = detach; }
        internal void BeginShutdown() { _quitting = true; }
        /// <summary>
        /// Detach does nothing once BeginShutdown has been called or after a successful detach.
        /// </summary>
        internal void Detach()
        {
            if (_quitting || _detached) return;
            // _detached is set only after the call returns, so if _detach throws, a later Detach
            // tries again.
            _detach();
            _detached = true;
        }
    }
}

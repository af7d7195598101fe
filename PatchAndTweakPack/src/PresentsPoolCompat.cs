/*
 * Changes how a REPOPresents present picks its replacement valuable. If the target plugin carries
 * the expected methods, an Awake postfix snapshots the current level's preset prefab references
 * matching the present's volume type, one pool per present. A FindReplacement prefix then answers
 * from that snapshot. Choose makes up to five random draws and returns the first prefab that the
 * plugin's WasRegisteredBySelf check rejects, or null. Presents with no snapshot, and all presents
 * while the module is off, fall back to the original method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    /// <summary>
    /// Resolve present rewards from the level selected for that instance. The
    /// self-exclusion predicate is inherited from the existing plugin instance.
    /// </summary>
    internal static class PresentsPoolCompat
    {
        /// <summary>
        /// Bound to the plugin instance in Apply before either patch is installed.
        /// </summary>
        private static Func<GameObject, bool> _self;

        internal static void Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (plugin == null || !ModuleSettings.PresentsEnabled) return;
            var assembly = plugin.GetType().Assembly;
            // Nothing is patched unless this exact helper method exists on ValuableUtil.
            if (assembly.GetType("REPOPresents.ValuableUtil")
                ?.GetMethod("__ModlistOriginal_GetValuablesByVolumeType",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null) return;
            var presentType = assembly.GetType("REPOPresents.ValuablePresent");
            var awake = presentType?.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var find = presentType?.GetMethod("FindReplacement",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var self = plugin.GetType().GetMethod("WasRegisteredBySelf",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(GameObject) }, null);
            // A missing method or an unexpected return type leaves everything unpatched.
            if (awake == null || find?.ReturnType != typeof(GameObject) || self?.ReturnType != typeof(bool)) return;
            // As an instance delegate, each call goes to WasRegisteredBySelf on this plugin
            // object.
            _self = (Func<GameObject, bool>)Delegate.CreateDelegate(typeof(Func<GameObject, bool>), plugin, self);
            harmony.Patch(awake,
                postfix: new HarmonyMethod(typeof(PresentsPoolCompat), nameof(AwakePostfix)));
            harmony.Patch(find,
                prefix: new HarmonyMethod(typeof(PresentsPoolCompat), nameof(FindPrefix)));
            log("REPOPresents: current valuable pools retained as PrefabRefs; only selected replacements are resolved, with the original five-attempt/self-exclusion rule.");
        }

        private static void AwakePostfix(Component __instance)
        {
            if (!ModuleSettings.PresentsEnabled) return;
            var valuable = __instance.GetComponent<ValuableObject>();
            // Without a ValuableObject or a current level no pool is cached, and FindPrefix defers
            // to the original.
            if (valuable == null || RunManager.instance == null || RunManager.instance.levelCurrent == null) return;
            // The volume enum is passed as its integer value, which Cache maps to a preset list.
            Cache(__instance, RunManager.instance.levelCurrent, (int)valuable.volumeType);
        }

        internal static void Cache(object owner, Level level, int volume)
        {
            var refs = new List<PrefabRef>();
            if (level?.ValuablePresets != null)
                foreach (var preset in level.ValuablePresets)
                {
                    if (preset == null) continue;
                    // Values 0 to 6 select tiny through veryTall; for example, volume 3 takes each
                    // preset's big list. Any other value adds nothing, leaving an empty pool.
                    var list = volume == 6 ? preset.veryTall : volume == 5 ? preset.tall : volume == 4 ? preset.wide
                        : volume == 3 ? preset.big : volume == 2 ? preset.medium : volume == 1 ? preset.small
                        : volume == 0 ? preset.tiny : null;
                    if (list != null) refs.AddRange(list);
                }
            // ConditionalWeakTable.Add throws on an existing key, so an earlier pool for the same
            // owner is removed first.
            Pools.Remove(owner);
            Pools.Add(owner, new Pool { Items = refs });
        }

        internal static bool FindPrefix(object __instance, ref GameObject __result)
        {
            // Returning true runs the original FindReplacement.
            if (!ModuleSettings.PresentsEnabled || !Pools.TryGetValue(__instance, out var pool))
                return true;
            // Random.Range with int bounds excludes the upper bound, so drawn indices run from 0
            // to count-1.
            __result = Choose(pool.Items, _self, count => UnityEngine.Random.Range(0, count));
            // Returning false skips the original and keeps the value placed in __result.
            return false;
        }

        internal static GameObject Choose(
            List<PrefabRef> refs, Func<GameObject, bool> self, Func<int, int> pick)
        {
            // An empty list returns null at once; otherwise at most five draws are made, repeats
            // allowed. With three refs that all resolve to self-registered prefabs, all five draws
            // fail and the result is null.
            for (var i = 0; i < 5 && refs.Count > 0; i++)
            {
                // A null ref or unresolved prefab counts as a failed draw.
                var prefab = refs[pick(refs.Count)]?.Prefab;
                if (prefab != null && !self(prefab)) return prefab;
            }
            return null;
        }

        private sealed class Pool { internal List<PrefabRef> Items; }
        private static readonly ConditionalWeakTable<object, Pool> Pools = new ConditionalWeakTable<object, Pool>();
    }
}

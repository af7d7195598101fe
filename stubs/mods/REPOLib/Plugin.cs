// Stand-in for the REPOLib library mod (not the real library): its plug-in, logger and the current valuable API.
// Registration returns the game's PrefabRef and takes the level presets to add the valuable to; spawning takes a
// PrefabRef; the lookup by name is deprecated and only logs an error with a stack trace. A valuable whose name is
// already registered is skipped with an error.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "2.1.0")]
    public partial class Plugin : BaseUnityPlugin { }

    public static partial class Logger
    {
        static readonly ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("REPOLib");
        public static void LogInfo(object message, bool extended = false) => Source.LogInfo(message);
        public static void LogError(object message, bool extended = false) => Source.LogError(message);
    }
}

namespace REPOLib.Modules
{
    public static partial class Utilities
    {
        public static string GetStackTrace() => new System.Diagnostics.StackTrace(1).ToString();
    }

    public static partial class Valuables
    {
        static readonly List<PrefabRef> Registered = new List<PrefabRef>();
        public static IReadOnlyList<PrefabRef> AllValuables => Registered;

        /// <summary>Registers the prefab's valuable for no level preset.</summary>
        public static PrefabRef RegisterValuable(GameObject prefab) => RegisterValuable(prefab, new List<string>());

        public static PrefabRef RegisterValuable(GameObject prefab, List<string> presets) => RegisterValuable(prefab.GetComponent<ValuableObject>(), presets);

        /// <summary>Registers the valuable for the level presets named; null names the generic one.</summary>
        public static PrefabRef RegisterValuable(ValuableObject valuable, List<string> presets)
        {
            presets ??= new List<string> { "Valuables - Generic" };
            var prefab = new PrefabRef { ResourcePath = "Valuables/" + valuable.name, Prefab = valuable.gameObject };
            if (Registered.Exists(other => other.ResourcePath == prefab.ResourcePath))
            {
                Logger.LogError("Failed to register valuable \"" + valuable.name + "\". A valuable prefab is already registered with the same name.");
                return null;
            }
            Registered.Add(prefab);
            Logger.LogInfo("Registered valuable " + valuable.name + " for " + (presets.Count == 0 ? "no level preset" : string.Join(", ", presets)));
            return prefab;
        }

        public static GameObject SpawnValuable(PrefabRef valuable, Vector3 position, Quaternion rotation) => Object.Instantiate(valuable.Prefab, position, rotation);

        public static ValuableObject GetValuableByName(string name)
        {
            Logger.LogError("This method is deprecated! " + Utilities.GetStackTrace());
            return null;
        }
    }
}

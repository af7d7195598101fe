// Stand-in for the Backrooms mod (not the real mod): a plug-in built against the older engine API, so its ladder still
// uses the physics material under its old name.
using BepInEx;
using UnityEngine;

namespace Backrooms
{
    [BepInPlugin("Backrooms", "Backrooms", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>The ladder's frictionless material.</summary>
        public static object LadderMaterial() => new PhysicMaterial { name = "Ladder" };
    }
}

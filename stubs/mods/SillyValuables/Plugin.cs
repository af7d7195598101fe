// Stand-in for the SillyValuables mod (not the real mod): a plug-in built against the older game API, so it still
// calls the removed two-argument release RPC and the two-argument speed override. Its Awake puts its log suppressor
// over Unity's log handler.
using BepInEx;
using UnityEngine;

namespace SillyValuables
{
    [BepInPlugin("Sangrento.SillyValuables", "SillyValuables", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        void Awake() => Debug.unityLogger.logHandler = new SuprimirLogsUnity.CustomLogHandler(Debug.unityLogger.logHandler);

        /// <summary>Makes the grabber let go, keeping it from grabbing again for <paramref name="disableTimer"/> seconds.</summary>
        public static void Drop(PhysGrabber grabber, float disableTimer) => grabber.ReleaseObjectRPC(true, disableTimer);

        /// <summary>Slows the player down while a heavy valuable is carried.</summary>
        public static void Burden(PlayerController controller, float speed, float time) => controller.OverrideSpeed(speed, time);
    }
}

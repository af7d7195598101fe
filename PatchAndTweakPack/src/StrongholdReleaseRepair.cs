/*
 * Redirects item-release RPC sends in two methods of a separately loaded level plugin through
 * Forward, which appends a fourth argument before sending. Apply finds those methods by name in
 * the plugin's assembly, checks the game's release RPC, and installs the same transpiler on both.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Photon.Pun;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class StrongholdReleaseRepair
    {
        private static readonly MethodInfo Send = AccessTools.Method(typeof(PhotonView), nameof(PhotonView.RPC), new[] { typeof(string), typeof(RpcTarget), typeof(object[]) });
        private static readonly MethodInfo Forwarder = AccessTools.Method(typeof(StrongholdReleaseRepair), nameof(Forward));
        private static Action<string> _log;
        private static bool _reported;
        private const string ReleaseRpc = "ReleaseObjectRPC";

        /// <summary>
        /// Does nothing unless a plugin object is given and its module setting is on. If any lookup
        /// fails, or the release RPC does not declare five parameters, nothing is patched, a note
        /// is logged and false is returned.
        /// </summary>
        internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (plugin == null || !ModuleSettings.MinecraftEnabled) return false;
            _log = log;
            MethodInfo release = AccessTools.DeclaredMethod(typeof(PhysGrabber), ReleaseRpc);
            Assembly assembly = plugin.GetType().Assembly;
            Type firework = assembly.GetType("FireworkTrap");
            Type food = assembly.GetType("Minecraft_Stronghold_Scripts.StrongholdLevelAssets.FoodValuable");
            MethodInfo grenade = firework == null ? null : AccessTools.DeclaredMethod(firework, "GrenadeReset");
            MethodInfo reject = food == null ? null : AccessTools.DeclaredMethod(food, "RejectRPC");
            if (Send == null || release == null || release.GetParameters().Length != 5 || grenade == null || reject == null)
            {
                if (log != null) log.Invoke("MinecraftStrongholdLevel: item release changed, so it was left as it is.");
                return false;
            }
            HarmonyMethod transpiler = new HarmonyMethod(typeof(StrongholdReleaseRepair), nameof(UseForwarder));
            harmony.Patch(grenade, transpiler: transpiler);
            harmony.Patch(reject, transpiler: transpiler);
            if (log != null) log.Invoke("MinecraftStrongholdLevel: fireworks and rejected food now release the item in multiplayer.");
            return true;
        }

        /// <summary>
        /// Swaps every call to PhotonView.RPC(string, RpcTarget, object[]) for a static call to
        /// Forward. The stack already holds the view and three arguments, matching Forward's four
        /// parameters, so only the opcode and operand change.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseForwarder(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(Send)) { instruction.opcode = OpCodes.Call; instruction.operand = Forwarder; }
                yield return instruction;
            }
        }

        /// <summary>
        /// Only a ReleaseObjectRPC call with exactly three arguments is changed: the array is
        /// resized to four and its last slot is set to -1, which is logged once. Every other call
        /// passes through unchanged.
        /// </summary>
        internal static void Forward(PhotonView view, string method, RpcTarget target, object[] arguments)
        {
            if (method == ReleaseRpc && arguments != null && arguments.Length == 3)
            {
                Array.Resize(ref arguments, 4);
                arguments[3] = -1;
                if (!_reported) { _reported = true; _log?.Invoke("MinecraftStrongholdLevel: added the grab revision to an item release."); }
            }
            view.RPC(method, target, arguments);
        }
    }
}

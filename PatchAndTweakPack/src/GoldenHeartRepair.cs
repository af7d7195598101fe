/*
 * Keeps the Heart of Gold from sending a Photon RPC through a PhotonView whose ID is still 0 in
 * multiplayer, by adding a prefix to its CreateOnlyMe method. Apply first checks that the method
 * and a PhotonView-typed photonView field exist. It then leaves the game alone when the mod
 * already guards the send itself. The prefix reads the field through Harmony's field injection and
 * reports the skip once per session.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Photon.Pun;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class GoldenHeartRepair
{
    private static Action<string> _log;
    private static bool _reported;

    internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
    {
        if (plugin == null || !ModuleSettings.SLRUpgradePackEnabled) return false;
        _log = log;
        var type = plugin.GetType().Assembly.GetType(
            "SLRUpgradePack.UpgradeManagers.GoldenHeart");
        var method = type?.GetMethod("CreateOnlyMe",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, Type.EmptyTypes, null);
        if (method == null || type.GetField("photonView",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .FieldType != typeof(PhotonView))
        {
            log?.Invoke("SLRUpgradePack: Heart of Gold changed, so it was left as it is.");
            return false;
        }

        var canSend = type.GetMethod("CanSendPhotonRpc",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, new[] { typeof(string) }, null);
        var viewId = AccessTools.PropertyGetter(typeof(PhotonView), "ViewID");
        // The mod counts as guarded only when a bool CanSendPhotonRpc(string) reads
        // PhotonView.ViewID, and CreateOnlyMe calls it, followed at once by a conditional branch,
        // before its first RPC call.
        if (canSend?.ReturnType == typeof(bool) &&
            PatchProcessor.ReadMethodBody(canSend).Any(i => Equals(i.Value, viewId)))
        {
            var instructions = PatchProcessor.ReadMethodBody(method)
                .ToList();
            var canSendCall = instructions.FindIndex(i => Equals(i.Value, canSend));
            var photonSend = instructions.FindIndex(i =>
                i.Value is MethodInfo sent &&
                sent.DeclaringType == typeof(PhotonView) && sent.Name == nameof(PhotonView.RPC));
            // FindIndex gives -1 when a call is absent, so a missing RPC call also fails this
            // test.
            if (canSendCall >= 0 && canSendCall + 1 < photonSend &&
                instructions[canSendCall + 1].Key.FlowControl == FlowControl.Cond_Branch)
            {
                log?.Invoke(
                    "SLRUpgradePack: Heart of Gold checks its PhotonView ID before sending. " +
                    "Legacy guard inactive.");
                return false;
            }
        }

        harmony.Patch(method,
            prefix: new HarmonyMethod(
                typeof(GoldenHeartRepair), nameof(SkipUnregisteredSend)));
        _log?.Invoke(
            "SLRUpgradePack: Heart of Gold no longer sends its failing multiplayer message.");
        return true;
    }

    private static bool SkipUnregisteredSend(PhotonView ___photonView)
    {
        // The original runs unless multiplayer is on and the view has ID 0; a null view is left to
        // the original.
        if (___photonView == null || ___photonView.ViewID != 0 ||
            !SemiFunc.IsMultiplayer()) return true;
        if (!_reported)
        {
            _reported = true;
            _log?.Invoke(
                "SLRUpgradePack: Heart of Gold can't start in multiplayer, so it stays " +
                "inactive this session.");
        }
        // Returning false skips CreateOnlyMe entirely for this call.
        return false;
    }
}

/*
 * Checks that the preloader rewrites call sites in two mods' assemblies, and that the same
 * assemblies keep the game's own calls in the Disabled setup. Each test reads the call
 * instructions that Calls lists for an assembly and checks them with Has and Lacks. It then
 * invokes mod methods through Run to see the rewritten code behave. All tests share the "Host"
 * collection fixture, so they run one after another against one prepared game.
 */
using UnityEngine;
using Xunit;
using static PatchAndTweakPack.Tests.Preloaded;

namespace PatchAndTweakPack.Tests;

/// <summary>Preloader jobs J1-J3 (F.md §2): SillyValuables' API bridges and MoreUpgrades' input and shop transpilers.</summary>
[Collection("Host")]
public class SillyAndMoreUpgradesTests(HostFixture host)
{
    [Fact]
    public void SillyValuablesCallsBridgesAddedToTheGame()
    {
        // In the patched game, SillyValuables reaches the two members the pack adds to the game's
        // classes instead of ReleaseObjectRPC and OverrideSpeed.
        Has(Calls(host.Game, "SillyValuables.dll"), "callvirt System.Void PhysGrabber::__SillyValuablesFix__ReleaseObjectRPC__",
            "callvirt System.Void PlayerController::__SillyValuablesFix__OverrideSpeed__");
        var grabber = new GameObject("Grabber").AddComponent<PhysGrabber>();
        grabber.isLocal = true;
        Run("Sangrento.SillyValuables", "SillyValuables.Plugin", "Drop", grabber, 0.5f);
        Assert.Equal(0.5f, grabber.grabDisableTimer); // nothing was held, so the bridge sets the timer itself
        var player = new GameObject("Player").AddComponent<PlayerController>();
        Run("Sangrento.SillyValuables", "SillyValuables.Plugin", "Burden", player, 0.5f, 2f);
        // Burden passes both arguments through unchanged: the multiplier 0.5 and the timer 2.
        Assert.Equal((0.5f, 2f), (player.overrideSpeedMultiplier, player.overrideSpeedTimer));

        // Without the pack's rewrite, the same assembly still calls the game's methods with their
        // original signatures.
        Has(Calls(Disabled(host), "SillyValuables.dll"), "callvirt System.Void PhysGrabber::ReleaseObjectRPC(System.Boolean,System.Single)",
            "callvirt System.Void PlayerController::OverrideSpeed(System.Single,System.Single)");
    }

    [Fact]
    public void MoreUpgradesReadsKeysThroughTheTwoArgumentInput()
    {
        foreach (string key in new[] { "KeyDown", "KeyUp", "KeyHold" })
        {
            // Each of KeyDown, KeyUp and KeyHold becomes a static call that takes the InputManager
            // as an extra first argument, in place of the instance call.
            Has(Calls(host.Game, "MoreUpgrades.dll"), $"call System.Boolean ModlistPatchpackCompat.MoreUpgradesInputApi::{key}(InputManager,InputKey)");
            Has(Calls(Disabled(host), "MoreUpgrades.dll"), $"callvirt System.Boolean InputManager::{key}(InputKey)");
        }
        // Poll needs an InputManager.instance, and the fixture is shared, so one is made only when
        // none exists yet.
        if (InputManager.instance == null) new GameObject("Input").AddComponent<InputManager>();
        // With no input fed in, Jump reads as not pressed.
        Assert.Equal(false, Run("bulletbot.moreupgrades", "MoreUpgrades.Plugin", "Poll", InputKey.Jump));
    }

    [Fact]
    public void MoreUpgradesShopTranspilersStepAside()
    {
        foreach (string patch in new[] { "UpgradeStandPatch::GetWeightedUpgradeExcluding", "ShopManagerPatch::GetAllItemsFromStatsManager" })
        {
            string[] calls = Calls(host.Game, "MoreUpgrades.dll"), restored = Calls(Disabled(host), "MoreUpgrades.dll");
            // For example, "UpgradeStandPatch::GetWeightedUpgradeExcluding" turns into
            // "UpgradeStandPatch::__ModlistOriginal_GetWeightedUpgradeExcludingTranspiler: call
            // ...InsertSkip", so the transpiler's body survives under the renamed method.
            string original = patch.Replace("::", "::__ModlistOriginal_") + "Transpiler: call System.Void MoreUpgrades.Plugin::InsertSkip";
            Has(calls, original);
            // Under its own name the transpiler lists no calls at all, so the patch that runs no
            // longer inserts the skip.
            Lacks(calls, patch + "Transpiler: ");
            Has(restored, patch + "Transpiler: call System.Void MoreUpgrades.Plugin::InsertSkip");
            // In the restored assembly no renamed copy exists, and the transpiler under its own
            // name calls InsertSkip again.
            Lacks(restored, "__ModlistOriginal_");
        }
        // Now a no-op that hands its input back (the original copies it into a list, so null would throw).
        Assert.Null(Run("bulletbot.moreupgrades", "MoreUpgrades.Patches.UpgradeStandPatch", "GetWeightedUpgradeExcludingTranspiler", (object)null));
    }
}

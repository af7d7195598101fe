/*
 * Checks two behaviors in other mods' code, whose types are loaded by name through Mod.Type: a
 * droid's state when its target is cleared, and an upgrade level that scales the whip's durability
 * cost. Both the enum field and the static Level are reached by reflection. The level is reset in
 * finally so that later tests in the Host collection see level 0.
 */
using System;
using PatchAndTweakPack.Tests.Mods;
using UnityEngine;
using Xunit;

namespace PatchAndTweakPack.Tests.Levels;

/// <summary>Repairs of other mods' enemies and upgrades met in a level, driven as the game or the mod calls them.</summary>
[Collection("Host")]
public class EnemyAndUpgradeTests
{
    [Fact]
    public void LostDroidGoesBackToTheChaseWhenItsTargetIsGone()
    {
        using var scene = new Scene();
        var droid = new GameObject("Lost Droid").AddComponent(Mod.Type("WesleysEnemies", "WesleysEnemies.AI.LostDroid"));
        var state = droid.GetType().GetField("currentState");
        // Enum.Parse uses the field's own type, because the enum is declared in the mod and not
        // referenced at compile time.
        state.SetValue(droid, Enum.Parse(state.FieldType, "RSwing"));

        // A target in reach: it keeps swinging.
        Mod.Set(droid, "_targetPlayer", new GameObject("Player").AddComponent<PlayerAvatar>());
        PlayerLoopStandIn.Step();
        Assert.Equal("RSwing", state.GetValue(droid).ToString());

        Mod.Set(droid, "_targetPlayer", null);
        PlayerLoopStandIn.Step();
        Assert.Equal("Chase", state.GetValue(droid).ToString());
    }

    [Fact]
    public void SafeTriggerKeepsTheWhipChargeAtTheCurrentDurabilityWrite()
    {
        using var scene = new Scene();
        var whip = new GameObject("Item Melee Whip");
        var battery = whip.AddComponent<ItemBattery>();
        var melee = whip.AddComponent<ItemMeleeWhip>();
        Type roll = Mod.Type("SolarAaron.SLRUpgradePack", "SLRUpgradePack.UpgradeManagers.SafeTriggerRoll");
        try
        {
            Mod.Set(roll, "Level", 4);
            // At level 0 the same call costs 10 and takes the charge from 100 to 90. At level 4
            // the charge must stay at 100.
            Mod.Call(melee, "CrackDurabilityUse", 1, null, 10f);
            Assert.Equal(100f, battery.batteryLife);

            Mod.Set(roll, "Level", 0);
            Mod.Call(melee, "CrackDurabilityUse", 1, null, 10f);
            Assert.Equal(90f, battery.batteryLife);
        }
        finally { Mod.Set(roll, "Level", 0); }
    }
}

// Stand-in for SLRUpgradePack's Safe Trigger upgrade (not the real mod): each level of it keeps a melee weapon's charge
// on a quarter of its hits. The mod routes the whip's battery write through its roll with a transpiler on
// ItemMeleeWhip.CrackHitWindowStart, where earlier game versions wrote the whip's durability; the current game writes
// it in CrackDurabilityUse, so the whip never asks the roll.
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SLRUpgradePack
{
    public partial class Plugin
    {
        void Awake() => new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(ItemMeleeWhip), "CrackHitWindowStart"),
            transpiler: new HarmonyMethod(typeof(UpgradeManagers.DirectBatteryLifeSafeTriggerPatch), "Transpiler"));
    }
}

namespace SLRUpgradePack.UpgradeManagers
{
    public static class SafeTriggerRoll
    {
        /// <summary>The local player's Safe Trigger level.</summary>
        public static int Level;

        public static bool ShouldPreserveCharge(ItemBattery battery) => battery != null && Random.value < Level * 0.25f;

        public static void SetBatteryLifeWithSafeTrigger(ItemBattery battery, float life)
        {
            if (!ShouldPreserveCharge(battery)) battery.batteryLife = life;
        }
    }

    public static class DirectBatteryLifeSafeTriggerPatch
    {
        /// <summary>Every store to batteryLife in the patched method goes through the Safe Trigger roll.</summary>
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            var life = AccessTools.Field(typeof(ItemBattery), nameof(ItemBattery.batteryLife));
            foreach (var instruction in instructions)
            {
                if (instruction.StoresField(life))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(SafeTriggerRoll), nameof(SafeTriggerRoll.SetBatteryLifeWithSafeTrigger));
                }
                yield return instruction;
            }
        }
    }
}

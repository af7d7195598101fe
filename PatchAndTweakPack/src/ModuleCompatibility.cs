/*
 * Holds four independent Harmony patches for mod and level compatibility, each gated by a
 * ModuleSettings flag and applied through its own Apply method. AfterHoursCompat and the Update
 * rewrite in BatteryDisplayRepair are transpilers that swap exact call instructions for static
 * helpers taking the original receiver as first argument. The Backrooms classes are prefixes that
 * act only when the current level is named Level - Backrooms. AfterHoursCompat returns false when
 * its target is not found, while the Backrooms classes and BatteryDisplayRepair throw
 * MissingMethodException when a game method they patch is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class AfterHoursCompat
    {
        /// <summary>
        /// Set by Transpile during the Patch call and read by Apply immediately after it.
        /// </summary>
        static bool _applied;

        internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
        {
            // Only a plugin whose type is exactly AfterHours.Plugin is handled, and the Factory
            // type is looked up in that plugin's own assembly.
            if (!ModuleSettings.AfterHoursEnabled || plugin?.GetType().FullName != "AfterHours.Plugin") return false;
            var factory = plugin.GetType().Assembly.GetType("AfterHours.Factory");
            // Selects the declared Build with two parameters whose first is a GameObject;
            // SingleOrDefault throws if more than one declared Build matches.
            var method = factory == null ? null : AccessTools.GetDeclaredMethods(factory)
                .SingleOrDefault(m => m.Name == "Build" && m.GetParameters().Length == 2 &&
                    m.GetParameters()[0].ParameterType == typeof(UnityEngine.GameObject));
            if (method == null) return false;
            _applied = false;
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(AfterHoursCompat), nameof(Transpile)));
            if (_applied) log?.Invoke("After Hours: creature setup finds EnemyJump through its Enemy link, so climbing creatures can register.");
            return _applied;
        }

        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            _applied = false;
            // The rewrite is skipped unless exactly one parameterless generic GetComponent
            // returning EnemyJump exists, so ambiguous method bodies stay as they are.
            var lookups = Enumerable.Range(0, code.Count).Where(i => IsJumpLookup(code[i])).ToArray();
            if (lookups.Length != 1) return code;
            // Only the call target changes: the receiver already on the stack becomes FindJump's
            // argument, and the EnemyJump result is used as before.
            code[lookups[0]].opcode = OpCodes.Call;
            code[lookups[0]].operand = typeof(AfterHoursCompat).GetMethod(nameof(FindJump), BindingFlags.NonPublic | BindingFlags.Static);
            _applied = true;
            return code;
        }

        static bool IsJumpLookup(CodeInstruction instruction)
        {
            if (instruction.opcode != OpCodes.Callvirt && instruction.opcode != OpCodes.Call) return false;
            var method = instruction.operand as MethodInfo;
            return method?.Name == nameof(UnityEngine.Component.GetComponent) && method.IsGenericMethod &&
                   method.ReturnType == typeof(EnemyJump) && method.GetParameters().Length == 0;
        }

        /// <summary>
        /// Returns the EnemyJump on the same object if there is one. Otherwise it searches every
        /// EnemyJump under the enclosing EnemyParent, inactive ones included, for one whose enemy
        /// field is this object's Enemy, and the first in child order wins. Returns null when there
        /// is no Enemy or EnemyParent, or when no jump links to the Enemy.
        /// </summary>
        internal static EnemyJump FindJump(UnityEngine.Component controller)
        {
            var direct = controller.GetComponent<EnemyJump>();
            if (direct != null) return direct;
            var enemy = controller.GetComponent<Enemy>();
            var root = controller.GetComponentInParent<EnemyParent>(true);
            if (enemy == null || root == null) return null;
            foreach (var jump in root.GetComponentsInChildren<EnemyJump>(true))
                if (jump.enemy == enemy) return jump;
            return null;
        }
    }

    internal static class BackroomsTruckRepair
    {
        /// <summary>
        /// Also used by BackroomsDoorRepair for its level check.
        /// </summary>
        internal const string LevelName = "Level - Backrooms";
        static Action<string> _log;

        internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (!ModuleSettings.BackroomsEnabled || plugin == null) return false;
            var target = AccessTools.DeclaredMethod(typeof(EnemyDirector), nameof(EnemyDirector.FirstSpawnPointAdd),
                new[] { typeof(EnemyParent) });
            // A missing target method throws instead of returning false.
            if (target == null) throw new MissingMethodException(nameof(EnemyDirector) + "." + nameof(EnemyDirector.FirstSpawnPointAdd));
            _log = log;
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(BackroomsTruckRepair), nameof(Prefix)));
            log?.Invoke("Backrooms: start rooms with disabled Truck level points can no longer end level loading.");
            return true;
        }

        /// <summary>
        /// Runs before every FirstSpawnPointAdd and does nothing while LevelPathTruck is set, so
        /// after one successful assignment later calls return immediately.
        /// </summary>
        static void Prefix()
        {
            var director = LevelGenerator.Instance;
            if (director == null || director.LevelPathTruck != null) return;
            var level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
            if (level == null || level.name != LevelName) return;
            // Inactive points are included because the start room's Truck point may be disabled.
            // With FindObjectsSortMode.None, when several points have Truck set, the one used is
            // simply the first returned.
            foreach (var point in UnityEngine.Object.FindObjectsByType<LevelPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!point.Truck) continue;
                director.LevelPathTruck = point;
                _log?.Invoke("Backrooms: used the start room's disabled Truck level point for enemy spawn distances.");
                return;
            }
        }
    }

    internal static class BackroomsDoorRepair
    {
        internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (!ModuleSettings.BackroomsEnabled || plugin == null) return false;
            var target = AccessTools.DeclaredMethod(typeof(PhotonView), "Awake", Type.EmptyTypes);
            if (target == null) throw new MissingMethodException(nameof(PhotonView) + ".Awake");
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(BackroomsDoorRepair), nameof(Prefix)));
            log?.Invoke("Backrooms: its door no longer observes its own PhotonView.");
            return true;
        }

        /// <summary>
        /// Runs before PhotonView.Awake, so Awake sees an ObservedComponents list without the view
        /// itself. Only objects named Door Model on the Backrooms level are touched, and every self
        /// reference is removed.
        /// </summary>
        static void Prefix(PhotonView __instance)
        {
            if (__instance == null || __instance.gameObject.name != "Door Model" || __instance.ObservedComponents == null) return;
            var level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
            if (level == null || level.name != BackroomsTruckRepair.LevelName) return;
            __instance.ObservedComponents.RemoveAll(component => ReferenceEquals(component, __instance));
        }
    }

    internal static class BatteryDisplayRepair
    {
        const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Accessor for the private batteryVisualLogic field, bound in Apply before either patch;
        /// HasDisplay depends on it.
        /// </summary>
        static AccessTools.FieldRef<ItemBattery, BatteryVisualLogic> _display;
        /// <summary>
        /// Count of display paths made null-safe in Update; Transpile sets it and Apply reports it.
        /// </summary>
        static int _guarded;

        internal static void Apply(Harmony harmony, Action<string> log)
        {
            if (!ModuleSettings.BatteryDisplayEnabled) return;
            var update = AccessTools.DeclaredMethod(typeof(ItemBattery), "Update", Type.EmptyTypes);
            var charging = AccessTools.DeclaredMethod(typeof(ItemBattery), "BatteryChargingVisuals", Type.EmptyTypes);
            if (update == null || charging == null) throw new MissingMethodException(nameof(ItemBattery) + " display methods");
            var field = typeof(ItemBattery).GetField("batteryVisualLogic", Instance);
            // If the field is absent or has another type, neither method is patched and nothing is
            // logged.
            if (field?.FieldType != typeof(BatteryVisualLogic)) return;
            _display = AccessTools.FieldRefAccess<ItemBattery, BatteryVisualLogic>(field);
            harmony.Patch(update, transpiler: new HarmonyMethod(typeof(BatteryDisplayRepair), nameof(Transpile)));
            // As a bool prefix, HasDisplay makes Harmony skip BatteryChargingVisuals whenever the
            // display is null.
            harmony.Patch(charging, prefix: new HarmonyMethod(typeof(BatteryDisplayRepair), nameof(HasDisplay)));
            log?.Invoke(_guarded > 0 ? "Battery display repair ready: guarded " + _guarded + " optional display path(s), with battery simulation preserved." : "Battery display repair: guarded charging visuals. ItemBattery.Update shape was left as is.");
        }

        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            // DeclaredOnly instance lookups. A null result makes Matches reject every instruction
            // for that method.
            var charge = typeof(BatteryVisualLogic).GetMethod(nameof(BatteryVisualLogic.OverrideBatteryCharge), Instance, null, new[] { typeof(float) }, null);
            var warning = typeof(BatteryVisualLogic).GetMethod(nameof(BatteryVisualLogic.OverrideBatteryOutWarning), Instance, null, new[] { typeof(float) }, null);
            var calls = code.Where(i => Matches(i, charge) || Matches(i, warning)).ToArray();
            _guarded = calls.Length;
            // Each matching call becomes a static call to Charge or OutWarning, and the display
            // receiver and float already on the stack become their two arguments. For example, two
            // rewritten calls set _guarded to 2, and a guarded low-charge block then raises it to
            // 3.
            foreach (var call in calls)
            {
                string method = Matches(call, charge) ? nameof(Charge) : nameof(OutWarning);
                call.opcode = OpCodes.Call;
                call.operand = typeof(BatteryDisplayRepair).GetMethod(method, Static);
            }
            GuardLowChargeBlock(code);
            return code;
        }

        static bool Matches(CodeInstruction instruction, MethodInfo method) =>
            method != null && (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && Equals(instruction.operand, method);

        /// <summary>
        /// Finds the block entered when SemiFunc.RunIsArena() is false that begins with
        /// this.batteryVisualLogic.currentBars, and jumps over it when the display is null. Any
        /// mismatch leaves the code unchanged.
        /// </summary>
        static void GuardLowChargeBlock(List<CodeInstruction> code)
        {
            var currentBars = typeof(BatteryVisualLogic).GetField("currentBars", Instance);
            var batteryField = typeof(ItemBattery).GetField("batteryVisualLogic", Instance);
            var arena = typeof(SemiFunc).GetMethod(nameof(SemiFunc.RunIsArena), Static | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            var reminder = typeof(BatteryVisualLogic).GetMethod("OverrideChargeNeeded", Instance, null, new[] { typeof(float), typeof(bool) }, null);
            if (currentBars == null || batteryField == null || arena == null || reminder == null) return;
            int start = -1;
            // Starting at 2 keeps code[i - 2] valid, and the bound keeps code[i + 2] valid. The
            // pattern is the RunIsArena call, brtrue, ldarg.0, a load of batteryVisualLogic, then
            // a load of currentBars.
            for (int i = 2; i + 2 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldarg_0 || !Equals(code[i + 1].operand, batteryField) || !Equals(code[i + 2].operand, currentBars) ||
                    !Matches(code[i - 2], arena) || (code[i - 1].opcode != OpCodes.Brtrue && code[i - 1].opcode != OpCodes.Brtrue_S)) continue;
                if (start >= 0) return; // If a mod makes this algorithm ambiguous, keep its exact code.
                start = i;
            }
            // The brtrue target marks where the block ends.
            if (start < 0 || code[start - 1].operand == null) return;
            var labels = typeof(CodeInstruction).GetField("labels");
            object destination = code[start - 1].operand;
            // The block start must carry no labels or exception blocks, so nothing else can jump
            // into it and the inserted guard runs only on fall-through from the brtrue.
            if (!(labels?.GetValue(code[start]) is System.Collections.IList starts) || starts.Count != 0 || code[start].blocks.Count != 0) return;
            // End is the first later instruction labelled with that target; blocks longer than 64
            // instructions are left alone.
            int end = code.FindIndex(start + 1, op => labels.GetValue(op) is System.Collections.IList marks && marks.Contains(destination));
            if (end < 0 || end - start > 64) return;
            var branch = code.GetRange(start, end - start);
            // The block must call OverrideChargeNeeded exactly twice and store no fields. Its only
            // other calls may be to this class's helpers or SemiFunc.RunIsLobby, so skipping it
            // drops nothing but display work.
            if (branch.Count(i => Matches(i, reminder)) != 2 || branch.Any(i =>
                i.opcode == OpCodes.Stfld || i.opcode == OpCodes.Stsfld ||
                ((i.opcode == OpCodes.Call || i.opcode == OpCodes.Callvirt) && !Matches(i, reminder) &&
                 !(i.operand is MethodInfo called && (called.DeclaringType == typeof(BatteryDisplayRepair) || (called.DeclaringType == typeof(SemiFunc) && called.Name == nameof(SemiFunc.RunIsLobby)))))))
                return;

            // Inserted guard: when HasDisplay(this) is false, branch to the same target the arena
            // check uses.
            code.InsertRange(start, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, typeof(BatteryDisplayRepair).GetMethod(nameof(HasDisplay), Static)),
                new CodeInstruction(OpCodes.Brfalse, destination)
            });
            _guarded++;
        }

        /// <summary>
        /// Replaces the display call in Update; a null display makes it do nothing.
        /// </summary>
        static void Charge(BatteryVisualLogic display, float time)
        {
            if (display != null) display.OverrideBatteryCharge(time);
        }

        static void OutWarning(BatteryVisualLogic display, float time)
        {
            if (display != null) display.OverrideBatteryOutWarning(time);
        }

        /// <summary>
        /// Used both as the charging-visuals prefix, where Harmony injects __instance, and as the
        /// helper called with this in the rewritten Update.
        /// </summary>
        static bool HasDisplay(ItemBattery __instance) => _display.Invoke(__instance) != null;
    }
}

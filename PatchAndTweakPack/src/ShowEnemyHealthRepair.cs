/*
 * Guards ShowEnemyHealth's offset update against a lost enemy body with a Harmony prefix. Apply
 * first checks that UpdateTargetWorldSpaceOffset reads enemyRigidBody once, writes only
 * targetWorldspaceOffset and calls GetComponentsInChildren<Collider>. It also checks that Enemy
 * has a Rigidbody field. The prefix BeforeBounds is installed only after all the static accessors
 * it reads have been set.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

// If the selected enemy is destroyed or loses its body, ShowEnemyHealth's bounds pass
// would call GetComponentsInChildren on a destroyed UnityEngine.Object. The enemy's own
// body is restored when it still exists; otherwise only the bounds pass is skipped and
// all enemy components are left untouched.
internal static class ShowEnemyHealthRepair
{
    private static AccessTools.FieldRef<Enemy, EnemyRigidbody> _nativeBody;
    private static FieldInfo _body, _enemy;
    private static Action<string> _log;
    /// <summary>
    /// Keys on controller instances without keeping them alive, so the skip message is logged once
    /// per controller; Report is only an empty marker value.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Report> Reported = new();
    private sealed class Report;

    internal static void Apply(Harmony harmony, BaseUnityPlugin plugin, Action<string> log)
    {
        if (plugin == null || !ModuleSettings.ShowEnemyHealthEnabled) return;
        var controller = plugin.GetType().Assembly.GetType("ShowEnemyHealth.CustomEnemyHealthUI");
        if (controller == null || !typeof(Component).IsAssignableFrom(controller)) return;
        var method = AccessTools.DeclaredMethod(controller, "UpdateTargetWorldSpaceOffset", Type.EmptyTypes);
        _body = AccessTools.DeclaredField(controller, "enemyRigidBody");
        _enemy = AccessTools.DeclaredField(controller, "currEnemy");
        if (method?.ReturnType != typeof(void) || method.IsStatic || _body?.FieldType != typeof(EnemyRigidbody) || _enemy?.FieldType != typeof(Enemy)) return;

        var code = PatchProcessor.ReadMethodBody(method).ToArray();
        var bodyLoads = code.Where(i => i.Key == OpCodes.Ldfld && Equals(i.Value, _body)).ToArray();
        var stores = code.Where(i => i.Key == OpCodes.Stfld).ToArray();
        // Any mismatch in this body shape, such as a second stfld, leaves the method unpatched,
        // because skipping it is only harmless if it writes nothing but that offset.
        if (bodyLoads.Length != 1 || stores.Length != 1 || stores[0].Value is not FieldInfo offsetField || offsetField.DeclaringType != controller || offsetField.Name != "targetWorldspaceOffset" || offsetField.FieldType != typeof(Vector3) || !code.Any(i => i.Value is MethodInfo m && m.DeclaringType == typeof(Component) && m.Name == "GetComponentsInChildren" && m.IsGenericMethod && m.GetGenericArguments().SequenceEqual(new[] { typeof(Collider) }))) return;
        var native = AccessTools.DeclaredField(typeof(Enemy), "Rigidbody");
        if (native?.FieldType != typeof(EnemyRigidbody)) return;

        // A typed field reference, so reading Enemy.Rigidbody needs no per-call reflection.
        _nativeBody = AccessTools.FieldRefAccess<Enemy, EnemyRigidbody>(native);
        _log = log;
        harmony.Patch(method, prefix: new(typeof(ShowEnemyHealthRepair), nameof(BeforeBounds)));
        log?.Invoke("ShowEnemyHealth repair ready: recover the current enemy's existing body or skip bounds-only recalculation while it is missing; health UI timers and cleanup continue.");
    }

    private static bool BeforeBounds(object __instance)
    {
        // The cast plus Unity's overloaded comparison treats a destroyed rigidbody as missing; a
        // live body lets the original run untouched.
        if (__instance == null || (_body.GetValue(__instance) as EnemyRigidbody) != null) return true;
        var enemy = _enemy.GetValue(__instance) as Enemy;
        // A destroyed or absent enemy also counts as null, so no body is read from it.
        var body = enemy != null ? _nativeBody(enemy) : null;
        // Writing the enemy's own body back into the controller lets the original proceed on this
        // call, and on later calls the first check passes.
        if (body != null) { _body.SetValue(__instance, body); return true; }

        // Returning false skips only this call of UpdateTargetWorldSpaceOffset; the next call
        // tries the recovery again.
        if (!Reported.TryGetValue(__instance, out _)) { Reported.Add(__instance, new()); _log?.Invoke("ShowEnemyHealth: skipped bounds recalculation for a missing/destroyed enemy body. Display timing and cleanup remain active; no enemy or physics component was changed."); }
        return false;
    }
}

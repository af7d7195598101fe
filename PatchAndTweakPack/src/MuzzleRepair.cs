using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

// Projectile from Muzzle Fix. Some guns have their muzzle point authored inside the gun's body,
// so their shots start in the grip or behind the barrel. For an item whose fix the host switched
// on, a shot starts just past where the firing line leaves the gun's own colliders instead, as
// long as that point lies a short way ahead of the authored one and nothing but the gun stands
// between them. Everything else keeps the authored origin.
internal static class MuzzleRepair
{
    /// <summary>
    /// The barrel exit may lie at most this far ahead of the authored muzzle, in metres.
    /// </summary>
    private const float Reach = 1f;
    /// <summary>
    /// The shot starts this far past the barrel exit, so it does not spawn touching the gun.
    /// </summary>
    private const float Gap = 0.05f;
    /// <summary>
    /// A null field means the game's guns have no muzzle to read, so nothing is supported.
    /// </summary>
    private static readonly FieldInfo Muzzle = AccessTools.Field(typeof(ItemGun), "gunMuzzle");
    /// <summary>
    /// One buffer for every cast. A full buffer may have dropped hits, so it counts as blocked.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[32];
    private static Action<string> _log;
    private static bool _rewritten, _failed;

    /// <summary>
    /// True once the game's gun reads its muzzle through Origin. While it is false the
    /// host publishes no muzzle list and no item offers the setting.
    /// </summary>
    internal static bool Available { get; private set; }

    internal static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        // Every method of the game's gun that reads the muzzle's position is rewritten; the
        // position is where the shot's spawn starts.
        if (Muzzle?.FieldType == typeof(Transform))
            foreach (var method in typeof(ItemGun).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.IsAbstract || method.IsGenericMethod) continue;
                var body = PatchProcessor.ReadMethodBody(method).ToArray();
                if (Enumerable.Range(0, Math.Max(0, body.Length - 1)).Any(i => body[i].Key == OpCodes.Ldfld && Equals(body[i].Value, Muzzle) && IsPosition(body[i + 1].Value)))
                    harmony.Patch(method, transpiler: new HarmonyMethod(typeof(MuzzleRepair), nameof(MuzzleReads)));
            }
        Available = _rewritten;
        log?.Invoke(Available
            ? "Projectile from Muzzle Fix ready: guns the host enables fire from their estimated barrel exit when it is clear."
            : "Projectile from Muzzle Fix unavailable: the game's gun firing code has changed; guns keep their authored origin.");
    }

    /// <summary>
    /// Only the game's own ItemGun with a muzzle is supported, one per prefab; a subclass may fire
    /// through code this fix does not rewrite. Without a prefab the item cannot be judged yet, and
    /// NotePrefab asks again once one is noted.
    /// </summary>
    internal static bool Supports(Item item, ItemAttributes prefab)
    {
        if (!Available || item == null || prefab == null) return false;
        var guns = prefab.GetComponentsInChildren<ItemGun>(true);
        return guns.Length == 1 && guns[0].GetType() == typeof(ItemGun) && Muzzle.GetValue(guns[0]) is Transform muzzle && muzzle != null;
    }

    /// <summary>
    /// Each ldfld gunMuzzle followed by its position read becomes Origin(muzzle, gun). The gun is
    /// pushed after the muzzle already on the stack, so the stack shape is unchanged. Reads inside
    /// exception blocks are left alone.
    /// </summary>
    internal static IEnumerable<CodeInstruction> MuzzleReads(IEnumerable<CodeInstruction> input)
    {
        var instructions = input.ToList();
        for (var i = instructions.Count - 2; i >= 0; i--)
        {
            if (instructions[i].opcode != OpCodes.Ldfld || !Equals(instructions[i].operand, Muzzle) ||
                !IsPosition(instructions[i + 1].operand) || instructions[i + 1].blocks.Count != 0) continue;
            var gun = new CodeInstruction(OpCodes.Ldarg_0);
            instructions[i + 1].MoveLabelsTo(gun);
            instructions[i + 1].opcode = OpCodes.Call;
            instructions[i + 1].operand = AccessTools.Method(typeof(MuzzleRepair), nameof(Origin));
            instructions.Insert(i + 1, gun);
            _rewritten = true;
        }
        return instructions;
    }

    private static bool IsPosition(object operand) =>
        Equals(operand, AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position)));

    private static Vector3 Origin(Transform muzzle, ItemGun gun)
    {
        var authored = muzzle.position;
        if (_failed || !ItemTuning.MuzzleEnabled(gun)) return authored;
        try
        {
            return Exit(gun, authored, muzzle.forward, out var exit) ? exit : authored;
        }
        catch (Exception error)
        {
            // One failure stops the fix for the rest of the session.
            _failed = true;
            _log?.Invoke("Projectile from Muzzle Fix stopped for this session; guns keep their authored origin: " + error.GetBaseException().Message);
            return authored;
        }
    }

    /// <summary>
    /// Geometry: a cast back along the firing line from one Reach ahead meets the front of the
    /// gun's own colliders first, and that front must lie ahead of the authored origin. Clearance:
    /// a cast from the origin to the new start may meet only the gun, so a shot is never moved
    /// through a wall. A ray does not hit a collider it starts inside, so an origin inside the
    /// barrel sees only what lies beyond it.
    /// </summary>
    private static bool Exit(ItemGun gun, Vector3 origin, Vector3 forward, out Vector3 exit)
    {
        exit = origin;
        if (gun == null || forward.sqrMagnitude < 0.5f) return false;
        var count = Physics.RaycastNonAlloc(origin + forward * Reach, -forward, Hits, Reach, ~0, QueryTriggerInteraction.Ignore);
        if (count >= Hits.Length) return false;
        var front = float.PositiveInfinity;
        for (var i = 0; i < count; i++)
            if (Own(Hits[i].collider, gun) && Hits[i].distance < front) front = Hits[i].distance;
        // Distance of the barrel exit ahead of the origin. None found means the authored muzzle
        // already sits outside the gun.
        var ahead = Reach - front;
        if (float.IsInfinity(front) || ahead <= 0.01f) return false;
        count = Physics.RaycastNonAlloc(origin, forward, Hits, ahead + Gap, ~0, QueryTriggerInteraction.Ignore);
        if (count >= Hits.Length) return false;
        for (var i = 0; i < count; i++)
            if (!Own(Hits[i].collider, gun)) return false;
        exit = origin + forward * (ahead + Gap);
        return true;
    }

    private static bool Own(Collider collider, ItemGun gun) =>
        collider != null && collider.GetComponentInParent<ItemGun>() == gun;
}

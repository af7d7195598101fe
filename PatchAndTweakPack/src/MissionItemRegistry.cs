/*
 * Remembers where non-shop items stood when a level was generated and later decides, once per
 * item, whether each counts as a mission item by testing that start position against the truck's
 * room colliders. A LevelGenerator.Awake postfix resets the per-level state, an
 * ItemAttributes.Start postfix records items, and the added component's Update stamps the moment
 * generation finishes. Lookups are refused for a stale generator, a changed Photon room, or until
 * 2.5 seconds after generation.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ValuablesPatchpack;

internal sealed class MissionItemRegistry : MonoBehaviour
{
    private static readonly FieldInfo? Shop = typeof(ItemAttributes).GetField("shopItem",
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    private static ConditionalWeakTable<ItemAttributes, Entry> _items = new();
    private static readonly List<Collider> Truck = new();
    private static LevelGenerator? _generation;
    private static object? _room;
    private static float _completed = -1f;
    private static int _count;
    private static bool _truckReady;

    internal sealed class Entry
    {
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal bool Checked, Mission, Initial;
    }

    /// <summary>
    /// When the shopItem field cannot be found, every item counts as a shop item, so Record keeps
    /// none.
    /// </summary>
    internal static bool IsShop(ItemAttributes item) => Shop == null || (bool)Shop.GetValue(item);

    internal static void Apply(Harmony harmony, GameObject owner)
    {
        harmony.Patch(AccessTools.DeclaredMethod(typeof(LevelGenerator), "Awake"),
            postfix: new HarmonyMethod(typeof(MissionItemRegistry), nameof(Begin)));
        harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemAttributes), "Start"),
            postfix: new HarmonyMethod(typeof(MissionItemRegistry), nameof(Record)));
        owner.AddComponent<MissionItemRegistry>();
    }

    private static void Begin(LevelGenerator __instance)
    {
        _generation = __instance;
        _room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        _completed = -1f;
        _count = 0;
        _truckReady = false;
        Truck.Clear();
        _items = new ConditionalWeakTable<ItemAttributes, Entry>();
    }

    private static void Clock()
    {
        // Stamps only the first time Generated is seen in a level; Begin sets it back to -1.
        if (_generation != null && _generation.Generated && _completed < 0f)
            _completed = Time.unscaledTime;
    }

    private void Update() => Clock();

    internal static event Action<ItemAttributes>? Registered;

    private static void Record(ItemAttributes __instance)
    {
        Clock();
        // At most 512 items are kept per level, and an item already in the table is ignored.
        if (__instance == null || _generation == null || _generation != LevelGenerator.Instance
            || !SemiFunc.RunIsLevel() || IsShop(__instance) || _count >= 512 || _items.TryGetValue(__instance, out _))
            return;
        // Items starting before generation finishes or within 2 seconds after are initial; e.g.
        // finished at 100.0, an item starting at 101.5 is initial, while one at 103.0 is kept only
        // if it has a PowerCrystal, and then without raising Registered.
        bool initial = _completed < 0f || Time.unscaledTime <= _completed + 2f;
        if (!initial && __instance.GetComponent<PowerCrystal>() == null) return;
        _items.Add(__instance, new Entry { Position = __instance.transform.position,
            Rotation = __instance.transform.rotation, Initial = initial });
        _count++;
        if (initial) Registered?.Invoke(__instance);
    }

    internal static bool TryGet(ItemAttributes item, out Entry entry)
    {
        entry = null!;
        if (item == null || _generation == null || _generation != LevelGenerator.Instance || !SemiFunc.RunIsLevel()
            || _room != (PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null) || !_items.TryGetValue(item, out entry!))
            return false;
        Clock();
        // With generation finished at 100.0, lookups answer false until 102.5.
        if (_completed < 0f || Time.unscaledTime < _completed + 2.5f) return false;
        // The verdict is computed on the first admitted lookup and cached; later moves of the item
        // do not change it, since only the stored start position is tested.
        if (!entry.Checked)
        {
            PrepareTruck();
            entry.Checked = true;
            entry.Mission = Truck.Count > 0 && !IsShop(item);
            foreach (var area in Truck)
                if (area == null || (area.bounds.Contains(entry.Position)
                    && (area.ClosestPoint(entry.Position) - entry.Position).sqrMagnitude < 0.0001f))
                {
                    entry.Mission = false;
                    break;
                }
        }
        return entry.Mission;
    }

    /// <summary>
    /// True once this level's truck scan has run and left no usable truck volume, so no item can
    /// be a mission item.
    /// </summary>
    internal static bool TruckUnknown => _truckReady && Truck.Count == 0;

    private static void PrepareTruck()
    {
        if (_truckReady) return;
        _truckReady = true;
        int inspected = 0;
        foreach (RoomVolume room in UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            // More than 2048 room volumes, or a truck room without a box, sphere or capsule
            // collider, empties Truck; as _truckReady is already set, it stays empty for the level
            // and every TryGet verdict is false.
            if (++inspected > 2048) { Truck.Clear(); return; }
            if (room == null || !room.Truck) continue;
            // Cache exact volumes once per level.
            var collider = room.GetComponent<Collider>();
            if (collider == null || collider is not BoxCollider and not SphereCollider and not CapsuleCollider)
                { Truck.Clear(); return; }
            Truck.Add(collider);
            // Unusually large sets leave behaviour unchanged.
            if (Truck.Count > 32) { Truck.Clear(); return; }
        }
    }
}

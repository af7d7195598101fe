/*
 * Turns a held mission Power Crystal into one native charge for the truck's charging station. The
 * host does the work, and clients follow along through the game's existing run-stat sync.
 * CrystalVisualReserve rewires the station's crystal-destroying code so that decoration crystals
 * are hidden and pooled rather than destroyed, which lets a consumed crystal bring one back.
 * MissionCrystalPolicy checks that one more crystal's charge fits. MissionCrystals drives
 * everything from Update: it scopes state to the level and room, reads or publishes the host
 * setting, collects client requests from player custom properties, and applies the charge and
 * stock changes in Consume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ValuablesPatchpack;

/// <summary>
/// Keeps station crystal visuals alive in a per-station pool so a later charge can reattach them.
/// Supported reports whether both transpiled methods matched the expected IL shape.
/// </summary>
internal static class CrystalVisualReserve
{
    /// <summary>
    /// The local pose is captured at retirement, so a restored crystal sits exactly where it was
    /// under the cylinder.
    /// </summary>
    private sealed class Visual
    {
        internal Transform Transform;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Scale;
    }

    /// <summary>
    /// Keyed weakly by station, so a pool goes away together with its station instance.
    /// </summary>
    private static readonly ConditionalWeakTable<ChargingStation, List<Visual>> Pools = new();
    internal static bool Supported { get; private set; }

    internal static void Apply(Harmony harmony)
    {
        // This is set true before patching because each Transpile call can clear it if its
        // method's IL no longer matches.
        Supported = true;
        foreach (var name in new[] { "Start", "ChargingStationCrystalBrokenRPC" })
            harmony.Patch(
                typeof(ChargingStation).GetMethod(
                    name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                transpiler: new(
                    typeof(CrystalVisualReserve),
                    nameof(Transpile)));
    }

    /// <summary>
    /// Swaps the operand of the matching Object.Destroy calls for Retire. Both methods take a
    /// single UnityEngine.Object, so the stack shape stays the same.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpile(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod)
    {
        var code = instructions.ToList();
        var helper = typeof(CrystalVisualReserve).GetMethod(
            nameof(Retire),
            BindingFlags.Static | BindingFlags.NonPublic);
        // If Retire is already called, the method was already rewritten, and a second pass would
        // find no Destroy sites and wrongly clear Supported.
        if (code.Any(i => i.Calls(helper)))
            return code;
        // Both native destruction paths retrieve exactly the child transform immediately before
        // this exact Object.Destroy overload; nothing depends on literal IL offsets.
        var expected = __originalMethod.Name == "Start" ? 2 : 1;
        // Scans indices 2 through Count-1 for the pattern get_gameObject followed by Destroy.
        // Start must also index a List<Transform> just before that, which pins it to the crystal
        // list.
        var sites = Enumerable.Range(2, Math.Max(0, code.Count - 2)).Where(
            i => code[i].operand is MethodInfo method &&
            method.DeclaringType == typeof(UnityEngine.Object) &&
            method.Name == nameof(UnityEngine.Object.Destroy) &&
            method.GetParameters().Length == 1 &&
            code[i - 1].operand is MethodInfo get && get.Name == "get_gameObject" &&
            (__originalMethod.Name != "Start" || (
                code[i - 2].operand is MethodInfo item && item.Name == "get_Item" &&
                item.DeclaringType == typeof(List<Transform>)))).ToArray();
        // Any count other than 2 for Start or 1 for the RPC leaves the method untouched and
        // disables crystal use everywhere, because Consume checks Available.
        if (sites.Length != expected)
        {
            Supported = false;
            return code;
        }
        foreach (var site in sites)
            code[site].operand = helper;
        return code;
    }

    /// <summary>
    /// Used in place of Destroy. Anything that is not a render-only GameObject parented directly to
    /// the current station's crystal cylinder is still destroyed normally.
    /// </summary>
    private static void Retire(UnityEngine.Object original)
    {
        var root = original as GameObject;
        var station = ChargingStation.instance;
        if (root == null || station == null || station.crystalCylinder == null ||
            root.transform.parent != station.crystalCylinder || !RenderOnly(root))
        {
            UnityEngine.Object.Destroy(original);
            return;
        }
        var pool = Pools.GetOrCreateValue(station);
        // The pool is capped at 100 entries, which matches the 100 limit in Ensure. Retirements
        // past the cap are destroyed.
        if (pool.Count >= 100)
            UnityEngine.Object.Destroy(original);
        else
        {
            // The local pose is recorded before reparenting. SetParent with false keeps local
            // values relative to the new parent, so the cylinder-relative pose would not otherwise
            // be recoverable.
            var transform = root.transform;
            pool.Add(new()
            {
                Transform = transform,
                Position = transform.localPosition,
                Rotation = transform.localRotation,
                Scale = transform.localScale
            });
            root.SetActive(false);
            transform.SetParent(station.transform, false);
        }
    }

    /// <summary>
    /// Accepts at most 32 components, counting inactive children. Only Transform, MeshFilter,
    /// MeshRenderer and Light are allowed, so reviving the object cannot bring back colliders or
    /// scripts.
    /// </summary>
    private static bool RenderOnly(GameObject root)
    {
        var parts = root.GetComponentsInChildren<Component>(true);
        if (parts.Length > 32)
            return false;
        foreach (var part in parts)
            if (part is not Transform && part is not MeshFilter &&
                part is not MeshRenderer && part is not Light)
                return false;
        return true;
    }

    /// <summary>
    /// Entries whose transform was destroyed meanwhile compare equal to null under Unity's rules
    /// and do not count.
    /// </summary>
    internal static bool Available(ChargingStation station) =>
        Supported && Pools.TryGetValue(station, out var pool) &&
        pool.Any(v => v.Transform != null);

    /// <summary>
    /// Pops from the end of the pool, discarding dead entries, until one live visual is reattached
    /// to the cylinder and added back to station.crystals. Returns false when the pool runs out.
    /// </summary>
    internal static bool RestoreOne(ChargingStation station)
    {
        if (!Pools.TryGetValue(station, out var pool))
            return false;
        while (pool.Count > 0)
        {
            var visual = pool[pool.Count - 1];
            pool.RemoveAt(pool.Count - 1);
            if (visual.Transform == null)
                continue;
            var transform = visual.Transform;
            transform.SetParent(station.crystalCylinder, false);
            transform.localPosition = visual.Position;
            transform.localRotation = visual.Rotation;
            transform.localScale = visual.Scale;
            station.crystals.Add(transform);
            transform.gameObject.SetActive(true);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Restores visuals until the crystal list reaches min(100, desired) or RestoreOne fails. A
    /// list that is already long enough is never trimmed.
    /// </summary>
    internal static void Ensure(ChargingStation station, int desired)
    {
        if (station == null || station.crystals == null)
            return;
        while (station.crystals.Count < Math.Min(100, desired) && RestoreOne(station))
        {
        }
    }
}

/// <summary>
/// Pure arithmetic for adding one crystal's charge, shared by the host-side Consume.
/// </summary>
internal static class MissionCrystalPolicy
{
    internal static bool Plan(
        float fraction, int unit, int maximum, int stock, out float next, out int total)
    {
        next = fraction;
        total = 0;
        // The unit must split 100 exactly across maximum (for example, 10 × 10 or 25 × 4), and
        // stock must leave room for one more crystal. On rejection, next keeps the old fraction
        // and total is 0.
        if (float.IsNaN(fraction) || float.IsInfinity(fraction) || fraction < 0f ||
            fraction > 1f || unit < 1 || unit > 100 || maximum < 1 || maximum > 100 ||
            maximum * unit != 100 || stock < 0 || stock >= maximum)
            return false;
        var increment = unit / 100f;
        // The small tolerance lets a sum such as 0.9 + 0.1 that lands a hair above 1 still pass,
        // while 0.95 + 0.1 = 1.05 is refused so no partial charge is wasted.
        if (fraction + increment > 1.000001f)
            return false;
        next = Math.Min(1f, fraction + increment);
        // With a unit of 10 and a fraction of 0.7, next is 0.8 and total is 80. With a fraction of
        // 0.9, next is clamped to 1 and total is 100.
        total = (int)Math.Round(next * 100f, MidpointRounding.AwayFromZero);
        return true;
    }
}

/// <summary>
/// A single component attached to the plugin owner. Instance lets the static Harmony postfix reach
/// its state.
/// </summary>
internal sealed class MissionCrystals : MonoBehaviour
{
    internal static MissionCrystals Instance;
    private const string SettingKey =
        "DorbeRo.patchandtweakpack.missionCrystal.v1";
    private const string RequestKey =
        "DorbeRo.patchandtweakpack.crystalUse.v1";
    /// <summary>
    /// An empty marker. Only presence in _consumed matters.
    /// </summary>
    private sealed class Receipt
    {
    }

    private static ConfigEntry<bool> _enabled;
    private static Action<string> _log;
    /// <summary>
    /// Direct accessors to the station's private charge fields, resolved once in Apply. Total is
    /// the whole percentage and Fraction is the same value over 100.
    /// </summary>
    private static AccessTools.FieldRef<ChargingStation, int> Total;
    private static AccessTools.FieldRef<ChargingStation, int> Unit;
    private static AccessTools.FieldRef<ChargingStation, int> Maximum;
    private static AccessTools.FieldRef<ChargingStation, int> Stock;
    private static AccessTools.FieldRef<ChargingStation, float>
        Fraction;
    private static AccessTools.FieldRef<PhysGrabber, PhysGrabObject>
        Held;
    private static AccessTools.FieldRef<PlayerController, float>
        InputBlocked;

    private LevelGenerator _generation;
    /// <summary>
    /// Items already consumed by the host. The weak keys let destroyed items drop out, and Scope
    /// replaces the table on each new level or room.
    /// </summary>
    private ConditionalWeakTable<ItemAttributes, Receipt> _consumed = new();
    /// <summary>
    /// Last request sequence accepted per actor number. Only strictly higher sequences are
    /// processed.
    /// </summary>
    private readonly Dictionary<int, int> _seen = new();
    private object _room;
    private int _host;
    private int _sequence;
    /// <summary>
    /// A 32-character GUID generated by the host and copied by clients from the setting property.
    /// Requests carrying any other epoch are ignored.
    /// </summary>
    private string _epoch;
    /// <summary>
    /// The last signature successfully published by the host. Null forces a republish.
    /// </summary>
    private string _published;
    private float _nextPoll;
    private float _nextUse;
    private bool _effective;
    private bool _failed;
    private bool _unsupportedArtWarned;

    internal static void Apply(Harmony harmony, GameObject owner, Action<string> log)
    {
        _log = log;
        _enabled = ModuleSettings.File.Bind(
            "Mission items",
            "Use Power Crystals to recharge truck",
            false,
            "Host-controlled optional tweak. Hold a newly spawned mission Power Crystal and press the normal item activate/use binding (Interact). The host consumes it once and immediately adds one native crystal's charge and stock to the truck. Keeps the item if its entire charge will not fit. Excludes shop stock, carried-in truck items and unrelated crystal valuables. Requires this pack on the host and each player using the action. No effect on normal extraction rewards for unconsumed items.");
        Total = AccessTools.FieldRefAccess<ChargingStation, int>("chargeTotal");
        Unit = AccessTools.FieldRefAccess<ChargingStation, int>("energyPerCrystal");
        Maximum = AccessTools.FieldRefAccess<ChargingStation, int>("maxCrystals");
        Stock = AccessTools.FieldRefAccess<ChargingStation, int>("chargeInt");
        Fraction = AccessTools.FieldRefAccess<ChargingStation, float>("chargeFloat");
        Held = AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
        InputBlocked = AccessTools.FieldRefAccess<PlayerController, float>("InputDisableTimer");
        CrystalVisualReserve.Apply(harmony);
        var set = typeof(PunManager).GetMethod("SetRunStatRPC", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // Fails setup if the RPC's shape changed, since StatReceived binds to the third argument
        // as PhotonMessageInfo.
        if (set == null || set.GetParameters().Length != 3 || set.GetParameters()[2].ParameterType != typeof(PhotonMessageInfo))
            throw new MissingMethodException("Native charging stat synchronization changed");
        harmony.Patch(set, postfix: new(typeof(MissionCrystals), nameof(StatReceived)));
        Instance = owner.AddComponent<MissionCrystals>();
        log?.Invoke(CrystalVisualReserve.Supported
            ? "Mission Power Crystal use ready (default off): host validates the held item and grants one complete native charge through existing run-stat synchronization."
            : "Mission Power Crystal use unavailable: native station visual lifecycle changed; crystals will be retained.");
    }

    /// <summary>
    /// In multiplayer this also requires being inside a room as master, not just the game's own
    /// master check.
    /// </summary>
    private static bool Host => SemiFunc.IsMasterClientOrSingleplayer() &&
        (!SemiFunc.IsMultiplayer() || PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient);

    /// <summary>
    /// Called every frame. Resetting on a new LevelGenerator or room keeps consumption, sequences
    /// and warnings from crossing levels.
    /// </summary>
    private void Scope()
    {
        var generation = LevelGenerator.Instance;
        object room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        var actor = PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0;
        if (_generation != generation || _room != room)
        {
            _generation = generation;
            _room = room;
            _consumed = new();
            _seen.Clear();
            _epoch = null;
            _published = null;
            _effective = false;
            _unsupportedArtWarned = false;
        }
        // A master change invalidates the old epoch and sequences but keeps _consumed for the same
        // level.
        if (_host != actor)
        {
            _host = actor;
            _epoch = null;
            _published = null;
            _effective = false;
            _seen.Clear();
        }
        // Only the host creates an epoch. Clients wait for Settings to read it.
        if (Host && _epoch == null)
            _epoch = Guid.NewGuid().ToString("N");
    }

    private static int Round => RunManager.instance == null ? -1 : RunManager.instance.levelsCompleted;

    /// <summary>
    /// Decides _effective. Singleplayer uses the local config. In multiplayer the host publishes
    /// its decision and clients follow it, so a client's own config value has no effect there.
    /// </summary>
    private void Settings()
    {
        if (!SemiFunc.IsMultiplayer())
        {
            _effective = _enabled.Value && !_failed;
            return;
        }
        _effective = false;
        if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null)
            return;
        if (Host)
        {
            _effective = _enabled.Value && !_failed && CrystalVisualReserve.Supported;
            // Republishing happens only when epoch, level count or the effective flag changes, or
            // when the property has disappeared.
            var signature = _epoch + ":" + Round + ":" + _effective;
            if (PhotonNetwork.LocalPlayer != null && (_published != signature ||
                !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(SettingKey)))
            {
                var property = new Hashtable();
                property[SettingKey] = new object[] { 1, Round, _epoch, _effective };
                if (PhotonNetwork.LocalPlayer.SetCustomProperties(property))
                    _published = signature;
                // A rejected publication remains dirty and is retried, but this execution already
                // observed its rendezvous epoch and may still use the valid unpublished state.
            }
        }
        else if (PhotonNetwork.MasterClient.CustomProperties.TryGetValue(
                     SettingKey, out var value) &&
                 value is object[] p && p.Length == 4 && p[0] is int version &&
                 version == 1 && p[1] is int round && round == Round &&
                 p[2] is string epoch && epoch.Length == 32 && p[3] is bool enabled)
        {
            // The value is accepted only when the round matches the local levelsCompleted, so a
            // stale setting from a previous level leaves _effective false.
            _epoch = epoch;
            _effective = enabled;
        }
    }

    /// <summary>
    /// Every failure inside is caught once and disables the feature for the lifetime of this
    /// component rather than retrying every frame.
    /// </summary>
    private void Update()
    {
        try
        {
            if (GameManager.instance == null || RunManager.instance == null || StatsManager.instance == null)
            {
                _effective = false;
                return;
            }
            Scope();
            // Settings and request polling run at most every 0.2 s of unscaled time.
            if (Time.unscaledTime >= _nextPoll)
            {
                _nextPoll = Time.unscaledTime + .2f;
                Settings();
                if (_effective && Host && PhotonNetwork.InRoom)
                    Poll();
            }
            // Input is read only on a Use press in a generated level while player input is not
            // disabled.
            if (!_effective || _failed || !SemiFunc.RunIsLevel() || _generation == null ||
                !_generation.Generated || Time.unscaledTime < _nextUse ||
                PlayerController.instance == null || InputBlocked(PlayerController.instance) > 0f ||
                !SemiFunc.InputDown(InputKey.Use))
                return;
            var player = SemiFunc.PlayerAvatarLocal();
            var held = player?.physGrabber == null ? null : Held(player.physGrabber);
            var item = held == null ? null : held.GetComponent<ItemAttributes>();
            if (!IsCrystal(item) || !MissionItemRegistry.TryGet(item, out _))
                return;
            // The half-second cooldown starts only after a valid mission crystal is found, so
            // presses on other items do not delay a later use.
            _nextUse = Time.unscaledTime + .5f;
            if (Host)
                Consume(item, player);
            else
            {
                var view = item.GetComponent<PhotonView>();
                if (view == null || view.ViewID <= 0 || _epoch == null || PhotonNetwork.LocalPlayer == null)
                    return;
                // The sequence wraps from int.MaxValue to 1 because Poll rejects values of 0 or
                // below.
                _sequence = _sequence == int.MaxValue ? 1 : _sequence + 1;
                var property = new Hashtable();
                property[RequestKey] = new object[] { 1, _epoch, view.ViewID, _sequence };
                PhotonNetwork.LocalPlayer.SetCustomProperties(property);
            }
        }
        catch (Exception e)
        {
            if (!_failed)
            {
                _failed = true;
                _effective = false;
                _published = null;
                _log?.Invoke("Mission crystal use stopped for this launch; remaining items are retained: " + e.GetBaseException().Message);
            }
        }
    }

    /// <summary>
    /// Requires the PowerCrystal component, the exact item asset name and a non-shop origin.
    /// MissionItemRegistry.TryGet is checked separately by callers.
    /// </summary>
    private static bool IsCrystal(ItemAttributes item) =>
        item != null && item.item != null && item.GetComponent<PowerCrystal>() != null &&
        item.item.name == "Item Power Crystal" && !MissionItemRegistry.IsShop(item);

    // Host-only. Property ownership belongs to its original client; the host records each
    // connected actor's strictly increasing sequence and holding PhotonView, then validates holder.
    private void Poll()
    {
        // Caps work at 64 players per poll.
        var visited = 0;
        foreach (Player player in PhotonNetwork.PlayerList)
        {
            if (++visited > 64)
                break;
            if (player != null && player.CustomProperties.TryGetValue(RequestKey, out var value) &&
                value is object[] r && r.Length == 4 && r[0] is int v && v == 1 &&
                r[1] is string epoch && epoch == _epoch && r[2] is int view && view > 0 &&
                r[3] is int sequence && sequence > 0 &&
                (!_seen.TryGetValue(player.ActorNumber, out var last) || sequence > last))
            {
                // The map is wiped rather than grown past 64 actors. After a wipe, any actor's
                // current sequence is accepted once more, and _consumed then blocks double use of
                // the same item.
                if (_seen.Count > 64)
                    _seen.Clear();
                _seen[player.ActorNumber] = sequence;
                var owned = PhotonView.Find(view);
                var item = owned == null ? null : owned.GetComponent<ItemAttributes>();
                // The request is matched to the requester's own avatar, and Consume then checks
                // that this avatar is actually holding the named item.
                foreach (var avatar in SemiFunc.PlayerGetAll())
                    if (avatar != null && avatar.photonView != null && avatar.photonView.OwnerActorNr == player.ActorNumber)
                    {
                        Consume(item, avatar);
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Host-only validation and application. Any failed check silently keeps the item. The order
    /// is: validate the holder and station, plan the charge, ensure a visual exists, mark the item
    /// consumed, and only then mutate the station and stats.
    /// </summary>
    private void Consume(ItemAttributes item, PlayerAvatar player)
    {
        var station = ChargingStation.instance;
        var stats = StatsManager.instance;
        if (!Host || !_enabled.Value || !_effective || _failed || !SemiFunc.RunIsLevel() ||
            !IsCrystal(item) || player == null || player.physGrabber == null ||
            !MissionItemRegistry.TryGet(item, out _) || _consumed.TryGetValue(item, out _) ||
            station == null || station.item != item.item || stats == null ||
            PunManager.instance == null)
            return;
        var body = item.GetComponent<PhysGrabObject>();
        var view = item.GetComponent<PhotonView>();
        // The item must be active, held by this player's grabber, within 8 units (squared distance
        // 64), and, in a room, owned by the host's view so that destroying it takes effect.
        if (body == null || !body.gameObject.activeInHierarchy ||
            Held(player.physGrabber) != body ||
            (body.transform.position - player.transform.position).sqrMagnitude > 64f ||
            (PhotonNetwork.InRoom && (view == null || view.ViewID <= 0 || !view.IsMine)))
            return;
        // Station stock and StatsManager's purchase count must agree. Otherwise the state is
        // treated as out of sync and nothing changes.
        var stock = stats.GetItemPurchased(station.item);
        if (Stock(station) != stock ||
            !MissionCrystalPolicy.Plan(Fraction(station), Unit(station), Maximum(station),
                stock, out var charge, out var total))
            return;
        // Without a pooled visual the item is kept and the warning is logged only once per level
        // or room.
        if (!CrystalVisualReserve.Available(station))
        {
            if (!_unsupportedArtWarned)
            {
                _unsupportedArtWarned = true;
                _log?.Invoke("Mission Power Crystal retained: no supported original station crystal decoration is available to restore. Custom station layouts need a separate compatibility check.");
            }
            return;
        }
        var name = station.item.name;
        // Falls back to the current stock when no total entry exists. Negative or maximal values
        // stop the increment from going wrong.
        var previous = stats.itemsPurchasedTotal.TryGetValue(name, out var count) ? count : stock;
        if (previous < 0 || previous == int.MaxValue)
            return;
        // The item is marked before destruction, so a second request for it in the same poll or
        // frame is rejected.
        _consumed.Add(item, new());
        body.DestroyPhysGrabObject();
        ItemManager.instance?.powerCrystals.Remove(body);
        CrystalVisualReserve.RestoreOne(station);
        Fraction(station) = charge;
        Total(station) = total;
        Stock(station) = stock + 1;
        stats.SetItemPurchase(station.item, stock + 1);
        stats.itemsPurchasedTotal[name] = previous + 1;
        // These two run stats reach clients through SetRunStatRPC, where StatReceived mirrors
        // them.
        PunManager.instance.SetRunStatSet("chargingStationCharge", stock + 1);
        PunManager.instance.SetRunStatSet("chargingStationChargeTotal", total);
        _log?.Invoke("Mission Power Crystal consumed once: +" + Unit(station) +
            "% truck charge; native crystal stock and run stats updated.");
    }

    /// <summary>
    /// A Harmony postfix on SetRunStatRPC with positional arguments: stat name, value and message
    /// info. It applies only on effective non-host clients and only for RPCs sent by the master.
    /// </summary>
    private static void StatReceived(string __0, int __1, PhotonMessageInfo __2)
    {
        if (Instance == null || !Instance._effective || Host || !SemiFunc.RunIsLevel() ||
            !SemiFunc.MasterOnlyRPC(__2))
            return;
        var station = ChargingStation.instance;
        var stats = StatsManager.instance;
        if (station == null || stats == null || station.item == null)
            return;
        // The stock value is bounded by the station's maximum crystal count before it is written.
        if (__0 == "chargingStationCharge" && __1 >= 0 && __1 <= Maximum(station))
        {
            Stock(station) = __1;
            stats.SetItemPurchase(station.item, __1);
        }
        if (__0 == "chargingStationChargeTotal" && __1 >= 0 && __1 <= 100)
        {
            Total(station) = __1;
            Fraction(station) = __1 / 100f;
            // The visual count is rounded up, so a total of 80 with a unit of 10 asks for 8
            // crystals, and 85 asks for 9.
            if (Unit(station) > 0)
                CrystalVisualReserve.Ensure(station, Mathf.CeilToInt(__1 / (float)Unit(station)));
        }
    }

    private void OnDestroy()
    {
        // Only the registered instance clears the static, so a stray duplicate being destroyed
        // does not detach the live one.
        if (Instance == this)
            Instance = null;
    }
}

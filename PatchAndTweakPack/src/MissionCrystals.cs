/*
 * Lets a player holding a mission Power Crystal during a level trade it for one crystal's worth of
 * truck charge, with the host as the only side that changes charge. Every client runs a 0.2 second
 * poll: the host publishes an epoch, round and enabled flag in its Photon player properties, and
 * non-hosts read them back. A non-host Interact press writes a request tuple into the client's own
 * properties; the host's Poll reads it and hands it to Consume. Consume re-checks item, holder,
 * distance, ownership and charger capacity, then destroys the item, restores one pooled station
 * decoration and writes charge and stock through reflected ChargingStation fields and run stats,
 * which clients apply in the SetRunStatRPC postfix. CrystalVisualReserve pools the decorations the
 * station would destroy, and Apply must run once before any of this.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace ValuablesPatchpack
{
    /// <summary>
    /// Lets a player consume a held mission Power Crystal during a live run to recharge the truck.
    /// The host validates the request and grants one native crystal's charge and stock.
    /// </summary>
    internal sealed class MissionCrystals : MonoBehaviour
    {
        /// <summary>
        /// Photon custom-property key under which the host advertises {version, round, epoch,
        /// enabled}; clients look it up on the master by this exact string.
        /// </summary>
        private const string SettingKey = "DorbeRo.patchandtweakpack.missionCrystal.v1";
        /// <summary>
        /// Key each requesting client writes into its own player properties as {version, epoch,
        /// viewID, sequence}; the host's Poll reads it from every player.
        /// </summary>
        private const string RequestKey = "DorbeRo.patchandtweakpack.crystalUse.v1";
        /// <summary>
        /// Host setting bound in Apply; on a client it only feeds the log text, since the host's
        /// advertised flag decides there.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static Action<string> _log;
        /// <summary>
        /// Private ChargingStation and player fields bound by name in Apply; they stay null until
        /// Apply has run. Total holds whole percent (0..100) and Fraction the same charge as 0..1,
        /// as StatReceived shows.
        /// </summary>
        private static AccessTools.FieldRef<ChargingStation, int> Total;
        private static AccessTools.FieldRef<ChargingStation, int> Unit;
        private static AccessTools.FieldRef<ChargingStation, int> Maximum;
        private static AccessTools.FieldRef<ChargingStation, int> Stock;
        private static AccessTools.FieldRef<ChargingStation, float> Fraction;
        private static AccessTools.FieldRef<PhysGrabber, PhysGrabObject> Held;
        private static AccessTools.FieldRef<PlayerController, float> InputBlocked;
        private static AccessTools.FieldRef<ItemAttributes, string> Label;
        private static AccessTools.FieldRef<ItemAttributes, string> ItemName;
        private static AccessTools.FieldRef<ItemAttributes, PhysGrabObject> ItemBody;

        /// <summary>
        /// Marker value only; an item's presence as a key in _consumed is what records that it was
        /// consumed.
        /// </summary>
        private sealed class Receipt
        {
        }

        /// <summary>
        /// Weakly keyed by item, so destroyed items do not stay reachable through it; Scope
        /// replaces the table rather than emptying it when the level or room changes.
        /// </summary>
        private ConditionalWeakTable<ItemAttributes, Receipt> _consumed = new ConditionalWeakTable<ItemAttributes, Receipt>();
        /// <summary>
        /// Highest request sequence handled per actor number; Poll acts on a request only when its
        /// sequence is larger, so a request property that stays set is not acted on again on each
        /// poll.
        /// </summary>
        private readonly Dictionary<int, int> _seen = new Dictionary<int, int>();
        /// <summary>
        /// Reasons already logged by Refuse, so each reason is logged once until Scope resets the
        /// level or room.
        /// </summary>
        private readonly HashSet<string> _refused = new HashSet<string>();
        private LevelGenerator _generation;
        /// <summary>
        /// Held as object only for reference comparison with the current room.
        /// </summary>
        private object _room;
        /// <summary>
        /// Actor number of the master last seen; 0 when not in a room.
        /// </summary>
        private int _host;
        /// <summary>
        /// Local request counter; it wraps from int.MaxValue back to 1 because Poll drops sequences
        /// of 0 or less.
        /// </summary>
        private int _sequence;
        /// <summary>
        /// 32-character GUID minted by the host per scope; requests carrying any other epoch are
        /// ignored, so requests made under an earlier host or level do not apply.
        /// </summary>
        private string _epoch;
        /// <summary>
        /// Last advertised "epoch:round:enabled" string, so the host only resends its property when
        /// something changed.
        /// </summary>
        private string _published;
        private float _nextPoll;
        private float _nextUse;
        /// <summary>
        /// Whether the feature is active here: from local config in singleplayer, from own config
        /// on the host, and from the host's advertisement on clients.
        /// </summary>
        private bool _effective;
        /// <summary>
        /// Latched by the first exception in Update and never cleared, so the feature stays off
        /// until the game restarts.
        /// </summary>
        private bool _failed;
        private bool _unsupportedArtWarned;

        internal static MissionCrystals Instance;

        private static bool Host
        {
            get
            {
                // True in singleplayer; in multiplayer it also requires being in a room as the
                // Photon master client.
                return SemiFunc.IsMasterClientOrSingleplayer()
                    && (!SemiFunc.IsMultiplayer()
                        || (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient));
            }
        }

        /// <summary>
        /// Binds the setting, resolves the reflected fields and installs the patches. If
        /// SetRunStatRPC is missing or its parameters differ, it throws before AddComponent, so no
        /// component is created and nothing runs.
        /// </summary>
        internal static void Apply(Harmony harmony, GameObject owner, Action<string> log)
        {
            _log = log;
            _enabled = ModuleSettings.File.Bind("Mission items",
                "Use Power Crystals to recharge truck", false,
                "Host-controlled optional tweak. Hold a newly spawned mission Power Crystal and press the normal item activate/use binding (Interact). The host consumes it once and immediately adds one native crystal's charge and stock to the truck. Keeps the item if its entire charge will not fit. Excludes shop stock, carried-in truck items and unrelated crystal valuables. Requires this pack on the host and each player using the action. No effect on normal extraction rewards for unconsumed items.");
            Total = AccessTools.FieldRefAccess<ChargingStation, int>("chargeTotal");
            Unit = AccessTools.FieldRefAccess<ChargingStation, int>("energyPerCrystal");
            Maximum = AccessTools.FieldRefAccess<ChargingStation, int>("maxCrystals");
            Stock = AccessTools.FieldRefAccess<ChargingStation, int>("chargeInt");
            Fraction = AccessTools.FieldRefAccess<ChargingStation, float>("chargeFloat");
            Held = AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
            InputBlocked = AccessTools.FieldRefAccess<PlayerController, float>("InputDisableTimer");
            Label = AccessTools.FieldRefAccess<ItemAttributes, string>("promptName");
            ItemName = AccessTools.FieldRefAccess<ItemAttributes, string>("cachedItemName");
            ItemBody = AccessTools.FieldRefAccess<ItemAttributes, PhysGrabObject>("physGrabObject");
            // Runs the station transpilers first; they set CrystalVisualReserve.Supported, which
            // the log message below reports.
            CrystalVisualReserve.Apply(harmony);
            var broadcast = typeof(PunManager).GetMethod("SetRunStatRPC", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // StatReceived reads the RPC's arguments by position as __0..__2, so the method must
            // take three parameters with PhotonMessageInfo last.
            if (broadcast == null || broadcast.GetParameters().Length != 3 || broadcast.GetParameters()[2].ParameterType != typeof(PhotonMessageInfo))
            {
                throw new MissingMethodException("Native charging stat synchronization changed");
            }
            // The postfix runs after every run stat this client receives; StatReceived filters for
            // the two charger stats.
            harmony.Patch(broadcast, postfix: new HarmonyMethod(typeof(MissionCrystals), nameof(StatReceived)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemAttributes), "ShowingInfo"),
                postfix: new HarmonyMethod(typeof(MissionCrystals), nameof(Prompt)));
            // The component's Update drives polling and input from here on.
            Instance = owner.AddComponent<MissionCrystals>();
            log?.Invoke(CrystalVisualReserve.Supported
                ? "Mission Power Crystal use ready (" + (_enabled.Value ? "on" : "off") +
                  " here; the host decides): host validates the held item and grants one complete native charge through existing run-stat synchronization."
                : "Mission Power Crystal use unavailable: native station visual lifecycle changed; crystals will be retained.");
        }

        /// <summary>
        /// Tracks the level, room and master. A new level or room clears all per-level state; a new
        /// master keeps consumed and refused items but drops the epoch and seen sequences. On host
        /// migration, for example, the master's actor number changes, the new host mints a new
        /// epoch, and requests keyed to the old epoch no longer match.
        /// </summary>
        private void Scope()
        {
            var generation = LevelGenerator.Instance;
            var room = PhotonNetwork.InRoom ? (object)PhotonNetwork.CurrentRoom : null;
            int master = PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null
                ? PhotonNetwork.MasterClient.ActorNumber : 0;
            if (_generation != generation || _room != room)
            {
                _generation = generation;
                _room = room;
                _consumed = new ConditionalWeakTable<ItemAttributes, Receipt>();
                _seen.Clear();
                _epoch = null;
                _published = null;
                _effective = false;
                _unsupportedArtWarned = false;
                _refused.Clear();
            }
            if (_host != master)
            {
                _host = master;
                _epoch = null;
                _published = null;
                _effective = false;
                _seen.Clear();
            }
            // Only the host mints an epoch; clients take theirs from the advertisement in
            // Settings.
            if (Host && _epoch == null)
            {
                _epoch = Guid.NewGuid().ToString("N");
            }
        }

        private static int Round
        {
            // Completed-level count, or -1 without a RunManager; it is part of the advertisement
            // so an advertisement from an earlier round is rejected.
            get { return RunManager.instance != null ? RunManager.instance.levelsCompleted : -1; }
        }

        /// <summary>
        /// Works out _effective. Clients reset it to false each poll and set it again only from a
        /// valid host advertisement.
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
            {
                return;
            }
            if (Host)
            {
                _effective = _enabled.Value && !_failed && CrystalVisualReserve.Supported;
                // For example "<epoch>:3:True"; the property is resent when this string changes or
                // the property has vanished from the local player.
                string advertised = _epoch + ":" + Round + ":" + _effective;
                if (PhotonNetwork.LocalPlayer != null && (_published != advertised
                        || !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(SettingKey))
                    && PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
                    { { SettingKey, new object[] { 1, Round, _epoch, _effective } } }))
                {
                    // Recorded only when SetCustomProperties returned true, so a send that was not
                    // accepted is retried on the next poll.
                    _published = advertised;
                }
            }
            else if (PhotonNetwork.MasterClient.CustomProperties.TryGetValue(SettingKey, out var raw)
                     && raw is object[] value && value.Length == 4 && value[0] is int version
                     && version == 1 && value[1] is int keyedRound && keyedRound == Round
                     && value[2] is string epoch && epoch.Length == 32
                     && value[3] is bool enabled)
            {
                _epoch = epoch;
                _effective = enabled;
            }
        }

        private void Update()
        {
            try
            {
                // Without these managers there is no run to act on, so the feature is switched off
                // for this frame.
                if (GameManager.instance == null || RunManager.instance == null || StatsManager.instance == null)
                {
                    _effective = false;
                    return;
                }
                Scope();
                // Throttles Settings and the host's request scan to about five times a second of
                // real time.
                if (Time.unscaledTime >= _nextPoll)
                {
                    _nextPoll = Time.unscaledTime + 0.2f;
                    Settings();
                    if (_effective && Host && PhotonNetwork.InRoom)
                    {
                        Poll();
                    }
                }
                // Acts only on a fresh Interact press in a generated level, outside the
                // half-second debounce and while player input is not blocked by InputDisableTimer.
                if (!_effective || _failed || !SemiFunc.RunIsLevel() || _generation == null
                    || !_generation.Generated || Time.unscaledTime < _nextUse
                    || PlayerController.instance == null || InputBlocked(PlayerController.instance) > 0
                    || !SemiFunc.InputDown(InputKey.Interact))
                {
                    return;
                }
                var avatar = SemiFunc.PlayerAvatarLocal();
                var held = avatar != null && avatar.physGrabber != null
                    ? Held(avatar.physGrabber) : null;
                var item = held != null ? held.GetComponent<ItemAttributes>() : null;
                if (!IsCrystal(item))
                {
                    return;
                }
                // The registry lookup limits use to items it tracks for this level; TruckUnknown
                // only picks the reason text that gets logged.
                if (!MissionItemRegistry.TryGet(item, out _))
                {
                    Refuse(MissionItemRegistry.TruckUnknown ? "the truck area could not be read"
                        : "it was not found in this level");
                    return;
                }
                // The debounce starts only once the item passed the local checks, so presses on
                // other items are not throttled.
                _nextUse = Time.unscaledTime + 0.5f;
                // The host consumes directly, without a property round trip.
                if (Host)
                {
                    Consume(item, avatar);
                    return;
                }
                var view = item.GetComponent<PhotonView>();
                // A request needs a networked view ID and the host's epoch, or the host could not
                // match it.
                if (view == null || view.ViewID <= 0 || _epoch == null || PhotonNetwork.LocalPlayer == null)
                {
                    return;
                }
                _sequence = _sequence == int.MaxValue ? 1 : _sequence + 1;
                // The room master consumes the same replicated item after its own validity and
                // native charger-capacity checks; stale or applied requests cannot double-credit.
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
                {
                    { RequestKey, new object[] { 1, _epoch, view.ViewID, _sequence } }
                });
            }
            catch (Exception exception)
            {
                // The first failure latches _failed and clears _published; later exceptions are
                // not logged again.
                if (!_failed)
                {
                    _failed = true;
                    _effective = false;
                    _published = null;
                    _log?.Invoke("Mission crystal use stopped for this launch; remaining items are retained: "
                        + exception.GetBaseException().Message);
                }
            }
        }

        private static bool IsCrystal(ItemAttributes item)
        {
            // Matched by item asset name, a PowerCrystal component and not being shop stock.
            return item != null && item.item != null && item.item.name == "Item Power Crystal"
                && item.GetComponent<PowerCrystal>() != null && !MissionItemRegistry.IsShop(item);
        }

        private void Refuse(string why)
        {
            // HashSet.Add returns false for a reason already logged, which suppresses repeats.
            if (_refused.Add(why))
            {
                _log?.Invoke("Mission Power Crystal kept: " + why + ".");
            }
        }

        /// <summary>
        /// Returns a short reason shown in the prompt, or null when a recharge looks possible. Only
        /// the host checks the decoration pool, since Consume consults the host's pool.
        /// </summary>
        private static string Blocked()
        {
            var station = ChargingStation.instance;
            var stats = StatsManager.instance;
            if (station == null || station.item == null || stats == null)
            {
                return "no truck charger";
            }
            // Uses the purchased crystal count as the station's stock for the capacity check.
            if (!MissionCrystalPolicy.Plan(Fraction(station), Unit(station), Maximum(station),
                    stats.GetItemPurchased(station.item), out _, out _))
            {
                return "truck too full";
            }
            return Host && !CrystalVisualReserve.Available(station) ? "charger not supported" : null;
        }

        /// <summary>
        /// Postfix on ItemAttributes.ShowingInfo that rewrites promptName for a mission crystal
        /// held by this player, appending either the blocking reason or the Interact key with
        /// "Recharge truck".
        /// </summary>
        private static void Prompt(ItemAttributes __instance)
        {
            var mission = Instance;
            if (mission == null || !mission._effective || mission._failed || !IsCrystal(__instance))
            {
                return;
            }
            var body = ItemBody(__instance);
            if (body != null && body.grabbedLocal && MissionItemRegistry.TryGet(__instance, out _))
            {
                string blocked = Blocked();
                string suffix = blocked != null ? "[" + blocked + "]"
                    : "[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "] Recharge truck";
                // Built from the cached item name each time, so the suffix does not pile up across
                // frames.
                Label(__instance) = ItemName(__instance) + " <color=#FFFFFF>" + suffix + "</color>";
            }
        }

        /// <summary>
        /// Host-only scan of all players' request properties, called from Update while the feature
        /// is effective and in a room.
        /// </summary>
        private void Poll()
        {
            int scanned = 0;
            foreach (Player sender in PhotonNetwork.PlayerList)
            {
                // At most 64 players are examined per poll.
                if (++scanned > 64)
                {
                    break;
                }
                if (sender != null && sender.CustomProperties.TryGetValue(RequestKey, out var raw)
                    && raw is object[] value && value.Length == 4 && value[0] is int version && version == 1
                    && value[1] is string epoch && epoch == _epoch
                    && value[2] is int id && id > 0 && value[3] is int sequence && sequence > 0
                    && (!_seen.TryGetValue(sender.ActorNumber, out int seen) || sequence > seen))
                {
                    // Keeps the table bounded; after a clear, a request still set is read again,
                    // and _consumed stops the same item counting twice.
                    if (_seen.Count > 64)
                    {
                        _seen.Clear();
                    }
                    // The sequence is stored before Consume runs, so a refused request is not
                    // retried on later polls.
                    _seen[sender.ActorNumber] = sequence;
                    var owned = PhotonView.Find(id);
                    var item = owned != null ? owned.GetComponent<ItemAttributes>() : null;
                    // Finds the avatar the sender owns, because Consume checks that avatar's
                    // grabber and position.
                    foreach (var avatar in SemiFunc.PlayerGetAll())
                    {
                        if (avatar != null && avatar.photonView != null
                            && avatar.photonView.OwnerActorNr == sender.ActorNumber)
                        {
                            Consume(item, avatar);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Host-side consumption. Every refusal returns before any state changes, and the state
        /// writes happen only after all checks pass.
        /// </summary>
        private void Consume(ItemAttributes item, PlayerAvatar player)
        {
            var station = ChargingStation.instance;
            var stats = StatsManager.instance;
            // Re-validates everything, since a client request may be stale or may refer to an item
            // already consumed.
            if (!Host || !_enabled.Value || !_effective || _failed || !SemiFunc.RunIsLevel()
                || !IsCrystal(item) || player == null || player.physGrabber == null
                || !MissionItemRegistry.TryGet(item, out _) || _consumed.TryGetValue(item, out _))
            {
                return;
            }
            // The station's item must be the same asset as the crystal, so one unit of its stock
            // equals one mission crystal.
            if (station == null || station.item == null
                || station.item.name != item.item.name || stats == null || PunManager.instance == null)
            {
                Refuse("no matching truck charger was found");
                return;
            }
            var body = item.GetComponent<PhysGrabObject>();
            var view = item.GetComponent<PhotonView>();
            // The host must see the body active, held by that player's grabber, within 8 units
            // (compared squared as 64), and in a room the host must own the item's view.
            if (body == null || !body.gameObject.activeInHierarchy
                || Held(player.physGrabber) != body
                || (body.transform.position - player.transform.position).sqrMagnitude > 8f * 8f
                || PhotonNetwork.InRoom
                && (view == null || view.ViewID <= 0 || !view.IsMine))
            {
                Refuse("the host could not confirm it was being held");
                return;
            }
            int before = stats.GetItemPurchased(station.item);
            // The station's private stock must equal the purchased count, otherwise "before + 1"
            // would be written over a value that differs.
            if (Stock(station) != before
                || !MissionCrystalPolicy.Plan(Fraction(station), Unit(station), Maximum(station), before,
                    out float next, out int total))
            {
                Refuse("the truck has no room for a whole crystal");
                return;
            }
            // Without a pooled decoration the station could not show the added crystal, so the
            // item is kept and the warning logged once.
            if (!CrystalVisualReserve.Available(station))
            {
                if (!_unsupportedArtWarned)
                {
                    _unsupportedArtWarned = true;
                    _log?.Invoke("Mission Power Crystal retained: no supported original station crystal decoration " +
                        "is available to restore. Custom station layouts need a separate compatibility check.");
                }
                return;
            }
            string name = station.item.name;
            // Falls back to the purchased count when the total has no entry yet; a negative total
            // or one at int.MaxValue stops here before anything is written.
            int recorded = stats.itemsPurchasedTotal.TryGetValue(name, out var prior) ? prior : before;
            if (recorded < 0 || recorded == int.MaxValue)
            {
                return;
            }

            // The item is marked consumed before it is destroyed, so a repeated request for it is
            // refused.
            _consumed.Add(item, new Receipt());
            body.DestroyPhysGrabObject();
            ItemManager.instance?.powerCrystals.Remove(body);
            // Example: with unit 25, maximum 4, fraction 0.5 and stock 2, the writes below give
            // Fraction 0.75, Total 75 and stock 3, and both run stats are sent to clients.
            CrystalVisualReserve.RestoreOne(station);
            Fraction(station) = next;
            Total(station) = total;
            Stock(station) = before + 1;
            stats.SetItemPurchase(station.item, before + 1);
            stats.itemsPurchasedTotal[name] = recorded + 1;
            PunManager.instance.SetRunStatSet("chargingStationCharge", before + 1);
            PunManager.instance.SetRunStatSet("chargingStationChargeTotal", total);
            _log?.Invoke("Mission Power Crystal consumed once: +" + Unit(station)
                + "% truck charge; native crystal stock and run stats updated.");
        }

        /// <summary>
        /// Client-side postfix; it applies only the master's charger stats, and the host skips it
        /// because it already wrote the values itself.
        /// </summary>
        private static void StatReceived(string __0, int __1, PhotonMessageInfo __2)
        {
            if (Instance == null || !Instance._effective || Host || !SemiFunc.RunIsLevel()
                || !SemiFunc.MasterOnlyRPC(__2))
            {
                return;
            }
            var station = ChargingStation.instance;
            var stats = StatsManager.instance;
            if (station == null || stats == null || station.item == null)
            {
                return;
            }
            // Stock values outside 0..maxCrystals are ignored.
            if (__0 == "chargingStationCharge" && __1 >= 0 && __1 <= Maximum(station))
            {
                Stock(station) = __1;
                stats.SetItemPurchase(station.item, __1);
            }
            if (__0 == "chargingStationChargeTotal" && __1 >= 0 && __1 <= 100)
            {
                Total(station) = __1;
                // Percent back to fraction, e.g. 75 becomes 0.75.
                Fraction(station) = __1 / 100f;
                if (Unit(station) > 0)
                {
                    // Shows enough decorations for the charge rounded up, e.g. 60 with unit 25
                    // gives 2.4, so 3.
                    CrystalVisualReserve.Ensure(station, Mathf.CeilToInt(__1 / (float)Unit(station)));
                }
            }
        }

        /// <summary>
        /// Clears the static handle only if it still points at this component.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }

    /// <summary>
    /// Pure crystal-charge bookkeeping kept testable without Photon or Unity objects.
    /// </summary>
    internal static class MissionCrystalPolicy
    {
        /// <summary>
        /// Checks whether one whole crystal fits and computes the result. Inputs must be finite
        /// with fraction 0..1, unit and maximum 1..100 with maximum*unit exactly 100, and stock
        /// below maximum. Example: fraction 0.8 and unit 25 give 1.05, above the 1.000001
        /// tolerance, so it returns false; fraction 0.75 gives next 1 and total 100.
        /// </summary>
        internal static bool Plan(float fraction, int unit, int maximum, int stock,
            out float next, out int total)
        {
            // The out values are set before any early return, so a caller reading them after a
            // false result still finds defined values.
            next = fraction;
            total = 0;
            if (float.IsNaN(fraction) || float.IsInfinity(fraction) || fraction < 0f || fraction > 1f
                || unit < 1 || unit > 100 || maximum < 1 || maximum > 100 || maximum * unit != 100
                || stock < 0 || stock >= maximum)
            {
                return false;
            }
            float amount = unit / 100f;
            if (fraction + amount > 1.000001f)
            {
                return false;
            }
            next = Math.Min(1f, fraction + amount);
            // Whole percent for the run stat, e.g. 0.75 becomes 75, with halves rounded away from
            // zero.
            total = (int)Math.Round(next * 100f, MidpointRounding.AwayFromZero);
            return true;
        }
    }

    /// <summary>
    /// Keeps the charging station's crystal decorations that the native code would destroy,
    /// so they can be shown again when a consumed mission crystal adds charge.
    /// </summary>
    internal static class CrystalVisualReserve
    {
        /// <summary>
        /// A pooled decoration and the local pose it had under the crystal cylinder, so it can be
        /// put back exactly.
        /// </summary>
        private sealed class Visual
        {
            internal Transform Transform;
            internal Vector3 Position, Scale;
            internal Quaternion Rotation;
        }
        /// <summary>
        /// One pool per station, weakly keyed so a destroyed station's pool is not kept alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ChargingStation, List<Visual>> Pools =
            new ConditionalWeakTable<ChargingStation, List<Visual>>();

        internal static bool Supported { get; private set; }

        internal static void Apply(Harmony harmony)
        {
            // Set before patching; Transpile clears it if either method's IL does not have the
            // expected shape.
            Supported = true;
            foreach (string name in new[] { "Start", "ChargingStationCrystalBrokenRPC" })
            {
                harmony.Patch(
                    typeof(ChargingStation).GetMethod(name,
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
                    transpiler: new HarmonyMethod(typeof(CrystalVisualReserve), nameof(Transpile)));
            }
        }

        /// <summary>
        /// Rewrites Start and ChargingStationCrystalBrokenRPC so their Destroy(x.gameObject) calls
        /// go to Retire instead. It returns early if Retire is already called. Start must have
        /// exactly two matches, each preceded by a List&lt;Transform&gt; indexer, and the RPC
        /// exactly one; any other count leaves the IL unchanged and marks the reserve unsupported.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var body = instructions.ToList();
            var helper = typeof(CrystalVisualReserve).GetMethod("Retire",
                BindingFlags.NonPublic | BindingFlags.Static);
            if (body.Any(i => i.Calls(helper)))
            {
                return body;
            }
            // The range starts at 2 so that the checks at i-1 and i-2 stay inside the list.
            int[] indexes = Enumerable.Range(2, Math.Max(0, body.Count - 2)).Where(i =>
                body[i].operand is MethodInfo destroy && destroy.DeclaringType == typeof(UnityEngine.Object)
                && destroy.Name == "Destroy" && destroy.GetParameters().Length == 1
                && body[i - 1].operand is MethodInfo get && get.Name == "get_gameObject"
                && (__originalMethod.Name != "Start" || (body[i - 2].operand is MethodInfo list
                    && list.Name == "get_Item" && list.DeclaringType == typeof(List<Transform>)))).ToArray();
            if (indexes.Length != (__originalMethod.Name == "Start" ? 2 : 1))
            {
                Supported = false;
                return body;
            }
            foreach (int index in indexes)
            {
                // Only the call target changes; Retire takes one Object argument like Destroy, so
                // the stack stays the same.
                body[index].operand = helper;
            }
            return body;
        }

        /// <summary>
        /// Called in place of Destroy. It pools only render-only direct children of the crystal
        /// cylinder; anything else, and anything past 100 pooled entries, is destroyed as before.
        /// </summary>
        private static void Retire(UnityEngine.Object original)
        {
            var crystal = original as GameObject;
            var station = ChargingStation.instance;
            if (crystal == null || station == null || station.crystalCylinder == null
                || crystal.transform.parent != station.crystalCylinder || !RenderOnly(crystal))
            {
                UnityEngine.Object.Destroy(original);
                return;
            }
            var pool = Pools.GetOrCreateValue(station);
            if (pool.Count >= 100)
            {
                UnityEngine.Object.Destroy(original);
                return;
            }
            var t = crystal.transform;
            pool.Add(new Visual { Transform = t, Position = t.localPosition,
                Rotation = t.localRotation, Scale = t.localScale });
            crystal.SetActive(false);
            // Moved off the cylinder while inactive, keeping its local values, so it is not
            // counted among the cylinder's children.
            t.SetParent(station.transform, false);
        }

        private static bool RenderOnly(GameObject root)
        {
            // The true argument includes inactive children.
            var parts = root.GetComponentsInChildren<Component>(true);
            // More than 32 components, or any component type other than Transform, MeshFilter,
            // MeshRenderer or Light, means the object is destroyed rather than pooled.
            if (parts.Length > 32)
            {
                return false;
            }
            foreach (var part in parts)
            {
                if (!(part is Transform) && !(part is MeshFilter) && !(part is MeshRenderer) && !(part is Light))
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool Available(ChargingStation station)
        {
            // Destroyed entries do not count, so at least one live pooled decoration is needed.
            return Supported && Pools.TryGetValue(station, out var pool)
                && pool.Any(v => v.Transform != null);
        }

        /// <summary>
        /// Takes the most recently pooled entry first, dropping destroyed ones, puts it back under
        /// the cylinder with its saved pose, adds it to the station's crystal list and shows it.
        /// Returns false when nothing live remains.
        /// </summary>
        internal static bool RestoreOne(ChargingStation station)
        {
            if (!Pools.TryGetValue(station, out var pool))
            {
                return false;
            }
            while (pool.Count > 0)
            {
                var visual = pool[pool.Count - 1];
                pool.RemoveAt(pool.Count - 1);
                if (visual.Transform == null)
                {
                    continue;
                }
                var t = visual.Transform;
                t.SetParent(station.crystalCylinder, false);
                t.localPosition = visual.Position;
                t.localRotation = visual.Rotation;
                t.localScale = visual.Scale;
                station.crystals.Add(t);
                t.gameObject.SetActive(true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Restores decorations until the station lists min(100, desired) crystals or the pool runs
        /// dry; it never removes any.
        /// </summary>
        internal static void Ensure(ChargingStation station, int desired)
        {
            if (station != null && station.crystals != null)
            {
                while (station.crystals.Count < Math.Min(100, desired) && RestoreOne(station))
                {
                }
            }
        }
    }
}

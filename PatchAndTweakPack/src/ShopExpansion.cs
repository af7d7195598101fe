/*
 * Expands the shop for the hosting player. Apply binds the settings and patches four game methods
 * with Harmony. While the shop's item list is built, StockStart and StockEnd raise per-item shop
 * limits, lift the team's money and set the shop's four amount fields, putting the limits and
 * money back afterwards. TruckStart and TruckEnd raise the truck's purchase limits for the same
 * call and then restore them. BeforeShop copies the shop's own shelf into walkable room space,
 * records four floats per shelf and publishes them as a Photon player property, which Sync and
 * Follow read on clients to rebuild the same shelf bodies.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class ShopExpansion
    {
        private const string Section = "Shop expansion";
        private const string LimitSection = "Shop expansion limits";
        /// <summary>
        /// Photon custom-property key under which the host publishes its shelf records. Follow
        /// reads the same key from the master client.
        /// </summary>
        private const string Key = "DorbeRo.patchandtweakpack.shopexpansion.v1";
        private const string ShelfPath = "ITEM STANDS/valuable shelf";
        /// <summary>
        /// Prefix of refusal reasons produced by the physics overlap test. Refuse uses it to count
        /// them together as "solid object".
        /// </summary>
        private const string Blocked = "blocked by ";
        /// <summary>
        /// The clearance box is centred BoxHeight above the shelf's floor with half height
        /// BoxHalfHeight. It therefore spans floor+0.4 to floor+2.6, so the floor itself never
        /// counts as a blocker.
        /// </summary>
        private const float BoxHeight = 1.5f;
        private const float BoxHalfHeight = 1.1f;
        /// <summary>
        /// Ground casts from FloorRay above the room height over a length of 0.57. Ground is
        /// accepted from 0.12 below the room height up to 0.45 above it.
        /// </summary>
        private const float FloorRay = 0.45f;
        private const float FloorStep = 0.12f;
        /// <summary>
        /// Wall names in the same order as Connections and DoorPoints. Doors indexes all three
        /// arrays by the same side number.
        /// </summary>
        private static readonly string[] Sides = { "TOP", "BOT", "LEFT", "RIGHT" };
        /// <summary>
        /// Module's connection flags, read by reflection. An entry is null if the game has no field
        /// of that name, and Doors copes with that.
        /// </summary>
        private static readonly FieldInfo[] Connections = new[]
        {
            "ConnectingTop",
            "ConnectingBottom",
            "ConnectingLeft",
            "ConnectingRight"
        }.Select(name => AccessTools.Field(typeof(Module), name)).ToArray();
        /// <summary>
        /// Local points 7.5 units from a module's centre toward each side, where a doorway sits.
        /// Doors turns them into world positions with the module's transform.
        /// </summary>
        private static readonly Vector3[] DoorPoints = new[]
        {
            new Vector3(0f, 0f, 7.5f),
            new Vector3(0f, 0f, -7.5f),
            new Vector3(-7.5f, 0f, 0f),
            new Vector3(7.5f, 0f, 0f)
        };
        /// <summary>
        /// One-element buffer shared by every overlap test. Refusal only needs to know that
        /// something is hit and the name of the first hit.
        /// </summary>
        private static readonly Collider[] ClearanceHits = new Collider[1];
        /// <summary>
        /// Maps an item type number to its category's limit setting. Several types can share one
        /// entry.
        /// </summary>
        private static readonly Dictionary<int, ConfigEntry<int>> Limits = new();
        /// <summary>
        /// Original maxAmountInShop of each item changed by StockStart, restored and cleared by
        /// StockEnd.
        /// </summary>
        private static readonly Dictionary<Item, int> ShopLimits = new();
        /// <summary>
        /// Original maxAmount of each item raised by TruckStart, restored and cleared by TruckEnd.
        /// </summary>
        private static readonly Dictionary<Item, int> TruckLimits = new();
        /// <summary>
        /// Shelf roots created by Build on this machine, so Clear can destroy them before the next
        /// placement or rebuild.
        /// </summary>
        private static readonly List<GameObject> Built = new();
        private static readonly System.Random Dice = new();
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _ignoreMoney;
        private static ConfigEntry<bool> _roomyLayout;
        private static ConfigEntry<int> _minimum;
        private static ConfigEntry<int> _maximum;
        private static ConfigEntry<int> _chance;
        private static Action<string> _log;
        private static bool _moreShop;
        /// <summary>
        /// Set by StockStart and read by StockEnd. Without it, StockEnd could not tell whether the
        /// money and amounts were changed in this call.
        /// </summary>
        private static bool _stocking;
        private static bool _followFailed;
        /// <summary>
        /// Team money saved before StockStart may replace it with int.MaxValue.
        /// </summary>
        private static int _money;
        /// <summary>
        /// The shop's own four amount values, captured once before the first overwrite with 400. A
        /// later shop stocked while the feature is off gets them back.
        /// </summary>
        private static int[] _gameTargets;
        /// <summary>
        /// Joined shelf record last built by Follow. An unchanged host property is then not rebuilt
        /// every poll.
        /// </summary>
        private static string _followed;
        /// <summary>
        /// True only when the setting exists and is on, and MoreShopItems is not installed.
        /// </summary>
        private static bool Active => _enabled != null && _enabled.Value && !_moreShop;

        /// <summary>
        /// Binds the settings, wires item categories to their limits, adds the client poller and
        /// installs the patches. If any of the three core methods is missing, it logs and patches
        /// nothing. The room preference is patched separately and can be skipped on its own.
        /// </summary>
        internal static void Apply(Harmony harmony, GameObject host, bool moreShopInstalled, Action<string> log)
        {
            _log = log;
            _moreShop = moreShopInstalled;
            const string hostNote = " Host only. Applies from the next shop.";
            _enabled = ModuleSettings.File.Bind(
                Section,
                "Enabled",
                false,
                "Fill every item slot in the shop and roll for extra shelves, which are filled too, using only the game's own furniture. Does not need MoreShopItems, and stands down while it is installed." + hostNote);
            _roomyLayout = ModuleSettings.File.Bind(
                Section,
                "Prefer roomy layout",
                true,
                "Use the Corner Stands main shop and Diner side room when the shop's native room pools offer them. Gives shelves more usable indoor space. Turn off to restore the usual mix of rooms, including secret variants." + hostNote);
            _ignoreMoney = ModuleSettings.File.Bind(
                Section,
                "Stock items the team cannot afford",
                true,
                "The game usually skips three in four items that cost more than the team has. Turn this off to keep that rule." + hostNote);
            _minimum = ModuleSettings.File.Bind(
                Section,
                "Minimum extra shelves",
                ShopExpansionPolicy.DefaultMinimum,
                new ConfigDescription(
                    "Extra shelves every shop tries to reach." + hostNote,
                    new AcceptableValueRange<int>(0, ShopExpansionPolicy.MostShelves)));
            _maximum = ModuleSettings.File.Bind(
                Section,
                "Maximum extra shelves",
                ShopExpansionPolicy.DefaultMaximum,
                new ConfigDescription(
                    "The most extra shelves a shop can roll. A shop stops early if it runs out of room." + hostNote,
                    new AcceptableValueRange<int>(0, ShopExpansionPolicy.MostShelves)));
            _chance = ModuleSettings.File.Bind(
                Section,
                "Chance of each shelf above the minimum percent",
                ShopExpansionPolicy.DefaultChance,
                new ConfigDescription(
                    "Each shelf between the minimum and maximum is rolled separately." + hostNote,
                    new AcceptableValueRange<int>(0, 100)));
            // One range shared by every category setting. A value of 0 makes LimitFor return 0,
            // which leaves that item's own limits untouched.
            var limitRange = new AcceptableValueRange<int>(0, ShopExpansionPolicy.MostOfOneItem);
            foreach (ShopExpansionPolicy.Category category in ShopExpansionPolicy.Categories)
            {
                ConfigEntry<int> cap = ModuleSettings.File.Bind(
                    LimitSection,
                    category.Name,
                    category.Default,
                    new ConfigDescription(
                        "Most copies of each item of this type, counting those the team already owns. Covers modded items too. 0 keeps each item's own limit. Items limited to a number of purchases keep their own limit." + hostNote,
                        limitRange));
                // A type listed in more than one category ends up with the last category's
                // setting, because later assignments overwrite earlier ones.
                foreach (int type in category.Types)
                {
                    Limits[type] = cap;
                }
            }
            ForgetOldSettings();
            // Sync is added on every machine. Follow itself returns early on the host and in
            // single player.
            host.AddComponent<Sync>();
            // If ShopInitialize has overloads, the one with the most parameters is patched.
            MethodInfo shopStart = AccessTools.GetDeclaredMethods(typeof(ShopManager))
                .Where(method => method.Name == "ShopInitialize")
                .OrderByDescending(method => method.GetParameters().Length)
                .FirstOrDefault();
            MethodInfo statsLoad = AccessTools.DeclaredMethod(typeof(ShopManager), "GetAllItemsFromStatsManager");
            MethodInfo truck = AccessTools.DeclaredMethod(typeof(ItemManager), "GetPurchasedItems");
            if (shopStart == null || statsLoad == null || truck == null)
            {
                log("Shop expansion inactive when hosting: the game's shop methods have changed.");
                return;
            }
            harmony.Patch(
                shopStart,
                prefix: new HarmonyMethod(typeof(ShopExpansion), nameof(BeforeShop)));
            // The finalizers run even when the game method throws. Item limits, money and targets
            // are then still restored for the next call.
            harmony.Patch(
                statsLoad,
                prefix: new HarmonyMethod(typeof(ShopExpansion), nameof(StockStart)),
                finalizer: new HarmonyMethod(typeof(ShopExpansion), nameof(StockEnd)));
            harmony.Patch(
                truck,
                prefix: new HarmonyMethod(typeof(ShopExpansion), nameof(TruckStart)),
                finalizer: new HarmonyMethod(typeof(ShopExpansion), nameof(TruckEnd)));
            // Patched only when the method exists with the expected signature, because PreferRoom
            // assigns a List<PrefabRef> to the result. Priority.Last runs it after postfixes of
            // higher priority, so its narrowed list is the one that stays.
            MethodInfo filter = AccessTools.DeclaredMethod(typeof(LevelGenerator), "FilterModulesWIP", new[] { typeof(List<PrefabRef>) });
            if (filter?.ReturnType == typeof(List<PrefabRef>))
            {
                harmony.Patch(
                    filter,
                    postfix: new HarmonyMethod(typeof(ShopExpansion), nameof(PreferRoom)) { priority = Priority.Last });
            }
            else
            {
                log("Shop expansion: roomy layout unavailable for this game's room selection API.");
            }
            // The stand-down notice is shown only when the feature was switched on, since
            // otherwise MoreShopItems changes nothing.
            log(_moreShop && _enabled.Value
                ? "Shop expansion stands down while MoreShopItems is installed. Remove it to use the expansion."
                : "Shop expansion available (default off): host sets shelves and stock; clients only need the pack.");
        }

        /// <summary>
        /// Narrows the generator's candidate list to one preferred shop room. This happens only on
        /// the host, in a shop, and when the call is filtering the tier-1 normal or dead-end pool
        /// while tiers 2 and 3 are empty. If the preferred room is not among the candidates, the
        /// list is left as it was.
        /// </summary>
        private static void PreferRoom(LevelGenerator __instance, List<PrefabRef> __0, ref List<PrefabRef> __result)
        {
            // Keep the side-room availability predicates at each native call; do not drive the
            // generator from one room at a time, because each accepted module opens new exits.
            if (!Active || !_roomyLayout.Value || __0 == null || __result == null || __result.Count <= 1 || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            Level level = __instance.Level;
            if (level == null || !SemiFunc.IsLevelShop(level))
            {
                return;
            }
            string preferred;
            // The pool is matched by reference against the level's own list, so a copied list with
            // the same rooms does not match.
            if (__0 == level.ModulesNormal1 && (level.ModulesNormal2?.Count ?? 0) == 0 && (level.ModulesNormal3?.Count ?? 0) == 0)
            {
                preferred = "Level/Shop/Modules/Module - Shop - N - Corner Stands";
            }
            else if (__0 == level.ModulesDeadEnd1 && (level.ModulesDeadEnd2?.Count ?? 0) == 0 && (level.ModulesDeadEnd3?.Count ?? 0) == 0)
            {
                preferred = "Level/Shop/Modules/Module - Shop - DE - Diner";
            }
            else
            {
                return;
            }
            // Ordinal match on the resource path. A renamed or moved room simply leaves the result
            // unchanged.
            PrefabRef chosen = __result.Find(room => room != null && string.Equals(room.ResourcePath, preferred, StringComparison.Ordinal));
            if (chosen != null)
            {
                __result = new List<PrefabRef> { chosen };
            }
        }

        /// <summary>
        /// Removes orphaned entries of earlier setting names from the loaded config: the whole
        /// "Shop shelves" section, Mods/MoreShopItems, and keys in this section starting with "Most
        /// ". The file is saved only if something was removed, and any failure is logged rather
        /// than thrown.
        /// </summary>
        private static void ForgetOldSettings()
        {
            try
            {
                // Prerelease builds used this section name. BepInEx reports its saved entries as
                // orphaned until they are saved again; remove them and save the file.
                if (AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(ModuleSettings.File)
                    is IDictionary<ConfigDefinition, string> orphaned)
                {
                    var stale = orphaned.Keys.Where(entry =>
                        entry.Section == "Shop shelves"
                        || (entry.Section == "Mods" && entry.Key == "MoreShopItems")
                        || (entry.Section == Section && entry.Key.StartsWith("Most ", StringComparison.Ordinal))).ToList();
                    foreach (ConfigDefinition entry in stale)
                    {
                        orphaned.Remove(entry);
                    }
                    if (stale.Count > 0)
                    {
                        ModuleSettings.File.Save();
                    }
                }
            }
            catch (Exception error)
            {
                _log?.Invoke("Shop expansion: old shop settings left in the settings file, where they do nothing: " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Gives the configured cap for an item's type, or 0 when the item must keep its own
        /// limits. The caller ignores 0. The excluded items are null, disabled, purchase-limited or
        /// secret ones, those not normally sold (maxAmountInShop of 0 or less), and types with no
        /// category.
        /// </summary>
        private static int LimitFor(Item item)
        {
            return item != null
                && !item.disabled
                && !item.maxPurchase
                && item.maxAmountInShop > 0
                && item.itemSecretShopType == SemiFunc.itemSecretShopType.NotSecret
                && Limits.TryGetValue((int)item.itemType, out ConfigEntry<int> limit)
                ? limit.Value
                : 0;
        }

        /// <summary>
        /// Host-only prefix of the stock load. When active, it replaces each eligible item's shop
        /// limit with the configured cap, which can lower it as well as raise it. It also saves the
        /// money and, by the setting, sets it to int.MaxValue so price checks pass. When inactive,
        /// it instead puts back the amount fields an earlier active shop overwrote.
        /// </summary>
        private static void StockStart(ShopManager __instance)
        {
            if (SemiFunc.IsNotMasterClient() || StatsManager.instance == null)
            {
                return;
            }
            if (!Active)
            {
                if (_gameTargets != null)
                {
                    Write(__instance, _gameTargets);
                    _gameTargets = null;
                }
                return;
            }
            foreach (Item item in StatsManager.instance.itemDictionary.Values)
            {
                int limit = LimitFor(item);
                if (limit > 0)
                {
                    ShopLimits[item] = item.maxAmountInShop;
                    item.maxAmountInShop = limit;
                }
            }
            _stocking = true;
            _money = __instance.totalCurrency;
            if (_ignoreMoney.Value)
            {
                __instance.totalCurrency = int.MaxValue;
            }
        }

        /// <summary>
        /// Finalizer that always restores item limits first, even on a client or when inactive. The
        /// money and targets are restored only if StockStart marked this call as stocking.
        /// </summary>
        private static void StockEnd(ShopManager __instance)
        {
            foreach (KeyValuePair<Item, int> limit in ShopLimits)
            {
                if (limit.Key != null)
                {
                    limit.Key.maxAmountInShop = limit.Value;
                }
            }
            ShopLimits.Clear();
            if (!_stocking)
            {
                return;
            }
            _stocking = false;
            __instance.totalCurrency = _money;
            // Captured only once: a second capture after an earlier run would store the 400s
            // instead of the game's values.
            if (_gameTargets == null)
            {
                _gameTargets = new[] { __instance.itemSpawnTargetAmount, __instance.itemUpgradesAmount, __instance.itemHealthPacksAmount, __instance.itemConsumablesAmount };
            }
            // The same order as the captured array: spawn, upgrades, health packs, crystals.
            Write(__instance, new[] { 400, 400, 400, 400 });
            _log?.Invoke($"Shop expansion stock: {__instance.potentialItems.Count} items, {__instance.potentialItemUpgrades.Count} upgrades, {__instance.potentialItemConsumables.Count} crystals, {__instance.potentialItemHealthPacks.Count} health packs available.");
        }

        /// <summary>
        /// targets must hold spawn, upgrade, health-pack and crystal amounts in that order, the same
        /// order used when they were captured.
        /// </summary>
        private static void Write(ShopManager shop, int[] targets)
        {
            shop.itemSpawnTargetAmount = targets[0];
            shop.itemUpgradesAmount = targets[1];
            shop.itemHealthPacksAmount = targets[2];
            shop.itemConsumablesAmount = targets[3];
        }

        /// <summary>
        /// Host-only prefix of the truck's purchased-item read. It only ever raises maxAmount: an
        /// item is changed only when its cap exceeds its own limit. A cap of 0 therefore never
        /// applies here.
        /// </summary>
        private static void TruckStart()
        {
            if (!Active || SemiFunc.IsNotMasterClient() || StatsManager.instance == null)
            {
                return;
            }
            foreach (Item item in StatsManager.instance.itemDictionary.Values)
            {
                int limit = LimitFor(item);
                if (limit > item.maxAmount)
                {
                    TruckLimits[item] = item.maxAmount;
                    item.maxAmount = limit;
                }
            }
        }

        private static void TruckEnd()
        {
            foreach (KeyValuePair<Item, int> limit in TruckLimits)
            {
                if (limit.Key != null)
                {
                    limit.Key.maxAmount = limit.Value;
                }
            }
            TruckLimits.Clear();
        }

        /// <summary>
        /// Host-only prefix of shop setup. Place fills the spot list with four floats per shelf: x,
        /// y, z and a yaw value. Publish runs even when inactive or after Place failed, so clients
        /// receive whatever was placed, possibly an empty list.
        /// </summary>
        private static void BeforeShop()
        {
            if (!SemiFunc.RunIsShop() || SemiFunc.IsNotMasterClient())
            {
                return;
            }
            var spots = new List<float>();
            try
            {
                if (Active)
                {
                    Place(spots);
                }
            }
            catch (Exception error)
            {
                // Each shelf adds four floats, so Count / 4 is the number placed before the
                // failure.
                _log?.Invoke($"Shop expansion stopped after {spots.Count / 4} shelves: {error.GetBaseException().Message}");
            }
            try
            {
                Publish(spots.ToArray());
            }
            catch (Exception error)
            {
                _log?.Invoke("Shop expansion could not tell clients about its shelves: " + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Rolls a shelf target and builds shelves until the target or the slot ceiling is reached.
        /// It places wall-backed one-sided shelves first, then two-sided units, then free-standing
        /// one-sided shelves, each candidate checked by Refusal. Every placed shelf appends its
        /// record to spots.
        /// </summary>
        private static void Place(List<float> spots)
        {
            // Removes shelves this machine built for an earlier shop before rolling new ones.
            Clear();
            int target = ShopExpansionPolicy.Roll(_minimum.Value, _maximum.Value, _chance.Value, () => Dice.Next(100));
            if (target == 0)
            {
                return;
            }
            // Any other player without shop-expansion support cancels extra shelves. Stock limits
            // still apply because those hooks do not depend on Place.
            if (OlderPlayer(StartupSettings.HasShopExpansion, "1.4.35") is string staleClient)
            {
                _log?.Invoke("Shop expansion: no extra shelves because " + staleClient + ". Stock limits still apply.");
                return;
            }
            // A player without wall-shelf support cancels only the one-sided shelves. Both wall
            // passes below check staleWall.
            string staleWall = OlderPlayer(StartupSettings.HasWallShelves, "1.4.41");
            if (staleWall != null)
            {
                _log?.Invoke("Shop expansion: no wall shelves because " + staleWall + ".");
            }
            Module[] rooms = UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None);
            Transform template = Template(rooms);
            if (template == null)
            {
                _log?.Invoke("Shop expansion: this shop has no shelf to copy, so no extra shelves.");
                return;
            }
            ItemVolume[] native = UnityEngine.Object.FindObjectsByType<ItemVolume>(FindObjectsSortMode.None);
            // Every native item slot and extraction point becomes a no-build zone. It applies
            // within 2.2 vertically, with a radius that depends on the slot kind or the extraction
            // gap.
            var keep = native.Select(volume => new Keep(
                volume.transform.position,
                ShopExpansionPolicy.SlotClearance((int)volume.itemVolume),
                "item slot",
                2.2f)).ToList();
            keep.AddRange(UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Select(point => new Keep(
                point.transform.position,
                ShopExpansionPolicy.ExtractGap,
                "extraction",
                2.2f)));
            // Rooms that may host shelves. Rooms holding both the shelf and an extraction point
            // come first, then rooms with more item slots, then by name, so rooms that tie on the
            // first two keys keep a stable order.
            Module[] shelfRooms = rooms
                .Where(room => ShopExpansionPolicy.Hosts(room.name))
                .OrderByDescending(room => room.transform.Find(ShelfPath) != null && room.GetComponentInChildren<ExtractionPoint>() != null)
                .ThenByDescending(room => room.GetComponentsInChildren<ItemVolume>(true).Length)
                .ThenBy(room => room.name, StringComparer.Ordinal)
                .ToArray();
            if (shelfRooms.Length == 0)
            {
                return;
            }
            foreach (Module room in shelfRooms)
            {
                // Door zones use a vertical reach of 0.8, so a door on one floor does not block a
                // shelf a storey above or below.
                keep.AddRange(Doors(room).Select(point => new Keep(point, ShopExpansionPolicy.DoorGap, "door", 0.8f)));
                foreach (Transform child in room.GetComponentsInChildren<Transform>())
                {
                    if (ShopWalkMap.OrdinaryDoorName(child.name))
                    {
                        keep.Add(new Keep(child.position, 1.25f, "door swing", 0.8f));
                    }
                }
            }
            // Syncs transform changes to the physics scene before the walk map and the raycasts
            // below query colliders.
            Physics.SyncTransforms();
            ShopWalkMap walk = ShopWalkMap.Create(shelfRooms);
            // byRoom[i] belongs to shelfRooms[i] and is ordered from the walls inward.
            ShopReachability.Cell[][] byRoom = shelfRooms.Select((room, index) => OrderByWalls(walk.Places(index))).ToArray();
            // The largest number of cells in any room. Each pass offers positions up to that size,
            // and rooms with fewer cells return false past their own end.
            int openings = byRoom.Max(points => points.Length);
            if (openings == 0)
            {
                _log?.Invoke("Shop expansion: no verified walkable shop interior; keeping the original shelves and slots.");
                return;
            }
            var shelves = new int[shelfRooms.Length];
            var placed = new List<ShopReachability.Shelf>();
            var refused = new Dictionary<string, int>();
            var blockers = new List<string>();
            int walls = 0;
            int added = 0;
            // Only non-secret native slots count toward the slot ceiling that Fits checks.
            int filled = native.Count(volume => volume.itemSecretShopType == SemiFunc.itemSecretShopType.NotSecret);
            // Counts refusals by reason. All "blocked by ..." reasons are grouped as "solid
            // object", and up to six distinct blocker names are kept as examples.
            void Refuse(string reason)
            {
                string key = reason.StartsWith(Blocked, StringComparison.Ordinal) ? "solid object" : reason;
                refused.TryGetValue(key, out int seen);
                refused[key] = seen + 1;
                if (key != reason && !blockers.Contains(reason) && blockers.Count < 6)
                {
                    blockers.Add(reason);
                }
            }
            // Stop check for the passes: true once the rolled target is met, or when adding the
            // given slots would break the ceiling. That case is also counted as a refusal.
            bool Limited(int slots)
            {
                if (placed.Count >= target)
                {
                    return true;
                }
                if (ShopExpansionPolicy.Fits(filled + added, slots))
                {
                    return false;
                }
                Refuse("slot ceiling");
                return true;
            }
            // Tries a two-sided unit. Two positions share each cell: at / 2 picks the cell and at
            // % 2 adds 0 or 90 degrees to the room's yaw. For example, at = 5 uses cell 2 turned
            // 90 degrees.
            bool Place(int index, int at)
            {
                if (at / 2 >= byRoom[index].Length)
                {
                    return false;
                }
                ShopReachability.Cell cell = byRoom[index][at / 2];
                Vector3 point = new(cell.X, cell.Y, cell.Z);
                float yaw = shelfRooms[index].transform.eulerAngles.y + (at % 2) * 90f;
                var unit = ShopExpansionPolicy.Unit(point.x, point.z, yaw);
                var reach = ShopExpansionPolicy.Reach(point.x, point.z, yaw);
                string refusal = Refusal(walk, index, unit, reach, yaw, point.y, true, keep, placed, out float floor);
                if (refusal != null)
                {
                    Refuse(refusal);
                    return false;
                }
                point.y = floor;
                // Two shelf copies back to back. Child 0 gets the goods slots and child 1, turned
                // 180 degrees, gets the upgrade slots.
                GameObject made = Build(template, point, yaw, 2);
                AddSlots(made.transform.GetChild(0), ShopExpansionPolicy.GoodsSide);
                AddSlots(made.transform.GetChild(1), ShopExpansionPolicy.UpgradeSide);
                placed.Add(new ShopReachability.Shelf { Unit = unit, Clearance = reach, Floor = floor, TwoSided = true });
                added += ShopExpansionPolicy.SlotsPerUnit;
                spots.AddRange(new[] { point.x, point.y, point.z, yaw });
                shelves[index]++;
                return true;
            }
            // Tries a one-sided shelf. Four positions share each cell: at / 4 picks the cell and
            // at % 4 picks a quarter turn. For example, at = 7 uses cell 1 at 270 degrees. When
            // backed, the point must first be moved flush against a wall by Snug.
            bool Wall(int index, int at, bool backed)
            {
                if (at / 4 >= byRoom[index].Length)
                {
                    return false;
                }
                ShopReachability.Cell cell = byRoom[index][at / 4];
                float yaw = shelfRooms[index].transform.eulerAngles.y + (at % 4) * 90f;
                var point = new Vector3(cell.X, cell.Y, cell.Z);
                if (backed && !Snug(ref point, yaw, point.y))
                {
                    return false;
                }
                var unit = ShopExpansionPolicy.WallUnit(point.x, point.z, yaw);
                var reach = ShopExpansionPolicy.WallClearance(point.x, point.z, yaw);
                string refusal = Refusal(walk, index, unit, reach, yaw, point.y, false, keep, placed, out float floor);
                if (refusal != null)
                {
                    Refuse(refusal);
                    return false;
                }
                point.y = floor;
                GameObject made = Build(template, point, yaw, 1);
                AddSlots(made.transform.GetChild(0), ShopExpansionPolicy.UpgradeSide);
                placed.Add(new ShopReachability.Shelf { Unit = unit, Clearance = reach, Floor = floor });
                added += ShopExpansionPolicy.SlotsPerWallShelf;
                // Mark turns the yaw into the value that lets IsWall on clients tell a one-sided
                // shelf from a unit. Yaw recovers the angle.
                spots.AddRange(new[] { point.x, point.y, point.z, ShopExpansionPolicy.Mark(yaw) });
                shelves[index]++;
                walls++;
                return true;
            }
            if (staleWall == null)
            {
                ShopExpansionPolicy.TakeTurns(
                    shelfRooms.Length,
                    openings * 4,
                    () => Limited(ShopExpansionPolicy.SlotsPerWallShelf),
                    (room, at) => Wall(room, at, true));
            }
            // The room index is shifted by one, so each turn that TakeTurns gives to a room lands
            // on the next room instead.
            ShopExpansionPolicy.TakeTurns(
                shelfRooms.Length,
                openings * 2,
                () => Limited(ShopExpansionPolicy.SlotsPerUnit),
                (room, at) => Place((room + 1) % shelfRooms.Length, at));
            if (staleWall == null)
            {
                ShopExpansionPolicy.TakeTurns(
                    shelfRooms.Length,
                    openings * 4,
                    () => Limited(ShopExpansionPolicy.SlotsPerWallShelf),
                    (room, at) => Wall((room + 1) % shelfRooms.Length, at, false));
            }
            string reasons = refused.Count == 0
                ? "none"
                : string.Join(
                    ", ",
                    refused
                        .OrderByDescending(pair => pair.Value)
                        .Select(pair => $"{pair.Key} x{pair.Value}"));
            string examples = blockers.Count == 0 ? "" : " Examples: " + string.Join("; ", blockers) + ".";
            string counts = string.Join(
                ", ",
                shelfRooms.Select((room, index) => room.name.Replace("Module - Shop - ", "").Replace(" (Clone)", "") + " " + shelves[index]));
            _log?.Invoke($"Shop expansion: rolled {target}, placed {placed.Count} shelves ({walls} one-sided) with {added} slots, on top of the shop's {filled}. By room: {counts}. Refusals: {reasons}.{examples}");
        }

        /// <summary>
        /// Sorts a room's cells by distance to the nearest edge of their bounding rectangle, so
        /// cells nearest the walls come first. For example, with X from 0 to 10 and Z from 0 to 6,
        /// cell (2, 3) scores min(2, 8, 3, 3) = 2. Ties fall back to height, then X, then Z, so the
        /// order does not depend on the input order.
        /// </summary>
        private static ShopReachability.Cell[] OrderByWalls(List<ShopReachability.Cell> cells)
        {
            if (cells.Count == 0)
            {
                return Array.Empty<ShopReachability.Cell>();
            }
            float minX = cells.Min(cell => cell.X);
            float maxX = cells.Max(cell => cell.X);
            float minZ = cells.Min(cell => cell.Z);
            float maxZ = cells.Max(cell => cell.Z);
            return cells
                .OrderBy(cell => Mathf.Min(Mathf.Min(cell.X - minX, maxX - cell.X), Mathf.Min(cell.Z - minZ, maxZ - cell.Z)))
                .ThenBy(cell => cell.Y)
                .ThenBy(cell => cell.X)
                .ThenBy(cell => cell.Z)
                .ToArray();
        }

        /// <summary>
        /// Casts back from 0.5 in front of the point along the shelf's rear, for up to 1.2, so it
        /// reaches 0.7 behind it. The hit face must point the same way as the shelf (dot at least
        /// 0.9, within about 26 degrees). The point is then moved to WallSkin in front of the hit
        /// and keeps its height. Returns false and leaves the point unchanged when no such wall is
        /// found.
        /// </summary>
        private static bool Snug(ref Vector3 back, float yaw, float roomY)
        {
            Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            if (!Physics.Raycast(new Vector3(back.x, roomY + ShopExpansionPolicy.WallRayHeight, back.z) + forward * 0.5f,
                -forward, out RaycastHit hit, 1.2f, ~0, QueryTriggerInteraction.Ignore)
                || Vector3.Dot(hit.normal, forward) < 0.9f)
            {
                return false;
            }
            Vector3 resting = hit.point + forward * ShopExpansionPolicy.WallSkin;
            back = new Vector3(resting.x, back.y, resting.z);
            return true;
        }

        /// <summary>
        /// Finds solid ground under a plan point. The hit must be reasonably flat (normal Y at
        /// least 0.85, up to about 32 degrees of slope), must not be support the walk map puts
        /// outside, and the point FloorStep above it must be indoors for this room. height is 0
        /// when nothing qualifies.
        /// </summary>
        private static bool Ground(ShopWalkMap walk, int room, float x, float z, float roomY, out float height)
        {
            bool found = Physics.Raycast(new Vector3(x, roomY + FloorRay, z), Vector3.down, out RaycastHit hit, 0.57f, ~0, QueryTriggerInteraction.Ignore)
                && hit.normal.y >= 0.85f
                && !ShopWalkMap.SupportOutside(hit.collider)
                && walk.Indoors(room, hit.point + Vector3.up * FloorStep);
            height = found ? hit.point.y : 0f;
            return found;
        }

        /// <summary>
        /// Accepts a shelf footprint only if its centre and all eight points at its ends, sides and
        /// corners find ground within FloorStep of the centre's height. The along-vectors are the
        /// length direction turned a quarter, scaled by half the depth. For example, a centre floor
        /// at 0.00 with one corner at 0.15 is refused.
        /// </summary>
        private static bool Floor(ShopWalkMap walk, int room, ShopExpansionPolicy.Box unit, float roomY, out float floor)
        {
            floor = 0f;
            float x = unit.LengthX * unit.HalfLength;
            float z = unit.LengthZ * unit.HalfLength;
            float alongX = unit.LengthZ * unit.HalfDepth;
            float alongZ = -unit.LengthX * unit.HalfDepth;
            if (!Ground(walk, room, unit.X, unit.Z, roomY, out floor))
            {
                return false;
            }
            // Checked at the ends and sides as well as at the middle.
            for (int forward = -1; forward <= 1; forward++)
            {
                for (int across = -1; across <= 1; across++)
                {
                    if (forward == 0 && across == 0)
                    {
                        continue;
                    }
                    if (!Ground(walk, room, unit.X + x * forward + alongX * across, unit.Z + z * forward + alongZ * across, roomY, out float height)
                        || Mathf.Abs(height - floor) > FloorStep)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null when a shelf may stand here, or else the first failing reason. The cheap
        /// plan tests come first: other shelves, then keep zones. Then come the floor raycasts, the
        /// physics box and finally the walk-map route test. floor is set only once the floor check
        /// passes.
        /// </summary>
        private static string Refusal(ShopWalkMap walk, int room, ShopExpansionPolicy.Box unit, ShopExpansionPolicy.Box reach, float yaw, float roomY, bool twoSided, List<Keep> keep, List<ShopReachability.Shelf> placed, out float floor)
        {
            floor = 0f;
            foreach (ShopReachability.Shelf shelf in placed)
            {
                // A different height is another level: their boxes may overlap in plan view.
                if (Mathf.Abs(shelf.Floor - roomY) < 2.7f
                    && (ShopExpansionPolicy.Overlap(reach, shelf.Unit) || ShopExpansionPolicy.Overlap(unit, shelf.Clearance)))
                {
                    return "another shelf";
                }
            }
            foreach (Keep anchor in keep)
            {
                // Keep zones use the room height for the vertical test and measure the plan
                // distance from the shelf box, not from its centre.
                if (Mathf.Abs(anchor.Point.y - roomY) <= anchor.Vertical
                    && ShopExpansionPolicy.DistanceSquared(unit, anchor.Point.x, anchor.Point.z) < anchor.Radius * anchor.Radius)
                {
                    return anchor.Reason;
                }
            }
            if (!Floor(walk, room, unit, roomY, out floor))
            {
                return "outside or uneven floor";
            }
            // `floor` is the shelf's own ground, not the room's.
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            var half = new Vector3(reach.HalfLength, BoxHalfHeight, reach.HalfDepth);
            if (Physics.OverlapBoxNonAlloc(new Vector3(reach.X, floor + BoxHeight, reach.Z), half, ClearanceHits, rotation, ~0, QueryTriggerInteraction.Ignore) > 0)
            {
                return Blocked + ClearanceHits[0].name;
            }
            // twoSided tells the walk test whether the shelf is reached from both faces or only
            // its front.
            return walk.Test(unit, reach, floor, twoSided) ? null : "no clear walking route";
        }

        /// <summary>
        /// Returns world positions of a module's doorways. A side counts when its connection flag
        /// is true or its wall's "Connected" child is active. It also counts when neither the wall
        /// nor the flag can be found, so an unknown side is treated as a door.
        /// </summary>
        private static List<Vector3> Doors(Module module)
        {
            var doors = new List<Vector3>();
            Transform owner = module.transform;
            for (int side = 0; side < Sides.Length; side++)
            {
                Transform surface = owner.Find("WALLS/" + Sides[side]) ?? owner.Find("---- Level ------------/WALLS/" + Sides[side]);
                Transform portal = surface != null ? surface.Find("Connected") : null;
                bool connected = Connections[side]?.GetValue(module) is bool value && value;
                if (connected
                    || portal != null && portal.gameObject.activeInHierarchy
                    || surface == null && Connections[side] == null)
                {
                    doors.Add(owner.TransformPoint(DoorPoints[side]));
                }
            }
            return doors;
        }

        /// <summary>
        /// Returns the first module's native shelf found. The module array comes unsorted, so which
        /// shelf is picked when several exist is not fixed.
        /// </summary>
        private static Transform Template(IEnumerable<Module> modules)
        {
            foreach (Module room in modules)
            {
                Transform shelf = room.transform.Find(ShelfPath);
                if (shelf != null)
                {
                    return shelf;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a root at the point and yaw, under the level parent when there is one, and fills
        /// it with one or two copies of the template. The second copy is turned 180 degrees. All
        /// scripts on the copies are destroyed, so only their meshes and colliders remain, and each
        /// copy is activated even if the template was inactive. The root is tracked in Built.
        /// </summary>
        private static GameObject Build(Transform template, Vector3 point, float yaw, int shelves)
        {
            var unit = new GameObject("PTP Shop Expansion Shelf " + (Built.Count + 1));
            GameObject level = LevelGenerator.Instance?.LevelParent;
            if (level != null)
            {
                // Parented with local values kept, then placed in world space on the next line, so
                // the parent's transform does not offset the shelf.
                unit.transform.SetParent(level.transform, false);
            }
            unit.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, yaw, 0f));
            for (int i = 0; i < shelves; i++)
            {
                GameObject shelf = UnityEngine.Object.Instantiate(template.gameObject, unit.transform);
                shelf.name = "Shelf " + i;
                shelf.transform.localPosition = Vector3.zero;
                shelf.transform.localRotation = Quaternion.Euler(0f, i * 180f, 0f);
                shelf.transform.localScale = Vector3.one;
                foreach (MonoBehaviour script in shelf.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    UnityEngine.Object.Destroy(script);
                }
                shelf.SetActive(true);
            }
            Built.Add(unit);
            return unit;
        }

        /// <summary>
        /// Adds one new ItemVolume child per slot, at the slot's local position and rotation under
        /// the given shelf copy. Slot.Kind is cast straight to the game's volume enum.
        /// </summary>
        private static void AddSlots(Transform shelf, System.Collections.Generic.IEnumerable<ShopExpansionPolicy.Slot> slots)
        {
            foreach (ShopExpansionPolicy.Slot slot in slots)
            {
                var child = new GameObject("PTP Item Volume");
                child.transform.SetParent(shelf, false);
                child.transform.localPosition = new Vector3(slot.X, slot.Y, slot.Z);
                child.transform.localRotation = Quaternion.Euler(slot.Pitch, slot.Yaw, slot.Roll);
                child.AddComponent<ItemVolume>().itemVolume = (SemiFunc.itemVolume)slot.Kind;
            }
        }

        /// <summary>
        /// Destroys every shelf root this machine built and empties the list. Roots already
        /// destroyed with their scene compare equal to null and are skipped.
        /// </summary>
        private static void Clear()
        {
            foreach (GameObject unit in Built)
            {
                if (unit != null)
                {
                    UnityEngine.Object.Destroy(unit);
                }
            }
            Built.Clear();
        }

        /// <summary>
        /// Publishes the host's shelf records, tagged with 1 and the completed level count, as a
        /// player property. An empty list is sent only when a property already exists, so clients
        /// drop old shelves while a host that never expanded sends nothing.
        /// </summary>
        private static void Publish(float[] spots)
        {
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
            {
                return;
            }
            if (spots.Length == 0 && !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(Key))
            {
                return;
            }
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [Key] = new object[] { 1, RunManager.instance.levelsCompleted, spots } });
        }

        /// <summary>
        /// Returns a message naming the first remote player whose lobby settings property fails the
        /// given support check, or null. A missing property is passed as null. Outside a room,
        /// everyone counts as supported.
        /// </summary>
        private static string OlderPlayer(Func<object, bool> supported, string version)
        {
            if (!PhotonNetwork.InRoom)
            {
                return null;
            }
            foreach (Player peer in PhotonNetwork.PlayerList)
            {
                if (!peer.IsLocal && !supported(peer.CustomProperties.TryGetValue(LobbyStartupSettings.Key, out object value) ? value : null))
                {
                    return "player " + peer.ActorNumber + " needs patchandtweakpack " + version + " or newer";
                }
            }
            return null;
        }

        /// <summary>
        /// A no-build zone: the shelf box must stay Radius away in plan, checked only when its
        /// height is within Vertical of the point.
        /// </summary>
        private sealed class Keep
        {
            internal readonly Vector3 Point;
            internal readonly float Radius;
            internal readonly float Vertical;
            internal readonly string Reason;
            internal Keep(Vector3 point, float radius, string reason, float vertical = 2.2f)
            {
                Point = point;
                Radius = radius;
                Reason = reason;
                Vertical = vertical;
            }
        }

        /// <summary>
        /// Calls Follow every half second of unscaled time, so pausing or slowing time does not
        /// stop it. The first frame runs at once because _next starts at 0.
        /// </summary>
        private sealed class Sync : MonoBehaviour
        {
            private float _next;
            private void Update()
            {
                if (Time.unscaledTime >= _next)
                {
                    _next = Time.unscaledTime + 0.5f;
                    Follow();
                }
            }
        }

        /// <summary>
        /// Client side: rebuilds the host's shelf bodies from its published property. It skips
        /// records tagged for another level count and unchanged records. Only shelf geometry is
        /// built here; no item volumes are added.
        /// </summary>
        private static void Follow()
        {
            try
            {
                if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || SemiFunc.IsMasterClient())
                {
                    return;
                }
                // Leaving the shop forgets the record and the tracked roots without destroying
                // them, so the next shop's record is always built fresh.
                if (!SemiFunc.RunIsShop())
                {
                    _followed = null;
                    Built.Clear();
                    return;
                }
                if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || PhotonNetwork.MasterClient == null || RunManager.instance == null)
                {
                    return;
                }
                if (!PhotonNetwork.MasterClient.CustomProperties.TryGetValue(Key, out object raw)
                    || !ShopExpansionPolicy.Read(raw, out int shop, out float[] shelves)
                    || shop != RunManager.instance.levelsCompleted)
                {
                    return;
                }
                // Equal joined floats mean the same shelves, so nothing is rebuilt. An empty
                // record joins to "", which differs from null and clears any old shelves once.
                string signature = string.Join(",", shelves);
                if (signature == _followed)
                {
                    return;
                }
                Clear();
                Transform template = shelves.Length == 0 ? null : Template(UnityEngine.Object.FindObjectsByType<Module>(FindObjectsSortMode.None));
                if (shelves.Length != 0 && template == null)
                {
                    // _followed stays unset here, so the next poll tries again once a shelf can be
                    // found.
                    return;
                }
                // Reads complete four-float records only. Any trailing partial record is ignored.
                for (int i = 0; i + 3 < shelves.Length; i += 4)
                {
                    Build(template, new Vector3(shelves[i], shelves[i + 1], shelves[i + 2]),
                        ShopExpansionPolicy.Yaw(shelves[i + 3]), ShopExpansionPolicy.IsWall(shelves[i + 3]) ? 1 : 2);
                }
                _followed = signature;
                if (shelves.Length != 0)
                {
                    _log?.Invoke($"Shop expansion: built the host's {shelves.Length / 4} extra shelves.");
                }
            }
            catch (Exception error)
            {
                // Logs only the first failure. Later polls keep retrying silently.
                if (!_followFailed)
                {
                    _followFailed = true;
                    _log?.Invoke("Shop expansion could not build the host's shelves: " + error.GetBaseException().Message);
                }
            }
        }
    }
}

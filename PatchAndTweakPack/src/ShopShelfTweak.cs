/*
 * Reads shelf settings from the pack's config file, then reaches into the MoreShopItems assembly
 * by reflection. It caches that assembly's shelf-config fields, spawn delegate, helper methods and
 * prefab in static fields that every later step reads. Two Harmony prefixes go on its
 * parameterless SpawnShelf: FollowHost lets a client whose own shelving is off still drain queued
 * host shelves, and TakeOver replaces the whole method on an enabled host. TakeOver rolls a count
 * and fills it in three passes, sharing one list of footprints so that later shelves stay clear of
 * earlier ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ValuablesPatchpack
{
    /// <summary>
    /// Optional tweaks to MoreShopItems' shelf placement.
    ///
    /// When enabled, the host rolls its own number of extra shelves and
    /// takes over MoreShopItems' SpawnShelf. It first tries MoreShopItems'
    /// own spots, then the Center Extract cleanup spot without its stand
    /// rule but away from doors, and finally free-standing island spots in
    /// the Corner Stands, Middle Stands and Center Extract modules. Clients
    /// whose own shelving switch is off still process the host's queued
    /// shelves.
    /// </summary>
    internal static class ShopShelfTweak
    {
        /// <summary>
        /// Config section for every entry bound here; ForgetOldSwitch also uses it to find the
        /// retired "Enabled" key.
        /// </summary>
        private const string Section = "Shop shelves";
        private const string EnabledKey = "Use with MoreShopItems";
        /// <summary>
        /// Config name of the rescue spot; TakeOver compares entry names to it exactly.
        /// </summary>
        private const string SwCorner = "Center Extract Item Volume Cleanup";
        /// <summary>
        /// Module names are looked up with GameObject.Find, so they must match the instantiated
        /// names, including the (Clone) suffix.
        /// </summary>
        private const string Corner = "Module - Shop - N - Corner Stands (Clone)";
        private const string Middle = "Module - Shop - N - Middle Stands (Clone)";
        private const string Center = "Module - Shop - N - Center Extract (Clone)";
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic
            | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Read afresh on each TakeOver call rather than cached, so edited values are used at the
        /// next shelf spawn.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _minimum, _maximum, _chance;
        private static Action<string> _log;
        /// <summary>
        /// The other mod's live list of ShelfSpawnConfig objects. AddIslandConfigs appends to this
        /// same list object, and TakeOver walks it in order, so list order is the first pass's
        /// priority.
        /// </summary>
        private static IList Configs;
        /// <summary>
        /// The other mod's "Spawn Additional Shelving" switch, taken from its boolConfigEntries
        /// dictionary; both prefixes read it.
        /// </summary>
        private static ConfigEntry<bool> Shelving;
        /// <summary>
        /// Shelf prefab instantiated directly when not in multiplayer.
        /// </summary>
        private static GameObject Prefab;
        private static MethodInfo _hide, _props;
        /// <summary>
        /// Bound to ProcessPendingShelves; only FollowHost calls it.
        /// </summary>
        private static Action _pending;
        /// <summary>
        /// Bound to the nested ShelfSpawner.Spawn and used by Spawn whenever SemiFunc.IsMultiplayer
        /// is true.
        /// </summary>
        private static Func<Vector3, Quaternion, Transform, string, GameObject> _spawn;
        /// <summary>
        /// FieldInfo handles on ShelfSpawnConfig, filled by Bind. Apply goes on to use them only if
        /// every one resolved, so later reads need no null checks.
        /// </summary>
        private static FieldInfo _name, _module, _parent, _anchor, _offset,
            _rotate, _localPosition, _euler, _disable, _partial, _canSpawn,
            _findAnchor, _spawnPosition, _afterSpawn;

        /// <summary>
        /// Settings are bound before the plugin check, so they appear in the file even without the
        /// other mod. Patching then fails closed in two stages. FollowHost needs only SpawnShelf,
        /// the listener method and the shelving switch. TakeOver also needs the master switch, the
        /// spawner, both helper methods, the prefab and a method body that Recognized accepts. Any
        /// missing piece is logged, and TakeOver is not patched, so the original placement stays.
        /// </summary>
        internal static void Apply(Harmony harmony, object plugin, Action<string> log)
        {
            _log = log;
            _enabled = ModuleSettings.File.Bind(Section, EnabledKey, false,
                "Host only. Off by default. Use the extra shelf numbers below instead of "
                + "MoreShopItems' Max Additional Shelves In Shop, and use spots that don't need "
                + "a free wall. Requires MoreShopItems and its patch master on the host. For a "
                + "bigger shop without MoreShopItems, see Shop expansion. Applies from the next "
                + "shop.");
            // Drops the retired "Enabled" key of this section from the file's orphaned entries;
            // _log is already set, so a failure here can be reported.
            ForgetOldSwitch();
            // Both bounds are clamped to 0..6 by their ranges, the same ceiling passed to
            // ShopShelfPolicy.Roll.
            _minimum = ModuleSettings.File.Bind(Section, "Minimum extra shelves", 1,
                new ConfigDescription("Host only. Extra shelves every shop tries to reach, on "
                    + "top of the game's own upgrade stand. Applies from the next shop.",
                    new AcceptableValueRange<int>(0, 6)));
            _maximum = ModuleSettings.File.Bind(Section, "Maximum extra shelves", 2,
                new ConfigDescription("Host only. The most extra shelves a shop can roll. A "
                    + "shop stops early if it runs out of safe spots: 2 to 5 is usually the limit, "
                    + "depending on its rooms. Applies from the next shop.",
                    new AcceptableValueRange<int>(0, 6)));
            _chance = ModuleSettings.File.Bind(Section, "Chance of each shelf above the minimum percent",
                50, new ConfigDescription("Host only. Each shelf between the minimum and "
                    + "maximum is rolled separately. With 1 to 2 shelves, 50 gives an even split. "
                    + "Applies from the next shop.",
                    new AcceptableValueRange<int>(0, 100)));
            // With no plugin there is nothing to reflect on: the settings stay bound, but nothing
            // is patched.
            if (plugin == null) return;

            System.Reflection.Assembly mod = plugin.GetType().Assembly;
            Type patch = mod.GetType("MoreShopItems.ShopManagerPatch");
            Type config = mod.GetType("MoreShopItems.ShelfSpawnConfig");
            Type data = mod.GetType("MoreShopItems.ShelfSpawnData");
            // SpawnConfigs is read as a static field, and its list object is kept, so entries
            // added later land in the list that field holds.
            Configs = data?.GetField("SpawnConfigs",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                ?.GetValue(null) as IList;
            // Bind must succeed before AddIslandConfigs, which writes through the cached
            // FieldInfos.
            if (config == null || Configs == null || !Bind(config))
            {
                log("Shop shelves inactive: unsupported MoreShopItems layout; its own shelf placement retained.");
                return;
            }
            AddIslandConfigs(config);

            // Only the SpawnShelf overload with no parameters is patched.
            MethodInfo island = patch == null ? null : AccessTools.DeclaredMethod(patch, "SpawnShelf", Type.EmptyTypes);
            MethodInfo processShelves = mod.GetType("MoreShopItems.ShelfEventListener")
                ?.GetMethod("ProcessPendingShelves", BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
            // A missing field, a value that is not a dictionary, a missing key, or a value of
            // another type all leave Shelving null, which blocks both patches.
            Shelving = (plugin.GetType()
                .GetField("boolConfigEntries", BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static)?.GetValue(plugin)
                as IDictionary)?["Spawn Additional Shelving"] as ConfigEntry<bool>;
            // This prefix is installed before the master-switch check, which is why clients still
            // get host shelves when that switch is off.
            if (island != null && processShelves != null && Shelving != null)
            {
                _pending = AccessTools.MethodDelegate<Action>(processShelves, null, true);
                harmony.Patch(island, prefix: new HarmonyMethod(typeof(ShopShelfTweak),
                    "FollowHost"));
            }

            // Returning here leaves only FollowHost in place.
            if (!ModuleSettings.MoreShopItemsEnabled)
            {
                log("MoreShopItems master is off: no extra shelves when you host, but "
                    + "as a client you still get the host's shelves.");
                return;
            }
            MethodInfo spawner = patch?.GetNestedType("ShelfSpawner",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                ?.GetMethod("Spawn", BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static, null, new[] {
                        typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(string) },
                    null);
            _hide = patch?.GetMethod("HidePlaceholder", BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static, null, new[] { config, typeof(Transform) },
                    null);
            _props = patch?.GetMethod("ProcessShelfProps", BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static, null, new[] {
                        typeof(GameObject), config }, null);
            Prefab = plugin.GetType().GetField("CustomItemShelf",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                    ?.GetValue(null) as GameObject;
            // Recognized inspects SpawnShelf's body, so a body whose call pattern differs from the
            // expected one is left alone rather than replaced.
            if (island == null || spawner == null || _hide == null || _props == null
                || Prefab == null || Shelving == null || !Recognized(island))
            {
                log("Shop shelves inactive: unsupported MoreShopItems layout; its own shelf placement retained.");
                return;
            }
            _spawn = AccessTools.MethodDelegate<Func<Vector3, Quaternion, Transform, string, GameObject>>(
                spawner, null, true);
            // A Harmony prefix that returns false skips the original SpawnShelf; TakeOver returns
            // true whenever the original should run instead.
            harmony.Patch(island, prefix: new HarmonyMethod(typeof(ShopShelfTweak), "TakeOver"));
            log(_enabled.Value
                ? "MoreShopItems shop shelves ready: host rolls extra shelves and can use spots that need no free wall."
                : "MoreShopItems shelf tweak available (default off): MoreShopItems places its own shelves.");
        }

        /// <summary>
        /// OrphanedEntries is not public on BepInEx's ConfigFile, so it is reached by reflection.
        /// The file is saved only when the key was actually removed, and any failure is only
        /// logged.
        /// </summary>
        private static void ForgetOldSwitch()
        {
            try
            {
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                    ?.GetValue(ModuleSettings.File)
                    as IDictionary<ConfigDefinition, string>;
                if (orphans != null && orphans.Remove(new ConfigDefinition(Section, "Enabled")))
                    ModuleSettings.File.Save();
            }
            catch (Exception error)
            {
                _log?.Invoke("Shop shelves: old switch left in the settings file, where it does nothing: "
                    + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// A field with the right name but another type counts as missing. Returns true only when
        /// all fourteen cached fields resolve and NetworkPlaceholderOverride exists as a string;
        /// AddIslandConfigs writes that field but it is not cached.
        /// </summary>
        private static bool Bind(Type config)
        {
            FieldInfo Field(string name, Type type)
            {
                FieldInfo field = config.GetField(name,
                    BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static);
                return field != null && field.FieldType == type ? field : null;
            }

            _name = Field("Name", typeof(string));
            _module = Field("ModuleName", typeof(string));
            _parent = Field("ParentPath", typeof(string));
            _anchor = Field("AnchorPath", typeof(string));
            _offset = Field("OffsetRelativeToParent", typeof(bool));
            _rotate = Field("RotateRelativeToParent", typeof(bool));
            _localPosition = Field("TargetLocalPos", typeof(Vector3));
            _euler = Field("TargetRotEuler", typeof(Vector3));
            _disable = Field("PropsToDisable", typeof(string[]));
            _partial = Field("PartialPropsToDisable", typeof(string[]));
            _canSpawn = Field("CanSpawn", typeof(Func<GameObject, bool>));
            _findAnchor = Field("FindAnchor", typeof(Func<GameObject, Transform, Transform>));
            _spawnPosition = Field("GetSpawnPos", typeof(Func<Transform, Transform, Vector3>));
            _afterSpawn = Field("AfterSpawn", typeof(Action<GameObject, Transform, Transform, GameObject>));
            return new[] {
                _name, _module, _parent, _anchor, _offset, _rotate,
                _localPosition, _euler, _disable, _partial, _canSpawn,
                _findAnchor, _spawnPosition, _afterSpawn
            }.All(field => field != null)
                && config.GetField("NetworkPlaceholderOverride",
                BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Instance | BindingFlags.Static)?.FieldType == typeof(string);
        }

        /// <summary>
        /// Counts the methods called in the target's IL by name; one Spawn, HidePlaceholder,
        /// ProcessShelfProps and ProcessPendingShelves plus three Find calls and three
        /// activeInHierarchy reads must match exactly, or TakeOver is not installed.
        /// </summary>
        private static bool Recognized(MethodBase target)
        {
            // ReadMethodBody yields opcode and operand pairs; only MethodInfo operands give names,
            // so field operands and constructors drop out.
            List<string> calls = PatchProcessor.ReadMethodBody(target)
                .Select(pair => (pair.Value as MethodInfo)?.Name)
                .Where(name => name != null).ToList();
            return calls.Count(name => name == "Spawn") == 1
                && calls.Count(name => name == "HidePlaceholder") == 1
                && calls.Count(name => name == "ProcessShelfProps") == 1
                && calls.Count(name => name == "Find") == 3
                && calls.Count(name => name == "get_activeInHierarchy") == 3
                && calls.Count(name => name == "ProcessPendingShelves") == 1;
        }

        /// <summary>
        /// Appends one config per island with empty paths and a CanSpawn that returns false. Names
        /// already in the list are skipped, so a second call adds no duplicates.
        /// </summary>
        private static void AddIslandConfigs(Type config)
        {
            List<string> existing = Configs.Cast<object>()
                .Select(entry => (string)_name.GetValue(entry)).ToList();
            foreach (Island island in Islands)
            {
                if (existing.Contains(island.Name)) continue;
                object entry = Activator.CreateInstance(config, true);
                _name.SetValue(entry, island.Name);
                _module.SetValue(entry, island.Module);
                _parent.SetValue(entry, "");
                _anchor.SetValue(entry, "");
                config.GetField("NetworkPlaceholderOverride",
                    BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static).SetValue(entry, "");
                // A rule that refuses every room, so these entries never pass a CanSpawn check.
                _canSpawn.SetValue(entry, new Func<GameObject, bool>(_ => false));
                Configs.Add(entry);
            }
        }

        /// <summary>
        /// A void prefix, so the original SpawnShelf still runs afterwards. It acts only for a
        /// non-host multiplayer client in the shop whose own shelving is off. Errors are logged and
        /// swallowed so the original still gets its turn.
        /// </summary>
        private static void FollowHost()
        {
            if (Shelving.Value || !SemiFunc.RunIsShop()
                || !SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClient()) return;
            try
            {
                _pending();
            }
            catch (Exception error)
            {
                _log?.Invoke("Shop shelves: queued host shelves failed: "
                    + error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Lets the original run unless this tweak and the other mod's shelving are both on, the
        /// level is a shop, and this is the host or a single-player game. An exception returns true
        /// only if nothing was placed yet, so the original may still try; once a shelf exists, the
        /// original is skipped so it doesn't add more on top.
        /// </summary>
        private static bool TakeOver()
        {
            if (!_enabled.Value || !Shelving.Value || !SemiFunc.RunIsShop()
                || (SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClient())) return true;
            var placed = new List<ShopShelfPolicy.Footprint>();
            var refused = new List<string>();
            try
            {
                // Dice.Next(100) yields 0 to 99 for each roll; 6 matches the settings' upper
                // bound.
                int extra = ShopShelfPolicy.Roll(_minimum.Value, _maximum.Value,
                    _chance.Value, () => Dice.Next(100), 6);
                var filled = new List<string>();
                // A snapshot array is iterated, so changes to Configs during spawning don't
                // disturb the loop.
                foreach (var entry in Configs.Cast<object>().ToArray())
                {
                    string name = (string)_name.GetValue(entry);
                    if (placed.Count >= extra) break;
                    // Island entries are left for the third pass, where Place handles them.
                    if (Islands.Any(island => island.Name == name)) continue;
                    // Table returns null when placed, an empty string when the module isn't in
                    // this shop (not reported), or a refusal reason.
                    string trouble = Table(entry, false, placed);
                    if (trouble == null) filled.Add(name);
                    else if (trouble.Length > 0) refused.Add(name + ": " + trouble);
                }
                // Rescue pass: the cleanup spot may have failed its own rule above, so it is tried
                // again with the rule skipped, unless it was already filled.
                object rescue = Configs.Cast<object>().FirstOrDefault(entry =>
                    (string)_name.GetValue(entry) == SwCorner);
                if (placed.Count < extra && rescue != null && !filled.Contains(SwCorner))
                {
                    string trouble = Table(rescue, true, placed);
                    if (trouble == null) filled.Add(SwCorner);
                    else if (trouble.Length > 0)
                        refused.Add("Center Extract Item Volume Cleanup (no stand check): "
                            + trouble);
                }
                // Island pass. MissingPlayer is checked once, so if a player lacks support, every
                // island whose module is present is refused with that same reason.
                if (placed.Count < extra)
                {
                    string missing = MissingPlayer();
                    foreach (Island island in Islands)
                    {
                        if (placed.Count >= extra) break;
                        // Islands whose module isn't in this shop are skipped without a message.
                        if (GameObject.Find(island.Module) == null) continue;
                        string trouble = missing ?? Place(island, placed);
                        if (trouble == null) filled.Add(island.Name);
                        else refused.Add(island.Name + ": " + trouble);
                    }
                }
                _log?.Invoke("Shop shelves: rolled " + extra + ", placed "
                    + placed.Count + " (" + (filled.Count == 0 ? "none" : string.Join(", ", filled))
                    + "). Refused: " + (refused.Count == 0 ? "none" : string.Join("; ", refused)) + ".");
            }
            catch (Exception error)
            {
                _log?.Invoke("Shop shelves stopped after " + placed.Count + " shelves: "
                    + error.GetBaseException().Message);
                return placed.Count == 0;
            }
            return false;
        }

        /// <summary>
        /// Places one config: module, rule, parent, anchor and prop checks, then pose, overlap, an
        /// optional door check, spawn, placeholder hiding, prop processing and the AfterSpawn hook.
        /// An inactive parent path is reported as a wall with a door. With ignoreRule, CanSpawn is
        /// skipped and BlocksDoor is checked instead.
        /// </summary>
        private static string Table(object entry, bool ignoreRule,
            List<ShopShelfPolicy.Footprint> placed)
        {
            GameObject room = GameObject.Find((string)_module.GetValue(entry));
            if (room == null) return "";
            var rule = (Func<GameObject, bool>)_canSpawn.GetValue(entry);
            if (rule != null && !ignoreRule && !rule(room)) return "its rule said no";
            string parentPath = (string)_parent.GetValue(entry);
            string anchorPath = (string)_anchor.GetValue(entry);
            bool hasParent = !string.IsNullOrEmpty(parentPath);
            bool hasAnchor = !string.IsNullOrEmpty(anchorPath);
            // An empty ParentPath makes the module root the parent, and the activity check below
            // is then skipped.
            Transform parent = hasParent ? room.transform.Find(parentPath) : room.transform;
            if (parent == null) return "parent missing";
            if (hasParent && !parent.gameObject.activeInHierarchy) return "wall has a door";
            var resolver = (Func<GameObject, Transform, Transform>)_findAnchor.GetValue(entry);
            // Anchor order: a FindAnchor delegate wins, then AnchorPath under the parent, else the
            // parent itself.
            Transform anchor = resolver != null ? resolver(room, parent)
                : hasAnchor ? parent.Find(anchorPath) : parent;
            if (anchor == null) return "anchor missing";
            bool anchored = hasAnchor || resolver != null;
            if (anchored && !anchor.gameObject.activeInHierarchy) return "anchor hidden";
            string[] exact = (string[])_disable.GetValue(entry);
            string[] partial = (string[])_partial.GetValue(entry);
            // With no anchor, at least one active child must equal an exact name or contain a
            // partial one from the prop lists; if neither list is set, this check is skipped.
            if (!anchored && (exact != null || partial != null)
                && !room.GetComponentsInChildren<Transform>(true).Any(child =>
                    child.gameObject.activeInHierarchy
                    && ((exact != null && exact.Contains(child.name))
                        || (partial != null && partial.Any(part => child.name.Contains(part))))))
                return "props missing";

            var placement = (Func<Transform, Transform, Vector3>)_spawnPosition.GetValue(entry);
            // GetSpawnPos wins; otherwise TargetLocalPos is taken from the parent's space when
            // OffsetRelativeToParent is true, else the anchor's. Example: an unrotated, unscaled
            // anchor at (10, 0, 0) with TargetLocalPos (0, 0, 1) gives (10, 0, 1).
            Vector3 position = placement != null ? placement(parent, anchor)
                : (((bool)_offset.GetValue(entry) ? parent : anchor)
                    .TransformPoint((Vector3)_localPosition.GetValue(entry)));
            // The rotation base follows the same parent-or-anchor choice, using
            // RotateRelativeToParent, and TargetRotEuler is applied on top of it.
            Quaternion rotation = ((bool)_rotate.GetValue(entry) ? parent : anchor)
                .rotation * Quaternion.Euler((Vector3)_euler.GetValue(entry));
            ShopShelfPolicy.Footprint footprint = Footprint(position, rotation);
            if (placed.Any(other => ShopShelfPolicy.Overlap(footprint, other)))
                return "another shelf is there";
            // Door spacing is enforced only on the rescue pass, where the entry's own rule was
            // skipped.
            if (ignoreRule && BlocksDoor(room, footprint)) return "too close to a door";
            GameObject shelf = Spawn(position, rotation, parent,
                (string)_name.GetValue(entry));
            // Runs after Spawn with the same entry and anchor the checks used.
            _hide.Invoke(null, new object[] { entry, anchor });
            _props.Invoke(null, new object[] { room, entry });
            var done = (Action<GameObject, Transform, Transform, GameObject>)_afterSpawn.GetValue(entry);
            done?.Invoke(room, parent, anchor, shelf);
            // Recorded only after a successful spawn, so later entries and islands test against
            // it.
            placed.Add(footprint);
            return null;
        }

        /// <summary>
        /// Puts an island at a fixed local point of its module root, turned by Yaw about the
        /// vertical axis relative to the module. It refuses overlap, door proximity and any
        /// non-trigger collider in a box around the shelf. The caller has already checked that the
        /// module exists.
        /// </summary>
        private static string Place(Island island, List<ShopShelfPolicy.Footprint> placed)
        {
            GameObject room = GameObject.Find(island.Module);
            // Example: a module root at (20, 0, 0) with no rotation and Position (-0.7, 0, 0.4)
            // gives (19.3, 0, 0.4).
            Vector3 position = room.transform.TransformPoint(island.Position);
            Quaternion rotation = room.transform.rotation * Quaternion.Euler(0.0f, island.Yaw, 0.0f);
            ShopShelfPolicy.Footprint footprint = Footprint(position, rotation);
            if (placed.Any(other => ShopShelfPolicy.Overlap(footprint, other)))
                return "another shelf is there";
            if (BlocksDoor(room, footprint)) return "too close to a door";
            // Pushes pending transform changes into physics, so OverlapBox sees shelves spawned
            // earlier in this pass.
            Physics.SyncTransforms();
            // The box is centred 0.15 back along the shelf's local x and 1.8 up, with half extents
            // 0.7, 1.5 and 3.4, on all layers, ignoring triggers; the first hit supplies the name
            // in the refusal.
            Collider blocker = Physics.OverlapBox(position + rotation
                    * new Vector3(-0.15f, 1.8f, 0.0f), new Vector3(0.7f, 1.5f, 3.4f),
                rotation, ~0, QueryTriggerInteraction.Ignore).FirstOrDefault();
            if (blocker != null) return "blocked by " + blocker.name;
            Spawn(position, rotation, room.transform, island.Name);
            placed.Add(footprint);
            return null;
        }

        /// <summary>
        /// In multiplayer the other mod's spawner creates the shelf; otherwise the cached prefab is
        /// instantiated under the parent.
        /// </summary>
        private static GameObject Spawn(Vector3 point, Quaternion rotation,
            Transform parent, string name)
        {
            return SemiFunc.IsMultiplayer() ? _spawn(point, rotation, parent, name)
                : UnityEngine.Object.Instantiate(Prefab, point, rotation, parent);
        }

        /// <summary>
        /// Reduces a pose to its ground-plane point and horizontal facing, dropping height.
        /// Example: yaw 90 turns forward into (1, 0, 0), so the facing is (1, 0).
        /// </summary>
        private static ShopShelfPolicy.Footprint Footprint(Vector3 point, Quaternion rotation)
        {
            Vector3 forward = rotation * Vector3.forward;
            return new ShopShelfPolicy.Footprint(point.x, point.z, forward.x, forward.z);
        }

        /// <summary>
        /// Sides and Doors are matched by index. A side counts only while its
        /// WALLS/&lt;side&gt;/Connected child is active; its door point is 7.5 units from the
        /// module centre, and a footprint closer than 1.6 by ShopShelfPolicy.Distance is refused.
        /// </summary>
        private static bool BlocksDoor(GameObject room, ShopShelfPolicy.Footprint footprint)
        {
            for (int index = 0; index < Sides.Length; index++)
            {
                Transform door = room.transform.Find("WALLS/" + Sides[index] + "/Connected");
                if (door == null || !door.gameObject.activeInHierarchy) continue;
                Vector3 point = room.transform.TransformPoint(Doors[index]);
                if (ShopShelfPolicy.Distance(footprint, point.x, point.z) < 1.6f) return true;
            }
            return false;
        }

        /// <summary>
        /// Outside a Photon room it returns null, meaning no obstacle. Otherwise each remote
        /// player's lobby property is checked, and the first one without shop-shelf support gives
        /// the refusal reason; a missing property is passed on as null.
        /// </summary>
        private static string MissingPlayer()
        {
            if (!PhotonNetwork.InRoom) return null;
            foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
            {
                if (player.IsLocal) continue;
                object value;
                if (!StartupSettings.HasShopShelves(
                    player.CustomProperties.TryGetValue(LobbyStartupSettings.Key, out value)
                        ? value : null))
                    return "player " + player.ActorNumber
                        + " needs patchandtweakpack 1.4.33 or newer";
            }
            return null;
        }

        /// <summary>
        /// Index-aligned with Doors: TOP pairs with +z, BOT with -z, LEFT with -x and RIGHT with
        /// +x.
        /// </summary>
        private static readonly string[] Sides = { "TOP", "BOT", "LEFT", "RIGHT" };

        private static readonly Vector3[] Doors =
        {
            new Vector3(0.0f, 0.0f, 7.5f),
            new Vector3(0.0f, 0.0f, -7.5f),
            new Vector3(-7.5f, 0.0f, 0.0f),
            new Vector3(7.5f, 0.0f, 0.0f)
        };

        /// <summary>
        /// Island spots as module-local x and z with yaw in degrees; array order is try order, and
        /// the names are how the first pass and AddIslandConfigs recognise them.
        /// </summary>
        private static readonly Island[] Islands =
        {
            new Island("PTP Corner Center West", Corner, -0.7f, 0.4f, 0.0f),
            new Island("PTP Corner Center East", Corner, 0.7f, 0.4f, 180.0f),
            new Island("PTP Corner West Aisle", Corner, -4.6f, 0.4f, 180.0f),
            new Island("PTP Middle West Aisle", Middle, -3.9f, 0.0f, 180.0f),
            new Island("PTP Middle North Aisle", Middle, -2.6f, 5.2f, 270.0f),
            new Island("PTP Middle South Aisle", Middle, -2.4f, -5.0f, 90.0f),
            new Island("PTP Center East Aisle", Center, 4.6f, -2.2f, 0.0f)
        };

        /// <summary>
        /// One generator shared by every TakeOver call.
        /// </summary>
        private static readonly System.Random Dice = new System.Random();

        /// <summary>
        /// A fixed spot description; Position's y is always 0, so the shelf sits at the module
        /// root's local height.
        /// </summary>
        private sealed class Island
        {
            internal readonly string Name, Module;
            internal readonly Vector3 Position;
            internal readonly float Yaw;

            internal Island(string name, string module, float x, float z, float yaw)
            {
                Name = name; Module = module;
                Position = new Vector3(x, 0.0f, z); Yaw = yaw;
            }
        }
    }
}

/*
 * Adds per-item tuning (volume, hold distance and hold offsets, damage, battery use, base price
 * and a muzzle toggle) on top of existing item code through Harmony prefixes, postfixes and IL
 * transpilers. Bind creates one set of config entries per Item, and Register maps every component
 * of a spawned item to that entry through weak tables. Each patch resolves its component to a
 * host-approved value with For, or falls back to neutral. The Update loop publishes the approved
 * values as Photon custom properties, or reads them from the master client, and CurrentHost checks
 * they still belong to the present room and host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Action = System.Action;
using StringComparer = System.StringComparer;
using Type = System.Type;

namespace ValuablesPatchpack
{
    /// <summary>
    /// Lives as one component on the plugin's GameObject so its Update can poll every half second;
    /// nearly all state is static and shared with the Harmony callbacks.
    /// </summary>
    internal sealed class ItemTuning : MonoBehaviour
    {
        /// <summary>
        /// One item's bound config entries. A null entry means that control was never bound for the
        /// item, and every reader substitutes the neutral value.
        /// </summary>
        internal sealed class Entry
        {
            /// <summary>
            /// Key into _effective, _muzzles and the network arrays. Two Items that produce the
            /// same Id are both left out of publishing.
            /// </summary>
            internal string Id;
            /// <summary>
            /// Percent quieter, 0 to 100. Null, like Hold and X/Y/Z, for vanilla health packs and
            /// upgrades.
            /// </summary>
            internal ConfigEntry<int> Audio;
            /// <summary>
            /// Hold is the retained distance baseline where 0 keeps authored handling. X, Y and Z
            /// are offsets relative to the player's view.
            /// </summary>
            internal ConfigEntry<float> Hold, X, Y, Z;
            /// <summary>
            /// Bound only for items judged weapon-like in Bind.
            /// </summary>
            internal ConfigEntry<float> Damage;
            /// <summary>
            /// Bound only for items that are guns or carry an ItemBattery.
            /// </summary>
            internal ConfigEntry<float> Drain;
            /// <summary>
            /// Bound for every entry; SettingsSection and NotePrefab read its Definition.Section,
            /// so it must stay non-null.
            /// </summary>
            internal ConfigEntry<float> Price;
            /// <summary>
            /// Bound only when MuzzleRepair.Supports the item, possibly later through NotePrefab
            /// once the prefab is known.
            /// </summary>
            internal ConfigEntry<bool> Muzzle;
        }

        /// <summary>
        /// Prefab and owner name collected by NotePrefab, possibly before Bind runs for the same
        /// Item.
        /// </summary>
        private sealed class Source
        {
            internal ItemAttributes Prefab;
            internal string Owner;
        }

        /// <summary>
        /// Shared by all components of one spawned item or projectile. Battery is set only when
        /// exactly one ItemBattery belongs to that item, which ClampedBatteryLoss requires before
        /// adjusting.
        /// </summary>
        private sealed class BoundItem
        {
            internal Entry Entry;
            internal ItemBattery Battery;
        }

        /// <summary>
        /// Entry becomes null when one Sound is found under two different entries, and the Sound is
        /// then played unscaled.
        /// </summary>
        private sealed class SoundOwner { internal Entry Entry; }
        /// <summary>
        /// Item becomes null once a projectile prefab is referenced by more than one weapon.
        /// </summary>
        private sealed class ProjectileOwner { internal Item Item; }

        /// <summary>
        /// The host writes both keys; clients read this one first and fall back to the legacy key.
        /// </summary>
        private const string NetworkKey = "DorbeRo.patchandtweakpack.itemTuning.v2";
        private const string LegacyNetworkKey = "DorbeRo.patchandtweakpack.itemTuning.v1";
        /// <summary>
        /// Caps both the override list and the muzzle id list in one announcement.
        /// </summary>
        private const int MaximumOverrides = 256;
        private static readonly Dictionary<Item, Source> Prefabs = new Dictionary<Item, Source>();
        /// <summary>
        /// Holds at most one Entry per Item, because Bind returns early for a known Item.
        /// </summary>
        private static readonly Dictionary<Item, Entry> Definitions = new Dictionary<Item, Entry>();
        /// <summary>
        /// Weak keys, so entries disappear with destroyed components. Values are replaced with
        /// Remove then Add, because Add throws on an existing key.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, BoundItem> Instances = new ConditionalWeakTable<Component, BoundItem>();
        private static readonly ConditionalWeakTable<Sound, SoundOwner> Sounds = new ConditionalWeakTable<Sound, SoundOwner>();
        /// <summary>
        /// Per-type cache of Sound, Sound[] and List&lt;Sound&gt; fields, so reflection runs once
        /// per component type.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> SoundFields = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Types whose methods were already scanned and patched, so a type is never patched twice.
        /// </summary>
        private static readonly HashSet<Type> InspectedControllers = new HashSet<Type>();
        private static readonly ConditionalWeakTable<GameObject, ProjectileOwner> ProjectileOwners = new ConditionalWeakTable<GameObject, ProjectileOwner>();
        private static readonly ConditionalWeakTable<GameObject, Entry> LiveProjectiles = new ConditionalWeakTable<GameObject, Entry>();
        /// <summary>
        /// Live audio listeners that RefreshAudio re-applies after host values change. Dead
        /// references are pruned there and in CaptureAudio.
        /// </summary>
        private static readonly List<WeakReference<ItemTuningAudio>> AudioInstances = new List<WeakReference<ItemTuningAudio>>();
        /// <summary>
        /// Keys of messages already logged, so each warning appears once per session.
        /// </summary>
        private static readonly HashSet<string> Reports = new HashSet<string>();
        private static ConfigEntry<bool> _enabled;
        private static Action<string> _log;
        private static Harmony _harmony;
        /// <summary>
        /// Current host-approved values by Entry.Id. Update replaces the dictionary and
        /// ClearHostSettings empties it; readers must also pass CurrentHost.
        /// </summary>
        private static Dictionary<string, ItemTuningPolicy.Shared> _effective =
            new Dictionary<string, ItemTuningPolicy.Shared>();
        private static HashSet<string> _muzzles = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Room, received payload and received muzzle payload, compared by reference to detect a
        /// change.
        /// </summary>
        private static object _room, _received, _receivedMuzzles;
        /// <summary>
        /// _publishedRevision starts at -1 so the first host poll always publishes. It is reset to
        /// -1 whenever the room or host changes.
        /// </summary>
        private static int _host, _revision, _publishedRevision = -1;
        /// <summary>
        /// True only while _effective holds a complete set of values for the current room and host.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Unscaled time of the next poll; set to 0 to force an immediate poll.
        /// </summary>
        private float _next;
        /// <summary>
        /// Accessors for non-public PhysGrabber members that the hold and aim patches read without
        /// reflection on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<PhysGrabber, PhysGrabObject> Grabbed =
            AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
        private static readonly AccessTools.FieldRef<PhysGrabber, bool> Holding =
            AccessTools.FieldRefAccess<PhysGrabber, bool>("grabbed");
        private static readonly AccessTools.FieldRef<PhysGrabber, Transform> GrabPointOverride =
            AccessTools.FieldRefAccess<PhysGrabber, Transform>("overrideGrabPointTransform");
        private static readonly AccessTools.FieldRef<PhysGrabber, float> DisabledForces =
            AccessTools.FieldRefAccess<PhysGrabber, float>("physGrabForcesDisabledTimer");
        private static readonly Func<PhysGrabber, bool> ClimbActive = (Func<PhysGrabber, bool>)Delegate.CreateDelegate(
            typeof(Func<PhysGrabber, bool>), AccessTools.Method(typeof(PhysGrabber), "ClimbGrabCursorActive", Type.EmptyTypes));
        private static readonly Func<PhysGrabber, bool> Mounted = (Func<PhysGrabber, bool>)Delegate.CreateDelegate(
            typeof(Func<PhysGrabber, bool>), AccessTools.PropertyGetter(typeof(PhysGrabber), "MountedVehicleGrab"));
        // Aiming is the game's own crosshair raycast, so offsetting held guns with the hold-position
        // sliders also moved where they aim. This reroutes its result for held guns that have a hold
        // offset. Host decides.
        private static ConfigEntry<bool> _aim;
        /// <summary>
        /// Set after the first exception in AimPoint, after which every call returns the unmodified
        /// point.
        /// </summary>
        private static bool _aimFailed;
        /// <summary>
        /// Battery accessors used by FullBars to find the owning item, rewrite the bar count and
        /// raise the game's own change notification.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemBattery, ItemAttributes> BatteryItem =
            AccessTools.FieldRefAccess<ItemBattery, ItemAttributes>("itemAttributes");
        private static readonly AccessTools.FieldRef<ItemBattery, int> BatteryCount =
            AccessTools.FieldRefAccess<ItemBattery, int>("batteryLifeInt");
        private static readonly AccessTools.FieldRef<ItemAttributes, bool> ShopStock =
            AccessTools.FieldRefAccess<ItemAttributes, bool>("shopItem");
        private static readonly Action<ItemBattery, int, bool, bool> BatteryNotify =
            (Action<ItemBattery, int, bool, bool>)Delegate.CreateDelegate(
                typeof(Action<ItemBattery, int, bool, bool>), AccessTools.Method(
                    typeof(ItemBattery), "BatteryFullPercentChange",
                    new[] { typeof(int), typeof(bool), typeof(bool) }));

        /// <summary>
        /// Bumping the revision makes the host's next poll rebuild and republish every value.
        /// </summary>
        internal static void HostSettingsChanged() => _revision++;

        /// <summary>
        /// Must run first. It stores the logger and the Harmony instance that InspectControllers
        /// later uses to patch controller methods found in item prefabs. It then installs all fixed
        /// patches and adds the polling component.
        /// </summary>
        internal static void Apply(Harmony harmony, GameObject owner, Action<string> log)
        {
            _log = log;
            _harmony = harmony;
            _enabled = ModuleSettings.File.Bind("Shop item availability", "Item adjustments", true,
                "Enable per-item audio, hold position, muzzle, damage, battery-use and base price " +
                "settings. All follow the current host. Offline uses your own choices. Defaults " +
                "preserve authored values, except imported Riff Ripper and gun settings. Requires " +
                "this version on every player.");
            // Toggling the module republishes; when disabled the host publishes an empty set,
            // which clears every client.
            _enabled.SettingChanged += (_, __) => _revision++;
            // Binding happens per spawned item, after ItemAttributes.Start.
            harmony.Patch(AccessTools.Method(typeof(ItemAttributes), "Start", Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(ItemTuning), nameof(Register)));
            // Both sound prefixes multiply one float argument by the item's audio scale before the
            // sound starts.
            harmony.Patch(AccessTools.Method(typeof(Sound), nameof(Sound.Play),
                new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) }),
                prefix: new HarmonyMethod(typeof(ItemTuning), nameof(PlaySound)));
            harmony.Patch(AccessTools.Method(typeof(Sound), nameof(Sound.PlayLoop),
                new[] { typeof(bool), typeof(float), typeof(float), typeof(float), typeof(float) }),
                prefix: new HarmonyMethod(typeof(ItemTuning), nameof(LoopSound)));
            // The distance prefix and the Update postfix together keep the host hold distance
            // applied while the item is held.
            harmony.Patch(AccessTools.Method(typeof(PhysGrabber), nameof(PhysGrabber.OverrideGrabDistance), new[] { typeof(float) }),
                prefix: new HarmonyMethod(typeof(ItemTuning), nameof(OverrideDistance)));
            harmony.Patch(AccessTools.Method(typeof(PhysGrabber), "Update", Type.EmptyTypes),
                postfix: new HarmonyMethod(typeof(ItemTuning), nameof(HoldUpdate)));
            // Runs last so the offset is added to the target after other postfixes have set it.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(PhysGrabber), "GamepadGrabTargetGet",
                    new[] { typeof(Transform), typeof(Transform) }),
                postfix: new HarmonyMethod(typeof(ItemTuning), nameof(HoldPosition)) { priority = Priority.Last });
            // Host-controlled gun aim (see the fields above).
            _aim = ModuleSettings.File.Bind("Held gun aim", "Aim at the crosshair", true,
                "Host only. A held gun turns toward what is under your crosshair, wherever its Hold " +
                "position X/Y/Z puts it on screen. Without this, moving a gun with those sliders also " +
                "moves where it aims. Covers every gun that uses the game's own gun code, vanilla and " +
                "modded, for every player. Guns with no hold offset already aim at the crosshair and " +
                "are unchanged. Live.");
            // Optional; when the method is missing, aim correction is skipped and only a log line
            // is written.
            var gunAim = AccessTools.DeclaredMethod(typeof(ItemGun), "AimTargetUpdate", Type.EmptyTypes);
            if (gunAim != null)
                harmony.Patch(gunAim, transpiler: new HarmonyMethod(typeof(ItemTuning), nameof(AimLoads)));
            else log?.Invoke("Held gun aim unavailable: the game's gun aiming has changed.");
            // Both HurtCollider methods get the same rewrite, which routes their damage field
            // reads through EnemyDamage and PlayerDamage.
            foreach (var hurt in new[] { "EnemyHurt", "PlayerHurt" })
                harmony.Patch(AccessTools.Method(typeof(HurtCollider), hurt),
                    transpiler: new HarmonyMethod(typeof(ItemTuning), nameof(DamageLoads)));
            harmony.Patch(AccessTools.Method(typeof(ParticleScriptExplosion), nameof(ParticleScriptExplosion.Spawn)),
                prefix: new HarmonyMethod(typeof(ItemTuning), nameof(ExplosionDamage)));
            harmony.Patch(AccessTools.Method(typeof(ItemGun), "ShootBulletRPC"),
                transpiler: new HarmonyMethod(typeof(ItemTuning), nameof(ProjectileSpawns)));
            harmony.Patch(AccessTools.Method(typeof(ItemBattery), nameof(ItemBattery.DrainContinuous),
                    new[] { typeof(float), typeof(float) }),
                prefix: new HarmonyMethod(typeof(ItemTuning), nameof(BatteryRate)));
            harmony.Patch(AccessTools.Method(typeof(ItemBattery), nameof(ItemBattery.RemoveFullBar), new[] { typeof(int) }),
                prefix: new HarmonyMethod(typeof(ItemTuning), nameof(FullBars)) { priority = Priority.Last });
            // Known methods that subtract from batteryLife; any that cannot be found are skipped
            // without error.
            foreach (var method in new[]
            {
                (typeof(ItemGun), "ShootRPC"), (typeof(ItemMelee), "SwingHitRPC"),
                (typeof(ItemMelee), "EnemyOrPVPSwingHitRPC"), (typeof(ItemMeleeWhip), "CrackDurabilityUse"),
                (typeof(ItemMeleeWhip), "ReleasePhysics"), (typeof(ItemRubberDuck), "Quack"),
                (typeof(ItemVehicle), "UpdateImpactDetection"), (typeof(ItemVehicle), "ApplyEnemyHitDurabilityLoss")
            })
            {
                var target = AccessTools.Method(method.Item1, method.Item2);
                if (target != null)
                    harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ItemTuning), nameof(BatteryWrites)) { priority = Priority.Last });
            }
            // The optional plugin's helper is patched only when it is found with the expected
            // signature and a void return.
            if (Chainloader.PluginInfos.TryGetValue("SolarAaron.SLRUpgradePack", out var upgradePack)
                && upgradePack.Instance != null)
            {
                var helper = AccessTools.Method(upgradePack.Instance.GetType().Assembly
                        .GetType("SLRUpgradePack.UpgradeManagers.SafeTriggerRoll"), "SetBatteryLifeWithSafeTrigger",
                    new[] { typeof(ItemBattery), typeof(float) });
                if (helper?.ReturnType == typeof(void))
                    harmony.Patch(helper, prefix: new HarmonyMethod(typeof(ItemTuning), nameof(SafeTriggerDrain)));
            }
            // Nothing polls or publishes until this component exists.
            owner.AddComponent<ItemTuning>();
        }

        /// <summary>
        /// Records a prefab and owner for an Item. A later call with a new prefab for an already
        /// bound Item retries BindMuzzle, since muzzle support depends on the prefab.
        /// </summary>
        internal static void NotePrefab(ItemAttributes prefab, string owner = null)
        {
            if (prefab == null || prefab.item == null) return;
            // A null owner leaves any earlier owner in place.
            if (!Prefabs.TryGetValue(prefab.item, out var source)) Prefabs[prefab.item] = source = new Source();
            if (owner != null) source.Owner = owner;
            if (source.Prefab == prefab) return;
            source.Prefab = prefab;
            if (Definitions.TryGetValue(prefab.item, out var entry))
                BindMuzzle(prefab.item, prefab, entry, entry.Price.Definition.Section,
                    ShopItemPolicy.Key(prefab.item.name));
        }

        /// <summary>
        /// Binds the config entries for one Item, once. The prefab recorded by NotePrefab, when
        /// present, decides which controls appear and their defaults. Because the final |= always
        /// evaluates its right side, InspectControllers runs, and may patch controller methods, for
        /// every Item that has a prefab.
        /// </summary>
        internal static void Bind(Item item, string section, string key, bool vanilla = false)
        {
            if (Definitions.ContainsKey(item)) return;
            Prefabs.TryGetValue(item, out var source);
            var prefab = source?.Prefab;
            var name = prefab != null ? prefab.name : item.name;
            var owner = source?.Owner;
            var visualSource = prefab != null ? prefab.GetComponent<ItemVisualSource>() : null;
            // An ItemVisualSource on the prefab overrides the owner from NotePrefab.
            if (visualSource != null) owner = visualSource.Owner;
            // -1 marks an item with no ItemGun, and is passed on to
            // WeaponHoldTweak.ImportedDistance.
            var hold = prefab != null && prefab.TryGetComponent<ItemGun>(out var gun) ? gun.distanceKeep : -1f;
            var preserved = WeaponHoldTweak.ImportedDistance(owner, name, hold);
            // A non-zero default reduction is used only for eligible items while the silly
            // settings are on; otherwise the default keeps authored volume.
            var legacyAudio = ItemAudioPolicy.Eligible(owner, name) && ModuleSettings.SillyEnabled
                ? ItemAudioTweak.LegacyReduction
                : 0;
            var file = ModuleSettings.File;
            var entry = new Entry
            {
                Id = ShopItemPolicy.Id(vanilla ? "vanilla:" + item.name : item.name)
            };
            // Vanilla health packs and both upgrade types get no audio or hold controls;
            // everything else gets all four hold values.
            if (!(vanilla && item.itemType is SemiFunc.itemType.healthPack or SemiFunc.itemType.item_upgrade or SemiFunc.itemType.player_upgrade))
            {
                entry.Audio = file.Bind(section, key + " - Volume reduction percent", legacyAudio,
                    new ConfigDescription("Host-controlled volume reduction for this item's native Sound " +
                        "fields and AudioSources on every player. 0 = authored volume, 85 = 85% quieter, " +
                        "100 = mute. Client preferences do not override the host. Live changes; unrelated/world " +
                        "audio is untouched. Custom audio created outside the item hierarchy may bypass this control.",
                        new AcceptableValueRange<int>(0, 100)));
                entry.Hold = file.Bind(section, key + " - Hold distance metres", preserved, new ConfigDescription(
                    "Retained baseline from the old hold-distance control. XYZ position offsets start from this distance, or authored handling when 0. Existing saved values stay intact; use the XYZ sliders for new adjustments.",
                    new AcceptableValueRange<float>(0f, ItemTuningPolicy.MaximumHold), "HideREPOConfig"));
                const string holdText = "Host-controlled offset from the item's existing held position, in " +
                    "metres. Positive X = right, Y = forward, Z = up from the player's view; negative " +
                    "values reverse those directions. Zero keeps that axis unchanged. Existing hold " +
                    "distance is retained as the baseline. Applies to keyboard/mouse and controller, " +
                    "without accumulating offsets. Physical collisions remain active. Climbing and " +
                    "scripted grab-point overrides keep their own targets.";
                var offsetRange = new AcceptableValueRange<float>(-ItemTuningPolicy.MaximumOffset, ItemTuningPolicy.MaximumOffset);
                entry.X = file.Bind(section, key + " - Hold position X right metres", 0f,
                    new ConfigDescription(holdText, offsetRange));
                entry.Y = file.Bind(section, key + " - Hold position Y forward metres", 0f,
                    new ConfigDescription(holdText, offsetRange));
                entry.Z = file.Bind(section, key + " - Hold position Z up metres", 0f,
                    new ConfigDescription(holdText, offsetRange));
            }
            // Vanilla guns count as powered and weapon-like without looking at the prefab.
            var gunType = vanilla && item.itemType == SemiFunc.itemType.gun;
            var powered = gunType || prefab != null
                && prefab.GetComponentInChildren<ItemBattery>(true) != null;
            // Weapon-like means a vanilla gun, melee, grenade, mine or cart laser, or any prefab
            // carrying a gun, melee, hurt collider or explosion in its children.
            var weaponLike = gunType || vanilla && item.itemType is SemiFunc.itemType.melee or SemiFunc.itemType.grenade
                or SemiFunc.itemType.mine or SemiFunc.itemType.cart_laser || (prefab != null && (
                prefab.GetComponentInChildren<ItemGun>(true) != null ||
                prefab.GetComponentInChildren<ItemMelee>(true) != null ||
                prefab.GetComponentInChildren<HurtCollider>(true) != null ||
                prefab.GetComponentInChildren<ParticleScriptExplosion>(true) != null));
            weaponLike |= prefab != null && InspectControllers(prefab, item);
            // Prefixed to the damage and battery descriptions so the config list shows how the
            // item was classified.
            var kind = weaponLike ? "Weapon or throwable" : powered ? "Powered item" : "Other item";
            if (weaponLike)
                entry.Damage = file.Bind(section, key + " - Damage multiplier", 1f, new ConfigDescription(
                    kind + ". Host-controlled native HurtCollider enemy/player damage and item-owned explosions. " +
                    "1 = unchanged, 0 = no damage, 2 = double, up to 100. Does not scale blast radius, force, " +
                    "healing, valuable breakage or unrelated enemy attacks. Mods using their own direct damage code may bypass this control.",
                    new AcceptableValueRange<float>(0f, ItemTuningPolicy.MaximumDamage)));
            if (powered)
                entry.Drain = file.Bind(section, key + " - Battery use multiplier", 1f, new ConfigDescription(
                    kind + ". Host-controlled native battery/durability use: 1 = unchanged, 0 = no charge " +
                    "consumed, 0.5 = half use, 2 = twice use; up to 20. Supports continuous drains, " +
                    "native weapon hit/shot drains and full-bar costs, including SLR's battery helper. " +
                    "Charging and saved battery values stay unchanged. Custom scripts writing batteryLife directly may bypass it.",
                    new AcceptableValueRange<float>(0f, ItemTuningPolicy.MaximumDrain)));
            // Price is read locally through BasePrice and is not published, which is why it is
            // left out of the revision hooks below.
            entry.Price = file.Bind(section, key + " - Base price multiplier", 1f, new ConfigDescription(
                "Host only. Multiplies this item's base shop price before discounts and markups, so " +
                "sales and the Shop price curve work from the new price. 1 = unchanged, 0.5 = half, 2 = " +
                "double; from " + ShopBasePricePolicy.Minimum + " to " + ShopBasePricePolicy.Maximum + ". The game's lowest price " +
                "of $1K still applies. Takes effect on the next shop.",
                new AcceptableValueRange<float>(ShopBasePricePolicy.Minimum, ShopBasePricePolicy.Maximum)));
            BindMuzzle(item, prefab, entry, section, key);
            // Only settings that travel to clients bump the revision.
            foreach (var live in new[] { entry.Hold, entry.X, entry.Y, entry.Z, entry.Damage, entry.Drain }.Where(e => e != null))
                live.SettingChanged += (_, __) => _revision++;
            if (entry.Audio != null)
                entry.Audio.SettingChanged += (_, __) => _revision++;
            Definitions[item] = entry;
            // A new entry changes the published set, so the host republishes.
            _revision++;
        }

        internal static string SettingsSection(Item item) =>
            Definitions.TryGetValue(item, out var entry) ? entry.Price.Definition.Section : null;

        /// <summary>
        /// Binds the muzzle toggle at most once per entry, and only for supported guns.
        /// </summary>
        private static void BindMuzzle(Item item, ItemAttributes prefab, Entry entry, string section, string key)
        {
            if (entry.Muzzle != null || !MuzzleRepair.Supports(item, prefab)) return;
            entry.Muzzle = ModuleSettings.File.Bind(section, key + " - Projectile from Muzzle Fix", false,
                "Projectile from Muzzle Fix for this weapon. Supported guns use the estimated barrel exit " +
                "when geometry and clearance checks pass. Guns that use unsupported firing code keep their " +
                "authored origin. The host chooses. Applies live while Item adjustments is enabled.");
            entry.Muzzle.SettingChanged += (_, __) => HostSettingsChanged();
            HostSettingsChanged();
            HostSettingsChanged();
        }

        /// <summary>
        /// Returns whether the prefab has a projectile with a HurtCollider. It tags each such
        /// projectile prefab with its owning item, and scans foreign controller types once each for
        /// battery writes and projectile spawns to patch.
        /// </summary>
        private static bool InspectControllers(ItemAttributes prefab, Item item)
        {
            var eligible = false;
            foreach (var controller in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (controller == null) continue;
                var type = controller.GetType();
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.FieldType != typeof(GameObject)) continue;
                    if (field.Name.IndexOf("bullet", StringComparison.OrdinalIgnoreCase) < 0 &&
                        field.Name.IndexOf("projectile", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Only GameObject fields whose name contains bullet or projectile and whose
                    // prefab carries a HurtCollider count.
                    if (!(field.GetValue(controller) is GameObject projectile) || projectile == null ||
                        projectile.GetComponentInChildren<HurtCollider>(true) == null) continue;
                    eligible = true;
                    // The first weapon to reach a projectile prefab becomes its owner. A different
                    // weapon later sets the owner to null for good, and ItemTuningProjectile then
                    // gets a null Definition.
                    var owner = ProjectileOwners.GetValue(projectile, _ => new ProjectileOwner { Item = item });
                    var tuning = projectile.GetComponent<ItemTuningProjectile>();
                    if (tuning == null) tuning = projectile.AddComponent<ItemTuningProjectile>();
                    if (owner.Item != item) owner.Item = null;
                    tuning.Definition = owner.Item;
                    if (owner.Item == null && Reports.Add("shared-projectile:" + projectile.name))
                        _log?.Invoke("Item adjustments: " + projectile.name + " is shared by different weapons; use its actual emitter at supported spawn calls, otherwise retain authored projectile damage.");
                }
                // The field scan above runs for every controller. Method patching skips game and
                // own types, types seen before, and two excluded plugins.
                if (type.Assembly == typeof(ItemGun).Assembly || type.Assembly == typeof(ItemTuning).Assembly ||
                    !InspectedControllers.Add(type) || Chainloader.PluginInfos.Values.Any(p => p.Instance != null &&
                    p.Instance.GetType().Assembly == type.Assembly &&
                    (p.Metadata.GUID == "rpgmod.semibotrpg" || p.Metadata.GUID == "interestinglevels.repo")))
                    continue;
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Lifecycle methods and any method whose name suggests charging, saving,
                    // loading, snapshots or serialization are left alone, so those writes keep
                    // their values.
                    if (method.IsAbstract || method.IsGenericMethod || method.Name == "Awake" || method.Name == "Start" ||
                        new[] { "charg", "sav", "load", "snapshot", "serialize" }.Any(s => method.Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    try
                    {
                        var body = PatchProcessor.ReadMethodBody(method).ToArray();
                        // Indices start at 1 because each check looks back one or two
                        // instructions.
                        if (Enumerable.Range(1, Math.Max(0, body.Length - 1)).Any(i =>
                        {
                            if (body[i].Key != OpCodes.Stfld) return false;
                            // Two accepted shapes: sub then stfld, or sub, Mathf.Max(float,
                            // float), then stfld, both storing to the float batteryLife.
                            if (body[i - 1].Key != OpCodes.Sub)
                            {
                                if (i < 2 || body[i - 2].Key != OpCodes.Sub) return false;
                                if (!(body[i - 1].Value is MethodInfo minimumCall) ||
                                    !IsMinimumClamp(minimumCall)) return false;
                            }
                            return body[i].Value is FieldInfo batteryField && batteryField.DeclaringType == typeof(ItemBattery) &&
                                batteryField.Name == nameof(ItemBattery.batteryLife) && batteryField.FieldType == typeof(float);
                        }))
                            _harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ItemTuning), nameof(BatteryWrites)) { priority = Priority.Last });
                        // A method is patched for projectile spawns when any call in it matches
                        // ProjectileCall.
                        if (body.Any(i => i.Value is MethodInfo projectileSpawn
                            && ProjectileCall(projectileSpawn)))
                            _harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ItemTuning), nameof(ProjectileSpawns)));
                    }
                    catch (Exception error)
                    {
                        // Failures are logged once per type and do not stop the other methods or
                        // controllers.
                        if (Reports.Add("controller:" + type.FullName))
                            _log?.Invoke("Item adjustments: battery inspection unavailable for " + type.FullName + " (" + error.GetType().Name + "); its other controls remain available.");
                    }
                }
            }
            return eligible;
        }

        /// <summary>
        /// Postfix on ItemAttributes.Start. It maps every component owned by this item, but not by
        /// a nested item, to one shared BoundItem, then initializes the audio listener.
        /// </summary>
        private static void Register(ItemAttributes __instance)
        {
            if (__instance == null || __instance.item == null) return;
            // Runs for every item start, including items that have no tuning entry.
            ShopItemToggles.Refresh();
            if (!Definitions.TryGetValue(__instance.item, out var entry)) return;
            // An entry with only a price control has nothing to apply at runtime.
            if (entry.Audio == null && entry.Hold == null && entry.Damage == null && entry.Drain == null && entry.Muzzle == null) return;
            // Re-registering the same instance with the same entry is skipped, so repeated Start
            // calls do no extra work.
            if (Instances.TryGetValue(__instance, out var bound) && bound.Entry == entry) return;
            // A battery counts only when its nearest ItemAttributes is this one, so batteries of
            // nested items are excluded.
            var batteries = __instance.GetComponentsInChildren<ItemBattery>(true)
                .Where(b => b.GetComponentInParent<ItemAttributes>() == __instance).ToArray();
            var tuning = new BoundItem { Entry = entry, Battery = batteries.Length == 1 ? batteries[0] : null };
            foreach (var component in __instance.GetComponentsInChildren<Component>(true))
                if (component != null && component.GetComponentInParent<ItemAttributes>() == __instance)
                {
                    Instances.Remove(component);
                    Instances.Add(component, tuning);
                }
            // An existing listener is reused and re-initialized rather than duplicated.
            var listener = __instance.GetComponent<ItemTuningAudio>() ?? __instance.gameObject.AddComponent<ItemTuningAudio>();
            listener.Initialize(entry);
        }

        /// <summary>
        /// Returns the base price multiplier, 1 when the module is off or no entry matches. An Item
        /// missing from Definitions falls back to the first entry whose Item has the same name.
        /// </summary>
        internal static float BasePrice(Item item)
        {
            if (item == null || _enabled == null || !_enabled.Value)
                return 1f;
            if (!Definitions.TryGetValue(item, out var entry))
            {
                entry = null;
                foreach (var candidate in Definitions)
                    if (candidate.Key != null && candidate.Key.name == item.name)
                    { entry = candidate.Value; break; }
                if (entry == null)
                    return 1f;
            }
            // The stored value is clamped to the shop policy's range before use.
            return entry.Price != null ? ShopBasePricePolicy.Clamp(entry.Price.Value) : 1f;
        }

        internal static bool Owns(Component component) =>
            component != null && Instances.TryGetValue(component, out _);

        /// <summary>
        /// Entry point for projectiles that know their defining Item; unknown Items are ignored.
        /// </summary>
        internal static void RegisterProjectile(GameObject root, Item definition)
        {
            if (definition == null || !Definitions.TryGetValue(definition, out var entry)) return;
            RegisterProjectile(root, entry);
        }

        /// <summary>
        /// Binds a spawned projectile's hurt colliders and explosions to its weapon's entry, so
        /// damage scaling follows it. It does nothing when the projectile is already bound to the
        /// same entry.
        /// </summary>
        private static void RegisterProjectile(GameObject root, Entry entry)
        {
            if (LiveProjectiles.TryGetValue(root, out var known) && known == entry) return;
            LiveProjectiles.Remove(root); LiveProjectiles.Add(root, entry);
            // A fresh BoundItem with no battery, since projectiles only need the entry.
            var tuning = new BoundItem { Entry = entry };
            foreach (var collider in root.GetComponentsInChildren<HurtCollider>(true))
                if (collider != null) { Instances.Remove(collider); Instances.Add(collider, tuning); }
            foreach (var blast in root.GetComponentsInChildren<ParticleScriptExplosion>(true))
                if (blast != null) { Instances.Remove(blast); Instances.Add(blast, tuning); }
            var audio = root.GetComponent<ItemTuningAudio>();
            // A missing listener is added only when the current scale is not 1.
            if (audio != null) audio.Initialize(entry);
            else if (AudioScale(entry) != 1f) root.AddComponent<ItemTuningAudio>().Initialize(entry);
        }

        /// <summary>
        /// Matches Object.Instantiate&lt;GameObject&gt;(GameObject, Vector3, Quaternion) and no
        /// other overload.
        /// </summary>
        private static bool ProjectileCall(MethodInfo call) => call.DeclaringType == typeof(UnityEngine.Object) &&
            call.Name == nameof(UnityEngine.Object.Instantiate) && call.IsGenericMethod &&
            call.GetGenericArguments().Length == 1 && call.GetGenericArguments()[0] == typeof(GameObject) &&
            call.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[]
                { typeof(GameObject), typeof(Vector3), typeof(Quaternion) });

        /// <summary>
        /// Rewrites each matching Instantiate call outside exception blocks into
        /// InstantiateProjectile, passing the method's this as the emitter. It walks backwards so
        /// each insertion leaves the indices still to visit unchanged.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ProjectileSpawns(IEnumerable<CodeInstruction> input)
        {
            var instructions = input.ToList();
            for (var i = instructions.Count - 1; i >= 0; i--)
            {
                var instruction = instructions[i];
                if (instruction.opcode != OpCodes.Call || !(instruction.operand is MethodInfo call)
                    || !ProjectileCall(call) || instruction.blocks.Count != 0) continue;
                // ldarg.0 is pushed after the three original arguments, so the stack matches
                // InstantiateProjectile's four parameters.
                var emitter = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels move to the inserted load so jumps to the call still land before both
                // instructions.
                instruction.MoveLabelsTo(emitter);
                instructions.Insert(i, emitter);
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(ItemTuning), nameof(InstantiateProjectile));
            }
            return instructions;
        }

        /// <summary>
        /// Instantiates exactly as the original call did, then binds the copy to the emitter's
        /// entry when the emitter belongs to a tuned item and the copy carries a HurtCollider.
        /// </summary>
        private static GameObject InstantiateProjectile(GameObject prefab, Vector3 position,
            Quaternion rotation, Component emitter)
        {
            var projectile = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (projectile != null && emitter != null && Instances.TryGetValue(emitter, out var bound)
                && projectile.GetComponentInChildren<HurtCollider>(true) != null)
                RegisterProjectile(projectile, bound.Entry);
            return projectile;
        }

        /// <summary>
        /// Called with an item or projectile root. Sound fields found on its components are tracked
        /// against the entry and their AudioSources marked covered. The remaining AudioSources
        /// under the root that belong to the same item go to the listener, so no source is scaled
        /// by both paths.
        /// </summary>
        internal static void CaptureAudio(GameObject root, Entry entry, ItemTuningAudio listener)
        {
            var covered = new HashSet<AudioSource>();
            var attributes = root.GetComponent<ItemAttributes>();
            foreach (var component in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // With ItemAttributes on the root, components of nested items are skipped; without
                // it, every component under the root is used.
                if (component == null || attributes != null && component.GetComponentInParent<ItemAttributes>() != attributes)
                    continue;
                if (!SoundFields.TryGetValue(component.GetType(), out var fields))
                {
                    var collected = new List<FieldInfo>();
                    // Walks base classes up to, but not including, MonoBehaviour, so inherited
                    // private Sound fields are found too.
                    for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                        collected.AddRange(type.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                            BindingFlags.Instance | BindingFlags.DeclaredOnly)
                            .Where(f => f.FieldType == typeof(Sound) || f.FieldType == typeof(Sound[]) ||
                                f.FieldType == typeof(List<Sound>)));
                    SoundFields[component.GetType()] = fields = collected.ToArray();
                }
                foreach (var field in fields)
                {
                    // Sound[] and List<Sound> both go through the IEnumerable branch, and null
                    // elements fail the type test.
                    var value = field.GetValue(component);
                    if (value is Sound sound) Track(sound, entry, covered);
                    else if (value is System.Collections.IEnumerable values)
                        foreach (var item in values)
                            if (item is Sound nested) Track(nested, entry, covered);
                }
            }
            listener.Capture(root.GetComponentsInChildren<AudioSource>(true)
                .Where(s => !covered.Contains(s) && (attributes == null ||
                    s.GetComponentInParent<ItemAttributes>() == attributes)).ToArray());
            // Pruning runs whenever the count is a multiple of 64, including the very first add,
            // which bounds the list's growth.
            if (AudioInstances.Count % 64 == 0)
                AudioInstances.RemoveAll(reference => !reference.TryGetTarget(out var live) || live == null);
            AudioInstances.Add(new WeakReference<ItemTuningAudio>(listener));
        }

        /// <summary>
        /// The first entry to reach a Sound claims it; a different entry later sets the owner to
        /// null, which stops scaling for that Sound.
        /// </summary>
        private static void Track(Sound sound, Entry entry, HashSet<AudioSource> covered)
        {
            if (Sounds.TryGetValue(sound, out var owner))
            {
                if (owner.Entry != entry) owner.Entry = null;
            }
            else
                Sounds.Add(sound, new SoundOwner { Entry = entry });
            if (sound.Source != null) covered.Add(sound.Source);
        }

        /// <summary>
        /// 1 unless host values are current and the entry has a published override; otherwise
        /// ItemTuningPolicy.Volume converts the percent reduction.
        /// </summary>
        internal static float AudioScale(Entry entry)
        {
            if (!CurrentHost() || !_effective.TryGetValue(entry.Id, out var effective))
                return 1f;
            return ItemTuningPolicy.Volume(effective.AudioReduction);
        }

        private static void PlaySound(Sound __instance, ref float __1)
        {
            if (__instance != null && Sounds.TryGetValue(__instance, out var owner) && owner.Entry != null)
                __1 *= AudioScale(owner.Entry);
        }

        private static void LoopSound(Sound __instance, ref float __4)
        {
            if (__instance != null && Sounds.TryGetValue(__instance, out var owner) && owner.Entry != null)
                __4 *= AudioScale(owner.Entry);
        }

        /// <summary>
        /// Goes backwards so RemoveAt does not skip elements. Each live listener re-reads the
        /// current scale through Apply.
        /// </summary>
        private static void RefreshAudio()
        {
            for (var i = AudioInstances.Count - 1; i >= 0; i--)
                if (AudioInstances[i].TryGetTarget(out var listener) && listener != null)
                    listener.Apply();
                else AudioInstances.RemoveAt(i);
        }

        /// <summary>
        /// Host values count only while the room and master client seen by the last Update still
        /// match Photon. Offline both sides are null and 0. This stops stale values from applying
        /// between a host change and the next poll.
        /// </summary>
        private static bool CurrentHost()
        {
            return _ready && _room == (PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null) &&
                _host == (PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0);
        }

        /// <summary>
        /// Cheap checks run first; true only when the current host listed this gun's entry Id.
        /// </summary>
        internal static bool MuzzleEnabled(Component gun) => _muzzles.Count != 0 && gun != null && CurrentHost() &&
            Instances.TryGetValue(gun, out var bound) && bound.Entry.Muzzle != null &&
            _muzzles.Contains(bound.Entry.Id);

        /// <summary>
        /// Resolves a component to the host values for its item, or null when it is unbound, has no
        /// override, or CurrentHost fails; callers treat null as neutral.
        /// </summary>
        private static ItemTuningPolicy.Shared For(Component component)
        {
            if (!CurrentHost() || component == null || !Instances.TryGetValue(component, out var bound) ||
                !_effective.TryGetValue(bound.Entry.Id, out var effective)) return null;
            return effective;
        }

        /// <summary>
        /// Only the local player's grabber is changed. A positive host distance replaces the
        /// requested one, and 0 keeps it.
        /// </summary>
        private static void OverrideDistance(PhysGrabber __instance, ref float __0)
        {
            if (__instance != PhysGrabber.instance) return;
            var effective = For(Grabbed(__instance));
            if (effective != null && effective.Hold > 0f) __0 = effective.Hold;
        }

        /// <summary>
        /// Re-applies the distance after each PhysGrabber.Update, so the game's own distance
        /// changes during the frame do not persist.
        /// </summary>
        private static void HoldUpdate(PhysGrabber __instance)
        {
            if (__instance != PhysGrabber.instance) return;
            var effective = For(Grabbed(__instance));
            if (effective != null && effective.Hold > 0f) __instance.OverrideGrabDistance(effective.Hold);
        }

        /// <summary>
        /// Adds the host offset, rotated by the given transform, to the computed grab target. It
        /// applies only while the local player is holding and at least one axis is non-zero.
        /// </summary>
        private static void HoldPosition(PhysGrabber __instance, Transform __0, ref Vector3 __result)
        {
            if (__instance != PhysGrabber.instance || __0 == null || !Holding(__instance)) return;
            var effective = For(Grabbed(__instance));
            if (effective == null || effective.X == 0f && effective.Y == 0f && effective.Z == 0f) return;
            // Preserve deliberate special-grab targets.
            if (GrabPointOverride(__instance) != null || DisabledForces(__instance) > 0f ||
                ClimbActive(__instance) || Mounted(__instance)) return;
            ItemTuningPolicy.LocalOffset(effective.X, effective.Y, effective.Z, out var x, out var y, out var z);
            __result += __0.TransformDirection(new Vector3(x, y, z));
        }

        /// <summary>
        /// Replaces the single read of physGrabPointPullerPosition in AimTargetUpdate with a call
        /// to AimPoint(grabber, gun). Zero matches, several matches or a match inside an exception
        /// block leave the method untouched and log why.
        /// </summary>
        internal static IEnumerable<CodeInstruction> AimLoads(IEnumerable<CodeInstruction> input)
        {
            var instructions = input.ToList();
            var point = AccessTools.Field(typeof(PhysGrabber), "physGrabPointPullerPosition");
            var loads = instructions.Where(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, point)).ToList();
            if (point == null || loads.Count != 1 || loads[0].blocks.Count != 0)
            { _log?.Invoke("Held gun aim unavailable: the game's gun aiming has changed."); return instructions; }
            var index = instructions.IndexOf(loads[0]);
            var gun = new CodeInstruction(OpCodes.Ldarg_0);
            loads[0].MoveLabelsTo(gun);
            // The grabber reference the ldfld would have consumed becomes AimPoint's first
            // argument, and the inserted ldarg.0 supplies the gun.
            loads[0].opcode = OpCodes.Call;
            loads[0].operand = AccessTools.Method(typeof(ItemTuning), nameof(AimPoint));
            instructions.Insert(index, gun);
            _log?.Invoke("Held gun aim ready (" + (_aim != null && _aim.Value ? "on" : "off") +
                " here; the host decides): held guns aim at the crosshair whatever their hold position offset.");
            return instructions;
        }

        /// <summary>
        /// Returns the grab point with the hold offset taken back out along the camera's axes, so
        /// the gun turns toward what it would have aimed at without the offset. The natural point
        /// is returned unchanged whenever the setting is off, values are missing, or a special grab
        /// is active.
        /// </summary>
        private static Vector3 AimPoint(PhysGrabber grabber, ItemGun gun)
        {
            var natural = grabber.physGrabPointPullerPosition;
            if (_aimFailed || _aim == null || !_aim.Value || gun == null) return natural;
            try
            {
                var effective = For(gun);
                // An offset on Y alone returns the natural point; only X or Z trigger the
                // correction.
                if (effective == null || effective.X == 0f && effective.Z == 0f) return natural;
                // Special grab targets keep theirs.
                if (GrabPointOverride(grabber) != null || ClimbActive(grabber) || Mounted(grabber)) return natural;
                var avatar = grabber.playerAvatar;
                var camera = avatar != null && avatar.localCamera != null ? avatar.localCamera.GetOverrideTransform() : null;
                if (camera == null) return natural;
                ItemTuningPolicy.LocalOffset(effective.X, effective.Y, effective.Z, out var x, out var y, out var z);
                // Take the hold offset back out of the aim point, seen from the camera.
                return natural - camera.TransformDirection(new Vector3(x, y, z));
            }
            catch (Exception error)
            {
                // One failure disables the correction for the rest of the session instead of
                // failing every frame.
                _aimFailed = true;
                _log?.Invoke("Held gun aim stopped for this session; guns aim as normal: " + error.GetBaseException().Message);
                return natural;
            }
        }

        /// <summary>
        /// Called in place of the field loads, with the collider already on the stack as the
        /// argument; 1 is used when no host value applies.
        /// </summary>
        private static int EnemyDamage(HurtCollider collider) => ItemTuningPolicy.Damage(collider.enemyDamage, For(collider)?.Damage ?? 1f);
        private static int PlayerDamage(HurtCollider collider) => ItemTuningPolicy.Damage(collider.playerDamage, For(collider)?.Damage ?? 1f);

        /// <summary>
        /// Swaps each ldfld of the int fields enemyDamage and playerDamage for a call that returns
        /// the scaled value; other int fields keep the plain load.
        /// </summary>
        internal static IEnumerable<CodeInstruction> DamageLoads(IEnumerable<CodeInstruction> input)
        {
            var instructions = input.ToList();
            foreach (var instruction in instructions)
                if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field
                    && field.DeclaringType == typeof(HurtCollider) && field.FieldType == typeof(int))
                {
                    var method = field.Name == nameof(HurtCollider.enemyDamage) ? nameof(EnemyDamage)
                        : field.Name == nameof(HurtCollider.playerDamage) ? nameof(PlayerDamage) : null;
                    if (method == null) continue;
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(ItemTuning), method);
                }
            return instructions;
        }

        /// <summary>
        /// Scales the Spawn call's third and fourth arguments by the same multiplier before the
        /// explosion is created.
        /// </summary>
        private static void ExplosionDamage(ParticleScriptExplosion __instance, ref int __2, ref int __3)
        {
            var value = For(__instance)?.Damage ?? 1f;
            __2 = ItemTuningPolicy.Damage(__2, value);
            __3 = ItemTuningPolicy.Damage(__3, value);
        }

        /// <summary>
        /// Scales the first argument of DrainContinuous; policy Rate with 1 leaves the drain as
        /// requested.
        /// </summary>
        private static void BatteryRate(ItemBattery __instance, ref float __0)
        {
            __0 = ItemTuningPolicy.Rate(__0, For(__instance)?.Drain ?? 1f);
        }

        /// <summary>
        /// The helper's second argument is the new battery life. Drain recomputes it from the
        /// current life so the loss is scaled instead of replaced.
        /// </summary>
        private static void SafeTriggerDrain(ItemBattery __0, ref float __1)
        {
            if (__0 != null)
                __1 = ItemTuningPolicy.Drain(__0.batteryLife, __1, For(__0)?.Drain ?? 1f);
        }

        /// <summary>
        /// Takes the stfld's place: the stack already holds the battery and the subtracted value,
        /// and the adjusted value is stored instead.
        /// </summary>
        private static void BatterySet(ItemBattery battery, float value)
        {
            battery.batteryLife = ItemTuningPolicy.Drain(battery.batteryLife, value,
                For(battery)?.Drain ?? 1f);
        }

        private static bool IsMinimumClamp(MethodInfo call) => call ==
            AccessTools.Method(typeof(Mathf), nameof(Mathf.Max), new[] { typeof(float), typeof(float) });

        /// <summary>
        /// Takes the Mathf.Max call's place, with the patched method's this appended. The unclamped
        /// value is adjusted only when that component's item has exactly one battery, and the
        /// minimum is then applied as before.
        /// </summary>
        private static float ClampedBatteryLoss(float minimum, float requested, Component source)
        {
            if (source != null && Instances.TryGetValue(source, out var bound) && bound.Battery != null)
                requested = ItemTuningPolicy.Drain(bound.Battery.batteryLife, requested, For(source)?.Drain ?? 1f);
            return Mathf.Max(minimum, requested);
        }

        /// <summary>
        /// Rewrites batteryLife stores that follow a subtraction. A plain sub then stfld calls
        /// BatterySet. Sub, then Mathf.Max outside exception blocks, then stfld has the Max call
        /// replaced by ClampedBatteryLoss with this added as a third argument. It walks backwards
        /// because the second shape inserts an instruction.
        /// </summary>
        internal static IEnumerable<CodeInstruction> BatteryWrites(IEnumerable<CodeInstruction> input)
        {
            var instructions = input.ToList();
            for (var i = instructions.Count - 1; i >= 1; i--)
            {
                if (instructions[i].opcode == OpCodes.Stfld && instructions[i].operand is FieldInfo field
                    && field.DeclaringType == typeof(ItemBattery) && field.Name == nameof(ItemBattery.batteryLife)
                    && field.FieldType == typeof(float) && instructions[i - 1].opcode == OpCodes.Sub)
                {
                    instructions[i].opcode = OpCodes.Call;
                    instructions[i].operand = AccessTools.Method(typeof(ItemTuning), nameof(BatterySet));
                }
                else if (instructions[i].opcode == OpCodes.Stfld && instructions[i].operand is FieldInfo clampedField
                    && clampedField.DeclaringType == typeof(ItemBattery) && clampedField.Name == nameof(ItemBattery.batteryLife)
                    && clampedField.FieldType == typeof(float) && i >= 2 && instructions[i - 2].opcode == OpCodes.Sub
                    && instructions[i - 1].operand is MethodInfo clamp && IsMinimumClamp(clamp)
                    && instructions[i - 1].blocks.Count == 0)
                {
                    var clampCall = instructions[i - 1];
                    var source = new CodeInstruction(OpCodes.Ldarg_0);
                    clampCall.MoveLabelsTo(source);
                    // Inserted before the clamp call, after both float arguments, to match
                    // ClampedBatteryLoss's parameter order.
                    instructions.Insert(i - 1, source);
                    clampCall.opcode = OpCodes.Call;
                    clampCall.operand = AccessTools.Method(typeof(ItemTuning), nameof(ClampedBatteryLoss));
                }
            }
            return instructions;
        }

        /// <summary>
        /// Prefix on RemoveFullBar. When another prefix already skipped the original, it returns
        /// true and leaves that decision alone. Neutral drain, no bars, unknown item, shop stock or
        /// the shop level also run the original unchanged.
        /// </summary>
        private static bool FullBars(ItemBattery __instance, int __0, bool __runOriginal)
        {
            if (!__runOriginal) return true;
            var drain = For(__instance)?.Drain ?? 1f;
            var item = BatteryItem(__instance);
            if (drain == 1f || __0 <= 0 || __instance.batteryBars <= 0 || item == null || ShopStock(item)
                || SemiFunc.RunIsShop()) return true;
            // Otherwise computes the scaled life itself and skips the original.
            __instance.batteryLife = ItemTuningPolicy.FullBarLife(__instance.batteryLife, __instance.batteryBars, __0, drain);
            // The bar count is the life divided by the size of one bar, rounded up and clamped.
            // For example, 4 bars and life 60 give 25 per bar and 2.4, so 3 bars.
            BatteryCount(__instance) = Mathf.Clamp(Mathf.CeilToInt(__instance.batteryLife / (100f / __instance.batteryBars)), 0, __instance.batteryBars);
            BatteryNotify(__instance, BatteryCount(__instance), false, true);
            return false;
        }

        /// <summary>
        /// Every half second of unscaled time, the host or offline player rebuilds and publishes
        /// its values when the revision changed; otherwise the local copy is taken from the master
        /// client's properties.
        /// </summary>
        private void Update()
        {
            var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            var actor = PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0;
            // A room or host change drops all current values and forces an immediate poll and
            // republish.
            if (_room != room || _host != actor)
            {
                _room = room; _host = actor; _publishedRevision = -1;
                _next = 0f; ClearHostSettings();
            }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            {
                // Nothing changed since the last successful publish.
                if (_publishedRevision == _revision && _ready) return;
                // Entries sharing an Id are dropped entirely; a disabled module yields an empty
                // set.
                var settings = _enabled.Value
                    ? Definitions.Values.GroupBy(entry => entry.Id, StringComparer.Ordinal)
                        .Where(group => group.Count() == 1).Select(group => group.First()).ToArray()
                    : Array.Empty<Entry>();
                // Each value is clamped, then entries left fully neutral are removed and the rest
                // sorted by Id, so the published arrays keep a stable order.
                var complete = settings.Select(entry => new
                {
                    entry.Id,
                    Hold = ItemTuningPolicy.Hold(entry.Hold?.Value ?? 0f),
                    X = ItemTuningPolicy.Offset(entry.X?.Value ?? 0f),
                    Y = ItemTuningPolicy.Offset(entry.Y?.Value ?? 0f),
                    Z = ItemTuningPolicy.Offset(entry.Z?.Value ?? 0f),
                    Audio = Mathf.Clamp(entry.Audio?.Value ?? 0, 0, 100),
                    Damage = ItemTuningPolicy.Clamp(entry.Damage?.Value ?? 1f, ItemTuningPolicy.MaximumDamage, 1f),
                    Drain = ItemTuningPolicy.Clamp(entry.Drain?.Value ?? 1f, ItemTuningPolicy.MaximumDrain, 1f)
                }).Where(entry => entry.Hold != 0f || entry.X != 0f || entry.Y != 0f || entry.Z != 0f ||
                    entry.Audio != 0 || entry.Damage != 1f || entry.Drain != 1f)
                    .OrderBy(entry => entry.Id, StringComparer.Ordinal).ToArray();
                // Only the first 256 Ids in sorted order are kept; the rest stay authored.
                var values = complete.Take(MaximumOverrides).ToArray();
                if (complete.Length > MaximumOverrides && Reports.Add("limit"))
                    _log?.Invoke("Item adjustments: at most 256 items can have shared overrides at once; extra entries use authored handling/combat.");
                // Muzzle Ids are published only while MuzzleRepair is available, and they are
                // capped the same way.
                var muzzles = MuzzleRepair.Available ? settings.Where(e => e.Muzzle?.Value == true)
                    .Select(e => e.Id).OrderBy(id => id, StringComparer.Ordinal).Take(MaximumOverrides).ToArray()
                    : Array.Empty<string>();
                // Local values take effect immediately, before the network write, so offline play
                // needs no room.
                _effective = values.ToDictionary(e => e.Id, e => new ItemTuningPolicy.Shared { Hold = e.Hold, X = e.X, Y = e.Y, Z = e.Z, AudioReduction = e.Audio, Damage = e.Damage, Drain = e.Drain });
                _muzzles = new HashSet<string>(muzzles, StringComparer.Ordinal);
                _ready = true; RefreshAudio();
                if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
                {
                    var ids = values.Select(e => e.Id).ToArray();
                    var holds = values.Select(e => e.Hold).ToArray();
                    var damages = values.Select(e => e.Damage).ToArray();
                    var drains = values.Select(e => e.Drain).ToArray();
                    // The legacy payload omits the offsets and audio; the current payload adds
                    // them after the same first four arrays.
                    object[] legacy = { 1, ids, holds, damages, drains };
                    object[] current = { 2, ids, holds, damages, drains, values.Select(e => e.X).ToArray(),
                        values.Select(e => e.Y).ToArray(), values.Select(e => e.Z).ToArray(),
                        values.Select(e => e.Audio).ToArray() };
                    // When the property write is refused, the revision stays unpublished and the
                    // next poll retries.
                    if (!PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
                    {
                        [NetworkKey] = current,
                        [LegacyNetworkKey] = legacy,
                        ["DorbeRo.patchandtweakpack.muzzle.v2"] = muzzles
                    })) return;
                }
                _publishedRevision = _revision;
                return;
            }
            var properties = PhotonNetwork.MasterClient?.CustomProperties;
            // The current key is preferred; with neither key present, any values held from before
            // are cleared.
            if (properties == null || !properties.TryGetValue(NetworkKey, out var value)
                && !properties.TryGetValue(LegacyNetworkKey, out value))
            {
                if (_ready || _received != null || _receivedMuzzles != null) ClearHostSettings();
                return;
            }
            properties.TryGetValue("DorbeRo.patchandtweakpack.muzzle.v2", out var muzzleValue);
            // The muzzle list is tracked separately, so it updates even when the main payload is
            // unchanged.
            if (muzzleValue != _receivedMuzzles)
            {
                _receivedMuzzles = muzzleValue;
                _muzzles = ItemTuningPolicy.ReadMuzzles(muzzleValue);
            }
            if (value == _received) return;
            _received = value;
            // The old values are cleared before parsing, so a payload that fails to read leaves
            // every item neutral instead of stale.
            _ready = false; _effective.Clear(); RefreshAudio();
            // Ignore a malformed announcement.
            if (!ItemTuningPolicy.Read(value, out var shared)) return;
            _effective = shared; _ready = true; RefreshAudio();
        }

        /// <summary>
        /// Resets to neutral: no values, no muzzles, nothing received, and listeners fall back to
        /// authored volume.
        /// </summary>
        private static void ClearHostSettings()
        {
            _ready = false; _effective.Clear(); _muzzles.Clear();
            _received = null; _receivedMuzzles = null; RefreshAudio();
        }

        /// <summary>
        /// Neutral values also apply once this component is destroyed.
        /// </summary>
        private void OnDestroy() => ClearHostSettings();
    }
}

/*
 * Adapts items from other plugins and content-only mods through Harmony patches, each guarded by a
 * ModuleSettings switch. Each Apply looks up its targets by reflection and installs a patch only
 * when every expected type, signature and instruction pattern is found; otherwise it returns
 * without changing anything. One class moves a battery-preserving write onto the whip's durability
 * method. Another answers present replacement lookups from pools cached at Awake. The others let
 * carts run without a single value screen or a filled mode-label table, and spawn shop items from
 * their registered resource path.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class SafeTriggerWhipRepair
    {
        /// <summary>
        /// DeclaredOnly with NonPublic finds only non-public methods declared on the whip type
        /// itself, not inherited ones.
        /// </summary>
        private const BindingFlags Instance =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private const BindingFlags Static =
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.DeclaredOnly;
        /// <summary>
        /// If the field is absent this is null, and WriteSite then finds no store sites, so nothing
        /// is patched.
        /// </summary>
        private static readonly FieldInfo BatteryLife =
            typeof(ItemBattery).GetField("batteryLife");
        /// <summary>
        /// Rewrite is a static transpiler that receives only instructions, so Apply stores the
        /// setter here before calling Patch. While it is null, Rewrite returns the code unchanged.
        /// </summary>
        private static MethodInfo _setter;

        /// <summary>
        /// Acts only when the plugin's old transpiler is attached to CrackHitWindowStart and that
        /// method no longer stores batteryLife. It also needs CrackDurabilityUse to hold the
        /// expected write, with no transpiler from the plugin on it yet.
        /// </summary>
        internal static void Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (plugin == null || !ModuleSettings.SLRUpgradePackEnabled)
            {
                return;
            }
            Assembly source = plugin.GetType().Assembly;
            Type oldType = source.GetType(
                "SLRUpgradePack.UpgradeManagers.DirectBatteryLifeSafeTriggerPatch");
            MethodInfo oldPatch = oldType?.GetMethod(
                "Transpiler", Static, null,
                new[] { typeof(IEnumerable<CodeInstruction>), typeof(MethodBase) }, null);
            Type weapon = typeof(ItemMeleeWhip);
            MethodInfo start = weapon.GetMethod(
                "CrackHitWindowStart", Instance, null, Type.EmptyTypes, null);
            MethodInfo durability = weapon.GetMethod(
                "CrackDurabilityUse", Instance, null,
                new[] { typeof(int), typeof(PlayerAvatar), typeof(float) }, null);
            // The null-conditional also returns when CrackDurabilityUse is missing, because null
            // differs from typeof(void).
            if (oldPatch == null || start == null || durability?.ReturnType != typeof(void))
            {
                return;
            }
            Patches existing = Harmony.GetPatchInfo(start);
            if (existing == null || !existing.Transpilers.Any(
                patch => object.Equals(patch.PatchMethod, oldPatch)))
            {
                return;
            }
            // Skips if the plugin already transpiles the durability method, so the setter call is
            // never stacked on top of its own edit.
            Patches current = Harmony.GetPatchInfo(durability);
            if (current != null && current.Transpilers.Any(
                patch => patch.PatchMethod.DeclaringType?.Assembly == source))
            {
                return;
            }
            // ReadMethodBody reads the unpatched IL. A remaining batteryLife store there means the
            // old patch still has its target and needs no help.
            List<KeyValuePair<OpCode, object>> startBody =
                PatchProcessor.ReadMethodBody(start).ToList();
            if (startBody.Any(instruction =>
                instruction.Key == OpCodes.Stfld && object.Equals(instruction.Value, BatteryLife)))
            {
                return;
            }
            Type triggerType = source.GetType(
                "SLRUpgradePack.UpgradeManagers.SafeTriggerRoll");
            MethodInfo setter = triggerType?.GetMethod(
                "SetBatteryLifeWithSafeTrigger", Static, null,
                new[] { typeof(ItemBattery), typeof(float) }, null);
            // Requires a void setter taking (ItemBattery, float) that calls ShouldPreserveCharge,
            // and a durability method that calls TriggerSmallBatteryDeduction.
            if (setter?.ReturnType != typeof(void) ||
                !Calls(setter, "ShouldPreserveCharge", triggerType) ||
                !Calls(durability, "TriggerSmallBatteryDeduction", typeof(ItemBattery)))
            {
                return;
            }
            List<KeyValuePair<OpCode, object>> body =
                PatchProcessor.ReadMethodBody(durability).ToList();
            // Dry run on the unpatched body, so the transpiler is installed only when WriteSite
            // will locate the store.
            List<CodeInstruction> identity = body.Select(
                instruction => new CodeInstruction(
                    instruction.Key, instruction.Value)).ToList();
            if (WriteSite(identity) < 0)
            {
                return;
            }
            _setter = setter;
            // Harmony runs higher-priority transpilers first, so Rewrite sees the store before
            // lower-priority transpilers reshape the body.
            harmony.Patch(durability, transpiler: new HarmonyMethod(
                typeof(SafeTriggerWhipRepair), nameof(Rewrite)) { priority = Priority.High });
            if (log != null)
            {
                log("SLRUpgradePack: Safe Trigger follows the whip's current durability write.");
            }
        }

        /// <summary>
        /// True when any instruction's operand is a method of that name declared on owner;
        /// overloads are not told apart.
        /// </summary>
        private static bool Calls(MethodInfo method, string name, Type owner)
        {
            return PatchProcessor.ReadMethodBody(method).Any(
                instruction => instruction.Value is MethodInfo called &&
                    called.DeclaringType == owner && called.Name == name);
        }

        /// <summary>
        /// Replacing stfld with a call to a static void (ItemBattery, float) method consumes the
        /// same two stack values: the battery instance and the clamped float. Without the setter,
        /// that pair would be stored straight into the field.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            int write = WriteSite(code);
            if (write < 0 || _setter == null)
            {
                return code;
            }
            code[write].opcode = OpCodes.Call;
            code[write].operand = _setter;
            return code;
        }

        /// <summary>
        /// Returns the index of the only batteryLife store when it matches ldfld batteryLife at
        /// write-4, sub at write-2 and Mathf.Max at write-1, the shape of a clamped subtraction.
        /// Returns -1 otherwise.
        /// </summary>
        private static int WriteSite(List<CodeInstruction> code)
        {
            var sites = Enumerable.Range(0, code.Count).Where(
                i => code[i].opcode == OpCodes.Stfld &&
                    BatteryLife != null && object.Equals(code[i].operand, BatteryLife)).ToArray();
            // Zero or several stores are rejected. At least five instructions must precede the
            // store, so the lookbacks to write-4 stay in range.
            if (sites.Length != 1 || sites[0] < 5)
            {
                return -1;
            }
            int write = sites[0];
            // A store that opens or closes an exception block is not touched, because replacing
            // its opcode in place would keep those block markers on the call.
            if (code[write].blocks.Count == 0 &&
                code[write - 2].opcode == OpCodes.Sub &&
                code[write - 4].opcode == OpCodes.Ldfld &&
                object.Equals(code[write - 4].operand, BatteryLife) &&
                code[write - 1].operand is MethodInfo clamp &&
                clamp.DeclaringType == typeof(Mathf) && clamp.Name == "Max")
            {
                return write;
            }
            return -1;
        }
    }

    internal static class PresentsPoolCompat
    {
        /// <summary>
        /// Holds the prefab references gathered for one present.
        /// </summary>
        private sealed class Pool { internal List<PrefabRef> Items; }
        /// <summary>
        /// Keyed by present instance, so a cached pool lives only as long as its present.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Pool> Pools = new ConditionalWeakTable<object, Pool>();
        /// <summary>
        /// Bound to the plugin instance in Apply; true for prefabs the plugin registered itself,
        /// which Choose skips.
        /// </summary>
        private static Func<GameObject, bool> _self;

        /// <summary>
        /// The ModlistOriginal method is only checked for presence; it is never patched or called.
        /// </summary>
        internal static void Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (plugin == null || !ModuleSettings.PresentsEnabled) return;
            Assembly assembly = plugin.GetType().Assembly;
            MethodInfo original = assembly.GetType("REPOPresents.ValuableUtil")?.GetMethod(
                "__ModlistOriginal_GetValuablesByVolumeType", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (original == null) return;
            Type presentType = assembly.GetType("REPOPresents.ValuablePresent");
            MethodInfo awake = presentType?.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo find = presentType?.GetMethod("FindReplacement", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            MethodInfo self = plugin.GetType().GetMethod("WasRegisteredBySelf", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(GameObject) }, null);
            if (awake == null || find?.ReturnType != typeof(GameObject) || self?.ReturnType != typeof(bool)) return;
            _self = (Func<GameObject, bool>)Delegate.CreateDelegate(typeof(Func<GameObject, bool>), plugin, self);
            harmony.Patch(awake, postfix: new HarmonyMethod(typeof(PresentsPoolCompat), nameof(AwakePostfix)));
            harmony.Patch(find, prefix: new HarmonyMethod(typeof(PresentsPoolCompat), nameof(FindPrefix)));
            log("REPOPresents: current valuable pools retained as PrefabRefs; only selected replacements are resolved, with the original five-attempt/self-exclusion rule.");
        }

        /// <summary>
        /// Caches the present's pool from the level running when Awake fires, chosen by the
        /// valuable's volume type. Presents without a ValuableObject, or spawned with no current
        /// level, get no cache, and FindReplacement then runs unchanged.
        /// </summary>
        private static void AwakePostfix(Component __instance)
        {
            if (!ModuleSettings.PresentsEnabled) return;
            ValuableObject valuable = __instance.GetComponent<ValuableObject>();
            if (valuable == null || RunManager.instance == null || RunManager.instance.levelCurrent == null) return;
            Cache(__instance, RunManager.instance.levelCurrent, (int)valuable.volumeType);
        }

        /// <summary>
        /// Concatenates the matching size list of every non-null preset, duplicates included.
        /// </summary>
        internal static void Cache(object owner, Level level, int volume)
        {
            List<PrefabRef> refs = new List<PrefabRef>();
            if (level?.ValuablePresets != null)
                foreach (LevelValuables preset in level.ValuablePresets)
                {
                    if (preset == null) continue;
                    // Maps 0 to 6 onto tiny through veryTall. For example, volume 3 takes each
                    // preset's big list. Any other value gives null, adds nothing, and leaves an
                    // empty pool.
                    List<PrefabRef> pool = volume == 6 ? preset.veryTall : volume == 5 ? preset.tall : volume == 4 ? preset.wide : volume == 3 ? preset.big : volume == 2 ? preset.medium : volume == 1 ? preset.small : volume == 0 ? preset.tiny : null;
                    if (pool != null) refs.AddRange(pool);
                }
            // ConditionalWeakTable.Add throws on an existing key, so an older entry is removed
            // first and the newest cache wins.
            Pools.Remove(owner);
            Pools.Add(owner, new Pool { Items = refs });
        }

        /// <summary>
        /// With a cached pool, the original FindReplacement is skipped and its result comes from
        /// Choose, which may be null. Without one, the original runs.
        /// </summary>
        internal static bool FindPrefix(object __instance, ref GameObject __result)
        {
            if (!ModuleSettings.PresentsEnabled || !Pools.TryGetValue(__instance, out Pool pool)) return true;
            __result = Choose(pool.Items, _self, count => UnityEngine.Random.Range(0, count));
            return false;
        }

        /// <summary>
        /// Draws up to five random entries, skipping null prefabs and ones self reports as its own.
        /// With three entries that are all self-registered, five draws fail and null is returned.
        /// An empty list skips the loop and also returns null.
        /// </summary>
        internal static GameObject Choose(List<PrefabRef> refs, Func<GameObject, bool> self, Func<int, int> pick)
        {
            for (int attempt = 0; attempt < 5 && refs.Count > 0; attempt++)
            {
                GameObject replacement = refs[pick(refs.Count)]?.Prefab;
                if (replacement != null && !self(replacement)) return replacement;
            }
            return null;
        }
    }
    internal static class CartDisplayCompat
    {
        /// <summary>
        /// Records which mod owns a cart that was left without a value screen.
        /// </summary>
        private sealed class Policy { internal string Owner; }
        /// <summary>
        /// Carts for which StartPrefix found zero or several ValueScreens; Display consults it.
        /// </summary>
        private static readonly ConditionalWeakTable<PhysGrabCart, Policy> Missing =
            new ConditionalWeakTable<PhysGrabCart, Policy>();
        /// <summary>
        /// Log keys already written, so each mod and cart-name pair is reported once per process.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static readonly AccessTools.FieldRef<PhysGrabCart, LocalizedAsset> Strong =
            AccessTools.FieldRefAccess<PhysGrabCart, LocalizedAsset>("localizedCartModeStrong");
        private static readonly AccessTools.FieldRef<PhysGrabCart, LocalizedAsset> Weak =
            AccessTools.FieldRefAccess<PhysGrabCart, LocalizedAsset>("localizedCartModeWeak");
        private static readonly FieldInfo StringReference =
            AccessTools.Field(typeof(LocalizedAsset), "stringReference");
        private static bool _minecraft;
        private static BepInEx.Configuration.ConfigEntry<bool> _unattributed;
        private static Action<string> _log;

        /// <summary>
        /// Binds the config switch used for carts with no resolved owner, then patches Start,
        /// ObjectsInCart and RefreshLocalizations.
        /// </summary>
        internal static void Apply(Harmony harmony, bool minecraft, Action<string> log)
        {
            _minecraft = minecraft;
            _log = log;
            _unattributed = ModuleSettings.File.Bind("Game fixes",
                "Cart mode labels with no table", true,
                "A cart from a content-only mod (no plugin of its own, so no switch under Mods) whose Strong/Weak mode label has an empty localization table shows the game's own English label instead of logging an error each time it spawns or the language changes. Carts with working labels are untouched.");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(PhysGrabCart), "Start", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(CartDisplayCompat), nameof(StartPrefix)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(PhysGrabCart), "ObjectsInCart", Type.EmptyTypes),
                transpiler: new HarmonyMethod(typeof(CartDisplayCompat), nameof(Transpile)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(PhysGrabCart), "RefreshLocalizations", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(CartDisplayCompat), nameof(LocalePrefix)),
                finalizer: new HarmonyMethod(typeof(CartDisplayCompat), nameof(LocaleEnd)));
        }

        /// <summary>
        /// Finds the owning mod, falling back to the Minecraft level for minecart names. Two owners
        /// are skipped. For each mode label whose table counts as empty, the field is nulled for
        /// the duration of the original method and recorded in __state for LocaleEnd.
        /// </summary>
        private static void LocalePrefix(PhysGrabCart __instance, out LocaleState __state)
        {
            __state = null;
            string owner = __instance.GetComponentInParent<ItemVisualSource>()?.Owner;
            if (owner == null && _minecraft && (__instance.name == "Item Minecart" || __instance.name == "Item Minecart(Clone)"))
                owner = "MinecraftStrongholdLevel";
            if (owner == "rpgmod.semibotrpg" || owner == "interestinglevels.repo") return;
            // Carts with no owner follow the config entry, and a missing entry counts as off.
            // Owned carts follow that mod's switch.
            bool disabled = owner == null ? _unattributed == null || !_unattributed.Value : !ModuleSettings.EnabledFor(owner);
            if (disabled) return;
            LocaleState captured = new LocaleState { Strong = Strong(__instance), Weak = Weak(__instance) };
            captured.RestoreStrong = EmptyTable(captured.Strong);
            captured.RestoreWeak = EmptyTable(captured.Weak);
            if (!captured.RestoreStrong && !captured.RestoreWeak) return;
            __state = captured;
            if (captured.RestoreStrong) Strong(__instance) = null;
            if (captured.RestoreWeak) Weak(__instance) = null;
            string mod = owner ?? "content-only mod";
            if (Reported.Add(mod + "|locale|" + __instance.name))
                _log?.Invoke("[" + mod + "] " + __instance.name +
                    ": empty cart mode localization table; use native Strong/Weak fallback labels. Original assets retained.");
        }

        /// <summary>
        /// False for a null asset or missing field. True when the asset has no stringReference, or
        /// when its TableReference.ReferenceType converts to 0. A missing property gives null and
        /// so false.
        /// </summary>
        private static bool EmptyTable(LocalizedAsset asset)
        {
            if (asset == null || StringReference == null) return false;
            object reference = StringReference.GetValue(asset);
            if (reference == null) return true;
            object table = reference.GetType().GetProperty("TableReference")?.GetValue(reference);
            object type = table?.GetType().GetProperty("ReferenceType")?.GetValue(table);
            return type != null && Convert.ToInt32(type) == 0;
        }

        /// <summary>
        /// As a finalizer it runs even when RefreshLocalizations throws, so the nulled labels are
        /// always put back. The exception is returned unchanged and still propagates.
        /// </summary>
        private static Exception LocaleEnd(PhysGrabCart __instance, LocaleState __state,
            Exception __exception)
        {
            if (__instance != null && __state != null)
            {
                if (__state.RestoreStrong) Strong(__instance) = __state.Strong;
                if (__state.RestoreWeak) Weak(__instance) = __state.Weak;
            }
            return __exception;
        }
        private sealed class LocaleState
        {
            internal LocalizedAsset Strong, Weak;
            internal bool RestoreStrong, RestoreWeak;
        }

        /// <summary>
        /// Only runs when the cart has no valueScreen. Unlike the locale path, carts with no owner
        /// are left alone.
        /// </summary>
        internal static void StartPrefix(PhysGrabCart __instance)
        {
            if (__instance == null || __instance.valueScreen != null) return;
            string owner = __instance.GetComponentInParent<ItemVisualSource>()?.Owner;
            if (owner == null && _minecraft && (__instance.gameObject.name == "Item Minecart" || __instance.gameObject.name == "Item Minecart(Clone)"))
                owner = "MinecraftStrongholdLevel";
            if (owner == null || owner == "rpgmod.semibotrpg" || !ModuleSettings.EnabledFor(owner)) return;
            ValueScreen[] screens = __instance.GetComponentsInChildren<ValueScreen>(true);
            // Inactive children are searched too. Exactly one screen is assigned; zero or several
            // leave the field null and record the owner instead.
            if (screens.Length == 1) { __instance.valueScreen = screens[0]; return; }
            Missing.GetValue(__instance, _ => new Policy()).Owner = owner;
            if (Reported.Add(owner + "|" + __instance.gameObject.name))
                _log?.Invoke("[" + owner + "] " + __instance.gameObject.name +
                    ": no unambiguous cart ValueScreen; keep native cargo counting/physics and omit only the unassigned display update.");
        }

        /// <summary>
        /// Called in place of screen.UpdateValue(value), with the cart appended. The update is
        /// skipped only for a null screen on a recorded cart whose owner is still enabled; every
        /// other case calls UpdateValue as before.
        /// </summary>
        internal static void Display(ValueScreen screen, int value, PhysGrabCart cart)
        {
            if (screen == null && cart != null && Missing.TryGetValue(cart, out Policy policy) &&
                ModuleSettings.EnabledFor(policy.Owner)) return;
            screen.UpdateValue(value);
        }

        /// <summary>
        /// Rewrites the only UpdateValue callvirt outside exception blocks. Ldarg_0 is inserted
        /// before it, so the stack becomes screen, value, cart, matching Display's parameters.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo target = AccessTools.DeclaredMethod(typeof(ValueScreen), "UpdateValue", new[] { typeof(int) });
            List<CodeInstruction> sites = code.Where(i =>
                i.opcode == OpCodes.Callvirt && object.Equals(i.operand, target)).ToList();
            if (sites.Count != 1 || sites[0].blocks.Count != 0) return code;
            int index = code.IndexOf(sites[0]);
            CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
            // Branches that targeted the call now land on the inserted load, so the cart is pushed
            // on every path.
            sites[0].MoveLabelsTo(load);
            sites[0].opcode = OpCodes.Call;
            sites[0].operand = AccessTools.DeclaredMethod(typeof(CartDisplayCompat), nameof(Display));
            code.Insert(index, load);
            return code;
        }
    }

    internal static class ShopSpawnPathCompat
    {
        /// <summary>
        /// Set by Transpile, which Harmony runs inside Patch, so Apply can read it straight
        /// afterwards.
        /// </summary>
        private static bool _applied;

        /// <summary>
        /// Returns true only if the transpiler found and rewrote the path concatenation.
        /// </summary>
        internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
        {
            if (plugin == null || !ModuleSettings.ShopSpawnEnabled) return false;
            Type main = plugin.GetType().Assembly.GetType("REPO_All_Shop_Items_in_Level.Plugin");
            MethodInfo target = main?.GetMethod("SpawnItem", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                new[] { typeof(Item), typeof(Vector3), typeof(Quaternion), typeof(bool) }, null);
            if (target?.ReturnType != typeof(GameObject)) return false;
            _applied = false;
            harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ShopSpawnPathCompat), nameof(Transpile)));
            if (_applied) log("ALL Shop Items in Level: item spawns use registered prefab resource paths, including aliases and asset bundles, instead of guessing Items/<item name>.");
            return _applied;
        }

        /// <summary>
        /// Uses the prefab's registered ResourcePath. With no prefab or an empty path it falls back
        /// to "Items/" plus the item name, which is "Items/" alone for a null item.
        /// </summary>
        internal static string PathFor(Item item)
        {
            if (item?.prefab == null || string.IsNullOrEmpty(item.prefab.ResourcePath))
                return "Items/" + item?.name;
            return item.prefab.ResourcePath;
        }

        /// <summary>
        /// Finds the only ldstr "Items/", ldloc, string.Concat(string, string) sequence. It becomes
        /// ldarg_0, call PathFor, nop, so one string still ends up on the stack.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            _applied = false;
            // The range stops two short of the end, so i + 2 is always a valid index.
            List<int> sites = Enumerable.Range(0, Math.Max(0, code.Count - 2)).Where(i =>
                code[i].opcode == OpCodes.Ldstr && object.Equals(code[i].operand, "Items/") &&
                (code[i + 1].opcode == OpCodes.Ldloc_0 || code[i + 1].opcode == OpCodes.Ldloc || code[i + 1].opcode == OpCodes.Ldloc_S) &&
                code[i + 2].opcode == OpCodes.Call && code[i + 2].operand is MethodInfo concat &&
                concat.DeclaringType == typeof(string) && concat.Name == "Concat" &&
                concat.GetParameters().Length == 2 && concat.GetParameters().All(p => p.ParameterType == typeof(string))).ToList();
            if (sites.Count != 1) return code;
            int first = sites[0];
            for (int i = first + 1; i <= first + 2; i++)
                if (code[i].blocks.Count != 0 || !(typeof(CodeInstruction).GetField("labels")?.GetValue(code[i]) is IList labels && labels.Count == 0)) return code;
            // SpawnItem is static, so argument 0 is the Item passed to PathFor.
            code[first].opcode = OpCodes.Ldarg_0;
            code[first].operand = null;
            code[first + 1].opcode = OpCodes.Call;
            code[first + 1].operand = AccessTools.DeclaredMethod(typeof(ShopSpawnPathCompat), nameof(PathFor));
            code[first + 2].opcode = OpCodes.Nop;
            code[first + 2].operand = null;
            _applied = true;
            return code;
        }
    }
}

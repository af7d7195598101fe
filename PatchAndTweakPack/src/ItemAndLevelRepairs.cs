/*
 * Harmony patches that repair spawned items, trap scripts and level doors when their references or
 * presets are missing. Each of the three static classes is installed through its Apply, which
 * takes a Harmony instance and a log callback; only objects whose patched methods run after that
 * call are affected. Most patches first detect one specific defect, then ask
 * SourceComponentRepairs.Allowed about the object's ItemVisualSource, and only then disable a
 * script, swallow a specific exception or fill in a missing preset. Each class logs through its
 * own HashSet of keys, so a repeated defect is reported once per key. LevelDoorRepair also caches
 * asset lookups per level, clearing the cache whenever the current level's name changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Events;

namespace ValuablesPatchpack
{
    /// <summary>
    /// Item-creation repairs: one postfix, one prefix and two finalizers, each limited to a narrow
    /// case and to objects SourceComponentRepairs.Allowed accepts.
    /// </summary>
    internal static class SpawnedItemRepairs
    {
        /// <summary>
        /// Keys are PrefabName|kind and the set is never cleared, so each prefab logs each kind of
        /// repair at most once per process.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        /// <summary>
        /// Gives write access to the non-public cachedItemName field; BlankName assigns through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemAttributes, string> ShownName =
            AccessTools.FieldRefAccess<ItemAttributes, string>("cachedItemName");
        /// <summary>
        /// Every use is null-conditional, so a null log only silences reports and the repairs still
        /// run.
        /// </summary>
        private static Action<string> _log;

        /// <summary>Installs the repairs that run when an item is created.</summary>
        internal static void Apply(Harmony harmony, Action<string> log)
        {
            _log = log;
            // A finalizer receives any exception thrown by the original; returning null suppresses
            // it and returning it unchanged lets it propagate.
            harmony.Patch(Method(typeof(PhysGrabObject), "Awake"), postfix: new HarmonyMethod(typeof(SpawnedItemRepairs), "DuplicateGrab"));
            harmony.Patch(Method(typeof(ItemHealthPack), "Start"), finalizer: new HarmonyMethod(typeof(SpawnedItemRepairs), "HealthValuable"));
            harmony.Patch(Method(typeof(NotValuableObject), "Start"), prefix: new HarmonyMethod(typeof(SpawnedItemRepairs), "PumpkinPreset"));
            harmony.Patch(Method(typeof(ItemAttributes), "RefreshLocalizations"), finalizer: new HarmonyMethod(typeof(SpawnedItemRepairs), "BlankName"));
            log?.Invoke("Spawn repairs ready: duplicate ExampleValuables grab scripts, health scripts on valuables, the Carved Pumpkin's preset and item names with no text table.");
        }

        /// <summary>
        /// DeclaredMethod only matches a parameterless method declared on that exact type. Throwing
        /// stops Apply at the first missing target, so patches after it are not installed.
        /// </summary>
        private static MethodInfo Method(Type type, string name) =>
            AccessTools.DeclaredMethod(type, name, Type.EmptyTypes) ?? throw new MissingMethodException(type.Name + "." + name);

        /// <summary>
        /// Postfix on every PhysGrabObject.Awake. Only the first PhysGrabObject on the object
        /// survives: with two components, the first one's Awake sees grabs[0] == itself and
        /// returns, while the second one's postfix removes that second component.
        /// </summary>
        private static void DuplicateGrab(PhysGrabObject __instance)
        {
            ItemVisualSource source = __instance.GetComponent<ItemVisualSource>();
            if (source == null || source.Owner != "asset:examplecreator:ExampleValuables" ||
                !SourceComponentRepairs.Allowed(source))
                return;
            PhysGrabObject[] grabs = __instance.GetComponents<PhysGrabObject>();
            if (grabs.Length < 2 || grabs[0] == __instance)
                return;

            PhotonView view = __instance.GetComponent<PhotonView>();
            // The object cast compares references directly. Dropping the component from the
            // observed list before destroying it keeps the PhotonView from holding a component
            // that is about to be destroyed.
            if (view != null && view.ObservedComponents != null)
                view.ObservedComponents.RemoveAll(component => (object)component == __instance);
            // Destroy takes effect only at the end of the frame, so the component is disabled
            // first to stop it running for the rest of that frame.
            __instance.enabled = false;
            UnityEngine.Object.Destroy(__instance);
            Report(source, "grab", "removed its duplicate PhysGrabObject.");
        }

        /// <summary>
        /// Only a NullReferenceException on an object that has a mesh and a ValuableObject but no
        /// NotValuableObject is swallowed. A null __exception (Start succeeded) also falls into the
        /// first return, which passes null back.
        /// </summary>
        private static Exception HealthValuable(ItemHealthPack __instance, Exception __exception)
        {
            if (!(__exception is NullReferenceException) || __instance == null || __instance.mesh == null ||
                __instance.GetComponent<NotValuableObject>() != null || __instance.GetComponent<ValuableObject>() == null)
                return __exception;
            ItemVisualSource source = __instance.GetComponent<ItemVisualSource>();
            if (!SourceComponentRepairs.Allowed(source))
                return __exception;
            Report(source, "health", "its health script finished setup on a valuable.");
            return null;
        }

        /// <summary>
        /// Prefix on NotValuableObject.Start that acts only when the preset is empty and the
        /// source's owner and prefab name match exactly. Each call creates a new PhysAttribute
        /// carrying the Rigidbody's current mass, so matching pumpkins do not share a preset.
        /// </summary>
        private static void PumpkinPreset(NotValuableObject __instance)
        {
            if (__instance.physAttributePreset != null)
                return;
            ItemVisualSource source = __instance.GetComponent<ItemVisualSource>();
            if (source == null || source.Owner != "MinecraftStrongholdLevel" ||
                source.PrefabName != "Item Carved Pumpkin" || !SourceComponentRepairs.Allowed(source))
                return;
            Rigidbody body = __instance.GetComponent<Rigidbody>();
            if (body == null)
                return;

            PhysAttribute attribute = ScriptableObject.CreateInstance<PhysAttribute>();
            attribute.mass = body.mass;
            __instance.physAttributePreset = attribute;
            Report(source, "preset", "gave it a physics preset matching its own mass.");
        }

        /// <summary>
        /// Only an ArgumentException from RefreshLocalizations is swallowed, and only when item is
        /// set, because item.itemName supplies the replacement cached name.
        /// </summary>
        private static Exception BlankName(ItemAttributes __instance, Exception __exception)
        {
            if (!(__exception is ArgumentException) || __instance == null || __instance.item == null)
                return __exception;
            ItemVisualSource source = __instance.GetComponent<ItemVisualSource>();
            if (!SourceComponentRepairs.Allowed(source))
                return __exception;

            ShownName(__instance) = __instance.item.itemName;
            Report(source, "name", "its name has no text table, so it uses its plain name.");
            return null;
        }

        /// <summary>
        /// Owner is left out of the key, so two owners shipping the same prefab name share one log
        /// line per kind.
        /// </summary>
        private static void Report(ItemVisualSource source, string kind, string message)
        {
            if (Reported.Add(source.PrefabName + "|" + kind))
                _log?.Invoke("[" + source.Owner + "] " + source.PrefabName + ": " + message);
        }
    }

    /// <summary>
    /// Disables trap and valuable scripts that start without the scene references they need. A
    /// disabled script's persistent impact listeners are switched off, and its Start, Update or
    /// burst is skipped.
    /// </summary>
    internal static class UnwiredTrapRepair
    {
        /// <summary>
        /// Shared by all four patches with different key formats. Only RequiredStart checks the
        /// 256-entry cap, and it checks before adding.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        /// <summary>
        /// Computed once, when the type initialises: every public instance field of the impact
        /// detector whose type derives from UnityEventBase. Silence walks these fields.
        /// </summary>
        private static readonly FieldInfo[] Events = typeof(PhysGrabObjectImpactDetector)
            .GetFields(BindingFlags.Instance | BindingFlags.Public)
            .Where(field => typeof(UnityEventBase).IsAssignableFrom(field.FieldType)).ToArray();
        /// <summary>
        /// Marks traps that RequiredStart made inert. The keys are weak, so an entry goes away
        /// together with its trap.
        /// </summary>
        private static readonly ConditionalWeakTable<Trap, Inert> InertTraps = new ConditionalWeakTable<Trap, Inert>();
        /// <summary>
        /// Maps a trap type to the Transform fields its Start requires. Only
        /// InstallRequiredReferences fills it, and RequiredStart reads it.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> RequiredReferences = new Dictionary<Type, FieldInfo[]>();
        private static Action<string> _log;
        /// <summary>
        /// Points at the base Trap.Update. The false passed to MethodDelegate makes the call
        /// non-virtual, so it does not dispatch back into the patched ToyMonkeyTrap.Update.
        /// </summary>
        private static Action<Trap> _trapUpdate;

        /// <summary>Turns off known trap scripts that start without one of their visual references.</summary>
        internal static void Apply(Harmony harmony, Action<string> log)
        {
            _log = log;
            HarmonyMethod prefix = new HarmonyMethod(typeof(UnwiredTrapRepair), "Prefix");
            // Every type in this array has a matching check in Unwired; Prefix relies on that
            // check to decide whether to act.
            Type[] unwiredTrapScripts =
            {
                typeof(ValuableEgg), typeof(PhoneValuable), typeof(AnimalCrateTrap), typeof(MusicBoxTrap),
                typeof(BabyHeadValuable), typeof(BottleTrap), typeof(PropaneTankTrap), typeof(TrapTV),
            };
            foreach (Type type in unwiredTrapScripts) {
                MethodInfo target = AccessTools.DeclaredMethod(type, "Start", Type.EmptyTypes) ??
                    throw new MissingMethodException(type.Name + ".Start");
                harmony.Patch(target, prefix: prefix);
            }
            MethodInfo activateSync = AccessTools.DeclaredMethod(typeof(Trap), "TrapActivateSyncRPC", new[] { typeof(PhotonMessageInfo) });
            // The activation guard is installed only if the RPC exists as an instance void method.
            // The required-reference repairs are installed only together with it, since the inert
            // marks set by RequiredStart take effect only through AllowActivation.
            if (activateSync?.ReturnType == typeof(void) && !activateSync.IsStatic)
            {
                harmony.Patch(activateSync, prefix: new HarmonyMethod(typeof(UnwiredTrapRepair), "AllowActivation"));
                // The blade field must be read in Update and dereferenced through
                // Transform.Rotate; meshTransform must also be non-null at Start.
                InstallRequiredReferences(harmony, typeof(IceSawValuable), "blade", "Rotate", "meshTransform");
                InstallRequiredReferences(harmony, typeof(GrandfatherClockTrap), "pendulum", "set_localEulerAngles");
            }
            MethodInfo monkeyUpdate = AccessTools.DeclaredMethod(typeof(ToyMonkeyTrap), "Update", Type.EmptyTypes);
            MethodInfo trapUpdate = AccessTools.DeclaredMethod(typeof(Trap), "Update", Type.EmptyTypes);
            // A missing Trap.Update is reported under the ToyMonkeyTrap.Update name as well.
            if (monkeyUpdate == null || trapUpdate == null)
                throw new MissingMethodException("ToyMonkeyTrap.Update");
            // Passing null as the instance makes a delegate that takes the target trap as its
            // argument.
            _trapUpdate = AccessTools.MethodDelegate<Action<Trap>>(trapUpdate, null, false);
            harmony.Patch(monkeyUpdate, prefix: new HarmonyMethod(typeof(UnwiredTrapRepair), "MonkeyUpdate"));

            MethodInfo burst = AccessTools.DeclaredMethod(typeof(MoneyValuable), "MoneyBurst", Type.EmptyTypes);
            if (burst == null)
                throw new MissingMethodException("MoneyValuable.MoneyBurst");
            harmony.Patch(burst, prefix: new HarmonyMethod(typeof(UnwiredTrapRepair), "MoneyBurst"));
            log?.Invoke("Unwired trap scripts on source-attributed valuables are turned off instead of failing every frame.");
        }

        /// <summary>
        /// Registers a required-reference check only if the loaded type looks as expected: void
        /// Start and Update, and a Transform field that Update both loads and passes to a callvirt
        /// of the named Transform member. Any mismatch returns without patching.
        /// </summary>
        private static void InstallRequiredReferences(Harmony harmony, Type type, string fieldName, string dereference, params string[] otherFields)
        {
            MethodInfo start = AccessTools.DeclaredMethod(type, "Start", Type.EmptyTypes);
            MethodInfo update = AccessTools.DeclaredMethod(type, "Update", Type.EmptyTypes);
            FieldInfo field = AccessTools.DeclaredField(type, fieldName);
            if (start?.ReturnType != typeof(void) || update?.ReturnType != typeof(void) || field?.FieldType != typeof(Transform))
                return;
            // ReadMethodBody returns opcode and operand pairs, and the two Any checks scan those
            // pairs. A match is not tied to a position in the body.
            KeyValuePair<System.Reflection.Emit.OpCode, object>[] instructions = PatchProcessor.ReadMethodBody(update).ToArray();
            if (!instructions.Any(i => i.Key == System.Reflection.Emit.OpCodes.Ldfld && Equals(i.Value, field)) ||
                !instructions.Any(i => i.Key == System.Reflection.Emit.OpCodes.Callvirt && i.Value is MethodInfo method &&
                    method.DeclaringType == typeof(Transform) && method.Name == dereference))
                return;
            // The other fields are looked up by name. A missing field gives null, which fails the
            // type check below and cancels the whole registration.
            FieldInfo[] fields = new[] { field }.Concat(otherFields.Select(name => AccessTools.DeclaredField(type, name))).ToArray();
            if (fields.Any(f => f?.FieldType != typeof(Transform)))
                return;

            // Dictionary.Add throws on a duplicate key, so each type can be registered only once
            // per process.
            RequiredReferences.Add(type, fields);
            harmony.Patch(start, prefix: new HarmonyMethod(typeof(UnwiredTrapRepair), "RequiredStart"));
        }

        /// <summary>
        /// Prefix on Start of the registered types. It finds the first required field whose value
        /// is null or a destroyed object, since the Transform cast uses Unity's equality, and skips
        /// Start only if the source is allowed.
        /// </summary>
        private static bool RequiredStart(Trap __instance)
        {
            if (__instance == null || !RequiredReferences.TryGetValue(__instance.GetType(), out FieldInfo[] fields))
                return true;
            FieldInfo missing = fields.FirstOrDefault(field => field.GetValue(__instance) as Transform == null);
            if (missing == null)
                return true;

            ItemVisualSource source = __instance.GetComponentInParent<ItemVisualSource>();
            if (!SourceComponentRepairs.Allowed(source))
                return true;
            // GetValue adds the marker only when none exists, so repeated starts keep a single
            // entry.
            InertTraps.GetValue(__instance, _ => new Inert());
            __instance.enabled = false;
            Silence(__instance);
            if (Reported.Count < 256 && Reported.Add(source.Owner + "|" + source.PrefabName + "|" + __instance.GetType().Name))
                _log?.Invoke("[" + source.Owner + "] " + source.PrefabName + ": disabled its incomplete " +
                    __instance.GetType().Name + " trap at startup (missing " + missing.Name +
                    "). The valuable remains usable.");
            return false;
        }

        /// <summary>
        /// Returning false skips the activation RPC for inert traps; every other trap activates as
        /// usual.
        /// </summary>
        private static bool AllowActivation(Trap __instance) =>
            __instance == null || !InertTraps.TryGetValue(__instance, out _);

        /// <summary>
        /// The first matching type decides the result. MusicBoxTrap is the last check, and any type
        /// not listed here counts as wired. The object casts test only whether the as-cast
        /// succeeded.
        /// </summary>
        internal static bool Unwired(MonoBehaviour trap)
        {
            ValuableEgg egg = trap as ValuableEgg;
            if ((object)egg != null)
                return egg.armL == null || egg.armR == null || egg.legL == null || egg.legR == null;

            PhoneValuable phone = trap as PhoneValuable;
            if ((object)phone != null)
                return phone.phoneMesh == null;

            AnimalCrateTrap crate = trap as AnimalCrateTrap;
            if ((object)crate != null)
                return crate.Crate == null;

            BabyHeadValuable head = trap as BabyHeadValuable;
            if ((object)head != null)
                return head.head == null;

            BottleTrap bottle = trap as BottleTrap;
            if ((object)bottle != null)
                return bottle.Bottle == null;

            PropaneTankTrap propane = trap as PropaneTankTrap;
            if ((object)propane != null)
                return propane.Tank == null;

            TrapTV tv = trap as TrapTV;
            if ((object)tv != null)
                return tv.TVBackground == null;

            MusicBoxTrap music = trap as MusicBoxTrap;
            return (object)music != null && music.MusicBoxLid == null;
        }

        /// <summary>
        /// Prefix on Start of the eight listed scripts. For an unwired script on an allowed source
        /// it disables the script, mutes its listeners and skips Start, and the object keeps every
        /// other component.
        /// </summary>
        private static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null || !Unwired(__instance))
                return true;

            ItemVisualSource source = __instance.GetComponentInParent<ItemVisualSource>();
            if (!SourceComponentRepairs.Allowed(source))
                return true;

            __instance.enabled = false;
            Silence(__instance);
            if (Reported.Add(source.PrefabName + "|" + __instance.GetType().Name))
                _log?.Invoke("[" + source.Owner + "] " + source.PrefabName + ": its " + __instance.GetType().Name +
                    " has no references, so only that script was turned off; the valuable is unchanged.");
            return false;
        }

        /// <summary>
        /// Runs as the prefix of every ToyMonkeyTrap.Update. When head or either arm is missing it
        /// runs the base Trap.Update and, while trapStart is set, ToyMonkeyTrapActivated, then
        /// skips the original Update. The report still logs only once.
        /// </summary>
        private static bool MonkeyUpdate(ToyMonkeyTrap __instance)
        {
            if (__instance.head != null && __instance.leftArm != null && __instance.rightArm != null)
                return true;

            ItemVisualSource source = __instance.GetComponentInParent<ItemVisualSource>();
            if (!SourceComponentRepairs.Allowed(source))
                return true;

            _trapUpdate(__instance);
            if (__instance.trapStart)
                __instance.ToyMonkeyTrapActivated();
            if (Reported.Add(source.PrefabName + "|ToyMonkeyTrap"))
                _log?.Invoke("[" + source.Owner + "] " + source.PrefabName + ": its ToyMonkeyTrap has no references, so it keeps its spin and skips the sound and arm animation.");
            return false;
        }

        /// <summary>
        /// Skips MoneyBurst only when its particle reference is null on an allowed source;
        /// otherwise the original runs.
        /// </summary>
        private static bool MoneyBurst(MoneyValuable __instance)
        {
            if (__instance == null || __instance.moneyBurst != null)
                return true;

            ItemVisualSource source = __instance.GetComponentInParent<ItemVisualSource>();
            if (!SourceComponentRepairs.Allowed(source))
                return true;
            if (Reported.Add(source.PrefabName + "|MoneyValuable"))
                _log?.Invoke("[" + source.Owner + "] " + source.PrefabName + ": its MoneyValuable has no particles, so its burst is skipped and the rest of the break runs.");
            return false;
        }

        /// <summary>
        /// Turns off only persistent, inspector-set listeners whose target is this trap, on a
        /// detector attached to the same GameObject. Listeners added at runtime are not touched.
        /// </summary>
        private static void Silence(MonoBehaviour trap)
        {
            PhysGrabObjectImpactDetector detector = trap.GetComponent<PhysGrabObjectImpactDetector>();
            if (detector == null)
                return;
            foreach (FieldInfo field in Events)
            {
                UnityEventBase events = field.GetValue(detector) as UnityEventBase;
                if ((object)events == null)
                    continue;
                for (int i = 0; i < events.GetPersistentEventCount(); i++)
                    if ((object)events.GetPersistentTarget(i) == trap)
                        events.SetPersistentListenerState(i, UnityEventCallState.Off);
            }
        }

        /// <summary>
        /// Empty marker: only its presence in InertTraps matters.
        /// </summary>
        private sealed class Inert
        {
        }
    }

    /// <summary>
    /// Fills in missing hinge audio and door presets when a PhysGrabHinge wakes in Mirefort,
    /// Vaultline, OFFICE or PeachCastle, each gated by its module setting.
    /// </summary>
    internal static class LevelDoorRepair
    {
        /// <summary>
        /// Keyed by asset name, or by "working door" for the Peach lookup. Misses are cached as
        /// null, so an absent asset is not searched for again within the same level.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Object> Found = new Dictionary<string, UnityEngine.Object>();
        /// <summary>
        /// Keys include the level name and are never cleared, so each message is logged once per
        /// level per process.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        /// <summary>
        /// The level name the Found cache belongs to; a change of level name clears the cache.
        /// </summary>
        private static string _level;
        private static Action<string> _log;

        internal static void Apply(Harmony harmony, Action<string> log)
        {
            // With all three modules off, nothing is patched and _log stays unset.
            if (!ModuleSettings.TolianEnabled && !ModuleSettings.StanleyEnabled && !ModuleSettings.PeachCastleEnabled)
                return;
            MethodInfo target = AccessTools.DeclaredMethod(typeof(PhysGrabHinge), "Awake", Type.EmptyTypes);
            if (target == null)
                throw new MissingMethodException("PhysGrabHinge.Awake");
            _log = log;
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(LevelDoorRepair), "Prefix"));
            log?.Invoke("Doors without presets in Mirefort, Vaultline and The Stanley Parable now get working ones.");
            if (ModuleSettings.PeachCastleEnabled)
                log?.Invoke("Peach's Castle: doors with no sounds or physics preset now get working ones.");
        }

        /// <summary>
        /// Maps a level name to its hinge, physics and audio asset names, each gated by its module.
        /// For example, Mirefort with Tolian enabled returns true with Wardrobe, Light+ and Wood
        /// Hollow Big. Any other case returns false with all three names null.
        /// </summary>
        internal static bool Presets(string level, out string hinge, out string attribute, out string audio)
        {
            hinge = attribute = audio = null;
            if (level == "Level - Mirefort" && ModuleSettings.TolianEnabled)
            {
                hinge = "HingeAudio - Wardrobe";
                attribute = "PhysAttribute Light+";
                audio = "PhysAudio - Wood Hollow Big";
            }
            else if (level == "Level - Vaultline" && ModuleSettings.TolianEnabled)
            {
                hinge = "HingeAudio - Wood Door";
                attribute = "PhysAttribute Medium";
                audio = "PhysAudio - Wood Door";
            }
            else if (level == "Level - OFFICE" && ModuleSettings.StanleyEnabled)
            {
                hinge = "HingeAudio - Wizard Door";
                attribute = "PhysAttribute Medium";
                audio = "PhysAudio - Wood Hollow Medium";
            }
            return hinge != null;
        }

        private static void Prefix(PhysGrabHinge __instance)
        {
            if (__instance == null)
                return;

            // Hinges that wake when no run or level is current are left unchanged.
            Level level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
            if (level == null)
                return;
            if (_level != level.name)
            {
                _level = level.name;
                Found.Clear();
            }
            if (level.name == "Level - PeachCastle")
            {
                if (ModuleSettings.PeachCastleEnabled)
                    RepairPeachDoor(__instance);
                return;
            }
            // The preset path only touches hinges that have no hingeAudio, in levels that Presets
            // maps.
            if (__instance.hingeAudio != null || !Presets(level.name, out string hingeName, out string attributeName, out string audioName))
                return;

            __instance.hingeAudio = Find<HingeAudio>(hingeName);
            // If the named hinge audio is not loaded, the field stays null and the
            // NotValuableObject presets are left as they are.
            if (__instance.hingeAudio == null)
            {
                if (Reported.Add("missing|" + _level))
                    _log?.Invoke(_level + ": " + hingeName + " is not loaded, so its doors were left as they are.");
                return;
            }

            NotValuableObject notValuable = __instance.GetComponent<NotValuableObject>();
            if (notValuable != null)
            {
                // Each preset is filled only if empty; a Find miss leaves it null.
                if (notValuable.physAttributePreset == null)
                    notValuable.physAttributePreset = Find<PhysAttribute>(attributeName);
                if (notValuable.audioPreset == null)
                    notValuable.audioPreset = Find<PhysAudio>(audioName);
            }
            if (Reported.Add("door|" + _level))
                _log?.Invoke(_level + ": gave doors without presets " + hingeName + ".");
        }

        /// <summary>
        /// Makes two independent repairs. The audio preset is filled only when the physics preset
        /// was also missing, because of the early return.
        /// </summary>
        private static void RepairPeachDoor(PhysGrabHinge hinge)
        {
            if (Silent(hinge.hingeAudio))
            {
                UnityEngine.Object audio;
                // Cached under its own key rather than through Find, because Find would cache the
                // first object with that name even if it is silent.
                if (!Found.TryGetValue("working door", out audio))
                    Found["working door"] = audio = Resources.FindObjectsOfTypeAll<HingeAudio>()
                        .FirstOrDefault(candidate => candidate.name == "HingeAudio - Wood Door" && !Silent(candidate));
                // A cached null fails the pattern, so the silent audio stays on the hinge.
                if ((object)audio is HingeAudio working)
                {
                    hinge.hingeAudio = working;
                    if (Reported.Add("silent|" + _level))
                        _log?.Invoke(_level + ": gave silent doors HingeAudio - Wood Door.");
                }
            }

            NotValuableObject notValuable = hinge.GetComponent<NotValuableObject>();
            if (notValuable == null || notValuable.physAttributePreset != null)
                return;
            notValuable.physAttributePreset = Find<PhysAttribute>("PhysAttribute Light++");
            if (notValuable.audioPreset == null)
                notValuable.audioPreset = Find<PhysAudio>("PhysAudio - Wood Door");
            if (Reported.Add("attribute|" + _level))
                _log?.Invoke(_level + ": gave doors without a physics preset PhysAttribute Light++.");
        }

        /// <summary>
        /// Null audio or a null moveLoop counts as not silent. Null Sounds, an empty array (All
        /// returns true on empty) or all-null clips count as silent.
        /// </summary>
        private static bool Silent(HingeAudio audio)
        {
            return audio != null && (object)audio.moveLoop != null && (audio.moveLoop.Sounds == null ||
                audio.moveLoop.Sounds.All(clip => clip == null));
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns loaded assets and inactive objects. The
        /// cache key is the name alone, so a name cached as one type comes back null when requested
        /// as another.
        /// </summary>
        private static T Find<T>(string name) where T : UnityEngine.Object
        {
            UnityEngine.Object found;
            if (!Found.TryGetValue(name, out found))
                Found[name] = found = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(candidate => candidate.name == name);
            return (object)found as T;
        }
    }
}

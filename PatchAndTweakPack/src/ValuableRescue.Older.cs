/*
 * Finds generated valuables, and optionally mission shop items, that end up sunk deep into level
 * geometry and cannot be seen from anywhere reachable, and teleports a few of them to an empty
 * spawn volume of the same type on the host. Apply hooks the native spawn method and the mission
 * item registry. Both hooks snapshot items into one per-level Context that ContextFor creates, and
 * ContextFor starts Run through Guarded. Run waits for generation, gathers candidate volumes, then
 * flags suspects with Inspect and Views, re-confirms them after a delay and tries destinations
 * through CheckDestination and a same-frame CommitClear before moving anything. Every query is
 * counted by Charge, and Alive is re-checked after each yield, so a level change, host change,
 * budget overrun or timeout ends the pass; Guarded's cleanup then marks the generator finished so
 * each level gets at most one pass.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace ValuablesPatchpack
{
    internal sealed partial class ValuableRescue : MonoBehaviour
    {
        /// <summary>
        /// The single component Apply creates; the static hooks reach instance state only through
        /// it and return early while it is null.
        /// </summary>
        private static ValuableRescue _instance;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _shopItems;
        private static ConfigEntry<int> _limit;
        private static Action<string> _log;
        /// <summary>
        /// Context for the level being tracked; replacing it makes Alive fail in any older pass,
        /// because that pass's context no longer matches.
        /// </summary>
        private Context _active;
        /// <summary>
        /// Set once by Fail; every entry point and Alive test it, so after the first exception
        /// nothing more is tracked or moved.
        /// </summary>
        private bool _failed;
        /// <summary>
        /// Generator whose pass has ended, set in Guarded's cleanup; ContextFor refuses to build a
        /// new context for it, so late spawns on the same level cannot start a second pass.
        /// </summary>
        private LevelGenerator _finished;
        /// <summary>
        /// Ref accessors to private game fields, bound once in Apply; _original and _current are
        /// snapshotted per item in Record, and _setup is polled by Run.
        /// </summary>
        private static AccessTools.FieldRef<ValuableObject, float> _original;
        private static AccessTools.FieldRef<ValuableObject, float> _current;
        private static AccessTools.FieldRef<ValuableObject, bool> _discovered;
        private static AccessTools.FieldRef<ValuableObject, bool> _committed;
        private static AccessTools.FieldRef<PhysGrabObject, bool> _neverGrabbed;
        private static AccessTools.FieldRef<PhysGrabObject, PhotonTransformView> _networkTransform;
        private static AccessTools.FieldRef<ValuableDirector, bool> _setup;
        private static AccessTools.FieldRef<ItemEquippable, InventorySpot> _spot;

        internal static void Apply(Harmony harmony, GameObject owner, Action<string> log)
        {
            _log = log;
            // Read again on every hook call and in Alive, so switching it off mid-level also ends
            // a pass already running.
            _enabled = ModuleSettings.File.Bind("Trapped valuable rescue", "Enabled", false, "Host only. Conservatively relocate untouched, deeply embedded generated valuables to clear reachable spawn spots. Keeps the same item and exact value. Runs one bounded pass after a level generates; takes effect on the next level. Clients' local choices are ignored.");
            // The 1-12 range is enforced on the config entry; the value is read through
            // ValuableRescuePolicy.Limit only when a context is created, so a change affects the
            // next level.
            _limit = ModuleSettings.File.Bind("Trapped valuable rescue", "MaximumRescuesPerLevel", 6, new ConfigDescription("Host only. Maximum combined valuables and eligible mission shop items to relocate in a level (1-12). Ambiguous items and levels without usable navigation data are left alone. Nothing is deleted or rerolled.",
                new AcceptableValueRange<int>(1, 12)));
            _shopItems = ModuleSettings.File.Bind("Trapped valuable rescue", "Include mission shop items", true, "Also check initially generated mission shop items, including supported weapons and Power Crystals from item-spawner mods. Requires rescue Enabled. Uses the same conservative geometry checks and an authored nearby spawn-volume category. Never moves carried-in truck equipment, used/held/equipped items or later drops. Host only; next level.");
            // Looks up the exact (PrefabRef, ValuableVolume) overload and checks its return type
            // so the postfix's __result binding fits; it throws before anything is patched or
            // subscribed.
            var spawn = AccessTools.DeclaredMethod(typeof(ValuableDirector), "SpawnValuable", new[] { typeof(PrefabRef), typeof(ValuableVolume) });
            if (spawn?.ReturnType != typeof(ValuableObject))
                throw new MissingMethodException("Native valuable spawn API changed");
            _original = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
            _current = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
            _discovered = AccessTools.FieldRefAccess<ValuableObject, bool>("discovered");
            _committed = AccessTools.FieldRefAccess<ValuableObject, bool>("committedToExtraction");
            _neverGrabbed = AccessTools.FieldRefAccess<PhysGrabObject, bool>("hasNeverBeenGrabbed");
            _networkTransform = AccessTools.FieldRefAccess<PhysGrabObject, PhotonTransformView>("photonTransformView");
            _setup = AccessTools.FieldRefAccess<ValuableDirector, bool>("setupComplete");
            _spot = AccessTools.FieldRefAccess<ItemEquippable, InventorySpot>("equippedSpot");
            // The component exists before the patch and the event subscription, so neither hook
            // can run while _instance is still null.
            _instance = owner.AddComponent<ValuableRescue>();
            MissionItemRegistry.Registered += MissionItem;
            harmony.Patch(spawn, postfix: new HarmonyMethod(typeof(ValuableRescue), nameof(Spawned)));
        }

        /// <summary>
        /// True only in a level run where this client is master or singleplayer; in multiplayer it
        /// also requires Photon room membership and Photon master status.
        /// </summary>
        private static bool Authority() => SemiFunc.RunIsLevel() && SemiFunc.IsMasterClientOrSingleplayer() && (!SemiFunc.IsMultiplayer() || PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient);

        /// <summary>
        /// Harmony binds __1 to the volume argument and __result to the returned object. Nothing is
        /// recorded once the generator reports Generated, so later spawns are ignored, and errors
        /// go to Fail instead of escaping into native spawning.
        /// </summary>
        private static void Spawned(ValuableDirector __instance, ValuableVolume __1, ValuableObject __result)
        {
            if (_instance == null || _instance._failed || !_enabled.Value || !Authority() || __result == null || __1 == null || LevelGenerator.Instance == null || LevelGenerator.Instance.Generated) return;
            try { _instance.Record(__instance, __1, __result); }
            catch (Exception exception) { _instance.Fail(exception); }
        }

        /// <summary>
        /// Returns the context shared by every item of the current director and generator, creating
        /// it and starting its pass on first use; it returns null once that generator's pass has
        /// finished.
        /// </summary>
        private Context ContextFor(ValuableDirector director)
        {
            if (director == null || LevelGenerator.Instance == null || _finished == LevelGenerator.Instance) return null;
            if (_active == null || _active.Director != director || _active.Generator != LevelGenerator.Instance)
            {
                _active = new Context
                {
                    Director = director,
                    Generator = LevelGenerator.Instance,
                    Room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null,
                    Host = PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0,
                    Limit = ValuableRescuePolicy.Limit(_limit.Value)
                };
                // Run is wrapped by Guarded so exceptions in nested iterators reach Fail and
                // cleanup always runs; the coroutine belongs to this component.
                StartCoroutine(Guarded(Run(_active), _active));
            }
            return _active;
        }

        /// <summary>
        /// Takes a snapshot at spawn time: pose and both dollar values. Items beyond MaxTracked,
        /// items in volumes that fail OrdinaryVolume, and repeated instance IDs (HashSet.Add
        /// returns false) are dropped.
        /// </summary>
        private void Record(ValuableDirector director, ValuableVolume volume, ValuableObject item)
        {
            Context context = ContextFor(director);
            if (context == null || context.Items.Count >= ValuableRescuePolicy.MaxTracked || !OrdinaryVolume(volume) || !context.Seen.Add(item.GetInstanceID())) return;
            context.Items.Add(new Spawn
            {
                Item = item,
                Origin = volume,
                InitialPosition = item.transform.position,
                InitialRotation = item.transform.rotation,
                Original = _original(item),
                Current = _current(item)
            });
        }

        /// <summary>
        /// Items that also carry ValuableObject are skipped because Spawned already records them.
        /// The director singleton is used so shop items join the same context. Origin stays unset
        /// here and is assigned in Run.
        /// </summary>
        private static void MissionItem(ItemAttributes item)
        {
            if (_instance == null || _instance._failed || !_enabled.Value || !_shopItems.Value || !Authority() || item == null || item.GetComponent<ValuableObject>() != null) return;
            try
            {
                Context context = _instance.ContextFor(ValuableDirector.instance);
                if (context == null || context.Items.Count >= ValuableRescuePolicy.MaxTracked || !context.Seen.Add(item.GetInstanceID())) return;
                context.Items.Add(new Spawn
                {
                    ShopItem = item,
                    InitialPosition = item.transform.position,
                    InitialRotation = item.transform.rotation
                });
            }
            catch (Exception exception) { _instance.Fail(exception); }
        }

        /// <summary>
        /// Relies on the enum order: any type from Tiny through VeryTall inclusive passes. The
        /// volume must be active and inside a Module, and must not sit under a ValuablePropSwitch
        /// or any Rigidbody. It is re-evaluated just before each use because volumes can change
        /// state.
        /// </summary>
        private static bool OrdinaryVolume(ValuableVolume volume)
        {
            return volume != null && volume.isActiveAndEnabled && volume.VolumeType >= ValuableVolume.Type.Tiny && volume.VolumeType <= ValuableVolume.Type.VeryTall &&
                volume.GetComponentInParent<Module>() != null && volume.GetComponentInParent<ValuablePropSwitch>() == null && volume.GetComponentInParent<Rigidbody>() == null;
        }

        /// <summary>
        /// Deadline stays at positive infinity until Run sets it, so while waiting for generation
        /// only Run's own 180 s loading limit applies.
        /// </summary>
        private bool Alive(Context context) => !_failed && _enabled.Value && Authority() && ReferenceEquals(_active, context) &&
            context.Director != null && ReferenceEquals(context.Director, ValuableDirector.instance) && context.Generator != null && ReferenceEquals(context.Generator, LevelGenerator.Instance) &&
            context.Room == (PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null) && context.Host == (PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0) &&
            Time.unscaledTime <= context.Deadline && context.Queries < ValuableRescuePolicy.MaxQueries;

        /// <summary>
        /// Gathers the body's solid colliders and their combined world box into spawn.Bounds. The
        /// whole item is rejected if the parent scale is non-uniform, if any solid collider belongs
        /// to another rigidbody or is a non-convex mesh, or if there are more than MaxShapes
        /// colliders. Example: a parent scale of (1, 1, 1.01) differs by 0.01 &gt; 0.001 and is
        /// rejected, which keeps the rigid rotation of offsets in ProposedBounds valid.
        /// </summary>
        private bool Shapes(Spawn spawn)
        {
            spawn.Body = spawn.Root.GetComponent<PhysGrabObject>();
            if (spawn.Body.transform.parent != null)
            {
                Vector3 scale = spawn.Body.transform.parent.lossyScale;
                if (scale.x <= 0f || scale.y <= 0f || scale.z <= 0f || Mathf.Abs(scale.x - scale.y) > 0.001f || Mathf.Abs(scale.x - scale.z) > 0.001f) return false;
            }
            Collider[] candidates = spawn.Body.GetComponentsInChildren<Collider>();
            var shapes = new List<Collider>();
            bool first = true;
            foreach (Collider collider in candidates)
            {
                if (!collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy) continue;
                if (collider.attachedRigidbody != spawn.Body.rb) return false;
                if (!(collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider || (collider is MeshCollider mesh && mesh.convex))) return false;
                shapes.Add(collider);
                if (shapes.Count > ValuableRescuePolicy.MaxShapes) return false;
                // The first box seeds Bounds because encapsulating into a default Bounds would
                // stretch the box to the world origin.
                if (first) { spawn.Bounds = collider.bounds; first = false; }
                else spawn.Bounds.Encapsulate(collider.bounds);
            }
            spawn.Shapes = shapes.ToArray();
            // An item with no solid colliders yields false.
            return shapes.Count > 0 && ValidBounds(spawn.Bounds);
        }

        /// <summary>
        /// Rejects non-finite, tiny, huge or far-off boxes. Example: extents (0.005, 0.005, 0.005)
        /// give sqrMagnitude 0.000075 &lt; 0.0001 and fail; extents (3, 3, 0) have magnitude of
        /// about 4.24 &gt; 4 and fail.
        /// </summary>
        private static bool ValidBounds(Bounds bounds)
        {
            return ValuableRescuePolicy.Finite(bounds.center.x) && ValuableRescuePolicy.Finite(bounds.center.y) && ValuableRescuePolicy.Finite(bounds.center.z) &&
                ValuableRescuePolicy.Finite(bounds.extents.sqrMagnitude) && bounds.extents.sqrMagnitude > 0.0001f && bounds.extents.magnitude <= 4f &&
                Mathf.Abs(bounds.center.x) <= 10000f && Mathf.Abs(bounds.center.y) <= 10000f && Mathf.Abs(bounds.center.z) <= 10000f;
        }

        // The NavMesh and raycast APIs are main-thread native calls, pooled
        // collider storage is reused, and a visible coroutine yield is forced
        // after every 16 calls or 1 ms regardless of the level's geometry.
        private bool Charge(Context context)
        {
            // The first call in a new frame resets the per-frame counter and the timestamp;
            // BudgetFrame starts at -1 so the very first call always resets.
            if (context.BudgetFrame != Time.frameCount)
            {
                context.BudgetFrame = Time.frameCount;
                context.FrameQueries = 0;
                context.FrameStarted = Stopwatch.GetTimestamp();
            }
            context.Queries++;
            context.FrameQueries++;
            // Returns true to ask the caller to yield. Stopwatch.Frequency / 1000 is one
            // millisecond in ticks, e.g. 10,000 ticks at 10,000,000 Hz. Queries keeps counting
            // across the whole pass, and Alive stops the pass once it reaches MaxQueries.
            return context.FrameQueries >= ValuableRescuePolicy.QueriesPerFrame || Stopwatch.GetTimestamp() - context.FrameStarted >= Stopwatch.Frequency / 1000L;
        }

        private IEnumerator Run(Context context)
        {
            // One realtime wait object is reused for all polling, so the timing does not depend on
            // Time.timeScale.
            var wait = new WaitForSecondsRealtime(0.25f);
            float loadingDeadline = Time.unscaledTime + 180f;
            // Polls every 0.25 s until the generator is Generated and the director's setupComplete
            // is set.
            while (Alive(context) && (!context.Generator.Generated || !_setup(context.Director)))
            {
                if (Time.unscaledTime > loadingDeadline) yield break;
                yield return wait;
            }
            if (!Alive(context)) yield break;
            yield return new WaitForSecondsRealtime(ValuableRescuePolicy.SettleSeconds);
            if (!Alive(context)) yield break;
            // The pass deadline starts only after settling, so time spent loading does not count
            // against it.
            context.Deadline = Time.unscaledTime + ValuableRescuePolicy.PassSeconds;
            if (context.Items.Count == 0) yield break;
            PlayerAvatar avatar = SemiFunc.PlayerAvatarLocal();
            if (avatar == null) yield break;
            // Every reachability path starts at a NavMesh point within 2 m of the local avatar,
            // which on the host is the host's own player.
            bool foundAnchor = NavMesh.SamplePosition(avatar.transform.position, out NavMeshHit anchor, 2f, NavMesh.AllAreas);
            if (Charge(context)) yield return null;
            if (!foundAnchor)
            {
                _log?.Invoke("Trapped valuable rescue: no usable navigation anchor; this level is left unchanged.");
                yield break;
            }
            context.Anchor = anchor.position;
            int volumeCount = 0;
            foreach (ValuableVolume volume in UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None))
            {
                // Counts every volume, including rejected ones, so the scan itself is capped at
                // MaxVolumes; it yields every 32 volumes.
                if (++volumeCount > ValuableRescuePolicy.MaxVolumes) break;
                if (OrdinaryVolume(volume)) context.Volumes.Add(volume);
                if ((volumeCount % 32) == 0) yield return null;
                if (!Alive(context)) yield break;
            }
            if (context.Volumes.Count == 0)
            {
                _log?.Invoke("Trapped valuable rescue: no eligible destination volumes; this level is left unchanged.");
                yield break;
            }
            // Gives each shop item the nearest ordinary volume whose centre lies within 1.5 m
            // (2.25 is 1.5 squared) as its Origin; with none in range Origin stays null. Each shop
            // item costs one frame.
            foreach (Spawn spawn in context.Items)
            {
                if (!Alive(context)) yield break;
                if (spawn.ShopItem == null) continue;
                float bestDistance = 2.25f;
                foreach (ValuableVolume volume in context.Volumes)
                {
                    if (!OrdinaryVolume(volume)) continue;
                    float distance = (volume.transform.position - spawn.InitialPosition).sqrMagnitude;
                    if (distance < bestDistance) { bestDistance = distance; spawn.Origin = volume; }
                }
                yield return null;
                if (!Alive(context)) yield break;
            }
            // Fisher-Yates shuffle, so destinations are tried in random order rather than scene
            // order.
            for (int i = context.Volumes.Count - 1; i > 0; i--)
            {
                int other = context.Random.Next(i + 1);
                ValuableVolume swap = context.Volumes[i];
                context.Volumes[i] = context.Volumes[other];
                context.Volumes[other] = swap;
            }
            // Detection pass: it stops once MaxSuspects items are pending and yields after every
            // fourth item (index 3, 7, 11, ...).
            for (int index = 0; index < context.Items.Count && Alive(context) && context.Pending.Count < ValuableRescuePolicy.MaxSuspects; index++)
            {
                Spawn spawn = context.Items[index];
                if (Eligible(context, spawn) && Shapes(spawn))
                {
                    Evidence evidence = new Evidence();
                    yield return Inspect(context, spawn, evidence);
                    // Embedded weighs the shape count against the deep-shape count, distinct
                    // views, visibility and ambiguity; time and position are stored for the
                    // stability check.
                    if (ValuableRescuePolicy.Embedded(spawn.Shapes.Length, evidence.Deep, evidence.Views, evidence.Visible, evidence.Ambiguous))
                    {
                        spawn.FirstAt = Time.unscaledTime;
                        spawn.ConfirmPosition = spawn.Body.transform.position;
                        context.Pending.Add(spawn);
                    }
                }
                if ((index & 3) == 3) yield return null;
            }
            context.Suspects = context.Pending.Count;
            // Confirmation pass over suspects in detection order, ending after Limit moves.
            foreach (Spawn spawn in context.Pending)
            {
                if (!Alive(context) || context.Moved >= context.Limit) break;
                while (Alive(context) && Time.unscaledTime - spawn.FirstAt < ValuableRescuePolicy.ConfirmSeconds) yield return wait;
                // An item that drifted more than 5 cm (0.0025 is 0.05 squared) since detection is
                // skipped. Shapes runs again to refresh the colliders and bounds before
                // re-inspection.
                if (!Eligible(context, spawn) || (spawn.Body.transform.position - spawn.ConfirmPosition).sqrMagnitude > 0.0025f || !Shapes(spawn)) continue;
                Evidence confirmed = new Evidence();
                yield return Inspect(context, spawn, confirmed);
                if (!Alive(context) || !ValuableRescuePolicy.Embedded(spawn.Shapes.Length, confirmed.Deep, confirmed.Views, confirmed.Visible, confirmed.Ambiguous)) continue;
                float confirmedAt = Time.unscaledTime;
                int checks = 0;
                // Destinations must be found within 3 s of confirmation and within MaxAttempts
                // volumes of the same type as the origin, never the origin itself.
                foreach (ValuableVolume volume in context.Volumes)
                {
                    if (!Alive(context) || !Eligible(context, spawn) || Time.unscaledTime - confirmedAt > 3f) break;
                    if (!OrdinaryVolume(volume) || volume.VolumeType != spawn.Origin.VolumeType || ReferenceEquals(volume, spawn.Origin)) continue;
                    if (checks++ >= ValuableRescuePolicy.MaxAttempts) break;
                    var destination = new Destination { Position = volume.transform.position, Rotation = volume.transform.rotation };
                    yield return CheckDestination(context, spawn, destination);
                    if (!destination.Safe || !Alive(context) || !Eligible(context, spawn)) continue;
                    // After the yielding checks, one more frame passes. Then the player distance
                    // check and CommitClear run in the same frame as the teleport, so nothing can
                    // change between the last check and the move.
                    yield return null;
                    if (!Alive(context) || !Eligible(context, spawn) || Time.unscaledTime - confirmedAt > 3f ||
                        !PlayersClear(spawn.Bounds.center, destination.Position) ||
                        !CommitClear(context, spawn, destination, confirmed.Blockers)) continue;
                    // Velocities are zeroed after the teleport so the item does not carry momentum
                    // into its new spot.
                    spawn.Body.Teleport(destination.Position, destination.Rotation);
                    spawn.Body.rb.linearVelocity = Vector3.zero;
                    spawn.Body.rb.angularVelocity = Vector3.zero;
                    context.Moved++;
                    _log?.Invoke("Trapped valuable rescue: relocated " + spawn.Root.name + " to a clear " + volume.VolumeType + " spawn; preserved the original item, value and charge.");
                    break;
                }
                yield return null;
            }
            // The summary is logged only if this pass is still active for the current director.
            if (ReferenceEquals(_active, context) && context.Director != null && ReferenceEquals(context.Director, ValuableDirector.instance))
                _log?.Invoke("Trapped valuable rescue: tracked " + context.Items.Count + ", embedded candidates " + context.Suspects + ", relocated " + context.Moved + ". Unverified cases were retained; value and prefab selection were unchanged.");
        }

        /// <summary>
        /// Honours both the layer collision matrix and per-pair ignore flags; pairs set to ignore
        /// each other never count as embedding or obstruction.
        /// </summary>
        private static bool Collides(Collider shape, Collider other)
        {
            return !Physics.GetIgnoreLayerCollision(shape.gameObject.layer, other.gameObject.layer) && !Physics.GetIgnoreCollision(shape, other);
        }

        /// <summary>
        /// Counts only static solid colliders inside a Module that are not part of the item itself.
        /// </summary>
        private static bool MapGeometry(Collider collider, Spawn spawn)
        {
            return collider != null && collider.enabled && !collider.isTrigger && collider.attachedRigidbody == null &&
                !collider.transform.IsChildOf(spawn.Body.transform) && collider.GetComponentInParent<Module>() != null;
        }

        /// <summary>
        /// Fills result with how many shapes are deeply embedded in map geometry and, only if all
        /// are, with line-of-sight evidence from Views.
        /// </summary>
        private IEnumerator Inspect(Context context, Spawn spawn, Evidence result)
        {
            result.Blockers = new Collider[spawn.Shapes.Length];
            // One world-aligned box query over the whole item, all layers, triggers ignored, into
            // the shared buffer.
            int count = Physics.OverlapBoxNonAlloc(spawn.Bounds.center, spawn.Bounds.extents, context.Overlaps, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            if (Charge(context)) yield return null;
            // A full buffer may have cut off results, so the evidence is marked ambiguous rather
            // than trusted.
            if (!Alive(context) || count >= context.Overlaps.Length) { result.Ambiguous = true; yield break; }
            foreach (Collider shape in spawn.Shapes)
            {
                if (spawn.Root == null || spawn.Body == null || shape == null) { result.Ambiguous = true; yield break; }
                bool deep = false;
                // The depth each shape must reach comes from its smallest half-extent through the
                // policy's Depth.
                float depth = ValuableRescuePolicy.Depth(Mathf.Min(shape.bounds.extents.x, shape.bounds.extents.y, shape.bounds.extents.z));
                for (int i = 0; i < count && Alive(context); i++)
                {
                    if (spawn.Body == null || shape == null) { result.Ambiguous = true; yield break; }
                    Collider other = context.Overlaps[i];
                    if (MapGeometry(other, spawn) && Collides(shape, other))
                    {
                        // The first qualifying blocker is stored at index result.Deep. That index
                        // equals the shape index because inspection ends at the first shallow
                        // shape, and CommitClear relies on this pairing.
                        if (Physics.ComputePenetration(shape, shape.transform.position, shape.transform.rotation, other, other.transform.position, other.transform.rotation, out _, out float distance) &&
                            distance >= depth)
                        {
                            deep = true;
                            result.Blockers[result.Deep] = other;
                        }
                        if (Charge(context)) yield return null;
                        if (deep) break;
                    }
                }
                // One shallow shape ends the inspection with Deep below the shape count and no
                // views gathered.
                if (!deep) yield break;
                result.Deep++;
            }
            if (!Alive(context)) { result.Ambiguous = true; yield break; }
            yield return Views(context, spawn, spawn.Bounds.center, true, result);
        }

        /// <summary>
        /// Samples eight NavMesh points on a 1.5 m ring around center, keeps the reachable,
        /// distinct ones and casts sight lines from 1.2 m above each. Example: direction 2 gives
        /// angle π/2, so the start is center + (0, -0.5, 1.5).
        /// </summary>
        private IEnumerator Views(Context context, Spawn spawn, Vector3 center, bool currentObject, Evidence result)
        {
            var visited = new List<Vector3>(8);
            for (int direction = 0; direction < 8 && Alive(context); direction++)
            {
                float angle = direction * Mathf.PI / 4f;
                Vector3 start = center + new Vector3(Mathf.Cos(angle) * 1.5f, -0.5f, Mathf.Sin(angle) * 1.5f);
                bool found = NavMesh.SamplePosition(start, out NavMeshHit hit, 1f, NavMesh.AllAreas);
                if (Charge(context)) yield return null;
                // Only floor points from 2.5 m below center up to 0.5 m above it count.
                if (!found || hit.position.y > center.y + 0.5f || center.y - hit.position.y > 2.5f) continue;
                bool reachable = NavMesh.CalculatePath(context.Anchor, hit.position, NavMesh.AllAreas, context.Path) && context.Path.status == NavMeshPathStatus.PathComplete;
                if (Charge(context)) yield return null;
                if (!reachable) continue;
                bool distinct = true;
                // 0.0625 is 0.25 squared, so samples closer than 25 cm to an earlier one count
                // only once.
                foreach (Vector3 previous in visited) if ((previous - hit.position).sqrMagnitude < 0.0625f) { distinct = false; break; }
                if (!distinct) continue;
                visited.Add(hit.position);
                result.Views++;
                Vector3 eye = hit.position + Vector3.up * 1.2f;
                int targets = currentObject ? spawn.Shapes.Length : 1;
                for (int shape = 0; shape < targets && Alive(context); shape++)
                {
                    if (spawn.Root == null || spawn.Body == null || (currentObject && spawn.Shapes[shape] == null)) { result.Ambiguous = true; yield break; }
                    // The target lies 5% of the way from the shape's closest point to its bounds
                    // centre, so the ray ends just inside the shape instead of grazing its
                    // surface.
                    Vector3 target = currentObject ? Vector3.Lerp(spawn.Shapes[shape].ClosestPoint(eye), spawn.Shapes[shape].bounds.center, 0.05f) : center;
                    bool blocked = Physics.Linecast(eye, target, out RaycastHit obstruction, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore);
                    if (Charge(context)) yield return null;
                    // A clear line, or a first hit on the item's own rigidbody, counts as visible.
                    // For destinations the target is the empty spot's centre, so any hit counts as
                    // blocked.
                    if (!blocked || (currentObject && obstruction.collider != null && obstruction.collider.attachedRigidbody == spawn.Body.rb))
                    {
                        result.Visible = true;
                        yield break;
                    }
                }
            }
        }

        /// <summary>
        /// Every early exit leaves destination.Safe false. The verdict travels through the
        /// Destination object because iterators cannot take out parameters.
        /// </summary>
        private IEnumerator CheckDestination(Context context, Spawn spawn, Destination destination)
        {
            Bounds target = ProposedBounds(spawn, destination, out Quaternion rotation);
            if (!ValidBounds(target)) yield break;
            Vector3 center = target.center, extents = target.extents;
            // The target box is grown by 1.5 cm so nearby colliders are caught as well.
            int count = Physics.OverlapBoxNonAlloc(center, extents + Vector3.one * 0.015f, context.Overlaps, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            if (Charge(context)) yield return null;
            if (!Alive(context) || count >= context.Overlaps.Length) yield break;
            foreach (Collider shape in spawn.Shapes)
            {
                if (shape == null) yield break;
                // Each shape's pose at the destination is its offset from the body, rotated by the
                // same delta as the body.
                Vector3 position = destination.Position + rotation * (shape.transform.position - spawn.Body.transform.position);
                Quaternion shapeRotation = rotation * shape.transform.rotation;
                for (int i = 0; i < count && Alive(context); i++)
                {
                    Collider other = context.Overlaps[i];
                    if (other == null || other.isTrigger || other.attachedRigidbody == spawn.Body.rb) continue;
                    // Any other rigidbody or PhysGrabObject inside the box rejects the
                    // destination, even if it does not touch the item.
                    if (other.attachedRigidbody != null || other.GetComponentInParent<PhysGrabObject>() != null) yield break;
                    if (Collides(shape, other))
                    {
                        bool overlap = Physics.ComputePenetration(shape, position, shapeRotation, other, other.transform.position, other.transform.rotation, out _, out float penetration);
                        if (Charge(context)) yield return null;
                        if (overlap && penetration > 0.005f)
                            yield break;
                    }
                }
            }
            if (!Alive(context)) yield break;
            Vector3 bottom = center - Vector3.up * extents.y;
            // The ray starts 4 cm above the item's bottom and runs 16 cm down, so support up to 12
            // cm below the bottom counts; normal.y of at least 0.7 limits the floor slope to about
            // 45 degrees.
            bool supported = Physics.Raycast(bottom + Vector3.up * 0.04f, Vector3.down, out RaycastHit support, 0.16f, ~0, QueryTriggerInteraction.Ignore);
            if (Charge(context)) yield return null;
            if (!supported || support.normal.y < 0.7f || !MapGeometry(support.collider, spawn)) yield break;
            var accessible = new Evidence();
            // The spot must also be visible from a reachable NavMesh point.
            yield return Views(context, spawn, center, false, accessible);
            destination.Safe = Alive(context) && accessible.Visible && accessible.Views > 0;
        }

        /// <summary>
        /// Returns the world box the item would occupy at the destination. Example: extents (1,
        /// 0.5, 0.2) with a 90° turn about Y map to (0.2, 0.5, 1); they are doubled because the
        /// Bounds constructor takes a size.
        /// </summary>
        private static Bounds ProposedBounds(Spawn spawn, Destination destination, out Quaternion rotation)
        {
            rotation = destination.Rotation * Quaternion.Inverse(spawn.Body.transform.rotation);
            Vector3 center = destination.Position + rotation * (spawn.Bounds.center - spawn.Body.transform.position);
            Vector3 local = spawn.Bounds.extents;
            Vector3 x = rotation * new Vector3(local.x, 0, 0), y = rotation * new Vector3(0, local.y, 0), z = rotation * new Vector3(0, 0, local.z);
            return new Bounds(center, new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z)) * 2f);
        }

        /// <summary>
        /// 16 is 4 squared: a player within 4 m of either the item's current centre or the
        /// destination holds off the move.
        /// </summary>
        private static bool PlayersClear(Vector3 source, Vector3 destination)
        {
            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetAll())
                if (avatar != null && ((avatar.transform.position - source).sqrMagnitude < 16f || (avatar.transform.position - destination).sqrMagnitude < 16f)) return false;
            return true;
        }

        /// <summary>
        /// Synchronous re-check with no yields. Take caps the checks at MaxAtomicQueries and still
        /// charges the budget, but ignores Charge's request to yield.
        /// </summary>
        private bool CommitClear(Context context, Spawn spawn, Destination destination, Collider[] blockers)
        {
            int queries = 0;
            bool Take()
            {
                if (++queries > ValuableRescuePolicy.MaxAtomicQueries || !Alive(context)) return false;
                Charge(context);
                return Alive(context);
            }
            // Lengths match only when Inspect found a deep blocker for every shape.
            if (blockers == null || blockers.Length != spawn.Shapes.Length) return false;
            for (int index = 0; index < spawn.Shapes.Length; index++)
            {
                Collider shape = spawn.Shapes[index], blocker = blockers[index];
                // Each shape must still penetrate its recorded blocker to the required depth;
                // otherwise the situation has changed since confirmation and nothing moves.
                if (shape == null || !shape.enabled || !MapGeometry(blocker, spawn) || !Collides(shape, blocker) || !Take())
                    return false;
                float depth = ValuableRescuePolicy.Depth(Mathf.Min(shape.bounds.extents.x, Mathf.Min(shape.bounds.extents.y, shape.bounds.extents.z)));
                if (!Physics.ComputePenetration(shape, shape.transform.position, shape.transform.rotation, blocker, blocker.transform.position, blocker.transform.rotation, out _, out float distance) || distance < depth)
                    return false;
            }
            Bounds target = ProposedBounds(spawn, destination, out Quaternion rotation);
            if (!ValidBounds(target) || !Take()) return false;
            // Repeats CheckDestination's overlap test; reusing the shared buffer is fine here
            // because nothing yields.
            int count = Physics.OverlapBoxNonAlloc(target.center, target.extents + Vector3.one * 0.015f, context.Overlaps, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            if (count >= context.Overlaps.Length) return false;
            foreach (Collider shape in spawn.Shapes)
            {
                Vector3 position = destination.Position + rotation * (shape.transform.position - spawn.Body.transform.position);
                Quaternion shapeRotation = rotation * shape.transform.rotation;
                for (int i = 0; i < count; i++)
                {
                    Collider other = context.Overlaps[i];
                    if (other == null || other.isTrigger || other.attachedRigidbody == spawn.Body.rb) continue;
                    if (other.attachedRigidbody != null || other.GetComponentInParent<PhysGrabObject>() != null || !Take()) return false;
                    if (Collides(shape, other) && Physics.ComputePenetration(shape, position, shapeRotation, other, other.transform.position, other.transform.rotation, out _, out float distance) &&
                        distance > 0.005f) return false;
                }
            }
            // Same support ray and slope limit as in CheckDestination.
            return Take() && Physics.Raycast(target.center - Vector3.up * target.extents.y + Vector3.up * 0.04f, Vector3.down, out RaycastHit support,
                0.16f, ~0, QueryTriggerInteraction.Ignore) && support.normal.y >= 0.7f && MapGeometry(support.collider, spawn);
        }

        /// <summary>
        /// Runs nested iterators on its own stack: a yielded IEnumerator is pushed and stepped in
        /// place, and other values such as null or waits go to Unity. MoveNext sits in its own
        /// try/catch because C# forbids yield return inside a try that has a catch.
        /// </summary>
        private IEnumerator Guarded(IEnumerator root, Context context)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(root);
            try
            {
                while (stack.Count > 0)
                {
                    object value = null;
                    bool moved;
                    try
                    {
                        moved = stack.Peek().MoveNext();
                        if (moved) value = stack.Peek().Current;
                    }
                    catch (Exception exception) { Fail(exception); yield break; }
                    // Finished iterators are disposed so their own finally blocks run.
                    if (!moved) (stack.Pop() as IDisposable)?.Dispose();
                    else if (value is IEnumerator child) stack.Push(child);
                    else yield return value;
                }
            }
            finally
            {
                while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
                // Cleanup drops every reference held by the context and records the generator in
                // _finished, so ContextFor will not start another pass on this level.
                context.Items.Clear();
                context.Pending.Clear();
                context.Volumes.Clear();
                context.Seen.Clear();
                Array.Clear(context.Overlaps, 0, context.Overlaps.Length);
                _finished = context.Generator;
                if (ReferenceEquals(_active, context)) _active = null;
            }
        }

        /// <summary>
        /// Only the first failure is logged; _failed then disables every entry point.
        /// </summary>
        private void Fail(Exception exception)
        {
            if (_failed) return;
            _failed = true;
            _log?.Invoke("Trapped valuable rescue stopped for this launch; native generation continues. " + exception.GetBaseException().Message);
        }

        /// <summary>
        /// Only the registered instance clears the static reference and unsubscribes, so a stray
        /// copy cannot detach the live hook.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
                MissionItemRegistry.Registered -= MissionItem;
            }
        }

        /// <summary>
        /// One tracked item: exactly one of Item or ShopItem is set, and Root returns that one.
        /// Body, Shapes and Bounds are filled by Shapes and refreshed before confirmation.
        /// </summary>
        private sealed class Spawn
        {
            internal ValuableObject Item;
            internal ItemAttributes ShopItem;
            internal Component Root => Item != null ? Item : ShopItem;
            internal ValuableVolume Origin;
            internal Vector3 InitialPosition, ConfirmPosition;
            internal Quaternion InitialRotation;
            internal float Original, Current, FirstAt;
            internal PhysGrabObject Body;
            internal Collider[] Shapes;
            internal Bounds Bounds;
        }

        /// <summary>
        /// Deep counts embedded shapes, Views counts distinct reachable sample points, and Blockers
        /// holds one collider per shape index.
        /// </summary>
        private sealed class Evidence
        {
            internal int Deep, Views;
            internal bool Visible, Ambiguous;
            internal Collider[] Blockers;
        }

        /// <summary>
        /// Mutable holder so the destination iterator can report its verdict through Safe.
        /// </summary>
        private sealed class Destination
        {
            internal bool Safe;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        /// <summary>
        /// Per-level pass state; Guarded clears its collections when the pass ends.
        /// </summary>
        private sealed class Context
        {
            internal ValuableDirector Director;
            internal LevelGenerator Generator;
            /// <summary>
            /// Held as object, so Alive compares the room by reference; Host is 0 when not in a
            /// room.
            /// </summary>
            internal object Room;
            internal int Host;
            internal int Limit;
            internal int Moved, Suspects, Queries, FrameQueries, BudgetFrame = -1;
            internal long FrameStarted;
            internal Vector3 Anchor;
            internal float Deadline = float.PositiveInfinity;
            internal readonly List<Spawn> Items = new List<Spawn>(), Pending = new List<Spawn>();
            internal readonly List<ValuableVolume> Volumes = new List<ValuableVolume>();
            internal readonly HashSet<int> Seen = new HashSet<int>();
            /// <summary>
            /// Overlap buffer shared by Inspect, CheckDestination and CommitClear; a query that
            /// fills it is treated as ambiguous or rejected.
            /// </summary>
            internal readonly Collider[] Overlaps = new Collider[ValuableRescuePolicy.MaxNearby];
            internal readonly NavMeshPath Path = new NavMeshPath();
            /// <summary>
            /// Used only to shuffle the destination volumes.
            /// </summary>
            internal readonly System.Random Random = new System.Random();
        }
    }
}

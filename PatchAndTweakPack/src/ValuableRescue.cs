/*
 * Finds generated valuables and mission shop items that physics left wedged in level geometry, and
 * teleports them to another spawn volume of the same type, acting only on the host or in
 * singleplayer. A Harmony postfix on the director's spawn method and a mission-item event record
 * each new item into a per-level Context while the level generates. The first record for a
 * director and generator pair starts one coroutine, which waits for generation and setup and then
 * inspects items in time-sliced steps. An item moves only if two inspections at the same pose
 * agree it is embedded and cannot be lifted out, and a reachable, supported, clear destination
 * passes a final same-frame recheck. Guarded drives every nested step, turns any exception into a
 * stop for the rest of the launch, and empties the Context when the pass ends.
 */
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace ValuablesPatchpack {
	internal sealed partial class ValuableRescue : MonoBehaviour {
		/// <summary>
		/// Component added by Apply; the static hooks reach the running coroutine and its Context
		/// through it, and OnDestroy clears it.
		/// </summary>
		static ValuableRescue _instance;
		static ConfigEntry<bool> _enabled, _shopItems;
		static ConfigEntry<int> _attempts;
		static Action<string> _log;
		/// <summary>
		/// Accessors for private game fields, bound once in Apply; they read price, discovery, grab
		/// and setup state that the game does not expose publicly.
		/// </summary>
		static AccessTools.FieldRef<ValuableObject, float> _original, _current;
		static AccessTools.FieldRef<ValuableObject, bool> _discovered, _committed, _priced;
		static AccessTools.FieldRef<PhysGrabObject, bool> _neverGrabbed;
		static AccessTools.FieldRef<PhysGrabObject, PhotonTransformView> _networkTransform;
		static AccessTools.FieldRef<ValuableDirector, bool> _setup;
		static AccessTools.FieldRef<ItemEquippable, InventorySpot> _spot;
		/// <summary>
		/// One tracked item: either Item (a valuable) or ShopItem is set, and Root returns
		/// whichever exists. Body, Shapes and Bounds are filled by Shapes(), and
		/// ConfirmPosition/ConfirmRotation by CapturePose, so SamePose can reject an item that
		/// moved between checks.
		/// </summary>
		sealed class Spawn { internal ValuableObject Item; internal ItemAttributes ShopItem; internal ValuableVolume Origin; internal Vector3 InitialPosition, ConfirmPosition; internal Quaternion ConfirmRotation; internal float FirstAt; internal PhysGrabObject Body; internal Collider[] Shapes; internal Bounds Bounds; internal Component Root { get { return Item != null ? (Component)Item : ShopItem; } } }
		/// <summary>
		/// Results of one inspection: Deep counts shapes buried past their depth threshold, and
		/// Blockers holds the map collider found for each such shape by index. The two angle fields
		/// are 8-bit masks, one bit per heading in Views. Ambiguous means the evidence cannot be
		/// trusted.
		/// </summary>
		sealed class Evidence { internal int Deep, Views, ReachableAngles, GrabAngles; internal bool Visible, Ambiguous, LiftBlocked; internal Collider[] Blockers; }
		enum LiftOutcome { Unknown, Blocked, Clear }
		/// <summary>
		/// A class rather than a bare outcome so the nested TestLift coroutine can hand its result
		/// back to ProbeLifts.
		/// </summary>
		sealed class LiftTrial { internal LiftOutcome Outcome; }
		/// <summary>
		/// Snapshot of an item shape and a nearby collider with their bounds and poses at probe
		/// time, so TestLift can replay offsets without reading live transforms. StartDepth is
		/// their penetration before any lift, or zero if their bounds were apart.
		/// </summary>
		struct LiftPair { internal Collider Shape, Other; internal Bounds ShapeBounds, OtherBounds; internal Vector3 ShapePosition, OtherPosition; internal Quaternion ShapeRotation, OtherRotation; internal bool Structure; internal float StartDepth; }
		/// <summary>
		/// Filled in by CheckDestination; it is a class so the coroutine can set Safe for the
		/// caller after yielding.
		/// </summary>
		sealed class Destination { internal bool Safe; internal Vector3 Position; internal Quaternion Rotation; }
		sealed class Context {
			/// <summary>
			/// BudgetFrame, FrameQueries and FrameStarted limit queries per rendered frame, while
			/// ItemQueries against ItemBudget limits queries per item phase. Moved, Suspects,
			/// NotStuck and NoSpot only feed the final log line.
			/// </summary>
			internal int BudgetFrame = -1, Moved, Suspects, ItemQueries, ItemBudget, FrameQueries, NotStuck, NoSpot;
			internal ValuableDirector Director;
			internal LevelGenerator Generator;
			internal object Room;
			internal int Host;
			internal int Attempts;
			internal bool Collecting = true;
			internal Vector3 Anchor;
			/// <summary>
			/// Reason strings from Why mapped to how many items were skipped for each.
			/// </summary>
			internal readonly Dictionary<string, int> Skipped = new Dictionary<string, int>();
			internal readonly List<Spawn> Items = new List<Spawn>();
			internal readonly List<Spawn> Pending = new List<Spawn>();
			internal readonly List<ValuableVolume> Volumes = new List<ValuableVolume>();
			/// <summary>
			/// Instance IDs already recorded, so an item reported twice is tracked once.
			/// </summary>
			internal readonly HashSet<int> Seen = new HashSet<int>();
			/// <summary>
			/// Shared result buffer for every overlap query; a count equal to its length is treated
			/// as possibly truncated and rejected or marked ambiguous.
			/// </summary>
			internal readonly Collider[] Overlaps = new Collider[ValuableRescuePolicy.MaxNearby];
			internal readonly List<LiftPair> LiftPairs = new List<LiftPair>();
			/// <summary>
			/// Per-pair running minimum depths for TestLift, indexed in step with LiftPairs.
			/// </summary>
			internal readonly float[] LiftDepths = new float[24 * 24];
			internal readonly NavMeshPath Path = new NavMeshPath();
			internal readonly System.Random Random = new System.Random();
			internal long FrameStarted;
		}
		/// <summary>
		/// Context of the pass now running, or null; Alive compares against it, so replacing it
		/// stops the old coroutine at its next check.
		/// </summary>
		Context _active;
		/// <summary>
		/// Set once by Fail; nothing shown resets it, so every entry point and Alive return early
		/// for the rest of the launch.
		/// </summary>
		bool _failed;
		/// <summary>
		/// Generator whose pass already ended; ContextFor refuses to start a second pass for it.
		/// </summary>
		LevelGenerator _finished;
		/// <summary>
		/// Used both as the extra margin around the item in Inspect's overlap box and as the
		/// realtime polling interval in Run.
		/// </summary>
		const float StorageMargin = .25f;
		/// <summary>
		/// Number of evenly spaced headings probed by Views and ProbeLifts; the bitmasks and the
		/// wraparound in ProbeLifts assume 8.
		/// </summary>
		const int LiftDirections = 8;

		/// <summary>
		/// Binds the three settings, resolves the native spawn method and private fields, creates
		/// the component and hooks both item sources. A changed spawn signature or a missing field
		/// throws here, before anything is patched.
		/// </summary>
		internal static void Apply(Harmony harmony, GameObject owner, Action<string> log) {
			_log = log;
			_enabled = ModuleSettings.File.Bind("Trapped valuable rescue", "Enabled", false,
				"Host only. Relocate untouched generated valuables that are wedged in a wall or floor to clear reachable spawn spots. Keeps the same item and exact value. Runs one bounded pass after a level generates; takes effect on the next level. Clients' local choices are ignored.");
			_attempts = ModuleSettings.File.Bind("Trapped valuable rescue", "Attempts per item", ValuableRescuePolicy.DefaultAttempts,
				new ConfigDescription("Host only. Maximum destination spots to try for each trapped item. Every eligible item is considered. The host spreads checks across frames.", new AcceptableValueRange<int>(1, ValuableRescuePolicy.MaxAttempts)));
			_shopItems = ModuleSettings.File.Bind("Trapped valuable rescue", "Include mission shop items", true,
				"Also check initially generated mission shop items, including supported weapons and Power Crystals from item-spawner mods. Requires rescue Enabled. Uses the same conservative geometry checks and an authored nearby spawn-volume category. Never moves carried-in truck equipment, used/held/equipped items or later drops. Host only; next level.");
			MethodInfo method = AccessTools.DeclaredMethod(typeof(ValuableDirector), "SpawnValuable", new[] { typeof(PrefabRef), typeof(ValuableVolume) });
			// The postfix takes the spawned ValuableObject from __result, so a different return
			// type is rejected instead of patched.
			if (method?.ReturnType != typeof(ValuableObject)) throw new MissingMethodException("Native valuable spawn API changed");
			_original = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
			_current = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
			_discovered = AccessTools.FieldRefAccess<ValuableObject, bool>("discovered");
			_committed = AccessTools.FieldRefAccess<ValuableObject, bool>("committedToExtraction");
			_priced = AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");
			_neverGrabbed = AccessTools.FieldRefAccess<PhysGrabObject, bool>("hasNeverBeenGrabbed");
			_networkTransform = AccessTools.FieldRefAccess<PhysGrabObject, PhotonTransformView>("photonTransformView");
			_setup = AccessTools.FieldRefAccess<ValuableDirector, bool>("setupComplete");
			_spot = AccessTools.FieldRefAccess<ItemEquippable, InventorySpot>("equippedSpot");
			_instance = owner.AddComponent<ValuableRescue>();
			// The component must exist before these hooks, since both handlers start with an
			// _instance check.
			MissionItemRegistry.Registered += MissionItem;
			harmony.Patch(method, postfix: new HarmonyMethod(typeof(ValuableRescue), nameof(Spawned)));
		}
		/// <summary>
		/// In multiplayer the Photon room and master-client role must also hold; the SemiFunc check
		/// alone is not relied on.
		/// </summary>
		static bool Authority() {
			return SemiFunc.RunIsLevel() && SemiFunc.IsMasterClientOrSingleplayer() &&
				(!SemiFunc.IsMultiplayer() || PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient);
		}
		/// <summary>
		/// Postfix on SpawnValuable: __1 is its ValuableVolume argument and __result the spawned
		/// object. Items are recorded only while the level is still generating, and any exception
		/// becomes a permanent stop through Fail rather than reaching the game's spawn code.
		/// </summary>
		static void Spawned(ValuableDirector __instance, ValuableVolume __1, ValuableObject __result) {
			if (_instance == null || _instance._failed || !_enabled.Value || !Authority() ||
				__result == null || __1 == null || LevelGenerator.Instance == null || LevelGenerator.Instance.Generated) return;
			try { _instance.Record(__instance, __1, __result); } catch (Exception exception) { _instance.Fail(exception); }
		}
		/// <summary>
		/// Returns the Context for this director and the current generator, creating it and
		/// starting its coroutine when the active one belongs to a different director or generator.
		/// The room and master actor number are captured so Alive can stop the pass if either
		/// changes.
		/// </summary>
		Context ContextFor(ValuableDirector director) {
			// Null once this generator's pass has ended, so late spawns cannot start a second pass
			// on the same level.
			if (director == null || LevelGenerator.Instance == null || ReferenceEquals(_finished, LevelGenerator.Instance)) return null;
			// The new Context is assigned to _active inside the first argument, and C# evaluates
			// arguments left to right, so the second argument passes that same new Context to
			// Guarded.
			if (_active == null || !ReferenceEquals(_active.Director, director) || !ReferenceEquals(_active.Generator, LevelGenerator.Instance))
				StartCoroutine(Guarded(Run(_active = new Context {
					Director = director,
					Generator = LevelGenerator.Instance,
					Room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null,
					Host = PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0,
					Attempts = _attempts.Value
				}), _active));
			return _active;
		}
		/// <summary>
		/// Only valuables spawned into an ordinary volume are tracked; the volume becomes the
		/// item's Origin, which fixes the volume type a destination must match.
		/// </summary>
		void Record(ValuableDirector director, ValuableVolume volume, ValuableObject item) {
			Context context = ContextFor(director);
			if (context == null || !context.Collecting || !OrdinaryVolume(volume) ||
				!context.Seen.Add(item.GetInstanceID())) return;
			context.Items.Add(new Spawn { Item = item, Origin = volume, InitialPosition = item.transform.position });
		}
		/// <summary>
		/// Mission shop items are tracked without an Origin; Run later gives each the nearest
		/// ordinary volume within 1.5 m. Items that also carry a ValuableObject are left to the
		/// spawn postfix.
		/// </summary>
		static void MissionItem(ItemAttributes item) {
			if (_instance == null || _instance._failed || !_enabled.Value || !_shopItems.Value || !Authority() ||
				item == null || item.GetComponent<ValuableObject>() != null) return;
			try {
				Context context = _instance.ContextFor(ValuableDirector.instance);
				if (context == null || !context.Collecting || !context.Seen.Add(item.GetInstanceID())) return;
				context.Items.Add(new Spawn { ShopItem = item, InitialPosition = item.transform.position });
			} catch (Exception exception) { _instance.Fail(exception); }
		}
		/// <summary>
		/// Eligible spawn volume: active, a type in the Tiny through VeryTall range by enum order,
		/// inside a level Module, and not under a prop switch or any Rigidbody, which would let it
		/// move.
		/// </summary>
		static bool OrdinaryVolume(ValuableVolume volume) {
			return volume != null && volume.isActiveAndEnabled && volume.VolumeType >= ValuableVolume.Type.Tiny &&
				volume.VolumeType <= ValuableVolume.Type.VeryTall && volume.GetComponentInParent<Module>() != null &&
				volume.GetComponentInParent<ValuablePropSwitch>() == null && volume.GetComponentInParent<Rigidbody>() == null;
		}
		/// <summary>
		/// True only while this Context is still the active pass and the director, generator, room
		/// and master client all match what was captured at its start; every coroutine step checks
		/// this before continuing.
		/// </summary>
		bool Alive(Context context) {
			return !_failed && _enabled.Value && Authority() && ReferenceEquals(_active, context) &&
				context.Director != null && ReferenceEquals(context.Director, ValuableDirector.instance) &&
				context.Generator != null && ReferenceEquals(context.Generator, LevelGenerator.Instance) &&
				context.Room == (PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null) &&
				context.Host == (PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0);
		}
		/// <summary>
		/// Adds the per-phase query budget: once ItemQueries reaches ItemBudget the current
		/// inspection or search gives up.
		/// </summary>
		bool CanProbe(Context context) { return Alive(context) && context.ItemQueries < context.ItemBudget; }

		/// <summary>
		/// Builds the skip reason for an item that Eligible refused, testing causes in a fixed
		/// order and returning the first that applies; "other" means none of these explain it.
		/// </summary>
		static string Why(Spawn spawn) {
			if (spawn.Root == null) return "gone";
			if (spawn.Origin == null) return "no nearby spawn volume";
			PhysGrabObject body = spawn.Root.GetComponent<PhysGrabObject>();
			if (body == null || body.rb == null) return "no physics body";
			if (!_neverGrabbed(body) || body.grabbed || spawn.Item != null && (_discovered(spawn.Item) || _committed(spawn.Item))) return "found or held";
			if (body.rb.isKinematic) return "frozen";
			if (spawn.Item != null && !ValuableRescuePolicy.ValueReady(_priced(spawn.Item), _original(spawn.Item), _current(spawn.Item))) return "no price yet";
			if (!ValuableRescuePolicy.Stationary((body.transform.position - spawn.InitialPosition).sqrMagnitude, body.rb.linearVelocity.sqrMagnitude)) return "moving or far from spawn";
			return "other";
		}

		/// <summary>
		/// Increments the count for a skip reason, starting from zero when the key is new.
		/// </summary>
		static void Count(Context context, string reason) { int n; context.Skipped.TryGetValue(reason, out n); context.Skipped[reason] = n + 1; }

		/// <summary>
		/// Formats the skip counts as "reason n" pairs separated by commas, or "none" when nothing
		/// was skipped.
		/// </summary>
		static string Tally(Context context) {
			List<string> parts = new List<string>();
			foreach (var pair in context.Skipped) parts.Add(pair.Key + " " + pair.Value);
			return parts.Count > 0 ? string.Join(", ", parts) : "none";
		}

		/// <summary>
		/// Collects the item's solid colliders and their combined world bounds, returning false
		/// when the item cannot be checked reliably. Every enabled, non-trigger, active collider
		/// must belong to the item's own rigidbody and be a box, sphere, capsule or convex mesh.
		/// </summary>
		bool Shapes(Spawn spawn) {
			spawn.Body = spawn.Root.GetComponent<PhysGrabObject>();
			// A parent with negative, zero or non-uniform scale (axes differing by more than
			// 0.001) is refused, since the shape poses later rotated to a destination assume
			// uniform scale.
			if (spawn.Body.transform.parent != null) {
				Vector3 scale = spawn.Body.transform.parent.lossyScale;
				if (scale.x <= 0 || scale.y <= 0 || scale.z <= 0 || Mathf.Abs(scale.x - scale.y) > .001f || Mathf.Abs(scale.x - scale.z) > .001f) return false;
			}
			Collider[] colliders = spawn.Body.GetComponentsInChildren<Collider>();
			List<Collider> shapes = new List<Collider>(); bool first = true;
			foreach (Collider collider in colliders) {
				if (!collider.enabled || collider.isTrigger || !collider.gameObject.activeInHierarchy) continue;
				if (collider.attachedRigidbody != spawn.Body.rb ||
					!(collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider || collider is MeshCollider mesh && mesh.convex)) return false;
				shapes.Add(collider); if (shapes.Count > ValuableRescuePolicy.MaxShapes) return false;
				// The first shape seeds the bounds and each later one is merged in, so Bounds is
				// the axis-aligned box around all shapes.
				if (first) { spawn.Bounds = collider.bounds; first = false; } else spawn.Bounds.Encapsulate(collider.bounds);
			}
			spawn.Shapes = shapes.ToArray(); return shapes.Count > 0 && ValidBounds(spawn.Bounds);
		}

		/// <summary>
		/// Accepts bounds whose centre and size are finite, whose half-size is above 0.01 m and at
		/// most 4 m in length, and whose centre lies within 10000 m of the origin on each axis.
		/// </summary>
		static bool ValidBounds(Bounds bounds) {
			return ValuableRescuePolicy.Finite(bounds.center.x) && ValuableRescuePolicy.Finite(bounds.center.y) &&
				ValuableRescuePolicy.Finite(bounds.center.z) && ValuableRescuePolicy.Finite(bounds.extents.sqrMagnitude) &&
				bounds.extents.sqrMagnitude > .0001f && bounds.extents.magnitude <= 4f &&
				Mathf.Abs(bounds.center.x) <= 10000 && Mathf.Abs(bounds.center.y) <= 10000 && Mathf.Abs(bounds.center.z) <= 10000;
		}

		/// <summary>
		/// Records one physics or navigation query against both budgets and returns true when the
		/// frame is spent, telling the caller to yield.
		/// </summary>
		bool Charge(Context context) {
			StartFrame(context);
			context.ItemQueries++; context.FrameQueries++; return FrameSpent(context);
		}

		/// <summary>
		/// Resets the per-frame count and start timestamp the first time it is called in a new
		/// frame.
		/// </summary>
		static void StartFrame(Context context) {
			if (context.BudgetFrame == Time.frameCount) return;
			context.BudgetFrame = Time.frameCount; context.FrameQueries = 0; context.FrameStarted = Stopwatch.GetTimestamp();
		}

		static bool FrameSpent(Context context) {
			StartFrame(context);
			// The frame is spent after QueriesPerFrame queries or 1 ms of work:
			// Stopwatch.Frequency / 1000 is the tick count of one millisecond.
			return context.FrameQueries >= ValuableRescuePolicy.QueriesPerFrame || Stopwatch.GetTimestamp() - context.FrameStarted >= Stopwatch.Frequency / 1000;
		}

		/// <summary>
		/// The whole pass for one level. Each stage re-checks Alive after every yield, and an exit
		/// at any point leaves the level unchanged.
		/// </summary>
		IEnumerator Run(Context context) {
			WaitForSecondsRealtime wait = new WaitForSecondsRealtime(StorageMargin);
			float loadingDeadline = Time.unscaledTime + 180;
			// Polls every 0.25 s of real time until generation and director setup both finish,
			// giving up after 180 s.
			while (Alive(context) && (!context.Generator.Generated || !_setup(context.Director))) {
				if (Time.unscaledTime > loadingDeadline) yield break;
				yield return wait;
			}
			if (!Alive(context)) yield break;
			// A further settle delay lets spawned objects come to rest before their pose is
			// judged; recording then stops, so later spawns are ignored.
			yield return new WaitForSecondsRealtime(ValuableRescuePolicy.SettleSeconds);
			if (!Alive(context)) yield break;
			context.Collecting = false;
			if (context.Items.Count == 0) yield break;
			PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
			if (local == null) yield break;
			StartFrame(context);
			// The local player's nearest navmesh point within 2 m is the anchor from which Views
			// requires a complete path, so only spots players can walk to count as reachable.
			bool foundAnchor = NavMesh.SamplePosition(local.transform.position, out NavMeshHit anchor, 2f, NavMesh.AllAreas);
			if (Charge(context)) yield return null;
			if (!foundAnchor) { _log?.Invoke("Trapped valuable rescue: no usable navigation anchor; this level is left unchanged."); yield break; }
			context.Anchor = anchor.position;

			int volumeCount = 0;
			// Yields every 32 volumes, since `(n & 31) == 0` holds at 32, 64 and so on.
			foreach (ValuableVolume volume in UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None)) {
				if (OrdinaryVolume(volume)) context.Volumes.Add(volume);
				if ((++volumeCount & 31) == 0) yield return null;
				if (!Alive(context)) yield break;
			}
			if (context.Volumes.Count == 0) { _log?.Invoke("Trapped valuable rescue: no eligible destination volumes; this level is left unchanged."); yield break; }
			foreach (Spawn spawn in context.Items) {
				if (!Alive(context)) yield break;
				// Only shop items need an Origin here; valuables already got theirs from the spawn
				// call.
				if (spawn.ShopItem == null) continue;
				// Squared distance limit: 2.25 means a volume must lie within 1.5 m, and each
				// closer one replaces the current best.
				float best = 2.25f;
				int scanned = 0;
				foreach (ValuableVolume volume in context.Volumes) {
					if ((++scanned & 63) == 0 && FrameSpent(context)) {
						yield return null;
						if (!Alive(context)) yield break;
					}
					if (!OrdinaryVolume(volume)) continue;
					float distance = (volume.transform.position - spawn.InitialPosition).sqrMagnitude;
					if (distance >= best) continue;
					best = distance;
					spawn.Origin = volume;
				}
				yield return null;
				if (!Alive(context)) yield break;
			}
			// Fisher-Yates shuffle of destination volumes.
			for (int index = context.Volumes.Count - 1; index > 0; index--) {
				// Next(index + 1) returns 0..index inclusive, so each slot can keep its own
				// element, as the shuffle needs for an even order.
				int other = context.Random.Next(index + 1);
				ValuableVolume swap = context.Volumes[index];
				context.Volumes[index] = context.Volumes[other];
				context.Volumes[other] = swap;
				if ((index & 127) == 0 && FrameSpent(context)) {
					yield return null;
					if (!Alive(context)) yield break;
				}
			}

			// First pass: each item gets a fresh query budget and one inspection. Items judged
			// trapped are timestamped and queued; ineligible ones are tallied by reason, and the
			// rest count as not stuck.
			for (int index = 0; index < context.Items.Count && Alive(context); index++) {
				Spawn spawn = context.Items[index];
				context.ItemQueries = 0;
				context.ItemBudget = ValuableRescuePolicy.InspectionQueries;
				if (!Eligible(context, spawn)) Count(context, Why(spawn));
				else if (!Shapes(spawn)) Count(context, "unsupported colliders");
				else {
					CapturePose(spawn);
					Evidence evidence = new Evidence();
					yield return Inspect(context, spawn, evidence);
					// A pose change during the inspection voids the result, because the evidence
					// was gathered around the old pose.
					if (CanProbe(context) && SamePose(spawn) && Trapped(spawn, evidence)) {
						spawn.FirstAt = Time.unscaledTime;
						context.Pending.Add(spawn);
					}
					else context.NotStuck++;
				}
				// Always yields after every fourth item, at indices 3, 7, 11 and so on, even when
				// the budget allows more.
				if ((index & 3) == 3) yield return null;
			}
			context.Suspects = context.Pending.Count;

			// Second pass: each suspect waits until ConfirmSeconds after its first detection, must
			// still be at the captured pose, and is inspected again; only a repeat verdict starts
			// the destination search.
			foreach (Spawn spawn in context.Pending) {
				if (!Alive(context)) break;
				while (Alive(context) && Time.unscaledTime - spawn.FirstAt < ValuableRescuePolicy.ConfirmSeconds) yield return wait;
				if (!Eligible(context, spawn) || !SamePose(spawn) || !Shapes(spawn)) continue;
				CapturePose(spawn);
				context.ItemQueries = 0;
				context.ItemBudget = ValuableRescuePolicy.InspectionQueries;
				Evidence evidence = new Evidence();
				yield return Inspect(context, spawn, evidence);
				if (!CanProbe(context) || !SamePose(spawn) || !Trapped(spawn, evidence)) continue;
				context.ItemQueries = 0;
				context.ItemBudget = ValuableRescuePolicy.DestinationQueries;
				int attempts = 0, movedBefore = context.Moved;
				// Volumes are scanned from a random start and wrap around by modulo, so each
				// volume is visited at most once per item.
				int start = context.Random.Next(context.Volumes.Count);
				for (int offset = 0; offset < context.Volumes.Count; offset++) {
					if ((offset & 63) == 63 && FrameSpent(context)) yield return null;
					if (!CanProbe(context) || attempts >= context.Attempts || !SamePose(spawn)) break;
					ValuableVolume volume = context.Volumes[(start + offset) % context.Volumes.Count];
					// A destination must be an ordinary volume of the same type as the origin,
					// other than the origin, and outside any storage hierarchy; skipped volumes do
					// not use an attempt.
					if (!OrdinaryVolume(volume) || volume.VolumeType != spawn.Origin.VolumeType || ReferenceEquals(volume, spawn.Origin) ||
						StorageHierarchy(volume.transform)) continue;
					if (!Eligible(context, spawn)) break;
					attempts++;
					Destination candidate = new Destination { Position = volume.transform.position, Rotation = volume.transform.rotation };
					yield return CheckDestination(context, spawn, candidate);
					if (!candidate.Safe || !CanProbe(context) || !Eligible(context, spawn)) continue;
					// The one-frame wait before committing lets physics and players update, and
					// CommitClear then re-validates everything without yielding.
					yield return null;
					// The move happens only if no player is within 4 m of either end and the
					// recorded blockers still hold the item, so the teleport and its final checks
					// fall in the same frame.
					if (CanProbe(context) && Eligible(context, spawn) && SamePose(spawn) &&
						PlayersClear(spawn.Bounds.center, candidate.Position) &&
						CommitClear(context, spawn, candidate, evidence.Blockers)) {
						// Velocities are cleared after the teleport so the item does not carry
						// momentum into its new spot.
						spawn.Body.Teleport(candidate.Position, candidate.Rotation);
						spawn.Body.rb.linearVelocity = Vector3.zero;
						spawn.Body.rb.angularVelocity = Vector3.zero;
						context.Moved++;
						// Beyond the fourth relocation in a pass the per-item log line is skipped;
						// both paths stop this item's volume search.
						if (context.Moved > 4) break;
						_log?.Invoke("Trapped valuable rescue: relocated " + spawn.Root.name + " to a clear " + volume.VolumeType + " spawn.");
						break;
					}
				}
				// Moved unchanged means no destination passed for this item, whatever the reason.
				if (context.Moved == movedBefore) context.NoSpot++;
				yield return null;
			}
			// The summary is skipped if a newer pass or director replaced this one.
			if (!ReferenceEquals(_active, context) || context.Director == null || !ReferenceEquals(context.Director, ValuableDirector.instance)) yield break;
			_log?.Invoke("Trapped valuable rescue: tracked " + context.Items.Count + ", trapped candidates " + context.Suspects + ", relocated " + context.Moved +
				", no safe spot " + context.NoSpot + ", unconfirmed " + context.NotStuck + ". Skipped: " + Tally(context) + ".");
		}

		/// <summary>
		/// The trapped verdict comes from the policy, given the shape count, deep shapes, reachable
		/// views and the lift and ambiguity flags.
		/// </summary>
		static bool Trapped(Spawn spawn, Evidence evidence) {
			return ValuableRescuePolicy.Embedded(spawn.Shapes.Length, evidence.Deep, evidence.Views, evidence.LiftBlocked, evidence.Ambiguous);
		}

		static void CapturePose(Spawn spawn) { spawn.ConfirmPosition = spawn.Body.transform.position; spawn.ConfirmRotation = spawn.Body.transform.rotation; }

		/// <summary>
		/// Same pose means within 0.02 m (0.0004 squared) and 2 degrees of the captured pose.
		/// </summary>
		static bool SamePose(Spawn spawn) {
			return spawn.Body != null && (spawn.Body.transform.position - spawn.ConfirmPosition).sqrMagnitude <= .0004f &&
				Quaternion.Angle(spawn.Body.transform.rotation, spawn.ConfirmRotation) <= 2f;
		}

		/// <summary>
		/// True when physics would make the two colliders interact: their layers are not set to
		/// ignore each other and the pair is not ignored.
		/// </summary>
		static bool Collides(Collider shape, Collider other) {
			return !Physics.GetIgnoreLayerCollision(
				shape.gameObject.layer,
				other.gameObject.layer
			) && !Physics.GetIgnoreCollision(shape, other);
		}

		/// <summary>
		/// Static level geometry: a solid collider with no attached rigidbody, not part of the
		/// item, inside a level Module.
		/// </summary>
		static bool MapGeometry(Collider collider, Spawn spawn) {
			return collider != null && collider.enabled && !collider.isTrigger && collider.attachedRigidbody == null &&
				!collider.transform.IsChildOf(spawn.Body.transform) && collider.GetComponentInParent<Module>() != null;
		}

		/// <summary>
		/// Gathers evidence that the item is embedded: counts shapes buried deeper than their
		/// threshold in map geometry, refuses storage surroundings, then measures reachable views
		/// and, when any exist, tries lift paths. Any lost budget, disappearance or buffer overflow
		/// sets Ambiguous so the item is not moved.
		/// </summary>
		IEnumerator Inspect(Context context, Spawn spawn, Evidence result) {
			result.Blockers = new Collider[spawn.Shapes.Length];
			StartFrame(context);
			// The box is the item bounds grown by 0.25 m on each side, wider than any single
			// shape, so the storage scan below also sees nearby storage parts.
			int count = Physics.OverlapBoxNonAlloc(spawn.Bounds.center, spawn.Bounds.extents + Vector3.one * StorageMargin, context.Overlaps,
				Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
			if (Charge(context)) yield return null;
			// A full buffer may have dropped colliders, so the result cannot be trusted.
			if (!CanProbe(context) || count >= context.Overlaps.Length) { result.Ambiguous = true; yield break; }

			for (int index = 0; index < spawn.Shapes.Length; index++) {
				Collider shape = spawn.Shapes[index];
				if (spawn.Root == null || spawn.Body == null || shape == null) { result.Ambiguous = true; yield break; }
				bool deep = false;
				// The depth threshold scales with the shape's smallest half-size, so a thin shape
				// needs less penetration than a bulky one to count as buried.
				float depth = ValuableRescuePolicy.Depth(Mathf.Min(shape.bounds.extents.x, Mathf.Min(shape.bounds.extents.y, shape.bounds.extents.z)));
				for (int other = 0; other < count && CanProbe(context); other++) {
					if ((other & 15) == 15 && FrameSpent(context)) yield return null;
					if (!CanProbe(context)) { result.Ambiguous = true; yield break; }
					if (spawn.Body == null || shape == null) { result.Ambiguous = true; yield break; }
					Collider potential = context.Overlaps[other];
					if (potential == null || !shape.bounds.Intersects(potential.bounds) ||
						!MapGeometry(potential, spawn) || !Collides(shape, potential)) continue;
					bool overlap = Physics.ComputePenetration(shape, shape.transform.position, shape.transform.rotation,
						potential, potential.transform.position, potential.transform.rotation, out Vector3 direction, out float distance);
					if (Charge(context)) yield return null;
					// The first map collider found at or beyond the threshold is kept as this
					// shape's blocker, which CommitClear re-tests before moving.
					if (overlap && distance >= depth) {
						deep = true;
						result.Blockers[index] = potential;
					}
					if (deep) break;
				}
				if (deep) result.Deep++;
			}
			if (!CanProbe(context)) { result.Ambiguous = true; yield break; }
			// With no deep shape the item is not trapped, and Ambiguous stays false.
			if (result.Deep == 0) yield break;
			// Items that spawned inside a storage hierarchy, or that have storage parts nearby,
			// are left alone as ambiguous.
			if (StorageHierarchy(spawn.Origin.transform)) { result.Ambiguous = true; yield break; }
			for (int index = 0; index < count; index++) {
				if ((index & 15) == 15 && FrameSpent(context)) yield return null;
				if (!CanProbe(context) || !SamePose(spawn)) { result.Ambiguous = true; yield break; }
				if (ProtectedStorage(context.Overlaps[index], spawn)) { result.Ambiguous = true; yield break; }
			}
			// Lift probing runs only when some reachable viewpoint exists, since ProbeLifts builds
			// its lift headings from these view angles.
			yield return Views(context, spawn, spawn.Bounds.center, true, result);
			if (CanProbe(context) && !result.Ambiguous && result.Views > 0) yield return ProbeLifts(context, spawn, result);
		}

		/// <summary>
		/// Samples up to 8 navmesh points 1.5 m from center at even headings, keeping those
		/// reachable from the anchor and at least 0.25 m apart. For the current object it then
		/// line-of-sight tests each shape from eye heights of 1.2 m and 0.75 m; for a destination
		/// it tests center once.
		/// </summary>
		IEnumerator Views(Context context, Spawn spawn, Vector3 center, bool currentObject, Evidence result) {
			List<Vector3> visited = new List<Vector3>(LiftDirections);
			for (int angle = 0; angle < LiftDirections && CanProbe(context); angle++) {
				float heading = angle * Mathf.PI * 2f / LiftDirections;
				// The sample aims 0.5 m below center, and the point is refused if it is more than
				// 0.5 m above center or more than 2.5 m below.
				Vector3 requested = center + new Vector3(Mathf.Cos(heading) * 1.5f, -.5f, Mathf.Sin(heading) * 1.5f);
				bool found = NavMesh.SamplePosition(requested, out NavMeshHit hit, 1f, NavMesh.AllAreas);
				if (Charge(context)) yield return null;
				if (!found || !CanProbe(context) || hit.position.y > center.y + .5f || center.y - hit.position.y > 2.5f) continue;
				bool reachable = NavMesh.CalculatePath(context.Anchor, hit.position, NavMesh.AllAreas, context.Path) &&
					context.Path.status == NavMeshPathStatus.PathComplete;
				if (Charge(context)) yield return null;
				if (!reachable) continue;
				bool distinct = true;
				// 0.0625 is 0.25 m squared; headings that land on the same navmesh spot count
				// once.
				foreach (Vector3 old in visited) if ((old - hit.position).sqrMagnitude < .0625f) { distinct = false; break; }
				if (!distinct) continue;
				visited.Add(hit.position);
				result.Views++; result.ReachableAngles |= 1 << angle;
				// ReachableAngles sets bit n for heading n. For example, reachable headings 0 and
				// 2 give 0b101.
				int targets = currentObject ? spawn.Shapes.Length : 1; bool seen = false;
				for (int stance = 0; stance < (currentObject ? 2 : 1) && !seen && CanProbe(context); stance++) {
					Vector3 eye = hit.position + Vector3.up * (stance == 0 ? 1.2f : .75f);
					for (int target = 0; target < targets && CanProbe(context); target++) {
						if (spawn.Root == null || spawn.Body == null || currentObject && spawn.Shapes[target] == null) { result.Ambiguous = true; yield break; }
						// The target is the shape point nearest the eye, moved 5% toward the
						// shape's centre, so a clear line usually ends on the item itself; targets
						// over 3 m away are skipped.
						Vector3 point = currentObject ? Vector3.Lerp(spawn.Shapes[target].ClosestPoint(eye), spawn.Shapes[target].bounds.center, .05f) : center;
						if ((point - eye).sqrMagnitude > 9f) continue;
						bool blocked = Physics.Linecast(eye, point, out RaycastHit obstruction, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
						if (Charge(context)) yield return null;
						if (spawn.Body == null || currentObject && blocked && ProtectedStorage(obstruction.collider, spawn)) { result.Ambiguous = true; yield break; }
						// For the item, a view counts when nothing is hit or the first hit is the
						// item's own body. For a destination, any hit blocks the view, and the
						// first clear line ends the scan.
						if (blocked && !currentObject || obstruction.collider != null && obstruction.collider.attachedRigidbody != spawn.Body.rb) continue;
						result.Visible = true; result.GrabAngles |= 1 << angle;
						if (!currentObject) yield break;
						seen = true; break;
					}
				}
			}
		}

		/// <summary>
		/// Decides whether the item would fit at a volume: no penetration over 5 mm with static
		/// obstacles, no dynamic or storage objects nearby, firm ground under the base, and a clear
		/// line of sight from a reachable point. Safe stays false on every early exit.
		/// </summary>
		IEnumerator CheckDestination(Context context, Spawn spawn, Destination destination) {
			Bounds bounds = ProposedBounds(spawn, destination, out Quaternion rotation);
			if (!ValidBounds(bounds)) yield break;
			Vector3 center = bounds.center, extents = bounds.extents;
			// Only a 0.015 m margin here, since this box is for contact and not for searching
			// surroundings.
			int count = Physics.OverlapBoxNonAlloc(center, extents + Vector3.one * .015f, context.Overlaps, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
			if (Charge(context)) yield return null;
			if (!CanProbe(context) || !SamePose(spawn) || count >= context.Overlaps.Length) yield break;

			foreach (Collider shape in spawn.Shapes) {
				if (shape == null) yield break;
				Vector3 pos = destination.Position + rotation * (shape.transform.position - spawn.Body.transform.position);
				Quaternion rot = rotation * shape.transform.rotation;
				for (int other = 0; other < count && CanProbe(context); other++) {
					Collider obstacle = context.Overlaps[other];
					if (obstacle == null || obstacle.isTrigger || obstacle.attachedRigidbody == spawn.Body.rb) continue;
					// Any rigidbody, grabbable object or storage part near the destination rejects
					// it outright.
					if (obstacle.attachedRigidbody != null || obstacle.GetComponentInParent<PhysGrabObject>() != null || StorageHierarchy(obstacle.transform)) yield break;
					if (!Collides(shape, obstacle)) continue;
					bool overlap = Physics.ComputePenetration(shape, pos, rot, obstacle, obstacle.transform.position, obstacle.transform.rotation, out Vector3 direction, out float distance);
					if (Charge(context)) yield return null;
					if (overlap && distance > .005f) yield break;
				}
			}
			if (!CanProbe(context) || !SamePose(spawn)) yield break;
			Vector3 baseCenter = center - Vector3.up * extents.y;
			// The ray starts 0.04 m above the rotated bounds' base and reaches 0.12 m below it.
			// The surface must face up (normal y of at least 0.7, at most about 46 degrees of
			// slope) and be static, non-storage level geometry.
			bool supported = Physics.Raycast(baseCenter + Vector3.up * .04f, Vector3.down, out RaycastHit support, .16f, ~0, QueryTriggerInteraction.Ignore);
			if (Charge(context)) yield return null;
			if (!CanProbe(context) || !supported || support.normal.y < .7f ||
				!MapGeometry(support.collider, spawn) || StorageHierarchy(support.collider.transform)) yield break;
			Evidence accessible = new Evidence();
			// The destination center is used as the target, so any geometry between a reachable
			// eye and that point counts as a block.
			yield return Views(context, spawn, center, false, accessible);
			destination.Safe = CanProbe(context) && accessible.Visible && accessible.Views > 0;
		}

		/// <summary>
		/// Rotation maps the item's current rotation to the volume's, and the new box is the
		/// axis-aligned hull of the item's current bounds turned by that rotation about the body
		/// pivot.
		/// </summary>
		static Bounds ProposedBounds(Spawn spawn, Destination destination, out Quaternion rotation) {
			rotation = destination.Rotation * Quaternion.Inverse(spawn.Body.transform.rotation);
			Vector3 center = destination.Position + rotation * (spawn.Bounds.center - spawn.Body.transform.position);
			// Each half-size axis is rotated and the absolute components are summed. For example,
			// extents (1, 0.5, 0.2) turned 90 degrees about Y give half-sizes (0.2, 0.5, 1).
			Vector3 extents = spawn.Bounds.extents, e0 = rotation * new Vector3(extents.x, 0, 0), e1 = rotation * new Vector3(0, extents.y, 0), e2 = rotation * new Vector3(0, 0, extents.z);
			Vector3 half = new Vector3(Mathf.Abs(e0.x) + Mathf.Abs(e1.x) + Mathf.Abs(e2.x), Mathf.Abs(e0.y) + Mathf.Abs(e1.y) + Mathf.Abs(e2.y),
				Mathf.Abs(e0.z) + Mathf.Abs(e1.z) + Mathf.Abs(e2.z));
			return new Bounds(center, half * 2f);
		}

		/// <summary>
		/// False if any player stands within 4 m of the item's current center or the destination.
		/// </summary>
		static bool PlayersClear(Vector3 source, Vector3 destination) {
			const float clearance = 4f;
			foreach (PlayerAvatar player in SemiFunc.PlayerGetAll()) {
				if (player != null && ((player.transform.position - source).sqrMagnitude < clearance * clearance ||
					(player.transform.position - destination).sqrMagnitude < clearance * clearance)) return false;
			}
			return true;
		}

		/// <summary>
		/// Final re-validation that runs without yielding, capped at MaxAtomicQueries. Each
		/// recorded blocker must still be static, non-storage and penetrating at least the
		/// threshold, with at least one present; then the destination overlap, penetration and
		/// support checks from CheckDestination are repeated.
		/// </summary>
		bool CommitClear(Context context, Spawn spawn, Destination destination, Collider[] blockers) {
			int queries = 0;
			// Each query passes through Take, which enforces the cap and charges the budget but
			// never yields; running out simply fails the commit.
			bool Take() {
				if (++queries > ValuableRescuePolicy.MaxAtomicQueries || !CanProbe(context)) return false;
				Charge(context);
				return CanProbe(context);
			}
			// Blockers match Shapes by index, so a mismatched array cannot be used.
			if (blockers == null || blockers.Length != spawn.Shapes.Length) return false;
			int overlaps = 0;
			for (int i = 0; i < spawn.Shapes.Length; i++) {
				Collider shape = spawn.Shapes[i], blocker = blockers[i];
				if (shape == null || !shape.enabled) return false;
				if (blocker == null) continue;
				if (!MapGeometry(blocker, spawn) || StorageHierarchy(blocker.transform) || !Collides(shape, blocker) || !Take()) return false;
				float required = ValuableRescuePolicy.Depth(Mathf.Min(shape.bounds.extents.x, Mathf.Min(shape.bounds.extents.y, shape.bounds.extents.z)));
				if (!Physics.ComputePenetration(shape, shape.transform.position, shape.transform.rotation, blocker, blocker.transform.position,
					blocker.transform.rotation, out Vector3 unused, out float distance) || distance < required) return false;
				overlaps++;
			}
			// Zero means Inspect found no blocker, and nothing is moved without one.
			if (overlaps == 0) return false;
			Bounds bounds = ProposedBounds(spawn, destination, out Quaternion rotation);
			if (!ValidBounds(bounds) || !Take()) return false;
			int count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents + Vector3.one * .015f, context.Overlaps, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
			if (count >= context.Overlaps.Length) return false;
			foreach (Collider shape in spawn.Shapes) {
				Vector3 pos = destination.Position + rotation * (shape.transform.position - spawn.Body.transform.position);
				Quaternion rot = rotation * shape.transform.rotation;
				for (int other = 0; other < count; other++) {
					Collider obstacle = context.Overlaps[other];
					if (obstacle == null || obstacle.isTrigger || obstacle.attachedRigidbody == spawn.Body.rb) continue;
					if (obstacle.attachedRigidbody != null || obstacle.GetComponentInParent<PhysGrabObject>() != null ||
						StorageHierarchy(obstacle.transform) || !Take()) return false;
					if (Collides(shape, obstacle) && Physics.ComputePenetration(shape, pos, rot, obstacle, obstacle.transform.position, obstacle.transform.rotation, out Vector3 unused, out float distance) && distance > .005f) return false;
				}
			}
			if (!Take()) return false;
			Vector3 baseCenter = bounds.center - Vector3.up * bounds.extents.y;
			return Physics.Raycast(baseCenter + Vector3.up * .04f, Vector3.down, out RaycastHit support, .16f, ~0, QueryTriggerInteraction.Ignore) &&
				support.normal.y >= .7f && MapGeometry(support.collider, spawn) && !StorageHierarchy(support.collider.transform);
		}

		/// <summary>
		/// Runs a coroutine tree by hand: a yielded IEnumerator is pushed and driven inline, and
		/// any other value is passed on to Unity. C# forbids yield return inside a try that has a
		/// catch, so only MoveNext and Current sit in the inner try, and an exception in any nested
		/// step reaches Fail.
		/// </summary>
		IEnumerator Guarded(IEnumerator root, Context context) {
			Stack<IEnumerator> stack = new Stack<IEnumerator>(); stack.Push(root);
			try {
				while (stack.Count > 0) {
					object yielded = null; bool more;
					try { more = stack.Peek().MoveNext(); if (more) yielded = stack.Peek().Current; }
					catch (Exception exception) { Fail(exception); yield break; }
					if (!more) { (stack.Pop() as IDisposable)?.Dispose(); continue; }
					// Nested steps such as Inspect run on this stack, so their waits reach Unity
					// without extra StartCoroutine calls.
					if (yielded is IEnumerator nested) stack.Push(nested); else yield return yielded;
				}
			} finally {
				while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
				// Cleanup runs however the pass ends, whether it finishes, fails or its component
				// is stopped. The generator is marked finished so ContextFor starts no second pass
				// for this level, and _active is cleared only if it still points to this Context.
				context.Items.Clear(); context.Pending.Clear(); context.Volumes.Clear(); context.Seen.Clear(); context.LiftPairs.Clear();
				Array.Clear(context.Overlaps, 0, context.Overlaps.Length);
				_finished = context.Generator;
				if (ReferenceEquals(_active, context)) _active = null;
			}
		}

		/// <summary>
		/// Logs only the first failure; the flag makes every entry point and running pass stop.
		/// </summary>
		void Fail(Exception exception) {
			if (_failed) return; _failed = true;
			_log?.Invoke("Trapped valuable rescue stopped for this launch; native generation continues. " + exception.GetBaseException().Message);
		}
		/// <summary>
		/// Unsubscribes only if this component is the registered instance.
		/// </summary>
		void OnDestroy() { if (_instance == this) { _instance = null; MissionItemRegistry.Registered -= MissionItem; } }

		/// <summary>
		/// Walks from the transform up to, but not including, the first Module, treating a prop
		/// switch, hinge or policy-flagged name on any node as storage.
		/// </summary>
		static bool StorageHierarchy(Transform transform) {
			for (Transform node = transform; node != null; node = node.parent) {
				if (node.GetComponent<Module>() != null) break;
				if (node.GetComponent<ValuablePropSwitch>() != null || node.GetComponent<PhysGrabHinge>() != null ||
					ValuableRescuePolicy.StorageName(node.name)) return true;
			}
			return false;
		}

		/// <summary>
		/// Bounds.Expand(0.5) grows the size by 0.5, so the zone reaches 0.25 m past the item on
		/// each side; the item's own colliders never count.
		/// </summary>
		static bool ProtectedStorage(Collider collider, Spawn spawn) {
			if (collider == null || !collider.enabled || collider.attachedRigidbody == spawn.Body.rb) return false;
			Bounds safety = spawn.Bounds; safety.Expand(.5f);
			return safety.Intersects(collider.bounds) && StorageHierarchy(collider.transform);
		}

		/// <summary>
		/// Replays short lifts from the current pose to see whether the item could be pulled free.
		/// Straight up is tried first, then only headings where the item was seen (or reached, if
		/// never seen) plus their neighbours, each as a diagonal lift and as a pull-then-lift. Any
		/// clear path means not trapped.
		/// </summary>
		IEnumerator ProbeLifts(Context context, Spawn spawn, Evidence result) {
			if (!SamePose(spawn)) yield break;
			// Lift length grows with item size, clamped to 0.6–1.35 m; a half-size length of 0.5
			// gives 0.5 × 0.65 + 0.35 = 0.675 m.
			float distance = Mathf.Clamp(spawn.Bounds.extents.magnitude * .65f + .35f, .6f, 1.35f);
			Vector3 upwardCenter = spawn.Bounds.center + Vector3.up * (distance * .5f);
			Vector3 margin = new Vector3(distance + .02f, distance * .5f + .02f, distance + .02f);
			int count = Physics.OverlapBoxNonAlloc(upwardCenter, spawn.Bounds.extents + margin, context.Overlaps, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
			if (Charge(context)) yield return null;
			if (!CanProbe(context) || count >= context.Overlaps.Length) { result.Ambiguous = true; yield break; }
			List<LiftPair> pairs = context.LiftPairs; pairs.Clear();
			foreach (Collider shape in spawn.Shapes) {
				if (shape == null) yield break;
				Bounds start = shape.bounds;
				Bounds sweep = new Bounds(start.center + Vector3.up * (distance * .5f), (start.extents + margin) * 2);
				for (int other = 0; other < count && CanProbe(context); other++) {
					if ((other & 15) == 15 && FrameSpent(context)) yield return null;
					if (!CanProbe(context) || !SamePose(spawn) || shape == null) yield break;
					Collider body = context.Overlaps[other];
					if (body == null || !body.enabled || body.attachedRigidbody == spawn.Body.rb || !Collides(shape, body)) continue;
					Bounds foundBounds = body.bounds;
					if (!sweep.Intersects(foundBounds)) continue;
					if (ProtectedStorage(body, spawn)) { result.Ambiguous = true; yield break; }
					LiftPair pair = new LiftPair { Shape = shape, ShapeBounds = start, ShapePosition = shape.transform.position, ShapeRotation = shape.transform.rotation,
						Other = body, OtherBounds = foundBounds, OtherPosition = body.transform.position, OtherRotation = body.transform.rotation,
						Structure = MapGeometry(body, spawn) };
					if (start.Intersects(foundBounds)) {
						pair.StartDepth = Penetration(pair, Vector3.zero);
						if (Charge(context)) yield return null;
					}
					pairs.Add(pair);
				}
			}
			LiftTrial trial = new LiftTrial();
			// Grab angles are preferred since they show where a player could hold the item; views
			// guarantee at least one reachable bit.
			int directions = result.GrabAngles != 0 ? result.GrabAngles : result.ReachableAngles;
			// Adds each heading's neighbours, wrapping bit 0 to bit 7 and back. For example,
			// 0b00000001 becomes 0b10000011; the bit shifted to 8 is never tested.
			directions |= (directions << 1) | (directions >> 1) | ((directions & 1) << LiftDirections - 1) | ((directions & 128) >> LiftDirections - 1);
			// Attempt 0 lifts straight up, attempts 1–8 lift diagonally along heading attempt−1,
			// and 9–16 pull out first along the same headings.
			for (int attempt = 0; attempt <= 16; attempt++) {
				bool pullFirst = attempt > LiftDirections;
				if (attempt > 0 && (directions & 1 << (attempt - 1) % LiftDirections) == 0) continue;
				float heading = (attempt - 1) * Mathf.PI * 2 / LiftDirections;
				Vector3 outward = attempt == 0 ? Vector3.zero : new Vector3(Mathf.Cos(heading), 0, Mathf.Sin(heading));
				yield return TestLift(context, spawn, outward, distance, pullFirst, trial);
				// A clear lift ends the probe as not ambiguous; an unknown outcome ends it as
				// ambiguous.
				if (trial.Outcome != LiftOutcome.Blocked) { result.Ambiguous = trial.Outcome == LiftOutcome.Unknown; yield break; }
				if (FrameSpent(context)) yield return null;
			}
			// LiftBlocked is set only when every tried lift hit structure and the item still sits
			// where it was inspected.
			result.LiftBlocked = CanProbe(context) && SamePose(spawn);
		}

		/// <summary>
		/// Moves the item's snapshot shapes along one path in steps of about 0.1 m and tracks each
		/// pair's penetration. A collision the policy accepts as real ends the trial as Blocked
		/// against level structure, or leaves it Unknown against anything else; budget loss or a
		/// non-finite depth also leaves it Unknown.
		/// </summary>
		IEnumerator TestLift(Context context, Spawn spawn, Vector3 outward, float distance, bool pullFirst, LiftTrial trial) {
			trial.Outcome = LiftOutcome.Unknown;
			List<LiftPair> pairs = context.LiftPairs; float[] depths = context.LiftDepths;
			for (int i = 0; i < pairs.Count; i++) depths[i] = pairs[i].StartDepth;
			// A 0.675 m lift takes ceil(6.75) = 7 steps.
			int steps = Mathf.CeilToInt(distance / .1f);
			for (int step = 1; step <= steps; step++) {
				float progress = (float)step / steps;
				// Pull-first covers 0.8 × distance sideways in the first half and then rises up to
				// 0.55 × distance. At progress 0.75 the offset is (0.8 outward + 0.275 up) ×
				// distance. Otherwise the item moves steadily along (0.8 outward + 0.6 up), or
				// straight up when there is no heading.
				Vector3 offset = pullFirst ?
					(outward * (.8f * Mathf.Min(1, progress * 2)) + Vector3.up * (.55f * Mathf.Max(0, progress * 2 - 1))) * distance :
					(outward * .8f + Vector3.up * (outward == Vector3.zero ? 1 : .6f)) * (distance * progress);
				for (int i = 0; i < pairs.Count; i++) {
					if ((i & 31) == 0) {
						if (FrameSpent(context)) yield return null;
						if (!CanProbe(context) || !SamePose(spawn)) yield break;
					}
					LiftPair pair = pairs[i];
					Bounds bounds = pair.ShapeBounds; bounds.center += offset;
					// Once the boxes separate the running depth resets to zero, so a later
					// re-contact is judged as new.
					if (!bounds.Intersects(pair.OtherBounds)) { depths[i] = 0; continue; }
					if (!CanProbe(context) || pair.Shape == null || pair.Other == null) yield break;
					float depth = Penetration(pair, offset);
					if (Charge(context)) yield return null;
					if (!ValuableRescuePolicy.Finite(depth)) yield break;
					// The policy compares the smallest depth so far with the current one and is
					// told which step is final.
					if (ValuableRescuePolicy.LiftCollision(depths[i], depth, step == steps)) {
						if (pair.Structure) trial.Outcome = LiftOutcome.Blocked;
						yield break;
					}
					depths[i] = Mathf.Min(depths[i], depth);
				}
			}
			trial.Outcome = LiftOutcome.Clear;
		}

		/// <summary>
		/// Penetration depth of a snapshot pair with the shape shifted by offset, or 0 when they do
		/// not overlap.
		/// </summary>
		static float Penetration(LiftPair pair, Vector3 offset) {
			return Physics.ComputePenetration(pair.Shape, pair.ShapePosition + offset, pair.ShapeRotation, pair.Other,
				pair.OtherPosition, pair.OtherRotation, out _, out float distance) ? distance : 0f;
		}
	}
}

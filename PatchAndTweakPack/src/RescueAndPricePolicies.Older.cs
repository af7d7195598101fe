/*
 * Decides when a valuable counts as stuck inside geometry and allowed to be rescued, and maps a
 * shop price against its baseline to a label color and font weight. Harmony patches watch the base
 * price written into ItemAttributes' value field, both in the game's own pricing and, when
 * enabled, inside AdvanceMyShop's prefix, and pass it to ShopPriceBaselines. That store keeps one
 * baseline per item, scoped to the current room, shop and round, and is recorded only on the host.
 * Tick must run regularly: the master client publishes the baselines as a player custom property,
 * and other clients decode it into a table keyed by PhotonView ID. TryGet then reads whichever
 * side applies.
 */
using System.Linq;
using System.Text;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using TMPro;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace ValuablesPatchpack
{
	/// <summary>
	/// Pure limits and predicates for the rescue logic; Limit clamps a request into 1..12, so 0
	/// gives 1 and 20 gives 12.
	/// </summary>
	internal static class ValuableRescuePolicy
	{
		internal const int MaxTracked = 512;
		internal const int MaxVolumes = 2048;
		internal const int MaxShapes = 6;
		internal const int MaxNearby = 96;
		internal const int MaxSuspects = 24;
		internal const int MaxAttempts = 24;
		internal const int QueriesPerFrame = 16;
		internal const int MaxAtomicQueries = 16;
		internal const int MaxQueries = 8192;
		internal const float PassSeconds = 30f;
		internal const float SettleSeconds = 3f;
		internal const float ConfirmSeconds = .75f;
		internal static int Limit(int requested) { return Math.Max(1, Math.Min(12, requested)); }
		internal static bool Finite(float number) { return !float.IsNaN(number) && !float.IsInfinity(number); }
		/// <summary>
		/// True only when both initial readings are finite, positive and equal, and both current
		/// readings still match them exactly; for example 100,100,100,100 passes but 100,100,100,99
		/// fails.
		/// </summary>
		internal static bool ValueUnchanged(float initialOriginal, float initialCurrent, float original, float current)
		{
			return Finite(initialOriginal) && Finite(initialCurrent) && initialOriginal > 0f && initialCurrent > 0f
				&& initialOriginal == initialCurrent && original == initialOriginal && current == initialCurrent;
		}
		/// <summary>
		/// Distance and speed are compared squared, so .01 means a limit of 0.1 units. Any NaN,
		/// infinite or negative input fails.
		/// </summary>
		internal static bool Stationary(float metresSquared, float degrees, float speedSquared)
		{
			return Finite(metresSquared) && Finite(degrees) && Finite(speedSquared)
				&& metresSquared >= 0f && degrees >= 0f && speedSquared >= 0f
				&& metresSquared <= .0100f && degrees <= 10f && speedSquared <= .0100f;
		}
		/// <summary>
		/// 35% of the smallest half extent, clamped to .1..25; a half extent of .5 gives .175, .2
		/// gives .1 and 1 gives .25.
		/// </summary>
		internal static float Depth(float smallestHalfExtent)
		{
			return Math.Max(.1f, Math.Min(.25f, smallestHalfExtent * .35f));
		}
		/// <summary>
		/// Needs 1 to MaxShapes shapes, all of them deeply blocked, no visibility, no ambiguity and
		/// at least two reachable views.
		/// </summary>
		internal static bool Embedded(int shapes, int deeplyBlockedShapes, int reachableViews,
			bool visible, bool ambiguous)
		{
			return !ambiguous && !visible && shapes > 0 && shapes <= MaxShapes && deeplyBlockedShapes == shapes
				&& reachableViews >= 2;
		}
		/// <summary>
		/// Non-short-circuit &amp; gives the same result as &amp;&amp; here because every argument
		/// is already a plain bool; all ten conditions must hold.
		/// </summary>
		internal static bool Eligible(bool enabled, bool authority, bool sameGeneration, bool grabbedBefore, bool grabbedNow,
			bool discovered, bool committed, bool kinematic, bool hasJoints, bool puzzleControlled)
		{
			return enabled & authority & sameGeneration & !grabbedBefore & !grabbedNow
				& !discovered & !committed & !kinematic & !hasJoints & !puzzleControlled;
		}
	}
	internal static class PriceColorPolicy
	{
		/// <summary>
		/// 16 &lt;&lt; 10 is 16384, the cap on the summed UTF-8 size of all item names in one
		/// payload.
		/// </summary>
		internal const int MaxEntries = 512, MaxIdentityBytes = 16 << 10;
		internal struct Shade { internal float R, G, B; internal int Weight; }
		private static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
		/// <summary>
		/// Negative input keeps the caller's shade. A free item is green with weight at least 600.
		/// A zero baseline with a positive price keeps the caller's shade. Otherwise red .94,.3,.3
		/// is the base. Cheaper example, price 75 and baseline 100: cheaper .25, factor .5, giving
		/// R .97, G .4, B .17. Pricier example, price 150: premium .5, heat .25, giving R .955, G
		/// .225, B .225 and weight at least 700.
		/// </summary>
		internal static Shade Color(int baseline, int price, float red, float green, float blue, int weight)
		{
			Shade fallback = new Shade { R = red, G = green, B = blue, Weight = weight };
			if (baseline < 0 || price < 0) return fallback;
			if (price == 0) return new Shade { R = .15f, G = 1f, B = .25f, Weight = Math.Max(weight, 600) };
			if (baseline == 0) return fallback;
			red = .94f; green = .3f; blue = .3f;
			if (price == baseline) return new Shade { R = red, G = green, B = blue, Weight = weight };
			if (price < baseline)
			{
				// The double division avoids integer truncation, which would make every partial
				// discount look like zero.
				float cheaper = 1f - (float)((double)price / baseline);
				if (cheaper <= .5f)
					return new Shade { R = Lerp(red, 1f, cheaper * 2f),
						G = Lerp(green, .5f, cheaper * 2f), B = Lerp(blue, .04f, cheaper * 2f), Weight = weight };
				// Above a 50% discount the shade moves from orange toward yellow; 80% off gives t
				// .6, G .77, B .076.
				float t = (cheaper - .5f) * 2f;
				return new Shade { R = 1f, G = Lerp(.5f, .95f, t), B = Lerp(.04f, .1f, t), Weight = weight };
			}
			double premium = (double)price / baseline - 1d;
			// Heat saturates once the price reaches triple the baseline.
			float heat = (float)Math.Min(1d, premium / 2d);
			// Weight steps by premium: 10% gives 500, 25% 600, 50% 700, 100% 800 and 200% 900;
			// smaller premiums keep the given weight.
			int premiumWeight = premium >= 2d ? 900 : premium >= 1d ? 800 : premium >= .5d ? 700
				: premium >= .25d ? 600 : premium >= .1d ? 500 : weight;
			return new Shade { R = Lerp(red, 1f, heat), G = Lerp(green, 0f, heat),
				B = Lerp(blue, 0f, heat), Weight = Math.Max(weight, premiumWeight) };
		}
		/// <summary>
		/// Truncates toward zero, so 12.9 becomes 12; rejects NaN, infinity and negative input.
		/// </summary>
		internal static bool TryBaseline(float raw, out int baseline)
		{
			baseline = 0;
			if (float.IsNaN(raw) || float.IsInfinity(raw) || raw < 0f || raw > int.MaxValue) return false;
			baseline = (int)raw; return true;
		}
		/// <summary>
		/// Expects exactly [1, round, int[] ids, int[] prices, string[] names] with matching
		/// lengths, at most MaxEntries entries and a round equal to the caller's. Each id must be
		/// positive and unique, each price non-negative and each name 1 to 256 characters. Any
		/// failure returns false with null outputs. The arrays are cloned, so the results do not
		/// share storage with the received property object.
		/// </summary>
		internal static bool Decode(object raw, int round, out int[] ids, out int[] prices, out string[] names)
		{
			ids = prices = null; names = null;
			if (!(raw is object[] envelope) || envelope.Length != 5 || !(envelope[0] is int version) || version != 1
				|| !(envelope[1] is int storedRound) || storedRound != round || !(envelope[2] is int[] rawIds)
				|| !(envelope[3] is int[] rawPrices) || !(envelope[4] is string[] rawNames)
				|| rawIds.Length > MaxEntries || rawIds.Length != rawPrices.Length || rawIds.Length != rawNames.Length) return false;
			HashSet<int> seen = new HashSet<int>(); int bytes = 0;
			for (int i = 0; i < rawIds.Length; i++)
			{
				if (rawIds[i] <= 0 || rawPrices[i] < 0 || rawNames[i] == null || rawNames[i].Length == 0
					|| rawNames[i].Length > 256 || !seen.Add(rawIds[i])) return false;
				bytes += Encoding.UTF8.GetByteCount(rawNames[i]);
				if (bytes > MaxIdentityBytes) return false;
			}
			ids = (int[])rawIds.Clone(); prices = (int[])rawPrices.Clone(); names = (string[])rawNames.Clone();
			return true;
		}
	}
	internal static class PriceBaselineCapture
	{
		/// <summary>
		/// These handles serve both as the injected call targets and as markers for spotting an
		/// already transpiled body.
		/// </summary>
		private static readonly MethodInfo NativeObserver = typeof(PriceBaselineCapture).GetMethod("NativeBase", BindingFlags.NonPublic | BindingFlags.Static);
		private static readonly MethodInfo AdvanceObserver = typeof(PriceBaselineCapture).GetMethod("AdvanceBase", BindingFlags.NonPublic | BindingFlags.Static);
		private static Action<string> _log;
		/// <summary>
		/// Latches after the first exception, so observation stops for the rest of the process
		/// while pricing runs unchanged.
		/// </summary>
		private static bool _failed;
		/// <summary>
		/// Each patch is skipped when its target method is absent. AdvanceMyShop is patched only
		/// when an instance is given, the setting is on, and its Prefix(ItemAttributes) returns
		/// bool.
		/// </summary>
		internal static void Apply(Harmony harmony, object advanceMyShop, Action<string> log)
		{
			_log = log;
			MethodInfo nativeGet = AccessTools.DeclaredMethod(typeof(ItemAttributes), "GetValue", Type.EmptyTypes);
			if (nativeGet != null) harmony.Patch(nativeGet, transpiler: new HarmonyMethod(typeof(PriceBaselineCapture), "NativeTranspile"));
			MethodInfo discount = AccessTools.DeclaredMethod(typeof(ItemAttributes), "ValueDiscount", new[] { typeof(float), typeof(int) });
			if (discount != null) harmony.Patch(discount, prefix: new HarmonyMethod(typeof(PriceBaselineCapture), nameof(BeforeDiscount)));
			if (advanceMyShop == null || !ModuleSettings.AdvanceMyShopEnabled) return;
			MethodInfo prefix = advanceMyShop.GetType().Assembly.GetType("AdvanceMyShop.ItemAttributesPatch")
				?.GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
					null, new[] { typeof(ItemAttributes) }, null);
			if (prefix?.ReturnType != typeof(bool)) { log?.Invoke("AdvanceMyShop price-baseline API is unsupported; native price coloring remains available."); return; }
			harmony.Patch(prefix, transpiler: new HarmonyMethod(typeof(PriceBaselineCapture), "AdvanceTranspile"));
		}
		/// <summary>
		/// Runs before ValueDiscount and records the value field as it stands at that moment as a
		/// non-advance baseline.
		/// </summary>
		private static void BeforeDiscount(ItemAttributes __instance)
		{
			if (_failed) return;
			try { Record(__instance, ShopPriceBaselines.CurrentPrice(__instance), false); }
			catch (Exception error) { _failed = true; _log?.Invoke("Price-baseline observation stopped; original discounts continue: " + error.GetBaseException().Message); }
		}
		private static void NativeBase(int price, ItemAttributes item) { Record(item, price, false); }
		/// <summary>
		/// Marks the record as advance, so Store lets it replace an earlier native baseline.
		/// </summary>
		private static void AdvanceBase(ItemAttributes item, float price) { if (PriceColorPolicy.TryBaseline(price, out int baseline)) Record(item, baseline, true); }
		private static void Record(ItemAttributes item, int baseline, bool advance)
		{
			if (_failed) return;
			try { ShopPriceBaselines.Record(item, baseline, advance); }
			catch (Exception error) { _failed = true; _log?.Invoke("Price-baseline observation stopped; original pricing continues: " + error.GetBaseException().Message); }
		}
		/// <summary>
		/// Moves branch labels from the original instruction to the inserted first one, so jumps
		/// that targeted the original also run the injected call; returns false when the labels
		/// field cannot be read as a list.
		/// </summary>
		private static bool MoveLabels(CodeInstruction from, CodeInstruction to)
		{
			FieldInfo field = typeof(CodeInstruction).GetField("labels");
			if (!(field?.GetValue(from) is IList labels) || !(field.GetValue(to) is IList destination)) return false;
			foreach (object label in labels) destination.Add(label);
			labels.Clear();
			return true;
		}
		/// <summary>
		/// Before the single stfld value, the stack holds [obj, int]. dup, ldarg.0 and the
		/// NativeBase call consume the copy and this, leaving [obj, int] for the store. The method
		/// is left untouched unless there is exactly one such store, preceded by conv.i4 and
		/// outside any exception block.
		/// </summary>
		internal static IEnumerable<CodeInstruction> NativeTranspile(IEnumerable<CodeInstruction> instructions)
		{
			List<CodeInstruction> code = instructions.ToList();
			// An existing call marks a body already patched, so reapplying does not insert twice.
			if (code.Any(i => i.Calls(NativeObserver))) return code;
			int[] sites = Enumerable.Range(0, code.Count).Where(i => code[i].opcode == OpCodes.Stfld
				&& code[i].operand is FieldInfo field && field.DeclaringType == typeof(ItemAttributes) && field.Name == "value"
				&& field.FieldType == typeof(int)).ToArray();
			if (sites.Length != 1 || sites[0] < 1 || code[sites[0] - 1].opcode != OpCodes.Conv_I4 || code[sites[0]].blocks.Count != 0)
			{ _log?.Invoke("Native shop-price layout is unsupported; baseline capture left unchanged."); return code; }
			int site = sites[0]; CodeInstruction dup = new CodeInstruction(OpCodes.Dup);
			if (!MoveLabels(code[site], dup)) return code;
			code.InsertRange(site, new[] { dup, new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, NativeObserver) });
			return code;
		}
		/// <summary>
		/// Requires one individualApply load, one later value store fed by ldloc.2 and conv.i4, a
		/// float local 2, and one NextAppliableMultiplier reference. The inserted ldarg.0, ldloc.2
		/// and AdvanceBase call push two values and consume two, so the stack is unchanged. They
		/// pass local 2 as it stands just before the selector load.
		/// </summary>
		internal static IEnumerable<CodeInstruction> AdvanceTranspile(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
		{
			List<CodeInstruction> code = instructions.ToList();
			MethodInfo capture = AdvanceObserver;
			if (code.Any(i => i.Calls(capture))) return code;
			int[] selectors = Enumerable.Range(0, code.Count).Where(i => code[i].opcode == OpCodes.Ldsfld
				&& code[i].operand is FieldInfo field && field.DeclaringType?.FullName == "AdvanceMyShop.PluginConfig"
				&& field.Name == "individualApply").ToArray();
			IList<LocalVariableInfo> locals = __originalMethod?.GetMethodBody()?.LocalVariables;
			// Starting at index 2 keeps the writes[0] - 2 lookup in range.
			int[] writes = Enumerable.Range(2, Math.Max(0, code.Count - 2)).Where(i => code[i].opcode == OpCodes.Stfld
				&& code[i].operand is FieldInfo field && field.DeclaringType == typeof(ItemAttributes) && field.Name == "value").ToArray();
			if (selectors.Length != 1 || writes.Length != 1 || writes[0] <= selectors[0] || code[writes[0] - 1].opcode != OpCodes.Conv_I4
				|| code[writes[0] - 2].opcode != OpCodes.Ldloc_2 || locals == null || locals.Count <= 2 || locals[2].LocalType != typeof(float)
				|| code[selectors[0]].blocks.Count != 0 || code.Count(i => i.operand is MethodInfo method && method.DeclaringType?.FullName == "AdvanceMyShop.PluginConfig"
					&& method.Name == "NextAppliableMultiplier") != 1)
			{ _log?.Invoke("AdvanceMyShop pricing layout is unsupported; random discount colors require a verified baseline."); return code; }
			int site = selectors[0]; CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
			if (!MoveLabels(code[site], load)) return code;
			code.InsertRange(site, new[] { load, new CodeInstruction(OpCodes.Ldloc_2), new CodeInstruction(OpCodes.Call, capture) });
			return code;
		}
	}
	internal static class ShopPriceBaselines
	{
		private const string Key = "DorbeRo.patchandtweakpack.priceBases.v1";
		/// <summary>
		/// Weak keys let destroyed items drop out. Items mirrors the entries so they can be counted
		/// against MaxEntries and enumerated in Tick.
		/// </summary>
		private static ConditionalWeakTable<ItemAttributes, Entry> _local = new ConditionalWeakTable<ItemAttributes, Entry>();
		private static readonly List<WeakReference<ItemAttributes>> Items = new List<WeakReference<ItemAttributes>>();
		/// <summary>
		/// On clients, maps a view ID to the host's decoded price and item name.
		/// </summary>
		private static Dictionary<int, RemoteEntry> _remote = new Dictionary<int, RemoteEntry>();
		private static readonly AccessTools.FieldRef<ItemAttributes, int> Price = AccessTools.FieldRefAccess<ItemAttributes, int>("value");
		/// <summary>
		/// _raw holds the last property object seen, compared by reference so an unchanged object
		/// is not decoded again.
		/// </summary>
		private static object _room, _raw;
		private static int _round = -1;
		private static ShopManager _shop;
		private static int _host;
		private static string _published;
		private sealed class Entry { internal int Price; internal bool Advance; }
		private sealed class RemoteEntry { internal int Price; internal string Name; }
		internal static int CurrentPrice(ItemAttributes item) { return item == null ? -1 : Price(item); }
		/// <summary>
		/// Singleplayer counts as host; online, only the master client does.
		/// </summary>
		private static bool Host { get { return !SemiFunc.IsMultiplayer() || (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient); } }
		private static string Identity(ItemAttributes item) { return item?.item == null ? null : item.item.name; }
		/// <summary>
		/// Any change of room, shop instance or completed-level count wipes all cached state. When
		/// only the master changes and this client has become host in the same shop, the remote
		/// entries whose view still resolves to an item with the same name become local advance
		/// baselines, so the new host can republish them.
		/// </summary>
		private static void Scope()
		{
			object room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
			ShopManager shop = SemiFunc.RunIsShop() ? ShopManager.instance : null;
			int round = RunManager.instance != null ? RunManager.instance.levelsCompleted : -1;
			int host = PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0;
			bool same = _room == room && _shop == shop && _round == round;
			if (!same) { _local = new ConditionalWeakTable<ItemAttributes, Entry>(); Items.Clear(); _remote.Clear(); _published = null; _raw = null; _room = room; _shop = shop; _round = round; }
			if (_host != host)
			{
				if (same && shop != null && Host)
				{
					foreach (var stored in _remote)
					{
						PhotonView view = PhotonView.Find(stored.Key);
						ItemAttributes candidate = view != null ? view.GetComponent<ItemAttributes>() : null;
						if (candidate != null && Identity(candidate) == stored.Value.Name) Store(candidate, stored.Value.Price, true);
					}
				}
				_remote.Clear(); _raw = null; _published = null; _host = host;
			}
		}
		private static void Store(ItemAttributes item, int baseline, bool advance)
		{
			// The first record wins, except that an advance record replaces a native one. For
			// example, native 100 then advance 80 gives 80, and advance 80 then native 100 also
			// gives 80. New items beyond MaxEntries are ignored.
			if (_local.TryGetValue(item, out Entry stored)) { if (advance && !stored.Advance) { stored.Price = baseline; stored.Advance = true; } return; }
			if (Items.Count >= PriceColorPolicy.MaxEntries) return;
			_local.Add(item, new Entry { Price = baseline, Advance = advance });
			Items.Add(new WeakReference<ItemAttributes>(item));
		}
		internal static void Record(ItemAttributes item, int baseline, bool advance)
		{
			if (item == null || baseline < 0 || !SemiFunc.RunIsShop() || !Host) return;
			Scope(); Store(item, baseline, advance);
		}
		/// <summary>
		/// The host reads local entries. A client also requires the name to match, so a view ID
		/// reused by another item yields no baseline.
		/// </summary>
		internal static bool TryGet(ItemAttributes item, out int baseline)
		{
			baseline = 0; if (item == null || !SemiFunc.RunIsShop()) return false; Scope();
			if (Host) { if (!_local.TryGetValue(item, out Entry stored)) return false; baseline = stored.Price; return true; }
			PhotonView view = item.GetComponent<PhotonView>();
			if (view == null || !_remote.TryGetValue(view.ViewID, out RemoteEntry remote) || remote.Name != Identity(item)) return false;
			baseline = remote.Price; return true;
		}
		/// <summary>
		/// The master client publishes and other clients consume. When the player is outside the
		/// shop or the feature is disabled, the master removes its property by setting it to null,
		/// and clients clear their table.
		/// </summary>
		internal static void Tick(bool enabled)
		{
			Scope(); if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null) return;
			if (PhotonNetwork.IsMasterClient)
			{
				if (PhotonNetwork.LocalPlayer == null) return;
				if (_shop == null || !enabled) { if (PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(Key)) PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [Key] = null }); _published = null; return; }
				List<int> ids = new List<int>(), prices = new List<int>(); List<string> names = new List<string>(); HashSet<int> seen = new HashSet<int>(); int bytes = 0;
				// Walks backward so RemoveAt on dead references does not skip entries. The filters
				// match Decode's checks, so the payload passes client validation. An item whose
				// name would exceed the byte budget is skipped, and later shorter names may still
				// fit.
				for (int i = Items.Count - 1; i >= 0; i--)
				{
						if (!Items[i].TryGetTarget(out ItemAttributes item) || item == null) { Items.RemoveAt(i); continue; }
					PhotonView view = item.GetComponent<PhotonView>(); string name = Identity(item);
					if (view == null || view.ViewID <= 0 || name == null || name.Length == 0 || name.Length > 256 || !seen.Add(view.ViewID) || !_local.TryGetValue(item, out Entry stored)) continue;
					int size = Encoding.UTF8.GetByteCount(name); if (bytes + size > PriceColorPolicy.MaxIdentityBytes) continue;
					bytes += size; ids.Add(view.ViewID); prices.Add(stored.Price); names.Add(name);
				}
				string signature = _round + ":" + string.Join(",", ids) + ":" + string.Join(",", prices) + ":" + string.Join("\n", names);
				// The signature, which includes the round, suppresses republishing identical data.
				// It is stored only when SetCustomProperties returns true, so a failed send
				// retries on the next tick.
				if (_published == signature && PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(Key)) return;
				if (PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [Key] = new object[] { 1, _round, ids.ToArray(), prices.ToArray(), names.ToArray() } })) _published = signature;
				return;
			}
			if (_shop == null || !enabled || !PhotonNetwork.MasterClient.CustomProperties.TryGetValue(Key, out object raw)) { _remote.Clear(); _raw = null; return; }
			// _remote is cleared before decoding, so a payload that fails Decode leaves the table
			// empty. Because _raw is still set, that same object is not retried.
			if (raw == _raw) return;
			_remote.Clear(); _raw = raw;
			if (!PriceColorPolicy.Decode(raw, _round, out int[] remoteIds, out int[] remotePrices, out string[] remoteNames)) return;
			for (int i = 0; i < remoteIds.Length; i++) _remote.Add(remoteIds[i], new RemoteEntry { Price = remotePrices[i], Name = remoteNames[i] });
		}
	}
}

/*
 * Adds this pack's ConfigFile to REPOConfig's in-game menu and reorders it. Apply finds
 * REPOConfig's menu methods by reflection and patches up to three of them: a postfix on the entry
 * list inserts this pack's visible entries, a prefix on the naming method swaps in short labels,
 * and a prefix on the section-grouping lambda moves shop item settings into alphabetical groups.
 * IncludeSettings rebuilds _labels and _itemSections on each listing, and Relabel and
 * SelectItemSection only read them, so until a listing runs both prefixes fall through to
 * REPOConfig.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace ValuablesPatchpack;

// REPOConfig already discovers/applies all sections. Reuse the same ConfigFile for its settings page
// and insert a small relabelling patch. No REPOConfig type or assembly dependency is introduced;
// unsupported REPOConfig shapes leave the cfg unchanged.
internal static class InGameConfigMenu
{
	/// <summary>
	/// Rank for shop item settings: below the cutoff of 100 that VisibleEntries keeps, and after
	/// every named section, the highest of which is 32.
	/// </summary>
	private const int ItemRank = 99;
	private static ConfigFile _settings;
	/// <summary>
	/// Display labels keyed by the raw string REPOConfig passes to its naming method, either a
	/// section token or a setting key; IncludeSettings replaces the whole dictionary.
	/// </summary>
	private static Dictionary<string, string> _labels = new(StringComparer.Ordinal);
	/// <summary>
	/// Maps each shop item entry to the group token that SelectItemSection returns as its section.
	/// </summary>
	private static Dictionary<ConfigEntryBase, string> _itemSections = new();
	/// <summary>
	/// Set only once the section selector is patched; only then does IncludeSettings regroup item
	/// entries.
	/// </summary>
	private static bool _alphabetical;

	internal static bool Apply(Harmony harmony, object plugin, ConfigFile settings, Action<string> log)
	{
		if (plugin == null || settings == null)
		{
			return false;
		}
		var menu = plugin.GetType().Assembly.GetType("REPOConfig.ConfigMenu");
		var menuEntries = menu?.GetMethod("GetModConfigEntries", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
		// A null menu or method also lands here, since a null ReturnType never equals the expected
		// dictionary type.
		if (menuEntries?.ReturnType != typeof(Dictionary<string, ConfigEntryBase[]>))
		{
			log?.Invoke("REPOConfig's menu API is unsupported; settings remain available in PatchAndTweakPack.cfg.");
			return false;
		}
		// Stored before patching, so the postfix has the file as soon as REPOConfig lists entries.
		_settings = settings;
		harmony.Patch(menuEntries, postfix: new HarmonyMethod(typeof(InGameConfigMenu), nameof(IncludeSettings)));
		var fixNaming = menu.GetMethod(
			"FixNaming",
			BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
			null,
			new[] { typeof(string) },
			null);
		if (fixNaming?.ReturnType == typeof(string))
		{
			harmony.Patch(fixNaming, prefix: new HarmonyMethod(typeof(InGameConfigMenu), nameof(Relabel)));
		}
		else
		{
			log?.Invoke("REPOConfig's label method is unsupported; shop item settings show their full names.");
		}
		// Only replace REPOConfig's section selector when its known ConfigEntryBase section code
		// is found. If the library changes, individual items simply remain in their configured sections.
		var selector = fixNaming?.ReturnType != typeof(string) ? null : ItemSectionSelector(menu);
		if (selector != null)
		{
			harmony.Patch(selector, prefix: new HarmonyMethod(typeof(InGameConfigMenu), nameof(SelectItemSection)));
			_alphabetical = true;
		}
		else
		{
			log?.Invoke("REPOConfig item grouping changed. Using the original section layout.");
		}
		log?.Invoke("In-game config ready: tweaks first, patch switches next, and individual shop items at the bottom.");
		return true;
	}

	private static void IncludeSettings(Dictionary<string, ConfigEntryBase[]> __result)
	{
		if (__result == null || _settings == null)
		{
			return;
		}
		// Refresh the shop item rows, then show them alphabetized under their game names.
		ShopItemToggles.RefreshForMenu();
		var rows = ShopItemToggles.MenuRows();
		var entries = VisibleEntries(_settings);
		if (_alphabetical)
		{
			// Keyed by ConfigDefinition so an item's section and key can be looked up directly;
			// only visible entries are present, so hidden item settings never join a group.
			var configuredEntries = entries.ToDictionary(static entry => entry.Definition);
			var labels = new Dictionary<string, string>(StringComparer.Ordinal) { ["Shop item availability"] = "Shop items" };
			var itemSections = new Dictionary<ConfigEntryBase, string>();
			var itemEntries = new List<ConfigEntryBase>();
			foreach (var group in MenuLabelPolicy.Alphabetical(rows))
			{
				labels[group.Token] = group.Label;
				foreach (var setting in MenuLabelPolicy.CompactSettings(group.Item))
				{
					// An item's main key lives in the item's Section; its other settings use
					// SettingsSection when it is set. For example, with a null SettingsSection, a
					// setting whose key differs from the item's Key is still looked up under
					// Section.
					var section = setting.Key == group.Item.Key ? group.Item.Section : (group.Item.SettingsSection ?? group.Item.Section);
					// The ContainsKey check keeps the first group that claims an entry, so an
					// entry listed by two groups appears only once.
					if (configuredEntries.TryGetValue(new ConfigDefinition(section, setting.Key), out var configured) && !itemSections.ContainsKey(configured))
					{
						labels[setting.Key] = setting.Value;
						itemSections.Add(configured, group.Token);
						itemEntries.Add(configured);
					}
				}
			}
			// Whole dictionaries are swapped in rather than edited, so the prefixes see either the
			// previous mapping or the new one.
			_itemSections = itemSections;
			_labels = labels;
			// Item entries are moved after the rank-sorted non-item entries, in alphabetical group
			// order.
			entries = entries.Where(entry => !IsItemSetting(entry)).Concat(itemEntries).ToArray();
		}
		else
		{
			_labels = MenuLabelPolicy.Build(rows);
		}
		// Stores this pack's entries under the key patchandtweakpack, replacing any list already
		// there.
		__result["patchandtweakpack"] = entries;
	}
	private static MethodInfo ItemSectionSelector(Type menu)
	{
		// SingleOrDefault yields null when no overload matches and throws if more than one does.
		var createModEntries = menu.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
			.SingleOrDefault(method => method.Name == "CreateModEntries" && method.GetParameters().Length == 2 && method.GetParameters()[1].ParameterType == typeof(ConfigEntryBase[]));
		if (createModEntries == null)
		{
			return null;
		}
		// Candidates are Ldftn-loaded methods in a type nested inside the menu that return string
		// and take one ConfigEntryBase.
		var instructions = PatchProcessor.ReadMethodBody(createModEntries).ToArray();
		// Select the lambda that returns Definition.Section: entry => entry.Definition.Section.
		// The known REPOConfig shape uses it in exactly one GroupBy.
		var methods = instructions
			.Where(instruction => instruction.Key == OpCodes.Ldftn && instruction.Value is MethodInfo { DeclaringType.DeclaringType: Type declaring, ReturnType: Type returns } method && declaring == menu && returns == typeof(string) && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(ConfigEntryBase) }))
			.Select(instruction => (MethodInfo)instruction.Value)
			.Where(IsSectionSelector)
			.ToArray();
		// Exactly one matching selector and exactly one GroupBy call are required, so the patched
		// lambda is the one doing the grouping; any other count returns null.
		return methods.Length == 1 && instructions.Count(i => i.Value is MethodInfo m && m.Name == "GroupBy") == 1 ? methods[0] : null;
	}
	private static bool IsSectionSelector(MethodInfo method)
	{
		// Lists the called methods in order; entry => entry.Definition.Section calls exactly
		// get_Definition and then get_Section.
		var usedMethods = PatchProcessor.ReadMethodBody(method).Where(i => i.Value is MethodInfo).Select(i => (MethodInfo)i.Value).ToArray();
		return usedMethods.Length == 2 &&
			usedMethods[0].DeclaringType == typeof(ConfigEntryBase) && usedMethods[0].Name == "get_Definition" &&
			usedMethods[1].DeclaringType == typeof(ConfigDefinition) && usedMethods[1].Name == "get_Section";
	}
	/// <summary>
	/// Returning false skips the selector with __result set to the item's group token. Null or
	/// unmapped entries return true, and the original computes the section.
	/// </summary>
	private static bool SelectItemSection(ConfigEntryBase __0, ref string __result)
	{
		return __0 == null || !_itemSections.TryGetValue(__0, out __result);
	}
	/// <summary>
	/// Same pattern as SelectItemSection: known strings get their stored label, and any other
	/// string falls through to REPOConfig's own naming.
	/// </summary>
	private static bool Relabel(string __0, ref string __result) =>
		__0 == null || !_labels.TryGetValue(__0, out __result);
	internal static ConfigEntryBase[] VisibleEntries(ConfigFile settings)
	{
		// Keeps unhidden entries ranked below 100, ordered by rank, then by section and key
		// ignoring case. The five sections at rank 12 therefore sort as Enemy orb drops, Held gun
		// aim, Held item charge meter, Item audio, Lifesteal.
		return settings
			.Select(pair => pair.Value)
			.Where(entry => Rank(entry) < 100 && !Hidden(entry))
			.OrderBy(Rank)
			.ThenBy(entry => entry.Definition.Section, StringComparer.OrdinalIgnoreCase)
			.ThenBy(entry => entry.Definition.Key, StringComparer.OrdinalIgnoreCase)
			.ToArray();
	}
	/// <summary>
	/// Each tag is compared with the two strings through Equals(object, object); a null description
	/// or tag array leaves the entry visible.
	/// </summary>
	private static bool Hidden(ConfigEntryBase entry) =>
		entry.Description?.Tags?.Any(tag => Equals(tag, "HideREPOConfig") || Equals(tag, "HideFromREPOConfig")) is true;
	private static bool IsItemSetting(ConfigEntryBase entry) => entry.Definition.Section.StartsWith("Shop items - ", StringComparison.Ordinal);
	/// <summary>
	/// Sets menu order, with lower ranks first and 100 meaning excluded. A key in a listed section
	/// that matches no case falls through the later checks, so an unlisted key under Shop price
	/// browsing ends at 100.
	/// </summary>
	private static int Rank(ConfigEntryBase entry)
	{
		if (entry.Definition.Section == "Shop price browsing")
		{
			if (entry.Definition.Key == "Enabled") return 0;
			if (entry.Definition.Key == "RadiusMeters") return 1;
			if (entry.Definition.Key == "HeightAboveBelowMeters") return 2;
			if (entry.Definition.Key == "Colored Discounts and Markups" || entry.Definition.Key == "MaximumLabels") return 3;
		}
		if (entry.Definition.Section == "Trapped valuable rescue")
		{
			if (entry.Definition.Key == "Enabled") return 4;
			if (entry.Definition.Key == "Attempts per item") return 5;
			if (entry.Definition.Key == "Include mission shop items") return 6;
		}
		if (entry.Definition.Section == "Run flow" && entry.Definition.Key == "Skip disposal arena") return 7;
		if (entry.Definition.Section == "Mission items" && entry.Definition.Key == "Use Power Crystals to recharge truck") return 8;
		if (entry.Definition.Section == "Weapon hold position")
		{
			if (entry.Definition.Key == "SillyValuables guns") return 9;
			if (entry.Definition.Key == "SillyWardrobe guns") return 10;
			if (entry.Definition.Key == "Forward distance metres") return 11;
		}
		if (entry.Definition.Section == "Item audio" && entry.Definition.Key == "Riff Ripper volume reduction percent") return 12;
		if (entry.Definition.Section == "Enemy orb drops") return 12;
		if (entry.Definition.Section == "Lifesteal") return 12;
		if (entry.Definition.Section == "Held item charge meter") return 12;
		if (entry.Definition.Section == "Held gun aim") return 12;
		// Enabled sorts just ahead of its section's other keys: Connection Enabled ranks 13, and
		// every other Connection key ranks 14.
		if (entry.Definition.Section == "Connection") return entry.Definition.Key == "Enabled" ? 13 : 14;
		if (entry.Definition.Section == "Stall record") return entry.Definition.Key == "Enabled" ? 15 : 16;
		if (entry.Definition.Section == "Shop expansion") return entry.Definition.Key == "Enabled" ? 17 : 18;
		if (entry.Definition.Section == "Shop expansion limits") return 19;
		if (entry.Definition.Section == "Shop price curve") return entry.Definition.Key == "Enabled" ? 20 : 21;
		if (entry.Definition.Section == "Shop price scale") return entry.Definition.Key == "All items percent" ? 22 : 23;
		if (entry.Definition.Section == "Lobby") return 24;
		if (entry.Definition.Section == "Weapon valuables") return entry.Definition.Key == "Enabled" ? 25 : 26;
		if (entry.Definition.Section == "Cosmetic coin skip") return 27;
		if (entry.Definition.Section == "Shop item availability") return 28;
		// Mod toggles before unrelated option collections; game-only fixes last.
		if (entry.Definition.Section == "Wesleys Enemies - Voodoo") return 30;
		if (entry.Definition.Section == "Performance" || entry.Definition.Section == "Loading audio") return 30;
		// Only boolean Mods entries are shown; other setting types under Mods fall through to 100
		// and are dropped.
		if (entry.Definition.Section == "Mods" && entry.SettingType == typeof(bool)) return 31;
		if (entry.Definition.Section == "Game fixes") return 32;
		// Sections starting with "Shop items - " get ItemRank, 99; everything else gets 100, and
		// VisibleEntries leaves it out.
		return IsItemSetting(entry) ? ItemRank : 100;
	}
}

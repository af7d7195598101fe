/*
 * Moves SharedHealthPacks' teammate healing to the moment a pack is used. Apply checks the mod's
 * patch class by reflection, then installs OldHeal as a prefix on the mod's Postfix and TeamHeal
 * as a postfix on ItemHealthPack.UsedRPC. SharedHealthPackPolicy decides from host status and the
 * captured setting which of the two heals runs.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace ValuablesPatchpack;

// SharedHealthPacks heals teammates from its Update postfix and also lets destroyed packs heal players.
// When enabled, teammates are healed once when a pack is used; the user keeps the pack's own heal.
internal static class SharedHealthPackPolicy
{
	/// <summary>
	/// Both rules require the host, so clients run neither heal. With the setting on, only TeamHeal
	/// runs, and only after the pack is marked used.
	/// </summary>
	internal static bool RunsOldHeal(bool host, bool repairOn) => host && !repairOn;
	internal static bool HealsTeam(bool host, bool repairOn, bool used) => host && repairOn && used;
}
internal static class SharedHealthPackRepair
{
	private static bool _enabled;
	/// <summary>
	/// Field accessors resolved when the class initializes; they read the pack's heal amount, used
	/// flag and toggle, and the toggle's player Photon ID.
	/// </summary>
	private static readonly AccessTools.FieldRef<ItemHealthPack, int> Amount = AccessTools.FieldRefAccess<ItemHealthPack, int>("healAmount");
	private static readonly AccessTools.FieldRef<ItemHealthPack, bool> Used = AccessTools.FieldRefAccess<ItemHealthPack, bool>("used");
	private static readonly AccessTools.FieldRef<ItemHealthPack, ItemToggle> Toggle = AccessTools.FieldRefAccess<ItemHealthPack, ItemToggle>("itemToggle");
	private static readonly AccessTools.FieldRef<ItemToggle, int> Toggler = AccessTools.FieldRefAccess<ItemToggle, int>("playerTogglePhotonID");
	internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
	{
		if (plugin == null)
		{
			return false;
		}
		var type = plugin.GetType().Assembly.GetType("SharedHealthPacks.Patches.ItemHealthPackUpdatePatch");
		var updatePostfix = type?.GetMethod("Postfix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
		var used = AccessTools.Method(typeof(ItemHealthPack), "UsedRPC");
		if (updatePostfix == null || used == null)
		{
			return false;
		}
		// Match the known layout; never patch a changed mod.
		if (
			!type.GetCustomAttributes(true).OfType<HarmonyPatch>().Any(a => a.info.methodName == "OnDestroy") ||
			!PatchProcessor.ReadMethodBody(updatePostfix).Any(i => i.Value is MethodInfo m && m.Name == "HealOther" && m.DeclaringType == typeof(PlayerHealth)))
		{
			return false;
		}
		// The setting is read only here, so later changes have no effect on the installed patches.
		_enabled = ModuleSettings.SharedHealthPacksEnabled;
		harmony.Patch(updatePostfix, prefix: new HarmonyMethod(typeof(SharedHealthPackRepair), nameof(OldHeal)));
		harmony.Patch(used, postfix: new HarmonyMethod(typeof(SharedHealthPackRepair), nameof(TeamHeal)));
		log?.Invoke("SharedHealthPacks: " + (_enabled ? "a used pack heals teammates once; destroyed packs no longer heal." : "keeping the mod's own heal on this host."));
		return true;
	}
	/// <summary>
	/// Returning false skips the mod's Postfix, which also happens whenever GameManager.instance is
	/// null.
	/// </summary>
	private static bool OldHeal() => GameManager.instance != null && SharedHealthPackPolicy.RunsOldHeal(SemiFunc.IsMasterClientOrSingleplayer(), _enabled);
	private static void TeamHeal(ItemHealthPack __instance)
	{
		if (!SharedHealthPackPolicy.HealsTeam(SemiFunc.IsMasterClientOrSingleplayer(), _enabled, Used(__instance)))
		{
			return;
		}
		// The player who toggled the pack is found by Photon ID and left out of the loop below.
		var source = SemiFunc.PlayerAvatarGetFromPhotonID(Toggler(Toggle(__instance)));
		foreach (var player in SemiFunc.PlayerGetAll())
		{
			if (player != source && player.playerHealth != null)
			{
				// Each other player with a PlayerHealth is healed by the pack's healAmount.
				player.playerHealth.HealOther(Amount(__instance), true);
			}
		}
	}
}

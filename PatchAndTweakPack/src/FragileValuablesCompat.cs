/*
 * Keeps the FragileValuables mod's discovery-graphic start hook from running without a target.
 * Apply finds the hook by reflection in the mod's assembly and accepts it only when its signature
 * and body match. It then installs TargetAvailable as a Harmony prefix that can skip the hook.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace ValuablesPatchpack;

// FragileValuables customizes a valuable's discovery graphic when it starts.
// Skip that customization when the graphic has no target.
internal static class FragileValuablesCompat
{
	internal static bool Apply(Harmony harmony, object plugin, Action<string> log)
	{
		if (plugin == null || !ModuleSettings.FragileEnabled)
		{
			return false;
		}

		var type = plugin.GetType().Assembly.GetType("REPO_FragileValuables.UI.ValuableUIPatcher");
		var method = type?.GetMethod(
			"OnStart",
			BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
			null,
			new[] { typeof(ValuableDiscoverGraphic.State).MakeByRefType(), typeof(ValuableDiscoverGraphic) },
			null);
		// A missing type or method leaves method null, so ReturnType is null and this check fails,
		// which keeps null away from ReadMethodBody.
		if (method?.ReturnType != typeof(void))
		{
			return false;
		}

		// Accept only the known shape: it reads the discovery target and calls GetComponent<ValuableObject>().
		var body = PatchProcessor.ReadMethodBody(method).ToArray();
		if (
			!body.Any(i => i.Value is FieldInfo f && f.DeclaringType == typeof(ValuableDiscoverGraphic) && f.Name == "target") ||
			!body.Any(i => i.Value is MethodInfo m && m.Name == "GetComponent" && m.IsGenericMethod && m.GetGenericArguments().SequenceEqual(new[] { typeof(ValuableObject) })))
		{
			return false;
		}

		harmony.Patch(method, prefix: new HarmonyMethod(typeof(FragileValuablesCompat), nameof(TargetAvailable)));
		log?.Invoke("FragileValuables: skip only its discovery-color customization when no target exists; native discovery and item behavior remain active.");
		return true;
	}

	/// <summary>
	/// Harmony binds __1 to the hook's second parameter, the graphic, and returning false skips the
	/// hook. The setting is read on each call, so turning it off lets the hook run again.
	/// </summary>
	private static bool TargetAvailable(ValuableDiscoverGraphic __1) => !ModuleSettings.FragileEnabled || __1 != null && __1.target != null;
}

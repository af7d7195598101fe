/*
 * Hides the floating charge meter of a battery item from the local player's own view while that
 * player holds it. It does this by zeroing the meter's scale in a postfix that runs after each
 * BatteryVisualLogic.Update. The setting is read on every call, so toggling it takes effect at
 * once. The first exception turns the feature off for the rest of the session and is logged once.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class HeldChargeMeter
{
    private static readonly AccessTools.FieldRef<ItemBattery, PhysGrabObject> Body = AccessTools.FieldRefAccess<ItemBattery, PhysGrabObject>("physGrabObject");
    private static readonly AccessTools.FieldRef<PhysGrabber, PhysGrabObject> Grabbed = AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
    private static readonly AccessTools.FieldRef<PhysGrabber, bool> Holding = AccessTools.FieldRefAccess<PhysGrabber, bool>("grabbed");
    private static ConfigEntry<bool> _enabled;
    private static System.Action<string> _log;
    /// <summary>
    /// Set by the first exception. From then on Hide returns at once instead of failing and logging
    /// every frame.
    /// </summary>
    private static bool _failed;

    internal static void Apply(Harmony harmony, System.Action<string> log)
    {
        _log = log;
        _enabled = ModuleSettings.File.Bind("Held item charge meter", "Hide while you hold it", true, "Your own view only. Hides the charge meter that floats on a battery item or weapon while you are holding it, so it does not block your aim. It comes back as soon as you drop or let go of the item. The battery on your HUD still shows the charge, except in the shop and arena, where the game never shows it. Other players still see the meter. Live; no other player needs this pack.");
        var update = AccessTools.DeclaredMethod(typeof(BatteryVisualLogic), "Update");
        // If Update is not found, no patch is made and only a notice is logged.
        if (update == null)
        {
            log?.Invoke("Held item charge meter unavailable: the game's battery meter has changed.");
            return;
        }
        // Priority.Last orders this postfix after other postfixes on the same Update.
        harmony.Patch(update, postfix: new HarmonyMethod(typeof(HeldChargeMeter), nameof(Hide)) { priority = Priority.Last });
        log?.Invoke("Held item charge meter ready (" + (_enabled.Value ? "on" : "off") + " here; your own view only): an item's floating charge meter hides while you hold it and returns when you let go. The HUD battery is unchanged.");
    }

    private static void Hide(BatteryVisualLogic __instance)
    {
        // Meters flagged inUI are skipped, so only meters floating in the world are hidden.
        if (_failed || _enabled == null || !_enabled.Value || __instance == null || __instance.inUI)
            return;
        try
        {
            var battery = __instance.itemBattery;
            // A zero scale hides the meter without disabling its object.
            if (battery != null && HeldHere(battery))
                __instance.transform.localScale = Vector3.zero;
        }
        catch (System.Exception ex)
        {
            _failed = true;
            _log?.Invoke("Held item charge meter stopped for this session; meters show as normal: " + ex.GetBaseException().Message);
        }
    }

    // True when the local player is holding the item this battery belongs to.
    private static bool HeldHere(ItemBattery battery)
    {
        // The body comes from the battery's private physGrabObject field. A battery without one
        // cannot be held, so it is treated as not held.
        var body = Body(battery);
        if (body == null)
            return false;
        var mine = PhysGrabber.instance;
        // Fast path: the local grabber is currently grabbing and its grabbed object is this same
        // body.
        if (mine != null && Holding(mine) && Grabbed(mine) == body)
            return true;
        // Otherwise the body's list of grabbing players is scanned. Any non-null entry marked
        // isLocal counts as holding it.
        var holders = body.playerGrabbing;
        if (holders == null)
            return false;
        for (var i = 0; i < holders.Count; i++)
            if (holders[i] != null && holders[i].isLocal)
                return true;
        return false;
    }
}

/*
 * Two repairs to level objects, each with its own setting and its own failure flag. A prefix on
 * BreakableFloor.PhysObjectLogic removes destroyed grab bodies from the floor's list before the
 * method runs. For the Halloween extraction tower, postfixes on contact Awake and on
 * HeightContactsFind fill in a contact's missing grab body from a parent or child object. Contacts
 * for which no body is found are dropped from the tower's height list. All messages go through
 * Report, which removes duplicates and caps the total.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class LevelObjectRepairs
{
    private static readonly AccessTools.FieldRef<ExtractionHalloweenTower, List<ExtractionHalloweenContact>> HeightContacts =
        AccessTools.FieldRefAccess<ExtractionHalloweenTower, List<ExtractionHalloweenContact>>("heightContacts");
    private static readonly AccessTools.FieldRef<ExtractionHalloweenContact, PhysGrabObject> ContactBody =
        AccessTools.FieldRefAccess<ExtractionHalloweenContact, PhysGrabObject>("physGrabObject");
    /// <summary>
    /// Cached as one delegate so that RemoveAll doesn't create a new one on every call.
    /// </summary>
    private static readonly Predicate<PhysGrabObject> Destroyed = IsDestroyed;
    private static ConfigEntry<bool> _floor, _tower;
    private static System.Action<string> _log;
    /// <summary>
    /// Keys of messages already logged. Report stops adding once 64 keys are stored.
    /// </summary>
    private static readonly HashSet<string> Reported = new();
    private static bool _floorFailed, _towerFailed;

    internal static void Apply(Harmony harmony, System.Action<string> log)
    {
        _log = log;
        _floor = ModuleSettings.File.Bind("Game fixes", "Breakable floor destroyed objects", true, "When an object resting on a breakable floor is destroyed during the level, drop it from that floor's list. Without this the floor fails every frame for the rest of the level, and its other objects lose their hold. Objects that still exist are untouched.");
        _tower = ModuleSettings.File.Bind("Game fixes", "Halloween tower valuable links", true, "Link a valuable's grab body for the Halloween extraction tower when the valuable keeps it on a parent or child object. Without this the tower fails on every check while that valuable is nearby. A valuable with no grab body at all is left out of the tower's height check.");
        var floor = false;
        var tower = false;
        var floorUpdate = AccessTools.DeclaredMethod(typeof(BreakableFloor), "PhysObjectLogic");
        // The floor patch goes in only if the method exists and the field has the expected List
        // type, because PruneFloor edits that list in place.
        if (floorUpdate != null && AccessTools.Field(typeof(BreakableFloor), "physGrabObjects")?.FieldType == typeof(List<PhysGrabObject>))
        {
            harmony.Patch(floorUpdate, prefix: new HarmonyMethod(typeof(LevelObjectRepairs), nameof(PruneFloor)));
            floor = true;
        }

        var contactAwake = AccessTools.DeclaredMethod(typeof(ExtractionHalloweenContact), "Awake");
        var height = AccessTools.DeclaredMethod(typeof(ExtractionHalloweenTower), "HeightContactsFind");
        // Both tower patches are made together or not at all.
        if (contactAwake != null && height != null)
        {
            harmony.Patch(contactAwake, postfix: new HarmonyMethod(typeof(LevelObjectRepairs), nameof(LinkContact)));
            harmony.Patch(height, postfix: new HarmonyMethod(typeof(LevelObjectRepairs), nameof(LinkHeightContacts)));
            tower = true;
        }
        log?.Invoke("Level object repairs ready: " + (floor ? "breakable floors drop destroyed objects" : "breakable floor guard unavailable") + "; " + (tower ? "Halloween tower links grab bodies kept on a parent or child." : "Halloween tower guard unavailable."));
    }

    private static bool IsDestroyed(PhysGrabObject body)
    {
        // A body counts as destroyed if it is null or destroyed itself. It also counts as
        // destroyed if its rb reference is set but the Unity object behind it has been destroyed.
        // The "is not null" test bypasses Unity's operator, so a body whose rb was never set is
        // kept.
        return body == null || body.rb is not null && body.rb == null;
    }

    private static void PruneFloor(BreakableFloor __instance)
    {
        if (_floorFailed || _floor == null || !_floor.Value || __instance == null)
            return;
        try
        {
            var bodies = __instance.physGrabObjects;
            if (bodies == null || bodies.Count == 0)
                return;
            // Report is keyed by the floor's instance ID, so each floor logs only its first
            // removal.
            var removed = bodies.RemoveAll(Destroyed);
            if (removed > 0)
                Report("floor:" + __instance.GetInstanceID(), "Breakable floor " + __instance.name + ": dropped " + removed + " destroyed object(s) from its resting list; the floor and its other objects carry on as normal.");
        }
        catch (Exception ex)
        {
            _floorFailed = true;
            _log?.Invoke("Breakable floor repair stopped for this session; floors run as normal: " + ex.GetBaseException().Message);
        }
    }

    private static void LinkContact(ExtractionHalloweenContact __instance)
    {
        if (_towerFailed || _tower == null || !_tower.Value || __instance == null)
            return;
        try { Link(__instance); }
        catch (Exception ex) { TowerFail(ex); }
    }

    private static void LinkHeightContacts(ExtractionHalloweenTower __instance)
    {
        if (_towerFailed || _tower == null || !_tower.Value || __instance == null)
            return;
        try
        {
            var contacts = HeightContacts(__instance);
            if (contacts == null)
                return;
            // Walks backwards so each RemoveAt doesn't shift entries not yet visited.
            for (var index = contacts.Count - 1; index >= 0; index--)
            {
                var contact = contacts[index];
                // "is null" catches only a true null reference. The "!= null" test on the other
                // branch uses Unity's operator, so a destroyed contact is neither linked nor
                // removed.
                if (contact is null)
                    contacts.RemoveAt(index);
                else if (contact != null && !Link(contact))
                    contacts.RemoveAt(index);
            }
        }
        catch (Exception ex) { TowerFail(ex); }
    }

    private static bool Link(ExtractionHalloweenContact contact)
    {
        // Checks only the C# reference, so a field that holds a destroyed body still counts as
        // linked.
        if (ContactBody(contact) is not null)
            return true;
        // Searches the contact's own object and its parents first, then its children, including
        // inactive ones.
        var body = contact.GetComponentInParent<PhysGrabObject>();
        if (body == null)
            body = contact.GetComponentInChildren<PhysGrabObject>(true);
        if (body == null)
        {
            Report("tower-none:" + contact.name, "Halloween tower: " + contact.name + " has no grab body, so it is left out of the tower's height check.");
            return false;
        }
        // Writes the private field through the ref accessor, so later tower checks read this body.
        ContactBody(contact) = body;
        Report("tower:" + contact.name, "Halloween tower: linked " + contact.name + " to its grab body on " + body.name + ".");
        return true;
    }

    /// <summary>
    /// Shared by both tower hooks; only the first failure is logged.
    /// </summary>
    private static void TowerFail(Exception ex)
    {
        if (_towerFailed)
            return;
        _towerFailed = true;
        _log?.Invoke("Halloween tower repair stopped for this session; the tower runs as normal: " + ex.GetBaseException().Message);
    }

    private static void Report(string key, string message)
    {
        // Once 64 distinct keys are stored, no further messages are logged, even new ones. A key
        // that has been seen before never logs again.
        if (Reported.Count < 64 && Reported.Add(key))
            _log?.Invoke(message);
    }
}

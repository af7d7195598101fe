/*
 * Moves certain guns from other plugins forward while held, but only when their authored hold
 * distance is zero and the host enables it. Apply binds the settings, checks that the source
 * plugin or bundle is present, tags eligible guns in a prefix on ItemGun.Start, and transpiles
 * ItemGun.Update so the native hold distance passes through DistanceFor. An added component polls
 * twice a second: the host, or a single-player game, derives effective settings from its config
 * and publishes them as a Photon player property, while clients read them from the master client.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValuablesPatchpack;

// Optional presentation improvement (default disabled). Only verified
// zero-distance unmodded SillyValuables/SillyWardrobe guns are changed, and only while
// they are positioned for active use. Their native weapon scale and muzzle point stay intact.
internal sealed class WeaponHoldTweak : MonoBehaviour
{
        /// <summary>
        /// Property key the host writes and clients read; both sides must use the same string.
        /// </summary>
        private const string Key = "DorbeRo.patchandtweakpack.weaponHold.v1";
        private static readonly ConditionalWeakTable<ItemGun, Candidate> Candidates = new();
        /// <summary>
        /// Holds owner:prefab pairs already logged, so each kind of gun is announced once.
        /// </summary>
        private static readonly HashSet<string> Reported = new();
        private static ConfigEntry<bool> _silly, _wardrobe; private static ConfigEntry<float> _distance;
        private static bool _sillyAvailable, _wardrobeAvailable, _effectiveSilly, _effectiveWardrobe, _ready;
        private static float _effectiveDistance = WeaponHoldPolicy.Default;
        /// <summary>
        /// _room and _host record which room and master client the effective settings belong to;
        /// DistanceFor compares them with the live values.
        /// </summary>
        private static object _room; private static int _host; private static System.Action<string> _log; private float _next;
        private string _published;
        internal static void Apply(Harmony harmony, GameObject owner, System.Action<string> log)
        {
            _log = log;
            _silly = ModuleSettings.File.Bind("Weapon hold position", "SillyValuables guns", false,
                "Move the verified zero-distance Golden Deagle, Healing Gun, Freeze Gun and Rainbow Pistol forward while held. Does not change already-positive hold distances, aiming offsets, recoil or damage. Requires the SillyValuables patch master. Current host controls this option; save changes to apply live. Default off.");
            _wardrobe = ModuleSettings.File.Bind("Weapon hold position", "SillyWardrobe guns", false,
                "Move SillyWardrobe's verified zero-distance Water Gun forward while held. Requires the SillyWardrobe patch master and the actual source bundle. Current host controls this option; save changes to apply live. Default off.");
            _distance = ModuleSettings.File.Bind("Weapon hold position", "Forward distance metres", WeaponHoldPolicy.Default, new ConfigDescription(
                "Host-controlled hold distance for the enabled affected guns. Default 0.8m matches Golden AK47's authored hold distance; limited to 0.5-1.2m. Weapons with an already-positive authored distance are retained.",
                new AcceptableValueRange<float>(WeaponHoldPolicy.Minimum, WeaponHoldPolicy.Maximum)));
            _sillyAvailable = Chainloader.PluginInfos.TryGetValue("Sangrento.SillyValuables", out var info) && info.Instance != null && ModuleSettings.SillyEnabled;
            var wardrobeBundle = Path.Combine(Paths.PluginPath, "Sangrento-SillyWardrobe", "SillyValuables2.repobundle");
            // Wardrobe guns count only when the bundle at this fixed path resolves to the known
            // owner.
            _wardrobeAvailable = ModuleSettings.WardrobeEnabled && KnownAssetModules.Resolve(wardrobeBundle) == KnownAssetModules.WardrobeOwner;
            // With neither source present nothing is patched and no polling component is added.
            if (!_sillyAvailable && !_wardrobeAvailable)
            {
                _ready = false;
                return;
            }
            var register = typeof(ItemGun).GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var update = typeof(ItemGun).GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (register == null || update == null) throw new MissingMethodException("Native gun hold lifecycle changed");
            harmony.Patch(register, prefix: new(typeof(WeaponHoldTweak), nameof(Register)));
            harmony.Patch(update, transpiler: new(typeof(WeaponHoldTweak), nameof(Transpile)));
            owner.AddComponent<WeaponHoldTweak>();
        }
        private static void Register(ItemGun __instance)
        {
            if (__instance == null || Candidates.TryGetValue(__instance, out _)) return;
            var source = __instance.GetComponent<ItemVisualSource>();
            // Kind 1 is the first plugin's four pistols and 2 the wardrobe water gun; 0 covers
            // anything else, including guns without source info or with a disabled owner module.
            int kind = source != null && !string.IsNullOrEmpty(source.Owner) && !string.IsNullOrEmpty(source.PrefabName) && ModuleSettings.EnabledFor(source.Owner) ? WeaponHoldPolicy.Source(source.Owner, source.PrefabName) : 0;
            if (kind == 0) return;
            Candidates.Add(__instance, new() { Source = kind });
            if (Reported.Add(source.Owner + ":" + source.PrefabName)) _log?.Invoke("Weapon hold tweak available for " + source.PrefabName + ": verified " + source.Owner + " source; host toggle controls its zero-distance correction.");
        }
        // This is deliberately an IL edit immediately after the native distanceKeep field
        // read: original project/camera/laser/muzzle calculations are not copied or bypassed.
        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var helper = typeof(WeaponHoldTweak).GetMethod(nameof(DistanceFor), BindingFlags.Static | BindingFlags.NonPublic);
            // A helper call already present means Update was transpiled before, so no second call
            // is inserted.
            if (code.Any(i => i.Calls(helper))) return code;
            // Matches ldarg.0, then ldfld ItemGun.distanceKeep, then a call to
            // PhysGrabber.OverrideGrabDistance(float); the range keeps both neighbours in bounds.
            var hits = Enumerable.Range(1, Math.Max(0, code.Count - 2)).Where(i => code[i].opcode == OpCodes.Ldfld && code[i].operand is FieldInfo { DeclaringType: var t, Name: "distanceKeep" } f && t == typeof(ItemGun) && f.FieldType == typeof(float) && code[i - 1].opcode == OpCodes.Ldarg_0 && code[i + 1].operand is MethodInfo m && m.DeclaringType == typeof(PhysGrabber) && m.Name == "OverrideGrabDistance" && m.ReturnType == typeof(void) && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(float)).ToArray();
            // Needs exactly one match and no exception block or label on the call, since a jump
            // landing there would skip the new code. The gun is pushed after the float, so
            // DistanceFor(authored, gun) consumes both and leaves the float OverrideGrabDistance
            // takes.
            if (hits.Length == 1 && code[hits[0] + 1].blocks.Count == 0 && typeof(CodeInstruction).GetField("labels")?.GetValue(code[hits[0] + 1]) is System.Collections.IList { Count: 0 })
                code.InsertRange(hits[0] + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, helper) });
            else { _log?.Invoke("Weapon hold tweak inactive: unsupported native distance override layout; native weapon handling retained."); return code; }
            _log?.Invoke("Weapon hold tweak ready (default off): verified zero-distance SillyValuables/SillyWardrobe guns; bounded host settings and no prefab or muzzle edits.");
            return code;
        }
        /// <summary>
        /// Returns the authored value unless settings are ready, the gun is registered and the
        /// snapshot still matches the current room and host, which covers frames after a change
        /// before Update runs.
        /// </summary>
        private static float DistanceFor(float authored, ItemGun gun) { return _ready && Candidates.TryGetValue(gun, out var candidate) && _room == (PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null) && _host == (PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0) ? WeaponHoldPolicy.Distance(authored, candidate.Source, _effectiveSilly, _effectiveWardrobe, _effectiveDistance) : authored; }
        private void Update()
        {
            if (GameManager.instance == null) return;
            object room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            int host = PhotonNetwork.InRoom ? PhotonNetwork.MasterClient?.ActorNumber ?? 0 : 0;
            // A room or host change discards the previous settings and forces an immediate poll by
            // zeroing _next.
            if (_room != room || _host != host) { _room = room; _host = host; _ready = false; _effectiveSilly = _effectiveWardrobe = false; _published = null; _next = 0; }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + .5f;
            // Single-player games and the master client use their own config; everyone else
            // follows the master.
            if (!SemiFunc.IsMultiplayer() || (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient))
            {
                _effectiveSilly = _sillyAvailable && _silly.Value; _effectiveWardrobe = _wardrobeAvailable && _wardrobe.Value; _effectiveDistance = WeaponHoldPolicy.Clamp(_distance.Value); _ready = true;
                // Outside a room there is no one to publish to, so local values are used directly.
                if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) return;
                // The round-trip "R" format keeps the distance exact, so an unchanged float never
                // looks like a new state.
                var state = _effectiveSilly + ":" + _effectiveWardrobe + ":" + _effectiveDistance.ToString("R", CultureInfo.InvariantCulture);
                if (_published == state && PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(Key)) return;
                // _published changes only when SetCustomProperties reports success, so a failed
                // send is retried on the next poll.
                if (PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [Key] = new object[] { 1, _effectiveSilly, _effectiveWardrobe, _effectiveDistance } })) _published = state;
            }
            else
            {
                // Cleared first, so a missing or malformed host property leaves each gun at its
                // authored distance.
                _ready = false; _effectiveSilly = _effectiveWardrobe = false;
                if (PhotonNetwork.InRoom && PhotonNetwork.MasterClient is Player master && master.CustomProperties.TryGetValue(Key, out var raw)) _ready = WeaponHoldPolicy.Read(raw, out _effectiveSilly, out _effectiveWardrobe, out _effectiveDistance);
            }
        }
        /// <summary>
        /// Once the poller is gone, DistanceFor returns authored values.
        /// </summary>
        private void OnDestroy() { _ready = false; }

    private sealed class Candidate { internal int Source; }
}
internal static class WeaponHoldPolicy
{
    internal const float Default = .8f, Minimum = .5f, Maximum = 1.2f;
    internal static int Source(string owner, string prefab) { return owner == "Sangrento.SillyValuables" && (prefab == "Item Gun Golden Deagle" || prefab == "Item Gun Healing Gun" || prefab == "Item Gun Freeze Gun" || prefab == "Item Gun Rainbow Pistol") ? 1 : owner == KnownAssetModules.WardrobeOwner && prefab == "Item Gun Water Gun" ? 2 : 0; }
    /// <summary>
    /// NaN or infinity gives 0.8; otherwise 2.0 becomes 1.2 and 0.3 becomes 0.5.
    /// </summary>
    internal static float Clamp(float value) { return float.IsNaN(value) || float.IsInfinity(value) ? Default : Math.Max(Minimum, Math.Min(Maximum, value)); }
    /// <summary>
    /// Only zero distances on an enabled source change: Distance(0, 1, true, false, 0.8) gives 0.8,
    /// while an authored 0.6 stays 0.6.
    /// </summary>
    internal static float Distance(float authored, int source, bool silly, bool wardrobe, float target) { return authored == 0 && ((source == 1 && silly) || (source == 2 && wardrobe)) ? Math.Max(authored, Clamp(target)) : authored; }
    /// <summary>
    /// Expects version 1, two bools and a float in 0.5–1.2. The assignments inside the condition
    /// always compare equal, so outputs are set only after every check passes, and any failure
    /// leaves the defaults.
    /// </summary>
    internal static bool Read(object raw, out bool silly, out bool wardrobe, out float distance) { silly = wardrobe = false; distance = Default; return raw is object[] values && values.Length == 4 && values[0] is int v && v == 1 && values[1] is bool s && values[2] is bool w && values[3] is float d && !float.IsNaN(d) && !float.IsInfinity(d) && d >= Minimum && d <= Maximum && (silly = s) == s && (wardrobe = w) == w && (distance = d) == d; }
}

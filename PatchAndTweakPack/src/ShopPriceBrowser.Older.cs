/*
 * Draws price labels for shop items inside a vertical cylinder around the local camera, using a
 * pool of at most ShopPricePolicy.MaxLabels text objects built to match the game's own price
 * display. Apply binds the settings and resolves private game fields and methods by name. It
 * patches ItemAttributes.Start to register shop items and WorldSpaceUIValue.Show to suppress the
 * native price for bodies that already have a label, then adds this component. Update refreshes
 * the effective settings once per second, rescans every 0.2 s, and keeps active labels on their
 * bodies. In multiplayer the master client publishes its settings as Photon player properties, and
 * other clients read them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

namespace ValuablesPatchpack
{
    // Optional host-controlled browsing of prices for shop items near the viewer.  The
    // host bounds and optionally enables it; in single player the local settings apply.
    internal sealed class ShopPriceBrowser : MonoBehaviour
    {
        /// <summary>
        /// The v1 property holds version 1, enabled, radius and height; v2 adds the color flag, and
        /// clients prefer v2 and fall back to v1.
        /// </summary>
        private const string SettingsKey = "DorbeRo.patchandtweakpack.shopPrices.v1";
        private const string ColorSettingsKey = "DorbeRo.patchandtweakpack.shopPrices.v2";
        private static ConfigEntry<bool> _enabled, _colored;
        private static ConfigEntry<float> _radius, _height;
        private static System.Action<string> _log;
        /// <summary>
        /// Local value in single player and the host's published value otherwise; forced false
        /// whenever the baseline sync throws.
        /// </summary>
        internal static bool Colored { get; private set; }
        // Items are registered when the game starts them in the shop; the bounded scan
        // below walks that list and labels items inside this viewer's cylinder.
        private static readonly List<WeakReference<ItemAttributes>> Items = new List<WeakReference<ItemAttributes>>();
        /// <summary>
        /// Instance IDs already in Items, so a second Start on the same object is not queued twice;
        /// cleared together with Items.
        /// </summary>
        private static readonly HashSet<int> Registered = new HashSet<int>();
        /// <summary>
        /// Nearest candidates first; Offer briefly holds one entry over the limit here, between its
        /// Insert and RemoveAt.
        /// </summary>
        private readonly List<Candidate> _near = new List<Candidate>(25);
        private readonly List<Candidate> _previous = new List<Candidate>(24);
        private readonly List<Label> _labels = new List<Label>(24);
        /// <summary>
        /// IDs offered during the current scan, so an item kept from the previous scan is not
        /// offered again when the registry reaches it.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();
        /// <summary>
        /// Bodies that currently show a nearby label; ShowNative reads this set to skip the game's
        /// own price for them, so no item gets two labels.
        /// </summary>
        private static readonly HashSet<PhysGrabObject> VisibleBodies = new HashSet<PhysGrabObject>();
        private static AccessTools.FieldRef<ItemAttributes, int> _price;
        private static AccessTools.FieldRef<ItemAttributes, bool> _shop, _disabled;
        private static AccessTools.FieldRef<ItemAttributes, PhysGrabObject> _body;
        private static AccessTools.FieldRef<WorldSpaceUIChild, Vector3> _worldPosition;
        private static AccessTools.FieldRef<WorldSpaceUIChild, RectTransform> _rect;
        private static System.Action<WorldSpaceUIChild> _setPosition;
        /// <summary>
        /// Resolved by reflection so that Apply can throw if any of the three native style fields
        /// is absent.
        /// </summary>
        private static readonly FieldInfo NativeScale = typeof(WorldSpaceUIValue).GetField("scale", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo NativeColor = typeof(WorldSpaceUIValue).GetField("colorCost", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo NativeSize = typeof(WorldSpaceUIValue).GetField("textSizeCost", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// _nextSettings and _nextScan are deadlines in unscaled time; _scanAt is a round-robin
        /// cursor into Items that carries over from one scan to the next.
        /// </summary>
        private float _nextSettings, _nextScan, _effectiveRadius, _effectiveHeight;
        private bool _effectiveEnabled, _warned; private int _scanAt;
        /// <summary>
        /// Publish cache: the host republishes when the room, the master actor, any setting or
        /// either property key changes; int.MinValue and a null room force the first publish.
        /// </summary>
        private int _publishedActor = int.MinValue; private object _publishedRoom;
        private bool _publishedEnabled, _publishedColored, _colorFailure;
        private float _publishedRadius, _publishedHeight;

        internal static void Apply(Harmony harmony, GameObject owner, System.Action<string> log)
        {
            _log = log;
            _enabled = ModuleSettings.File.Bind("Shop price browsing", "Enabled", false, "Show nearby shop prices without pointing at each item. The host controls this for the lobby; everyone needs this pack. Save changes in the menu to apply them while playing.");
            _colored = ModuleSettings.File.Bind("Shop price browsing", "Colored Discounts and Markups", false, "Host-controlled price colors: red/orange/yellow for increasing discounts, green for free items, and stronger/bolder red for markups. Supports vanilla Shopkeeper discounts, AdvanceMyShop and its MoreUpgrades pricing integration; other mods must use compatible native prices. Works with pointed prices and nearby labels, even when nearby browsing is off. Base is the exact generated price before discounts/markups; AdvanceMyShop's configured base/type scaling is part of the normal price. No prices or random rolls are changed. Requires this pack on each viewer.");
            _radius = ModuleSettings.File.Bind("Shop price browsing", "RadiusMeters", ShopPricePolicy.RadiusDefault, new ConfigDescription("How far around you to show shop prices, in metres (0.5-4). Host setting; can be changed while playing.", new AcceptableValueRange<float>(0.5f, ShopPricePolicy.RadiusMax)));
            _height = ModuleSettings.File.Bind("Shop price browsing", "HeightAboveBelowMeters", ShopPricePolicy.HeightDefault, new ConfigDescription("How far above and below your camera to show shop prices, in metres per side (0.25-2). Host setting; can be changed while playing.", new AcceptableValueRange<float>(0.25f, ShopPricePolicy.HeightMax)));
            _price = AccessTools.FieldRefAccess<ItemAttributes, int>("value");
            _shop = AccessTools.FieldRefAccess<ItemAttributes, bool>("shopItem");
            _disabled = AccessTools.FieldRefAccess<ItemAttributes, bool>("disableUI");
            _body = AccessTools.FieldRefAccess<ItemAttributes, PhysGrabObject>("physGrabObject");
            _worldPosition = AccessTools.FieldRefAccess<WorldSpaceUIChild, Vector3>("worldPosition");
            _rect = AccessTools.FieldRefAccess<WorldSpaceUIChild, RectTransform>("myRect");
            var setPosition = typeof(WorldSpaceUIChild).GetMethod("SetPosition", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // These explicit checks throw out of Apply before either Harmony patch is installed or
            // the component is added.
            if (setPosition == null) throw new MissingMethodException("Native world UI positioning");
            // An open-instance delegate, called on each label's WorldSpaceUIChild to run the
            // game's own positioning.
            _setPosition = AccessTools.MethodDelegate<System.Action<WorldSpaceUIChild>>(setPosition, null, true);
            if (NativeScale == null || NativeColor == null || NativeSize == null) throw new MissingFieldException("Native shop price style");
            var register = typeof(ItemAttributes).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // Only the Show overload that takes a body, an int, a bool and a position is patched;
            // ShowNative reads the first and third of these by position as __0 and __2.
            var native = typeof(WorldSpaceUIValue).GetMethod("Show", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(PhysGrabObject), typeof(int), typeof(bool), typeof(Vector3) }, null);
            if (register == null || native == null) throw new MissingMethodException("Native shop price API");
            harmony.Patch(register, postfix: new HarmonyMethod(typeof(ShopPriceBrowser).GetMethod(nameof(Register), BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(native, prefix: new HarmonyMethod(typeof(ShopPriceBrowser).GetMethod(nameof(ShowNative), BindingFlags.Static | BindingFlags.NonPublic)));
            owner.AddComponent<ShopPriceBrowser>();
            log?.Invoke("Shop price browsing available (default off): host controls cylindrical range, hard limits 4m horizontal/2m vertical per side; clients render at most 24 pooled labels.");
        }
        private static void Register(ItemAttributes __instance)
        {
            // Items are registered only while in the shop, and registration stops at 4096 entries,
            // which bounds the list even if dead references pile up between scans.
            if (__instance == null || !SemiFunc.RunIsShop() || Items.Count >= 4096) return;
            int id = __instance.GetInstanceID();
            if (Registered.Add(id)) Items.Add(new WeakReference<ItemAttributes>(__instance));
        }
        /// <summary>
        /// Returning false skips the game's Show, so the native price is suppressed only when the
        /// third argument is true and the body has a nearby label; every other call runs normally.
        /// </summary>
        private static bool ShowNative(PhysGrabObject __0, bool __2) => !__2 || __0 == null || !VisibleBodies.Contains(__0);
        private void Settings()
        {
            // Single player uses the local config directly, clamped by ShopPricePolicy.
            if (!SemiFunc.IsMultiplayer()) { _effectiveEnabled = _enabled.Value; _effectiveRadius = ShopPricePolicy.Radius(_radius.Value); _effectiveHeight = ShopPricePolicy.Height(_height.Value); Colored = _colored.Value; return; }
            // Multiplayer starts disabled and without colors, so nothing shows until valid host
            // values are known; radius and height keep their last values.
            _effectiveEnabled = false; Colored = false;
            if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null) return;
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.LocalPlayer != null)
            {
                float radius = ShopPricePolicy.Radius(_radius.Value), height = ShopPricePolicy.Height(_height.Value); int actor = PhotonNetwork.MasterClient.ActorNumber;
                // Republishes only on a change or when either key is missing from the host's own
                // properties, for example in a new room or after the master actor changes.
                if (_publishedRoom != PhotonNetwork.CurrentRoom || _publishedActor != actor || _publishedEnabled != _enabled.Value || _publishedColored != _colored.Value || radius != _publishedRadius || height != _publishedHeight || !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(SettingsKey) || !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(ColorSettingsKey))
                {
                    var values = new Hashtable { [SettingsKey] = new object[] { 1, _enabled.Value, radius, height }, [ColorSettingsKey] = new object[] { 2, _enabled.Value, radius, height, _colored.Value } };
                    // The cache is updated only when SetCustomProperties accepts the request, so a
                    // refused call is retried on the next one-second tick.
                    if (PhotonNetwork.LocalPlayer.SetCustomProperties(values)) { _publishedRoom = PhotonNetwork.CurrentRoom; _publishedActor = actor; _publishedEnabled = _enabled.Value; _publishedColored = _colored.Value; _publishedRadius = radius; _publishedHeight = height; }
                }
                // The host applies its own values at once instead of waiting for them to come back
                // from Photon.
                _effectiveEnabled = _enabled.Value; _effectiveRadius = radius; _effectiveHeight = height; Colored = _colored.Value; return;
            }
            // Clients take the v2 payload when it parses; otherwise they fall back to v1, and
            // Colored stays false from the reset above.
            if (PhotonNetwork.MasterClient.CustomProperties.TryGetValue(ColorSettingsKey, out var payloadWithColor) && ShopPricePolicy.ReadColorSettings(payloadWithColor, out bool enabled, out float colorRadius, out float colorHeight, out bool colored)) { _effectiveEnabled = enabled; _effectiveRadius = colorRadius; _effectiveHeight = colorHeight; Colored = colored; return; }
            if (PhotonNetwork.MasterClient.CustomProperties.TryGetValue(SettingsKey, out var payload) && ShopPricePolicy.ReadSettings(payload, out bool basicEnabled, out float basicRadius, out float basicHeight)) { _effectiveEnabled = basicEnabled; _effectiveRadius = basicRadius; _effectiveHeight = basicHeight; }
        }
        private void Update()
        {
            try
            {
                float now = Time.unscaledTime;
                // Settings and color baselines refresh at most once per second; a baseline failure
                // turns colors off and is logged once, while browsing goes on.
                if (now >= _nextSettings) { _nextSettings = now + 1f; Settings(); try { ShopPriceBaselines.Tick(Colored); } catch (Exception exception) { Colored = false; if (!_colorFailure) { _colorFailure = true; _log?.Invoke("Shop price baseline sync unavailable; ordinary prices remain: " + exception.GetBaseException().Message); } } }
                // After any exception in Update, the component stays hidden for the rest of its
                // life.
                if (_warned) { Hide(); return; }
                // Leaving the shop empties the registry, so items from one shop visit are not
                // carried into the next.
                if (!_effectiveEnabled || !SemiFunc.RunIsShop() || PlayerController.instance == null || WorldSpaceUIValue.instance == null) { Hide(); if (!SemiFunc.RunIsShop()) { Items.Clear(); Registered.Clear(); } return; }
                var playerCamera = PlayerController.instance.cameraGameObjectLocal != null ? PlayerController.instance.cameraGameObjectLocal : PlayerController.instance.cameraGameObject;
                if (playerCamera == null) { Hide(); return; }
                if (now >= _nextScan) { _nextScan = now + 0.2f; Scan(playerCamera.transform.position); }
                // Between scans, active labels follow their moving bodies each frame; only the
                // anchor's world position is rewritten here.
                foreach (var label in _labels)
                    if (label.Root != null && label.Root.activeSelf && label.Body != null) _worldPosition(label.Anchor) = label.Body.centerPoint + label.Offset;
            }
            catch (Exception exception) { Hide(); _effectiveEnabled = false; if (!_warned) { _warned = true; _log?.Invoke("Shop price browsing disabled for this session: " + exception.GetBaseException().Message); } }
        }
        private void Offer(ItemAttributes item, Vector3 center)
        {
            // Rejects items that are not shop items, have their UI disabled, are inactive, or were
            // already offered in this scan. The ID is recorded before the range check, so an
            // out-of-range item is not looked at again in the same scan.
            if (item == null || !_shop(item) || _disabled(item) || !item.gameObject.activeInHierarchy || !_seen.Add(item.GetInstanceID())) return;
            PhysGrabObject body = _body(item);
            if (body == null) return;
            Vector3 offset = body.centerPoint - center;
            // Inside uses the full offset to test the cylinder, but the sort key below is the
            // squared horizontal distance only, so height does not change which items win.
            if (!ShopPricePolicy.Inside(offset.x, offset.y, offset.z, _effectiveRadius, _effectiveHeight)) return;
            float distance = offset.x * offset.x + offset.z * offset.z;
            // Insertion sort: a new item goes after every entry at an equal or smaller distance,
            // so items offered earlier win ties; for example, distances [1, 4, 4] and a new 4 give
            // at = 3.
            int at = 0;
            while (at < _near.Count && _near[at].Distance <= distance) at++;
            // An item that would land past the limit is dropped; otherwise the insert may push the
            // list one over, and the farthest entry is then removed.
            if (at >= ShopPricePolicy.MaxLabels) return;
            _near.Insert(at, new Candidate { Item = item, Body = body, Distance = distance });
            if (_near.Count > ShopPricePolicy.MaxLabels) _near.RemoveAt(_near.Count - 1);
        }
        private void Scan(Vector3 center)
        {
            // Keep and revalidate the previous rendered entries first, so they win
            // equal-distance ties against newly discovered stock and viewing stays stable.
            _previous.Clear(); _previous.AddRange(_near);
            _near.Clear(); _seen.Clear();
            foreach (var candidate in _previous) Offer(candidate.Item, center);
            // At most ScanBudget registry entries are visited per scan, and the cursor resumes
            // where the last scan stopped, so a large registry is covered over several scans.
            int count = Math.Min(ShopPricePolicy.ScanBudget, Items.Count);
            for (int iteration = 0; iteration < count && Items.Count > 0; iteration++)
            {
                if (_scanAt >= Items.Count) _scanAt = 0;
                // A dead reference is removed by moving the last element into its slot without
                // advancing the cursor, so the moved entry is examined next.
                if (!Items[_scanAt].TryGetTarget(out ItemAttributes item) || item == null) { Items[_scanAt] = Items[Items.Count - 1]; Items.RemoveAt(Items.Count - 1); }
                else { _scanAt++; Offer(item, center); }
            }
            // Each nearby item gets its own pooled label, positioned above that item.
            VisibleBodies.Clear();
            for (int i = 0; i < _near.Count; i++)
            {
                // The pool grows on demand, and an entry whose GameObject has been destroyed is
                // rebuilt in place.
                if (i >= _labels.Count) _labels.Add(CreateLabel());
                if (_labels[i].Root == null) _labels[i] = CreateLabel();
                Label label = _labels[i];
                var candidate = _near[i];
                label.Body = candidate.Body; label.Offset = candidate.Item.costOffset;
                int price = _price(candidate.Item);
                // Text is reformatted only when the price changes; Price starts at int.MinValue,
                // so a new label always formats once.
                if (label.Price != price) { label.Text.text = "-$" + SemiFunc.DollarGetString(price) + "K"; label.Price = price; }
                var color = ColoredShopPrices.Apply(label.Text, candidate.Item, price, (Color)NativeColor.GetValue(WorldSpaceUIValue.instance));
                if (label.Text.color != color) label.Text.color = color;
                _worldPosition(label.Anchor) = candidate.Body.centerPoint + label.Offset;
                // The label is positioned once with the game's routine, shown, and recorded so
                // ShowNative suppresses the native price for this body.
                _setPosition(label.Anchor); label.Root.SetActive(true); VisibleBodies.Add(candidate.Body);
            }
            // Labels beyond the current candidate count are hidden but kept for reuse.
            for (int i = _near.Count; i < _labels.Count; i++) if (_labels[i].Root != null) _labels[i].Root.SetActive(false);
        }
        private Label CreateLabel()
        {
            // Each label copies the layer, parent, rect layout, font, material and alignment of
            // the game's price text, plus its native scale, size and cost color, so it looks like
            // a pointed price.
            var prototype = WorldSpaceUIValue.instance;
            var template = prototype.GetComponent<TextMeshProUGUI>();
            if (template == null) throw new MissingComponentException("Native price text");
            var root = new GameObject("patchandtweakpack Nearby Price", typeof(RectTransform), typeof(CanvasRenderer));
            root.SetActive(false); root.layer = template.gameObject.layer;
            root.transform.SetParent(template.transform.parent, false);
            var rect = root.GetComponent<RectTransform>(); var source = template.rectTransform;
            rect.anchorMin = source.anchorMin; rect.anchorMax = source.anchorMax;
            rect.pivot = source.pivot; rect.sizeDelta = source.sizeDelta; rect.localScale = (Vector3)NativeScale.GetValue(prototype);
            var text = root.AddComponent<TextMeshProUGUI>();
            text.font = template.font; text.fontSharedMaterial = template.fontSharedMaterial;
            text.fontSize = (float)NativeSize.GetValue(prototype); text.color = (Color)NativeColor.GetValue(prototype);
            // raycastTarget is off so the labels do not catch pointer events.
            text.alignment = template.alignment; text.raycastTarget = false; text.textWrappingMode = TextWrappingModes.NoWrap;
            // The child's private rect field is pointed at the new RectTransform before the label
            // is first positioned.
            var anchor = root.AddComponent<WorldSpaceUIChild>(); _rect(anchor) = rect;
            return new Label { Root = root, Text = text, Anchor = anchor };
        }
        private void Hide()
        {
            // Clearing VisibleBodies lets native prices show again right away for every item.
            VisibleBodies.Clear();
            _near.Clear();
            foreach (var label in _labels) if (label.Root != null && label.Root.activeSelf) label.Root.SetActive(false);
        }
        /// <summary>
        /// Besides destroying its labels, this clears the static registry that the Register patch
        /// shares.
        /// </summary>
        private void OnDestroy() { Hide(); foreach (var label in _labels) if (label.Root != null) Destroy(label.Root); _labels.Clear(); Items.Clear(); Registered.Clear(); }
        /// <summary>
        /// Body and Offset let Update keep the label on its item between scans; Price caches the
        /// last value that was formatted.
        /// </summary>
        private sealed class Label { internal GameObject Root; internal WorldSpaceUIChild Anchor; internal TextMeshProUGUI Text; internal PhysGrabObject Body; internal Vector3 Offset; internal int Price = int.MinValue; }
        /// <summary>
        /// Distance is the squared horizontal distance from the camera.
        /// </summary>
        private struct Candidate { internal ItemAttributes Item; internal PhysGrabObject Body; internal float Distance; }
    }
}

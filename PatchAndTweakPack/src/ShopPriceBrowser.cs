/*
 * Shows price labels for every shop item inside a host-controlled cylinder around the local
 * camera, not just the item being pointed at. Apply binds the settings, builds reflection
 * accessors, patches item startup to record shop items in a weak registry, and patches the native
 * price popup so it stays hidden for bodies that already have a label. Update refreshes settings
 * once a second, rescans every 0.2 seconds, and keeps shown labels attached to their moving bodies
 * every frame. Scan ranks in-range items by horizontal distance and fills a pool of cloned native
 * label objects, which are reused across scans and hidden rather than destroyed.
 */
using System;
using System.Collections.Generic;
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
    /// <summary>
    /// The static registries are shared with the Harmony patches, and OnDestroy clears them, so
    /// they live and die with this component.
    /// </summary>
    internal sealed class ShopPriceBrowser : MonoBehaviour
    {
        /// <summary>
        /// The host publishes these two player property keys. The first carries version 1 with
        /// enabled, radius and height; the second adds the coloring flag as version 2. Clients read
        /// the second key first and fall back to the first.
        /// </summary>
        private const string SettingsKey = "DorbeRo.patchandtweakpack.shopPrices.v1";
        private const string ColorSettingsKey = "DorbeRo.patchandtweakpack.shopPrices.v2";

        /// <summary>
        /// Holds shop items seen by the ItemAttributes.Start postfix. They are held weakly so
        /// destroyed items can be pruned during scans. Registered holds their instance IDs so each
        /// item enters the list only once.
        /// </summary>
        private static readonly List<WeakReference<ItemAttributes>> Items = new List<WeakReference<ItemAttributes>>();
        private static readonly HashSet<int> Registered = new HashSet<int>();
        /// <summary>
        /// Holds the bodies that currently carry a nearby label. The ShowNative prefix reads this
        /// set to suppress the duplicate native popup. It is rebuilt on each scan and emptied by
        /// Hide.
        /// </summary>
        private static readonly HashSet<PhysGrabObject> VisibleBodies = new HashSet<PhysGrabObject>();
        /// <summary>
        /// These are private style fields of the native price UI, copied onto each new label. Apply
        /// throws if any of them is missing.
        /// </summary>
        private static readonly FieldInfo NativeScale = typeof(WorldSpaceUIValue).GetField("scale", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo NativeColor = typeof(WorldSpaceUIValue).GetField("colorCost", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo NativeSize = typeof(WorldSpaceUIValue).GetField("textSizeCost", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private static ConfigEntry<bool> _enabled, _colored;
        private static ConfigEntry<float> _radius, _height;
        private static ConfigEntry<int> _maximumLabels;
        /// <summary>
        /// This is the per-viewer cap from MaximumLabels, refreshed at the start of every scan.
        /// Offer never keeps more candidates than this.
        /// </summary>
        private int _labelLimit = 64;
        /// <summary>
        /// Field accessors and a method delegate for non-public game members. Apply fills them all
        /// in before the component is added.
        /// </summary>
        private static AccessTools.FieldRef<ItemAttributes, int> _price;
        private static AccessTools.FieldRef<ItemAttributes, bool> _shop, _disabled;
        private static AccessTools.FieldRef<ItemAttributes, PhysGrabObject> _body;
        private static AccessTools.FieldRef<WorldSpaceUIChild, Vector3> _worldPosition;
        private static AccessTools.FieldRef<WorldSpaceUIChild, RectTransform> _rect;
        private static Action<WorldSpaceUIChild> _setPosition;
        private static Action<string> _log;

        internal static bool Colored { get; private set; }
        /// <summary>
        /// The _next* fields are unscaled times for the next settings refresh and the next rescan.
        /// The _effective* fields are the values actually used; in multiplayer they come from the
        /// host.
        /// </summary>
        private float _nextSettings, _nextScan, _effectiveRadius, _effectiveHeight;
        private bool _effectiveEnabled, _warned;
        /// <summary>
        /// _scanAt is the round-robin cursor into Items. The _published* fields remember what the
        /// host last published successfully, so properties are resent only when something changes.
        /// </summary>
        private int _scanAt, _publishedActor;
        private object _publishedRoom;
        private bool _publishedEnabled, _publishedColored;
        private bool _colorFailure;
        private float _publishedRadius, _publishedHeight;

        /// <summary>
        /// Binds the settings and resolves every reflected member, then patches and adds the
        /// component. All lookups are checked before the first Patch call, so a missing member
        /// throws before any patch is installed.
        /// </summary>
        internal static void Apply(Harmony harmony, GameObject owner, Action<string> log)
        {
            _log = log;
            _enabled = ModuleSettings.File.Bind("Shop price browsing", "Enabled", false, "Show nearby shop prices without pointing at each item. The host controls this for the lobby; everyone needs this pack. Save changes in the menu to apply them while playing.");
            _colored = ModuleSettings.File.Bind("Shop price browsing", "Colored Discounts and Markups", false, "Orange marks the usual price. Better deals fade through yellow toward green. Exactly free items are teal. Markups turn red, then dark red and bolder. The host controls coloring. Works on pointed-at and nearby prices with vanilla Shopkeeper discounts and compatible mod pricing, including AdvanceMyShop and its MoreUpgrades integration. Colors compare each price with the average for that item before discounts or markups. Install the pack on each viewer.");
            _radius = ModuleSettings.File.Bind("Shop price browsing", "RadiusMeters", ShopPricePolicy.RadiusDefault, new ConfigDescription("How far around you to show shop prices, in metres (0.5-4). Host setting; can be changed while playing.", new AcceptableValueRange<float>(0.5f, ShopPricePolicy.RadiusMax)));
            _height = ModuleSettings.File.Bind("Shop price browsing", "HeightAboveBelowMeters", ShopPricePolicy.HeightDefault, new ConfigDescription("How far above and below your camera to show shop prices, in metres per side (0.25-2). Host setting; can be changed while playing.", new AcceptableValueRange<float>(0.25f, ShopPricePolicy.HeightMax)));
            _maximumLabels = ModuleSettings.File.Bind("Shop price browsing", "MaximumLabels", 64, new ConfigDescription("Most nearby prices to show at once, closest first. 0 shows every item in range, up to 512. This is your own display setting, even in a lobby: the host still controls whether prices show and how far. Can be changed while playing.", new AcceptableValueRange<int>(0, 512)));
            _price = AccessTools.FieldRefAccess<ItemAttributes, int>("value");
            _shop = AccessTools.FieldRefAccess<ItemAttributes, bool>("shopItem");
            _disabled = AccessTools.FieldRefAccess<ItemAttributes, bool>("disableUI");
            _body = AccessTools.FieldRefAccess<ItemAttributes, PhysGrabObject>("physGrabObject");
            _worldPosition = AccessTools.FieldRefAccess<WorldSpaceUIChild, Vector3>("worldPosition");
            _rect = AccessTools.FieldRefAccess<WorldSpaceUIChild, RectTransform>("myRect");
            MethodInfo setPosition = typeof(WorldSpaceUIChild).GetMethod("SetPosition", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (setPosition == null) throw new MissingMethodException("Native world UI positioning");
            _setPosition = AccessTools.MethodDelegate<Action<WorldSpaceUIChild>>(setPosition);
            if (NativeScale == null || NativeColor == null || NativeSize == null) throw new MissingFieldException("Native shop price style");
            MethodInfo register = typeof(ItemAttributes).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            MethodInfo native = typeof(WorldSpaceUIValue).GetMethod("Show", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(PhysGrabObject), typeof(int), typeof(bool), typeof(Vector3) }, null);
            if (register == null || native == null) throw new MissingMethodException("Native shop price API");
            // The postfix on Start records items. The prefix on the four-parameter Show decides
            // whether the native popup runs.
            harmony.Patch(register, postfix: new HarmonyMethod(typeof(ShopPriceBrowser), nameof(Register)));
            harmony.Patch(native, prefix: new HarmonyMethod(typeof(ShopPriceBrowser), nameof(ShowNative)));
            owner.AddComponent<ShopPriceBrowser>();
            if (log != null) log.Invoke("Shop price browsing available (default off): host controls cylindrical range, hard limits 4m horizontal/2m vertical per side; each viewer sets their own pooled label limit.");
        }

        /// <summary>
        /// Runs after each ItemAttributes.Start. Items are recorded only during a shop run and only
        /// while the list holds fewer than 4096 entries. A repeated instance ID is ignored.
        /// </summary>
        private static void Register(ItemAttributes __instance)
        {
            if (__instance == null || !SemiFunc.RunIsShop() || Items.Count >= 4096) return;
            int id = __instance.GetInstanceID();
            if (Registered.Add(id)) Items.Add(new WeakReference<ItemAttributes>(__instance));
        }

        /// <summary>
        /// Harmony prefix: returning false skips the native Show. The call is skipped only when the
        /// bool argument is true and the body already has a nearby label. Any other call, including
        /// one with a null body, runs normally.
        /// </summary>
        private static bool ShowNative(PhysGrabObject __0, bool __2) => !__2 || __0 == null || !VisibleBodies.Contains(__0);

        /// <summary>
        /// Resolves the effective settings. Single player uses the local config directly. In
        /// multiplayer everything starts off and is enabled only by the host's own config or by a
        /// payload the host published.
        /// </summary>
        private void Settings()
        {
            if (!SemiFunc.IsMultiplayer())
            {
                _effectiveEnabled = _enabled.Value;
                _effectiveRadius = ShopPricePolicy.Radius(_radius.Value);
                _effectiveHeight = ShopPricePolicy.Height(_height.Value);
                Colored = _colored.Value;
                return;
            }

            // These are cleared first, so a missing room, a missing master client or an unreadable
            // payload leaves the feature off and uncolored.
            _effectiveEnabled = false;
            Colored = false;
            if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null) return;
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.LocalPlayer != null)
            {
                float radius = ShopPricePolicy.Radius(_radius.Value), height = ShopPricePolicy.Height(_height.Value);
                int actor = PhotonNetwork.MasterClient.ActorNumber;
                // Republishes when the room or the master actor changed, when any value differs
                // from the last successful publish, or when either key is absent from the local
                // properties.
                if (_publishedRoom != PhotonNetwork.CurrentRoom || _publishedActor != actor || _publishedEnabled != _enabled.Value || _publishedColored != _colored.Value || radius != _publishedRadius || height != _publishedHeight || !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(SettingsKey) || !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(ColorSettingsKey))
                {
                    // Both keys are written, so a client reading either format gets the same
                    // enabled, radius and height.
                    Hashtable properties = new Hashtable { [SettingsKey] = new object[] { 1, _enabled.Value, radius, height }, [ColorSettingsKey] = new object[] { 2, _enabled.Value, radius, height, _colored.Value } };
                    // The published state is recorded only when SetCustomProperties returns true.
                    // A failed send is therefore retried on the next one-second refresh.
                    if (PhotonNetwork.LocalPlayer.SetCustomProperties(properties))
                    {
                        _publishedRoom = PhotonNetwork.CurrentRoom;
                        _publishedActor = actor;
                        _publishedEnabled = _enabled.Value;
                        _publishedColored = _colored.Value;
                        _publishedRadius = radius;
                        _publishedHeight = height;
                    }
                }
                _effectiveEnabled = _enabled.Value;
                _effectiveRadius = radius;
                _effectiveHeight = height;
                Colored = _colored.Value;
            }
            else
            {
                // The colored payload wins when it parses. Otherwise the basic payload still sets
                // the range and enabled state, while Colored stays false.
                if (PhotonNetwork.MasterClient.CustomProperties.TryGetValue(ColorSettingsKey, out object payloadWithColor) && ShopPricePolicy.ReadColorSettings(payloadWithColor, out bool enabled, out float radius, out float height, out bool colored)) { _effectiveEnabled = enabled; _effectiveRadius = radius; _effectiveHeight = height; Colored = colored; return; }
                if (!PhotonNetwork.MasterClient.CustomProperties.TryGetValue(SettingsKey, out object payload) || !ShopPricePolicy.ReadSettings(payload, out bool basicEnabled, out float basicRadius, out float basicHeight)) return;
                _effectiveEnabled = basicEnabled;
                _effectiveRadius = basicRadius;
                _effectiveHeight = basicHeight;
            }
        }

        /// <summary>
        /// Any exception ends the feature for the component's lifetime. Labels are hidden and
        /// _warned short-circuits every later frame.
        /// </summary>
        private void Update()
        {
            try
            {
                float now = Time.unscaledTime;
                if (now >= _nextSettings)
                {
                    // Settings and baselines are polled once per second of unscaled time, so they
                    // keep updating even while game time is scaled.
                    _nextSettings = now + 1f;
                    Settings();
                    // A baseline failure only turns off coloring. Labels keep their ordinary
                    // color, and the error is logged once.
                    try { ShopPriceBaselines.Tick(Colored); }
                    catch (Exception error)
                    {
                        Colored = false;
                        if (!_colorFailure)
                        {
                            _colorFailure = true;
                            _log?.Invoke("Shop price baseline sync unavailable; ordinary prices remain: " + error.GetBaseException().Message);
                        }
                    }
                }
                if (_warned) { Hide(); return; }
                // Outside a shop the registries are emptied, so items from an earlier shop never
                // carry over. Being disabled inside a shop only hides the labels.
                if (!_effectiveEnabled || !SemiFunc.RunIsShop() || PlayerController.instance == null || WorldSpaceUIValue.instance == null) { Hide(); if (!SemiFunc.RunIsShop()) { Items.Clear(); Registered.Clear(); } return; }
                // Prefers the local camera object and falls back to the shared one.
                GameObject camera = PlayerController.instance.cameraGameObjectLocal != null ? PlayerController.instance.cameraGameObjectLocal : PlayerController.instance.cameraGameObject;
                if (camera == null) { Hide(); return; }
                // Ranking runs every 0.2 seconds, but positions below are refreshed every frame,
                // so labels follow bodies that move between scans.
                if (now >= _nextScan) { _nextScan = now + 0.2f; Scan(camera.transform.position); }
                foreach (Label label in _labels)
                    if (label.Root != null && label.Root.activeSelf && label.Body != null) _worldPosition(label.Anchor) = label.Body.centerPoint + label.Offset;
            }
            catch (Exception error)
            {
                Hide();
                _effectiveEnabled = false;
                if (!_warned)
                {
                    _warned = true;
                    _log?.Invoke("Shop price browsing disabled for this session: " + error.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Considers one item for _near, which is kept sorted by squared horizontal distance.
        /// Inactive, non-shop, UI-disabled and already-seen items are dropped; _seen stops the same
        /// item being offered twice in one scan.
        /// </summary>
        private void Offer(ItemAttributes item, Vector3 center)
        {
            if (item == null || !_shop(item) || _disabled(item) || !item.gameObject.activeInHierarchy || !_seen.Add(item.GetInstanceID())) return;
            PhysGrabObject body = _body(item);
            if (body == null) return;
            Vector3 offset = body.centerPoint - center;
            if (!ShopPricePolicy.Inside(offset.x, offset.y, offset.z, _effectiveRadius, _effectiveHeight)) return;
            // Squared horizontal distance is enough for ordering, so no square root is taken. The
            // vertical bound is already enforced by Inside.
            float distance = offset.x * offset.x + offset.z * offset.z;
            // Finds the first slot after every entry with an equal or smaller distance, so ties
            // keep their offer order. Example with a limit of 3 and distances 1, 4, 9: a new 4
            // lands at index 2 and the 9 is trimmed, while a new 9 reaches index 3 and is
            // rejected.
            int index = 0;
            while (index < _near.Count && _near[index].Distance <= distance) index++;
            if (index >= _labelLimit) return;
            _near.Insert(index, new Candidate { Item = item, Body = body, Distance = distance });
            if (_near.Count > _labelLimit) _near.RemoveAt(_near.Count - 1);
        }

        private void Scan(Vector3 center)
        {
            _labelLimit = ShopPricePolicy.Labels(_maximumLabels.Value);
            // Previous winners are offered first, so labels already shown stay ranked even though
            // each scan checks at most ScanBudget registry entries.
            _previous.Clear(); _previous.AddRange(_near); _near.Clear(); _seen.Clear();
            foreach (Candidate candidate in _previous) Offer(candidate.Item, center);
            int checks = Math.Min(ShopPricePolicy.ScanBudget, Items.Count);
            // Walks the registry round-robin from _scanAt, continuing where the last scan stopped.
            for (int check = 0; check < checks && Items.Count > 0; check++)
            {
                if (_scanAt >= Items.Count) _scanAt = 0;
                // A dead entry is replaced by the last entry, and the cursor is not advanced, so
                // the moved entry is checked at this index next. The removal still uses up one
                // check.
                if (!Items[_scanAt].TryGetTarget(out ItemAttributes item) || item == null)
                {
                    Items[_scanAt] = Items[Items.Count - 1];
                    Items.RemoveAt(Items.Count - 1);
                    continue;
                }
                _scanAt++;
                Offer(item, center);
            }
            VisibleBodies.Clear();
            // Fills label slots in rank order. The pool grows on demand, and a slot whose object
            // was destroyed is replaced.
            for (int index = 0; index < _near.Count; index++)
            {
                if (index >= _labels.Count) _labels.Add(CreateLabel());
                if (_labels[index].Root == null) _labels[index] = CreateLabel();
                Label label = _labels[index];
                Candidate candidate = _near[index];
                label.Body = candidate.Body;
                label.Offset = candidate.Item.costOffset;
                int price = _price(candidate.Item);
                // Text is rebuilt only when the price changes. The int.MinValue start value in
                // Label forces the first write.
                if (label.Price != price)
                {
                    label.Text.text = "-$" + SemiFunc.DollarGetString(price) + "K";
                    label.Price = price;
                }
                // The native cost color is read each time and passed as the base color, which the
                // coloring helper may replace.
                Color normal = (Color)NativeColor.GetValue(WorldSpaceUIValue.instance);
                Color color = ColoredShopPrices.Apply(label.Text, candidate.Item, price, normal);
                if (label.Text.color != color) label.Text.color = color;
                // Position is written and applied before SetActive, so a reused label is already
                // placed at its new body when it appears.
                _worldPosition(label.Anchor) = candidate.Body.centerPoint + label.Offset;
                _setPosition(label.Anchor);
                label.Root.SetActive(true);
                VisibleBodies.Add(candidate.Body);
            }
            // Slots beyond the current count are hidden, not destroyed, and later scans reuse
            // them.
            for (int index = _near.Count; index < _labels.Count; index++)
                if (_labels[index].Root != null) _labels[index].Root.SetActive(false);
        }

        /// <summary>
        /// Clones the native price text with the same parent, layer, rect layout, scale, font, size
        /// and color, with raycasts off and no wrapping. Throws when the native object has no
        /// TextMeshProUGUI.
        /// </summary>
        private Label CreateLabel()
        {
            WorldSpaceUIValue value = WorldSpaceUIValue.instance;
            TextMeshProUGUI native = value.GetComponent<TextMeshProUGUI>();
            if (native == null) throw new MissingComponentException("Native price text");
            GameObject root = new GameObject("patchandtweakpack Nearby Price", typeof(RectTransform), typeof(CanvasRenderer));
            root.SetActive(false); root.layer = native.gameObject.layer;
            root.transform.SetParent(native.transform.parent, false);
            RectTransform rect = root.GetComponent<RectTransform>(), source = native.rectTransform;
            rect.anchorMin = source.anchorMin; rect.anchorMax = source.anchorMax; rect.pivot = source.pivot; rect.sizeDelta = source.sizeDelta;
            rect.localScale = (Vector3)NativeScale.GetValue(value);
            TextMeshProUGUI text = root.AddComponent<TextMeshProUGUI>();
            text.font = native.font; text.fontSharedMaterial = native.fontSharedMaterial; text.fontSize = (float)NativeSize.GetValue(value); text.color = (Color)NativeColor.GetValue(value); text.alignment = native.alignment; text.raycastTarget = false; text.textWrappingMode = TextWrappingModes.NoWrap;
            WorldSpaceUIChild anchor = root.AddComponent<WorldSpaceUIChild>();
            // The anchor's private rect is pointed at this label's rect, so SetPosition moves this
            // object.
            _rect(anchor) = rect;
            return new Label { Root = root, Text = text, Anchor = anchor };
        }

        /// <summary>
        /// Emptying VisibleBodies lets the native popup show again for every body.
        /// </summary>
        private void Hide()
        {
            VisibleBodies.Clear(); _near.Clear();
            foreach (Label label in _labels) if (label.Root != null && label.Root.activeSelf) label.Root.SetActive(false);
        }

        /// <summary>
        /// Destroys the pooled label objects and clears the static registries shared with the
        /// patches.
        /// </summary>
        private void OnDestroy()
        {
            Hide();
            foreach (Label label in _labels) if (label.Root != null) Destroy(label.Root);
            _labels.Clear(); Items.Clear(); Registered.Clear();
        }

        /// <summary>
        /// One pooled label. Body and Offset let Update move it each frame, and Price caches the
        /// value behind the current text.
        /// </summary>
        private sealed class Label
        {
            internal GameObject Root;
            internal WorldSpaceUIChild Anchor;
            internal TextMeshProUGUI Text;
            internal PhysGrabObject Body;
            internal Vector3 Offset;
            internal int Price = int.MinValue;
        }

        /// <summary>
        /// _near has room for one more than the default limit of 64, because Offer inserts before
        /// trimming.
        /// </summary>
        private readonly List<Candidate> _near = new List<Candidate>(65), _previous = new List<Candidate>(64);
        private readonly List<Label> _labels = new List<Label>(64);
        private readonly HashSet<int> _seen = new HashSet<int>();
        private struct Candidate { internal ItemAttributes Item; internal PhysGrabObject Body; internal float Distance; }
    }
}

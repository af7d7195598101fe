/*
 * Holds per-shop base prices for items and shares them from the master client to other players
 * through a Photon player custom property. On the host, the capture hooks call Record, which keeps
 * the first baseline per item plus a sum and count per item name, so every copy of an item reports
 * the rounded mean. Tick must run regularly: on the master it republishes the packet when its
 * contents change, and on other clients it decodes the master's packet into a table keyed by view
 * id. TryGet reads the local table on the host and the decoded one elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal static class ShopPriceBaselines
    {
        private const string Key = "DorbeRo.patchandtweakpack.priceBases.v1";
        /// <summary>
        /// Per-item entries, keyed weakly so recorded items do not stay alive after the game
        /// destroys them; Scope replaces the whole table when the scope changes.
        /// </summary>
        private static ConditionalWeakTable<ItemAttributes, Entry> Local =
            new ConditionalWeakTable<ItemAttributes, Entry>();
        /// <summary>
        /// Weak references to the same items in insertion order, used to enumerate them for
        /// publishing and to cap new entries at MaxEntries; dead references are pruned only by the
        /// master's Tick.
        /// </summary>
        private static readonly List<WeakReference<ItemAttributes>> Items =
            new List<WeakReference<ItemAttributes>>();
        /// <summary>
        /// Sum and count of stored baselines for each item name, the source of the shared rounded
        /// mean.
        /// </summary>
        private static readonly Dictionary<string, Copies> Groups =
            new Dictionary<string, Copies>();
        private static readonly AccessTools.FieldRef<ItemAttributes, int> Price =
            AccessTools.FieldRefAccess<ItemAttributes, int>("value");
        /// <summary>
        /// The master's last decoded packet on a client, keyed by PhotonView id.
        /// </summary>
        private static Dictionary<int, RemoteEntry> _remote =
            new Dictionary<int, RemoteEntry>();
        /// <summary>
        /// _room, _shop and _round identify the current scope, and _host is the last master actor
        /// number seen. _raw is the last property object decoded, and _published is the signature
        /// of the last successful publish.
        /// </summary>
        private static object _room, _raw;
        private static ShopManager _shop;
        private static int _round = -1, _host;
        private static string _published;

        private sealed class Entry
        {
            internal int Price;
            internal bool Advance;
            internal string Name;
        }

        private sealed class Copies
        {
            internal long Sum;
            internal int Count;
        }

        private sealed class RemoteEntry
        {
            internal int Price;
            internal string Name;
        }

        internal static int CurrentPrice(ItemAttributes item)
        {
            return item == null ? -1 : Price(item);
        }

        /// <summary>
        /// True in single player, or when this client is master of the current room.
        /// </summary>
        private static bool Host
        {
            get
            {
                return !SemiFunc.IsMultiplayer()
                    || (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient);
            }
        }

        private static string Identity(ItemAttributes item)
        {
            return item != null && item.item != null ? item.item.name : null;
        }

        private static void Scope()
        {
            object room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            ShopManager shop = SemiFunc.RunIsShop() ? ShopManager.instance : null;
            int round = RunManager.instance != null
                ? RunManager.instance.levelsCompleted : -1;
            int actor = PhotonNetwork.InRoom && PhotonNetwork.MasterClient != null
                ? PhotonNetwork.MasterClient.ActorNumber : 0;
            // A change of room object, shop instance or completed-level count discards every
            // table, so baselines never carry across shops or rounds.
            bool changed = _room != room || !ReferenceEquals(_shop, shop) || _round != round;
            if (changed)
            {
                Local = new ConditionalWeakTable<ItemAttributes, Entry>();
                Items.Clear(); Groups.Clear(); _remote.Clear();
                _published = null; _raw = null;
                _room = room; _shop = shop; _round = round;
            }
            // Adopted entries carry the module flag, so later native observations cannot replace
            // them. Afterwards the received packet and the publish signature are dropped, so the
            // next Tick rebuilds from local data.
            if (_host != actor)
            {
                // At an authority change within the same shop, a new host adopts
                // the baselines it last received, matching base item identity.
                if (!changed && shop != null && Host)
                    foreach (KeyValuePair<int, RemoteEntry> p in _remote)
                    {
                        PhotonView view = PhotonView.Find(p.Key);
                        ItemAttributes item = view != null ? view.GetComponent<ItemAttributes>() : null;
                        if (item != null && Identity(item) == p.Value.Name)
                            Store(item, p.Value.Price, true);
                    }
                _remote.Clear(); _raw = null; _published = null;
                _host = actor;
            }
        }

        /// <summary>
        /// Keeps the first baseline per item and allows one later change: upgrading a native entry
        /// to a module one. The group sum moves by the difference while the count stays, so a
        /// stored 100 replaced by 80 lowers the sum by 20. Further module values for an already
        /// flagged item are ignored.
        /// </summary>
        private static void Store(ItemAttributes item, int baseline, bool advance)
        {
            Entry existing;
            if (Local.TryGetValue(item, out existing))
            {
                if (advance && !existing.Advance)
                {
                    Copies copies;
                    if (existing.Name != null && Groups.TryGetValue(existing.Name, out copies))
                        copies.Sum += (long)baseline - existing.Price;
                    existing.Price = baseline;
                    existing.Advance = true;
                }
                return;
            }
            // New items stop being stored once MaxEntries references exist, including dead ones
            // that Tick has not yet pruned.
            if (Items.Count >= PriceColorPolicy.MaxEntries) return;
            string name = Identity(item);
            Local.Add(item, new Entry { Price = baseline, Advance = advance, Name = name });
            Items.Add(new WeakReference<ItemAttributes>(item));
            // First applicable round-local observation fixes the reference.
            if (name == null) return;
            Copies copy;
            if (!Groups.TryGetValue(name, out copy)) Groups.Add(name, copy = new Copies());
            copy.Sum += baseline; copy.Count++;
        }

        /// <summary>
        /// Reports the rounded mean of all stored baselines sharing the entry's name, so copies at
        /// 100 and 121 both report 111, that is (221 + 1) / 2. Nameless entries report their own
        /// price.
        /// </summary>
        private static int Shared(Entry entry)
        {
            Copies copies;
            return entry.Name != null && Groups.TryGetValue(entry.Name, out copies)
                ? PriceColorPolicy.Reference(copies.Sum, copies.Count) : entry.Price;
        }

        /// <summary>
        /// Only the host records, and clients rely on the published packet; negative values such as
        /// CurrentPrice's -1 for a null item are dropped.
        /// </summary>
        internal static void Record(ItemAttributes item, int baseline, bool advance)
        {
            if (item == null || baseline < 0 || !SemiFunc.RunIsShop()
                || !Host) return;
            Scope(); Store(item, baseline, advance);
        }

        internal static bool TryGet(ItemAttributes item, out int baseline)
        {
            baseline = 0;
            if (item == null || !SemiFunc.RunIsShop()) return false;
            Scope();
            if (Host)
            {
                Entry entry;
                if (!Local.TryGetValue(item, out entry)) return false;
                baseline = Shared(entry);
                return true;
            }
            // On a client, a baseline is returned only if the item's view id is in the decoded
            // packet and the name sent with it matches the item's current name, so an id that now
            // points at a different item yields nothing.
            PhotonView view = item.GetComponent<PhotonView>();
            RemoteEntry remote;
            if (view == null || !_remote.TryGetValue(view.ViewID, out remote)
                || remote.Name != Identity(item)) return false;
            baseline = remote.Price;
            return true;
        }

        internal static void Tick(bool enabled)
        {
            // Keep every Photon/Unity touch outside the transpiled price method.
            Scope();
            if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null) return;
            if (PhotonNetwork.IsMasterClient)
            {
                if (PhotonNetwork.LocalPlayer == null) return;
                if (_shop == null || !enabled)
                {
                    // Outside the shop or when disabled, the master publishes null under the key
                    // if it had set one, and forgets its signature so the next shop publishes
                    // afresh.
                    if (PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(Key))
                        PhotonNetwork.LocalPlayer.SetCustomProperties(
                            new Hashtable { [Key] = null });
                    _published = null;
                    return;
                }
                var views = new List<int>(); var prices = new List<int>();
                var names = new List<string>(); var seen = new HashSet<int>();
                int bytes = 0;
                // Walk the newest records first and prune collected items; the
                // byte bound therefore drops the oldest records first.
                for (int scan = Items.Count - 1; scan >= 0; scan--)
                {
                    ItemAttributes item;
                    // Dead references are removed here, the only place Items shrinks apart from a
                    // scope reset.
                    if (!Items[scan].TryGetTarget(out item) || item == null)
                    { Items.RemoveAt(scan); continue; }
                    PhotonView view = item.GetComponent<PhotonView>();
                    string name = Identity(item);
                    // Failing entries are skipped rather than ending the scan, so a shorter name
                    // later on can still fit the byte budget. The filters mirror the checks in
                    // Decode, so the packet passes client validation.
                    if (view == null || view.ViewID <= 0 || name == null
                        || name.Length == 0 || name.Length > 256 || !seen.Add(view.ViewID))
                        continue;
                    Entry entry;
                    if (!Local.TryGetValue(item, out entry)) continue;
                    int encodedBytes = System.Text.Encoding.UTF8.GetByteCount(name);
                    if (bytes + encodedBytes > PriceColorPolicy.MaxIdentityBytes)
                        continue;
                    bytes += encodedBytes;
                    views.Add(view.ViewID); prices.Add(Shared(entry)); names.Add(name);
                }
                // The signature covers round, ids, prices and names. The property is resent only
                // when something a client would decode has changed, or when the key is missing
                // from the master's properties.
                string signature = _round + ":" + string.Join(",", views)
                    + ":" + string.Join(",", prices) + ":" + string.Join("\n", names);
                if (_published == signature && PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(Key))
                    return;
                // _published is updated only when SetCustomProperties reports success, so a
                // rejected call is retried on the next Tick.
                if (PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
                {
                    [Key] = new object[] { 1, _round, views.ToArray(), prices.ToArray(), names.ToArray() }
                })) _published = signature;
                return;
            }

            // Version the whole three-array packet and one round. A failed Photon
            // packet or lagging array is ignored as not-ready and never remapped.
            object raw;
            // Clients drop their decoded data as soon as the shop ends, the feature is off or the
            // master has no packet.
            if (_shop == null || !enabled
                || !PhotonNetwork.MasterClient.CustomProperties.TryGetValue(Key, out raw))
            { _remote.Clear(); _raw = null; return; }
            // A reference comparison skips decoding when the property object is unchanged. Because
            // _raw is set before Decode, an invalid packet is not decoded again, and the table
            // stays empty until a new object arrives.
            if (raw == _raw) return;
            _remote.Clear(); _raw = raw;
            int[] ids, values; string[] identities;
            if (!PriceColorPolicy.Decode(raw, _round, out ids, out values, out identities))
                return;
            for (int i = 0; i < ids.Length; i++)
                _remote[ids[i]] = new RemoteEntry { Price = values[i], Name = identities[i] };
        }
    }
}

/*
 * Keeps one process-wide table of startup setting values in AppDomain data, so every caller asking
 * for the same key gets the value recorded first. Payload packs a snapshot of that table with the
 * pack version into the array that LobbyStartupSettings publishes. Compare validates a peer's
 * array and lists the keys whose values differ. Activate must run before Value records anything;
 * until then Value just returns the local value and Snapshot is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValuablesPatchpack
{
    internal static class StartupSettings
    {
        internal const string Version = "1.4.80";

        private const string DataKey = "DorbeRo.PatchAndTweakPack.StartupSettings.v1";

        internal static void Activate()
        {
            // Locking makes the check-and-create atomic, so two concurrent callers cannot install
            // separate dictionaries.
            lock (AppDomain.CurrentDomain)
            {
                if (!(AppDomain.CurrentDomain.GetData(DataKey) is Dictionary<string, string>))
                    AppDomain.CurrentDomain.SetData(DataKey, new Dictionary<string, string>(StringComparer.Ordinal));
            }
        }

        internal static string Value(string key, string local)
        {
            if (AppDomain.CurrentDomain.GetData(DataKey) is not Dictionary<string, string> values) return local;
            // The first value stored for a key wins: a later caller passing a different local
            // value receives the existing one.
            lock (values) return values.TryGetValue(key, out var existing) ? existing : values[key] = local;
        }

        internal static Dictionary<string, string> Snapshot()
        {
            if (AppDomain.CurrentDomain.GetData(DataKey) is not Dictionary<string, string> values)
                return new Dictionary<string, string>();
            // The copy is taken under the lock so callers can enumerate it without racing writers.
            lock (values) return new Dictionary<string, string>(values, StringComparer.Ordinal);
        }

        internal static object[] Payload()
        {
            var pairs = Snapshot().OrderBy(kv => kv.Key, StringComparer.Ordinal).ToArray();
            // Layout: format number 1, pack version, keys sorted ordinally, and values at matching
            // indexes. Compare accepts exactly this shape.
            return new object[] { 1, Version, pairs.Select(kv => kv.Key).ToArray(), pairs.Select(kv => kv.Value).ToArray() };
        }

        internal static bool HasShopExpansion(object raw)
            => HasVersion(raw, new System.Version(1, 4, 35));

        internal static bool HasWallShelves(object raw)
            => HasVersion(raw, new System.Version(1, 4, 41));

        private static bool HasVersion(object raw, System.Version needed)
        {
            // Versions compare numerically: a peer reporting 1.4.80 passes the 1.4.41 check. A
            // malformed payload or an unparsable version gives false.
            return raw is object[] payload && payload.Length == 4 && payload[1] is string v && System.Version.TryParse(v, out var version) && version >= needed;
        }

        /// <summary>
        /// Keys skipped during value comparison, so differences in them are never reported.
        /// </summary>
        private static readonly HashSet<string> HostLed = new HashSet<string>(StringComparer.Ordinal)
        {
            "Mods/SharedHealthPacks", "Mods/Mutators"
        };

        internal static bool Compare(object raw, out string differences, bool remoteIsHost = true)
        {
            differences = null;
            // False means the data lacks this shape or exceeds the limits. The caller treats that
            // the same as absent settings.
            if (raw is not object[] payload || payload.Length != 4 || payload[0] is not int || (int)payload[0] != 1 ||
                payload[1] is not string peerVersion || peerVersion.Length > 32 ||
                payload[2] is not string[] keys || payload[3] is not string[] values || keys.Length != values.Length || keys.Length > 256) return false;

            var remote = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                var value = values[i];
                // Any null, oversized, duplicate or unprefixed entry rejects the whole payload.
                if (key == null || key.Length > 256 || value == null || value.Length > 4096 || remote.ContainsKey(key) ||
                    (!key.StartsWith("Mods/", StringComparison.Ordinal) && !key.StartsWith("Additional prefabs/", StringComparison.Ordinal)))
                    return false;
                remote.Add(key, value);
            }

            var differing = new List<string>();
            if (peerVersion != Version)
                differing.Add(remoteIsHost ? "pack version (host " + peerVersion + ", local " + Version + ")" : "pack version (host " + Version + ", player " + peerVersion + ")");
            // Only keys present on both sides are compared; a key missing on either side is not
            // reported.
            foreach (var local in Snapshot().OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (!HostLed.Contains(local.Key) && remote.TryGetValue(local.Key, out var value) && value != local.Value)
                    differing.Add(local.Key + (remoteIsHost ? " (host " + value + ", local " + local.Value + ")" : " (host " + local.Value + ", player " + value + ")"));
            }
            // At most 16 entries are listed; with 20 differences the string ends in "; and 4
            // more". No differences gives an empty string while still returning true.
            differences = string.Join("; ", differing.Take(16)) + (differing.Count > 16 ? "; and " + (differing.Count - 16) + " more" : "");
            return true;
        }
    }
}

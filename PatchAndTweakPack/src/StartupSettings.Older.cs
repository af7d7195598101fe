/*
 * Keeps one process-wide table of startup setting values in AppDomain data, so each key yields the
 * value first recorded for it. In a Photon room, every member publishes a sorted, versioned copy
 * of that table as a player property. The master client compares each other player's copy with its
 * own, and other clients compare the host's copy, logging readable differences. Activate must run
 * before Value records anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class StartupSettings
{
    internal const string Version = "1.4.22";
    private const string DataKey = "DorbeRo.PatchAndTweakPack.StartupSettings.v1";
    internal static void Activate()
    {
        // Locking on the domain object serializes the check-and-create, so concurrent callers end
        // up sharing one dictionary.
        lock (AppDomain.CurrentDomain)
        {
            if (!(AppDomain.CurrentDomain.GetData(DataKey) is Dictionary<string, string>))
                AppDomain.CurrentDomain.SetData(DataKey, new Dictionary<string, string>(StringComparer.Ordinal));
        }
    }
    /// <summary>
    /// Returns the value first recorded for key and records local only when the key is new. For
    /// example, Value("Mods/a", "true") followed by Value("Mods/a", "false") returns "true" both
    /// times. Before Activate it returns local without recording it.
    /// </summary>
    internal static string Value(string key, string local)
    {
        var values = AppDomain.CurrentDomain.GetData(DataKey) as Dictionary<string, string>;
        if (values == null) return local;
        lock (values)
        {
            if (values.TryGetValue(key, out string startup)) return startup;
            values.Add(key, local);
            return local;
        }
    }
    internal static Dictionary<string, string> Snapshot()
    {
        var values = AppDomain.CurrentDomain.GetData(DataKey) as Dictionary<string, string>;
        if (values == null) return new Dictionary<string, string>();
        lock (values) return new Dictionary<string, string>(values, StringComparer.Ordinal);
    }
    /// <summary>
    /// Layout is schema 1, pack version, keys in ordinal order, then values at matching indices.
    /// Compare accepts only this shape.
    /// </summary>
    internal static object[] Payload()
    {
        var pairs = Snapshot().OrderBy(kv => kv.Key, StringComparer.Ordinal).ToArray();
        return new object[] { 1, Version, pairs.Select(kv => kv.Key).ToArray(), pairs.Select(kv => kv.Value).ToArray() };
    }
    /// <summary>
    /// Returns false for a malformed payload: wrong shape, over-long strings, nulls, duplicate
    /// keys, or keys outside the "Mods/" and "Additional prefabs/" prefixes. Otherwise it returns
    /// true, and differences is empty when the versions and all shared keys match. Keys present on
    /// only one side are not reported.
    /// </summary>
    internal static bool Compare(object raw, out string differences, bool remoteIsHost = true)
    {
        differences = null;
        if (!(raw is object[] payload && payload.Length == 4 && payload[0] is int schema && schema == 1 &&
              payload[1] is string remoteVersion && remoteVersion.Length <= 32 &&
              payload[2] is string[] keys && payload[3] is string[] values && keys.Length == values.Length && keys.Length <= 256)) return false;
        var remote = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i], value = values[i];
            if (key == null || key.Length > 256 || value == null || value.Length > 4096 || remote.ContainsKey(key) ||
                (!key.StartsWith("Mods/", StringComparison.Ordinal) && !key.StartsWith("Additional prefabs/", StringComparison.Ordinal))) return false;
            remote.Add(key, value);
        }
        var problems = new List<string>();
        if (remoteVersion != Version) problems.Add(remoteIsHost ? "pack version (host " + remoteVersion + ", local " + Version + ")" : "pack version (host " + Version + ", player " + remoteVersion + ")");
        foreach (var local in Snapshot().OrderBy(kv => kv.Key, StringComparer.Ordinal))
            if (remote.TryGetValue(local.Key, out string otherValue) && otherValue != local.Value)
                problems.Add(local.Key + (remoteIsHost ? " (host " + otherValue + ", local " + local.Value + ")" : " (host " + local.Value + ", player " + otherValue + ")"));
        // With 20 problems, the text lists the first 16 and ends with "; and 4 more".
        differences = string.Join("; ", problems.Take(16)) + (problems.Count > 16 ? "; and " + (problems.Count - 16) + " more" : "");
        return true;
    }
}

internal sealed class LobbyStartupSettings : MonoBehaviour
{
    private const string Key = "DorbeRo.patchandtweakpack.startup.v1";
    private object _room;
    private int _host;
    private float _next, _joined;
    private string _published;
    private readonly Dictionary<int, string> _reported = new();
    internal static Action<string> Log;

    private void Update()
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 2f;
        object room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        int host = !PhotonNetwork.InRoom ? 0 : PhotonNetwork.MasterClient?.ActorNumber ?? 0;
        // A new room or host resets publication and report state and restarts the 12-second grace
        // period used by Check.
        if (room != _room || host != _host)
        {
            _room = room; _host = host; _published = null; _reported.Clear(); _joined = Time.unscaledTime;
        }
        if (!PhotonNetwork.InRoom || host == 0 || PhotonNetwork.LocalPlayer == null) return;
        object[] payload = StartupSettings.Payload();
        // The property is resent only when keys or values change or the property has vanished.
        // _published is updated only when SetCustomProperties accepts the call.
        string signature = string.Join("\n", (string[])payload[2]) + "\n" + string.Join("\n", (string[])payload[3]);
        if (_published != signature || !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(Key))
            if (PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { Key, payload } })) _published = signature;
        if (PhotonNetwork.IsMasterClient)
        {
            int checks = 0;
            // checks counts every listed player, the host included, so at most the first 32
            // entries are examined.
            foreach (var player in PhotonNetwork.PlayerList)
                if (++checks <= 32 && player.ActorNumber != host) Check(player.ActorNumber, player.CustomProperties, false);
        }
        else Check(host, PhotonNetwork.MasterClient.CustomProperties, true);
    }
    private void Check(int actor, Hashtable properties, bool currentHost)
    {
        string message;
        if (!properties.TryGetValue(Key, out object raw) || !StartupSettings.Compare(raw, out string differences, currentHost))
        {
            // A missing or malformed payload stays silent for 12 seconds after joining, giving
            // peers time to publish.
            if (Time.unscaledTime - _joined < 12f) return;
            message = "startup settings could not be verified. Use the same patchandtweakpack version and startup configuration on the host and clients.";
        }
        else message = differences.Length == 0 ? "" : "startup patch settings differ: " + differences + ". Match the host's configuration and restart normally before your next session; loaded assemblies and repaired prefabs cannot be reconfigured safely in a lobby.";
        // An actor is logged only when its message changes. An empty message records a match
        // silently, so a later mismatch logs again. The table is cleared rather than grown past 32
        // actors.
        if (_reported.TryGetValue(actor, out string known) && known == message) return;
        if (_reported.Count >= 32) _reported.Clear();
        _reported[actor] = message;
        if (message.Length > 0) Log?.Invoke((currentHost ? "Current host: " : "Lobby player " + actor + ": ") + message);
    }
}

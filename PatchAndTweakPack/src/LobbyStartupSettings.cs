/*
 * Publishes this client's startup settings as a Photon player property and compares them with
 * other peers, logging mismatches through Log. Update polls every two seconds. It first resets
 * per-room state whenever the room or host changes, then republishes when the settings change or
 * the property is gone. After that the host checks every other player, while a client checks only
 * the host. Check waits through a grace period before reporting absent or malformed data, and logs
 * an actor's message only when that message changes.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace ValuablesPatchpack
{
    internal sealed class LobbyStartupSettings : MonoBehaviour
    {
        internal const string Key = "DorbeRo.patchandtweakpack.startup.v1";
        /// <summary>
        /// Last message per actor number. An empty string records a match, so a later mismatch for
        /// the same actor is logged again.
        /// </summary>
        private readonly Dictionary<int, string> _reported = new Dictionary<int, string>();
        /// <summary>
        /// Time each actor was first found without valid data, used by Waiting to delay reporting.
        /// </summary>
        private readonly Dictionary<int, float> _seen = new Dictionary<int, float>();
        private object _room;
        private int _host;
        private float _next;
        private float _joined;
        private string _published;
        internal static Action<string> Log;
        private const float Grace = 12f;

        /// <summary>
        /// True while fewer than Grace seconds have passed since the later of joining and first
        /// seeing the actor; e.g. joined 100, seen 105: at 116 it still waits (11 &lt; 12), at 117
        /// it reports.
        /// </summary>
        internal static bool Waiting(float now, float joined, float seen)
        {
            return now - Math.Max(joined, seen) < Grace;
        }

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 2f;

            // Metadata can linger when joining another room without leaving PUN. Remote reports must
            // belong to the current host; otherwise clearing and waiting preserve that host's report.
            var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            int host = PhotonNetwork.InRoom ? (PhotonNetwork.MasterClient?.ActorNumber ?? 0) : 0;
            if (room != _room || host != _host)
            {
                _room = room; _host = host; _published = null; _reported.Clear(); _seen.Clear();
                _joined = Time.unscaledTime;
            }
            if (!PhotonNetwork.InRoom || host == 0 || PhotonNetwork.LocalPlayer == null) return;

            // Republish when local startup finishes or another mod replaces room metadata.
            var payload = StartupSettings.Payload();
            // The marker covers keys and values, so a changed value under an existing key also
            // triggers republishing.
            var marker = string.Join("\n", (string[])payload[2]) + "\n" + string.Join("\n", (string[])payload[3]);
            if (_published != marker || !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(Key))
            {
                // _published is set only when SetCustomProperties returns true, so a refused call
                // is retried on the next poll.
                if (PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [Key] = payload })) _published = marker;
            }
            if (PhotonNetwork.IsMasterClient)
            {
                int inspected = 0;
                foreach (var player in PhotonNetwork.PlayerList)
                {
                    // At most 32 players are inspected per poll, matching the 32-entry caps on
                    // both dictionaries.
                    if (++inspected > 32) break;
                    if (player.ActorNumber != host) Check(player.ActorNumber, player.CustomProperties, false);
                }
            }
            else Check(host, PhotonNetwork.MasterClient.CustomProperties, true);
        }

        private void Check(int actor, ExitGames.Client.Photon.Hashtable properties, bool currentHost)
        {
            string message;
            if (!properties.TryGetValue(Key, out var remote) || !StartupSettings.Compare(remote, out var differences, currentHost))
            {
                // Allow a later-loaded mod or extra profile mount to publish. Report only if it remains absent.
                if (!_seen.TryGetValue(actor, out var seen))
                {
                    // Clearing at 32 entries bounds memory; any actor cleared here simply starts a
                    // new grace period.
                    if (_seen.Count >= 32) _seen.Clear();
                    _seen[actor] = seen = Time.unscaledTime;
                }
                if (Waiting(Time.unscaledTime, _joined, seen)) return;
                message = "startup settings could not be verified. Use the same patchandtweakpack version and startup configuration on the host and clients.";
            }
            else message = differences.Length == 0 ? "" : "startup patch settings differ: " + differences + ". Match the host's configuration and restart normally before your next session; loaded assemblies and repaired prefabs cannot be reconfigured safely in a lobby.";

            if (_reported.TryGetValue(actor, out var old) && old == message) return;
            if (_reported.Count >= 32) _reported.Clear();
            _reported[actor] = message;
            // Host and client messages are labelled differently because Compare words its
            // differences from each side's point of view.
            if (message.Length > 0) Log?.Invoke((currentHost ? "Current host: " : "Lobby player " + actor + ": ") + message);
        }
    }
}

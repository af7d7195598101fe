using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ValuablesPatchpack;

// A connection that stays quiet for a few seconds is dropped, so a host whose game stalls can
// lose the connection with nothing wrong on the network. This raises the disconnect timeout
// and the resend allowance to the chosen wait, and logs the last seconds before a timeout.
internal sealed class ConnectionGrace : MonoBehaviour
{
    private const int Kept = 12;
    private static BepInEx.Configuration.ConfigEntry<bool> _enabled;
    private static BepInEx.Configuration.ConfigEntry<int> _seconds;
    private static Action<string> _log;

    internal static void Apply(GameObject host, Action<string> log)
    {
        _log = log;
        _enabled = ModuleSettings.File.Bind("Connection", "Enabled", true,
            "Wait longer before giving up on a connection that has gone quiet. Each player sets their own, " +
            "and it matters most for the host. Applies straight away.");
        _seconds = ModuleSettings.File.Bind("Connection", "Seconds to wait", ConnectionGracePolicy.DefaultSeconds,
            new BepInEx.Configuration.ConfigDescription("How long a connection can stay quiet before it is dropped. Without this it's about 5 seconds. A connection that has really gone takes this long to notice. Each player sets their own.",
                new BepInEx.Configuration.AcceptableValueRange<int>(ConnectionGracePolicy.FewestSeconds, ConnectionGracePolicy.MostSeconds), []));
        host.AddComponent<ConnectionGrace>();
    }

    private readonly Queue<string> _record = new();
    private int _gameResends = -1;
    private int _gameTimeout = -1;
    private float _next;
    private float _worstFrame;
    private int _announced;

    private void Update()
    {
        // The slowest frame since the last sample, so a freeze between samples still shows.
        _worstFrame = Mathf.Max(_worstFrame, Time.unscaledDeltaTime);
        try
        {
            Report();
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            Tick();
        }
        catch (Exception error)
        {
            // Stops for this launch if the network library no longer matches.
            enabled = false;
            _log?.Invoke("Connection settings unavailable: " + error.GetBaseException().Message);
        }
    }

    // Once out of the room, logs the recorded seconds if the connection timed out, and then
    // forgets them either way.
    private void Report()
    {
        if (_record.Count == 0 || PhotonNetwork.InRoom) return;
        var cause = PhotonNetwork.NetworkingClient.DisconnectedCause;
        if (cause != DisconnectCause.ClientTimeout && cause != DisconnectCause.ServerTimeout)
        {
            _record.Clear();
            return;
        }
        _log?.Invoke("Connection lost at " + System.DateTime.Now.ToString("HH:mm:ss") + " (" + cause + "). Each second before it, oldest first: " + string.Join(" | ", _record) + ". A long frame means the game froze. Quiet time rising with short frames means the network stopped answering.");
        _record.Clear();
    }

    private void Tick()
    {
        var peer = PhotonNetwork.NetworkingClient?.LoadBalancingPeer;
        if (peer == null) return;
        Tune(peer);
        if (PhotonNetwork.InRoom) Remember(peer);
    }

    // The first values seen are taken as the game's own; while switched off, those are put back.
    private void Tune(LoadBalancingPeer peer)
    {
        if (_gameResends < 0)
        {
            _gameResends = peer.SentCountAllowance;
            _gameTimeout = peer.DisconnectTimeout;
        }
        var resends = _gameResends;
        var timeout = _gameTimeout;
        if (_enabled.Value)
        {
            resends = ConnectionGracePolicy.Resends(_seconds.Value);
            timeout = ConnectionGracePolicy.TimeoutMs(_seconds.Value);
        }
        if (peer.SentCountAllowance != resends) peer.SentCountAllowance = resends;
        if (peer.DisconnectTimeout != timeout) peer.DisconnectTimeout = timeout;
        if (_announced == timeout) return;
        _announced = timeout;
        _log?.Invoke(_enabled.Value ? "Connection: waiting up to " + (timeout / 1000) + " seconds on a quiet connection (" + resends + " resends)." : "Connection: using the game's own limits.");
    }

    // One line per second in a room: the slowest frame, the time since anything was received,
    // the queued and resent commands, and the ping.
    private void Remember(LoadBalancingPeer peer)
    {
        var quiet = peer.ConnectionTime - peer.TimestampOfLastSocketReceive;
        _record.Enqueue("frame " + Mathf.RoundToInt(_worstFrame * 1000f) + "ms quiet " + quiet + "ms out " + peer.QueuedOutgoingCommands + " in " + peer.QueuedIncomingCommands + " resent " + peer.ResentReliableCommands + " ping " + peer.RoundTripTime);
        while (_record.Count > Kept) _record.Dequeue();
        _worstFrame = 0;
    }
}

// The timeout and resend numbers for a chosen wait, without Photon.
internal static class ConnectionGracePolicy
{
    internal const int DefaultSeconds = 30;
    internal const int FewestSeconds = 5;
    internal const int MostSeconds = 30;

    // Resends sent before the wait between them starts doubling.
    internal const int QuickResends = 2;

    // The cap on the first wait.
    internal const int FirstWaitLimitMs = 400;

    // The cap on every later wait.
    internal const int LongestWaitMs = 800;

    internal static int Seconds(int seconds) => Math.Max(FewestSeconds, Math.Min(MostSeconds, seconds));
    internal static int TimeoutMs(int seconds) => Seconds(seconds) * 1000;

    // Enough resends to cover the timeout at the longest wait, plus a margin.
    internal static int Resends(int seconds) => (TimeoutMs(seconds) / LongestWaitMs) + 12;

    // How long a command goes unanswered before it is given up: the first wait is the round
    // trip plus four variances, capped; from the second resend on each wait doubles up to the
    // longest wait; it stops once the allowance or the timeout is passed.
    internal static int GiveUpMs(int rttMs, int varianceMs, int allowance, int timeoutMs)
    {
        var wait = Math.Min(rttMs + 4 * varianceMs, FirstWaitLimitMs);
        var total = 0;
        for (var attempt = 1; ; attempt++)
        {
            total += wait;
            if (attempt > allowance || total > timeoutMs) return total;
            if (attempt >= QuickResends) wait = Math.Min(wait * 2, LongestWaitMs);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using PatchAndTweakPack.Host;
using Photon.Pun;
using Xunit;

namespace PatchAndTweakPack.Tests;

/// <summary>Starts the host once per test process, in a fresh game folder with every stand-in mod installed.</summary>
public sealed class HostFixture : ILogListener
{
    private readonly List<string> _lines = new();

    public HostFixture()
    {
        Game = NewGame();
        Logger.Listeners.Add(this);
        GameHost.Start(Game);
    }

    public string Game { get; }

    /// <summary>Every log line written so far, BepInEx sources and Unity's log alike.</summary>
    public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }

    public static string NewGame() => Directory.CreateTempSubdirectory("ptp-game-").FullName;

    /// <summary>
    /// A multiplayer game until disposed: an online room with the local player as its master client. The host
    /// otherwise plays a single-player game, in an offline room, which this then opens again.
    /// </summary>
    public static IDisposable Multiplayer()
    {
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.CreateRoom("online room");
        return new Online();
    }

    private sealed class Online : IDisposable
    {
        public void Dispose()
        {
            PhotonNetwork.OfflineMode = true;
            PhotonNetwork.CreateRoom("offline room");
        }
    }

    public void LogEvent(object sender, LogEventArgs eventArgs) { lock (_lines) _lines.Add(eventArgs.ToString()); }

    public void Dispose() { }
}

[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }

/// <summary>Runs the built host in a child process, for scenarios that need other startup settings.</summary>
public static class HostProcess
{
    public static string Run(string game, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(typeof(GameHost).Assembly.Location);
        start.ArgumentList.Add(game);
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output + error.Result);
        return output + error.Result;
    }
}

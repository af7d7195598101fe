/*
 * Reaches the plug-in's static members by reflection, through the assembly of the mod loaded under
 * one GUID, and reads its ConfigFile from a static property. Set swaps a setting and returns a
 * scope whose Dispose writes the earlier value back, so nested scopes must end in reverse order.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace PatchAndTweakPack.Tests.Core;

/// <summary>The plug-in's internals and settings, as its Awake left them in the host.</summary>
internal static class Pack
{
    private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static object Mod(string guid) => Chainloader.PluginInfos[guid].Instance;

    /// <summary>
    /// Passing true makes a missing type throw rather than return null.
    /// </summary>
    public static Type Type(string name) => Mod("local.SillyValuablesFix.ItemNetworking").GetType().Assembly.GetType("ValuablesPatchpack." + name, true);

    public static object Call(string type, string method, params object[] args) => Type(type).GetMethod(method, Static).Invoke(null, args);

    public static object Get(string type, string property) => Type(type).GetProperty(property, Static).GetValue(null);

    public static ConfigFile Settings => (ConfigFile)Get("ModuleSettings", "File");

    /// <summary>Sets a pack setting until the returned scope ends.</summary>
    public static IDisposable Set<T>(string section, string key, T value)
    {
        // The cast throws if T is not the type the entry was bound with.
        var entry = (ConfigEntry<T>)Settings[new ConfigDefinition(section, key)];
        T old = entry.Value;
        entry.Value = value;
        // The closure keeps the value read before the write, so disposing twice restores it again.
        return new Scope(() => entry.Value = old);
    }

    /// <summary>Log lines written after <paramref name="from"/> lines.</summary>
    public static string[] Since(this HostFixture host, int from) => host.Lines.Skip(from).ToArray();

    private sealed class Scope(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}

// Stand-in for BepInEx's chain-loader (not the real loader): loads BepInEx/plugins, orders them by dependency and starts each on a GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using BepInEx.Preloader;
using Mono.Cecil;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
        private static readonly Dictionary<Type, PluginInfo> ByType = new();

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static List<BaseUnityPlugin> Plugins { get; } = new();

        internal static PluginInfo InfoFor(Type type) => ByType.TryGetValue(type, out var info) ? info : null;

        public static void Start()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= AssemblyPatcher.Resolve;
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyPatcher.Resolve;
            Logger.Sources.Add(new UnityLogSource());
            Logger.Listeners.Add(new DiskLogListener("LogOutput.log"));
            var found = new Dictionary<string, (string File, string TypeName, BepInPlugin Meta, BepInDependency[] Deps)>();
            foreach (string file in Directory.EnumerateFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                using var module = ModuleDefinition.ReadModule(file);
                foreach (TypeDefinition type in module.Types.Where(t => !t.IsAbstract && t.IsClass))
                {
                    var meta = type.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == typeof(BepInPlugin).FullName);
                    // Any class with a three-argument BepInPlugin attribute becomes a candidate
                    // here. BepInEx also skips plug-ins that its BepInProcess or
                    // BepInIncompatibility attributes exclude.
                    if (meta == null || meta.ConstructorArguments.Count != 3) continue;
                    var plugin = new BepInPlugin((string)meta.ConstructorArguments[0].Value, (string)meta.ConstructorArguments[1].Value, (string)meta.ConstructorArguments[2].Value);
                    var deps = type.CustomAttributes.Where(a => a.AttributeType.FullName == typeof(BepInDependency).FullName)
                        .Select(a => new BepInDependency((string)a.ConstructorArguments[0].Value, a.ConstructorArguments.Count > 1 ? (BepInDependency.DependencyFlags)(int)a.ConstructorArguments[1].Value : BepInDependency.DependencyFlags.HardDependency))
                        .ToArray();
                    // Of two plug-ins with one GUID only the higher version loads.
                    if (found.TryGetValue(plugin.GUID, out var other) && other.Meta.Version >= plugin.Version) { Log.LogWarning($"Skipping [{plugin.Name} {plugin.Version}]: a newer version is present"); continue; }
                    found[plugin.GUID] = (file, type.FullName, plugin, deps);
                }
            }
            Log.LogInfo($"{found.Count} plugins to load");
            var order = new List<string>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (order.Contains(guid) || !visiting.Add(guid)) return;
                foreach (var dep in found[guid].Deps.Where(d => found.ContainsKey(d.DependencyGUID))) Visit(dep.DependencyGUID);
                order.Add(guid);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);
            foreach (string guid in order)
            {
                var (file, typeName, meta, deps) = found[guid];
                var missing = deps.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).ToList();
                if (missing.Count > 0) { Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing.Select(d => d.DependencyGUID))}"); continue; }
                try
                {
                    Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    Assembly assembly = AssemblyPatcher.Loaded.TryGetValue(Path.GetFileNameWithoutExtension(file), out var loaded) ? loaded : Assembly.LoadFrom(file);
                    Type type = assembly.GetType(typeName, true);
                    var info = new PluginInfo { Metadata = meta, Location = file, Type = type, Dependencies = deps };
                    ByType[type] = info;
                    PluginInfos[guid] = info;
                    // Each plug-in gets its own new GameObject that is never marked
                    // DontDestroyOnLoad, so it goes away with the next scene load. BepInEx instead
                    // adds every plug-in to one manager object that persists across scenes.
                    info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
                    Plugins.Add(info.Instance);
                }
                catch (Exception ex) { Log.LogError($"Error loading [{meta.Name}]: {ex}"); }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}

// Stand-in for BepInEx's preloader (not the real loader): runs the patchers in BepInEx/patchers over the game's Managed assemblies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;

namespace BepInEx.Preloader
{
    public static class AssemblyPatcher
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("Preloader");
        internal static readonly Dictionary<string, Assembly> Loaded = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Finds each public static patcher type (TargetDLLs and Patch(AssemblyDefinition)), calls Initialize on all,
        /// then Patch for every target read with Cecil from the Managed folder, then Finish, and loads what was patched.
        /// </summary>
        public static void Run()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            var patchers = new List<Type>();
            foreach (string file in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes().Where(t => t.IsAbstract && t.IsSealed))
                {
                    // Only Patch(AssemblyDefinition) is found here. BepInEx also accepts Patch(ref
                    // AssemblyDefinition), which lets a patcher replace the assembly it was given.
                    if (type.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static)?.PropertyType == typeof(IEnumerable<string>)
                        && type.GetMethod("Patch", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(AssemblyDefinition) }, null) != null)
                        patchers.Add(type);
                }
            }
            Log.LogInfo($"{patchers.Count} patcher plugin(s) loaded");
            foreach (Type patcher in patchers) Invoke(patcher, "Initialize");
            var patched = new Dictionary<string, AssemblyDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (Type patcher in patchers)
            {
                var targets = (IEnumerable<string>)patcher.GetProperty("TargetDLLs").GetValue(null);
                foreach (string target in targets.ToList())
                {
                    string path = Path.Combine(Paths.ManagedPath, target);
                    if (!File.Exists(path)) continue;
                    if (!patched.TryGetValue(target, out var assembly))
                        patched[target] = assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)));
                    try { patcher.GetMethod("Patch", new[] { typeof(AssemblyDefinition) }).Invoke(null, new object[] { assembly }); }
                    catch (TargetInvocationException ex) { Log.LogError($"Failed to run [{patcher.FullName}] when patching [{target}]: {ex.InnerException}"); }
                }
            }
            foreach (Type patcher in patchers) Invoke(patcher, "Finish");
            foreach (var pair in patched)
            {
                var bytes = new MemoryStream();
                pair.Value.Write(bytes);
                Loaded[pair.Value.Name.Name] = Assembly.Load(bytes.ToArray());
                Log.LogInfo($"Loaded patched assembly {pair.Key}");
            }
        }

        private static void Invoke(Type patcher, string name)
        {
            try { patcher.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null); }
            catch (TargetInvocationException ex) { Log.LogError($"Failed to run {name} of {patcher.FullName}: {ex.InnerException}"); }
        }

        /// <summary>Hands out patched assemblies first, then game assemblies from Managed and plug-in assemblies.</summary>
        internal static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            if (Loaded.TryGetValue(name, out var loaded)) return loaded;
            loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            foreach (string folder in new[] { Paths.ManagedPath, Paths.PluginPath, Paths.PatcherPluginPath, Path.Combine(Paths.BepInExRootPath, "core") })
            {
                string path = Directory.Exists(folder) ? Directory.EnumerateFiles(folder, name + ".dll", SearchOption.AllDirectories).FirstOrDefault() : null;
                if (path != null) return Loaded[name] = Assembly.LoadFrom(path);
            }
            return null;
        }
    }
}

// Stand-in for BepInEx's Paths (not the real loader): the folders of one game install, set by the host.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ManagedPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }

        /// <summary>Points every path at a game folder laid out as <c>&lt;game&gt;/&lt;Name&gt;_Data/Managed</c> and <c>&lt;game&gt;/BepInEx</c>.</summary>
        public static void SetGameRoot(string game, string managedPath)
        {
            GameRootPath = Path.GetFullPath(game);
            ManagedPath = Path.GetFullPath(managedPath);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            foreach (string folder in new[] { ConfigPath, PluginPath, PatcherPluginPath }) Directory.CreateDirectory(folder);
        }
    }
}

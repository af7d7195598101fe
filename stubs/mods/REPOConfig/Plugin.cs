// Stand-in for the REPOConfig mod (not the real mod): an in-game settings page. Its menu lists each loaded plug-in's
// own Config entries grouped by section, so settings kept in another ConfigFile (as this pack's are) do not show.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace REPOConfig
{
    [BepInPlugin("nickklmao.repoconfig", "REPOConfig", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public static class ConfigMenu
    {
        /// <summary>Each loaded plug-in's own settings, by plug-in name.</summary>
        public static Dictionary<string, ConfigEntryBase[]> GetModConfigEntries()
        {
            var entries = new Dictionary<string, ConfigEntryBase[]>();
            foreach (var info in Chainloader.PluginInfos.Values)
                if (info.Instance != null) entries[info.Metadata.Name] = info.Instance.Config.Values.ToArray();
            return entries;
        }

        /// <summary>A section or key as shown: "RadiusMeters" becomes "Radius Meters".</summary>
        public static string FixNaming(string input)
        {
            var text = new StringBuilder();
            for (int i = 0; i < input.Length; i++)
            {
                if (i > 0 && char.IsUpper(input[i]) && char.IsLower(input[i - 1])) text.Append(' ');
                text.Append(input[i]);
            }
            return text.ToString();
        }

        /// <summary>The page of one mod: a header per section, then its settings.</summary>
        public static List<string> CreateModEntries(string modName, ConfigEntryBase[] configEntries)
        {
            var lines = new List<string>();
            foreach (var section in configEntries.GroupBy(entry => entry.Definition.Section))
            {
                lines.Add("[" + FixNaming(section.Key) + "]");
                lines.AddRange(section.Select(entry => FixNaming(entry.Definition.Key)));
            }
            return lines;
        }
    }
}

/*
 * Maps an asset bundle path to an owner string for one of four known content packages, testing
 * each only while its module setting is on. A path matches a package when its full path equals the
 * expected `.repobundle` file inside that package's folder under the BepInEx plugin directory,
 * that file exists, and the folder's `manifest.json` contains a `"name"` entry equal to the
 * package name. Packages are tried in a fixed order and the first match wins. IO, access and
 * argument errors while resolving paths or reading files give null instead of throwing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;

namespace ValuablesPatchpack
{
    internal static class KnownAssetModules
    {
        internal const string ValorantOwner = "asset:Neofeng:valorant_weapons_mod";
        internal const string DandyOwner = "asset:SushiWolf:Dandys_World_Items";
        internal const string MelanieOwner = "asset:MelanieMelicious:Melanie_REPO_Levels_MelanieMelicious";
        internal const string WardrobeOwner = "asset:Sangrento:SillyWardrobe";

        internal static string Resolve(string bundlePath)
        {
            if (string.IsNullOrEmpty(bundlePath)) return null;
            try
            {
                if (ModuleSettings.ValorantEnabled && Package(bundlePath, "Neofeng-valorant_weapons_mod", "valorant_weapons_mod")) return ValorantOwner;
                if (ModuleSettings.DandyEnabled && Package(bundlePath, "SushiWolf-Dandys_World_Items", "Dandys_World_Items")) return DandyOwner;
                if (ModuleSettings.MelanieEnabled && Package(bundlePath, "MelanieMelicious-Melanie_REPO_Levels_MelanieMelicious", "Melanie_REPO_Levels_MelanieMelicious", "melanierepointeriors")) return MelanieOwner;
                if (ModuleSettings.WardrobeEnabled && Package(bundlePath, "Sangrento-SillyWardrobe", "SillyWardrobe", "SillyValuables2")) return WardrobeOwner;
                return null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }
        }

        private static bool Package(string path, string directory, string name, string bundleName = null)
        {
            var plugins = Path.Combine(Paths.PluginPath, directory);
            // When given, bundleName sets the file name while name is still what the manifest must
            // contain; for example the Melanie package expects `melanierepointeriors.repobundle`
            // but a manifest name of `Melanie_REPO_Levels_MelanieMelicious`.
            var bundle = Path.GetFullPath(Path.Combine(plugins, (bundleName ?? name) + ".repobundle"));
            // Paths are compared case-insensitively after full normalisation, so relative or
            // differently cased paths to the same bundle still match.
            if (!string.Equals(Path.GetFullPath(path), bundle, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(bundle)) return false;
            var manifest = Path.Combine(plugins, "manifest.json");
            // A text search, not a JSON parse: the escaped name must appear as a `"name"` value
            // anywhere in the file, with any whitespace around the colon.
            return File.Exists(manifest) && Regex.IsMatch(File.ReadAllText(manifest), "\"name\"\\s*:\\s*\"" + Regex.Escape(name) + "\"", RegexOptions.CultureInvariant);
        }
    }
}

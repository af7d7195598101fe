/*
 * Maps an asset bundle path to an owner ID for a fixed set of plugin packages. Resolve tries each
 * package whose module is enabled in ModuleSettings and returns that package's constant on the
 * first match. IsWardrobe tests one package and ignores its setting. Package accepts a path only
 * if it is exactly the expected .repobundle file in the package's plugin folder, that file exists,
 * and the folder's manifest.json declares the expected name. Invalid paths or file-system errors
 * give null or false.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace ValuablesPatchpack;

internal static class KnownAssetModules
{
    /// <summary>
    /// Owner IDs compared by value with ItemVisualSource.Owner and with
    /// RegisteredPrefabRepair.OwnerFor results in other files.
    /// </summary>
    internal const string ValorantOwner = "asset:Neofeng:valorant_weapons_mod";
    internal const string DandyOwner = "asset:SushiWolf:Dandys_World_Items";
    internal const string MelanieOwner = "asset:MelanieMelicious:Melanie_REPO_Levels_MelanieMelicious";
    internal const string StanleyOwner = "asset:John_Epic_Team:The_Stanley_Parable_Ultra_Deluxe_Level";
    internal const string WardrobeOwner = "asset:Sangrento:SillyWardrobe";
    internal const string GangOwner = "asset:Pikmin_Link:Gang";
    internal const string PatisewOwner = "asset:patisew:patisewstuff";
    internal const string AllValuablesOwner = "asset:yeah_ig:AllTheValuables";
    internal const string HorrorOwner = "asset:LeviMods:Horror_Valuables";
    internal const string PokemonOwner = "asset:Foop:PokemonValuables";
    internal const string TaylorsOwner = "asset:legotaylor:TaylorsValuables";

    /// <summary>
    /// Each package has its own folder, so at most one branch can match a given path; the order
    /// only affects which settings are read first.
    /// </summary>
    internal static string? Resolve(string? bundlePath)
    {
        if (string.IsNullOrEmpty(bundlePath)) return null;
        try
        {
            if (ModuleSettings.ValorantEnabled && Package(bundlePath!, "Neofeng-valorant_weapons_mod", "valorant_weapons_mod")) return ValorantOwner;
            if (ModuleSettings.DandyEnabled && Package(bundlePath!, "SushiWolf-Dandys_World_Items", "Dandys_World_Items")) return DandyOwner;
            // When a third argument is given it is the bundle's file name, which here differs from
            // the manifest name.
            if (ModuleSettings.MelanieEnabled && Package(bundlePath!, "MelanieMelicious-Melanie_REPO_Levels_MelanieMelicious", "Melanie_REPO_Levels_MelanieMelicious", "melanierepointeriors")) return MelanieOwner;
            if (ModuleSettings.StanleyEnabled && Package(bundlePath!, "John_Epic_Team-The_Stanley_Parable_Ultra_Deluxe_Level", "The_Stanley_Parable_Ultra_Deluxe_Level")) return StanleyOwner;
            if (ModuleSettings.WardrobeEnabled && Package(bundlePath!, "Sangrento-SillyWardrobe", "SillyWardrobe", "SillyValuables2")) return WardrobeOwner;
            if (ModuleSettings.GangEnabled && Package(bundlePath!, "Pikmin_Link-Gang", "Gang")) return GangOwner;
            if (ModuleSettings.PatisewEnabled && Package(bundlePath!, "patisew-patisewstuff", "patisewstuff")) return PatisewOwner;
            if (ModuleSettings.AllValuablesEnabled && Package(bundlePath!, "yeah_ig-AllTheValuables", "AllTheValuables")) return AllValuablesOwner;
            if (ModuleSettings.HorrorEnabled && Package(bundlePath!, "LeviMods-Horror_Valuables", "Horror_Valuables")) return HorrorOwner;
            if (ModuleSettings.PokemonEnabled && Package(bundlePath!, "Foop-PokemonValuables", "PokemonValuables")) return PokemonOwner;
            if (ModuleSettings.TaylorsEnabled && Package(bundlePath!, "legotaylor-TaylorsValuables", "TaylorsValuables")) return TaylorsOwner;
            return null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
    }

    internal static bool IsWardrobe(string? bundlePath)
    {
        if (string.IsNullOrEmpty(bundlePath)) return false;
        // Unlike Resolve, this check ignores WardrobeEnabled.
        try { return Package(bundlePath!, "Sangrento-SillyWardrobe", "SillyWardrobe", "SillyValuables2"); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Example: Package(p, "A-B", "B") expects PluginPath/A-B/B.repobundle. Both paths are
    /// normalised with GetFullPath and compared ignoring case, so a relative or differently cased p
    /// still matches.
    /// </summary>
    private static bool Package(string bundlePath, string directory, string name, string? bundleName = null)
    {
        var pluginDirectory = Path.Combine(Paths.PluginPath, directory);
        var canonical = Path.GetFullPath(Path.Combine(pluginDirectory, (bundleName ?? name) + ".repobundle"));
        if (!string.Equals(Path.GetFullPath(bundlePath), canonical, StringComparison.OrdinalIgnoreCase) || !File.Exists(canonical)) return false;

        var manifest = Path.Combine(pluginDirectory, "manifest.json");
        // The name is escaped and whitespace around the colon is allowed. The pattern matches
        // anywhere in the file, not only a top-level "name" key.
        return File.Exists(manifest) && Regex.IsMatch(File.ReadAllText(manifest), "\"name\"\\s*:\\s*\"" + Regex.Escape(name) + "\"", RegexOptions.CultureInvariant);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace ValuablesPatchpack;

// Display text for the shop item settings in the in-game menu. Only labels are made here: the
// sections and keys in the cfg file stay as they are.
internal static class MenuLabelPolicy
{
    /// <summary>
    /// One shop item as ShopItemToggles lists it. Key lives in Section; the item's other settings
    /// live in SettingsSection, or in Section when that is null. Basic marks health packs and
    /// upgrades.
    /// </summary>
    internal sealed class Row
    {
        internal string Section, Key, SettingsSection, Source, Author, ItemName, AssetName;
        internal bool Basic;
    }

    /// <summary>
    /// One menu group per item. Token is the made-up section the menu groups the item under and
    /// the name Relabel turns into Label, so it is unique and never a real section or key.
    /// </summary>
    internal sealed class Group
    {
        internal string Token, Label;
        internal Row Item;
    }

    /// <summary>
    /// Key suffixes bound by ItemTuning, in menu order; each shows as its own text. The hidden
    /// hold distance is left out. Audio and hold position come first because basic items skip
    /// them.
    /// </summary>
    private static readonly string[] Settings =
    {
        "Volume reduction percent", "Hold position X right metres", "Hold position Y forward metres",
        "Hold position Z up metres", "Damage multiplier", "Battery use multiplier", "Base price multiplier",
        "Projectile from Muzzle Fix"
    };
    private const int Handling = 4;

    /// <summary>
    /// Sorted by the name shown, then source and key, so the order is the same on every open.
    /// Tokens number the groups in that order.
    /// </summary>
    internal static IEnumerable<Group> Alphabetical(List<Row> rows)
    {
        var ordered = rows.Where(row => row != null && row.Section != null && row.Key != null)
            .OrderBy(Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Source, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Key, StringComparer.Ordinal).ToList();
        // A label shared by several items also names each one's asset.
        var shared = ordered.GroupBy(Label, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1)
            .Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < ordered.Count; index++)
        {
            var row = ordered[index];
            var label = Label(row);
            yield return new Group
            {
                Token = "Shop item " + (index + 1).ToString("D4"),
                Label = shared.Contains(label) ? label + " - " + row.AssetName : label,
                Item = row
            };
        }
    }

    /// <summary>
    /// The availability switch first, then the item's other settings with short names. Basic
    /// items get no audio or hold position rows: health packs and upgrades are used, not held.
    /// Keys the item does not have are skipped by the caller.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, string>> CompactSettings(Row item)
    {
        yield return new KeyValuePair<string, string>(item.Key, "In shop stock");
        for (var index = item.Basic ? Handling : 0; index < Settings.Length; index++)
            yield return new KeyValuePair<string, string>(item.Key + " - " + Settings[index], Settings[index]);
    }

    /// <summary>
    /// Labels for the original layout, where the items stay in their source sections: sections
    /// lose their id suffix, and each setting is named after its item.
    /// </summary>
    internal static Dictionary<string, string> Build(List<Row> rows)
    {
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var group in Alphabetical(rows))
        {
            var row = group.Item;
            labels[row.Section] = Section(row.Section);
            if (row.SettingsSection != null) labels[row.SettingsSection] = Section(row.SettingsSection);
            foreach (var setting in CompactSettings(row))
                labels[setting.Key] = setting.Key == row.Key ? group.Label : group.Label + " - " + setting.Value;
        }
        return labels;
    }

    /// <summary>
    /// A Unity asset name as display text: "(Clone)" endings dropped, underscores and repeated
    /// spaces made single spaces. Null when nothing is left.
    /// </summary>
    internal static string Clean(string assetName)
    {
        if (string.IsNullOrWhiteSpace(assetName)) return null;
        var text = assetName.Trim();
        while (text.EndsWith("(Clone)", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 7).TrimEnd();
        var words = text.Replace('_', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? null : string.Join(" ", words);
    }

    private static string Name(Row row) =>
        !string.IsNullOrWhiteSpace(row.ItemName) ? row.ItemName.Trim() : Clean(row.AssetName) ?? "Unnamed";

    /// <summary>
    /// The game name with its source, and the author when the source does not already name one:
    /// "Riff Ripper (SillyValuables by Sangrento)".
    /// </summary>
    private static string Label(Row row)
    {
        var source = string.IsNullOrWhiteSpace(row.Source) ? "Unattributed mod items" : row.Source;
        if (!string.IsNullOrWhiteSpace(row.Author) && source.IndexOf(row.Author, StringComparison.OrdinalIgnoreCase) < 0)
            source += " by " + row.Author;
        return Name(row) + " (" + source + ")";
    }

    /// <summary>
    /// "Shop items - Vanilla (0123456789abcdef)" shows as "Shop items - Vanilla".
    /// </summary>
    private static string Section(string section)
    {
        var open = section.LastIndexOf(" (", StringComparison.Ordinal);
        return open > 0 && section.EndsWith(")", StringComparison.Ordinal) && section.Length - open == 19 ? section.Substring(0, open) : section;
    }
}

/*
 * Builds config-safe setting names for shop items: Safe cleans a display name, Id adds a short
 * hash, and Key and Section join the two.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ValuablesPatchpack;

internal static class ShopItemPolicy
{
    internal const string SectionPrefix = "Shop items - ";

    /// <summary>
    /// Replaces control characters and = [ ] " ' \ with underscores, trims, and cuts the result to
    /// 100 characters. An empty result becomes "Unnamed".
    /// </summary>
    internal static string Safe(string text)
    {
        var builder = new StringBuilder();
        var source = text ?? "";
        for (var index = 0; index < source.Length; index++)
        {
            var character = source[index];
            builder.Append(char.IsControl(character) || "=[]\"'\\".IndexOf(character) >= 0 ? '_' : character);
        }

        var cleaned = builder.ToString().Trim();
        return cleaned.Length == 0 ? "Unnamed" : cleaned.Substring(0, Math.Min(cleaned.Length, 100));
    }

    /// <summary>
    /// Lowercase hex of the first 8 bytes of the UTF-8 SHA-256, giving 16 characters. Null hashes
    /// the same as an empty string.
    /// </summary>
    internal static string Id(string text)
    {
        using (var sha = SHA256.Create())
        {
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
            return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
        }
    }

    internal static string Key(string assetName)
    {
        return Safe(assetName) + " (" + Id(assetName) + ")";
    }

    internal static string Section(string sourceId, string sourceName)
    {
        return SectionPrefix + Safe(sourceName) + " (" + Id(sourceId) + ")";
    }
}

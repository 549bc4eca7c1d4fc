/*
 * Matches items against a typed search pattern by their localized name. The pattern matches when
 * the name contains it, ignoring case, and each '*' stands for any run of characters.
 */
using System.Text.RegularExpressions;

namespace SonicChestFilters;

internal static class ItemMatch
{
    /// <summary>A blank pattern matches every item; localizedName is filled either way.</summary>
    internal static bool ItemMatchesPattern(ItemDrop.ItemData item, string pattern, out string localizedName)
    {
        localizedName = item?.m_shared == null ? string.Empty : GetLocalizedName(item.m_shared.m_name);
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return true;
        }

        string[] parts = pattern.Split('*');
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i] = Regex.Escape(parts[i]);
        }

        return Regex.IsMatch(localizedName, string.Join(".*", parts), RegexOptions.IgnoreCase);
    }

    /// <summary>Without the game's localization the token itself is used.</summary>
    internal static string GetLocalizedName(string token)
    {
        return Localization.instance == null ? token ?? string.Empty : Localization.instance.Localize(token);
    }
}

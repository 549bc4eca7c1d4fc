/*
 * Holds chest and player sort settings, turns them into sort profiles, and orders items by a
 * profile. Initialize must run first and binds every setting to the config file. Before that,
 * readers fall back to built-in defaults and setters do nothing. Chest profiles come from the
 * per-chest store and otherwise from the chest config section, and every chest edit writes a full
 * profile back to the store. Player settings live only in config. Compare applies the profile's
 * chosen fields and then a fixed chain of tie-breaks.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace SonicChestFilters;

internal static class SortOptions
{
    /// <summary>
    /// The menu's option list: its order is the option index used by the setters and
    /// GetFieldOptionIndex. A stored field missing from this list counts as unselectable, and
    /// ReadField replaces it with a fallback; SortField.Value has a label in FieldLabel but is not
    /// in this list.
    /// </summary>
    private static readonly SortField[] SelectableFields =
    {
        SortField.Category,
        SortField.Name,
        SortField.Subtype,
        SortField.Quality,
        SortField.Weight,
        SortField.StackSize,
        SortField.MaxStackSize,
        SortField.FoodHealth,
        SortField.FoodStamina,
        SortField.FoodEitr,
        SortField.FoodDuration,
        SortField.FoodRegeneration,
        SortField.Armor,
        SortField.FoodFirst,
        SortField.FoodFocus,
        SortField.None
    };

    /// <summary>
    /// Chest defaults, used by every chest without a saved profile. They hold SortField values cast
    /// to int, not option indices.
    /// </summary>
    private static ConfigEntry<int> _chestPrimary;
    private static ConfigEntry<int> _chestSecondary;
    private static ConfigEntry<int> _chestTertiary;
    private static ConfigEntry<bool> _chestDescending;
    private static ConfigEntry<bool> _legacyChestMergeStacks;

    /// <summary>
    /// Global merge switch; it overrides the MergeStacks of every profile this class returns.
    /// </summary>
    private static ConfigEntry<bool> _mergeStacks;

    private static ConfigEntry<int> _playerPrimary;
    private static ConfigEntry<int> _playerSecondary;
    private static ConfigEntry<int> _playerTertiary;
    private static ConfigEntry<bool> _playerDescending;

    /// <summary>
    /// The legacy chest key is bound first so its saved value becomes the default of the new
    /// Sorting key. The legacy entry is then removed and the file saved, so only the new key is
    /// kept from then on.
    /// </summary>
    internal static void Initialize(ConfigFile config)
    {
        _chestPrimary = config.Bind("Chest Sorting", "Primary", (int)SortField.Category, "Primary chest sort field.");
        _chestSecondary = config.Bind("Chest Sorting", "Secondary", (int)SortField.Name, "Secondary chest sort field.");
        _chestTertiary = config.Bind("Chest Sorting", "Tertiary", (int)SortField.None, "Optional third chest sort field.");
        _chestDescending = config.Bind("Chest Sorting", "Descending", false, "Sort chest items in descending order.");
        _legacyChestMergeStacks = config.Bind("Chest Sorting", "MergeStacks", true, "Legacy setting; use Sorting.MergeStacks instead.");

        _mergeStacks = config.Bind("Sorting", "MergeStacks", _legacyChestMergeStacks.Value, "Merge compatible stacks when sorting player inventory or chests.");
        config.Remove(new ConfigDefinition("Chest Sorting", "MergeStacks"));

        config.Save();

        _playerPrimary = config.Bind("Player Sorting", "Primary", (int)SortField.Category, "Primary player inventory sort field.");
        _playerSecondary = config.Bind("Player Sorting", "Secondary", (int)SortField.Name, "Secondary player inventory sort field.");
        _playerTertiary = config.Bind("Player Sorting", "Tertiary", (int)SortField.None, "Optional third player sort field.");
        _playerDescending = config.Bind("Player Sorting", "Descending", false, "Sort player items in descending order.");
    }

    /// <summary>
    /// Returns the chest's saved profile or, if none is stored, the config default. MergeStacks is
    /// always replaced with the global setting, whatever was saved.
    /// </summary>
    internal static SortProfile GetChestProfile(Container chest)
    {
        string id = ChestSortProfileStore.GetChestId(chest, false);

        SortProfile profile = ChestSortProfileStore.TryGet(id, out SortProfile existing)
            ? existing
            : GetDefaultChestProfile();

        profile.MergeStacks = MergeStacksEnabled;

        return profile;
    }

    /// <summary>
    /// Builds the profile from the chest config section. A missing or unselectable value falls back
    /// to Category, Name and None, and ascending order is used if the entry is unbound.
    /// </summary>
    private static SortProfile GetDefaultChestProfile()
    {
        return new SortProfile
        {
            Primary = ReadField(_chestPrimary, SortField.Category),
            Secondary = ReadField(_chestSecondary, SortField.Name),
            Tertiary = ReadField(_chestTertiary, SortField.None),
            Descending = _chestDescending != null && _chestDescending.Value,
            MergeStacks = MergeStacksEnabled
        };
    }

    /// <summary>
    /// Built the same way as the chest default, but from the player section; player settings have
    /// no per-chest override.
    /// </summary>
    internal static SortProfile GetPlayerProfile()
    {
        return new SortProfile
        {
            Primary = ReadField(_playerPrimary, SortField.Category),
            Secondary = ReadField(_playerSecondary, SortField.Name),
            Tertiary = ReadField(_playerTertiary, SortField.None),
            Descending = _playerDescending != null && _playerDescending.Value,
            MergeStacks = MergeStacksEnabled
        };
    }

    /// <summary>
    /// Reads the effective profile, flips its direction and saves it. A chest still on the defaults
    /// thus gets its own stored profile.
    /// </summary>
    internal static void ToggleChestDescending(Container chest)
    {
        SortProfile profile = GetChestProfile(chest);

        profile.Descending = !profile.Descending;

        SaveChestProfile(chest, profile);
    }

    /// <summary>
    /// Reads true before Initialize has bound the entry.
    /// </summary>
    internal static bool MergeStacksEnabled =>
        _mergeStacks == null || _mergeStacks.Value;

    /// <summary>
    /// Ignored until Initialize has run.
    /// </summary>
    internal static void SetMergeStacksEnabled(bool value)
    {
        if (_mergeStacks != null)
        {
            _mergeStacks.Value = value;
        }
    }

    /// <summary>
    /// Does nothing before Initialize has run.
    /// </summary>
    internal static void TogglePlayerDescending()
    {
        Toggle(_playerDescending);
    }

    /// <summary>
    /// Labels are in SelectableFields order, so a list position is also a valid option index for
    /// the setters.
    /// </summary>
    internal static List<string> GetFieldLabels()
    {
        List<string> labels = new(SelectableFields.Length);

        for (int i = 0; i < SelectableFields.Length; i++)
        {
            labels.Add(FieldLabel(SelectableFields[i]));
        }

        return labels;
    }

    /// <summary>
    /// Fields not in the list map to Name's position. For example, SortField.Value gives -1 from
    /// IndexOf and so returns 1.
    /// </summary>
    internal static int GetFieldOptionIndex(SortField field)
    {
        int index = System.Array.IndexOf(SelectableFields, field);

        return index < 0 ? System.Array.IndexOf(SelectableFields, SortField.Name) : index;
    }

    internal static bool IsSelectableField(SortField field)
    {
        return System.Array.IndexOf(SelectableFields, field) >= 0;
    }

    /// <summary>
    /// The last argument picks the slot in SetChestField: 0 primary, 1 secondary, 2 tertiary.
    /// </summary>
    internal static void SetChestPrimary(Container chest, int value)
    {
        SetChestField(chest, value, 0);
    }

    internal static void SetChestSecondary(Container chest, int value)
    {
        SetChestField(chest, value, 1);
    }

    internal static void SetChestTertiary(Container chest, int value)
    {
        SetChestField(chest, value, 2);
    }

    /// <summary>
    /// The value is an option index. SetFieldFromOption turns it into the enum value before storing
    /// it.
    /// </summary>
    internal static void SetPlayerPrimary(int value)
    {
        SetFieldFromOption(_playerPrimary, value);
    }

    internal static void SetPlayerSecondary(int value)
    {
        SetFieldFromOption(_playerSecondary, value);
    }

    internal static void SetPlayerTertiary(int value)
    {
        SetFieldFromOption(_playerTertiary, value);
    }

    /// <summary>
    /// Deletes the stored profile, so GetChestProfile falls back to the config defaults again.
    /// </summary>
    internal static void ResetChest(Container chest)
    {
        ChestSortProfileStore.Remove(ChestSortProfileStore.GetChestId(chest, false));
    }

    /// <summary>
    /// Out-of-range indices are ignored. Any target other than 0 or 1 writes the tertiary slot. The
    /// other two slots keep their current effective values.
    /// </summary>
    private static void SetChestField(Container chest, int optionIndex, int target)
    {
        if (optionIndex < 0 || optionIndex >= SelectableFields.Length)
        {
            return;
        }

        SortProfile profile = GetChestProfile(chest);
        SortField field = SelectableFields[optionIndex];

        if (target == 0)
        {
            profile.Primary = field;
        }
        else if (target == 1)
        {
            profile.Secondary = field;
        }
        else
        {
            profile.Tertiary = field;
        }

        SaveChestProfile(chest, profile);
    }

    /// <summary>
    /// Asks for the chest id with true, unlike the reads. It also hands the store the current
    /// default profile together with the new one.
    /// </summary>
    private static void SaveChestProfile(Container chest, SortProfile profile)
    {
        string id = ChestSortProfileStore.GetChestId(chest, true);

        ChestSortProfileStore.Set(id, profile, GetDefaultChestProfile());
    }

    /// <summary>
    /// Restores Category, Name, None and ascending. SetField skips entries that are still unbound.
    /// </summary>
    internal static void ResetPlayer()
    {
        SetField(_playerPrimary, SortField.Category);
        SetField(_playerSecondary, SortField.Name);
        SetField(_playerTertiary, SortField.None);
        if (_playerDescending != null)
        {
            _playerDescending.Value = false;
        }
    }

    /// <summary>
    /// Unknown enum values are labelled "Category".
    /// </summary>
    internal static string FieldLabel(SortField field)
    {
        switch (field)
        {
            case SortField.Category:
                return "Category";
            case SortField.Name:
                return "Name";
            case SortField.Subtype:
                return "Subtype / skill";
            case SortField.Quality:
                return "Quality";
            case SortField.Weight:
                return "Unit weight";
            case SortField.Value:
                return "Value";
            case SortField.StackSize:
                return "Stack count";
            case SortField.MaxStackSize:
                return "Max stack";
            case SortField.FoodHealth:
                return "Food health";
            case SortField.FoodStamina:
                return "Food stamina";
            case SortField.FoodEitr:
                return "Food eitr";
            case SortField.FoodDuration:
                return "Food duration";
            case SortField.FoodRegeneration:
                return "Food regen";
            case SortField.Armor:
                return "Armor";
            case SortField.FoodFirst:
                return "Food first";
            case SortField.FoodFocus:
                return "Food focus";
            case SortField.None:
                return "None";
            default:
                return "Category";
        }
    }

    /// <summary>
    /// For example, Category, Name, None and ascending gives "Category &gt; Name (ascending)". The
    /// tertiary part is left out when it is None.
    /// </summary>
    internal static string Describe(SortProfile profile)
    {
        return FieldLabel(profile.Primary) + " > " + FieldLabel(profile.Secondary) + (profile.Tertiary == SortField.None ? string.Empty : " > " + FieldLabel(profile.Tertiary)) + (profile.Descending ? " (descending)" : " (ascending)");
    }

    /// <summary>
    /// Descending reverses only the user's chosen fields. Every later tie-break keeps a fixed
    /// direction. Fields equal to an earlier slot are skipped, and the grid position comes last, so
    /// items in different slots end up in a set order.
    /// </summary>
    internal static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b, SortProfile profile)
    {
        int cmp = CompareField(a, b, profile.Primary);
        if (profile.Primary != SortField.None && cmp != 0)
        {
            return profile.Descending ? -cmp : cmp;
        }

        if (profile.Secondary != profile.Primary)
        {
            cmp = CompareField(a, b, profile.Secondary);
            if (cmp != 0)
            {
                return profile.Descending ? -cmp : cmp;
            }
        }

        if (profile.Tertiary != SortField.None && profile.Tertiary != profile.Primary && profile.Tertiary != profile.Secondary)
        {
            cmp = CompareField(a, b, profile.Tertiary);
            if (cmp != 0)
            {
                return profile.Descending ? -cmp : cmp;
            }
        }

        // If no chosen field tells the items apart, they fall back to category and localized name.
        if (cmp == 0)
        {
            cmp = CompareField(a, b, SortField.Category);
        }

        if (cmp == 0)
        {
            cmp = CompareField(a, b, SortField.Name);
        }

        // Higher quality comes first here, since b is compared to a.
        if (cmp == 0 && a.m_shared != null && b.m_shared != null)
        {
            cmp = b.m_quality.CompareTo(a.m_quality);
        }

        if (cmp == 0 && a.m_shared != null && b.m_shared != null)
        {
            // Compares the raw name token, not the localized text, to separate items whose
            // localized names match.
            cmp = string.Compare(a.m_shared.m_name, b.m_shared.m_name, System.StringComparison.OrdinalIgnoreCase);
        }

        if (cmp == 0)
        {
            cmp = a.m_variant.CompareTo(b.m_variant);
        }

        if (cmp == 0)
        {
            cmp = a.m_worldLevel.CompareTo(b.m_worldLevel);
        }

        if (cmp == 0)
        {
            // Row first, then column, so equal items keep their reading order in the grid.
            int y = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
            cmp = y != 0 ? y : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
        }

        return cmp;
    }

    /// <summary>
    /// A null item or a null shared data sorts before a non-null one, and two nulls are equal.
    /// Every case compares ascending, and Compare applies the direction.
    /// </summary>
    private static int CompareField(ItemDrop.ItemData a, ItemDrop.ItemData b, SortField field)
    {
        if (a == null || b == null)
        {
            return a == b ? 0 : a == null ? -1 : 1;
        }

        if (a.m_shared == null || b.m_shared == null)
        {
            return a.m_shared == b.m_shared ? 0 : a.m_shared == null ? -1 : 1;
        }

        switch (field)
        {
            case SortField.Category:
                return ((int)a.m_shared.m_itemType).CompareTo((int)b.m_shared.m_itemType);
            case SortField.Name:
                return string.Compare(ItemMatch.GetLocalizedName(a.m_shared.m_name), ItemMatch.GetLocalizedName(b.m_shared.m_name), System.StringComparison.OrdinalIgnoreCase);
            case SortField.Subtype:
                // Compares by skill type, then by ammo type text when the skill types match.
                int skillType = ((int)a.m_shared.m_skillType).CompareTo((int)b.m_shared.m_skillType);
                return skillType != 0 ? skillType : string.Compare(a.m_shared.m_ammoType, b.m_shared.m_ammoType, System.StringComparison.OrdinalIgnoreCase);
            case SortField.Quality:
                return a.m_quality.CompareTo(b.m_quality);
            case SortField.Weight:
                return GetWeight(a).CompareTo(GetWeight(b));
            case SortField.Value:
                return a.m_shared.m_value.CompareTo(b.m_shared.m_value);
            case SortField.StackSize:
                return a.m_stack.CompareTo(b.m_stack);
            case SortField.MaxStackSize:
                return a.m_shared.m_maxStackSize.CompareTo(b.m_shared.m_maxStackSize);
            case SortField.FoodHealth:
                return a.m_shared.m_food.CompareTo(b.m_shared.m_food);
            case SortField.FoodStamina:
                return a.m_shared.m_foodStamina.CompareTo(b.m_shared.m_foodStamina);
            case SortField.FoodEitr:
                return a.m_shared.m_foodEitr.CompareTo(b.m_shared.m_foodEitr);
            case SortField.FoodDuration:
                return a.m_shared.m_foodBurnTime.CompareTo(b.m_shared.m_foodBurnTime);
            case SortField.FoodRegeneration:
                return a.m_shared.m_foodRegen.CompareTo(b.m_shared.m_foodRegen);
            case SortField.Armor:
                // Armor grows with quality. For example, base 10, 2 per level and quality 3 gives
                // 10 + 2*2 = 14.
                return (a.m_shared.m_armor + a.m_shared.m_armorPerLevel * (a.m_quality - 1)).CompareTo(b.m_shared.m_armor + b.m_shared.m_armorPerLevel * (b.m_quality - 1));
            case SortField.FoodFirst:
                // The operands are swapped so food comes first. If a is food and b is not,
                // false.CompareTo(true) gives -1, so a sorts ahead.
                return IsFood(b).CompareTo(IsFood(a));
            case SortField.FoodFocus:
                return GetFoodFocus(a).CompareTo(GetFoodFocus(b));
            case SortField.None:
                return 0;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Scales the base weight by quality. For example, weight 2, scale 0.5 and quality 3 gives 2 *
    /// (1 + 0.5*2) = 4.
    /// </summary>
    private static float GetWeight(ItemDrop.ItemData item)
    {
        return item.m_shared.m_weight * (1f + item.m_shared.m_scaleWeightByQuality * (item.m_quality - 1));
    }

    /// <summary>
    /// Food means any positive health, stamina or eitr value.
    /// </summary>
    private static bool IsFood(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared != null && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f);
    }

    /// <summary>
    /// Returns 0 for health, 1 for stamina or 2 for eitr, whichever is highest. A tie for the top
    /// value gives 3, and non-food gives int.MaxValue, so ascending order puts it last. For
    /// example, health 30 and stamina 10 gives 0, while health 20 and stamina 20 gives 3.
    /// </summary>
    private static int GetFoodFocus(ItemDrop.ItemData item)
    {
        if (!IsFood(item))
        {
            return int.MaxValue;
        }

        float health = item.m_shared.m_food;
        float stamina = item.m_shared.m_foodStamina;
        float eitr = item.m_shared.m_foodEitr;
        float max = Mathf.Max(health, Mathf.Max(stamina, eitr));

        // Mathf.Approximately is used so that float values which are almost equal still count as a
        // tie.
        if ((Mathf.Approximately(health, max) ? 1 : 0) + (Mathf.Approximately(stamina, max) ? 1 : 0) + (Mathf.Approximately(eitr, max) ? 1 : 0) > 1)
        {
            return 3;
        }

        return Mathf.Approximately(health, max) ? 0 : Mathf.Approximately(stamina, max) ? 1 : 2;
    }

    /// <summary>
    /// A null entry means Initialize has not run. A stored int that is not a selectable field,
    /// including a hand-edited value, is replaced by the fallback.
    /// </summary>
    private static SortField ReadField(ConfigEntry<int> entry, SortField fallback)
    {
        if (entry == null)
        {
            return fallback;
        }

        SortField value = (SortField)entry.Value;
        return System.Array.IndexOf(SelectableFields, value) < 0 ? fallback : value;
    }

    /// <summary>
    /// Stores the enum value at that option index. Indices out of range and unbound entries leave
    /// the config as it is.
    /// </summary>
    private static void SetFieldFromOption(ConfigEntry<int> entry, int optionIndex)
    {
        if (entry != null && optionIndex >= 0 && optionIndex < SelectableFields.Length)
        {
            entry.Value = (int)SelectableFields[optionIndex];
        }
    }

    private static void SetField(ConfigEntry<int> entry, SortField field)
    {
        if (entry != null && System.Array.IndexOf(SelectableFields, field) >= 0)
        {
            entry.Value = (int)field;
        }
    }

    private static void Toggle(ConfigEntry<bool> entry)
    {
        if (entry != null)
        {
            entry.Value = !entry.Value;
        }
    }
}

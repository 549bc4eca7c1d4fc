/*
 * Exposes two queries for other mods: whether an item sits in a pinned slot of the local player's
 * inventory, and whether either filter text field has focus.
 */
namespace SonicChestFilters;

/// <summary>Small public contract for compatible UI mods such as SortNeeds.</summary>
public static class SonicChestFiltersApi
{
    public static bool IsItemPinned(ItemDrop.ItemData item) => InventoryPins.IsPinned(item);

    // True while any SCF text field (chest or player side) holds keyboard focus. UI state the
    // host mod can't see through Input.GetKey, so it's exposed here rather than makeshift-polled.
    public static bool IsFilterFieldFocused() => ChestPanelUi.FilterFieldFocused || PlayerInventoryPanelUi.FilterFieldFocused;
}

/*
 * Sorts the open chest by its own sort profile and decides which two item stacks may merge. The
 * sort refuses, with a reason, while the plug-in is off, no chest is open, this peer does not own
 * the chest or an item is being dragged. With the profile's MergeStacks on, compatible stacks are
 * merged first; the items then fill the chest in row-major order from the top-left slot.
 */
using System.Collections.Generic;

namespace SonicChestFilters
{
    internal static class ChestSort
    {
        /// <summary>
        /// Same item, quality and variant, and both stackable.
        /// </summary>
        internal static bool CanStackTogether(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return a != null && b != null && a.m_shared != null && b.m_shared != null
                && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality
                && a.m_variant == b.m_variant
                && a.m_shared.m_maxStackSize > 1 && b.m_shared.m_maxStackSize > 1;
        }

        internal static bool TrySort(InventoryGui gui, out string reason)
        {
            reason = string.Empty;
            if (SonicChestFiltersPlugin.Enabled == null || !SonicChestFiltersPlugin.Enabled.Value)
            {
                reason = "Sonic Chest Filters is disabled.";
                return false;
            }

            Container chest = GameAccess.Get<Container>(gui, "m_currentContainer");
            Inventory? inventory = chest == null ? null : chest.GetInventory();
            if (inventory == null)
            {
                reason = "No chest is open.";
                return false;
            }

            if (!chest.IsOwner())
            {
                reason = "Cannot sort: not the chest owner.";
                return false;
            }

            if (PlayerInventorySort.IsDragging(gui))
            {
                reason = "Cannot sort while dragging an item.";
                return false;
            }

            SortProfile profile = SortOptions.GetChestProfile(chest);
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            if (profile.MergeStacks)
            {
                PlayerInventorySort.MergeMovableStacks(inventory, items, new List<ItemDrop.ItemData>(), false);
            }

            items.Sort((a, b) => SortOptions.Compare(a, b, profile));
            int columns = inventory.GetWidth();
            for (int i = 0; i < items.Count; i++)
            {
                items[i].m_gridPos = new Vector2i(i % columns, i / columns);
            }

            GameAccess.Call(inventory, "Changed", true, false);
            return true;
        }
    }
}

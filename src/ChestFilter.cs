/*
 * Dims the open chest's icons that do not match a typed search pattern, the same way the backpack
 * filter dims backpack icons, and puts their colours back when the search is cleared. The chest
 * grid and chest are read from the inventory screen by name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SonicChestFilters
{
    internal static class ChestFilter
    {
        private static readonly Dictionary<Graphic, Color> OriginalColors = new Dictionary<Graphic, Color>();

        internal static string Query { get; private set; } = string.Empty;

        internal static void SetQuery(string query)
        {
            Query = query ?? string.Empty;
            Refresh();
        }

        internal static void Clear()
        {
            Query = string.Empty;
            PlayerInventoryFilter.RestoreAll(OriginalColors);
        }

        internal static void Refresh()
        {
            InventoryGui? inventoryGui = InventoryGui.instance;
            if (inventoryGui == null)
            {
                return;
            }

            InventoryGrid chestGrid = GameAccess.Get<InventoryGrid>(inventoryGui, "m_containerGrid");
            Container chest = GameAccess.Get<Container>(inventoryGui, "m_currentContainer");
            if (chestGrid != null && chest != null && chest.GetInventory() != null)
            {
                ApplyToGrid(chestGrid, chest.GetInventory());
            }
        }

        internal static void ApplyToGrid(InventoryGrid grid, Inventory inventory)
        {
            PlayerInventoryFilter.DimGrid(grid, inventory, Query, OriginalColors);
        }
    }
}

/*
 * Dims player backpack icons that do not match a typed search pattern, and puts their colours back
 * when the search is cleared. SetQuery stores the text and calls Refresh, which finds the local
 * player's grid through the inventory screen and hands it to ApplyToGrid. ApplyToGrid reads the
 * grid's private element list and records each icon's first-seen colour in a shared dictionary, so
 * dimming starts from that colour instead of compounding. Clear resets the query, writes every
 * recorded colour back and empties the dictionary.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SonicChestFilters
{
    internal static class PlayerInventoryFilter
    {
        /// <summary>
        /// The first colour seen for an icon is kept until RestoreAll, so repeated passes dim from
        /// that colour rather than darkening an icon that is already dimmed.
        /// </summary>
        private static readonly Dictionary<Graphic, Color> OriginalColors = new Dictionary<Graphic, Color>();

        internal static bool HasQuery => !string.IsNullOrWhiteSpace(Query);

        internal static string Query { get; private set; } = string.Empty;

        internal static void SetQuery(string query)
        {
            Query = query ?? string.Empty;
            Refresh();
        }

        internal static void Clear()
        {
            Query = string.Empty;
            RestoreAll(OriginalColors);
        }

        internal static void Refresh()
        {
            InventoryGui? inventoryGui = InventoryGui.instance;
            if (inventoryGui == null || Player.m_localPlayer == null)
            {
                return;
            }

            // The player grid is read from a private field by name; if that gives null, the pass
            // is skipped.
            InventoryGrid playerGrid = GameAccess.Get<InventoryGrid>(inventoryGui, "m_playerGrid");
            Inventory playerInventory = Player.m_localPlayer.GetInventory();
            if (playerGrid != null && playerInventory != null)
            {
                ApplyToGrid(playerGrid, playerInventory);
            }
        }

        internal static void ApplyToGrid(InventoryGrid grid, Inventory inventory)
        {
            DimGrid(grid, inventory, Query, OriginalColors);
        }

        /// <summary>
        /// Shared with the chest filter, which passes its own query and colour dictionary.
        /// </summary>
        internal static void DimGrid(InventoryGrid grid, Inventory inventory, string query,
            Dictionary<Graphic, Color> originalColors)
        {
            if (grid == null || inventory == null)
            {
                return;
            }

            // The element list is read by reflection; if the field is missing or holds another
            // type, nothing is changed.
            object? elementsValue = AccessTools.Field(typeof(InventoryGrid), "m_elements")?.GetValue(grid);
            if (elementsValue is not List<InventoryElement> elements)
            {
                return;
            }

            for (int index = 0; index < elements.Count; index++)
            {
                InventoryElement element = elements[index];
                if (element == null || element.m_icon == null)
                {
                    continue;
                }

                Graphic icon = element.m_icon;
                if (!originalColors.TryGetValue(icon, out Color original))
                {
                    original = icon.color;
                    originalColors[icon] = original;
                }

                // Unused slots and a blank query get the recorded colour back, which also undoes
                // any dimming from an earlier pass.
                if (string.IsNullOrWhiteSpace(query) || !element.m_used)
                {
                    icon.color = original;
                    continue;
                }

                ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
                // A slot marked used but with no item at its position counts as a match, so it is
                // not dimmed.
                bool matches = item == null || ItemMatch.ItemMatchesPattern(item, query.Trim(), out _);
                // Non-matching icons keep their alpha but scale RGB to 28 percent, so white
                // (1,1,1) becomes (0.28,0.28,0.28).
                icon.color = matches
                    ? original
                    : new Color(original.r * 0.28f, original.g * 0.28f, original.b * 0.28f, original.a);
            }
        }

        internal static void RestoreAll(Dictionary<Graphic, Color> originalColors)
        {
            foreach (KeyValuePair<Graphic, Color> original in originalColors)
            {
                if (original.Key != null)
                {
                    original.Key.color = original.Value;
                }
            }
            // Emptying the dictionary lets the next ApplyToGrid record fresh colours from whatever
            // icons exist then.
            originalColors.Clear();
        }
    }
}

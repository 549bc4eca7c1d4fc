/*
 * Keeps the set of pinned grid slots for the local player's inventory, loaded lazily from a
 * per-character file and cached until a different character name is seen. Queries and toggles go
 * through GetActiveState, and each change is written back by SaveState. Pins that older data kept
 * inside items are turned into slot pins by MigrateLegacyPlayerPins once per loaded state, and
 * their markers are stripped from item data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SonicChestFilters;

// Client-only pin state. Player pins are stored per local character using grid slots;
// old item-attached m_customData pins are migrated to slots the first time that
// character opens their inventory.
internal static class InventoryPins
{
    private sealed class PinState
    {
        internal readonly string CharacterName;
        internal readonly string LegacyPinKey;
        internal readonly string FilePath;
        internal readonly HashSet<long> PinnedSlots;
        internal readonly HashSet<string> LegacyItemIds;
        /// <summary>
        /// Set after the first migration pass for this loaded state; it is not saved, so a new
        /// session scans the inventory again.
        /// </summary>
        internal bool LegacyMigrationComplete;

        internal PinState(string characterName, string legacyPinKey, string filePath, HashSet<long> pinnedSlots, HashSet<string> legacyItemIds)
        {
            CharacterName = characterName;
            LegacyPinKey = legacyPinKey;
            FilePath = filePath;
            PinnedSlots = pinnedSlots;
            LegacyItemIds = legacyItemIds;
        }
    }

    private const string ItemIdKey = "com.jalvevel.valheim.sonicchestfilters.pin_id";
    private const string LegacyPinKeyPrefix = "com.jalvevel.valheim.sonicchestfilters.pin.";
    private static PinState? _activeState;

    internal static bool IsPinned(ItemDrop.ItemData? item)
    {
        Player? player = Player.m_localPlayer;
        Inventory? inventory = player == null ? null : player.GetInventory();
        // Requires the item to be the one actually stored at its own grid position in the local
        // inventory, so an item from another container with the same coordinates is not reported
        // as pinned.
        if (inventory == null || item == null || inventory.GetItemAt(item.m_gridPos.x, item.m_gridPos.y) != item) return false;
        MigrateLegacyPlayerPins(inventory);
        return IsSlotPinned(inventory, item.m_gridPos.x, item.m_gridPos.y);
    }

    internal static bool IsPinned(Inventory? inventory, ItemDrop.ItemData? item)
    {
        return item != null && IsSlotPinned(inventory, item.m_gridPos.x, item.m_gridPos.y);
    }

    internal static bool IsSlotPinned(Inventory? inventory, int x, int y)
    {
        if (!SonicChestFiltersPlugin.PinningEnabled || !IsPlayerInventory(inventory)) return false;
        PinState? state = GetActiveState();
        return state != null && state.PinnedSlots.Contains(SlotKey(x, y));
    }

    internal static bool ToggleSlot(Inventory? inventory, int x, int y)
    {
        // When pinning is off or the inventory isn't the player's, IsSlotPinned fails the same
        // test, so this returns false without changing anything.
        if (!SonicChestFiltersPlugin.PinningEnabled || !IsPlayerInventory(inventory)) return IsSlotPinned(inventory, x, y);
        PinState? state = GetActiveState();
        if (state == null) return false;
        long key = SlotKey(x, y);
        if (!state.PinnedSlots.Remove(key))
        {
            // Only pin a slot the sorter reports as pinnable; otherwise the
            // request is ignored.
            if (!PlayerInventorySort.CanPinSlot(inventory!, x, y)) return false;
            state.PinnedSlots.Add(key);
        }
        SaveState(state);
        return state.PinnedSlots.Contains(key);
    }

    private static PinState? GetActiveState()
    {
        Player? player = Player.m_localPlayer;
        if (player == null) return null;
        string characterName = player.GetPlayerName();
        if (string.IsNullOrWhiteSpace(characterName) || string.IsNullOrEmpty(SonicChestFiltersPlugin.PinDataDirectory)) return null;
        // The name comparison is ordinal, so switching to another character discards the cache and
        // reloads from that character's file.
        if (_activeState != null && string.Equals(_activeState.CharacterName, characterName, StringComparison.Ordinal)) return _activeState;

        // The file name keeps letters, digits, '-' and '_' and turns any other character into '_',
        // capped at 32 characters; for example "Bob Smith" becomes "Bob_Smith". The hex of the
        // first 8 bytes of the name's SHA-256, 16 characters, is appended so that names that
        // sanitize alike, such as "a b" and "a_b", still get separate files.
        string safeName = string.Empty;
        foreach (char c in characterName)
            safeName += char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_';
        if (safeName.Length > 32) safeName = safeName.Substring(0, 32);
        string hash;
        using (SHA256 sha = SHA256.Create())
            hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(characterName)), 0, 8).Replace("-", string.Empty);

        string filePath = System.IO.Path.Combine(System.IO.Path.Combine(SonicChestFiltersPlugin.PinDataDirectory, "Pins"), safeName + "-" + hash + ".pins");
        HashSet<long> slots = new HashSet<long>();
        HashSet<string> legacyItems = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            if (System.IO.File.Exists(filePath))
            {
                foreach (string rawLine in System.IO.File.ReadAllLines(filePath))
                {
                    if (string.IsNullOrWhiteSpace(rawLine)) continue;
                    string[] parts = rawLine.Trim().Split('|');
                    // Only three-part lines of the form player|x|y become slot pins; any other
                    // non-blank line is kept, trimmed, as a legacy item id for migration.
                    if (parts.Length == 3 && parts[0] == "player" && int.TryParse(parts[1], out int x) && int.TryParse(parts[2], out int y))
                        slots.Add(SlotKey(x, y));
                    else
                        legacyItems.Add(rawLine.Trim());
                }
            }
        }
        catch (Exception ex) { SonicChestFiltersPlugin.ModLogger?.LogWarning("Could not load character pin data: " + ex.Message); return null; }
        // The legacy marker key is the prefix plus the raw, unsanitized character name.
        _activeState = new PinState(characterName, LegacyPinKeyPrefix + characterName, filePath, slots, legacyItems);
        return _activeState;
    }

    internal static void MigrateLegacyPlayerPins(Inventory? inventory)
    {
        if (!SonicChestFiltersPlugin.PinningEnabled || !IsPlayerInventory(inventory)) return;
        PinState? state = GetActiveState();
        if (state == null || state.LegacyMigrationComplete) return;
        bool changed = false; bool inventoryDataChanged = false;
        List<ItemDrop.ItemData> items = inventory!.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData item = items[i];
            if (item == null || item.m_customData == null) continue;
            // An item counts as pinned if it carries this character's marker with value "1" or an
            // id listed in the file; the |= still runs Remove when already pinned, so the id is
            // consumed either way.
            bool pinned = item.m_customData.TryGetValue(state.LegacyPinKey, out string? value) && value == "1";
            if (item.m_customData.TryGetValue(ItemIdKey, out string? itemId)) pinned |= state.LegacyItemIds.Remove(itemId);
            // Pins only land on slots the sorter allows; an item whose slot is refused loses its
            // pin, because its markers are removed below regardless.
            if (pinned && PlayerInventorySort.CanPinSlot(inventory, item.m_gridPos.x, item.m_gridPos.y))
                state.PinnedSlots.Add(SlotKey(item.m_gridPos.x, item.m_gridPos.y));
            if (item.m_customData.Remove(ItemIdKey)) { changed = inventoryDataChanged = true; }
            if (item.m_customData.Remove(state.LegacyPinKey)) { changed = inventoryDataChanged = true; }
        }
        // Ids that matched no item are dropped, and the save then writes only slot lines, so they
        // don't return.
        if (state.LegacyItemIds.Count > 0) { state.LegacyItemIds.Clear(); changed = true; }
        state.LegacyMigrationComplete = true;
        // Invokes the inventory's Changed method by name with (true, false) so the game registers
        // the edited item data.
        if (inventoryDataChanged) GameAccess.Call(inventory!, "Changed", new object[] { true, false });
        if (changed) SaveState(state);
    }

    // Legacy builds stored the pin in item data. Strip those markers from a
    // non-player inventory so old local data can't resurface there.
    internal static void ClearLegacyItemPinData(Inventory? inventory)
    {
        if (inventory == null) return;
        // The state is needed only for this character's marker key; with no loaded character,
        // nothing is stripped.
        PinState? state = GetActiveState();
        if (state == null) return;
        bool changed = false;
        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData item = items[i];
            if (item == null || item.m_customData == null) continue;
            changed |= item.m_customData.Remove(ItemIdKey);
            changed |= item.m_customData.Remove(state.LegacyPinKey);
        }
        if (changed) GameAccess.Call(inventory, "Changed", new object[] { true, false });
    }

    private static void SaveState(PinState state)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(state.FilePath));
            List<string> lines = new List<string>(state.PinnedSlots.Count);
            foreach (long slot in state.PinnedSlots)
            {
                // Reverses SlotKey: the low 32 bits give x and the high 32 give y, so key
                // 8589934595 becomes x 3, y 2 and the line player|3|2.
                int x = unchecked((int)slot);
                int y = unchecked((int)(slot >> 32));
                lines.Add("player|" + x + "|" + y);
            }
            // Ordinal sorting makes the file content independent of set order; "player|10|0" sorts
            // before "player|2|0".
            lines.Sort(StringComparer.Ordinal);
            System.IO.File.WriteAllLines(state.FilePath, lines.ToArray());
        }
        catch (Exception ex) { SonicChestFiltersPlugin.ModLogger?.LogWarning("Could not save character pin data: " + ex.Message); }
    }

    private static bool IsPlayerInventory(Inventory? inventory)
    {
        Player? player = Player.m_localPlayer;
        return inventory != null && player != null && inventory == player.GetInventory();
    }

    /// <summary>
    /// y fills the high 32 bits and x the low 32; casting x to uint keeps a negative x from
    /// sign-extending over y. For x 3, y 2 the key is 2·2^32 + 3 = 8589934595.
    /// </summary>
    private static long SlotKey(int x, int y) => ((long)y << 32) | (uint)x;
}

/*
 * Provides two item-moving actions for the inventory screen. QuickStack walks nearby containers
 * this peer owns and pushes stackable backpack items into matching stacks, then into empty slots,
 * but only in chests that already hold that item. Restock pulls units from the open chest into
 * backpack stacks that are below their maximum. RestockedUnits links the two: units Restock adds
 * to a stack are recorded, so a later Quick Stack leaves them in the backpack instead of sending
 * them straight back. Each action reports a moved count and a reason string, which is empty when
 * something moved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SonicChestFilters
{
  internal static class ChestTransferActions
  {
    // Units that Restock moved into each backpack stack; Quick Stack leaves
    // these units in the backpack.
    private static readonly Dictionary<ItemDrop.ItemData, int> RestockedUnits =
      new Dictionary<ItemDrop.ItemData, int>();

    internal static bool QuickStack(InventoryGui gui, out int movedCount, out string reason)
    {
      movedCount = 0;
      // A null Enabled entry counts as disabled.
      if (SonicChestFiltersPlugin.Enabled == null || !SonicChestFiltersPlugin.Enabled.Value)
      {
        reason = "Sonic Chest Filters is disabled.";
        return false;
      }
      if (gui == null || Player.m_localPlayer == null)
      {
        reason = "Inventory is unavailable.";
        return false;
      }
      if (PlayerInventorySort.IsDragging(gui))
      {
        reason = "Cannot transfer items while dragging an item.";
        return false;
      }

      Inventory playerInventory = Player.m_localPlayer.GetInventory();
      if (playerInventory == null)
      {
        reason = "Player inventory is unavailable.";
        return false;
      }

      List<ItemDrop.ItemData> items;
      if (!PlayerInventorySort.TryGetMovableBackpackItems(playerInventory, out items, out reason, false))
        return false;

      List<Container> containers = NearbyContainers.Get(Player.m_localPlayer);
      List<Container> transferred = new List<Container>();
      for (int c = 0; c < containers.Count; c++)
      {
        Container container = containers[c];
        if (container == null) continue;
        // Errors are caught per container, so one failing chest does not stop the rest from being
        // filled.
        try
        {
          // Only chests this peer owns are changed; others are skipped without a message.
          if (!container.IsOwner()) continue;
          Inventory chestInventory = container.GetInventory();
          // Skips a container whose inventory is the player's own, which would move items onto
          // themselves.
          if (chestInventory == null || chestInventory == playerInventory) continue;
          int moved = QuickStackIntoContainer(playerInventory, chestInventory);
          if (moved <= 0) continue;
          movedCount += moved;
          NotifyInventoriesChanged(playerInventory, chestInventory);
          transferred.Add(container);
        }
        catch (Exception ex)
        {
          SonicChestFiltersPlugin.ModLogger?.LogWarning("Quick Stack skipped a nearby container: " + ex.Message);
        }
      }
      if (transferred.Count > 0) ItemLocate.HighlightContainers(transferred);
      reason = movedCount == 0
        ? "No eligible nearby chests could accept backpack items."
        : string.Empty;
      // Returns true even when nothing moved; false is kept for states that prevented any attempt,
      // and the reason text tells the two apart.
      return true;
    }

    private static int QuickStackIntoContainer(Inventory playerInventory, Inventory chestInventory)
    {
      int moved = 0;
      List<ItemDrop.ItemData> items;
      string reason;
      // The movable list is read again for each chest, because earlier chests may already have
      // emptied or shrunk stacks.
      if (!PlayerInventorySort.TryGetMovableBackpackItems(playerInventory, out items, out reason, false))
        return 0;

      for (int i = 0; i < items.Count; i++)
      {
        ItemDrop.ItemData source = items[i];
        // Skips unstackable items (max stack 1) and items no longer in the backpack, such as a
        // stack fully moved to an earlier chest.
        if (source == null || source.m_shared == null || source.m_stack <= 0 ||
            source.m_shared.m_maxStackSize <= 1 || !playerInventory.GetAllItems().Contains(source))
          continue;

        // Only units above the restocked count may leave: a stack of 30 with 20 restocked units
        // can give at most 10.
        int restockedUnits = GetRestockedUnits(source);
        List<ItemDrop.ItemData> chestItems = chestInventory.GetAllItems();
        bool hasMatchingStack = false;
        for (int c = 0; c < chestItems.Count && source.m_stack > restockedUnits; c++)
        {
          ItemDrop.ItemData slot = chestItems[c];
          if (!ChestSort.CanStackTogether(source, slot)) continue;
          hasMatchingStack = true;
          // Example: a chest stack of 45 with max 50 and a source of 30 with none restocked gives
          // min(5, 30) = 5.
          int amount = Mathf.Min(
            slot.m_shared.m_maxStackSize - slot.m_stack,
            source.m_stack - restockedUnits);
          if (amount <= 0) continue;
          int before = source.m_stack;
          chestInventory.MoveItemToThis(
            playerInventory, source, amount, slot.m_gridPos.x, slot.m_gridPos.y);
          // Counts what actually left the source, since MoveItemToThis may move less than asked.
          moved += Mathf.Max(0, before - source.m_stack);
        }

        // Only chests that already hold a matching stack take the remainder,
        // at most one max stack per empty slot.
        while (hasMatchingStack && source.m_stack > restockedUnits &&
               FindEmptySlot(chestInventory) is Vector2i slot && slot.x >= 0)
        {
          // Each empty slot takes at most one max stack: 130 units left with max 50 fill slots
          // with 50, 50 and then 30.
          int amount = Mathf.Min(source.m_stack - restockedUnits, source.m_shared.m_maxStackSize);
          int before = source.m_stack;
          chestInventory.MoveItemToThis(playerInventory, source, amount, slot.x, slot.y);
          int actualMoved = Mathf.Max(0, before - source.m_stack);
          // Stops when nothing moves; otherwise the loop would keep finding the same empty slot.
          if (actualMoved <= 0) break;
          moved += actualMoved;
        }
      }
      return moved;
    }

    /// <summary>
    /// Scans row by row from the top-left and returns (-1,-1) when the grid is full, which ends the
    /// fill loop.
    /// </summary>
    private static Vector2i FindEmptySlot(Inventory inventory)
    {
      for (int y = 0; y < inventory.GetHeight(); y++)
      {
        for (int x = 0; x < inventory.GetWidth(); x++)
          if (inventory.GetItemAt(x, y) == null) return new Vector2i(x, y);
      }
      return new Vector2i(-1, -1);
    }

    internal static bool Restock(InventoryGui gui, out int movedCount, out string reason)
    {
      movedCount = 0;
      Inventory playerInventory;
      Inventory chestInventory;
      if (!TryGetInventories(gui, out playerInventory, out chestInventory, out reason)) return false;

      List<ItemDrop.ItemData> items;
      if (!PlayerInventorySort.TryGetMovableBackpackItems(playerInventory, out items, out reason, true))
        return false;

      // Pinned stacks are filled first.
      if (SonicChestFiltersPlugin.PreferPinnedStacks == null ||
          SonicChestFiltersPlugin.PreferPinnedStacks.Value)
      {
        // Compares b's pinned flag to a's, so pinned items (true) sort first; a null
        // PreferPinnedStacks entry counts as on.
        items.Sort((a, b) => InventoryPins.IsPinned(playerInventory, b)
          .CompareTo(InventoryPins.IsPinned(playerInventory, a)));
      }

      for (int i = 0; i < items.Count; i++)
      {
        ItemDrop.ItemData target = items[i];
        if (target == null || target.m_shared == null) continue;
        // needed is the room left in the stack: 12 of max 20 needs 8.
        int needed = target.m_shared.m_maxStackSize - target.m_stack;
        if (needed <= 0) continue;

        // A copy, since a chest stack that empties leaves the inventory's list.
        List<ItemDrop.ItemData> chestItems = new List<ItemDrop.ItemData>(chestInventory.GetAllItems());
        for (int c = 0; c < chestItems.Count && needed > 0; c++)
        {
          ItemDrop.ItemData source = chestItems[c];
          if (!ChestSort.CanStackTogether(target, source)) continue;
          // Takes from chest stacks in chest order until the target stack is full.
          int amount = Mathf.Min(needed, source.m_stack);
          if (amount <= 0) continue;
          int before = target.m_stack;
          // A refused move just tries the next chest stack.
          if (!playerInventory.MoveItemToThis(
            chestInventory, source, amount, target.m_gridPos.x, target.m_gridPos.y))
          { continue; }
          // Measured on the target stack rather than taken from amount, since the move may fill
          // less than asked.
          int actualMoved = Mathf.Max(0, target.m_stack - before);
          movedCount += actualMoved;
          needed -= actualMoved;
          // Recorded so that QuickStack keeps these units in the backpack.
          if (actualMoved > 0) RestockedUnits[target] = GetRestockedUnits(target) + actualMoved;
        }
      }
      // Both inventories are notified once, after all moves.
      if (movedCount > 0) NotifyInventoriesChanged(playerInventory, chestInventory);
      reason = movedCount == 0
        ? "No matching backpack stacks needed restocking from this chest."
        : string.Empty;
      return true;
    }

    /// <summary>
    /// Clamps the stored count to the current stack size, so units the player used stop being held
    /// back: 20 recorded on a stack now at 12 becomes 12. Entries for emptied stacks are dropped.
    /// </summary>
    private static int GetRestockedUnits(ItemDrop.ItemData item)
    {
      int units;
      if (!RestockedUnits.TryGetValue(item, out units)) return 0;
      if (item == null || item.m_stack <= 0)
      {
        RestockedUnits.Remove(item);
        return 0;
      }
      units = Mathf.Clamp(units, 0, item.m_stack);
      RestockedUnits[item] = units;
      return units;
    }

    /// <summary>
    /// Shared checks for Restock: plugin enabled, GUI and player present, no drag in progress, and
    /// a chest open and owned by this peer.
    /// </summary>
    private static bool TryGetInventories(InventoryGui gui, out Inventory playerInventory,
      out Inventory chestInventory, out string reason)
    {
      playerInventory = null;
      chestInventory = null;
      reason = string.Empty;
      if (SonicChestFiltersPlugin.Enabled == null || !SonicChestFiltersPlugin.Enabled.Value)
      {
        reason = "Sonic Chest Filters is disabled.";
        return false;
      }
      if (gui == null || Player.m_localPlayer == null)
      {
        reason = "Inventory is unavailable.";
        return false;
      }
      if (PlayerInventorySort.IsDragging(gui))
      {
        reason = "Cannot transfer items while dragging an item.";
        return false;
      }
      Container container = GameAccess.Get<Container>(gui, "m_currentContainer");
      if (container == null)
      {
        reason = "No chest is open.";
        return false;
      }
      if (!container.IsOwner())
      {
        reason = "Cannot transfer items: not the chest owner.";
        return false;
      }
      playerInventory = Player.m_localPlayer.GetInventory();
      chestInventory = container.GetInventory();
      if (playerInventory == null || chestInventory == null)
      {
        reason = "Inventory is unavailable.";
        return false;
      }
      return true;
    }

    private static void NotifyInventoriesChanged(
      Inventory playerInventory, Inventory chestInventory)
    {
      // Calls each inventory's Changed method by name; GameAccess.Call does nothing if the method
      // is not found.
      GameAccess.Call(playerInventory, "Changed", true, false);
      GameAccess.Call(chestInventory, "Changed", true, false);
    }
  }
}

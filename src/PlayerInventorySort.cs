/*
 * Sorts the local player's backpack rows in place and reports which backpack items other code may
 * move or pin. Each entry point first resolves a slot-layout adapter by reflection over a known
 * slot add-on, pauses if another slot add-on is loaded, and then treats hotbar, equipped, pinned,
 * special-slot and favourited positions as fixed. The sort collects movable items, can merge their
 * stacks (filling pinned stacks first or last), orders them by the player sort profile and writes
 * new grid positions in row-major order into the free slots. The adapter is cached in static
 * fields and reused across calls, and the console command is registered at most once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace SonicChestFilters
{
    internal static class PlayerInventorySort
    {
        /// <summary>
        /// Without an adapter, the sort area is capped at this 8 by 4 grid, and rows below
        /// HotbarRows (row 0) are never sorted or pinned.
        /// </summary>
        private const int VanillaRows = 4;
        private const int HotbarRows = 1;
        private const int VanillaColumns = 8;
        private const string EquipmentAndQuickSlotsGuid = "randyknapp.mods.equipmentandquickslots";
        private const string ExtraSlotsGuid = "shudnal.ExtraSlots";
        /// <summary>
        /// Plugin ids that put sorting and transfers on hold. The two ids handled by an adapter are
        /// checked before this set, so it only matters when neither of them is loaded.
        /// </summary>
        private static readonly HashSet<string> SlotLayoutPluginGuids =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Azumatt.AzuExtendedPlayerInventory",
                "shudnal.ExtraSlots",
                "shudnal.ExtraSlotsCustomSlots",
                "aedenthorn.ExtendedPlayerInventory",
                "com.bruce.valheim.comfyquickslots",
                "moreslots"
            };
        /// <summary>
        /// Set only after a successful registration, so a call made while CommandManager is still
        /// null can be retried later.
        /// </summary>
        private static bool _commandRegistered;
        /// <summary>
        /// Names the add-on the cached adapter was built for. It is cleared when creation fails, so
        /// that case is retried on the next call.
        /// </summary>
        private static string _cachedAdapterMod;
        private static SlotLayoutAdapter _cachedAdapter;

        internal static void RegisterCommand()
        {
            if (_commandRegistered || CommandManager.Instance == null)
            {
                return;
            }

            string commandName = "sortplayer";
            // Avoids name clashes with other custom commands: the first clash gives
            // "scf_sortplayer", the second "scf_sortplayer2", and so on until a free name is
            // found.
            int conflictIndex = 0;
            while (HasCommand(commandName))
            {
                conflictIndex++;
                commandName = "scf_sortplayer" + (conflictIndex == 1 ? string.Empty : conflictIndex.ToString());
            }

            CommandManager.Instance.AddConsoleCommand(new SortPlayerCommand(commandName));
            _commandRegistered = true;
        }

        private static bool HasCommand(string name)
        {
            // Only Jotunn's custom command list is checked, compared without regard to case.
            ReadOnlyCollection<Jotunn.Entities.ConsoleCommand> commands = CommandManager.Instance?.CustomCommands;
            if (commands == null)
            {
                return false;
            }

            for (int i = 0; i < commands.Count; i++)
            {
                if (string.Equals(commands[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Public entry for sorting. Any exception from the core, including one rethrown after a
        /// failed Changed notification, becomes a false result with a logged reason instead of
        /// reaching the console.
        /// </summary>
        internal static bool TrySort(InventoryGui gui, bool reverse, out string reason)
        {
            try
            {
                return TrySortCore(gui, reverse, out reason);
            }
            catch (Exception e)
            {
                reason = "Player sorting stopped because inventory protection could not be verified.";
                SonicChestFiltersPlugin.ModLogger?.LogWarning(reason + " " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Fills items with backpack items a transfer may move. It returns false, with a reason and
        /// an empty list, when the layout cannot be resolved, the dimensions are invalid, or an
        /// adapter call throws. With includePinnedTargets, pinned items are listed as well.
        /// </summary>
        internal static bool TryGetMovableBackpackItems(Inventory inventory, out List<ItemDrop.ItemData> items,
            out string reason, bool includePinnedTargets = false)
        {
            items = new List<ItemDrop.ItemData>();
            reason = string.Empty;
            if (inventory == null)
            {
                reason = "Player inventory is unavailable.";
                return false;
            }

            try
            {
                SlotLayoutAdapter adapter;
                if (!TryResolveSlotLayout("inventory transfer", out adapter, out reason))
                {
                    return false;
                }

                // When the adapter has no width method its InventoryWidth is int.MaxValue, so the
                // real inventory width is used.
                int columns = Math.Min(inventory.GetWidth(), adapter == null ? VanillaColumns : adapter.InventoryWidth);
                int rows = Math.Min(inventory.GetHeight(), adapter == null ? VanillaRows : adapter.VisibleRows);
                if (columns <= 0 || rows <= HotbarRows)
                {
                    reason = "Player inventory dimensions are invalid.";
                    return false;
                }

                // Legacy pins are migrated before IsPinned is read, so items pinned in the old way
                // are still skipped.
                InventoryPins.MigrateLegacyPlayerPins(inventory);
                List<ItemDrop.ItemData> inventoryItems = inventory.GetAllItems();
                if (inventoryItems == null)
                {
                    // A null item list counts as success with no movable items.
                    return true;
                }

                for (int i = 0; i < inventoryItems.Count; i++)
                {
                    ItemDrop.ItemData item = inventoryItems[i];
                    if (item == null || item.m_equipped)
                    {
                        continue;
                    }

                    int x = item.m_gridPos.x;
                    int y = item.m_gridPos.y;
                    // Keeps only rows HotbarRows..rows-1 and columns 0..columns-1. For example,
                    // with 8 columns and 4 rows, the item at (3,0) is hotbar and is skipped, while
                    // (3,1) is kept.
                    if (x < 0 || x >= columns || y < HotbarRows || y >= rows)
                    {
                        continue;
                    }

                    if (InventoryPins.IsPinned(inventory, item) && !includePinnedTargets)
                    {
                        continue;
                    }

                    if (adapter != null &&
                        (adapter.IsSpecialSlot(x, y) || adapter.IsSlotFavorited(x, y)
                         || adapter.IsItemInSlot(item) || adapter.IsItemProtected(item)))
                    {
                        continue;
                    }

                    items.Add(item);
                }
                return true;
            }
            catch (Exception e)
            {
                // The list is cleared so a caller never acts on a partial result after an adapter
                // call throws.
                items.Clear();
                reason = "Player inventory protection could not be verified; inventory transfer was skipped.";
                SonicChestFiltersPlugin.ModLogger?.LogWarning(reason + " " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Pinning is allowed only in the local player's own inventory, below the hotbar, inside
        /// the visible sort area, and where no equipped, special-slot or protected item sits. An
        /// empty slot passes when its position is allowed. Any exception gives false.
        /// </summary>
        internal static bool CanPinSlot(Inventory inventory, int x, int y)
        {
            if (inventory == null || x < 0 || y < HotbarRows
                || inventory != (Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory()))
            {
                return false;
            }

            try
            {
                ItemDrop.ItemData item = inventory.GetItemAt(x, y);
                if (item != null && item.m_equipped)
                {
                    return false;
                }

                SlotLayoutAdapter adapter;
                string ignored;
                if (!TryResolveSlotLayout("pinning", out adapter, out ignored))
                {
                    return false;
                }

                if (adapter != null)
                {
                    int columns = Math.Min(inventory.GetWidth(), adapter.InventoryWidth);
                    int rows = Math.Min(inventory.GetHeight(), adapter.VisibleRows);
                    // With an adapter, the bounds come from its live width and rows. An item in
                    // the slot must also be unclaimed by the slot add-on and unprotected by the
                    // favourites API.
                    return x < columns && y < rows && !adapter.IsSpecialSlot(x, y) && !adapter.IsSlotFavorited(x, y)
                        && (item == null || (!adapter.IsItemInSlot(item) && !adapter.IsItemProtected(item)));
                }

                // With no slot add-on, pins are limited to the vanilla 8 by 4 grid, minus the
                // hotbar row.
                return x < Math.Min(inventory.GetWidth(), VanillaColumns)
                    && y < Math.Min(inventory.GetHeight(), VanillaRows);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in order: plugin enabled, GUI and player present, no drag in progress, slot
        /// layout resolved, then inventory present. Each failure returns false and fills reason.
        /// </summary>
        private static bool TrySortCore(InventoryGui gui, bool reverse, out string reason)
        {
            reason = string.Empty;
            if (SonicChestFiltersPlugin.Enabled == null || !SonicChestFiltersPlugin.Enabled.Value)
            {
                reason = "Sonic Chest Filters is disabled.";
                return false;
            }

            if (gui == null || Player.m_localPlayer == null)
            {
                reason = "Player inventory is unavailable.";
                return false;
            }

            // Sorting while an item is held could move items under the dragged one, so the sort is
            // refused.
            if (IsDragging(gui))
            {
                reason = "Cannot sort while dragging an item.";
                return false;
            }

            SlotLayoutAdapter adapter;
            if (!TryResolveSlotLayout("player sorting", out adapter, out reason))
            {
                return false;
            }

            Inventory inventory = Player.m_localPlayer.GetInventory();
            if (inventory == null)
            {
                reason = "Player inventory is unavailable.";
                return false;
            }

            InventoryPins.MigrateLegacyPlayerPins(inventory);
            int visibleColumns = inventory.GetWidth();
            int visibleRows = inventory.GetHeight();
            if (adapter != null)
            {
                visibleColumns = Math.Min(visibleColumns, adapter.InventoryWidth);
                visibleRows = Math.Min(visibleRows, adapter.VisibleRows);
            }

            if (visibleColumns <= 0 || visibleRows <= HotbarRows)
            {
                reason = "Player inventory dimensions are invalid.";
                return false;
            }

            // An adapter's visible size is used as is. Without one, the area is capped at 8 by 4.
            // For example, a 10 by 6 inventory is sorted as 8 by 4, which gives rows 1 to 3 and 24
            // slots.
            int columns = adapter != null ? visibleColumns : Math.Min(visibleColumns, VanillaColumns);
            int rows = adapter != null ? visibleRows : Math.Min(visibleRows, VanillaRows);
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null || items.Count == 0)
            {
                // An empty inventory is treated as already sorted.
                return true;
            }

            var movable = new List<ItemDrop.ItemData>();
            var pinnedTargets = new List<ItemDrop.ItemData>();
            // Slots are keyed with SlotKey so that pinned, special, favourited and fixed-item
            // positions can be looked up in one set when building destinations.
            var protectedSlots = new HashSet<long>();
            for (int y = HotbarRows; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    if (InventoryPins.IsSlotPinned(inventory, x, y)
                        || (adapter != null && (adapter.IsSpecialSlot(x, y) || adapter.IsSlotFavorited(x, y))))
                    {
                        protectedSlots.Add(SlotKey(x, y));
                    }
                }
            }

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null)
                {
                    continue;
                }

                // Items outside the sort area, including any placed by a slot add-on beyond the
                // visible rows, stay where they are. Their slot is still recorded, which has no
                // effect when that slot is outside the destination scan.
                bool outsideSortArea = item.m_gridPos.x < 0 || item.m_gridPos.x >= columns
                    || item.m_gridPos.y < HotbarRows || item.m_gridPos.y >= rows;
                bool specialProtected = adapter != null
                    && (adapter.IsItemInSlot(item) || adapter.IsItemProtected(item));
                if (item.m_equipped || outsideSortArea || specialProtected)
                {
                    protectedSlots.Add(SlotKey(item.m_gridPos.x, item.m_gridPos.y));
                }
                else if (InventoryPins.IsPinned(inventory, item))
                {
                    protectedSlots.Add(SlotKey(item.m_gridPos.x, item.m_gridPos.y));
                    pinnedTargets.Add(item);
                }
                else
                {
                    movable.Add(item);
                }
            }

            SortProfile profile = SortOptions.GetPlayerProfile();
            bool preferPinnedStacks = SonicChestFiltersPlugin.PreferPinnedStacks == null
                || SonicChestFiltersPlugin.PreferPinnedStacks.Value;
            // Merging runs only when the profile asks for it. It may remove emptied items from
            // both the inventory and the movable list, so movable.Count is read afterwards.
            bool mergedStacks = profile.MergeStacks
                && MergeMovableStacks(inventory, movable, pinnedTargets, preferPinnedStacks);
            // With zero or one movable item there is nothing to reorder. The inventory is still
            // notified if merging changed stack sizes.
            if (movable.Count < 2)
            {
                if (mergedStacks)
                {
                    GameAccess.Call(inventory, "Changed", new object[] { true, false });
                }
                return true;
            }

            if (reverse)
            {
                // reverse inverts whatever direction the profile holds, so a descending profile
                // sorts ascending for this call.
                profile.Descending = !profile.Descending;
            }

            movable.Sort(delegate(ItemDrop.ItemData a, ItemDrop.ItemData b)
            {
                return SortOptions.Compare(a, b, profile);
            });

            // Destinations are the unprotected slots in row-major order. The i-th sorted item goes
            // to the i-th free slot, which fills free slots from (0,1) rightward and then
            // downward.
            var destinations = new List<Vector2i>();
            for (int y = HotbarRows; y < rows; y++)
            {
                for (int x = 0; x < columns; x++)
                {
                    if (protectedSlots.Contains(SlotKey(x, y)))
                    {
                        continue;
                    }
                    destinations.Add(new Vector2i(x, y));
                }
            }

            // The sort fails rather than placing an item on a protected slot or outside the area.
            if (destinations.Count < movable.Count)
            {
                reason = "Player inventory has more movable items than safe backpack slots.";
                return false;
            }

            // Positions are saved so that all moves can be undone if the Changed notification
            // throws.
            Vector2i[] previous = new Vector2i[movable.Count];
            for (int i = 0; i < movable.Count; i++)
            {
                previous[i] = movable[i].m_gridPos;
            }

            for (int i = 0; i < movable.Count; i++)
            {
                movable[i].m_gridPos = destinations[i];
            }

            try
            {
                GameAccess.Call(inventory, "Changed", new object[] { true, false });
            }
            catch
            {
                // The old grid positions are restored before rethrowing, so a failed notification
                // does not leave items half moved. TrySort then reports the failure.
                for (int i = 0; i < movable.Count; i++)
                {
                    movable[i].m_gridPos = previous[i];
                }
                throw;
            }
            return true;
        }

        // Merge compatible player inventory stacks before sorting. Pinned targets can be filled first.
        internal static bool MergeMovableStacks(Inventory inventory, List<ItemDrop.ItemData> movable,
            List<ItemDrop.ItemData> pinnedTargets, bool preferPinnedTargets)
        {
            // Pinned stacks are filled before or after movable stacks merge with each other,
            // depending on the option. Here, preferPinnedTargets fills them first.
            bool changed = preferPinnedTargets && MergeIntoPinnedTargets(inventory, pinnedTargets, movable);

            bool mergedMovable;
            // After each merge the scan restarts from the first item, because a removal shifts
            // indices. The loop ends after a full pass with no merge.
            do
            {
                mergedMovable = false;
                for (int i = 0; i < movable.Count && !mergedMovable; i++)
                {
                    ItemDrop.ItemData source = movable[i];
                    // An item with no shared data is given capacity 1, so it is never used as a
                    // merge target.
                    int targetCapacity = source.m_shared == null ? 1 : source.m_shared.m_maxStackSize;
                    if (targetCapacity <= 1 || source.m_stack >= targetCapacity)
                    {
                        continue;
                    }

                    for (int j = i + 1; j < movable.Count; j++)
                    {
                        ItemDrop.ItemData candidate = movable[j];
                        if (!ChestSort.CanStackTogether(source, candidate))
                        {
                            continue;
                        }

                        // Moves as much as fits. For example, with a stack limit of 50, a source
                        // of 30 and a candidate of 40, 20 move, leaving 50 and 20, and the
                        // candidate stays in place.
                        int moved = Mathf.Min(targetCapacity - source.m_stack, candidate.m_stack);
                        source.m_stack += moved;
                        candidate.m_stack -= moved;
                        if (candidate.m_stack <= 0)
                        {
                            // An emptied candidate is removed from the inventory and from the list
                            // so it gets no destination slot.
                            inventory.RemoveItem(candidate);
                            movable.RemoveAt(j);
                        }
                        mergedMovable = changed = true;
                        break;
                    }
                }
            }
            while (mergedMovable);

            // When pinned stacks are not preferred, they take only what is left after the movable
            // stacks have merged.
            if (!preferPinnedTargets)
            {
                changed |= MergeIntoPinnedTargets(inventory, pinnedTargets, movable);
            }

            return changed;
        }

        /// <summary>
        /// Fills each pinned stack that has room from compatible movable items, taken in list
        /// order. Pinned stacks are never merged with each other, and full or shared-less targets
        /// are skipped.
        /// </summary>
        private static bool MergeIntoPinnedTargets(Inventory inventory, List<ItemDrop.ItemData> pinnedTargets,
            List<ItemDrop.ItemData> movable)
        {
            bool changed = false;
            for (int t = 0; t < pinnedTargets.Count; t++)
            {
                ItemDrop.ItemData target = pinnedTargets[t];
                if (target == null || target.m_shared == null || target.m_stack >= target.m_shared.m_maxStackSize)
                {
                    continue;
                }

                int capacity = target.m_shared.m_maxStackSize - target.m_stack;
                // j advances only when the current source stays, because RemoveAt shifts the next
                // item into index j. The loop also stops as soon as the target is full.
                for (int j = 0; j < movable.Count && capacity > 0;)
                {
                    ItemDrop.ItemData source = movable[j];
                    if (!ChestSort.CanStackTogether(target, source))
                    {
                        j++;
                        continue;
                    }

                    // For example, with a limit of 20, a target of 15 gives capacity 5. A source
                    // of 8 gives 5, leaving the target at 20, the source at 3 and capacity at 0,
                    // so the loop stops.
                    int moved = Mathf.Min(capacity, source.m_stack);
                    target.m_stack += moved;
                    source.m_stack -= moved;
                    capacity -= moved;
                    changed = true;
                    if (source.m_stack <= 0)
                    {
                        inventory.RemoveItem(source);
                        movable.RemoveAt(j);
                    }
                    else
                    {
                        j++;
                    }
                }
            }
            return changed;
        }

        internal static bool IsDragging(InventoryGui gui)
        {
            // Both drag fields are read by name through GameAccess, and either one counts as a
            // drag in progress.
            var dragObject = GameAccess.Get(gui, "m_dragGo") as GameObject;
            // Unity's overloaded equality also treats a destroyed GameObject as null.
            if (dragObject != null)
            {
                return true;
            }
            return GameAccess.Get(gui, "m_dragItem") != null;
        }

        /// <summary>
        /// Returns true with a null adapter when no slot add-on is loaded, which means the vanilla
        /// layout. Returns true with an adapter only when its API was found and reports a usable
        /// size. Other slot add-ons, or an incomplete API, give false and a reason naming the
        /// action.
        /// </summary>
        private static bool TryResolveSlotLayout(string action, out SlotLayoutAdapter adapter, out string reason)
        {
            adapter = null;
            reason = string.Empty;
            string modName;
            // The first add-on has priority. If both known add-ons are loaded, only its adapter is
            // used.
            if (IsPluginLoaded(EquipmentAndQuickSlotsGuid))
            {
                modName = "EquipmentAndQuickSlots";
                adapter = GetCachedAdapter(modName, SlotLayoutAdapter.TryCreateEquipmentAndQuickSlots);
            }
            else if (IsPluginLoaded(ExtraSlotsGuid))
            {
                modName = "ExtraSlots";
                adapter = GetCachedAdapter(modName, SlotLayoutAdapter.TryCreateExtraSlots);
            }
            else
            {
                string pausingMod;
                if (TryGetLoadedSlotLayoutMod(out pausingMod))
                {
                    // Capitalises the first letter of the action. For example, "player sorting"
                    // becomes "Player sorting is paused while ...". All callers pass a non-empty
                    // action.
                    reason = char.ToUpperInvariant(action[0]) + action.Substring(1) + " is paused while "
                        + pausingMod + " is loaded so its extra slots stay untouched.";
                    return false;
                }
                return true;
            }

            if (adapter == null)
            {
                reason = modName + " slot API was not found or is incomplete; " + action + " was skipped.";
                return false;
            }

            if (!adapter.IsSlotApiReady())
            {
                reason = modName + " slot layout is not ready; " + action + " was skipped.";
                // The adapter is cleared so callers never get a non-ready layout together with a
                // false result.
                adapter = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps one adapter for the last add-on name. A different name rebuilds it, and a failed
        /// create leaves nothing cached, so the lookup is repeated on the next call.
        /// </summary>
        private static SlotLayoutAdapter GetCachedAdapter(string modName, Func<SlotLayoutAdapter> create)
        {
            if (_cachedAdapter == null || !string.Equals(_cachedAdapterMod, modName, StringComparison.Ordinal))
            {
                _cachedAdapter = create();
                _cachedAdapterMod = _cachedAdapter == null ? null : modName;
            }
            return _cachedAdapter;
        }

        private static bool TryGetLoadedSlotLayoutMod(out string modName)
        {
            modName = string.Empty;
            if (Chainloader.PluginInfos == null)
            {
                return false;
            }

            // Reports the first matching plugin in enumeration order, using its display name and
            // falling back to the id when the name is empty.
            foreach (KeyValuePair<string, BepInEx.PluginInfo> info in Chainloader.PluginInfos)
            {
                if (!SlotLayoutPluginGuids.Contains(info.Key))
                {
                    continue;
                }
                modName = info.Value.Metadata.Name;
                if (string.IsNullOrEmpty(modName))
                {
                    modName = info.Key;
                }
                return true;
            }
            return false;
        }

        private static bool IsPluginLoaded(string guid)
        {
            return Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(guid);
        }

        private static long SlotKey(int x, int y)
        {
            // Packs y into the high 32 bits and x into the low 32 bits. The uint cast stops a
            // negative x from sign-extending over y. For example, (3,2) gives 2<<32 | 3.
            return ((long)y << 32) | (uint)x;
        }

        private static void Say(string message, Terminal context)
        {
            // Replies go to the issuing terminal when there is one. Otherwise they go to chat if
            // it exists, and are dropped if neither does.
            if (context != null)
            {
                context.AddString(message);
            }
            else if (Chat.instance != null)
            {
                Chat.instance.AddString(message);
            }
        }

        /// <summary>
        /// Resolved reflection access to EquipmentAndQuickSlots or ExtraSlots helpers.
        /// Layout metrics are evaluated on each access so runtime changes to each mod's
        /// inventory geometry are honored.
        /// </summary>
        private sealed class SlotLayoutAdapter
        {
            /// <summary>
            /// Each MethodInfo is a static method on the slot add-on or favourites API. The three
            /// favourites methods are either all set or all null.
            /// </summary>
            private readonly MethodInfo _isGridPositionASlot;
            private readonly MethodInfo _isItemInSlot;
            private readonly MethodInfo _isFavoritesReady;
            private readonly MethodInfo _isItemProtected;
            private readonly MethodInfo _isSlotFavorited;
            private readonly MethodInfo _getVisibleRows;
            private readonly MethodInfo _getInventoryWidth;

            private SlotLayoutAdapter(
                MethodInfo isGridPositionASlot,
                MethodInfo isItemInSlot,
                MethodInfo isFavoritesReady,
                MethodInfo isItemProtected,
                MethodInfo isSlotFavorited,
                MethodInfo getVisibleRows,
                MethodInfo getInventoryWidth)
            {
                _isGridPositionASlot = isGridPositionASlot;
                _isItemInSlot = isItemInSlot;
                _isFavoritesReady = isFavoritesReady;
                _isItemProtected = isItemProtected;
                _isSlotFavorited = isSlotFavorited;
                _getVisibleRows = getVisibleRows;
                _getInventoryWidth = getInventoryWidth;
            }

            internal int VisibleRows
            {
                // This is re-invoked on every read, so a layout change in the add-on shows up on
                // the next sort or check.
                get { return InvokeInt(_getVisibleRows); }
            }

            internal int InventoryWidth
            {
                // int.MaxValue makes the Math.Min calls fall back to the inventory's own width
                // when the add-on has no width getter.
                get { return _getInventoryWidth == null ? int.MaxValue : InvokeInt(_getInventoryWidth); }
            }

            internal static SlotLayoutAdapter TryCreateEquipmentAndQuickSlots()
            {
                // Looks up the add-on's static helper class by full name in every loaded assembly.
                // A missing class or method gives null, which the resolver reports as an
                // incomplete API.
                Type slots = FindLoadedType("EquipmentAndQuickSlots.Slots");
                if (slots == null)
                {
                    return null;
                }

                MethodInfo isSlot = FindStaticMethod(slots, "IsGridPositionASlot", typeof(Vector2i));
                MethodInfo isItemInSlot = FindStaticMethod(slots, "IsItemInSlot", typeof(ItemDrop.ItemData));
                // The property getter is matched by its compiled accessor name, with no
                // parameters.
                MethodInfo visibleRows = FindStaticMethod(slots, "get_VisibleRows");
                MethodInfo inventoryWidth = FindStaticMethod(slots, "get_InventoryWidth");
                if (isSlot == null || isItemInSlot == null || visibleRows == null || inventoryWidth == null)
                {
                    return null;
                }

                return Create(isSlot, isItemInSlot, visibleRows, inventoryWidth);
            }

            internal static SlotLayoutAdapter TryCreateExtraSlots()
            {
                Type api = FindLoadedType("ExtraSlots.API");
                if (api == null)
                {
                    return null;
                }

                MethodInfo isSlot = FindStaticMethod(api, "IsGridPositionASlot", typeof(Vector2i));
                MethodInfo isItemInSlot = FindStaticMethod(api, "IsItemInSlot", typeof(ItemDrop.ItemData));
                // The inventory height getter is used as the visible row count. No width method is
                // passed, so the width falls back to the inventory's own.
                MethodInfo inventoryHeight = FindStaticMethod(api, "GetInventoryHeightPlayer");
                if (isSlot == null || isItemInSlot == null || inventoryHeight == null)
                {
                    return null;
                }

                return Create(isSlot, isItemInSlot, inventoryHeight);
            }

            /// <summary>
            /// The favourites API is optional. If any of its three methods is missing, all three
            /// are dropped, so favourite checks return false instead of calling a partial API.
            /// </summary>
            private static SlotLayoutAdapter Create(MethodInfo isSlot, MethodInfo isItemInSlot,
                MethodInfo visibleRows, MethodInfo inventoryWidth = null)
            {
                Type favorites = FindLoadedType("ItemFavoriteFrameworkAPI.ItemFavorites");
                MethodInfo favoritesReady = favorites == null ? null : FindStaticMethod(favorites, "IsReady");
                MethodInfo protectedItem = favorites == null
                    ? null
                    : FindStaticMethod(favorites, "IsProtected", typeof(ItemDrop.ItemData));
                MethodInfo favorited = favorites == null
                    ? null
                    : FindStaticMethod(favorites, "IsSlotFavorited", typeof(int), typeof(int));
                if (favoritesReady == null || protectedItem == null || favorited == null)
                {
                    favoritesReady = null;
                    protectedItem = null;
                    favorited = null;
                }

                return new SlotLayoutAdapter(
                    isSlot, isItemInSlot, favoritesReady, protectedItem, favorited, visibleRows, inventoryWidth);
            }

            internal bool IsSlotApiReady()
            {
                // A width of 0, which is also what InvokeInt returns for a non-int result, or only
                // a hotbar row, marks the layout as not ready.
                return InventoryWidth > 0 && VisibleRows > HotbarRows;
            }

            internal bool IsSpecialSlot(int x, int y)
            {
                return InvokeBoolean(_isGridPositionASlot, new Vector2i(x, y));
            }

            internal bool IsItemInSlot(ItemDrop.ItemData item)
            {
                return InvokeBoolean(_isItemInSlot, item);
            }

            internal bool IsItemProtected(ItemDrop.ItemData item)
            {
                // Protection counts only while the favourites API reports ready. An exception from
                // IsProtected itself is not caught here and reaches the caller's catch.
                return FavoritesReady() && InvokeBoolean(_isItemProtected, item);
            }

            internal bool IsSlotFavorited(int x, int y)
            {
                return FavoritesReady() && InvokeBoolean(_isSlotFavorited, x, y);
            }

            /// <summary>
            /// Returns false when the favourites methods are absent or when IsReady throws, so
            /// favourites then protect nothing.
            /// </summary>
            private bool FavoritesReady()
            {
                if (_isFavoritesReady == null || _isItemProtected == null || _isSlotFavorited == null)
                {
                    return false;
                }
                try
                {
                    return InvokeBoolean(_isFavoritesReady);
                }
                catch
                {
                    return false;
                }
            }

            private static Type FindLoadedType(string fullName)
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    // The false argument makes a missing type return null instead of throwing. The
                    // first assembly that defines the name wins.
                    Type type = assemblies[i].GetType(fullName, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                return null;
            }

            private static MethodInfo FindStaticMethod(Type type, string name, params Type[] parameterTypes)
            {
                // Binds to the exact parameter types given. No types means only a parameterless
                // overload matches, and a null return means no match.
                return type.GetMethod(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, parameterTypes, null);
            }

            private static bool InvokeBoolean(MethodInfo method, params object[] args)
            {
                object result = method.Invoke(null, args);
                // A null or non-bool result counts as false.
                return result is bool && (bool)result;
            }

            private static int InvokeInt(MethodInfo method)
            {
                object result = method.Invoke(null, null);
                // A non-int or null result becomes 0, which IsSlotApiReady rejects.
                return result is int ? (int)result : 0;
            }
        }

        private sealed class SortPlayerCommand : Jotunn.Entities.ConsoleCommand
        {
            private readonly string _name;

            internal SortPlayerCommand(string name)
            {
                _name = name;
            }

            public override string Name
            {
                get { return _name; }
            }

            public override string Help
            {
                get { return "Sort movable player backpack items; hotbar, equipped items, EquipmentAndQuickSlots/ExtraSlots entries, and favorited slots are protected."; }
            }

            public override void Run(string[] args, Terminal context)
            {
                // No arguments sort normally, exactly one "reverse" argument (any case) reverses
                // the order, and anything else prints usage without sorting.
                bool hasArgs = args != null && args.Length > 0;
                bool reverse = hasArgs && args.Length == 1
                    && string.Equals(args[0], "reverse", StringComparison.OrdinalIgnoreCase);
                if (hasArgs && !reverse)
                {
                    Say("Usage: " + Name + " [reverse]", context);
                    return;
                }

                string reason;
                if (TrySort(InventoryGui.instance, reverse, out reason))
                {
                    Say("Sorted movable player backpack items.", context);
                }
                else
                {
                    Say(reason, context);
                }
            }

            public override List<string> CommandOptionList()
            {
                // Offers "reverse" as the only completion for the command's argument.
                return new List<string> { "reverse" };
            }
        }
    }
}

/*
 * Runs after the game redraws any inventory grid. It applies pin markers first, then the chest
 * filter or the player filter, depending on which grid of the inventory screen was redrawn.
 */
using HarmonyLib;

namespace SonicChestFilters
{
  [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
  internal static class InventoryGrid_UpdateInventory_Patch
  {
    private static void Postfix(InventoryGrid __instance, Inventory inventory)
    {
      InventoryGui gui = InventoryGui.instance;
      InventoryGrid containerGrid = GameAccess.Get<InventoryGrid>(gui, "m_containerGrid");
      InventoryGrid playerGrid = GameAccess.Get<InventoryGrid>(gui, "m_playerGrid");

      // The GameAccess reads above already tolerate a null gui; this return stops before the
      // filters run.
      if (gui == null) return;
      InventoryPinUi.Apply(__instance, inventory);
      if (__instance == containerGrid)
        ChestFilter.ApplyToGrid(__instance, inventory);
      else if (__instance == playerGrid)
        PlayerInventoryFilter.ApplyToGrid(__instance, inventory);
    }
  }
}

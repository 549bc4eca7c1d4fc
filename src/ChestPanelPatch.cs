/*
 * Hooks the inventory screen so the chest controls are built when it shows a chest, follow the
 * chest on each update, and are removed when it closes, which also releases any input block.
 */
using HarmonyLib;

namespace SonicChestFilters
{
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class InventoryGui_Show_ChestControls_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            ChestPanelUi.EnsureControls(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class InventoryGui_Update_ChestControls_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            ChestPanelUi.EnsureControls(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class InventoryGui_Hide_ChestControls_Patch
    {
        private static void Postfix()
        {
            ChestPanelUi.DestroyControls();
            FilterInputBlocker.ReleaseAll();
        }
    }
}

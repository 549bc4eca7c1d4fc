/*
 * Hooks the inventory screen so the backpack controls are built when it opens, kept placed on each
 * update, and removed when it closes.
 */
using HarmonyLib;

namespace SonicChestFilters
{
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class InventoryGui_Show_PlayerControls_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            PlayerInventoryPanelUi.EnsureControls(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class InventoryGui_Hide_PlayerControls_Patch
    {
        /// <summary>
        /// Both panes are closed before the screen hides; the controls are destroyed only after it
        /// has hidden, which also clears any active search.
        /// </summary>
        private static void Prefix()
        {
            PlayerInventoryPanelUi.CloseFilterPane();
            ChestPanelUi.CloseFilterPane();
        }

        private static void Postfix()
        {
            PlayerInventoryPanelUi.DestroyControls();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class InventoryGui_Update_PlayerControls_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            PlayerInventoryPanelUi.EnsureControls(__instance);
        }
    }
}

/*
 * Shows the player where items went by highlighting containers the way the game highlights a piece.
 */
using System.Collections.Generic;

namespace SonicChestFilters;

internal static class ItemLocate
{
    internal static void HighlightContainers(List<Container> containers)
    {
        for (int i = 0; i < containers.Count; i++)
        {
            WearNTear? piece = containers[i] == null ? null : containers[i].GetComponent<WearNTear>();
            if (piece != null)
            {
                piece.Highlight();
            }
        }
    }
}

/*
 * Finds the containers close enough to the player for Quick Stack.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SonicChestFilters;

internal static class NearbyContainers
{
    /// <summary>
    /// Straight-line distance in world units, inclusive. In the example host the player stays at
    /// the origin, so chests at about 4.5 and 3.6 units count and the one 30 units away does not.
    /// </summary>
    private const float Reach = 10f;

    internal static List<Container> Get(Player player)
    {
        List<Container> result = new List<Container>();
        // A null player gives an empty list, not null.
        if (player == null)
        {
            return result;
        }

        Vector3 origin = player.transform.position;
        // Every container in the scene is checked, each one measured from the player's position.
        foreach (Container container in Object.FindObjectsOfType<Container>())
        {
            if (container != null && Vector3.Distance(origin, container.transform.position) <= Reach)
            {
                result.Add(container);
            }
        }

        return result;
    }
}

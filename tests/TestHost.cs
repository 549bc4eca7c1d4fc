using System;
using System.IO;
using ExampleHost;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SonicChestFilters.Tests;

/// <summary>Loads the plug-in once, into a fresh config folder, and starts example-host worlds.</summary>
internal static class TestHost
{
    internal static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "scf-tests-" + Guid.NewGuid().ToString("N"));
    private static long _nextWorld = 1000;

    static TestHost()
    {
        HostWorld.LoadPlugin(ConfigPath);
    }

    internal static string ConfigFile => Path.Combine(ConfigPath, "com.jalvevel.valheim.sonicchestfilters.cfg");

    /// <summary>Each world has its own player name and world id, so pins and chest profiles never mix.</summary>
    internal static HostWorld Start(string playerName)
    {
        HostWorld world = new HostWorld(playerName, _nextWorld++);
        SortOptions.ResetPlayer();
        return world;
    }

    internal static bool IsDimmed(InventoryGrid grid, ItemDrop.ItemData item)
    {
        return grid.GetElement(item.m_gridPos.x, item.m_gridPos.y)!.m_icon.color.r < 1f;
    }

    internal static Vector2i At(int x, int y) => new Vector2i(x, y);
}

/*
 * Exercises the chest-side features through the example host: the chest name filter, the restock
 * and quick-stack buttons, how they behave with no chest open, input blocking by the filter field,
 * and the wildcard item matcher. Most tests start a fresh world, add items to "player" or "chest1"
 * to "chest3", and open the screen. They then drive controls by their object names and check
 * stacks, icon dimming and returned reasons. Dimming is read from the icon's red channel through
 * TestHost.IsDimmed.
 */
using System.Linq;
using ExampleHost;
using UnityEngine;
using Jotunn.Managers;
using Xunit;
using static SonicChestFilters.Tests.TestHost;

namespace SonicChestFilters.Tests;

public class ChestPanelTests
{
    /// <summary>
    /// "w*D" matches wood through the wildcard and case folding, so only stone's icon in the chest
    /// grid is dimmed, and the backpack grid is left alone by the chest filter. Closing the chest
    /// clears both the dimming and the shared ChestFilter.Query.
    /// </summary>
    [Fact]
    public void ChestFilterDimsNonMatchingChestItemsUntilTheChestCloses()
    {
        using HostWorld world = Start(nameof(ChestFilterDimsNonMatchingChestItemsUntilTheChestCloses));
        ItemDrop.ItemData wood = world.AddItem("chest1", "wood", 10);
        ItemDrop.ItemData stone = world.AddItem("chest1", "stone", 10);
        ItemDrop.ItemData backpackWood = world.AddItem("player", "wood", 10, At(0, 1));
        world.Open(1);

        world.Click("SonicChestFilters_ChestFilterButton");
        world.Type("SonicChestFilters_ChestSearch", "w*D");
        world.Leave();

        Assert.False(IsDimmed(world.Gui.m_containerGrid, wood));
        Assert.True(IsDimmed(world.Gui.m_containerGrid, stone));
        Assert.False(IsDimmed(world.Gui.m_playerGrid, backpackWood));

        world.Close();
        Assert.False(IsDimmed(world.Gui.m_containerGrid, stone));
        Assert.Equal(string.Empty, ChestFilter.Query);
    }

    /// <summary>
    /// Restock tops the pinned 7 wood up to 50 and the 45 stack up to 50, leaving chest 1 with 50 -
    /// 43 - 5 = 2. Quick stack then moves 45 wood out of the unpinned stack, so chest 1 ends with 2
    /// + 45 = 47 and its highlight count becomes 1.
    /// </summary>
    [Fact]
    public void QuickStackFillsNearbyOwnedChestsHoldingTheItem()
    {
        using HostWorld world = Start(nameof(QuickStackFillsNearbyOwnedChestsHoldingTheItem));
        ItemDrop.ItemData wood = world.AddItem("player", "wood", 45, At(0, 1));
        world.AddItem("player", "wood", 7, At(1, 1));
        ItemDrop.ItemData stone = world.AddItem("player", "stone", 30, At(2, 1));
        world.AddItem("player", "resin", 5, At(3, 1));
        world.AddItem("chest1", "wood", 50);
        world.AddItem("chest2", "stone", 1);
        world.AddItem("chest3", "resin", 1);
        world.AddItem("chest2", "wood", 10);
        world.Open(1);
        world.ClickPin(1, 1);
        // Giving chest 2's ZDO another owner makes that chest ineligible, which is why the stone
        // stays at 30 even though chest 2 holds stone.
        world.Chests[1].GetComponent<ZNetView>().GetZDO().m_owner = 99;
        // Restock fills the pinned wood first (43 units), then the other stack (5).
        world.Click("SonicChestFilters_ChestRestockButton");
        Assert.Equal(50, wood.m_stack);
        Assert.Equal(2, world.Chests[0].GetInventory().GetAllItems().Sum(i => i.m_stack));

        world.Click("SonicChestFilters_ChestQuickStackButton");

        // Chest 1 takes the wood above the 5 restocked units; the pinned wood stays, chest 2 is not
        // owned and chest 3 is out of reach.
        Assert.Equal(5, wood.m_stack);
        Assert.Equal(50, world.Player.GetInventory().GetItemAt(1, 1)!.m_stack);
        Assert.Equal(47, world.Chests[0].GetInventory().GetAllItems().Sum(i => i.m_stack));
        Assert.Equal(30, stone.m_stack);
        Assert.Equal(5, world.Player.GetInventory().GetItemAt(3, 1)!.m_stack);
        Assert.Equal(1, world.Chests[0].GetComponent<WearNTear>().m_highlightCount);
        Assert.Equal(0, world.Chests[1].GetComponent<WearNTear>().m_highlightCount);
    }

    /// <summary>
    /// Chest 1's two 30-arrow stacks fill the 60-arrow backpack stack to 100, so 40 arrows leave
    /// the chest and 20 remain.
    /// </summary>
    [Fact]
    public void RestockFillsBackpackStacksFromTheOpenChest()
    {
        using HostWorld world = Start(nameof(RestockFillsBackpackStacksFromTheOpenChest));
        ItemDrop.ItemData arrows = world.AddItem("player", "arrow", 60, At(0, 1));
        world.AddItem("chest1", "arrow", 30);
        world.AddItem("chest1", "arrow", 30);
        world.Open(1);

        world.Click("SonicChestFilters_ChestRestockButton");

        Assert.Equal(100, arrows.m_stack);
        Assert.Equal(20, world.Chests[0].GetInventory().GetAllItems().Sum(i => i.m_stack));
    }

    /// <summary>
    /// Open() with no chest shows only the inventory. Restock and chest sort fail with a reason,
    /// quick stack still returns true but reports no eligible chest, and no chest filter button is
    /// created.
    /// </summary>
    [Fact]
    public void TransfersWithoutAnOpenChestReportIt()
    {
        using HostWorld world = Start(nameof(TransfersWithoutAnOpenChestReportIt));
        world.Open();

        Assert.False(ChestTransferActions.Restock(world.Gui, out int moved, out string reason));
        Assert.Equal("No chest is open.", reason);
        Assert.False(ChestSort.TrySort(world.Gui, out string sortReason));
        Assert.Equal("No chest is open.", sortReason);
        Assert.True(ChestTransferActions.QuickStack(world.Gui, out moved, out string quickReason));
        Assert.Equal("No eligible nearby chests could accept backpack items.", quickReason);
        Assert.Null(GameObject.Find("SonicChestFilters_ChestFilterButton"));
    }

    /// <summary>
    /// Clicking a filter button focuses its field, which sets GUIManager.InputBlocked. Only one
    /// filter pane is open at a time, and hiding the screen releases both the block and the focus.
    /// </summary>
    [Fact]
    public void FocusedFilterFieldBlocksInputUntilTheScreenHides()
    {
        using HostWorld world = Start(nameof(FocusedFilterFieldBlocksInputUntilTheScreenHides));
        world.Open(2);

        world.Click("SonicChestFilters_ChestFilterButton");
        Assert.True(GUIManager.InputBlocked);
        Assert.True(SonicChestFiltersApi.IsFilterFieldFocused());

        // Opening the backpack filter closes the chest filter.
        world.Click("SonicChestFilters_PlayerFilterButton");
        Assert.Null(GameObject.Find("SonicChestFilters_ChestFilterPane"));
        Assert.True(SonicChestFiltersApi.IsFilterFieldFocused());

        world.Close();
        Assert.False(GUIManager.InputBlocked);
        Assert.False(SonicChestFiltersApi.IsFilterFieldFocused());
    }

    /// <summary>
    /// The pattern is checked against the localized name, here "Fine wood". "WOOD" matches
    /// regardless of case, '*' spans characters, '.' is literal so "f.d" fails, and a
    /// whitespace-only pattern matches everything.
    /// </summary>
    [Fact]
    public void PatternMatchesLocalizedNameIgnoringCaseWithWildcards()
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData();
        item.m_shared.m_name = "$item_fine_wood";
        Localization.instance.AddWord("item_fine_wood", "Fine wood");

        Assert.True(ItemMatch.ItemMatchesPattern(item, "WOOD", out string name));
        Assert.Equal("Fine wood", name);
        Assert.True(ItemMatch.ItemMatchesPattern(item, "f*d", out _));
        Assert.False(ItemMatch.ItemMatchesPattern(item, "f.d", out _));
        Assert.False(ItemMatch.ItemMatchesPattern(item, "stone", out _));
        Assert.True(ItemMatch.ItemMatchesPattern(item, "  ", out _));
    }
}

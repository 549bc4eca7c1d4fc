/*
 * Tests backpack and chest sorting: the sort buttons and the sortplayer command, the reasons for
 * refusing, and the options panes that write the player profile to the config file and chest
 * profiles to per-world files. It also tests the comparison and stack-merge rules beneath them.
 * Layouts are checked as strings built by Names, so a whole inventory is compared in one assert.
 * Several tests rely on TestHost.Start resetting the player profile.
 */
using System.IO;
using System.Linq;
using ExampleHost;
using Xunit;
using static SonicChestFilters.Tests.TestHost;

namespace SonicChestFilters.Tests;

public class SortTests
{
    /// <summary>
    /// Lists items by row, then column, as the name without its six-character "$item_" prefix, the
    /// stack, '@', x and y; 50 wood at column 2, row 1 prints "wood50@21".
    /// </summary>
    private static string Names(Inventory inventory)
    {
        return string.Join(" ", inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
            .Select(i => i.m_shared.m_name.Substring(6) + i.m_stack + "@" + i.m_gridPos.x + i.m_gridPos.y));
    }

    /// <summary>
    /// Wood 30 + 25 = 55 merges into 50 and 5. Sorted items fill row 1 from column 0 but skip the
    /// pinned slot (1,1), so axe lands at (0,1) and wood resumes at (2,1), while the bread in row 0
    /// is not moved.
    /// </summary>
    [Fact]
    public void SortButtonSortsMovableBackpackItemsAndMergesStacks()
    {
        using HostWorld world = Start(nameof(SortButtonSortsMovableBackpackItemsAndMergesStacks));
        world.AddItem("player", "wood", 30, At(5, 3));
        world.AddItem("player", "sword", 1, At(0, 1));
        world.AddItem("player", "bread", 2, At(3, 0));
        world.AddItem("player", "stone", 4, At(1, 1));
        world.AddItem("player", "axe", 1, At(6, 2));
        world.AddItem("player", "wood", 25, At(7, 3));
        world.Open();
        world.ClickPin(1, 1);

        world.Click("SonicChestFilters_PlayerSortButton");

        // Category then name: materials (axe, wood) before the weapon; wood merges to 50 and 5; the
        // pinned stone and the hotbar bread stay.
        Assert.Equal("bread2@30 axe1@01 stone4@11 wood50@21 wood5@31 sword1@41", Names(world.Player.GetInventory()));
    }

    [Fact]
    public void SortPlayerCommandReversesOrRefusesBadArguments()
    {
        using HostWorld world = Start(nameof(SortPlayerCommandReversesOrRefusesBadArguments));
        world.AddItem("player", "axe", 1, At(0, 1));
        world.AddItem("player", "wood", 1, At(1, 1));

        // "reverse" flips the order so wood comes before axe. A bad argument prints the usage line
        // to the chat buffer and leaves the layout as it was.
        world.Run("sortplayer reverse");
        Assert.Equal("wood1@01 axe1@11", Names(world.Player.GetInventory()));

        world.Run("sortplayer sideways");
        Assert.Equal("Usage: sortplayer [reverse]", world.Terminal.m_chatBuffer.Last());
        Assert.Equal("wood1@01 axe1@11", Names(world.Player.GetInventory()));
    }

    /// <summary>
    /// Each refusal returns false with its reason: the disabled setting for chest sort, a held
    /// m_dragItem for player sort, and a chest ZDO owned by id 99. The finally block puts Enabled
    /// back because every test shares the one loaded plug-in and its config.
    /// </summary>
    [Fact]
    public void SortRefusesWhenDisabledDraggingOrNotOwner()
    {
        using HostWorld world = Start(nameof(SortRefusesWhenDisabledDraggingOrNotOwner));
        world.Open(1);

        SonicChestFiltersPlugin.Enabled!.Value = false;
        try
        {
            Assert.False(ChestSort.TrySort(world.Gui, out string disabled));
            Assert.Equal("Sonic Chest Filters is disabled.", disabled);
        }
        finally
        {
            SonicChestFiltersPlugin.Enabled.Value = true;
        }

        world.Gui.m_dragItem = new ItemDrop.ItemData();
        Assert.False(PlayerInventorySort.TrySort(world.Gui, false, out string dragging));
        Assert.Equal("Cannot sort while dragging an item.", dragging);
        world.Gui.m_dragItem = null;

        world.Chests[0].GetComponent<ZNetView>().GetZDO().m_owner = 99;
        Assert.False(ChestSort.TrySort(world.Gui, out string owner));
        Assert.Equal("Cannot sort: not the chest owner.", owner);
    }

    [Fact]
    public void OptionsPaneChangesPlayerProfileInConfigFile()
    {
        using HostWorld world = Start(nameof(OptionsPaneChangesPlayerProfileInConfigFile));
        world.Open();
        world.Click("SonicChestFilters_PlayerSortOptionsButton");

        // The dropdown is set through GetFieldOptionIndex rather than the enum value, while the
        // config stores Primary as the enum's integer.
        world.Pick("SonicChestFilters_PlayerSortPrimary", SortOptions.GetFieldOptionIndex(SortField.Weight));
        world.Click("SonicChestFilters_PlayerSortDescending");

        string config = File.ReadAllText(ConfigFile);
        string playerSection = config.Substring(config.IndexOf("[Player Sorting]"));
        Assert.Contains("Primary = " + (int)SortField.Weight, playerSection);
        Assert.Contains("Descending = True", playerSection);
        Assert.Equal("Unit weight > Name (descending)",
            world.Find("SonicChestFilters_PlayerSortSummary").GetComponent<UnityEngine.UI.Text>().text);

        world.Click("SonicChestFilters_PlayerSortReset");
        Assert.Equal(SortField.Category, SortOptions.GetPlayerProfile().Primary);
    }

    /// <summary>
    /// Chest profiles are kept per chest and per world id, so setting chest 1 to Name leaves chest
    /// 2 at Category. Constructing a ZNet with another world id switches worlds, where chest 1 is
    /// back to Category, and switching back loads Name again.
    /// </summary>
    [Fact]
    public void ChestOptionsAreStoredPerWorldAndReloaded()
    {
        using HostWorld world = Start(nameof(ChestOptionsAreStoredPerWorldAndReloaded));
        Container chest = world.Chests[0];
        world.Open(1);
        world.Click("SonicChestFilters_ChestSortOptionsButton");
        world.Pick("SonicChestFilters_ChestSortPrimary", SortOptions.GetFieldOptionIndex(SortField.Name));
        Assert.Equal(SortField.Name, SortOptions.GetChestProfile(chest).Primary);
        Assert.Equal(SortField.Category, SortOptions.GetChestProfile(world.Chests[1]).Primary);

        long worldId = ZNet.instance!.GetWorldUID();
        new ZNet(worldId + 500000);
        Assert.Equal(SortField.Category, SortOptions.GetChestProfile(chest).Primary);
        new ZNet(worldId);
        Assert.Equal(SortField.Name, SortOptions.GetChestProfile(chest).Primary);

        // While the world's file can't be read, a change to another chest must not overwrite it.
        new ZNet(worldId + 500000);
        SortOptions.GetChestProfile(chest);
        string file = Path.Combine(ConfigPath, "SonicChestFilters", "ChestSortProfiles_" + worldId + ".txt");
        // The exclusive lock makes ChestSortProfiles_<worldId>.txt unreadable during the switch
        // back. Toggling chest 2 then must leave the file alone, and the reload after leaving and
        // returning confirms this by finding Name for chest 1.
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            new ZNet(worldId);
            SortOptions.ToggleChestDescending(world.Chests[1]);
        }
        new ZNet(worldId + 500000);
        SortOptions.GetChestProfile(chest);
        new ZNet(worldId);
        Assert.Equal(SortField.Name, SortOptions.GetChestProfile(chest).Primary);

        world.Click("SonicChestFilters_ChestSortReset");
        Assert.Equal(SortField.Category, SortOptions.GetChestProfile(chest).Primary);
    }

    /// <summary>
    /// With Descending on, chest 1's stone 20 + 40 = 60 splits into 50 and 10, and wood comes
    /// first. Items pack from (0,0) along row 0, and nothing spills into the empty backpack.
    /// </summary>
    [Fact]
    public void ChestSortButtonSortsByTheChestProfile()
    {
        using HostWorld world = Start(nameof(ChestSortButtonSortsByTheChestProfile));
        world.AddItem("chest1", "stone", 20, At(4, 1));
        world.AddItem("chest1", "wood", 5, At(2, 0));
        world.AddItem("chest1", "stone", 40, At(0, 1));
        world.Open(1);
        world.Click("SonicChestFilters_ChestSortOptionsButton");
        world.Click("SonicChestFilters_ChestSortDescending");

        world.Click("SonicChestFilters_ChestSortButton");

        Assert.Equal("wood5@00 stone10@10 stone50@20", Names(world.Chests[0].GetInventory()));
        Assert.Equal(string.Empty, Names(world.Player.GetInventory()));
    }

    /// <summary>
    /// Builds a bare item in row 1 at column x with only name, type, quality and food set, for
    /// comparisons that need no inventory.
    /// </summary>
    private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, int quality = 1, int x = 0, float food = 0f)
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_quality = quality, m_gridPos = At(x, 1) };
        item.m_shared.m_name = name;
        item.m_shared.m_itemType = type;
        item.m_shared.m_food = food;
        return item;
    }

    /// <summary>
    /// Descending reverses only the profile's fields: with Category then Name, the consumable sorts
    /// ahead when descending and behind when ascending. The tie-breaks keep their direction, so
    /// quality 3 comes before quality 1 and column 0 before column 4 even when descending.
    /// </summary>
    [Fact]
    public void CompareAppliesChosenFieldsThenFixedTieBreaks()
    {
        SortProfile profile = new SortProfile { Primary = SortField.Category, Secondary = SortField.Name, Tertiary = SortField.None, Descending = true };
        ItemDrop.ItemData material = Item("b", ItemDrop.ItemData.ItemType.Material);
        ItemDrop.ItemData consumable = Item("a", ItemDrop.ItemData.ItemType.Consumable, food: 10f);
        // Descending reverses the chosen fields only.
        Assert.True(SortOptions.Compare(consumable, material, profile) < 0);
        profile.Descending = false;
        Assert.True(SortOptions.Compare(material, consumable, profile) < 0);

        // Equal chosen fields fall back to higher quality first, then grid position.
        ItemDrop.ItemData low = Item("b", ItemDrop.ItemData.ItemType.Material, 1, 0);
        ItemDrop.ItemData high = Item("b", ItemDrop.ItemData.ItemType.Material, 3, 5);
        profile.Descending = true;
        Assert.True(SortOptions.Compare(high, low, profile) < 0);
        Assert.True(SortOptions.Compare(material, Item("b", ItemDrop.ItemData.ItemType.Material, 1, 4), profile) < 0);

        // Food first puts food ahead, whatever its category.
        SortProfile food = new SortProfile { Primary = SortField.FoodFirst, Secondary = SortField.None, Tertiary = SortField.None };
        Assert.True(SortOptions.Compare(consumable, material, food) < 0);
    }

    /// <summary>
    /// Wood clones with a max stack of 50 stack only while quality and variant match. The sword,
    /// whose max stack is never set here, does not stack even with its own clone.
    /// </summary>
    [Fact]
    public void StacksMergeOnlyForSameStackableItemQualityAndVariant()
    {
        ItemDrop.ItemData wood = Item("$item_wood", ItemDrop.ItemData.ItemType.Material);
        wood.m_shared.m_maxStackSize = 50;
        ItemDrop.ItemData sameWood = wood.Clone();
        ItemDrop.ItemData betterWood = wood.Clone();
        betterWood.m_quality = 2;
        ItemDrop.ItemData otherVariant = wood.Clone();
        otherVariant.m_variant = 1;
        ItemDrop.ItemData sword = Item("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon);

        Assert.True(ChestSort.CanStackTogether(wood, sameWood));
        Assert.False(ChestSort.CanStackTogether(wood, betterWood));
        Assert.False(ChestSort.CanStackTogether(wood, otherVariant));
        Assert.False(ChestSort.CanStackTogether(sword, sword.Clone()));
    }
}

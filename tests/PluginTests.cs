/*
 * Checks the plug-in's setup and its backpack features in the example host: BepInEx registration,
 * the written config file, Harmony patches and terminal commands, the backpack filter pane,
 * per-character pin files, migration of item pins, and the input test command. Every world comes
 * from TestHost.Start with the player name passed in, and that name is what the pin files are
 * keyed on.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ExampleHost;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using static SonicChestFilters.Tests.TestHost;

namespace SonicChestFilters.Tests;

public class PluginTests
{
    /// <summary>
    /// The config file is read from the temporary folder that TestHost loads the plug-in into, and
    /// the patch check ties the InventoryGui.Show patch to the plug-in's Harmony id.
    /// </summary>
    [Fact]
    public void PluginLoadsSettingsPatchesAndCommands()
    {
        using HostWorld world = Start(nameof(PluginLoadsSettingsPatchesAndCommands));

        Assert.True(Chainloader.PluginInfos.ContainsKey("com.jalvevel.valheim.sonicchestfilters"));
        string config = File.ReadAllText(ConfigFile);
        Assert.Contains("[General]", config);
        Assert.Contains("Enabled = True", config);
        Assert.Contains("[Player Sorting]", config);
        // The legacy chest merge key moves to the Sorting section.
        Assert.Contains("[Sorting]", config);
        Assert.DoesNotContain("Legacy setting", config);
        Assert.Contains("com.jalvevel.valheim.sonicchestfilters",
            Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "Show")).Owners);
        Assert.True(Terminal.commands.ContainsKey("sortplayer"));
        Assert.True(Terminal.commands.ContainsKey("scf_inputtest"));
    }

    [Fact]
    public void BackpackFilterDimsAndRestoresIcons()
    {
        using HostWorld world = Start(nameof(BackpackFilterDimsAndRestoresIcons));
        ItemDrop.ItemData wood = world.AddItem("player", "wood", 10, At(0, 1));
        ItemDrop.ItemData stone = world.AddItem("player", "stone", 10, At(1, 1));
        // A canvas scaler scales the game's canvas and the front canvas alike; the pane keeps its size.
        world.Gui.transform.localScale = GUIManager.CustomGUIFront!.transform.localScale = new Vector3(1.5f, 1.5f, 1.5f);
        world.Open();
        Transform front = GUIManager.CustomGUIFront.transform;
        // With the front canvas at 1.5, a lossy scale of 1.5 on its last child means that child
        // adds no scale of its own.
        Assert.Equal(1.5f, front.GetChild(front.childCount - 1).lossyScale.x);

        world.Click("SonicChestFilters_PlayerFilterButton");
        Assert.Equal(1.5f, world.Find("SonicChestFilters_PlayerAdvancedPane").transform.lossyScale.x);
        front.localScale = Vector3.one;
        // "STO" matches stone regardless of case, so applying it dims the wood and leaves the
        // stone lit, and Clear then undoes the dimming.
        world.Type("SonicChestFilters_PlayerSearch", "STO");
        world.Click("SonicChestFilters_PlayerApply");
        Assert.True(IsDimmed(world.Gui.m_playerGrid, wood));
        Assert.False(IsDimmed(world.Gui.m_playerGrid, stone));

        world.Click("SonicChestFilters_PlayerClear");
        Assert.False(IsDimmed(world.Gui.m_playerGrid, wood));
    }

    /// <summary>
    /// Pins are stored under PinDataDirectory/Pins in a file named from the first 32 characters of
    /// the character name plus a suffix. A second character sharing that prefix still gets no pins.
    /// Later worlds reuse the first name, and the pin at (2,1) holds for a different item placed
    /// there, so the pin belongs to the slot.
    /// </summary>
    [Fact]
    public void PinnedSlotIsSavedPerCharacterAndReloaded()
    {
        string name = nameof(PinnedSlotIsSavedPerCharacterAndReloaded);
        using (HostWorld world = Start(name))
        {
            ItemDrop.ItemData wood = world.AddItem("player", "wood", 10, At(2, 1));
            world.Open();
            world.ClickPin(2, 1);
            Assert.True(SonicChestFiltersApi.IsItemPinned(wood));
            Assert.Single(Directory.GetFiles(Path.Combine(SonicChestFiltersPlugin.PinDataDirectory, "Pins"), name.Substring(0, 32) + "-*.pins"));
        }

        // Another character has no pins; the first one gets its pin back from the file.
        using (HostWorld other = Start(name + "Other"))
        {
            Assert.False(SonicChestFiltersApi.IsItemPinned(other.AddItem("player", "wood", 10, At(2, 1))));
        }
        // A file that can't be read when the screen opens is not overwritten by the next pin.
        string file = Directory.GetFiles(Path.Combine(SonicChestFiltersPlugin.PinDataDirectory, "Pins"), name.Substring(0, 32) + "-*.pins")[0];
        using (HostWorld locked = Start(name))
        {
            // The exclusive lock makes the pin file unreadable while the screen opens. The pin
            // added at (3,1) afterwards must not replace the saved (2,1) pin, which the last world
            // checks.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                locked.Open();
            }
            locked.ClickPin(3, 1);
        }

        using (HostWorld again = Start(name))
        {
            Assert.True(SonicChestFiltersApi.IsItemPinned(again.AddItem("player", "stone", 3, At(2, 1))));
            // The hotbar row is never pinnable.
            again.Open();
            // Element (2, 0) lies in row 0, the hotbar, and has no pin control child.
            Assert.Null(again.Gui.m_playerGrid.GetElement(2, 0)!.m_button.transform.Find("SonicChestFilters_PinControl"));
        }
    }

    [Fact]
    public void LegacyItemPinMigratesToSlotPin()
    {
        string name = nameof(LegacyItemPinMigratesToSlotPin);
        using HostWorld world = Start(name);
        ItemDrop.ItemData wood = world.AddItem("player", "wood", 10, At(4, 2));
        // The legacy pin is a custom-data entry keyed by the plug-in id, ".pin." and the character
        // name. Opening the screen turns it into a slot pin and removes the entry.
        wood.m_customData["com.jalvevel.valheim.sonicchestfilters.pin." + name] = "1";

        world.Open();

        Assert.True(SonicChestFiltersApi.IsItemPinned(wood));
        Assert.Empty(wood.m_customData);
    }

    [Fact]
    public void InputTestCommandOpensPanelAndReportsTypedValues()
    {
        using HostWorld world = Start(nameof(InputTestCommandOpensPanelAndReportsTypedValues));
        world.NewOutput();

        world.Run("scf_inputtest");
        world.Type("SonicChestFilters_InputFieldTestField", "hello");

        var output = world.NewOutput();
        Assert.Contains(output, line => line.StartsWith("Input test panel opened."));
        Assert.Contains(output, line => line.EndsWith("Input test value changed: 'hello'."));
    }
}

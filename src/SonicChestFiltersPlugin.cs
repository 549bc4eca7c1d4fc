/*
 * The BepInEx entry point. Awake keeps the logger, binds the general settings and the sort
 * settings, applies every Harmony patch of this assembly and registers the console commands.
 * Other classes read the settings and the logger through the static members.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SonicChestFilters;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class SonicChestFiltersPlugin : BaseUnityPlugin
{
    internal const string PluginGuid = "com.jalvevel.valheim.sonicchestfilters";
    internal const string PluginName = "Sonic Chest Filters";
    internal const string PluginVersion = "1.0.0";

    internal static ManualLogSource? ModLogger { get; private set; }

    internal static ConfigEntry<bool>? Enabled { get; private set; }

    internal static ConfigEntry<bool>? SlotPinning { get; private set; }

    internal static ConfigEntry<bool>? PreferPinnedStacks { get; private set; }

    /// <summary>Pins need the plug-in and the pin setting both on.</summary>
    internal static bool PinningEnabled => Enabled != null && Enabled.Value && SlotPinning != null && SlotPinning.Value;

    /// <summary>Per-character pins and per-world chest sort options are kept under this folder.</summary>
    internal static string PinDataDirectory => Path.Combine(Paths.ConfigPath, "SonicChestFilters");

    internal static void Debug(string message)
    {
        ModLogger?.LogDebug(message);
    }

    private void Awake()
    {
        ModLogger = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "Enable chest and backpack filters, sorting, pins and transfers.");
        SlotPinning = Config.Bind("General", "SlotPinning", true, "Show pin markers on backpack slots; pinned slots are kept by sorting and transfers.");
        PreferPinnedStacks = Config.Bind("General", "PreferPinnedStacks", true, "Fill pinned stacks first when merging and restocking.");
        SortOptions.Initialize(Config);
        new Harmony(PluginGuid).PatchAll(typeof(SonicChestFiltersPlugin).Assembly);
        PlayerInventorySort.RegisterCommand();
        InputFieldTestPanel.RegisterCommand();
        Debug(PluginName + " " + PluginVersion + " loaded.");
    }
}

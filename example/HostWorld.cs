/*
 * The example host's world: it does the game's part and no more. It loads the plug-in from its
 * file as BepInEx would, makes a local player, three chests (two within reach, one far away),
 * items from typed names, and the inventory screen, and acts on the screen as a player would:
 * clicking named buttons, typing into named fields, picking dropdown entries and pin markers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ExampleHost;

public sealed class HostWorld : IDisposable
{
    private const string PinControlName = "SonicChestFilters_PinControl";

    /// <summary>Typed item names the host knows; any other name becomes a material stacking to 50.</summary>
    private static readonly Dictionary<string, Action<ItemDrop.ItemData.SharedData>> KnownItems = new()
    {
        ["sword"] = s => { s.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon; s.m_maxStackSize = 1; s.m_weight = 2f; },
        ["bread"] = s => { s.m_itemType = ItemDrop.ItemData.ItemType.Consumable; s.m_maxStackSize = 10; s.m_food = 23f; s.m_foodStamina = 70f; },
        ["arrow"] = s => { s.m_itemType = ItemDrop.ItemData.ItemType.Ammo; s.m_maxStackSize = 100; s.m_weight = 0.1f; },
    };

    private readonly List<GameObject> _objects = new List<GameObject>();
    private int _logShown;
    private int _terminalShown;

    /// <summary>Loads the plug-in once per process, with its config under configPath.</summary>
    public static void LoadPlugin(string configPath)
    {
        if (Chainloader.PluginInfos.Count > 0)
        {
            return;
        }

        BepInEx.Paths.ConfigPath = configPath;
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "SonicChestFilters.dll"));
    }

    public HostWorld(string playerName, long worldId)
    {
        new ZNet(worldId);
        Add(new GameObject("EventSystem", typeof(EventSystem)));
        Terminal = Add(new GameObject("Console", typeof(Terminal))).GetComponent<Terminal>();
        Gui = Add(new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui))).GetComponent<InventoryGui>();
        Player = Add(new GameObject(playerName, typeof(Player))).GetComponent<Player>();
        Player.m_playerName = playerName;
        Player.SetLocalPlayer();
        Vector3[] places = { new Vector3(2f, 0f, 4f), new Vector3(-3f, 0f, 2f), new Vector3(30f, 0f, 0f) };
        for (int i = 0; i < places.Length; i++)
        {
            GameObject chest = Add(new GameObject("Chest " + (i + 1), typeof(ZNetView), typeof(Container), typeof(WearNTear)));
            chest.transform.position = places[i];
            Chests.Add(chest.GetComponent<Container>());
        }
    }

    public Player Player { get; }
    public InventoryGui Gui { get; }
    public Terminal Terminal { get; }
    public List<Container> Chests { get; } = new List<Container>();

    private GameObject Add(GameObject gameObject)
    {
        _objects.Add(gameObject);
        return gameObject;
    }

    /// <summary>target is "player" or "chestN"; without a slot the stack takes the first empty one.</summary>
    public ItemDrop.ItemData AddItem(string target, string name, int count = 1, Vector2i? slot = null)
    {
        Inventory inventory = InventoryOf(target);
        string key = name.ToLowerInvariant();
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = count };
        item.m_shared.m_name = "$item_" + key;
        item.m_shared.m_maxStackSize = 50;
        if (KnownItems.TryGetValue(key, out Action<ItemDrop.ItemData.SharedData>? shape))
        {
            shape(item.m_shared);
        }
        Localization.instance.AddWord("item_" + key, char.ToUpperInvariant(key[0]) + key.Substring(1));
        bool added = slot.HasValue ? inventory.AddItem(item, slot.Value) : inventory.AddItem(item);
        if (!added)
        {
            throw new InvalidOperationException("No room for " + name + " in " + target + ".");
        }
        Update();
        return item;
    }

    public Inventory InventoryOf(string target)
    {
        if (target == "player")
        {
            return Player.GetInventory();
        }
        if (target.StartsWith("chest") && int.TryParse(target.Substring(5), out int n) && n >= 1 && n <= Chests.Count)
        {
            return Chests[n - 1].GetInventory();
        }
        throw new ArgumentException("Unknown target " + target + "; use player or chest1 to chest" + Chests.Count + ".");
    }

    /// <summary>Opens the inventory screen with chest n, or alone when n is 0.</summary>
    public void Open(int chest = 0)
    {
        Gui.Show(chest == 0 ? null : Chests[chest - 1]);
        Update();
    }

    public void Close() => Gui.Hide();

    /// <summary>One frame of the game.</summary>
    public void Update() => Gui.Update();

    public GameObject Find(string name)
    {
        return GameObject.Find(name) ?? throw new ArgumentException("No visible object named " + name + ".");
    }

    /// <summary>A left click on a named button or toggle.</summary>
    public void Click(string name)
    {
        Click(Find(name));
    }

    private void Click(GameObject target)
    {
        PointerEventData click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        ExecuteEvents.Execute(target, click, ExecuteEvents.pointerClickHandler);
        Update();
    }

    /// <summary>Selects the named field and types the text into it; the edit ends on Leave.</summary>
    public void Type(string name, string text)
    {
        Focus(name);
        Find(name).GetComponent<InputField>().text = text;
        Update();
    }

    public void Focus(string name)
    {
        EventSystem.current!.SetSelectedGameObject(Find(name));
        Update();
    }

    public void Leave()
    {
        EventSystem.current!.SetSelectedGameObject(null);
        Update();
    }

    public void Pick(string name, int index)
    {
        Find(name).GetComponent<Dropdown>().value = index;
        Update();
    }

    /// <summary>A left click on the pin marker of a backpack slot.</summary>
    public void ClickPin(int x, int y)
    {
        InventoryElement? element = Gui.m_playerGrid.GetElement(x, y);
        Transform? pin = element?.m_button.transform.Find(PinControlName);
        if (pin == null)
        {
            throw new ArgumentException("Slot (" + x + "," + y + ") has no pin marker.");
        }
        Click(pin.gameObject);
    }

    public void Run(string command)
    {
        Terminal.TryRunCommand(command);
        Update();
    }

    /// <summary>Each grid on screen: item, count, position, and whether it is dimmed or pinned.</summary>
    public string Describe()
    {
        StringBuilder text = new StringBuilder();
        DescribeGrid(text, "Backpack", Gui.m_playerGrid, Player.GetInventory());
        if (Gui.m_currentContainer != null)
        {
            DescribeGrid(text, Gui.m_currentContainer.name, Gui.m_containerGrid, Gui.m_currentContainer.GetInventory());
        }
        return text.ToString();
    }

    private static void DescribeGrid(StringBuilder text, string title, InventoryGrid grid, Inventory inventory)
    {
        text.AppendLine(title + ":");
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
        {
            InventoryElement? element = grid.GetElement(item.m_gridPos.x, item.m_gridPos.y);
            bool dimmed = element != null && element.m_icon.color.r < 1f;
            bool pinned = SonicChestFilters.SonicChestFiltersApi.IsItemPinned(item);
            text.AppendLine("  " + Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack + " at "
                + item.m_gridPos + (dimmed ? " dimmed" : string.Empty) + (pinned ? " pinned" : string.Empty));
        }
    }

    /// <summary>Log and console lines written since the last call.</summary>
    public List<string> NewOutput()
    {
        List<string> lines = BepInEx.Logging.Logger.Lines.Skip(_logShown).Concat(Terminal.m_chatBuffer.Skip(_terminalShown)).ToList();
        _logShown = BepInEx.Logging.Logger.Lines.Count;
        _terminalShown = Terminal.m_chatBuffer.Count;
        return lines;
    }

    public void Dispose()
    {
        Gui.Hide();
        foreach (GameObject gameObject in _objects)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

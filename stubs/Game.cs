/*
 * Stand-in for the game the mod plugs into, which no registry serves. Only the members the mod and
 * the example host call: items and grid inventories that really hold, stack and move them; the
 * local player, chests with a network view and a record of ownership, the world id; the inventory
 * screen with its player and chest grids, whose UpdateInventory rebuilds the slot elements from the
 * inventory; the console terminal that runs registered commands; localization by token; and the
 * piece highlight, which only records that it was asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + "," + y + ")";
}

public static class Skills
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8 }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Ammo = 9, Trophy = 13, Misc = 16 }

        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public Skills.SkillType m_skillType;
            public string m_ammoType = string.Empty;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public int m_maxStackSize = 1;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_armor;
            public float m_armorPerLevel;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }
}

/// <summary>A width by height grid holding at most one item stack a slot.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;
    public Action? m_onChanged;

    public Inventory(string name, Sprite? bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData? GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Puts the stack in the first empty slot, reading row by row; false when full.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return AddItem(item, new Vector2i(x, y));
            }
        }
        return false;
    }

    /// <summary>Puts the stack at a slot that must be inside the grid and empty.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>
    /// Moves up to amount units of an item of fromInventory to slot (x, y): onto a stack of the same
    /// item, quality and variant as far as it has room, or as a new stack into an empty slot. The
    /// source shrinks by what moved and leaves its inventory when empty.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height
            || !fromInventory.m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData? target = GetItemAt(x, y);
        if (target == item) return false;
        if (target != null)
        {
            if (target.m_shared.m_name != item.m_shared.m_name || target.m_quality != item.m_quality
                || target.m_variant != item.m_variant) return false;
            amount = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (amount <= 0) return false;
            target.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        item.m_stack -= amount;
        if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        Changed();
        return true;
    }

    private void Changed() => m_onChanged?.Invoke();
}

public class Player : MonoBehaviour
{
    public static Player? m_localPlayer;
    public string m_playerName = string.Empty;
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public void SetLocalPlayer() { m_localPlayer = this; }
    public Inventory GetInventory() => m_inventory;
    public string GetPlayerName() => m_playerName;
}

public class ZDO
{
    /// <summary>The id of this peer; a ZDO whose m_owner differs belongs to another player.</summary>
    public static long LocalPeer = 1;
    public long m_owner = LocalPeer;
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public bool IsOwner() => m_owner == LocalPeer;
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string? value) ? value : defaultValue;
    public void Set(string name, string value) { m_strings[name] = value; }
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.IsOwner();
}

public class ZNet
{
    public static ZNet? instance;
    private readonly long m_worldUid;

    public ZNet(long worldUid)
    {
        m_worldUid = worldUid;
        instance = this;
    }

    public long GetWorldUID() => m_worldUid;
}

/// <summary>A chest; it reads its ZNetView from its own game object, so that is added first.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    private ZNetView? m_nview;
    private Inventory? m_inventory;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, m_width, m_height);
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
}

public class WearNTear : MonoBehaviour
{
    public int m_highlightCount;

    public void Highlight() { m_highlightCount++; }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value) { m_words[key] = value; }

    /// <summary>Replaces each $token with its word; an unknown token stays as written.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text ?? string.Empty, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string? word) ? word : m.Value);
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public string FullLine { get; }
        public string[] Args { get; }
        public Terminal Context { get; }
    }

    /// <summary>Creating a command registers it under its name, replacing any earlier one.</summary>
    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public void AddString(string text) { m_chatBuffer.Add(text); }

    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0) return;
        if (commands.TryGetValue(args.Args[0], out ConsoleCommand? command)) command.RunAction(args);
        else AddString("Unknown command: " + args.Args[0]);
    }
}

public class Chat : Terminal
{
    public static Chat? instance;

    private void Awake() { instance = this; }
}

/// <summary>One slot of an inventory grid: its button, item icon and whether an item fills it.</summary>
public class InventoryElement
{
    public InventoryElement(GameObject go, Vector2i position)
    {
        m_go = go;
        Position = position;
        m_button = go.GetComponent<Button>();
        m_icon = go.transform.GetChild(0).GetComponent<Image>();
    }

    public GameObject m_go;
    public Vector2i Position { get; }
    public Button m_button;
    public Image m_icon;
    public bool m_used;
}

public class InventoryGrid : MonoBehaviour
{
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public InventoryElement? GetElement(int x, int y) => m_elements.FirstOrDefault(e => e.Position.x == x && e.Position.y == y);

    /// <summary>Rebuilds one element a slot when the grid size changes, then marks the used slots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player? player, ItemDrop.ItemData? dragItem)
    {
        if (m_elements.Count != inventory.GetWidth() * inventory.GetHeight())
        {
            foreach (InventoryElement old in m_elements) Destroy(old.m_go);
            m_elements.Clear();
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    GameObject slot = new GameObject("Slot " + x + "," + y, typeof(RectTransform), typeof(Image), typeof(Button));
                    slot.transform.SetParent(transform, false);
                    new GameObject("icon", typeof(RectTransform), typeof(Image)).transform.SetParent(slot.transform, false);
                    m_elements.Add(new InventoryElement(slot, new Vector2i(x, y)));
                }
            }
        }
        foreach (InventoryElement element in m_elements)
        {
            element.m_used = inventory.GetItemAt(element.Position.x, element.Position.y) != null;
            element.m_icon.enabled = element.m_used;
        }
    }
}

/// <summary>The inventory screen: a player panel with its grid, and a chest panel shown with a chest.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui? instance;
    public RectTransform m_player = null!;
    public RectTransform m_container = null!;
    public TMP_Text? m_weight;
    public TMP_Text? m_armor;
    public InventoryGrid m_playerGrid = null!;
    public InventoryGrid m_containerGrid = null!;
    public Container? m_currentContainer;
    public GameObject? m_dragGo;
    public ItemDrop.ItemData? m_dragItem;

    private void Awake()
    {
        instance = this;
        m_player = CreatePanel("Player", out m_playerGrid);
        m_container = CreatePanel("Container", out m_containerGrid);
    }

    private RectTransform CreatePanel(string name, out InventoryGrid grid)
    {
        GameObject panel = new GameObject(name, typeof(RectTransform), typeof(InventoryGrid));
        panel.transform.SetParent(transform, false);
        ((RectTransform)panel.transform).sizeDelta = new Vector2(570f, 300f);
        panel.SetActive(false);
        grid = panel.GetComponent<InventoryGrid>();
        return (RectTransform)panel.transform;
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container? container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_player.gameObject.SetActive(true);
        m_container.gameObject.SetActive(container != null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        m_player.gameObject.SetActive(false);
    }

    /// <summary>One frame of the open screen: both grids are drawn again from their inventories.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Player? player = Player.m_localPlayer;
        if (!m_player.gameObject.activeSelf || player == null) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }
}

/*
 * Adds a small pushpin control to each pinnable slot of the local player's inventory grid, and
 * removes such controls from other grids or when pinning is off. Apply is the entry point: it runs
 * legacy pin migration, creates or reuses one control per slot and binds it to that slot's
 * coordinates and item. The bound PinControlClickHandler toggles the pin on left click through
 * InventoryPins and hands other mouse buttons to the slot underneath. Sprites for the pinned and
 * unpinned states are loaded once from embedded raw pixel data and cached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SonicChestFilters;

// Visual/hit-tested pin controls for player slots. Non-left clicks on the
// control are forwarded back to the original game inventory handlers.
internal static class InventoryPinUi
{
    private const string PinControlName = "SonicChestFilters_PinControl";

    private static readonly Sprite?[] PinSprites = new Sprite?[2];

    internal static void Apply(InventoryGrid grid, Inventory inventory)
    {
        if (grid == null || inventory == null) return;
        // The grid's slot elements are read from its m_elements field by name through GameAccess.
        List<InventoryElement> elements = GameAccess.Get<List<InventoryElement>>(grid, "m_elements");
        if (elements == null) return;
        bool playerGrid = Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory();
        // Migration always targets the local player's inventory, even when this grid shows a
        // container; after the first pass it returns at once.
        if (SonicChestFiltersPlugin.PinningEnabled && Player.m_localPlayer != null)
            InventoryPins.MigrateLegacyPlayerPins(Player.m_localPlayer.GetInventory());
        if (SonicChestFiltersPlugin.PinningEnabled && !playerGrid) InventoryPins.ClearLegacyItemPinData(inventory);

        // Controls left from an earlier binding are destroyed here, so a container grid or a
        // disabled feature shows none.
        if (!SonicChestFiltersPlugin.PinningEnabled || !playerGrid)
        {
            for (int i = 0; i < elements.Count; i++)
            {
                InventoryElement element = elements[i];
                if (element == null || element.m_button == null) continue;
                Transform existing = element.m_button.transform.Find(PinControlName);
                if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);
            }
            return;
        }

        for (int i = 0; i < elements.Count; i++)
        {
            InventoryElement element = elements[i];
            if (element == null || element.m_button == null) continue;
            ItemDrop.ItemData? item = inventory.GetItemAt(element.Position.x, element.Position.y);
            // Pinnability comes from the sorter for each slot, so a slot that stops being pinnable
            // loses its control on the next Apply.
            bool pinEnabled = PlayerInventorySort.CanPinSlot(inventory, element.Position.x, element.Position.y);
            Transform? existing = element.m_button.transform.Find(PinControlName);
            if (!pinEnabled)
            {
                if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);
                continue;
            }
            PinControlClickHandler? handler = null;
            Image? icon = null;
            if (existing != null)
            {
                handler = existing.GetComponent<PinControlClickHandler>();
                icon = existing.GetComponent<Image>();
                // A control missing either component is rebuilt rather than patched.
                if (handler == null || icon == null) { UnityEngine.Object.Destroy(existing.gameObject); existing = null; }
            }
            if (existing == null) CreateControl(element.m_button.transform, out handler, out icon);
            // Rebinding on each Apply refreshes the stored item and pin state, which the handler
            // does not track on its own.
            if (handler != null && icon != null) handler.Bind(inventory, element.Position.x, element.Position.y, item, icon);
        }
    }

    private static void CreateControl(Transform parent, out PinControlClickHandler? handler, out Image? icon)
    {
        GameObject control = new GameObject(PinControlName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(PinControlClickHandler));
        control.transform.SetParent(parent, false);
        RectTransform rt = control.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f); rt.pivot = new Vector2(0f, 1f);
        // An 18x18 square in the slot's top-left corner, inset by one unit; raycastTarget lets it
        // catch clicks before the slot button does.
        rt.anchoredPosition = new Vector2(1f, -1f); rt.sizeDelta = new Vector2(18f, 18f);
        icon = control.GetComponent<Image>(); icon!.sprite = GetPinSprite(false); icon.preserveAspect = true; icon.raycastTarget = true;
        handler = control.GetComponent<PinControlClickHandler>();
    }

    internal static Sprite? GetPinSprite(bool pinned)
    {
        int index = pinned ? 1 : 0;
        if (PinSprites[index] != null) return PinSprites[index];
        string name = pinned ? "SonicChestFilters.assets.pushpin.rgba" : "SonicChestFilters.assets.pushpin-muted.rgba";
        // Each resource holds raw 64x64 RGBA32 pixels with no image header (16384 bytes), as
        // LoadRawTextureData expects; Apply(false, true) skips mipmaps and drops the CPU-side
        // copy. A missing resource throws instead of returning null.
        using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (stream == null) throw new InvalidOperationException("Embedded pushpin image is missing.");
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                stream.CopyTo(ms);
                Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                texture.LoadRawTextureData(ms.ToArray()); texture.Apply(false, true);
                texture.name = pinned ? "SonicChestFilters_PushpinActive" : "SonicChestFilters_PushpinInactive";
                texture.filterMode = FilterMode.Bilinear;
                // At 64 pixels per unit the sprite is one unit wide; it is cached for this state,
                // so later calls skip the load.
                PinSprites[index] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 64f);
                PinSprites[index]!.name = texture.name;
            }
        }
        return PinSprites[index];
    }

}

internal sealed class PinControlClickHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
{
    private Inventory? _inventory;
    private Image? _icon;
    private int _x, _y;
    private bool _hasItem, _pinned, _hovered;

    internal void Bind(Inventory inventory, int x, int y, ItemDrop.ItemData? item, Image icon)
    {
        _inventory = inventory; _icon = icon; _x = x; _y = y; _hasItem = item != null;
        _pinned = InventoryPins.IsSlotPinned(inventory, x, y);
        RefreshVisual();
    }

    private void RefreshVisual()
    {
        if (_icon == null) return;
        _icon.sprite = InventoryPinUi.GetPinSprite(_pinned); _icon.preserveAspect = true;
        // A pinned slot or one holding an item shows the icon fully; an empty unpinned slot keeps
        // it invisible but still clickable, rising to 0.72 alpha while hovered.
        float alpha = _pinned || _hasItem ? 1f : _hovered ? 0.72f : 0f;
        _icon.color = new Color(1f, 1f, 1f, alpha);
    }
    public void OnPointerEnter(PointerEventData eventData) { _hovered = true; RefreshVisual(); }
    public void OnPointerExit(PointerEventData eventData) { _hovered = false; RefreshVisual(); }

    // Forward every non-left button (middle-click, right-click) to the element's real
    // handler within the same Down/Up/Click callbacks this overlay receives. The left
    // button stays ours for the pin toggle.
    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
            Forward<IPointerDownHandler>(eventData, ExecuteEvents.pointerDownHandler);
    }
    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
            Forward<IPointerUpHandler>(eventData, ExecuteEvents.pointerUpHandler);
    }
    public void OnPointerClick(PointerEventData eventData)
    {
        // The shown state follows ToggleSlot's return, so a refused pin keeps the muted icon.
        if (eventData.button == PointerEventData.InputButton.Left) { _pinned = InventoryPins.ToggleSlot(_inventory, _x, _y); RefreshVisual(); return; }
        Forward<IPointerClickHandler>(eventData, ExecuteEvents.pointerClickHandler);
    }

    private void Forward<T>(PointerEventData eventData, ExecuteEvents.EventFunction<T> handler) where T : IEventSystemHandler
    {
        // ExecuteHierarchy starts at the slot button and walks upward to the first object that
        // handles this event, so the game's own slot logic receives the right or middle click.
        Transform parent = transform.parent;
        if (parent != null) ExecuteEvents.ExecuteHierarchy(parent.gameObject, eventData, handler);
    }
}

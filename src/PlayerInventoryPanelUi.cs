/*
 * Builds and manages the filter, sort and options controls that sit beside the player's backpack
 * on the inventory screen. EnsureControls can be called again and again. The first call creates a
 * root that covers the whole player panel, holding a button column and a hidden search pane. Later
 * calls only move the column so it sits below the weight or armour box when that box sticks out
 * past the panel. The static fields keep the created objects between calls, and DestroyControls
 * nulls them all and clears the filter, so the next call builds afresh. Showing either pane hides
 * the other.
 */
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SonicChestFilters
{
    internal static class PlayerInventoryPanelUi
    {
        private const string RootName = "SonicChestFilters_PlayerRoot";
        private const float ToolbarButtonWidth = 84f;
        private static GameObject? _root;
        private const string ColumnName = "SonicChestFilters_PlayerButtonColumn";
        /// <summary>
        /// This is the Filter button's top edge in the column: its centre is at -205 and it is 28
        /// high, so -205 + 14 = -191.
        /// </summary>
        private const float DefaultColumnTop = -191f;
        /// <summary>
        /// Vertical space kept between the bottom of a side box and the top of the column.
        /// </summary>
        private const float ColumnGap = 6f;
        /// <summary>
        /// A text's parent taller than this is treated as a larger container, not as the box drawn
        /// around the text.
        /// </summary>
        private const float MaxSideBoxHeight = 150f;
        private static GameObject? _filterPane;
        private static GameObject? _sortOptionsPane;
        private static RectTransform? _buttonColumn;
        private static InputField? _searchField;
        private static Button? _filterButton;
        private static Button? _applyButton;
        private static Button? _sortButton;
        private static Button? _sortOptionsButton;

        internal static bool FilterFieldFocused => _searchField != null && _searchField.isFocused;

        internal static void EnsureControls(InventoryGui gui)
        {
            // Returns early when the screen or its player panel is missing or inactive, when
            // Jötunn's GUI manager is not ready, or when the plugin's Enabled setting is unbound
            // or off.
            if (gui == null || gui.m_player == null || !gui.m_player.gameObject.activeInHierarchy
                || GUIManager.Instance == null || SonicChestFiltersPlugin.Enabled == null
                || !SonicChestFiltersPlugin.Enabled.Value)
            {
                return;
            }

            // If the player panel has been replaced, the old root hangs under a stale parent, so
            // everything is torn down and rebuilt below.
            if (_root != null && _root.transform.parent != gui.m_player)
            {
                DestroyControls();
            }

            // When the controls already exist, only the column position is refreshed, which keeps
            // repeated calls cheap.
            if (_root != null)
            {
                LayoutButtonColumn(gui);
                return;
            }

            // The root stretches over the whole player panel, so children anchored at (1,1)
            // resolve to the panel's top-right corner.
            _root = new GameObject(RootName, typeof(RectTransform));
            _root.transform.SetParent(gui.m_player, false);
            RectTransform rootRect = _root.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            // The column also stretches over the root; LayoutButtonColumn moves it by shifting
            // both offsets by the same amount, so it slides down without resizing.
            GameObject columnObject = new GameObject(ColumnName, typeof(RectTransform));
            columnObject.transform.SetParent(rootRect, false);
            _buttonColumn = columnObject.GetComponent<RectTransform>();
            _buttonColumn.anchorMin = Vector2.zero;
            _buttonColumn.anchorMax = Vector2.one;
            _buttonColumn.offsetMin = Vector2.zero;
            _buttonColumn.offsetMax = Vector2.zero;

            RectTransform column = _buttonColumn;

            // Buttons are anchored top-right and centred 42 past the right edge, stacked 32 apart
            // (28 high plus a 4 gap) at -205, -237 and -269.
            GameObject? filterButtonObject = GUIManager.Instance.CreateButton(
                "Filter", column, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(42f, -205f), ToolbarButtonWidth, 28f);
            // Without the Filter button the partial set is torn down, and a later call tries
            // again.
            if (filterButtonObject == null)
            {
                DestroyControls();
                return;
            }

            filterButtonObject.name = "SonicChestFilters_PlayerFilterButton";
            _filterButton = filterButtonObject.GetComponent<Button>();
            _filterButton?.onClick.AddListener(ToggleFilterPane);

            // Sort and Options are optional: if either one fails to create, the remaining controls
            // still work.
            GameObject? sortButtonObject = GUIManager.Instance.CreateButton(
                "Sort", column, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(42f, -237f), ToolbarButtonWidth, 28f);
            if (sortButtonObject != null)
            {
                sortButtonObject.name = "SonicChestFilters_PlayerSortButton";
                _sortButton = sortButtonObject.GetComponent<Button>();
                _sortButton?.onClick.AddListener(SortPlayerInventory);
            }

            GameObject? sortOptionsButtonObject = GUIManager.Instance.CreateButton(
                "Options", column, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(42f, -269f), ToolbarButtonWidth, 28f);
            if (sortOptionsButtonObject != null)
            {
                sortOptionsButtonObject.name = "SonicChestFilters_PlayerSortOptionsButton";
                _sortOptionsButton = sortOptionsButtonObject.GetComponent<Button>();
                _sortOptionsButton?.onClick.AddListener(ToggleSortOptionsPane);
                // The options pane is placed level with the Options button at -269 and 62 past the
                // panel's right edge.
                _sortOptionsPane = SortOptionsPanel.Create(column, new Vector2(1f, 1f), new Vector2(62f, -269f), false, null);
            }

            CreateFilterPane(rootRect);
            _root.SetActive(true);
            LayoutButtonColumn(gui);
            SonicChestFiltersPlugin.Debug("Player inventory filter controls created.");
        }

        /// <summary>Moves the button column below the lowest side text box that extends past the panel.</summary>
        private static void LayoutButtonColumn(InventoryGui gui)
        {
            if (_buttonColumn == null || _root == null)
            {
                return;
            }

            RectTransform rootRect = (RectTransform)_root.transform;
            // This stays infinite when no side box reaches past the panel, which leaves the column
            // at its default place.
            float lowestBottom = float.PositiveInfinity;
            ConsiderSideBox(gui, gui.m_weight, rootRect, ref lowestBottom);
            ConsiderSideBox(gui, gui.m_armor, rootRect, ref lowestBottom);

            float topOffset = 0f;
            if (!float.IsPositiveInfinity(lowestBottom))
            {
                // Example: with root top 300 and box bottom 60, requiredTop = 60 - 300 - 6 = -246,
                // and topOffset = min(0, -246 + 191) = -55, so the Filter top lands at -246. With
                // a box bottom of 200 the sum is +85, which clamps to 0, so the column never moves
                // up.
                float requiredTop = lowestBottom - rootRect.rect.yMax - ColumnGap;
                topOffset = Mathf.Min(0f, requiredTop - DefaultColumnTop);
            }

            // Offsets are written only when the value really changes, so repeated calls with the
            // same result leave the transform alone.
            if (!Mathf.Approximately(_buttonColumn.offsetMax.y, topOffset))
            {
                _buttonColumn.offsetMin = new Vector2(0f, topOffset);
                _buttonColumn.offsetMax = new Vector2(0f, topOffset);
            }
        }

        private static void ConsiderSideBox(InventoryGui gui, TMP_Text? text, RectTransform rootRect,
            ref float lowestBottom)
        {
            // A missing or hidden box does not push the column.
            if (text == null || !text.gameObject.activeInHierarchy)
            {
                return;
            }

            RectTransform textRect = text.rectTransform;
            RectTransform? parentRect = textRect.parent as RectTransform;
            // When the text's parent is a small container other than the player panel, that
            // container is measured in place of the text itself.
            if (parentRect != null && parentRect != gui.m_player
                && parentRect.rect.height <= MaxSideBoxHeight)
            {
                textRect = parentRect;
            }

            // The corners are converted into root-local space so that the bottom can be compared
            // with the root's rect.
            Vector3[] corners = new Vector3[4];
            textRect.GetWorldCorners(corners);
            float cornerBottom = float.PositiveInfinity;
            float cornerRight = float.NegativeInfinity;
            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 local = rootRect.InverseTransformPoint(corners[i]);
                cornerBottom = Mathf.Min(cornerBottom, local.y);
                cornerRight = Mathf.Max(cornerRight, local.x);
            }

            // Only boxes reaching more than one unit past the root's right edge count, because the
            // buttons, 84 wide and centred 42 past that edge, fill that strip.
            if (cornerRight > rootRect.rect.xMax + 1f)
            {
                lowestBottom = Mathf.Min(lowestBottom, cornerBottom);
            }
        }

        internal static void DestroyControls()
        {
            // Each pane is hidden first so it leaves the screen at once, since Object.Destroy only
            // takes effect at the end of the frame.
            if (_filterPane != null)
            {
                _filterPane.SetActive(false);
                Object.Destroy(_filterPane);
            }
            if (_sortOptionsPane != null)
            {
                _sortOptionsPane.SetActive(false);
            }
            if (_root != null)
            {
                Object.Destroy(_root);
            }

            _root = null;
            _buttonColumn = null;
            _filterPane = null;
            _sortOptionsPane = null;
            _searchField = null;
            _filterButton = null;
            _applyButton = null;
            _sortButton = null;
            _sortOptionsButton = null;
            // Clearing the filter restores every dimmed icon, so no dimming outlives the controls.
            PlayerInventoryFilter.Clear();
        }

        private static void CreateFilterPane(RectTransform parent)
        {
            // The pane is 220 by 70, level with the Filter button and 62 past the panel edge, and
            // stays hidden until it is toggled.
            GameObject? pane = GUIManager.Instance.CreateWoodpanel(
                parent, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(62f, -205f), 220f, 70f, false);
            if (pane == null)
            {
                return;
            }

            pane.name = "SonicChestFilters_PlayerAdvancedPane";
            _filterPane = pane;
            RectTransform paneRect = pane.GetComponent<RectTransform>();
            // A top-left pivot makes the given position the pane's top-left corner.
            paneRect.pivot = new Vector2(0f, 1f);
            // A failure is only logged, and the pane is still used.
            if (!FilterPopupCanvas.MoveToFrontCanvas(pane))
            {
                SonicChestFiltersPlugin.ModLogger?.LogWarning(
                    "Could not place the player filter pane on Jötunn's front canvas.");
            }

            GameObject? search = GUIManager.Instance.CreateInputField(
                paneRect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -25f),
                InputField.ContentType.Standard, "Search player inventory...", 16, 194f, 28f);
            if (search != null)
            {
                search.name = "SonicChestFilters_PlayerSearch";
                _searchField = search.GetComponent<InputField>();
                if (_searchField != null)
                {
                    // Any query that is already active is shown in the field without firing its
                    // listeners.
                    _searchField.SetTextWithoutNotify(PlayerInventoryFilter.Query);
                    // The query is applied when editing ends, not on every keystroke.
                    _searchField.onEndEdit.AddListener(ApplyQuery);
                    search.AddComponent<FilterInputFocusHandler>().Bind(_searchField);
                }
            }

            // Clear and Apply sit along the pane's bottom edge, anchored bottom-left, with their
            // centres 91 apart.
            GameObject? clear = GUIManager.Instance.CreateButton("Clear", paneRect,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(48f, 18f), 76f, 28f);
            if (clear != null)
            {
                clear.name = "SonicChestFilters_PlayerClear";
                clear.GetComponent<Button>()?.onClick.AddListener(ClearQuery);
            }

            GameObject? apply = GUIManager.Instance.CreateButton("Apply", paneRect,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(139f, 18f), 76f, 28f);
            if (apply != null)
            {
                apply.name = "SonicChestFilters_PlayerApply";
                _applyButton = apply.GetComponent<Button>();
                _applyButton?.onClick.AddListener(ApplyQueryFromButton);
            }

            pane.SetActive(false);
        }

        private static void ToggleFilterPane()
        {
            if (_filterPane == null)
            {
                return;
            }

            bool shouldShow = !_filterPane.activeSelf;
            // Before the pane is shown, the chest filter pane is closed and this pane is placed
            // next to the Filter button with a small offset.
            if (shouldShow)
            {
                ChestPanelUi.CloseFilterPane();
                RectTransform? buttonRect = _filterButton == null ? null : _filterButton.GetComponent<RectTransform>();
                FilterPopupCanvas.MoveToFrontCanvas(
                    _filterPane, buttonRect, new Vector2(-2f, -14f));
            }

            _filterPane.SetActive(shouldShow);
            // Showing the search pane hides the options pane and focuses the field; hiding the
            // search pane drops focus.
            if (_filterPane.activeSelf)
            {
                if (_sortOptionsPane != null)
                {
                    _sortOptionsPane.SetActive(false);
                }
                _searchField?.ActivateInputField();
            }
            else
            {
                _searchField?.DeactivateInputField();
            }
        }

        internal static void CloseFilterPane()
        {
            if (_filterPane != null)
            {
                _filterPane.SetActive(false);
            }

            // Focus is dropped even when no pane exists.
            _searchField?.DeactivateInputField();
        }

        private static void ToggleSortOptionsPane()
        {
            if (_sortOptionsPane == null)
            {
                return;
            }

            // An open search pane is shut, and loses focus, before the options pane is toggled.
            if (_filterPane != null && _filterPane.activeSelf)
            {
                _filterPane.SetActive(false);
                _searchField?.DeactivateInputField();
            }

            _sortOptionsPane.SetActive(!_sortOptionsPane.activeSelf);
        }

        private static void ClearQuery()
        {
            if (_searchField != null)
            {
                _searchField.SetTextWithoutNotify(string.Empty);
            }

            PlayerInventoryFilter.Clear();
        }

        private static void ApplyQueryFromButton()
        {
            ApplyQuery(_searchField == null ? string.Empty : _searchField.text);
        }

        private static void ApplyQuery(string query)
        {
            query ??= string.Empty;
            // Unchanged text is ignored, so ending an edit without changes does not run the
            // dimming pass again.
            if (query != PlayerInventoryFilter.Query)
            {
                PlayerInventoryFilter.SetQuery(query);
            }
        }

        private static void SortPlayerInventory()
        {
            if (PlayerInventorySort.TrySort(InventoryGui.instance, false, out string message))
            {
                SonicChestFiltersPlugin.Debug("Sorted movable player backpack items from the inventory panel.");
                return;
            }

            // On failure, the message returned by TrySort is logged as a warning.
            SonicChestFiltersPlugin.ModLogger?.LogWarning(message);
        }
    }
}

/*
 * Builds and manages the filter, sort, options and transfer controls beside the open chest on the
 * inventory screen, the chest-side counterpart of PlayerInventoryPanelUi. EnsureControls can be
 * called again and again: it builds a root over the chest panel with a button column, a hidden
 * search pane and a hidden options pane for that chest, rebuilds them when another chest opens and
 * removes them when no chest is shown. Showing either filter pane hides the other.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace SonicChestFilters
{
    /// <summary>
    /// Static state holds one set of controls for one chest at a time; the stored chest and the
    /// root's parent are compared on each call to notice a change.
    /// </summary>
    internal static class ChestPanelUi
    {
        private const string RootName = "SonicChestFilters_ChestRoot";
        private const float ToolbarButtonWidth = 84f;
        private static GameObject? _root;
        private static Container? _chest;
        private static GameObject? _filterPane;
        private static GameObject? _sortOptionsPane;
        private static InputField? _searchField;
        private static Button? _filterButton;

        /// <summary>
        /// Reads false once DestroyControls has run, because the field reference is cleared there.
        /// </summary>
        internal static bool FilterFieldFocused => _searchField != null && _searchField.isFocused;

        internal static void EnsureControls(InventoryGui gui)
        {
            // A null gui gives a null chest, so the check below returns before gui is
            // dereferenced.
            Container? chest = gui == null ? null : GameAccess.Get<Container>(gui, "m_currentContainer");
            // Without a shown chest, the Jötunn GUI manager or the Enabled setting, any earlier
            // controls are removed.
            if (chest == null || gui!.m_container == null || !gui.m_container.gameObject.activeInHierarchy
                || GUIManager.Instance == null || SonicChestFiltersPlugin.Enabled == null
                || !SonicChestFiltersPlugin.Enabled.Value)
            {
                // Teardown runs only when something was built, so the per-frame calls made while
                // no chest is shown do nothing and do not clear the filter each frame.
                if (_root != null)
                {
                    DestroyControls();
                }
                return;
            }

            // Another chest or a replaced chest panel gets fresh controls, so the options pane and
            // the filter always belong to the chest on screen.
            if (_root != null && (_chest != chest || _root.transform.parent != gui.m_container))
            {
                // For example, moving from chest 1 to chest 2 without closing the screen drops the
                // old controls, and with them the old query, before building anew.
                DestroyControls();
            }

            // EnsureControls runs after every Update, so this return keeps the build to once per
            // chest.
            if (_root != null)
            {
                return;
            }

            _chest = chest;
            // The root stretches over the whole chest panel with zero offsets, so every control
            // placed under it is positioned from the panel's corners.
            _root = new GameObject(RootName, typeof(RectTransform));
            _root.transform.SetParent(gui.m_container, false);
            RectTransform rootRect = _root.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            // Buttons are anchored top-right and centred 42 past the right edge, stacked 32 apart
            // from -20.
            Button? filterButton = CreateButton(rootRect, "Filter", "SonicChestFilters_ChestFilterButton", -20f, ToggleFilterPane);
            // Without the filter button nothing else is built; DestroyControls drops the root, so
            // the next call tries the whole build again.
            if (filterButton == null)
            {
                DestroyControls();
                return;
            }

            _filterButton = filterButton;
            // The Sort, Quick Stack and Restock buttons are not kept; if one fails to build, the
            // rest are still made.
            CreateButton(rootRect, "Sort", "SonicChestFilters_ChestSortButton", -52f, SortChest);
            // The options pane is built only when its button exists and is given this chest, so it
            // is rebuilt whenever the chest changes.
            if (CreateButton(rootRect, "Options", "SonicChestFilters_ChestSortOptionsButton", -84f, ToggleSortOptionsPane) != null)
            {
                _sortOptionsPane = SortOptionsPanel.Create(rootRect, new Vector2(1f, 1f), new Vector2(62f, -84f), true, chest);
            }
            CreateButton(rootRect, "Quick Stack", "SonicChestFilters_ChestQuickStackButton", -116f, QuickStack);
            CreateButton(rootRect, "Restock", "SonicChestFilters_ChestRestockButton", -148f, Restock);

            // Built last and left hidden, so it starts closed until the Filter button is clicked.
            CreateFilterPane(rootRect);
            _root.SetActive(true);
            SonicChestFiltersPlugin.Debug("Chest filter controls created.");
        }

        private static Button? CreateButton(RectTransform parent, string text, string name, float y,
            UnityEngine.Events.UnityAction action)
        {
            // All toolbar buttons share the top-right anchor and the 84 by 28 size; only the y
            // offset differs, 32 apart.
            GameObject? buttonObject = GUIManager.Instance.CreateButton(
                text, parent, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(42f, y), ToolbarButtonWidth, 28f);
            if (buttonObject == null)
            {
                return null;
            }

            buttonObject.name = name;
            Button? button = buttonObject.GetComponent<Button>();
            // An object without a Button component still stays on screen but yields null here; for
            // the Filter button that null triggers the teardown above.
            button?.onClick.AddListener(action);
            return button;
        }

        /// <summary>
        /// Hiding first takes the panes off screen at once, as Object.Destroy only acts at the end
        /// of the frame. The filter pane is destroyed on its own because it may have been moved to
        /// the front canvas, outside the root; the options pane is only hidden here.
        /// </summary>
        internal static void DestroyControls()
        {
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

            // Clearing every reference makes the next EnsureControls build afresh and keeps
            // toggles from touching destroyed objects.
            _root = null;
            _chest = null;
            _filterPane = null;
            _sortOptionsPane = null;
            _searchField = null;
            _filterButton = null;
            // Clearing the filter restores every dimmed chest icon.
            ChestFilter.Clear();
        }

        /// <summary>
        /// The 220 by 70 pane is anchored top-right; its pivot is set to top-left below, so its
        /// corner sits at (62,-20), level with the Filter button.
        /// </summary>
        private static void CreateFilterPane(RectTransform parent)
        {
            GameObject? pane = GUIManager.Instance.CreateWoodpanel(
                parent, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(62f, -20f), 220f, 70f, false);
            if (pane == null)
            {
                return;
            }

            pane.name = "SonicChestFilters_ChestFilterPane";
            _filterPane = pane;
            RectTransform paneRect = pane.GetComponent<RectTransform>();
            paneRect.pivot = new Vector2(0f, 1f);
            // A failed move only warns; the pane then stays under the root.
            if (!FilterPopupCanvas.MoveToFrontCanvas(pane))
            {
                SonicChestFiltersPlugin.ModLogger?.LogWarning(
                    "Could not place the chest filter pane on Jötunn's front canvas.");
            }

            GameObject? search = GUIManager.Instance.CreateInputField(
                paneRect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -25f),
                InputField.ContentType.Standard, "Search chest...", 16, 194f, 28f);
            if (search != null)
            {
                search.name = "SonicChestFilters_ChestSearch";
                _searchField = search.GetComponent<InputField>();
                if (_searchField != null)
                {
                    // Shows the query ChestFilter holds without firing the field's events.
                    _searchField.SetTextWithoutNotify(ChestFilter.Query);
                    // The filter is applied when an edit ends, not on each keystroke.
                    _searchField.onEndEdit.AddListener(ApplyQuery);
                    search.AddComponent<FilterInputFocusHandler>().Bind(_searchField);
                }
            }

            GameObject? clear = GUIManager.Instance.CreateButton("Clear", paneRect,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(48f, 18f), 76f, 28f);
            if (clear != null)
            {
                clear.name = "SonicChestFilters_ChestClear";
                clear.GetComponent<Button>()?.onClick.AddListener(ClearQuery);
            }

            GameObject? apply = GUIManager.Instance.CreateButton("Apply", paneRect,
                new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(139f, 18f), 76f, 28f);
            if (apply != null)
            {
                apply.name = "SonicChestFilters_ChestApply";
                // Apply reads the field's current text, so it filters without ending the edit
                // first.
                apply.GetComponent<Button>()?.onClick.AddListener(
                    () => ApplyQuery(_searchField == null ? string.Empty : _searchField.text));
            }

            pane.SetActive(false);
        }

        private static void ToggleFilterPane()
        {
            if (_filterPane == null)
            {
                return;
            }

            // Opening closes the backpack's filter pane first, so at most one filter pane is open,
            // and moves this pane to the front canvas beside the Filter button, offset by
            // (-2,-14).
            bool shouldShow = !_filterPane.activeSelf;
            if (shouldShow)
            {
                PlayerInventoryPanelUi.CloseFilterPane();
                RectTransform? buttonRect = _filterButton == null ? null : _filterButton.GetComponent<RectTransform>();
                FilterPopupCanvas.MoveToFrontCanvas(_filterPane, buttonRect, new Vector2(-2f, -14f));
            }

            _filterPane.SetActive(shouldShow);
            // When shown, the options pane is hidden and the search field takes focus so typing
            // goes into it; when hidden, the field loses focus.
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

        /// <summary>
        /// Hides the pane and drops focus from the field; the query stays applied and the icons
        /// stay dimmed.
        /// </summary>
        internal static void CloseFilterPane()
        {
            if (_filterPane != null)
            {
                _filterPane.SetActive(false);
            }

            _searchField?.DeactivateInputField();
        }

        private static void ToggleSortOptionsPane()
        {
            if (_sortOptionsPane == null)
            {
                return;
            }

            // The two panes never stay open together: any click on Options closes the filter pane,
            // even when it hides the options pane.
            if (_filterPane != null && _filterPane.activeSelf)
            {
                CloseFilterPane();
            }

            _sortOptionsPane.SetActive(!_sortOptionsPane.activeSelf);
        }

        /// <summary>
        /// Empties the field without firing onEndEdit and clears the query, which restores every
        /// dimmed chest icon.
        /// </summary>
        private static void ClearQuery()
        {
            if (_searchField != null)
            {
                _searchField.SetTextWithoutNotify(string.Empty);
            }

            ChestFilter.Clear();
        }

        /// <summary>
        /// Only a changed query re-dims the grid: pressing Apply twice with "wood" filters once,
        /// and ending an edit on an empty field after Clear does nothing.
        /// </summary>
        private static void ApplyQuery(string query)
        {
            query ??= string.Empty;
            if (query != ChestFilter.Query)
            {
                ChestFilter.SetQuery(query);
            }
        }

        private static void SortChest()
        {
            // TrySort fills the reason only on failure, and that reason is logged as a warning.
            if (ChestSort.TrySort(InventoryGui.instance, out string reason))
            {
                SonicChestFiltersPlugin.Debug("Sorted the open chest.");
                return;
            }

            SonicChestFiltersPlugin.ModLogger?.LogWarning(reason);
        }

        private static void QuickStack()
        {
            // Both transfers report through the moved count and the reason, which Report turns
            // into a debug line or a warning.
            ChestTransferActions.QuickStack(InventoryGui.instance, out int moved, out string reason);
            Report("Quick Stack", moved, reason);
        }

        private static void Restock()
        {
            ChestTransferActions.Restock(InventoryGui.instance, out int moved, out string reason);
            Report("Restock", moved, reason);
        }

        /// <summary>An empty reason means something moved; any other reason is logged as a warning.</summary>
        private static void Report(string action, int moved, string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                SonicChestFiltersPlugin.Debug(action + " moved " + moved + " items.");
                return;
            }

            SonicChestFiltersPlugin.ModLogger?.LogWarning(reason);
        }
    }
}

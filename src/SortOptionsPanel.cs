/*
 * Builds the hidden sort options pane for the backpack or for one chest: three field pickers, a
 * Descending toggle, a Merge stacks toggle, a Reset button and a label describing the current
 * profile. Each change goes straight to the SortOptions setters for the player or for that chest,
 * and the pane then reads the profile back so every control shows what is stored.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace SonicChestFilters;

/// <summary>
/// Create chooses the player or chest SortOptions calls once, from forChest, and wraps them in
/// closures over that one chest. The local Refresh closure is shared by every listener. Each
/// handler first writes through SortOptions and then calls Refresh, so the controls always show the
/// stored profile rather than what was clicked. Refresh is declared before the toggles exist, so it
/// skips any control that is still null or failed to be created. A final Refresh runs before the
/// pane is hidden, so it opens already in sync.
/// </summary>
internal static class SortOptionsPanel
{
    private const float PaneWidth = 240f;
    private const float PaneHeight = 236f;
    /// <summary>
    /// Row r sits at -RowHeight * r - 20 from the top. The summary is row 0 at -20, the pickers are
    /// rows 1 to 3 at -50, -80 and -110, and the toggles are rows 4 and 5 at -140 and -170.
    /// </summary>
    private const float RowHeight = 30f;

    /// <summary>
    /// Returns null when Jötunn's GUI manager or the pane cannot be made. The pane's top-left
    /// corner sits at position, and it starts hidden.
    /// </summary>
    internal static GameObject? Create(RectTransform parent, Vector2 anchor, Vector2 position, bool forChest, Container? chest)
    {
        // Returning here for a chest pane without a chest is what makes the later chest! uses
        // non-null.
        if (parent == null || GUIManager.Instance == null || (forChest && chest == null))
        {
            return null;
        }

        GameObject? pane = GUIManager.Instance.CreateWoodpanel(parent, anchor, anchor, position, PaneWidth, PaneHeight, false);
        if (pane == null)
        {
            return null;
        }

        string prefix = forChest ? "SonicChestFilters_ChestSort" : "SonicChestFilters_PlayerSort";
        pane.name = prefix + "OptionsPane";
        RectTransform paneRect = pane.GetComponent<RectTransform>();
        paneRect.pivot = new Vector2(0f, 1f);

        Text summary = CreateLabel(paneRect, string.Empty, 0).GetComponent<Text>();
        summary.gameObject.name = prefix + "Summary";

        // Index i of setters, slotNames and pickers refers to the same priority slot. Each setter
        // takes the dropdown option index.
        Action<int>[] setters = forChest
            ? new Action<int>[]
            {
                value => SortOptions.SetChestPrimary(chest!, value),
                value => SortOptions.SetChestSecondary(chest!, value),
                value => SortOptions.SetChestTertiary(chest!, value)
            }
            : new Action<int>[] { SortOptions.SetPlayerPrimary, SortOptions.SetPlayerSecondary, SortOptions.SetPlayerTertiary };
        string[] slotNames = { "Primary", "Secondary", "Tertiary" };
        Dropdown[] pickers = new Dropdown[setters.Length];
        // These start null so Refresh can capture them before CreateToggle assigns them.
        Toggle? descending = null;
        Toggle? merge = null;

        // Reads the stored profile back into every control without firing their listeners.
        void Refresh()
        {
            SortProfile profile = forChest ? SortOptions.GetChestProfile(chest!) : SortOptions.GetPlayerProfile();
            SortField[] fields = { profile.Primary, profile.Secondary, profile.Tertiary };
            for (int i = 0; i < pickers.Length; i++)
            {
                // Setting values without notify keeps Refresh from firing the picker listener,
                // which would call the setter and Refresh again.
                pickers[i]?.SetValueWithoutNotify(SortOptions.GetFieldOptionIndex(fields[i]));
            }
            descending?.SetIsOnWithoutNotify(profile.Descending);
            merge?.SetIsOnWithoutNotify(profile.MergeStacks);
            summary.text = SortOptions.Describe(profile);
        }

        List<string> labels = SortOptions.GetFieldLabels();
        for (int i = 0; i < setters.Length; i++)
        {
            // Copying into a local gives each listener its own setter. A for loop's i is one
            // shared variable, so every listener capturing it would see 3 when it runs.
            Action<int> setter = setters[i];
            GameObject? pickerObject = GUIManager.Instance.CreateDropDown(paneRect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -RowHeight * (i + 1) - 20f), 14, 200f, 26f);
            Dropdown? picker = pickerObject == null ? null : pickerObject.GetComponent<Dropdown>();
            if (picker == null)
            {
                continue;
            }

            // A non-null picker came from a non-null pickerObject.
            pickerObject!.name = prefix + slotNames[i];
            picker.AddOptions(labels);
            picker.onValueChanged.AddListener(value =>
            {
                setter(value);
                Refresh();
            });
            pickers[i] = picker;
        }

        descending = CreateToggle(paneRect, prefix + "Descending", "Descending", 4, () =>
        {
            if (forChest)
            {
                SortOptions.ToggleChestDescending(chest!);
            }
            else
            {
                SortOptions.TogglePlayerDescending();
            }
            Refresh();
        });
        // Row 5, just below Descending on row 4.
        merge = CreateToggle(paneRect, prefix + "MergeStacks", "Merge stacks", 5, () =>
        {
            // merge is assigned once CreateToggle returns, which is before any click can run this
            // listener, so it reads the toggle's new state.
            SortOptions.SetMergeStacksEnabled(merge != null && merge.isOn);
            Refresh();
        });

        // Anchored at the bottom centre, 20 above the pane's bottom edge.
        GameObject? reset = GUIManager.Instance.CreateButton("Reset", paneRect, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(0f, 20f), 100f, 28f);
        if (reset != null)
        {
            reset.name = prefix + "Reset";
            reset.GetComponent<Button>()?.onClick.AddListener(() =>
            {
                if (forChest)
                {
                    SortOptions.ResetChest(chest!);
                }
                else
                {
                    SortOptions.ResetPlayer();
                }
                Refresh();
            });
        }

        Refresh();
        pane.SetActive(false);
        return pane;
    }

    private static GameObject CreateLabel(RectTransform paneRect, string text, int row)
    {
        // The row maps to a vertical offset like the pickers, with text centred across the pane
        // width less 20.
        return GUIManager.Instance.CreateText(text, paneRect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -RowHeight * row - 20f), GUIManager.Instance.AveriaSerifBold, 14, Color.white, true, Color.black,
            PaneWidth - 20f, 24f, false);
    }

    /// <summary>A toggle on the left of its row with its label beside it.</summary>
    private static Toggle? CreateToggle(RectTransform paneRect, string name, string label, int row, Action changed)
    {
        GameObject? toggleObject = GUIManager.Instance.CreateToggle(paneRect, 24f, 24f);
        Toggle? toggle = toggleObject == null ? null : toggleObject.GetComponent<Toggle>();
        if (toggle == null)
        {
            return null;
        }

        toggleObject!.name = name;
        RectTransform rect = toggleObject.GetComponent<RectTransform>();
        // Anchoring at the top-left puts the box at x = 30 from the left edge. The label, anchored
        // at the top centre, is shifted 20 to the right on the same row.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(30f, -RowHeight * row - 20f);
        GameObject text = CreateLabel(paneRect, label, row);
        text.GetComponent<RectTransform>().anchoredPosition = new Vector2(20f, -RowHeight * row - 20f);
        // The new bool is dropped; each changed callback reads the state it needs itself.
        toggle.onValueChanged.AddListener(_ => changed());
        return toggle;
    }
}

/*
 * Registers a console command that opens a small test panel with one text field and a close
 * button, built entirely through Jötunn's GUIManager helpers. RegisterCommand must run first, and
 * the command then calls Open with the invoking terminal for status messages. Open and Close share
 * the static panel and input references, so at most one panel is tracked at a time, and Close
 * resets both.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace SonicChestFilters;

// Hot-reloadable service-UI probe. This command only exercises Jotunn's
// standard input-field creation flow.
internal static class InputFieldTestPanel
{
    private const string PanelName = "SonicChestFilters_InputFieldTest";

    /// <summary>
    /// Tracked so that a repeated Open replaces the earlier panel and Close can find it; both
    /// references are nulled together on Close.
    /// </summary>
    private static GameObject? _panel;
    private static InputField? _input;

    internal static void RegisterCommand()
    {
        try
        {
            // The command object is not stored, and any exception while creating it is logged as a
            // warning rather than thrown.
            Terminal.ConsoleCommand command = new(
                "scf_inputtest",
                "Open a plain Jötunn input-field test panel.",
                args => Open(args.Context));
            SonicChestFiltersPlugin.Debug("Registered hot-reloadable console command scf_inputtest.");
        }
        catch (Exception ex)
        {
            SonicChestFiltersPlugin.ModLogger?.LogWarning("Could not register scf_inputtest: " + ex.Message);
        }
    }

    private static void Open(Terminal? context)
    {
        // CustomGUIFront only exists once Jötunn has built its UI, so running the command too
        // early reports a message instead of failing.
        if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
        {
            context?.AddString("Jötunn custom UI is not ready yet. Try scf_inputtest again.");
            return;
        }

        // Reopening replaces any existing panel; Unity destroys the old one at the end of the
        // frame, while the new one is built immediately.
        if (_panel != null) UnityEngine.Object.Destroy(_panel);

        _panel = GUIManager.Instance.CreateWoodpanel(
            GUIManager.CustomGUIFront.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, 340f, 150f, false);
        if (_panel == null)
        {
            context?.AddString("Jötunn could not create the input test panel.");
            return;
        }

        _panel.name = PanelName;
        RectTransform root = _panel.GetComponent<RectTransform>();
        GUIManager.Instance.CreateText(
            "Type into this standard Jötunn input field:", root,
            new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -32f),
            GUIManager.Instance.AveriaSerifBold, 16, Color.white, false, Color.black,
            300f, 24f, false);

        GameObject fieldObject = GUIManager.Instance.CreateInputField(
            root, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(0f, 8f),
            InputField.ContentType.Standard, "Type here...", 16, 280f, 32f);
        // The ternary uses Unity's overloaded null check, which the ?. operator would bypass for a
        // destroyed object.
        _input = fieldObject == null ? null : fieldObject.GetComponent<InputField>();
        if (_input == null)
        {
            context?.AddString("Jötunn created the panel, but did not provide an InputField component.");
            return;
        }

        fieldObject.name = "SonicChestFilters_InputFieldTestField";
        _input.onValueChanged.AddListener(value =>
            SonicChestFiltersPlugin.Debug("Input test value changed: '" + value + "'."));
        GameObject? closeButton = GUIManager.Instance.CreateButton(
            "Close", root, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 24f), 84f, 30f);
        if (closeButton != null)
        {
            Button? button = closeButton.GetComponent<Button>();
            button?.onClick.AddListener(Close);
        }

        _panel.SetActive(true);
        // Gives the field keyboard focus right away, so typing can be tested without clicking it
        // first.
        _input.ActivateInputField();
        context?.AddString("Input test panel opened. Type normally; this panel does not block player input.");
    }

    private static void Close()
    {
        if (_input != null) _input.DeactivateInputField();
        if (_panel != null) UnityEngine.Object.Destroy(_panel);
        _panel = null;
        _input = null;
    }
}

/*
 * Tracks which filter input fields have focus and holds Jotunn's GUI input block while at least
 * one does, so typing in a filter does not trigger game keys. FilterInputFocusHandler forwards
 * select, deselect and disable events for its bound field, and ReleaseAll clears the whole set.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SonicChestFilters
{
  internal static class FilterInputBlocker
  {
    // A count lets multiple filter UIs coexist even if overlapping fields are
    // focused or destroyed in an unexpected order.
    private static readonly HashSet<int> FocusedFields = new HashSet<int>();

    internal static void SetFocused(InputField field, bool focused)
    {
      if (field == null) return;
      int id = field.GetInstanceID();
      if (focused)
      {
        // Blocks only when a field ID is newly added; selecting an already tracked field changes
        // nothing.
        if (FocusedFields.Add(id) && GUIManager.Instance != null) GUIManager.BlockInput(true);
      }
      else if (FocusedFields.Remove(id) && FocusedFields.Count == 0 && GUIManager.Instance != null)
      {
        // Unblocks only when the last focused field leaves the set.
        GUIManager.BlockInput(false);
      }
    }

    /// <summary>Releases GUIManager if the inventory UI is closed while a filter is focused.</summary>
    internal static void ReleaseAll()
    {
      bool wasFocused = FocusedFields.Count > 0;
      FocusedFields.Clear();
      if (wasFocused && GUIManager.Instance != null) GUIManager.BlockInput(false);
    }
  }

  /// <summary>Reports filter-field focus changes to FilterInputBlocker.</summary>
  internal sealed class FilterInputFocusHandler : MonoBehaviour, ISelectHandler, IDeselectHandler
  {
    private InputField _field;

    internal void Bind(InputField field) { _field = field; }

    public void OnSelect(BaseEventData eventData) { FilterInputBlocker.SetFocused(_field, true); }
    public void OnDeselect(BaseEventData eventData) { FilterInputBlocker.SetFocused(_field, false); }
    /// <summary>
    /// Disabling counts as losing focus, so a field hidden while focused does not leave input
    /// blocked.
    /// </summary>
    private void OnDisable() { FilterInputBlocker.SetFocused(_field, false); }
  }
}

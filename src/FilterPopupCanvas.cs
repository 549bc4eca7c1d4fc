/*
 * Reparents a popup onto Jotunn's front GUI canvas while keeping it at the same place on screen.
 * Both overloads turn a corner into a screen point and map that point into the front canvas. They
 * then set center anchors and a top-left pivot, so anchoredPosition marks the popup's top-left.
 * Finally they set the on-screen scale, divided by the front canvas's, so the popup keeps its size.
 */
using Jotunn.Managers;
using UnityEngine;

namespace SonicChestFilters
{
  /// <summary>
  /// Moves the filter popup onto Jotunn's front GUI canvas so it renders above the inventory UI.
  /// </summary>
  internal static class FilterPopupCanvas
  {
    internal static bool MoveToFrontCanvas(GameObject popup)
    {
      if (popup == null || GUIManager.CustomGUIFront == null) return false;

      RectTransform popupRect = popup.GetComponent<RectTransform>();
      RectTransform frontRect = GUIManager.CustomGUIFront.transform as RectTransform;
      if (popupRect == null || frontRect == null) return false;

      Vector3[] corners = new Vector3[4];
      popupRect.GetWorldCorners(corners);
      // corners[1] is the top-left in Unity's bottom-left, top-left, top-right, bottom-right
      // order; the null camera matches screen-space overlay canvases.
      Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(null, corners[1]);
      Vector2 frontPoint;
      if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(frontRect, screenPoint, null, out frontPoint))
        return false;

      // Divided by the front canvas's own scale, so the popup keeps its on-screen size.
      float scale = Mathf.Abs(popupRect.lossyScale.x) / Mathf.Abs(frontRect.lossyScale.x);
      // worldPositionStays is false because position and scale are set explicitly in the next
      // lines.
      popupRect.SetParent(frontRect, false);
      popupRect.anchorMin = new Vector2(0.5f, 0.5f);
      popupRect.anchorMax = new Vector2(0.5f, 0.5f);
      popupRect.pivot = new Vector2(0f, 1f);
      popupRect.anchoredPosition = frontPoint;
      popupRect.localScale = new Vector3(scale, scale, scale);
      // Moving to the last sibling draws it above the other children of the front canvas.
      popup.transform.SetAsLastSibling();
      return true;
    }

    internal static bool MoveToFrontCanvas(
      GameObject popup, RectTransform anchor, Vector2 localOffset)
    {
      if (popup == null || anchor == null || GUIManager.CustomGUIFront == null) return false;

      RectTransform popupRect = popup.GetComponent<RectTransform>();
      RectTransform frontRect = GUIManager.CustomGUIFront.transform as RectTransform;
      if (popupRect == null || frontRect == null) return false;

      Vector3[] corners = new Vector3[4];
      anchor.GetWorldCorners(corners);
      // corners[2] is the anchor's top-right, so the popup opens beside the anchor.
      Vector3 topRight = corners[2];
      Vector2 anchorPoint = RectTransformUtility.WorldToScreenPoint(null, topRight);
      float scale = Mathf.Abs(anchor.lossyScale.x);
      // The offset is given in the anchor's local units and scaled to screen pixels: an offset of
      // (4,0) at scale 1.5 shifts 6 pixels.
      anchorPoint += localOffset * scale;
      Vector2 frontPoint;
      if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(frontRect, anchorPoint, null, out frontPoint))
        return false;

      popupRect.SetParent(frontRect, false);
      popupRect.anchorMin = new Vector2(0.5f, 0.5f);
      popupRect.anchorMax = new Vector2(0.5f, 0.5f);
      popupRect.pivot = new Vector2(0f, 1f);
      popupRect.anchoredPosition = frontPoint;
      // The anchor's on-screen scale, made local to the front canvas.
      scale /= Mathf.Abs(frontRect.lossyScale.x);
      popupRect.localScale = new Vector3(scale, scale, scale);
      popup.transform.SetAsLastSibling();
      return true;
    }
  }
}

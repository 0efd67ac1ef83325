/*
 * Lets a window be dragged by this handle with the left mouse button while keeping it inside its
 * parent. OnBeginDrag records the pointer and window positions in the parent's local space. Each
 * OnDrag applies the pointer's offset from that start, so the window keeps its grip point instead
 * of jumping to the cursor. Clamp is static and internal, so it can be called without a handle.
 */
using UnityEngine;

using UnityEngine.EventSystems;

namespace MELROVAN.UI;

internal sealed class MarketDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler
{
    internal RectTransform Window;
    private Vector2 _startPointer;

    private Vector2 _startWindow;

    public void OnBeginDrag(PointerEventData data)
    {
        if (Window == null || data.button != PointerEventData.InputButton.Left)
            return;

        var parent = Window.parent as RectTransform;
        if (parent == null)
            return;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, data.position, data.pressEventCamera, out _startPointer);
        _startWindow = Window.anchoredPosition;
        Window.SetAsLastSibling();
    }

    public void OnDrag(PointerEventData data)
    {
        if (Window == null || data.button != PointerEventData.InputButton.Left)
            return;

        var parent = Window.parent as RectTransform;
        if (parent == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, data.position, data.pressEventCamera, out Vector2 point))
            return;

        Window.anchoredPosition = _startWindow + point - _startPointer;
        Clamp(Window);
    }

    internal static void Clamp(RectTransform window)
    {
        var parent = window.parent as RectTransform;
        if (parent == null || parent.rect.width <= 0 || parent.rect.height <= 0)
            return;

        // The allowed offset each way is half the space left in the parent, minus 8. A 1200-wide
        // parent and an 800-wide window at scale 1 give (1200 - 800) / 2 - 8 = 192, and a window
        // wider than its parent gets 0.
        var marginX = Mathf.Max(0, (parent.rect.width - window.rect.width * window.localScale.x) / 2 - 8f);
        var marginY = Mathf.Max(0, (parent.rect.height - window.rect.height * window.localScale.y) / 2 - 8f);
        Vector2 position = window.anchoredPosition;
        window.anchoredPosition = new Vector2(Mathf.Clamp(position.x, -marginX, marginX), Mathf.Clamp(position.y, -marginY, marginY));
    }
}

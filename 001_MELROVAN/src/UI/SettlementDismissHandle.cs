using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MELROVAN.UI;

internal sealed class SettlementDismissHandle : MonoBehaviour, IPointerClickHandler
{
    internal Action Dismiss;
    public void OnPointerClick(PointerEventData eventData)
    {
        // Marks the click as used before dismissing so later handlers see it as consumed.
        eventData.Use();
        Dismiss?.Invoke();
    }
    /// <summary>
    /// Drops the callback so a destroyed handle holds no reference to its owner.
    /// </summary>
    private void OnDestroy() { Dismiss = null; }
}

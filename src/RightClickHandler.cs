using UnityEngine;
using UnityEngine.EventSystems;

namespace ItemVault
{
    // Utility: attach to any UI element to detect right clicks
    class RightClickHandler : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Assign after adding the component.
        /// </summary>
        public UnityEngine.Events.UnityAction onRightClick;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Left and middle clicks are ignored; the null check lets the element exist before any
            // action is assigned.
            if (eventData.button == PointerEventData.InputButton.Right && onRightClick != null)
                onRightClick();
        }
    }

}

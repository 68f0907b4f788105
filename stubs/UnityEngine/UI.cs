// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems) and TextMeshPro
// (TMPro): settings are plain values, nothing is laid out or drawn; a left click on a Button invokes it.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public InputButton button;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }

        public Mode mode;
    }

    public struct ColorBlock
    {
        public Color highlightedColor;
        public Color pressedColor;
    }

    public class Button : MonoBehaviour, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public Graphic targetGraphic;
        public Navigation navigation;
        public ColorBlock colors;

        public void OnPointerClick(PointerEventData eventData)
        {
            // Unity's Button also ignores clicks while it is not interactable; this stub has no
            // interactable setting, so any active and enabled button fires on a left click.
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled)
            {
                onClick.Invoke();
            }
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth;
        public float minHeight;
        public float preferredWidth;
        public float preferredHeight;
        public float flexibleWidth;
        public float flexibleHeight;
    }

    public class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset();
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth;
        public bool childControlHeight;
        /// <summary>
        /// Both force-expand flags start false here, while Unity's layout groups default them to
        /// true.
        /// </summary>
        public bool childForceExpandWidth;
        public bool childForceExpandHeight;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize;
        public Vector2 spacing;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }

        public FitMode verticalFit;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Elastic, Clamped }

        public bool horizontal = true;
        public MovementType movementType;
        /// <summary>
        /// Starts at 0 here, while Unity's ScrollRect defaults scroll sensitivity to 1.
        /// </summary>
        public float scrollSensitivity;
        public RectTransform content;
        public RectTransform viewport;
    }

    public class RectMask2D : MonoBehaviour
    {
    }
}

namespace TMPro
{
    using UnityEngine;
    public class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions { TopLeft, Left, Center, BottomLeft, BottomRight }

    public enum FontStyles { Normal, Bold }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
        public FontStyles fontStyle;
        public Vector4 margin;
        public float outlineWidth;

        public RectTransform rectTransform
        {
            get { return (RectTransform)transform; }
        }
    }
}

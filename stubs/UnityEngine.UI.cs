// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro): a plain
// stand-in, not the real thing. Components keep what they are given, buttons and input fields
// call their listeners; nothing is laid out or drawn.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in _listeners.ToArray()) call(arg0);
        }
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
        public enum Type
        {
            Simple,
            Sliced
        }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor = Color.black;
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        public Direction direction;
        public RectTransform handleRect;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public RectTransform content;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public float verticalNormalizedPosition = 1f;
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }

    public class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
    }

    public class HorizontalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth;
        public bool childControlHeight;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible,
            FixedColumnCount,
            FixedRowCount
        }

        public Vector2 cellSize = new Vector2(100f, 100f);
        public Vector2 spacing;
        public Constraint constraint;
        public int constraintCount = 2;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode verticalFit;
    }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextAlignmentOptions
    {
        Top = 258,
        Left = 513,
        Center = 514,
        BottomRight = 1028
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    // The font asset that TextMeshPro's settings name as the default.
    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; } = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public string text = "";
        public TextAlignmentOptions alignment = TextAlignmentOptions.Top;
        public TextOverflowModes overflowMode;
        public float lineSpacing;
        public bool enableWordWrapping = true;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string _text = "";

        public RectTransform textViewport;
        public TMP_Text textComponent;
        public UnityEngine.UI.Graphic placeholder;
        public TMP_FontAsset fontAsset;
        public int characterLimit;
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

        // Nothing takes keyboard focus here.
        public bool isFocused => false;

        public string text
        {
            get => _text;
            set
            {
                // Every assignment raises onValueChanged here, even when the text is unchanged;
                // TextMeshPro's input field returns without a callback when the new text equals
                // the old.
                _text = value ?? "";
                if (textComponent != null) textComponent.text = _text;
                onValueChanged.Invoke(_text);
            }
        }

        /// <summary>
        /// Empty in this stub; in TextMeshPro this ends editing and drops focus, which nothing ever
        /// takes here.
        /// </summary>
        public void DeactivateInputField()
        {
        }
    }
}

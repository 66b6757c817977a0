// Stand-in for Unity's UI: canvas, images, texts, buttons and their events. Nothing is drawn; the host
// reads the texts and clicks buttons by name.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Canvas : Component
    {
    }

    public class Sprite : Object
    {
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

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
            foreach (var call in listeners.ToList()) call();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // The menu imports this namespace and calls nothing in it.
    public static class SceneManager
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite;
        public Type type;
    }

    public class Text : Graphic
    {
        public string text = "";
        public int fontSize = 14;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public class Outline : Component
    {
        /// <summary>
        /// Outline starts with transparent black and a zero distance in this stub. Unity starts it
        /// at half-opaque black with an offset of (1, -1).
        /// </summary>
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
    }

    public class Button : Component
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public bool interactable = true;
        /// <summary>
        /// This stub leaves the colours as an all-zero block. Unity starts a Button with its
        /// default colour block.
        /// </summary>
        public ColorBlock colors;
        public Graphic targetGraphic;
    }

    public class AspectRatioFitter : Component
    {
        public enum AspectMode { None, FitInParent }

        public AspectMode aspectMode;
    }
}

// Stand-in for Unity's UI (Canvas, RectTransform, RenderMode, AdditionalCanvasShaderChannels, TextAnchor, UnityEngine.UI, TMPro, UnityEngine.EventSystems; UnityEngine.UIElements as a namespace): holds values, lays out rects, draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }
    [Flags] public enum AdditionalCanvasShaderChannels { TexCoord1 = 1, Normal = 8, Tangent = 16 }
    public enum TextAnchor { UpperCenter = 1, MiddleCenter = 4, LowerCenter = 7 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        internal override void OnAdded() => RectTransform.Ensure(this);
        // The canvas nearest the root among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c) root = c; }
                return root;
            }
        }
        internal float scaleFactor { get { var s = GetComponent<UI.CanvasScaler>(); return s ? s.Scale() : 1f; } }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_Pivot = new Vector2(0.5f, 0.5f),
            m_Pos, m_Size = new Vector2(100f, 100f);

        // UI components need a RectTransform; Unity swaps the plain Transform for one when they are added.
        internal static void Ensure(Component c) { if (!(c.transform is RectTransform)) c.gameObject.AddComponent<RectTransform>(); }

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Place(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Place(); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Place(); } }
        public Vector2 anchoredPosition { get => m_Pos; set { m_Pos = value; Place(); } }
        /// <summary>
        /// Neither this setter nor the others here re-place child RectTransforms, so children keep
        /// their old local positions when this rect changes, while Unity moves them to follow their
        /// anchors.
        /// </summary>
        public Vector2 sizeDelta { get => m_Size; set => m_Size = value; }
        public Vector2 offsetMin
        {
            get => m_Pos - Vector2.Scale(m_Size, m_Pivot);
            set { var d = value - offsetMin; m_Size -= d; m_Pos += Vector2.Scale(d, Vector2.one - m_Pivot); Place(); }
        }
        public Vector2 offsetMax
        {
            get => m_Pos + Vector2.Scale(m_Size, Vector2.one - m_Pivot);
            set { var d = value - offsetMax; m_Size += d; m_Pos += Vector2.Scale(d, m_Pivot); Place(); }
        }
        // Size = parent size spanned by the anchors + sizeDelta; a root canvas fills the screen.
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (parent is RectTransform p) size = Vector2.Scale(p.rect.size, m_AnchorMax - m_AnchorMin) + m_Size;
                else
                {
                    var cv = GetComponent<Canvas>();
                    size = cv && cv.renderMode != RenderMode.WorldSpace ? new Vector2(Screen.width, Screen.height) / cv.scaleFactor : m_Size;
                }
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }
        // The local position follows from the anchors: parent rect corner + anchor point (interpolated by the pivot) + anchoredPosition.
        void Place()
        {
            var at = m_Pos;
            if (parent is RectTransform p)
            {
                var r = p.rect;
                at += new Vector2(r.x + r.width * Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x),
                    r.y + r.height * Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            }
            localPosition = new Vector3(at.x, at.y, localPosition.z);
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        // Unity's "match width or height": a log-space blend of the width and height ratios.
        internal float Scale()
        {
            // ConstantPixelSize always gives 1 here, while Unity's scaler uses its own scaleFactor
            // setting in that mode.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f) return 1f;
            float w = Mathf.Log(Screen.width / referenceResolution.x, 2f), h = Mathf.Log(Screen.height / referenceResolution.y, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(w, h, matchWidthOrHeight));
        }
    }

    /// <summary>
    /// Empty here: unlike Unity's raycaster, it finds no UI elements under the pointer.
    /// </summary>
    public class GraphicRaycaster : MonoBehaviour { }

    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform ?? GetComponent<RectTransform>();
        internal override void OnAdded() => RectTransform.Ensure(this);
    }

    public class Image : Graphic
    {
        public enum Type { Sliced = 1 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public float colorMultiplier { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            colorMultiplier = 1f
        };
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Unity also requires the button to be interactable; this stub has no such flag, so
            // any active and enabled button fires on a left click.
            if (eventData.button == PointerEventData.InputButton.Left && isActiveAndEnabled) onClick.Invoke();
        }
    }

    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { EnvelopeParent = 4 }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
        internal override void OnAdded() => RectTransform.Ensure(this);
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment { get; set; }
        internal override void OnAdded() => RectTransform.Ensure(this);
    }

    public class HorizontalLayoutGroup : LayoutGroup { }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, MidlineLeft = 4097 }
    public enum TextOverflowModes { Overflow = 0 }

    public class TMP_FontAsset : ScriptableObject
    {
        public List<TMP_FontAsset> fallbackFontAssetTable;
    }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }

        // Measured, not rendered: rich-text tags count for nothing, CJK glyphs one em, spaces a quarter,
        // capitals 0.65 em, other glyphs half an em; lines are 1.2 em high.
        public Vector2 GetPreferredValues(string text)
        {
            float widest = 0f, line = 0f;
            int lines = 1;
            bool tag = false;
            foreach (char c in text ?? "")
            {
                if (tag) { tag = c != '>'; continue; }
                if (c == '<') { tag = true; continue; }
                if (c == '\n') { widest = Mathf.Max(widest, line); line = 0f; lines++; continue; }
                line += c == ' ' ? 0.25f : c >= '\u2E80' ? 1f : char.IsUpper(c) ? 0.65f : 0.5f;
            }
            return new Vector2(Mathf.Max(widest, line) * fontSize, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }
    }

    public class StandaloneInputModule : MonoBehaviour { }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1 }
        public PointerEventData(EventSystem eventSystem) { }
        public InputButton button { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UIElements
{
    public class VisualElement { }
}

// Stand-in for Unity UI (Canvas, RectTransform, UnityEngine.UI), TextMesh Pro (TMPro) and UnityEngine.TextCore (Unity engine): holders of what is set and read; rect layout is real.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [System.Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
    }

    // The rect hangs off the parent's rect: its anchors pick a reference point there, anchoredPosition is the offset from it.
    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f), size = new Vector2(100f, 100f);

        Rect ParentRect => parent is RectTransform p ? p.rect : default;

        Vector2 Reference
        {
            get
            {
                var pr = ParentRect;
                return new Vector2(pr.x + pr.width * Mathf.Lerp(aMin.x, aMax.x, piv.x), pr.y + pr.height * Mathf.Lerp(aMin.y, aMax.y, piv.y));
            }
        }

        public Vector2 anchorMin { get => aMin; set { var ap = anchoredPosition; aMin = value; anchoredPosition = ap; } }
        public Vector2 anchorMax { get => aMax; set { var ap = anchoredPosition; aMax = value; anchoredPosition = ap; } }
        public Vector2 pivot { get => piv; set { var ap = anchoredPosition; piv = value; anchoredPosition = ap; } }
        public Vector2 sizeDelta { get => size; set => size = value; }

        public Vector2 anchoredPosition
        {
            get { var r = Reference; return new Vector2(localPosition.x - r.x, localPosition.y - r.y); }
            set { var r = Reference; localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z); }
        }

        public Vector3 anchoredPosition3D
        {
            get { var a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); }
            set { anchoredPosition = new Vector2(value.x, value.y); localPosition = new Vector3(localPosition.x, localPosition.y, value.z); }
        }

        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = pr.width * (aMax.x - aMin.x) + size.x, h = pr.height * (aMax.y - aMin.y) + size.y;
                return new Rect(-piv.x * w, -piv.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - size * piv;
            set { var d = value - offsetMin; size -= d; anchoredPosition += d * (Vector2.one - piv); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + size * (Vector2.one - piv);
            set { var d = value - offsetMax; size += d; anchoredPosition += d * piv; }
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        // A UI element lives on a RectTransform; one takes the place of a plain Transform when first asked for.
        public RectTransform rectTransform => transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform));
    }

    public class MaskableGraphic : Graphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
        public float pointSize { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.TextCore;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Justified }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
        public Material material { get; set; }
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public TMP_Text textComponent { get; set; }
        /// <summary>
        /// Setting this leaves textComponent untouched here, unlike TextMesh Pro, which copies the
        /// text into its text component.
        /// </summary>
        public string text { get; set; } = "";
    }
}

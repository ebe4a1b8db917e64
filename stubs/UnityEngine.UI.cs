// Stand-in for UnityEngine.UI and TMPro: the UI components as plain data; nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Null unless a RectTransform was added first; Unity gives every UI Graphic one through
        /// RequireComponent.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Mask : MonoBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public class CanvasScaler : MonoBehaviour { public float scaleFactor { get; set; } = 1f; }
    public class Toggle : MonoBehaviour { public bool isOn { get; set; } }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic { public string text { get; set; } = ""; }
}

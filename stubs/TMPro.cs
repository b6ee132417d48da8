// Stand-in of TextMeshPro: a text component holding its string.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text { get; set; } = ""; public Color color { get; set; } = Color.white; public float fontSize { get; set; } = 18;
        public TMP_TextInfo textInfo => new TMP_TextInfo { characterCount = text?.Length ?? 0 };
        /// <summary>
        /// Width is estimated from character count; TextMeshPro measures laid-out glyphs instead.
        /// </summary>
        public Bounds textBounds => new Bounds(Vector3.zero, new Vector3((text?.Length ?? 0) * fontSize * 0.5f, fontSize, 0));
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }
    public class TMP_TextInfo { public int characterCount; }
    public class TextMeshProUGUI : TMP_Text { }
}

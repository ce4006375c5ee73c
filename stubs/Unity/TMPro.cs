// Stand-in for TextMeshPro: text components carry their text and settings; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }

    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public float fontSizeMin;
        public float fontSizeMax;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

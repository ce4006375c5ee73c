// Stand-in for TextMeshPro: text components carry their text and settings; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public bool enableWordWrapping = true;
        public float fontSizeMin;
        public float fontSizeMax;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

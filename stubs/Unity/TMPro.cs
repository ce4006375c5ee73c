// Stand-in for TextMeshPro: text components carry their text, font and settings; nothing is drawn.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }

    public class TMP_FontAsset : Object
    {
        public Font sourceFontFile;

        // A font asset needs the font's data: a font whose file could not be read gives none.
        public static TMP_FontAsset CreateFontAsset(Font font) => font.data == null ? null : new TMP_FontAsset { sourceFontFile = font, name = font.name };
    }

    public class TMP_Text : MonoBehaviour
    {
        protected string m_text;
        protected TMP_FontAsset m_fontAsset;
        protected bool m_havePropertiesChanged;
        public TextAlignmentOptions alignment;
        public Color color = Color.white;
        public FontStyles fontStyle = FontStyles.Normal;
        public bool enableWordWrapping = true;
        public bool autoSizeTextContainer;
        public float fontSizeMin;
        public float fontSizeMax;
        public float fontSize = 36f;
        public bool enableAutoSizing;

        public string text
        {
            get => m_text;
            // The setter only stores the text; TextMeshPro's also marks the component for a new
            // mesh and layout.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_text = value;
        }

        public TMP_FontAsset font
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => m_fontAsset;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                m_fontAsset = value;
                LoadFontAsset();
            }
        }

        protected virtual void LoadFontAsset() { }
        public void SetVerticesDirty() { }
        public void SetLayoutDirty() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) => this.text = text;
        }

        public class DropdownEvent : UnityEngine.Events.UnityEvent<int> { }

        public List<OptionData> options = new List<OptionData>();
        public int value;
        public DropdownEvent onValueChanged = new DropdownEvent();
    }
}

namespace UnityEngine
{
    public class Font : Object
    {
        internal byte[] data;

        /// <summary>
        /// Reads the file at the path into the font; Unity's Font(string) constructor only makes an
        /// empty font with that name.
        /// </summary>
        public Font(string path)
        {
            name = Path.GetFileNameWithoutExtension(path);
            if (File.Exists(path)) data = File.ReadAllBytes(path);
        }
    }
}

// Stand-in for Unity's textures, sprites, UI images and event system: they carry their data; nothing is drawn.
using System;

namespace UnityEngine
{
    public class Texture2D : Object
    {
        public int width;
        public int height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Does nothing in this stub; Unity uploads the texture's changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }
    }

    public static class ImageConversion
    {
        // Takes the size from a PNG's header, as Unity resizes the texture to the image it loads.
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG data loads here; Unity also reads JPG.
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
            texture.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            texture.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }

    public class Renderer : Component
    {
        public int sortingOrder;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;

        public void SetNativeSize()
        {
            if (sprite != null && transform is RectTransform rectTransform) rectTransform.rect = new Rect(0f, 0f, sprite.rect.width, sprite.rect.height);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public bool pointerOverGameObject;

        /// <summary>
        /// Returns the field a test sets; Unity asks the input module.
        /// </summary>
        public bool IsPointerOverGameObject() => pointerOverGameObject;
    }
}

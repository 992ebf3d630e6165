// Stand-in for Unity's textures, sprites, fonts, materials, sorting layers and 2D renderers (pixels and values kept, nothing drawn).
using System;

namespace UnityEngine
{
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        int _w, _h;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height); format = textureFormat; }

        public override int width { get => _w; set { } }
        public override int height { get => _h; set { } }
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < _w && y < _h) _pixels[y * _w + x] = c; }
        /// <summary>
        /// Coordinates outside the texture are always clamped here, ignoring wrapMode, whereas
        /// Unity clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels.Length == 0 ? Color.clear : _pixels[Mathf.Clamp(y, 0, _h - 1) * _w + Mathf.Clamp(x, 0, _w - 1)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, _pixels.Length); i++) _pixels[i] = colors[i]; }
        public Color32[] GetPixels32() { var r = new Color32[_pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = _pixels[i]; return r; }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int width, int height) { _w = width; _h = height; _pixels = new Color[width * height]; return true; }

        // Reads only the image's size from its PNG header (no decoding); pixels become blank.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            // Only PNG data is accepted here, and JPG data makes this return false, while Unity's
            // LoadImage decodes JPG as well.
            if (!ImageSize(data, out int w, out int h)) return false;
            Reinitialize(w, h);
            isReadable = !markNonReadable;
            return true;
        }

        static bool ImageSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null || d.Length < 24) return false;
            if (d[0] != 0x89 || d[1] != 'P' || d[2] != 'N' || d[3] != 'G') return false;
            w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
            h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
            return true;
        }

        // Copies a block of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active render texture nothing is copied here, while Unity reads from the
            // screen in that case.
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt.Pixel((int)source.x + x, (int)source.y + y));
        }
    }

    // Holds pixels so Graphics.Blit + Texture2D.ReadPixels copy a texture.
    public class RenderTexture : Texture
    {
        internal readonly Color[] _pixels;
        RenderTexture(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) { }
        internal Color Pixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? _pixels[y * width + x] : Color.clear;
    }

    public static class Graphics
    {
        // Copies the source texture's pixels into dest (nearest sample when sizes differ).
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!(source is Texture2D src) || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest._pixels[y * dest.width + x] = src.GetPixel(x * src.width / Math.Max(dest.width, 1), y * src.height / Math.Max(dest.height, 1));
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        // Local bounds in world units, the pivot at the origin.
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        // pivot is given normalised; kept in pixels as Sprite.pivot reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public class Font : Object
    {
        Material _material;
        public Font(string name) { this.name = name; }
        public int fontSize { get; private set; }
        public Material material => _material ??= new Material { name = name };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.Length > 0 ? fontnames[0] : "") { fontSize = size };
    }

    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft = 3, MiddleCenter, MiddleRight, LowerCenter = 7 }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextAlignment { Left, Center }

    public class Material : Object
    {
        internal Material() { }
    }

    public struct SortingLayer
    {
        public int id { get; private set; }
        public string name { get; private set; }
        // Only the Default layer exists (no project settings here); unknown names give 0 as in Unity.
        public static SortingLayer[] layers => new[] { new SortingLayer { id = 0, name = "Default" } };
        public static int NameToID(string name) => 0;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        int _sortingOrder;
        // Held in Unity's 16-bit range (-32768..32767); values outside it are clamped.
        public int sortingOrder { get => _sortingOrder; set => _sortingOrder = Mathf.Clamp(value, short.MinValue, short.MaxValue); }
        public int sortingLayerID { get; set; }
        /// <summary>
        /// Setting sortingLayerName leaves sortingLayerID unchanged and the reverse, whereas in
        /// Unity both always name the same layer.
        /// </summary>
        public string sortingLayerName { get; set; } = "Default";
        public Material sharedMaterial { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteTileMode { Continuous }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteDrawMode drawMode { get; set; }
        public SpriteTileMode tileMode { get; set; }
        public Vector2 size { get; set; }
        // World bounds of the sprite under this transform's position and scale (rotation ignored).
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return base.bounds;
                Bounds b = sprite.bounds;
                Vector3 s = transform.lossyScale;
                Vector3 size = drawMode == SpriteDrawMode.Simple || this.size == Vector2.zero ? b.size : new Vector3(this.size.x, this.size.y, 0f);
                return new Bounds(transform.TransformPoint(b.center), new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), 0f));
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }
}

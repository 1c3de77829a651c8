// Stand-in for Unity's Texture, Texture2D, RenderTexture, Sprite and Font (UnityEngine): plain, they keep their sizes,
// settings and pixels and are drawn nowhere.
namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;
        private readonly int _width, _height;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _height = height;
            _pixels = new Color32[width * height];
        }

        public override int width => _width;
        public override int height => _height;

        public void SetPixels32(Color32[] colors)
        {
            if (_pixels == null) throw new UnityException("Texture '" + name + "' is not readable.");
            if (colors.Length != _pixels.Length) throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            colors.CopyTo(_pixels, 0);
        }

        /// <summary>Uploads nothing; makeNoLongerReadable drops the kept pixels, as Unity frees its CPU copy.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (_pixels == null) throw new UnityException("Texture '" + name + "' is no longer readable.");
            if (makeNoLongerReadable) _pixels = null;
        }
    }

    public sealed class RenderTexture : Texture
    {
        private readonly int _width, _height;

        public RenderTexture(int width, int height, int depth)
        {
            _width = width;
            _height = height;
        }

        public override int width => _width;
        public override int height => _height;

        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>The pivot and pixels per unit only place the sprite in a picture, so they are not kept.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, border = border };
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Font : Object
    {
        public Font() { }

        /// <summary>No glyphs are rendered; the font keeps its name, which text measuring reads.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Font" };
    }
}

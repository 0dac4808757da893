// Part of the stand-in for the Unity engine: drawing assets (textures, shaders, materials, fonts). Nothing is drawn; they hold their data.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>A texture whose pixels are held (RGBA floats), so the game's own pixel work runs.</summary>
    public class Texture2D : Texture
    {
        Color[] _pixels;
        byte[] _raw;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The mipChain and linear arguments are ignored and only one level of pixels is kept,
        /// while Unity allocates a full mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; private set; }
        /// <summary>
        /// Any format other than RGBA32 or R8 reports R16G16B16A16_SFloat here, unlike Unity, which
        /// gives each texture format its own graphics format.
        /// </summary>
        public GraphicsFormat graphicsFormat => format == TextureFormat.RGBA32 ? GraphicsFormat.R8G8B8A8_SRGB : format == TextureFormat.R8 ? GraphicsFormat.R8_UNorm : GraphicsFormat.R16G16B16A16_SFloat;

        /// <summary>
        /// Apply does nothing here because reads go straight to the held pixel array, whereas Unity
        /// uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public Color[] GetPixels() => (Color[])_pixels.Clone();

        public Color32[] GetPixels32()
        {
            var result = new Color32[_pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = _pixels[i];
            return result;
        }

        /// <summary>
        /// A colors array of the wrong length is copied up to the shorter length here, whereas
        /// Unity rejects an array whose length does not match the texture.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < Math.Min(colors.Length, _pixels.Length); i++) _pixels[i] = colors[i];
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            // This stub checks no bounds on the block, so a block wider than the space left on its
            // row runs on into the next row instead of being rejected as it is in Unity.
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    _pixels[(y + row) * width + x + col] = colors[row * blockWidth + col];
        }

        public Color GetPixel(int x, int y)
            => _pixels.Length == 0 ? Color.clear : _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public Color GetPixelBilinear(float u, float v)
        {
            // Pixel centres sit at half steps, so u 0.5 on a texture 4 wide gives x 1.5, x0 1 and
            // fx 0.5, an even blend of pixels 1 and 2; at the borders the blend goes through
            // GetPixel and clamps whatever the wrap mode.
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color top = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.LerpUnclamped(bottom, top, fy);
        }

        // Raw data is held as given; for RGBA32 bytes it also sets the pixels.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            // Mip levels other than 0 are dropped, and sourceDataStartIndex is ignored, so copying
            // always starts at element 0, unlike Unity, which uses it as the start offset.
            if (mipLevel != 0) return;
            byte[] bytes = ToBytes(data);
            _raw = bytes;
            if (format == TextureFormat.RGBA32 && bytes.Length >= _pixels.Length * 4)
                for (int i = 0; i < _pixels.Length; i++)
                    _pixels[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
        }

        internal static byte[] ToBytes<T>(T[] data) where T : struct
            => System.Runtime.InteropServices.MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data)).ToArray();

        /// <summary>
        /// This stub returns a new NativeArray holding a copy, whereas Unity returns a view of the
        /// texture's own memory, where writes change the texture.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetRawTextureData<T>() where T : struct
            => new Unity.Collections.NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(GetRawTextureData()).ToArray());

        public byte[] GetRawTextureData()
        {
            // Once SetPixelData has stored raw bytes they are returned from then on, so later
            // SetPixels calls do not show up here, unlike Unity.
            if (_raw != null) return (byte[])_raw.Clone();
            // Without raw data each pixel is packed as four bytes in r, g, b, a order whatever the
            // format, whereas Unity lays the data out in the texture's own format.
            var bytes = new byte[_pixels.Length * 4];
            for (int i = 0; i < _pixels.Length; i++)
            {
                Color32 c = _pixels[i];
                bytes[i * 4] = c.r; bytes[i * 4 + 1] = c.g; bytes[i * 4 + 2] = c.b; bytes[i * 4 + 3] = c.a;
            }
            return bytes;
        }

        // Nothing is drawn, so reading the screen or a render target gives blank pixels.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int px = destX + x, py = destY + y;
                    if (px < width && py < height) _pixels[py * width + px] = Color.clear;
                }
        }
    }

    public sealed class Texture3D : Texture
    {
        byte[] _raw;

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public int depth { get; }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            if (mipLevel == 0) _raw = Texture2D.ToBytes(data);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this() { this.width = width; this.height = height; }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this(width, height)
        {
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
        }
        public int width { get; set; }
        public int height { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public bool useMipMap { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public bool sRGB { get; set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(new RenderTextureDescriptor(width, height) { depthBufferBits = depth, colorFormat = format }) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(new RenderTextureDescriptor(width, height) { depthBufferBits = depth, graphicsFormat = format }) { }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            descriptor = desc;
            width = desc.width;
            height = desc.height;
            useMipMap = desc.useMipMap;
        }

        public RenderTextureDescriptor descriptor { get; }
        public bool useMipMap { get; set; }

        public static RenderTexture active { get; set; }

        public bool Create() => true;
        public void Release() { }

        /// <summary>
        /// Every call here makes a new texture, while Unity hands back pooled textures that match
        /// the request.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new RenderTexture(desc);
        public static void ReleaseTemporary(RenderTexture temp) { temp?.Release(); }
    }

    public struct WebCamDevice
    {
        public string name { get; set; }
    }

    /// <summary>No cameras here: none are listed, and one asked for by name does not start.</summary>
    public sealed class WebCamTexture : Texture
    {
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS) { }

        public static WebCamDevice[] devices => new WebCamDevice[0];
        public bool isPlaying => false;
        public bool didUpdateThisFrame => false;
        public bool videoVerticallyMirrored => false;
        public void Play() { }
        public void Stop() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is dropped here, whereas Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Font : Object
    {
        public Material material { get; set; } = new Material((Shader)null);
    }

    /// <summary>A shader by name; the game's shaders are not shipped, so each is a blank placeholder that takes any property.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly PropertyStore s_globals = new PropertyStore();

        public bool isSupported => true;

        public Shader GetDependency(string name) => null;

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // A name that matches no shader still gets a placeholder here, unlike Unity, which
            // returns null; a cached shader that has since been destroyed is replaced with a new
            // one.
            if (!s_byName.TryGetValue(name, out Shader shader) || !shader) s_byName[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) => s_globals.Set(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_globals.Set(nameID, value);
        public static void SetGlobalColor(string name, Color value) => s_globals.Set(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => s_globals.Set(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => s_globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_globals.Set(nameID, value);
        public static void SetGlobalTexture(string name, Texture value) => s_globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_globals.Set(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => s_globals.Set(PropertyToID(name), value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_globals.Set(nameID, value);
        public static Color GetGlobalColor(string name) => s_globals.Get(PropertyToID(name), Color.clear);
        public static Color GetGlobalColor(int nameID) => s_globals.Get(nameID, Color.clear);
        public static Vector4 GetGlobalVector(string name) => s_globals.Get(PropertyToID(name), Vector4.zero);
        public static Vector4 GetGlobalVector(int nameID) => s_globals.Get(nameID, Vector4.zero);
    }

    internal sealed class PropertyStore
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        internal void Set(int id, object value) => _values[id] = value;
        internal T Get<T>(int id, T fallback) => _values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        internal bool Has(int id) => _values.ContainsKey(id);
        internal bool Has<T>(int id) => _values.TryGetValue(id, out object v) && v is T;
        internal void Clear() => _values.Clear();
        internal int Count => _values.Count;
        internal void CopyFrom(PropertyStore other)
        {
            _values.Clear();
            foreach (var pair in other._values) _values[pair.Key] = pair.Value;
        }
        internal PropertyStore Copy()
        {
            var copy = new PropertyStore();
            foreach (var pair in _values) copy._values[pair.Key] = pair.Value;
            return copy;
        }
    }

    public class Material : Object
    {
        PropertyStore _properties = new PropertyStore();
        readonly HashSet<string> _keywords = new HashSet<string>();
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        readonly Dictionary<int, Vector2> _offsets = new Dictionary<int, Vector2>(), _scales = new Dictionary<int, Vector2>();

        public Material(Shader shader) { this.shader = shader; }

        /// <summary>
        /// Texture offsets and scales and override tags are not copied to the new material, whereas
        /// Unity's copy constructor carries over all of the source's settings.
        /// </summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = source._properties.Copy();
            _keywords.UnionWith(source._keywords);
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
        }

        internal override void AfterClone()
        {
            _properties = _properties.Copy();
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        static readonly int s_color = Shader.PropertyToID("_Color"), s_mainTex = Shader.PropertyToID("_MainTex");

        public Color color { get => GetColor(s_color); set => SetColor(s_color, value); }
        public Texture mainTexture { get => GetTexture(s_mainTex); set => SetTexture(s_mainTex, value); }

        // The placeholder shader takes any property.
        public bool HasProperty(string name) => true;
        public bool HasProperty(int nameID) => true;

        public void SetFloat(string name, float value) => _properties.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _properties.Set(nameID, value);
        public void SetColor(string name, Color value) => _properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _properties.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _properties.Get(nameID, Color.white);
        public void SetVector(string name, Vector4 value) => _properties.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _properties.Set(nameID, value);
        public void SetTexture(string name, Texture value) => _properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _properties.Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _properties.Get<Texture>(nameID, null);
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value) => _offsets[nameID] = value;
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) => _scales[nameID] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;
        public void SetShaderPassEnabled(string passName, bool enabled) => _tags["pass:" + passName] = enabled ? "on" : "off";
    }

    public sealed class MaterialPropertyBlock
    {
        readonly PropertyStore _properties = new PropertyStore();

        public bool isEmpty => _properties.Count == 0;
        public void Clear() => _properties.Clear();

        public void SetFloat(string name, float value) => _properties.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _properties.Set(nameID, value);
        public void SetColor(string name, Color value) => _properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _properties.Set(nameID, value);
        public Color GetColor(string name) => _properties.Get(Shader.PropertyToID(name), Color.clear);
        public Color GetColor(int nameID) => _properties.Get(nameID, Color.clear);
        public bool HasColor(string name) => _properties.Has<Color>(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => _properties.Has<Color>(nameID);
        public void SetVector(string name, Vector4 value) => _properties.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _properties.Set(nameID, value);
        public void SetTexture(string name, Texture value) => _properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _properties.Set(nameID, value);

        internal PropertyStore Store => _properties;
    }
}

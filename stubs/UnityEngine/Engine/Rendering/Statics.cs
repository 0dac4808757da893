// Part of the stand-in for the Unity engine: the screen, render settings, graphics entry points and image encoding.
// Nothing is drawn: blits and render requests do nothing, and a render request reports itself unsupported.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
        public string name;
    }

    /// <summary>A 1920 x 1080 window unless the game sets another size.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        public static Resolution currentResolution => new Resolution { width = width, height = height };
        /// <summary>
        /// Fixed at 1920 x 1080 whatever SetResolution sets, while Unity reports the display the
        /// window is on.
        /// </summary>
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = 1920, height = 1080, name = "Display" };

        /// <summary>
        /// A fixed list of three sizes, built anew on each read, rather than the display's
        /// supported modes that Unity lists.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        /// <summary>
        /// The new size applies at once here, while Unity switches at the end of the current frame.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientSkyColor { get; set; } = new Color(0.21f, 0.23f, 0.26f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.13f, 0.13f);
        public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.04f, 0.03f);
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed answers whatever the machine has, while Unity reports the actual graphics device
        /// and its features.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static bool supportsComputeShaders => false;
        public static bool supportsAsyncGPUReadback => false;
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        // A stable id for this machine and user, kept in the persistent data folder.
        public static string deviceUniqueIdentifier
        {
            get
            {
                // The id lives in a file under the persistent data folder, so deleting that file
                // gives a new id, and the write throws if that folder does not exist; Unity
                // derives its id from the device.
                string file = Path.Combine(Application.persistentDataPath, "device-id");
                if (File.Exists(file)) return File.ReadAllText(file).Trim();
                string id = Guid.NewGuid().ToString("N");
                File.WriteAllText(file, id);
                return id;
            }
        }
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static int vSyncCount { get; set; } = 1;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
    }

    public static class GeometryUtility
    {
        // The six planes (left, right, bottom, top, near, far) of the camera's view, facing inward.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Matrix4x4 m = camera.projectionMatrix * camera.worldToCameraMatrix;
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            Vector4[] raw = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            for (int i = 0; i < 6 && i < planes.Length; i++)
            {
                Vector3 n = raw[i];
                float length = n.magnitude;
                planes[i] = new Plane(n, raw[i].w / length);
            }
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal, c = bounds.center, e = bounds.extents;
                float reach = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (plane.GetDistanceToPoint(c) + reach < 0f) return false;
            }
            return true;
        }
    }

    /// <summary>Nothing is drawn, so a screenshot is a blank PNG of the screen's size.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
            => File.WriteAllBytes(filename, ImageConversion.EncodeArrayToPNG(new byte[Screen.width * Screen.height * 4], GraphicsFormat.R8G8B8A8_SRGB, (uint)Screen.width, (uint)Screen.height));
    }

    /// <summary>PNG is written for real; there is no JPEG codec here, so JPEG encoding gives null and decoding fails.</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// Always returns false and leaves the texture as it was, for PNG data too, while Unity
        /// decodes PNG and JPEG data into the texture and resizes it.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false) => false;

        public static byte[] EncodeArrayToJPG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75) => null;

        /// <summary>
        /// The format and rowBytes are ignored. The array must be a byte[] of four bytes a pixel,
        /// bottom row first: any other array type throws, and one shorter than width * height * 4
        /// makes the row writes throw. Unity converts other formats and element types such as
        /// Color32[].
        /// </summary>
        public static byte[] EncodeArrayToPNG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            byte[] rgba = array as byte[] ?? throw new ArgumentException("PNG encoding takes RGBA bytes.");
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBig(header, 0, width);
            WriteBig(header, 4, height);
            header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header);
            using (var raw = new MemoryStream())
            {
                using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
                {
                    int stride = (int)width * 4;
                    // Rows run top to bottom in the file, bottom to top in the texture.
                    for (int y = (int)height - 1; y >= 0; y--)
                    {
                        z.WriteByte(0);
                        z.Write(rgba, y * stride, stride);
                    }
                }
                Chunk(png, "IDAT", raw.ToArray());
            }
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteBig(byte[] into, int at, uint value)
        {
            into[at] = (byte)(value >> 24); into[at + 1] = (byte)(value >> 16); into[at + 2] = (byte)(value >> 8); into[at + 3] = (byte)value;
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBig(length, 0, (uint)data.Length);
            png.Write(length);
            byte[] typed = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type).CopyTo(typed, 0);
            data.CopyTo(typed, 4);
            png.Write(typed);
            var crc = new byte[4];
            WriteBig(crc, 0, Crc32(typed));
            png.Write(crc);
        }

        static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only fontSize and alignment, so the copy gets a fresh normal state with a white
        /// text colour, while Unity's copy constructor takes every setting of the source style.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static void Box(Rect position, string text, GUIStyle style) { }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard, kept in memory.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        public void Clear() { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount) { }
        public void Dispose() { }
    }

    public struct RenderTargetIdentifier
    {
        public static implicit operator RenderTargetIdentifier(RenderTexture rt) => new RenderTargetIdentifier();
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
        public virtual Material defaultTerrainMaterial => null;
    }

    /// <summary>No pipeline is set: the game takes its own no-pipeline paths.</summary>
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => null;
        public static RenderPipelineAsset defaultRenderPipeline => null;
    }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Never raised, because an event can only be invoked from its own class and nothing here
        /// invokes it, while Unity raises it before each camera renders.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }

    public abstract class RenderPipeline
    {
        public static bool SupportsRenderRequest<T>(Camera camera, T data) => false;
        public static void SubmitRenderRequest<T>(Camera camera, T data) { }
    }

    public struct AsyncGPUReadbackRequest
    {
        public bool hasError => true;
        public bool done => true;
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct => new Unity.Collections.NativeArray<T>(new T[0]);
    }

    public static class AsyncGPUReadback
    {
        // Nothing is drawn to read back: the request fails at once.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest();
            // The callback runs inside this call, before the request is returned, while Unity
            // calls it on a later frame once the GPU copy has finished.
            callback?.Invoke(request);
            return request;
        }
    }

    public struct SphericalHarmonicsL2
    {
        float[] _c;

        float[] C => _c ??= new float[27];

        public float this[int rgb, int coefficient]
        {
            get => _c == null ? 0f : _c[rgb * 9 + coefficient];
            // Each write first copies the array, because copies of this struct share one array
            // reference while Unity's struct holds its 27 values inline. Without the copy, writing
            // to one copy would change the others. A default value allocates its array on the
            // first write.
            set { if (_c == null) _c = new float[27]; else _c = (float[])_c.Clone(); _c[rgb * 9 + coefficient] = value; }
        }

        static float[] Basis(Vector3 d)
        {
            d = d.normalized;
            return new[]
            {
                0.282095f,
                0.488603f * d.y, 0.488603f * d.z, 0.488603f * d.x,
                1.092548f * d.x * d.y, 1.092548f * d.y * d.z, 0.315392f * (3f * d.z * d.z - 1f), 1.092548f * d.x * d.z, 0.546274f * (d.x * d.x - d.y * d.y)
            };
        }

        static readonly float[] s_band = { 1f, 2f / 3f, 2f / 3f, 2f / 3f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f };

        // Adds a light from the given direction, convolved with the cosine lobe as irradiance is.
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            float[] basis = Basis(direction);
            var c = (float[])C.Clone();
            for (int i = 0; i < 9; i++)
            {
                float k = basis[i] * s_band[i] * intensity;
                c[i] += color.r * k; c[9 + i] += color.g * k; c[18 + i] += color.b * k;
            }
            _c = c;
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            for (int d = 0; d < directions.Length && d < results.Length; d++)
            {
                float[] basis = Basis(directions[d]);
                float r = 0f, g = 0f, b = 0f;
                for (int i = 0; i < 9; i++) { r += this[0, i] * basis[i]; g += this[1, i] * basis[i]; b += this[2, i] * basis[i]; }
                results[d] = new Color(r, g, b, 1f);
            }
        }

        public static bool operator ==(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs)
        {
            for (int i = 0; i < 27; i++) if (lhs[i / 9, i % 9] != rhs[i / 9, i % 9]) return false;
            return true;
        }

        public static bool operator !=(SphericalHarmonicsL2 lhs, SphericalHarmonicsL2 rhs) => !(lhs == rhs);
        public override bool Equals(object other) => other is SphericalHarmonicsL2 sh && this == sh;
        public override int GetHashCode() => _c == null ? 0 : HashCode.Combine(_c[0], _c[9], _c[18]);

        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 lhs, float rhs)
        {
            var result = new SphericalHarmonicsL2();
            if (lhs._c != null) { result._c = new float[27]; for (int i = 0; i < 27; i++) result._c[i] = lhs._c[i] * rhs; }
            return result;
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public static class GraphicsFormatUtility
    {
        /// <summary>
        /// True for only these two formats, so R8G8B8A8_UNorm, for example, gives false here, while
        /// Unity answers true for every format that has an alpha channel.
        /// </summary>
        public static bool HasAlphaChannel(GraphicsFormat format) => format == GraphicsFormat.R8G8B8A8_SRGB || format == GraphicsFormat.R16G16B16A16_SFloat;
    }
}

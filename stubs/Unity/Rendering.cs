// Stand-in for Unity's rendering classes (UnityEngine): textures that keep their size and pixels;
// Camera, Light, Renderer, Material, Shader, Graphics, GL, ScreenCapture and the render settings
// hold what is set on them and draw nothing (a camera only clears its target to its background).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }
    public enum ColorSpace { Uninitialized = -1, Gamma, Linear }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None }

    public class Texture : Object
    {
        internal Color32[] pixels;
        protected int w, h;

        public virtual int width => w;
        public virtual int height => h;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal Color32[] Pixels => pixels ??= new Color32[w * h];

        /// <summary>Copies source onto this texture, scaled to fit (nearest pixel).</summary>
        internal void CopyFrom(Texture source)
        {
            var from = source.Pixels;
            var to = Pixels;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    to[y * w + x] = from[y * source.h / Math.Max(h, 1) * source.w + x * source.w / Math.Max(w, 1)];
        }

        internal void Fill(Color32 colour) => Array.Fill(Pixels, colour);
    }

    public class Texture2D : Texture
    {
        static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width;
            h = height;
            format = textureFormat;
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public TextureFormat format { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    white.Fill(new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < Math.Min(colors.Length, Pixels.Length); i++) pixels[i] = colors[i];
        }


        /// <summary>Reads the source rect of RenderTexture.active (or of the blank screen) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            int sw = from == null ? Screen.width : from.width, sh = from == null ? Screen.height : from.height;
            int x0 = (int)source.x, y0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= sw || sy >= sh || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    // With no active render texture, a screen read gives default, transparent
                    // black pixels; Unity would read the rendered back buffer.
                    Pixels[dy * w + dx] = from == null ? default : from.Pixels[sy * sw + sx];
                }
        }

        /// <summary>
        /// Does nothing here, whereas Unity uploads the pixel changes to the GPU; the pixels set
        /// are already what GetPixels32 returns without calling Apply.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            msaaSamples = 1;
            sRGB = useMipMap = autoGenerateMips = false;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int msaaSamples { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
    }

    public class RenderTexture : Texture
    {
        bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, format, depth)) { }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            w = desc.width;
            h = desc.height;
            descriptor = desc;
        }

        public RenderTextureDescriptor descriptor { get; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public static RenderTexture active { get; set; }

        public bool Create() => created = true;
        public bool IsCreated() => created && !destroyed;

        public void Release()
        {
            created = false;
            pixels = null;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer));

        /// <summary>
        /// Each call makes a fresh texture; Unity keeps a pool and may hand back a released
        /// temporary of the same description.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            var temp = new RenderTexture(desc) { name = "TempBuffer" };
            temp.Create();
            return temp;
        }

        /// <summary>
        /// Destroys the texture outright instead of returning it to a pool for later GetTemporary
        /// calls, as Unity does.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest is simply ignored; Unity blits to the screen back buffer in that case.
            if (dest == null) return;
            dest.CopyFrom(source);
        }
    }

    /// <summary>Immediate-mode drawing: only Clear touches pixels; the rest draws nothing.</summary>
    public static class GL
    {
        public const int TRIANGLES = 4;

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void End() { }
    }

    public static class ScreenCapture
    {
        /// <summary>A blank texture the size of the screen: nothing is rendered.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => new(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
        /// <summary>
        /// Stays 16:9 unless set; Unity works the default out from the screen or target texture
        /// size.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>Draws nothing: a solid-colour camera clears its target to its background colour.</summary>
        public void Render()
        {
            if (clearFlags == CameraClearFlags.SolidColor && targetTexture != null) targetTexture.Fill(backgroundColor);
        }

        int PixelWidth => targetTexture == null ? Screen.width : targetTexture.width;
        int PixelHeight => targetTexture == null ? Screen.height : targetTexture.height;
        float PixelsPerUnitAt(float depth) => orthographic ? PixelHeight / 2f / orthographicSize : PixelHeight / 2f / (MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f) * depth);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            var at = new Vector2(PixelWidth / 2f, PixelHeight / 2f) + (Vector2)local * PixelsPerUnitAt(local.z);
            return new Vector3(at.x, at.y, local.z);
        }

        internal (Vector3 origin, Vector3 direction) ScreenRay(Vector2 point)
        {
            var off = (point - new Vector2(PixelWidth / 2f, PixelHeight / 2f)) / PixelsPerUnitAt(1f);
            return orthographic
                ? (transform.TransformPoint(new Vector3(off.x, off.y, 0f)), transform.forward)
                : (transform.position, (transform.rotation * new Vector3(off.x, off.y, 1f)).normalized);
        }
    }

    public sealed class Light : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public class Renderer : Component
    {
        public bool forceRenderingOff { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<int, float> globals = new();

        /// <summary>
        /// Any name gives a new shader; Unity's Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public static float GetGlobalFloat(int nameID) => globals.TryGetValue(nameID, out var v) ? v : 0f;
        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        readonly HashSet<string> keywords = new();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => values["_MainTex"] = value; }

        public bool HasProperty(string name) => values.ContainsKey(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) ? (float)v : 0f;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool SetPass(int pass) => true;
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Always Linear, whatever the project is set to; Unity reports the project's colour space.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        /// <summary>The stand-in renders nothing, so any sample count asked for is "supported".</summary>
        public static int GetRenderTextureSupportedMSAASampleCount(RenderTextureDescriptor desc) => Math.Max(desc.msaaSamples, 1);
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>The namespace is imported by the plug-in but none of its types are used.</summary>
    static class Placeholder { }
}

// Stand-in for the engine's drawing types. No renderer and no graphics card: renderers have boxes,
// pictures are sizes, formats and mip counts, a camera counts its draws, lights keep their values.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public bool isReadable { get; set; } = true;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool isPartOfStaticBatch { get; internal set; }
        /// <summary>The static batch's root, once combined.</summary>
        public GameObject staticBatchRoot { get; internal set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; }
        // a box the size of the object's scale, where it stands
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class MeshRenderer : Renderer { }

    public static class StaticBatchingUtility
    {
        /// <summary>
        /// Only the flags are set and no meshes are merged, whereas Unity combines the renderers'
        /// meshes into one.
        /// </summary>
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot)
        {
            foreach (var r in gos.SelectMany(g => g.GetComponents<MeshRenderer>()))
            {
                r.isPartOfStaticBatch = true;
                r.staticBatchRoot = staticBatchRoot;
            }
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; }
        public float shadowNormalBias { get; set; }
        public float shadowNearPlane { get; set; }
        public Texture cookie { get; set; }
        public Vector2 cookieSize2D { get; set; }
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public float bounceIntensity { get; set; } = 1f;
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; } = 6570f;
        public float intensity { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>How many times the camera has drawn.</summary>
        public int drawn { get; private set; }

        // the first enabled camera tagged MainCamera
        public static Camera main =>
            Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public void Render() => drawn++;
    }

    public static class GeometryUtility
    {
        // left, right, bottom, top, near, far: each normal points into the view
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var t = camera.transform;
            var at = t.position;
            var rot = t.rotation;
            Vector3 f = rot * Vector3.forward, r = rot * Vector3.right, u = rot * Vector3.up;
            var halfV = camera.fieldOfView * Mathf.Deg2Rad / 2f;
            var halfH = (float)Math.Atan(Math.Tan(halfV) * camera.aspect);
            float cv = (float)Math.Cos(halfV), sv = (float)Math.Sin(halfV), ch = (float)Math.Cos(halfH), sh = (float)Math.Sin(halfH);
            planes[0] = new Plane(r * ch + f * sh, at);
            planes[1] = new Plane(-r * ch + f * sh, at);
            planes[2] = new Plane(u * cv + f * sv, at);
            planes[3] = new Plane(-u * cv + f * sv, at);
            planes[4] = new Plane(f, at + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, at + f * camera.farClipPlane);
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes)
            {
                var n = p.normal;
                var far = bounds.center + new Vector3(n.x >= 0 ? bounds.extents.x : -bounds.extents.x,
                    n.y >= 0 ? bounds.extents.y : -bounds.extents.y, n.z >= 0 ? bounds.extents.z : -bounds.extents.z);
                if (p.GetDistanceToPoint(far) < 0) return false;
            }
            return true;
        }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public float mipMapBias { get; set; }
    }

    public class Texture2D : Texture
    {
        public int mipmapCount { get; private set; }
        public bool isReadable { get; private set; } = true;
        public TextureFormat format { get; private set; }
        public GraphicsFormat graphicsFormat { get; private set; }

        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = format;
            this.format = GraphicsFormatUtility.GetTextureFormat(format);
            mipmapCount = mipCount;
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, GraphicsFormatUtility.GetGraphicsFormat(textureFormat, !linear), mipChain ? Mips(width, height) : 1, 0) { }

        static int Mips(int w, int h) => 1 + (int)Math.Floor(Math.Log(Math.Max(w, h), 2));

        /// <summary>
        /// updateMipmaps is ignored and nothing is uploaded, so only the readable flag can change,
        /// where Unity sends the pixels to the graphics card.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Empty here, so no pixels are read, unlike Unity, which copies them from the active
        /// render target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }

        /// <summary>
        /// highQuality is ignored here. RGB24 becomes DXT1 and every other format, even DXT1 or
        /// BC7, becomes DXT5, whereas Unity chooses by whether the picture has alpha.
        /// </summary>
        public void Compress(bool highQuality)
        {
            format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
            graphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(format, GraphicsFormatUtility.IsSRGBFormat(graphicsFormat));
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        public Material() { }
        public Material(Material source) { name = source.name; foreach (var t in source.textures) textures[t.Key] = t.Value; }
        /// <summary>
        /// Only textures that were set are listed, while Unity lists every texture property of the
        /// material's shader.
        /// </summary>
        public int[] GetTexturePropertyNameIDs() => textures.Keys.ToArray();
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out var t) ? t : null;
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
    }

    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Depth, format and colour space are ignored and each call makes a new picture, whereas
        /// Unity reuses pictures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture { width = width, height = height };

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // a copy or a draw only hands the picture on; nothing is drawn
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) { }
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This is settable here, but in Unity it is read-only and comes from the graphics device.
        /// </summary>
        public static CopyTextureSupport copyTextureSupport { get; set; } = CopyTextureSupport.Basic | CopyTextureSupport.Copy3D;
    }

    public static class Resources
    {
        /// <summary>How many times unused assets were unloaded.</summary>
        public static int unloads { get; private set; }
        /// <summary>
        /// Nothing is unloaded: the call only counts, and it returns that count where Unity returns
        /// an AsyncOperation.
        /// </summary>
        public static object UnloadUnusedAssets() => ++unloads;
    }
}

namespace UnityEngine.Rendering
{
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 12, RGBA_DXT1_SRGB = 96, RGBA_DXT1_UNorm = 97, RGBA_DXT5_SRGB = 100, RGBA_DXT5_UNorm = 101, RGBA_BC7_SRGB = 102, RGBA_BC7_UNorm = 103, R8G8B8_SRGB = 1, R8G8B8_UNorm = 5 }

    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1, DontInitializePixels = 4 }

    public static class GraphicsFormatUtility
    {
        public static bool IsSRGBFormat(GraphicsFormat format) => format.ToString().EndsWith("SRGB");

        public static uint ComputeMipmapSize(int width, int height, GraphicsFormat format)
        {
            var name = format.ToString();
            long blocks = ((width + 3) / 4) * (long)((height + 3) / 4);
            if (name.Contains("DXT1")) return (uint)(blocks * 8);
            if (name.Contains("DXT5") || name.Contains("BC7")) return (uint)(blocks * 16);
            return (uint)(width * (long)height * (name.StartsWith("R8G8B8A8") ? 4 : 3));
        }

        internal static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool srgb)
        {
            var start = format switch { TextureFormat.DXT1 => "RGBA_DXT1_", TextureFormat.DXT5 => "RGBA_DXT5_", TextureFormat.BC7 => "RGBA_BC7_", TextureFormat.RGB24 => "R8G8B8_", _ => "R8G8B8A8_" };
            return (GraphicsFormat)Enum.Parse(typeof(GraphicsFormat), start + (srgb ? "SRGB" : "UNorm"));
        }

        internal static TextureFormat GetTextureFormat(GraphicsFormat format)
        {
            var name = format.ToString();
            return name.Contains("DXT1") ? TextureFormat.DXT1 : name.Contains("DXT5") ? TextureFormat.DXT5 : name.Contains("BC7") ? TextureFormat.BC7
                : name.StartsWith("R8G8B8A8") ? TextureFormat.RGBA32 : TextureFormat.RGB24;
        }
    }
}

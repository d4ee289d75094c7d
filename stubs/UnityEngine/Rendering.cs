// Stand-in for Unity's rendering objects: meshes, materials, shaders, textures, sprites, renderers,
// lights, reflection probes, cameras and LOD groups. They keep what is set on them; nothing is drawn.
// Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
    public enum GraphicsDeviceType { Direct3D11 = 2, OpenGLES3 = 11, OpenGLCore = 17, Vulkan = 21 }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces, NoTimeSlicing }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CubemapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum LightType { Spot, Directional, Point }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightShadowResolution { FromQualitySettings = -1, Low, Medium, High, VeryHigh }

    public static class SystemInfo
    {
        /// <summary>
        /// This stub always reports Direct3D11, whereas Unity reports the graphics device actually
        /// in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            // Any name yields a shader here, made on the first request and reused after, while
            // Unity's Shader.Find returns null for a shader it cannot find.
            if (!loaded.TryGetValue(name, out var shader) || !shader) loaded[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords);
        }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Every property is reported as present here, while Unity returns false for properties
        /// that the material's shader does not declare.
        /// </summary>
        public bool HasProperty(string property) => true;
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : new Color(0, 0, 0, 0);
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetInt(string property, int value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
        public void SetTextureScale(string property, Vector2 value) => values[property + "_ST.scale"] = value;
        public void SetTextureOffset(string property, Vector2 value) => values[property + "_ST.offset"] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => values["tag:" + tag] = value;
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        Color[] colorArray = new Color[0];
        List<int[]> submeshes = new List<int[]> { new int[0] };
        public Bounds bounds;
        public int vertexCount => vertexArray.Length;
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }
        public Color32[] colors32 { set => colorArray = value.Select(c => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f)).ToArray(); }
        public int[] triangles { get => submeshes.SelectMany(s => s).ToArray(); set => submeshes = new List<int[]> { (int[])value.Clone() }; }
        public int subMeshCount => submeshes.Count;
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public void SetTriangles(int[] indices, int submesh) => submeshes[submesh] = (int[])indices.Clone();
        /// <summary>
        /// calculateBounds is ignored here, so bounds keep their old value, while Unity
        /// recalculates them when it is true.
        /// </summary>
        public void SetTriangles(List<int> indices, int submesh, bool calculateBounds) => submeshes[submesh] = indices.ToArray();
        public void SetVertices(List<Vector3> list) => vertexArray = list.ToArray();
        /// <summary>
        /// The channel is ignored here, so every channel overwrites the single uv array, while
        /// Unity keeps each UV channel separate.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) => uvArray = list.ToArray();
        public void SetColors(List<Color> list) => colorArray = list.ToArray();
        public void Clear(bool keepVertexLayout) { vertexArray = normalArray = new Vector3[0]; uvArray = new Vector2[0]; colorArray = new Color[0]; submeshes = new List<int[]> { new int[0] }; }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (var v in vertexArray) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertexArray.Length];
            var all = triangles;
            for (int i = 0; i + 2 < all.Length; i += 3)
            {
                var face = Vector3.Cross(vertexArray[all[i + 1]] - vertexArray[all[i]], vertexArray[all[i + 2]] - vertexArray[all[i]]);
                for (int k = 0; k < 3; k++) sum[all[i + k]] += face;
            }
            normalArray = sum.Select(n => n.normalized).ToArray();
        }
        /// <summary>
        /// This leaves tangents untouched, whereas Unity computes them from the mesh.
        /// </summary>
        public void RecalculateTangents() { }
        internal override void Revive() { base.Revive(); submeshes = submeshes.Select(s => (int[])s.Clone()).ToList(); }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        static Texture2D white;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { Resize(width, height); }
        void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        internal void SetSize(int w, int h) => Resize(w, h);
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" }; white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return white;
            }
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Each clamped channel is truncated here, so 0.5 gives 127, while Unity rounds to the
        /// nearest byte and gives 128.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = colors.Select(c => new Color32((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255), (byte)(Mathf.Clamp01(c.b) * 255), (byte)(Mathf.Clamp01(c.a) * 255))).ToArray();
        public void SetPixelData(byte[] data, int mipLevel) => LoadRawTextureData(data);
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < width * height * 4) throw new UnityException("LoadRawTextureData: not enough data provided");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];
        public Cubemap(int size, TextureFormat format, bool mipChain) { width = height = size; }
        public void SetPixels(Color[] colors, CubemapFace face) => faces[(int)face] = (Color[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public static class ImageConversion
    {
        /// <summary>Reads the PNG header and takes its size; pixels are not decoded (nothing is drawn).</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            // Only PNG data is accepted here, and JPEG data returns false, while Unity loads JPEG
            // as well. After the resize every pixel stays zero.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int Big(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            texture.SetSize(Big(16), Big(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// The pivot and pixelsPerUnit are ignored here, unlike in Unity, where they place and
        /// scale the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true, allowOcclusionWhenDynamic = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightRenderMode renderMode { get; set; }
        public LightmapBakeType lightmapBakeType { get; set; } = LightmapBakeType.Realtime;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = .05f;
        public float shadowNormalBias { get; set; } = .4f;
        public float shadowNearPlane { get; set; } = .2f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public int cullingMask { get; set; } = -1;
        public Texture cookie { get; set; }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        int rendered;
        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public int resolution { get; set; } = 128;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public float intensity { get; set; } = 1f;
        public int importance { get; set; } = 1;
        public float blendDistance { get; set; } = 1f;
        public bool boxProjection { get; set; }
        public bool renderDynamicObjects { get; set; }
        public int cullingMask { get; set; } = -1;
        public Vector3 size { get; set; } = new Vector3(10, 10, 10);
        /// <summary>Starts a render of the probe; returns its id. Renders finish at once.</summary>
        public int RenderProbe() => ++rendered;
        public bool IsFinishedRendering(int renderId) => renderId <= rendered;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull;
        public int cullingMask { get; set; } = -1;
        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");
        public static Camera[] allCameras => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).ToArray();
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
        public void RecalculateBounds() { }
        /// <summary>
        /// This does nothing here, while Unity forces the given LOD level.
        /// </summary>
        public void ForceLOD(int index) { }
    }
}

// Stand-in for the engine's rendering types (Renderer and its kinds, MeshFilter, Material,
// MaterialPropertyBlock, Shader, textures, Sprite, Font, Light, Camera, Graphics, RenderSettings, SystemInfo
// and the UnityEngine.Rendering enums; the engine is not available here). Nothing is drawn: each object keeps
// what the code sets and gives it back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        // The engine gives each renderer its own copies of its materials on first use of this.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++)
                    if (_materials[i] != null && !_materials[i].instanced) _materials[i] = new Material(_materials[i]) { instanced = true, name = _materials[i].name + " (Instance)" };
                return sharedMaterials;
            }
            set => sharedMaterials = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock(); copy.CopyFrom(properties); _blocks[materialIndex] = copy;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (_blocks.TryGetValue(materialIndex, out var block)) dest.CopyFrom(block);
        }

        internal virtual Bounds LocalBoundsOf() => localBoundsSet ?? new Bounds(Vector3.zero, Vector3.zero);
        public Bounds localBounds { get => LocalBoundsOf(); set => localBoundsSet = value; }
        internal Bounds? localBoundsSet;
        // World-space box around the local bounds, through the transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBoundsOf() => localBoundsSet ?? GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? base.LocalBoundsOf();
    }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> _weights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => _weights[index] = value;
        // Nothing animates here, so the pose is the mesh as authored.
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) mesh.CopyFrom(sharedMesh); else mesh.Clear(); }
        internal override Bounds LocalBoundsOf() => localBoundsSet ?? sharedMesh?.bounds ?? base.LocalBoundsOf();
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        /// <summary>
        /// An array longer than the current positions grows positionCount here, whereas the engine
        /// keeps positionCount as it was set and expects it to be set before this call.
        /// </summary>
        public void SetPositions(Vector3[] positions) { if (positions.Length > _positions.Length) Array.Resize(ref _positions, positions.Length); Array.Copy(positions, _positions, positions.Length); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
    }

    public class MeshFilter : Component
    {
        Mesh _mesh;
        bool _own;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; _own = false; } }
        // The engine hands out a copy of the shared mesh the first time this is read.
        public Mesh mesh
        {
            get { if (_mesh != null && !_own) { var m = new Mesh { name = _mesh.name + " Instance" }; m.CopyFrom(_mesh); _mesh = m; _own = true; } return _mesh; }
            set => sharedMesh = value;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        // Any name is found (no shader library exists here to say otherwise); the same name gives the same shader,
        // made again if EngineLoop.Reset destroyed it (the engine's own shaders outlive every scene).
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out Shader s) || s == null) found[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
        internal static string NameOf(int id) { lock (ids) return ids.FirstOrDefault(p => p.Value == id).Key; }
        /// <summary>
        /// This is always true here, whereas the engine reports whether the shader can run on the
        /// current graphics device.
        /// </summary>
        public bool isSupported => true;
    }

    public class Material : Object
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        internal bool instanced;
        int? _renderQueue;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; _renderQueue = source._renderQueue; enableInstancing = source.enableInstancing; mainTextureOffset = source.mainTextureOffset;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.vectors) vectors[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
            foreach (var p in source.tags) tags[p.Key] = p.Value;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        /// <summary>
        /// A negative value, such as the engine's -1, drops the override so the getter falls back
        /// to the shader's queue. Shaders carry no queue here, so that fallback is always Geometry
        /// (2000).
        /// </summary>
        public int renderQueue { get => _renderQueue ?? (int)RenderQueue.Geometry; set => _renderQueue = value < 0 ? null : value; }

        static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }
        public Vector2 mainTextureOffset { get; set; }

        // No shader reflection exists here, so every property is taken to exist.
        public bool HasProperty(string name) => true;
        public bool HasProperty(int nameID) => true;

        // Unset colours read white, the default most shaders give their colour properties.
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : Color.white;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float f) ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        // The texture properties this material has been given.
        public string[] GetTexturePropertyNames() => textures.Keys.Select(Shader.NameOf).ToArray();

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        public void Clear() { colors.Clear(); floats.Clear(); vectors.Clear(); }
        internal void CopyFrom(MaterialPropertyBlock o)
        {
            foreach (var p in o.colors) colors[p.Key] = p.Value;
            foreach (var p in o.floats) floats[p.Key] = p.Value;
            foreach (var p in o.vectors) vectors[p.Key] = p.Value;
        }
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : default;
        public bool HasColor(int nameID) => colors.ContainsKey(nameID);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] _pixels;
        /// <summary>
        /// The format and mipChain are ignored, and pixels are kept as full Color values. An Alpha8
        /// texture therefore keeps the RGB it is given, unlike the engine, which stores only alpha
        /// for that format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color; }
        public Color32[] GetPixels32() => _pixels.Select(c => (Color32)c).ToArray();
        /// <summary>
        /// An array of the wrong length fills only what fits, either leaving the rest of the pixels
        /// or dropping the extra colours. The engine reports an error for a pixel count that does
        /// not match the texture.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, _pixels.Length); i++) _pixels[i] = colors[i]; }
        /// <summary>
        /// The body is empty because there is no GPU to upload to, whereas the engine copies the
        /// pixels to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        // There is no GPU to read back from, so the pixels stay as they are.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        /// <summary>
        /// Nothing is pooled here: every call makes a new texture and ignores the format and
        /// read-write arguments, whereas the engine reuses textures from its pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer);
        /// <summary>
        /// The body is empty, whereas the engine puts the texture back into its temporary pool for
        /// later GetTemporary calls.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        // Nothing is drawn here.
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public sealed class Font : Object
    {
        public int fontSize { get; private set; }
        // No system fonts are read here: the font keeps the first name it was asked for.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font { fontSize = size, name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "" };
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public class Camera : Behaviour
    {
        // The first enabled camera tagged MainCamera, as the engine picks it.
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
    }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public static class SystemInfo
    {
        // There is no GPU here: the device is the engine's "Null" one, as in a headless build.
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }
}

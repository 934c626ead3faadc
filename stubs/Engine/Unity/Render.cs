// Stand-in for UnityEngine's rendering side: renderers, meshes, materials, textures, sprites, lights, particles, cameras,
// animators (the engine is the host; written from the mod's callers only). Nothing is drawn: the data is kept and the
// CPU-side work (pixels, PNG decode, blits, mesh arrays, bounds, camera projection) really happens.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine {
public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63, RGBAHalf = 17, RGBAFloat = 20, DXT1 = 10, DXT5 = 12 }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7, ARGBFloat = 11, R8 = 16, DefaultHDR = 9 }
public enum RenderTextureReadWrite { Default, Linear, sRGB }
public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
public enum SpriteMeshType { FullRect, Tight }

// Host side of the graphics card: there is none, but the texture work runs on the CPU, so a device is reported.
public static class SystemInfo {
    /// <summary>
    /// Unity's graphics properties are read-only and describe the real device. Here they are
    /// settable fixed values, and the memory size stays 0 until the host sets one.
    /// </summary>
    public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;
    public static string graphicsDeviceName { get; set; } = "Stand-in (no rendering)";
    public static int graphicsMemorySize { get; set; } = 0;
    public static string operatingSystem => RuntimeInformation.OSDescription;
    public static int processorCount => Environment.ProcessorCount;
    /// <summary>
    /// Unity reports the machine's memory in megabytes. This stub reports what the .NET GC sees as
    /// available, and a memory limit on the process can lower that figure.
    /// </summary>
    public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    public static string processorType {
        get {
            try {
                if (File.Exists("/proc/cpuinfo"))
                    foreach (string line in File.ReadLines("/proc/cpuinfo"))
                        if (line.StartsWith("model name")) return line.Substring(line.IndexOf(':') + 1).Trim();
            } catch (IOException) {}
            // Where /proc/cpuinfo is missing or has no model name line, this gives the process
            // architecture rather than a processor name as Unity does.
            return RuntimeInformation.ProcessArchitecture.ToString();
        }
    }
}

public class Shader : Object {
    private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
    private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
    private static readonly List<string> names = new List<string>();

    // The properties the shader declares (Material.HasProperty answers from them too); the host may add some.
    public readonly HashSet<string> properties = new HashSet<string> { "_Color", "_MainTex" };

    // A named shader, the same object for the same name.
    public static Shader Find(string name) {
        if (string.IsNullOrEmpty(name)) return null;
        // Unity returns null for a shader it cannot find. This stub makes one for any non-empty
        // name, so a misspelt name still yields a shader that declares only _Color and _MainTex.
        if (!found.TryGetValue(name, out Shader shader) || shader == null) found[name] = shader = new Shader { name = name };
        return shader;
    }

    public static int PropertyToID(string name) {
        if (!ids.TryGetValue(name, out int id)) { id = names.Count + 1; ids[name] = id; names.Add(name); }
        return id;
    }
    internal static string NameOf(int id) => id > 0 && id <= names.Count ? names[id - 1] : "";
}

public class Material : Object {
    [SerializeField] private Shader m_Shader;
    [SerializeField] private Dictionary<int, Color> colors = new Dictionary<int, Color>();
    [SerializeField] private Dictionary<int, float> floats = new Dictionary<int, float>();
    [SerializeField] private Dictionary<int, int> ints = new Dictionary<int, int>();
    [SerializeField] private Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
    [SerializeField] private Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
    [SerializeField] private Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>();
    [SerializeField] private Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>();
    [SerializeField] private HashSet<string> keywords = new HashSet<string>();
    [SerializeField] private int m_RenderQueue = -1;

    public Material(Shader shader) { m_Shader = shader; }
    public Material(Material source) {
        if (source == null) return;
        name = source.name;
        CopyPropertiesFromMaterial(source);
    }

    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

    public void CopyPropertiesFromMaterial(Material source) {
        m_Shader = source.m_Shader;
        colors = new Dictionary<int, Color>(source.colors);
        floats = new Dictionary<int, float>(source.floats);
        ints = new Dictionary<int, int>(source.ints);
        vectors = new Dictionary<int, Vector4>(source.vectors);
        textures = new Dictionary<int, Texture>(source.textures);
        scales = new Dictionary<int, Vector2>(source.scales);
        offsets = new Dictionary<int, Vector2>(source.offsets);
        keywords = new HashSet<string>(source.keywords);
        m_RenderQueue = source.m_RenderQueue;
    }

    private static int Id(string name) => Shader.PropertyToID(name);
    public bool HasProperty(string name) => HasProperty(Id(name));
    /// <summary>
    /// Unity answers only from the shader's declared properties. Here a value set on the material
    /// also counts, so after SetFloat on any name, HasProperty is true for that name.
    /// </summary>
    public bool HasProperty(int nameID) =>
        colors.ContainsKey(nameID) || floats.ContainsKey(nameID) || ints.ContainsKey(nameID) || vectors.ContainsKey(nameID) || textures.ContainsKey(nameID)
        || (m_Shader != null && m_Shader.properties.Contains(Shader.NameOf(nameID)));

    public Color GetColor(string name) => GetColor(Id(name));
    public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : vectors.TryGetValue(nameID, out Vector4 v) ? (Color)v : default;
    public void SetColor(string name, Color value) => SetColor(Id(name), value);
    public void SetColor(int nameID, Color value) => colors[nameID] = value;
    public void SetFloat(string name, float value) => SetFloat(Id(name), value);
    public void SetFloat(int nameID, float value) => floats[nameID] = value;
    public Texture GetTexture(string name) => GetTexture(Id(name));
    public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture t) ? t : null;
    public void SetTexture(string name, Texture value) => SetTexture(Id(name), value);
    public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
    public void SetTextureScale(string name, Vector2 value) => scales[Id(name)] = value;
    public void SetTextureOffset(string name, Vector2 value) => offsets[Id(name)] = value;

    public void EnableKeyword(string keyword) => keywords.Add(keyword);
}

public sealed class MaterialPropertyBlock {
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
}

public class Mesh : Object {
    [SerializeField] private Vector3[] m_Vertices = new Vector3[0];
    [SerializeField] private Vector3[] m_Normals = new Vector3[0];
    [SerializeField] private Vector4[] m_Tangents = new Vector4[0];
    [SerializeField] private Vector2[] m_UV = new Vector2[0];
    [SerializeField] private Vector2[] m_UV2 = new Vector2[0];
    [SerializeField] private Color[] m_Colors = new Color[0];
    [SerializeField] private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
    [SerializeField] private Bounds m_Bounds;
    [SerializeField] private IndexFormat m_IndexFormat = IndexFormat.UInt16;

    public Mesh() {}

    private static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();

    public IndexFormat indexFormat { get => m_IndexFormat; set => m_IndexFormat = value; }
    public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
    public Vector3[] vertices { get => Copy(m_Vertices); set { m_Vertices = Copy(value); RecalculateBounds(); } }
    public Vector3[] normals { get => Copy(m_Normals); set => m_Normals = Copy(value); }
    public Vector2[] uv { get => Copy(m_UV); set => m_UV = Copy(value); }
    public Color[] colors { get => Copy(m_Colors); set => m_Colors = Copy(value); }
    public int subMeshCount {
        get => m_SubMeshes.Count;
        set {
            int count = Math.Max(0, value);
            while (m_SubMeshes.Count > count) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
            while (m_SubMeshes.Count < count) m_SubMeshes.Add(new int[0]);
        }
    }

    public void Clear(bool keepVertexLayout = true) {
        m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0];
        m_UV = new Vector2[0]; m_UV2 = new Vector2[0]; m_Colors = new Color[0];
        m_SubMeshes = new List<int[]> { new int[0] };
        m_Bounds = default;
    }

    public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
    public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
    public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
    /// <summary>
    /// Unity has UV channels 0 to 7. Here any channel other than 0 and 1 is dropped without error.
    /// </summary>
    public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_UV = uvs.ToArray(); else if (channel == 1) m_UV2 = uvs.ToArray(); }

    private void CheckSubMesh(int submesh) {
        if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException($"submesh {submesh} of {m_SubMeshes.Count}");
    }
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) {
        CheckSubMesh(submesh);
        m_SubMeshes[submesh] = (triangles ?? new int[0]).Select(t => t + baseVertex).ToArray();
        if (calculateBounds) RecalculateBounds();
    }
    public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, baseVertex);
    public int[] GetTriangles(int submesh) { CheckSubMesh(submesh); return Copy(m_SubMeshes[submesh]); }

    public void RecalculateBounds() {
        if (m_Vertices.Length == 0) { m_Bounds = default; return; }
        Vector3 min = m_Vertices[0], max = m_Vertices[0];
        foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        m_Bounds = new Bounds((min + max) * 0.5f, max - min);
    }

    // Tangents along the u direction of the texture coordinates, made orthogonal to the normal.
    public void RecalculateTangents() {
        int n = m_Vertices.Length;
        Vector3[] sum = new Vector3[n];
        bool uvs = m_UV.Length == n;
        if (uvs)
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3) {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if (a >= n || b >= n || c >= n) continue;
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    Vector2 d1 = m_UV[b] - m_UV[a], d2 = m_UV[c] - m_UV[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    Vector3 t = (e1 * d2.y - e2 * d1.y) / det;
                    sum[a] += t; sum[b] += t; sum[c] += t;
                }
        m_Tangents = new Vector4[n];
        for (int i = 0; i < n; i++) {
            Vector3 normal = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
            Vector3 t = sum[i] - normal * Vector3.Dot(normal, sum[i]);
            if (t.sqrMagnitude < 1e-12f) t = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.99f ? Vector3.up : Vector3.right);
            t = t.normalized;
            // The w component is always 1 here. Unity sets it to -1 where the UVs are mirrored, so
            // that the bitangent points the right way.
            m_Tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
        }
    }
}

public class MeshFilter : Component {
    [SerializeField] private Mesh m_Mesh;
    public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
}

public class Renderer : Component {
    [SerializeField] private bool m_Enabled = true;
    [SerializeField] private Material[] m_Materials = new Material[0];
    [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
    [SerializeField] private bool m_ReceiveShadows = true;
    // Which renderer made each material copy, so a clone of the renderer makes its own.
    private static readonly ConditionalWeakTable<Material, Renderer> madeBy = new ConditionalWeakTable<Material, Renderer>();
    [NonSerialized] private MaterialPropertyBlock block;

    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
    public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }

    public Material sharedMaterial {
        get => m_Materials.Length > 0 ? m_Materials[0] : null;
        set { if (m_Materials.Length == 0) m_Materials = new[] { value }; else m_Materials[0] = value; }
    }
    public Material[] sharedMaterials {
        get => (Material[])m_Materials.Clone();
        set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
    }

    // The renderer's own copies of its materials, made on first use, as the engine does.
    public Material[] materials {
        get {
            for (int i = 0; i < m_Materials.Length; i++) {
                Material shared = m_Materials[i];
                if (shared == null || (madeBy.TryGetValue(shared, out Renderer by) && by == this)) continue;
                m_Materials[i] = new Material(shared) { name = shared.name + " (Instance)" };
                madeBy.AddOrUpdate(m_Materials[i], this);
            }
            return (Material[])m_Materials.Clone();
        }
        set { sharedMaterials = value; foreach (Material m in m_Materials) if (m != null) madeBy.AddOrUpdate(m, this); }
    }
    public Material material {
        get => m_Materials.Length > 0 ? materials[0] : null;
        set { sharedMaterial = value; if (value != null) madeBy.AddOrUpdate(value, this); }
    }

    protected virtual Mesh ShownMesh() { MeshFilter filter = GetComponent<MeshFilter>(); return filter != null ? filter.sharedMesh : null; }
}

public class MeshRenderer : Renderer {}

public class SkinnedMeshRenderer : Renderer {
    [SerializeField] private Mesh m_Mesh;
    protected override Mesh ShownMesh() => m_Mesh;
}

public class Texture : Object {
    [SerializeField] internal int m_Width, m_Height;
    [SerializeField] private TextureWrapMode m_WrapMode;
    [SerializeField] private FilterMode m_FilterMode = FilterMode.Bilinear;
    [SerializeField] private int m_AnisoLevel = 1;
    // Bottom row first, as the engine stores them.
    [SerializeField] internal Color32[] m_Pixels;

    public virtual int width { get => m_Width; set => Resize(value, m_Height); }
    public virtual int height { get => m_Height; set => Resize(m_Width, value); }
    public TextureWrapMode wrapMode { get => m_WrapMode; set => m_WrapMode = value; }
    public FilterMode filterMode { get => m_FilterMode; set => m_FilterMode = value; }
    public int anisoLevel { get => m_AnisoLevel; set => m_AnisoLevel = value; }
    public virtual int mipmapCount => 1;

    internal Color32[] Pixels() {
        if (m_Pixels == null || m_Pixels.Length != m_Width * m_Height) m_Pixels = new Color32[Math.Max(0, m_Width * m_Height)];
        return m_Pixels;
    }

    internal void Resize(int width, int height) {
        m_Width = Math.Max(0, width);
        m_Height = Math.Max(0, height);
        m_Pixels = new Color32[m_Width * m_Height];
    }

    // The pixel at x, y after the wrap mode.
    internal Color32 At(int x, int y) {
        Color32[] pixels = Pixels();
        if (m_Width == 0 || m_Height == 0) return default;
        if (m_WrapMode == TextureWrapMode.Repeat) { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
        else { x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1); }
        return pixels[y * m_Width + x];
    }
}

public class Texture2D : Texture {
    [SerializeField] private TextureFormat m_Format = TextureFormat.RGBA32;
    [SerializeField] private int m_MipCount = 1;
    [SerializeField] private bool m_Linear;
    [SerializeField] private bool m_IsReadable = true;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) {}
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) {}
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) {
        m_Format = textureFormat;
        m_Linear = linear;
        Resize(width, height);
        m_MipCount = mipChain ? Mips() : 1;
    }
    public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount != 1, linear) {}

    private int Mips() => 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(m_Width, m_Height)), 2));

    public override int mipmapCount => m_MipCount;

    public new bool Resize(int width, int height) { base.Resize(width, height); return true; }

    public Color32[] GetPixels32() => (Color32[])Pixels().Clone();

    public void SetPixel(int x, int y, Color color) {
        // Unity wraps or clamps an out-of-range coordinate according to the wrap mode. This stub
        // drops the write.
        if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
        Pixels()[y * m_Width + x] = color;
    }
    public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);
    /// <summary>
    /// Only mip level 0 is written. Where Unity would write the given level, any other level is
    /// ignored here without error, and the same holds for SetPixels32 below.
    /// </summary>
    public void SetPixels(Color[] colors, int miplevel) { if (miplevel == 0) SetPixels(colors); }
    public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) {
        if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("SetPixels: the array is smaller than the block");
        for (int j = 0; j < blockHeight; j++)
            for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
    }
    public void SetPixels32(Color32[] colors) {
        if (colors == null || colors.Length < m_Width * m_Height) throw new ArgumentException("SetPixels32: the array is smaller than the texture");
        Array.Copy(colors, Pixels(), m_Width * m_Height);
    }
    public void SetPixels32(Color32[] colors, int miplevel) { if (miplevel == 0) SetPixels32(colors); }

    /// <summary>
    /// Unity uploads the pixels to the GPU here and rebuilds mipmaps when updateMipmaps is set.
    /// This stub keeps no mip levels and only records makeNoLongerReadable. GetPixels32 here does
    /// not check that flag, whereas Unity's pixel reads fail on a texture that is no longer
    /// readable.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) m_IsReadable = false; }

    // Reads from RenderTexture.active (nothing is on the screen) into this texture at destX, destY.
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) {
        RenderTexture from = RenderTexture.active;
        int x0 = Mathf.RoundToInt(source.x), y0 = Mathf.RoundToInt(source.y);
        for (int j = 0; j < Mathf.RoundToInt(source.height); j++)
            for (int i = 0; i < Mathf.RoundToInt(source.width); i++) {
                int sx = x0 + i, sy = y0 + j;
                bool inside = from != null && sx >= 0 && sy >= 0 && sx < from.width && sy < from.height;
                SetPixel(destX + i, destY + j, inside ? (Color)from.Pixels()[sy * from.width + sx] : Color.clear);
            }
    }

    internal void Load(int width, int height, Color32[] pixels) {
        base.Resize(width, height);
        Array.Copy(pixels, m_Pixels, pixels.Length);
        if (m_MipCount > 1) m_MipCount = Mips();
    }
}

public class RenderTexture : Texture {
    private static readonly List<RenderTexture> spare = new List<RenderTexture>();
    [SerializeField] private int m_Depth;
    [SerializeField] private RenderTextureFormat m_Format;
    [NonSerialized] private bool created;

    // Where Graphics.Blit writes when given no target and Texture2D.ReadPixels reads from.
    public static RenderTexture active { get; set; }

    public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) {}
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Resize(width, height); m_Depth = depth; m_Format = format; }
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) {}

    public int depth { get => m_Depth; set => m_Depth = value; }
    public RenderTextureFormat format { get => m_Format; set => m_Format = value; }
    public bool Create() { Pixels(); created = true; return true; }
    public void Release() { created = false; m_Pixels = null; }

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) {
        spare.RemoveAll(t => t == null);
        RenderTexture found = spare.FirstOrDefault(t => t.width == width && t.height == height && t.depth == depthBuffer && t.format == format);
        if (found != null) { spare.Remove(found); return found; }
        return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
    }
    public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !spare.Contains(temp)) spare.Add(temp); }
}

public static class Graphics {
    // Copies source into dest (or RenderTexture.active), scaled by nearest pixel; the material is not run.
    public static void Blit(Texture source, RenderTexture dest) {
        RenderTexture target = dest != null ? dest : RenderTexture.active;
        if (source == null || target == null || target.width == 0 || target.height == 0) return;
        Color32[] to = target.Pixels();
        for (int y = 0; y < target.height; y++)
            for (int x = 0; x < target.width; x++)
                to[y * target.width + x] = source.width == 0 || source.height == 0 ? default : source.At(x * source.width / target.width, y * source.height / target.height);
    }
}

public static class ImageConversion {
    // Decodes a PNG (8 or 16 bit grey, grey+alpha, RGB, RGBA or 8-bit palette, not interlaced) into tex, which takes the image's size.
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) {
        bool done = LoadImage(tex, data);
        if (done && markNonReadable) tex.Apply(false, true);
        return done;
    }

    public static bool LoadImage(this Texture2D tex, byte[] data) {
        if (tex == null || data == null) return false;
        try {
            // Unity's LoadImage also reads JPG. Here only PNG decodes, and any other data returns
            // false with the texture left unchanged.
            if (!Png.Decode(data, out int width, out int height, out Color32[] pixels)) return false;
            tex.Load(width, height, pixels);
            return true;
        } catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException || e is EndOfStreamException) {
            Debug.LogError("LoadImage: " + e.Message);
            return false;
        }
    }
}

internal static class Png {
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    private static int Int(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];

    public static bool Decode(byte[] data, out int width, out int height, out Color32[] pixels) {
        width = height = 0; pixels = null;
        if (data.Length < 8 || !data.Take(8).SequenceEqual(Signature)) return false;
        int depth = 0, kind = 0, interlace = 0;
        byte[] palette = null, paletteAlpha = null;
        MemoryStream packed = new MemoryStream();
        for (int at = 8; at + 8 <= data.Length;) {
            int length = Int(data, at);
            string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
            int body = at + 8;
            if (length < 0 || body + length > data.Length) return false;
            switch (type) {
                case "IHDR":
                    width = Int(data, body); height = Int(data, body + 4);
                    depth = data[body + 8]; kind = data[body + 9]; interlace = data[body + 12];
                    break;
                case "PLTE": palette = data.Skip(body).Take(length).ToArray(); break;
                case "tRNS": paletteAlpha = data.Skip(body).Take(length).ToArray(); break;
                case "IDAT": packed.Write(data, body, length); break;
            }
            if (type == "IEND") break;
            at = body + length + 4;
        }
        int channels = kind switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        if (width <= 0 || height <= 0 || channels == 0 || interlace != 0) return false;
        if (kind == 3 ? depth != 8 || palette == null : depth != 8 && depth != 16) return false;
        int bytes = depth / 8;
        int pixelBytes = channels * bytes, stride = width * pixelBytes;

        byte[] raw;
        packed.Position = 0;
        using (ZLibStream inflate = new ZLibStream(packed, CompressionMode.Decompress))
        using (MemoryStream plain = new MemoryStream()) { inflate.CopyTo(plain); raw = plain.ToArray(); }
        if (raw.Length < height * (stride + 1)) return false;

        byte[] rows = new byte[height * stride];
        for (int y = 0; y < height; y++) {
            int filter = raw[y * (stride + 1)];
            int from = y * (stride + 1) + 1, to = y * stride;
            for (int i = 0; i < stride; i++) {
                int a = i >= pixelBytes ? rows[to + i - pixelBytes] : 0;
                int b = y > 0 ? rows[to - stride + i] : 0;
                int c = y > 0 && i >= pixelBytes ? rows[to - stride + i - pixelBytes] : 0;
                int x = raw[from + i];
                rows[to + i] = (byte)(filter switch {
                    0 => x,
                    1 => x + a,
                    2 => x + b,
                    3 => x + (a + b) / 2,
                    4 => x + Paeth(a, b, c),
                    _ => throw new InvalidDataException("PNG filter " + filter)
                });
            }
        }

        pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) {
                int at = y * stride + x * pixelBytes;
                byte S(int channel) => rows[at + channel * bytes];
                Color32 p;
                switch (kind) {
                    case 0: p = new Color32(S(0), S(0), S(0), 255); break;
                    case 2: p = new Color32(S(0), S(1), S(2), 255); break;
                    case 3:
                        int index = rows[at];
                        if (index * 3 + 2 >= palette.Length) return false;
                        p = new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], paletteAlpha != null && index < paletteAlpha.Length ? paletteAlpha[index] : (byte)255);
                        break;
                    case 4: p = new Color32(S(0), S(0), S(0), S(1)); break;
                    default: p = new Color32(S(0), S(1), S(2), S(3)); break;
                }
                // PNG rows run top down, the texture's bottom up.
                pixels[(height - 1 - y) * width + x] = p;
            }
        return true;
    }

    private static int Paeth(int a, int b, int c) {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}

public class Sprite : Object {
    [SerializeField] private Texture2D m_Texture;
    [SerializeField] private Rect m_Rect;
    [SerializeField] private Vector2 m_Pivot;
    [SerializeField] private float m_PixelsPerUnit = 100f;
    [SerializeField] private Vector4 m_Border;

    // pivot is given normalised (0..1 of the rect) and kept in pixels, as the engine does.
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) {
        if (texture == null) return null;
        return new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = Vector2.Scale(pivot, rect.size), m_PixelsPerUnit = pixelsPerUnit, m_Border = border, name = texture.name };
    }

    public Texture2D texture => m_Texture;
    public Rect rect => m_Rect;
}

public class Light : Behaviour {
    [SerializeField] private LightType m_Type = LightType.Point;
    [SerializeField] private Color m_Color = Color.white;
    [SerializeField] private float m_Intensity = 1f;
    [SerializeField] private float m_Range = 10f;
    public LightType type { get => m_Type; set => m_Type = value; }
    public Color color { get => m_Color; set => m_Color = value; }
    public float intensity { get => m_Intensity; set => m_Intensity = Mathf.Max(0f, value); }
    public float range { get => m_Range; set => m_Range = value; }
}

public class ParticleSystem : Component {
    public struct EmitParams {
        private Vector3 m_Position, m_Velocity;
        private bool m_ApplyShape, m_HasPosition, m_HasVelocity;
        public Vector3 position { get => m_Position; set { m_Position = value; m_HasPosition = true; } }
        public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_HasVelocity = true; } }
        public bool applyShapeToPosition { get => m_ApplyShape; set => m_ApplyShape = value; }
    }

    [SerializeField] private bool m_PlayOnAwake = true;
    [NonSerialized] private bool playing;
    // Host-facing: the latest emissions (up to 256), in order, each EmitParams with its count; particleCount counts them all.
    [NonSerialized] public List<(EmitParams what, int count)> emitted = new List<(EmitParams, int)>();
    [NonSerialized] private int count;

    public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
    public void Stop() => Stop(true);
    public void Stop(bool withChildren) { playing = false; if (withChildren) foreach (ParticleSystem p in Children()) p.playing = false; }
    /// <summary>
    /// Nothing is simulated here: emissions are only recorded and the count only grows, whereas
    /// Unity's particles die when their lifetime ends.
    /// </summary>
    public void Emit(EmitParams emitParams, int count) {
        if (count <= 0) return;
        emitted ??= new List<(EmitParams, int)>();
        if (emitted.Count >= 256) emitted.RemoveAt(0);
        emitted.Add((emitParams, count));
        this.count += count;
    }
    private IEnumerable<ParticleSystem> Children() => GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this);
}

public class Camera : Behaviour {
    private static readonly List<Camera> made = new List<Camera>();
    public Camera() { if ((made.Count & 255) == 255) made.RemoveAll(c => c == null); made.Add(this); }

    [SerializeField] private float m_FieldOfView = 60f;
    [SerializeField] private float m_NearClipPlane = 0.3f;
    [SerializeField] private float m_FarClipPlane = 1000f;
    [SerializeField] private float m_Depth;
    [SerializeField] private bool m_Orthographic;
    [SerializeField] private float m_OrthographicSize = 5f;
    [SerializeField] private int m_CullingMask = -1;
    [SerializeField] private CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
    [SerializeField] private Color m_BackgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
    [SerializeField] private RenderTexture m_TargetTexture;
    [NonSerialized] private float aspectSet = -1f;

    public static Camera[] allCameras { get { made.RemoveAll(c => c == null); return made.Where(c => c.isActiveAndEnabled).ToArray(); } }
    // The first enabled camera on an active object tagged MainCamera.
    public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));

    public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
    public float nearClipPlane { get => m_NearClipPlane; set => m_NearClipPlane = value; }
    public float farClipPlane { get => m_FarClipPlane; set => m_FarClipPlane = value; }
    public float depth { get => m_Depth; set => m_Depth = value; }
    public RenderTexture targetTexture { get => m_TargetTexture; set => m_TargetTexture = value; }
    public int pixelWidth => m_TargetTexture != null ? m_TargetTexture.width : Screen.width;
    public int pixelHeight => m_TargetTexture != null ? m_TargetTexture.height : Screen.height;
    public float aspect { get => aspectSet > 0f ? aspectSet : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; set => aspectSet = value; }

    // Settings, place and layer of other, as the engine copies them.
    public void CopyFrom(Camera other) {
        if (other == null) return;
        m_FieldOfView = other.m_FieldOfView; m_NearClipPlane = other.m_NearClipPlane; m_FarClipPlane = other.m_FarClipPlane;
        m_Depth = other.m_Depth; m_Orthographic = other.m_Orthographic; m_OrthographicSize = other.m_OrthographicSize;
        m_CullingMask = other.m_CullingMask; m_ClearFlags = other.m_ClearFlags; m_BackgroundColor = other.m_BackgroundColor;
        m_TargetTexture = other.m_TargetTexture; aspectSet = other.aspectSet;
        transform.position = other.transform.position;
        transform.rotation = other.transform.rotation;
        gameObject.layer = other.gameObject.layer;
    }

    // Half the view's height and width at one metre (or the orthographic half sizes).
    private Vector2 Half() {
        float high = m_Orthographic ? m_OrthographicSize : Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
        return new Vector2(high * aspect, high);
    }

    // x, y from 0 to 1 across the view, z the distance along the view direction.
    public Vector3 WorldToViewportPoint(Vector3 position) {
        Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        Vector2 half = Half();
        float scale = m_Orthographic ? 1f : (Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z);
        return new Vector3((local.x / scale / half.x + 1f) * 0.5f, (local.y / scale / half.y + 1f) * 0.5f, local.z);
    }
}

public class Animator : Behaviour {
    [NonSerialized] private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    // Host-facing: the bones, set by the host; a bone not set is looked up as a child object named after it.
    [NonSerialized] public readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
    [SerializeField] private float m_Speed = 1f;
    [SerializeField] private bool m_IsHuman = true;

    public float speed { get => m_Speed; set => m_Speed = value; }
    public bool isHuman { get => m_IsHuman; set => m_IsHuman = value; }

    public Transform GetBoneTransform(HumanBodyBones humanBoneId) {
        if (!m_IsHuman) return null;
        if (bones.TryGetValue(humanBoneId, out Transform bone) && bone != null) return bone;
        string wanted = humanBoneId.ToString();
        // Unity maps bones through the Avatar and gives null for an unmapped bone. This stub
        // instead matches child names without regard to case, includes inactive children, and
        // takes the first match in GetComponentsInChildren order.
        return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => string.Equals(t.name, wanted, StringComparison.OrdinalIgnoreCase));
    }

    private T Get<T>(int id) => values.TryGetValue(id, out object v) && v is T t ? t : default;
}
}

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
public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
public enum LightShadows { None, Hard, Soft }
public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
public enum SpriteMeshType { FullRect, Tight }

// Host side of the graphics card: there is none, but the texture work runs on the CPU, so a device is reported.
public static class SystemInfo {
    public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;
    public static string graphicsDeviceName { get; set; } = "Stand-in (no rendering)";
    public static int graphicsMemorySize { get; set; } = 0;
    public static string operatingSystem => RuntimeInformation.OSDescription;
    public static int processorCount => Environment.ProcessorCount;
    public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    public static string processorType {
        get {
            try {
                if (File.Exists("/proc/cpuinfo"))
                    foreach (string line in File.ReadLines("/proc/cpuinfo"))
                        if (line.StartsWith("model name")) return line.Substring(line.IndexOf(':') + 1).Trim();
            } catch (IOException) {}
            return RuntimeInformation.ProcessArchitecture.ToString();
        }
    }
    public static string deviceUniqueIdentifier => Environment.MachineName;
}

public class Shader : Object {
    private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
    private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
    private static readonly List<string> names = new List<string>();

    // The properties the shader declares (Material.HasProperty answers from them too); the host may add some.
    public readonly HashSet<string> properties = new HashSet<string> { "_Color", "_MainTex" };
    public int renderQueue = 2000;

    // A named shader, the same object for the same name.
    public static Shader Find(string name) {
        if (string.IsNullOrEmpty(name)) return null;
        if (!found.TryGetValue(name, out Shader shader) || shader == null) found[name] = shader = new Shader { name = name };
        return shader;
    }

    public static int PropertyToID(string name) {
        if (!ids.TryGetValue(name, out int id)) { id = names.Count + 1; ids[name] = id; names.Add(name); }
        return id;
    }
    internal static string NameOf(int id) => id > 0 && id <= names.Count ? names[id - 1] : "";
    public bool isSupported => true;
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

    public Shader shader { get => m_Shader; set => m_Shader = value; }
    public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000; set => m_RenderQueue = value; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
    public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
    public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value ?? new string[0]); }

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
    public bool HasProperty(int nameID) =>
        colors.ContainsKey(nameID) || floats.ContainsKey(nameID) || ints.ContainsKey(nameID) || vectors.ContainsKey(nameID) || textures.ContainsKey(nameID)
        || (m_Shader != null && m_Shader.properties.Contains(Shader.NameOf(nameID)));

    public Color GetColor(string name) => GetColor(Id(name));
    public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : vectors.TryGetValue(nameID, out Vector4 v) ? (Color)v : default;
    public void SetColor(string name, Color value) => SetColor(Id(name), value);
    public void SetColor(int nameID, Color value) => colors[nameID] = value;
    public Vector4 GetVector(string name) => GetVector(Id(name));
    public Vector4 GetVector(int nameID) => vectors.TryGetValue(nameID, out Vector4 v) ? v : colors.TryGetValue(nameID, out Color c) ? (Vector4)c : default;
    public void SetVector(string name, Vector4 value) => vectors[Id(name)] = value;
    public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
    public float GetFloat(string name) => GetFloat(Id(name));
    public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float f) ? f : ints.TryGetValue(nameID, out int i) ? i : 0f;
    public void SetFloat(string name, float value) => SetFloat(Id(name), value);
    public void SetFloat(int nameID, float value) => floats[nameID] = value;
    public int GetInt(string name) => GetInt(Id(name));
    public int GetInt(int nameID) => ints.TryGetValue(nameID, out int i) ? i : (int)GetFloat(nameID);
    public void SetInt(string name, int value) => SetInt(Id(name), value);
    public void SetInt(int nameID, int value) => ints[nameID] = value;
    public int GetInteger(string name) => GetInt(name);
    public void SetInteger(string name, int value) => SetInt(name, value);
    public Texture GetTexture(string name) => GetTexture(Id(name));
    public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture t) ? t : null;
    public void SetTexture(string name, Texture value) => SetTexture(Id(name), value);
    public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
    public Vector2 GetTextureScale(string name) => scales.TryGetValue(Id(name), out Vector2 s) ? s : Vector2.one;
    public void SetTextureScale(string name, Vector2 value) => scales[Id(name)] = value;
    public void SetTextureScale(int nameID, Vector2 value) => scales[nameID] = value;
    public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(Id(name), out Vector2 o) ? o : Vector2.zero;
    public void SetTextureOffset(string name, Vector2 value) => offsets[Id(name)] = value;
    public void SetTextureOffset(int nameID, Vector2 value) => offsets[nameID] = value;
    public string[] GetTexturePropertyNames() => textures.Keys.Select(Shader.NameOf).ToArray();

    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
}

public sealed class MaterialPropertyBlock {
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    public bool isEmpty => values.Count == 0;
    public void Clear() => values.Clear();
    public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
    public void SetColor(int nameID, Color value) => values[nameID] = value;
    public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
    public void SetFloat(int nameID, float value) => values[nameID] = value;
    public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
    public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
    public Color GetColor(string name) => values.TryGetValue(Shader.PropertyToID(name), out object v) && v is Color c ? c : default;
    public float GetFloat(string name) => values.TryGetValue(Shader.PropertyToID(name), out object v) && v is float f ? f : 0f;
    internal void CopyFrom(MaterialPropertyBlock other) { values.Clear(); foreach (var pair in other.values) values[pair.Key] = pair.Value; }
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
    [SerializeField] private bool m_IsReadable = true;

    public Mesh() {}

    private static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();

    public bool isReadable => m_IsReadable;
    public int vertexCount => m_Vertices.Length;
    public IndexFormat indexFormat { get => m_IndexFormat; set => m_IndexFormat = value; }
    public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
    public Vector3[] vertices { get => Copy(m_Vertices); set { m_Vertices = Copy(value); RecalculateBounds(); } }
    public Vector3[] normals { get => Copy(m_Normals); set => m_Normals = Copy(value); }
    public Vector4[] tangents { get => Copy(m_Tangents); set => m_Tangents = Copy(value); }
    public Vector2[] uv { get => Copy(m_UV); set => m_UV = Copy(value); }
    public Vector2[] uv2 { get => Copy(m_UV2); set => m_UV2 = Copy(value); }
    public Color[] colors { get => Copy(m_Colors); set => m_Colors = Copy(value); }
    public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set => m_Colors = (value ?? new Color32[0]).Select(c => (Color)c).ToArray(); }
    // Every submesh's triangles one after the other; setting them makes one submesh.
    public int[] triangles {
        get => m_SubMeshes.SelectMany(t => t).ToArray();
        set { m_SubMeshes = new List<int[]> { Copy(value) }; RecalculateBounds(); }
    }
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
    public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
    public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
    public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
    public void SetNormals(Vector3[] inNormals) => normals = inNormals;
    public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
    public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
    public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
    public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
    public void SetColors(Color[] inColors) => colors = inColors;
    public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) m_UV = uvs.ToArray(); else if (channel == 1) m_UV2 = uvs.ToArray(); }
    public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; else if (channel == 1) uv2 = uvs; }
    public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(channel == 0 ? m_UV : channel == 1 ? m_UV2 : new Vector2[0]); }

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
    public void GetTriangles(List<int> triangles, int submesh) { CheckSubMesh(submesh); triangles.Clear(); triangles.AddRange(m_SubMeshes[submesh]); }
    public int[] GetIndices(int submesh) => GetTriangles(submesh);
    public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true) => SetTriangles(indices, submesh, calculateBounds);
    public uint GetIndexCount(int submesh) { CheckSubMesh(submesh); return (uint)m_SubMeshes[submesh].Length; }

    public void RecalculateBounds() {
        if (m_Vertices.Length == 0) { m_Bounds = default; return; }
        Vector3 min = m_Vertices[0], max = m_Vertices[0];
        foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        m_Bounds = new Bounds((min + max) * 0.5f, max - min);
    }

    // Each vertex gets the area-weighted normal of the triangles that use it.
    public void RecalculateNormals() {
        Vector3[] sum = new Vector3[m_Vertices.Length];
        foreach (int[] tris in m_SubMeshes)
            for (int i = 0; i + 2 < tris.Length; i += 3) {
                int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                if (a >= sum.Length || b >= sum.Length || c >= sum.Length) continue;
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                sum[a] += face; sum[b] += face; sum[c] += face;
            }
        m_Normals = sum.Select(n => n.normalized).ToArray();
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
            m_Tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
        }
    }

    public void MarkDynamic() {}
    public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_IsReadable = false; }
    public void Optimize() {}
}

public class MeshFilter : Component {
    // Which filter made each mesh copy, so a clone of the filter makes its own.
    private static readonly ConditionalWeakTable<Mesh, MeshFilter> madeBy = new ConditionalWeakTable<Mesh, MeshFilter>();
    [SerializeField] private Mesh m_Mesh;
    public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    // The filter's own copy of the mesh, made on first use, as the engine does.
    public Mesh mesh {
        get {
            if (m_Mesh != null && !(madeBy.TryGetValue(m_Mesh, out MeshFilter by) && by == this)) {
                m_Mesh = Instantiate(m_Mesh);
                madeBy.AddOrUpdate(m_Mesh, this);
            }
            return m_Mesh;
        }
        set { m_Mesh = value; if (value != null) madeBy.AddOrUpdate(value, this); }
    }
}

public class Renderer : Component {
    [SerializeField] private bool m_Enabled = true;
    [SerializeField] private Material[] m_Materials = new Material[0];
    [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
    [SerializeField] private bool m_ReceiveShadows = true;
    [SerializeField] private int m_SortingOrder;
    // Which renderer made each material copy, so a clone of the renderer makes its own.
    private static readonly ConditionalWeakTable<Material, Renderer> madeBy = new ConditionalWeakTable<Material, Renderer>();
    [NonSerialized] private MaterialPropertyBlock block;

    public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    public bool isVisible => false;
    public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
    public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
    public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }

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

    public bool HasPropertyBlock() => block != null && !block.isEmpty;
    public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.Clear(); if (block != null) properties.CopyFrom(block); }
    public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) block = null; else (block ??= new MaterialPropertyBlock()).CopyFrom(properties); }

    protected virtual Mesh ShownMesh() { MeshFilter filter = GetComponent<MeshFilter>(); return filter != null ? filter.sharedMesh : null; }
    public Bounds localBounds => ShownMesh() != null ? ShownMesh().bounds : default;

    // The world box around the mesh's box as the transform places it.
    public Bounds bounds {
        get {
            Mesh shown = ShownMesh();
            if (shown == null) return new Bounds(transform.position, Vector3.zero);
            Bounds local = shown.bounds;
            Bounds world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
            for (int i = 0; i < 8; i++) {
                Vector3 corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                world.Encapsulate(transform.TransformPoint(corner));
            }
            return world;
        }
    }
}

public class MeshRenderer : Renderer {}

public class SkinnedMeshRenderer : Renderer {
    [SerializeField] private Mesh m_Mesh;
    [SerializeField] private Transform m_RootBone;
    [SerializeField] private Transform[] m_Bones = new Transform[0];
    public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
    public Transform[] bones { get => m_Bones; set => m_Bones = value ?? new Transform[0]; }
    public bool updateWhenOffscreen;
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
    public TextureWrapMode wrapModeU { get => m_WrapMode; set => m_WrapMode = value; }
    public TextureWrapMode wrapModeV { get => m_WrapMode; set => m_WrapMode = value; }
    public FilterMode filterMode { get => m_FilterMode; set => m_FilterMode = value; }
    public int anisoLevel { get => m_AnisoLevel; set => m_AnisoLevel = value; }
    public virtual int mipmapCount => 1;
    public Vector2 texelSize => new Vector2(m_Width > 0 ? 1f / m_Width : 0f, m_Height > 0 ? 1f / m_Height : 0f);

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

    public TextureFormat format => m_Format;
    public override int mipmapCount => m_MipCount;
    public bool isReadable => m_IsReadable;
    public bool linear => m_Linear;

    public bool Reinitialize(int width, int height) { Resize(width, height); return true; }
    public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { m_Format = format; Resize(width, height); m_MipCount = hasMipMap ? Mips() : 1; return true; }
    public new bool Resize(int width, int height) { base.Resize(width, height); return true; }

    public Color GetPixel(int x, int y) => At(x, y);
    public Color GetPixelBilinear(float u, float v) {
        float x = u * m_Width - 0.5f, y = v * m_Height - 0.5f;
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        Color bottom = Color.Lerp(At(x0, y0), At(x0 + 1, y0), fx), top = Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), fx);
        return Color.Lerp(bottom, top, fy);
    }
    public Color[] GetPixels() => Pixels().Select(p => (Color)p).ToArray();
    public Color[] GetPixels(int miplevel) => GetPixels();
    public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) {
        Color[] block = new Color[blockWidth * blockHeight];
        for (int j = 0; j < blockHeight; j++)
            for (int i = 0; i < blockWidth; i++) block[j * blockWidth + i] = At(x + i, y + j);
        return block;
    }
    public Color32[] GetPixels32() => (Color32[])Pixels().Clone();
    public Color32[] GetPixels32(int miplevel) => GetPixels32();

    public void SetPixel(int x, int y, Color color) {
        if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
        Pixels()[y * m_Width + x] = color;
    }
    public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);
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
    public bool IsCreated() => created;
    public void Release() { created = false; m_Pixels = null; }
    public void DiscardContents() {}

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
    public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
    public static void CopyTexture(Texture src, Texture dst) {
        if (src == null || dst == null) return;
        dst.Resize(src.width, src.height);
        Array.Copy(src.Pixels(), dst.m_Pixels, dst.m_Pixels.Length);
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
    public Rect textureRect => m_Rect;
    public Vector2 pivot => m_Pivot;
    public float pixelsPerUnit => m_PixelsPerUnit;
    public Vector4 border => m_Border;
    public Bounds bounds => new Bounds(new Vector3((m_Rect.width / 2f - m_Pivot.x) / m_PixelsPerUnit, (m_Rect.height / 2f - m_Pivot.y) / m_PixelsPerUnit, 0f),
        new Vector3(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit, 0f));
}

public class Light : Behaviour {
    [SerializeField] private LightType m_Type = LightType.Point;
    [SerializeField] private Color m_Color = Color.white;
    [SerializeField] private float m_Intensity = 1f;
    [SerializeField] private float m_Range = 10f;
    [SerializeField] private float m_SpotAngle = 30f;
    [SerializeField] private LightShadows m_Shadows;
    [SerializeField] private float m_ShadowStrength = 1f;
    [SerializeField] private int m_CullingMask = -1;
    public LightType type { get => m_Type; set => m_Type = value; }
    public Color color { get => m_Color; set => m_Color = value; }
    public float intensity { get => m_Intensity; set => m_Intensity = Mathf.Max(0f, value); }
    public float range { get => m_Range; set => m_Range = value; }
    public float spotAngle { get => m_SpotAngle; set => m_SpotAngle = value; }
    public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    public float shadowStrength { get => m_ShadowStrength; set => m_ShadowStrength = value; }
    public int cullingMask { get => m_CullingMask; set => m_CullingMask = value; }
}

public class ParticleSystem : Component {
    public struct EmitParams {
        private Vector3 m_Position, m_Velocity;
        private float m_StartSize, m_StartLifetime;
        private Color32 m_StartColor;
        private bool m_ApplyShape, m_HasPosition, m_HasVelocity, m_HasSize, m_HasLifetime, m_HasColor;
        public Vector3 position { get => m_Position; set { m_Position = value; m_HasPosition = true; } }
        public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; m_HasVelocity = true; } }
        public float startSize { get => m_StartSize; set { m_StartSize = value; m_HasSize = true; } }
        public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; m_HasLifetime = true; } }
        public Color32 startColor { get => m_StartColor; set { m_StartColor = value; m_HasColor = true; } }
        public bool applyShapeToPosition { get => m_ApplyShape; set => m_ApplyShape = value; }
        public bool hasPosition => m_HasPosition;
        public bool hasVelocity => m_HasVelocity;
        public void ResetPosition() => m_HasPosition = false;
        public void ResetVelocity() => m_HasVelocity = false;
    }

    [SerializeField] private bool m_PlayOnAwake = true;
    [NonSerialized] private bool playing;
    // Host-facing: the latest emissions (up to 256), in order, each EmitParams with its count; particleCount counts them all.
    [NonSerialized] public List<(EmitParams what, int count)> emitted = new List<(EmitParams, int)>();
    [NonSerialized] private int count;

    public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
    public bool isPlaying => playing;
    public bool isStopped => !playing;
    public bool isEmitting => playing;
    public int particleCount => count;
    public void Play() => Play(true);
    public void Play(bool withChildren) { playing = true; if (withChildren) foreach (ParticleSystem p in Children()) p.playing = true; }
    public void Stop() => Stop(true);
    public void Stop(bool withChildren) { playing = false; if (withChildren) foreach (ParticleSystem p in Children()) p.playing = false; }
    public void Pause() => playing = false;
    public void Clear() { count = 0; }
    public void Emit(int count) => Emit(new EmitParams(), count);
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
    public static int allCamerasCount => allCameras.Length;
    // The first enabled camera on an active object tagged MainCamera.
    public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
    public static Camera current => main;

    public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
    public float nearClipPlane { get => m_NearClipPlane; set => m_NearClipPlane = value; }
    public float farClipPlane { get => m_FarClipPlane; set => m_FarClipPlane = value; }
    public float depth { get => m_Depth; set => m_Depth = value; }
    public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
    public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
    public int cullingMask { get => m_CullingMask; set => m_CullingMask = value; }
    public CameraClearFlags clearFlags { get => m_ClearFlags; set => m_ClearFlags = value; }
    public Color backgroundColor { get => m_BackgroundColor; set => m_BackgroundColor = value; }
    public RenderTexture targetTexture { get => m_TargetTexture; set => m_TargetTexture = value; }
    public int pixelWidth => m_TargetTexture != null ? m_TargetTexture.width : Screen.width;
    public int pixelHeight => m_TargetTexture != null ? m_TargetTexture.height : Screen.height;
    public Rect pixelRect => new Rect(0f, 0f, pixelWidth, pixelHeight);
    public float aspect { get => aspectSet > 0f ? aspectSet : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; set => aspectSet = value; }
    public void ResetAspect() => aspectSet = -1f;

    // Nothing is drawn.
    public void Render() {}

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
    public Vector3 ViewportToWorldPoint(Vector3 position) {
        Vector2 half = Half();
        float scale = m_Orthographic ? 1f : position.z;
        Vector3 local = new Vector3((position.x * 2f - 1f) * half.x * scale, (position.y * 2f - 1f) * half.y * scale, position.z);
        return transform.position + transform.rotation * local;
    }
    public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
    public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(pixelWidth > 0 ? position.x / pixelWidth : 0f, pixelHeight > 0 ? position.y / pixelHeight : 0f, position.z);
    public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
    public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
    public Ray ViewportPointToRay(Vector3 position) {
        if (m_Orthographic) return new Ray(ViewportToWorldPoint(new Vector3(position.x, position.y, m_NearClipPlane)), transform.forward);
        Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, 1f));
        return new Ray(transform.position, (far - transform.position).normalized);
    }
    public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
}

public class Animator : Behaviour {
    [NonSerialized] private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    [NonSerialized] private readonly HashSet<int> triggers = new HashSet<int>();
    // Host-facing: the bones, set by the host; a bone not set is looked up as a child object named after it.
    [NonSerialized] public readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
    [SerializeField] private float m_Speed = 1f;
    [SerializeField] private bool m_IsHuman = true;
    [SerializeField] private bool m_ApplyRootMotion;

    public static int StringToHash(string name) => Shader.PropertyToID("animator:" + name);
    public float speed { get => m_Speed; set => m_Speed = value; }
    public bool isHuman { get => m_IsHuman; set => m_IsHuman = value; }
    public bool applyRootMotion { get => m_ApplyRootMotion; set => m_ApplyRootMotion = value; }

    public Transform GetBoneTransform(HumanBodyBones humanBoneId) {
        if (!m_IsHuman) return null;
        if (bones.TryGetValue(humanBoneId, out Transform bone) && bone != null) return bone;
        string wanted = humanBoneId.ToString();
        return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => string.Equals(t.name, wanted, StringComparison.OrdinalIgnoreCase));
    }

    private T Get<T>(int id) => values.TryGetValue(id, out object v) && v is T t ? t : default;
    public void SetBool(string name, bool value) => values[StringToHash(name)] = value;
    public void SetBool(int id, bool value) => values[id] = value;
    public bool GetBool(string name) => Get<bool>(StringToHash(name));
    public bool GetBool(int id) => Get<bool>(id);
    public void SetFloat(string name, float value) => values[StringToHash(name)] = value;
    public void SetFloat(int id, float value) => values[id] = value;
    public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
    public float GetFloat(string name) => Get<float>(StringToHash(name));
    public float GetFloat(int id) => Get<float>(id);
    public void SetInteger(string name, int value) => values[StringToHash(name)] = value;
    public void SetInteger(int id, int value) => values[id] = value;
    public int GetInteger(string name) => Get<int>(StringToHash(name));
    public int GetInteger(int id) => Get<int>(id);
    public void SetTrigger(string name) => triggers.Add(StringToHash(name));
    public void SetTrigger(int id) => triggers.Add(id);
    public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
    public void ResetTrigger(int id) => triggers.Remove(id);
    // Host-facing: whether a trigger is set and not yet reset.
    public bool IsTriggerSet(string name) => triggers.Contains(StringToHash(name));
}
}

// Stand-in for the Unity engine: meshes, materials, shaders, Graphics and the render/quality settings, kept as data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
public enum ColorSpace { Linear = 1 }
public enum ShadowQuality { All = 2 }

/// <summary>Triangle mesh: its arrays and bounds.</summary>
public sealed class Mesh : Object
{
    Vector3[] m_vertices = new Vector3[0];
    Vector3[] m_normals = new Vector3[0];
    Vector2[] m_uv = new Vector2[0];
    Color[] m_colors = new Color[0];
    int[] m_triangles = new int[0];

    public Bounds bounds { get; set; }
    public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = Copy(value); }
    public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = Copy(value); }
    public Color32[] colors32
    {
        get => Array.ConvertAll(m_colors, c => (Color32)c);
        set => m_colors = value == null ? new Color[0] : Array.ConvertAll(value, c => (Color)c);
    }
    /// <summary>Setting the triangles recomputes the bounds, as Unity does.</summary>
    public int[] triangles { get => (int[])m_triangles.Clone(); set { m_triangles = Copy(value); RecalculateBounds(); } }

    static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

    public void SetVertices(IList<Vector3> v) => m_vertices = [.. v];
    /// <summary>
    /// Channels other than 0 are silently dropped here, unlike Unity, which keeps the extra UV
    /// channels.
    /// </summary>
    public void SetUVs(int channel, Vector2[] v) { if (channel == 0) uv = v; }
    public void SetColors(Color[] c) => m_colors = Copy(c);
    /// <summary>
    /// The submesh argument is ignored and the whole index list is replaced, unlike Unity, which
    /// sets only the given submesh and errors on an index past subMeshCount.
    /// </summary>
    public void SetTriangles(IList<int> t, int submesh) => triangles = [.. t];

    /// <summary>A hint for the graphics card that the mesh changes often; nothing to do here.</summary>
    public void MarkDynamic() { }

    public void Clear()
    {
        m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uv = new Vector2[0];
        m_colors = new Color[0]; m_triangles = new int[0]; bounds = default;
    }

    public void RecalculateBounds()
    {
        if (m_vertices.Length == 0) { bounds = default; return; }
        Vector3 min = m_vertices[0], max = m_vertices[0];
        foreach (Vector3 v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        bounds = new Bounds((min + max) * 0.5f, max - min);
    }

    /// <summary>Vertex normals: the area-weighted sum of the faces' normals around each vertex.</summary>
    public void RecalculateNormals()
    {
        var n = new Vector3[m_vertices.Length];
        for (int i = 0; i + 2 < m_triangles.Length; i += 3)
        {
            int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
            Vector3 f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
            n[a] += f; n[b] += f; n[c] += f;
        }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        m_normals = n;
    }
}

/// <summary>A named shader. One object per name; its property list is the properties its materials were given.</summary>
public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> s_byName = new();
    internal static readonly Dictionary<string, object> s_globals = new();
    internal readonly List<(string name, ShaderPropertyType type)> m_props = new();

    /// <summary>
    /// This is always true here, unlike Unity, which reports false for shaders the current graphics
    /// device cannot run.
    /// </summary>
    public bool isSupported => true;

    /// <summary>
    /// A new shader is made for any non-empty name here, unlike Unity, which returns null when no
    /// shader of that name exists.
    /// </summary>
    public static Shader Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (!s_byName.TryGetValue(name, out Shader s)) s_byName[name] = s = new Shader { name = name };
        return s;
    }

    public static void SetGlobalColor(string name, Color value) => s_globals[name] = value;

    public int GetPropertyCount() => m_props.Count;
    public string GetPropertyName(int i) => m_props[i].name;
    public ShaderPropertyType GetPropertyType(int i) => m_props[i].type;
    internal int FindPropertyIndex(string name) => m_props.FindIndex(p => p.name == name);

    internal void Declare(string name, ShaderPropertyType type)
    {
        if (FindPropertyIndex(name) < 0) m_props.Add((name, type));
    }
}

/// <summary>A shader with a property table (colours, floats, vectors, textures) and keywords.</summary>
public class Material : Object
{
    Shader m_shader;
    internal Dictionary<string, object> m_values = new();
    internal Dictionary<string, (Vector2 scale, Vector2 offset)> m_st = new();
    HashSet<string> m_keywords = new();

    public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
    public Material(Material source)
    {
        m_shader = source.m_shader;
        name = source.name;
        CopyPropertiesFromMaterial(source);
    }

    public Shader shader { get => m_shader; set { m_shader = value; } }
    public int renderQueue { get; set; } = 2000;
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
    public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
    public string[] shaderKeywords => new List<string>(m_keywords).ToArray();

    void Set(string prop, object value, ShaderPropertyType type)
    {
        m_values[prop] = value;
        m_shader?.Declare(prop, type);
    }
    T Get<T>(string prop, T fallback) => m_values.TryGetValue(prop, out object v) && v is T t ? t : fallback;

    public bool HasProperty(string prop) => m_values.ContainsKey(prop) || (m_shader != null && m_shader.FindPropertyIndex(prop) >= 0);

    public void SetColor(string prop, Color value) => Set(prop, value, ShaderPropertyType.Color);
    public Color GetColor(string prop) => m_values.TryGetValue(prop, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
    public void SetFloat(string prop, float value) => Set(prop, value, ShaderPropertyType.Float);
    public float GetFloat(string prop) => m_values.TryGetValue(prop, out object v) ? v is float f ? f : v is int i ? i : 0f : 0f;
    public void SetInt(string prop, int value) => SetFloat(prop, value);
    public Vector4 GetVector(string prop) => m_values.TryGetValue(prop, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
    public void SetFloatArray(string prop, float[] values) => m_values[prop] = values.Clone();
    public void SetTexture(string prop, Texture value) => Set(prop, value, ShaderPropertyType.Texture);
    public Texture GetTexture(string prop) => Get<Texture>(prop, null);

    public string[] GetTexturePropertyNames()
    {
        var names = new List<string>();
        if (m_shader != null) foreach (var p in m_shader.m_props) if (p.type == ShaderPropertyType.Texture) names.Add(p.name);
        foreach (var kv in m_values) if (kv.Value is Texture && !names.Contains(kv.Key)) names.Add(kv.Key);
        return names.ToArray();
    }

    public Vector2 GetTextureScale(string prop) => m_st.TryGetValue(prop, out var st) ? st.scale : Vector2.one;
    Vector2 GetTextureOffset(string prop) => m_st.TryGetValue(prop, out var st) ? st.offset : Vector2.zero;
    void SetTextureScale(string prop, Vector2 scale) => m_st[prop] = (scale, GetTextureOffset(prop));
    void SetTextureOffset(string prop, Vector2 offset) => m_st[prop] = (GetTextureScale(prop), offset);

    public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);

    void CopyPropertiesFromMaterial(Material source)
    {
        m_values = new Dictionary<string, object>(source.m_values);
        m_st = new Dictionary<string, (Vector2, Vector2)>(source.m_st);
        m_keywords = new HashSet<string>(source.m_keywords);
        renderQueue = source.renderQueue;
    }
}

/// <summary>Per-renderer property overrides.</summary>
public sealed class MaterialPropertyBlock
{
    internal readonly Dictionary<string, object> m_values = new();

    public void Clear() => m_values.Clear();
    public void SetColor(string prop, Color value) => m_values[prop] = value;
    public void SetFloat(string prop, float value) => m_values[prop] = value;
    public void SetTexture(string prop, Texture value) => m_values[prop] = value;
}

/// <summary>Drawing calls. No picture is drawn; copies between textures are real pixel copies.</summary>
public static class Graphics
{
    /// <summary>Scales the source image into the destination (nearest sample per destination pixel).</summary>
    public static void Blit(Texture source, RenderTexture dest)
    {
        if (source == null || dest == null) return;
        for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
                dest.m_pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
    }

    public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
    {
        if (srcMip != 0 || dstMip != 0) return; // mip levels beyond the first are not kept
        Color[] from = src is Texture2DArray a ? a.GetPixels(srcElement) : src.PixelsRef();
        Color[] to = dst is Texture2DArray b ? b.GetPixels(dstElement) : dst.PixelsRef();
        if (from == null || to == null) return;
        Array.Copy(from, to, Math.Min(from.Length, to.Length));
        if (dst is Texture2DArray d) d.SetPixels(to, dstElement);
    }

    /// <summary>What was drawn last with DrawMeshInstanced: mesh, material and instance count (nothing is rendered).</summary>
    internal static (Mesh mesh, Material material, int count) lastInstanced;

    public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
        MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer)
        => lastInstanced = (mesh, material, count);
}

/// <summary>Scene-wide render settings: fog, ambient light, skybox.</summary>
public static class RenderSettings
{
    public static bool fog { get; set; }
    public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
    public static float fogDensity { get; set; } = 0.01f;
    public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    public static float fogStartDistance { get; set; }
    public static float fogEndDistance { get; set; } = 300f;
    public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
    public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    public static Color ambientSkyColor => ambientLight;
    public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.13f, 0.13f, 1f);
    public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.04f, 0.03f, 1f);
    public static float ambientIntensity { get; set; } = 1f;
    public static Material skybox { get; set; }
    public static DefaultReflectionMode defaultReflectionMode { get; set; }
    public static float reflectionIntensity { get; set; } = 1f;
}

/// <summary>The quality level and its shadow settings.</summary>
public static class QualitySettings
{
    static int s_level = 3;
    public static int GetQualityLevel() => s_level;
    public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
    public static float shadowDistance { get; set; } = 150f;
    public static int shadowCascades { get; set; } = 4;
    public static int pixelLightCount { get; set; } = 4;
    public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
}

// Stand-in for the Unity engine: renderers, mesh filters, cameras and lights, kept as data.
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3 }
public enum RenderingPath { UsePlayerSettings = -1, Forward = 1 }
public enum LightType { Directional = 1, Point }
public enum LightShadows { None, Soft = 2 }
public enum LineAlignment { View, TransformZ }

/// <summary>Holds the mesh a MeshRenderer draws.</summary>
public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

/// <summary>Base of every renderer: materials, flags, and world bounds.</summary>
public class Renderer : Component
{
    // The instance arrays each renderer made (static, so a copied renderer makes its own).
    static readonly ConditionalWeakTable<Renderer, Material[]> s_instanced = new();
    Material[] m_materials = new Material[0];
    MaterialPropertyBlock m_block;

    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;

    public Material sharedMaterial
    {
        get => m_materials.Length > 0 ? m_materials[0] : null;
        set { m_materials = m_materials.Length == 0 ? new Material[1] : (Material[])m_materials.Clone(); m_materials[0] = value; }
    }

    public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }

    /// <summary>The renderer's own copies of its materials, made on first use, as Unity does.</summary>
    public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
    public Material[] materials { get { Instance(); return sharedMaterials; } set => sharedMaterials = value; }

    void Instance()
    {
        if (s_instanced.TryGetValue(this, out Material[] own) && own == m_materials) return;
        m_materials = Array.ConvertAll(m_materials, m => m == null ? null : new Material(m) { name = m.name + " (Instance)" });
        s_instanced.AddOrUpdate(this, m_materials);
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties)
    {
        m_block = properties == null ? null : new MaterialPropertyBlock();
        if (properties != null) foreach (var kv in properties.m_values) m_block.m_values[kv.Key] = kv.Value;
    }

    public void GetPropertyBlock(MaterialPropertyBlock dest)
    {
        dest.Clear();
        if (m_block != null) foreach (var kv in m_block.m_values) dest.m_values[kv.Key] = kv.Value;
    }

    /// <summary>The local box the renderer draws in; world bounds are this box through the transform.</summary>
    internal virtual Bounds LocalBox() => default;
    internal virtual bool WorldSpace => false;

    public Bounds bounds => WorldSpace ? LocalBox() : Physics.WorldBox(transform, LocalBox());
}

public class MeshRenderer : Renderer
{
    internal override Bounds LocalBox()
    {
        Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
        return m != null ? m.bounds : default;
    }
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public bool updateWhenOffscreen { get; set; }
    internal override Bounds LocalBox() => sharedMesh != null ? sharedMesh.bounds : default;
}

/// <summary>A polyline with widths and colours.</summary>
public class LineRenderer : Renderer
{
    Vector3[] m_points = new Vector3[0];

    public int positionCount { get => m_points.Length; set => Array.Resize(ref m_points, value); }
    public bool useWorldSpace { get; set; } = true;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public float widthMultiplier { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public int numCapVertices { get; set; }
    public int numCornerVertices { get; set; }
    public LineAlignment alignment { get; set; }

    public void SetPosition(int index, Vector3 position) => m_points[index] = position;
    public Vector3 GetPosition(int index) => m_points[index];

    internal override bool WorldSpace => useWorldSpace;
    /// <summary>
    /// The box takes in only the points, while Unity's bounds for a line also allow for its width.
    /// </summary>
    internal override Bounds LocalBox()
    {
        if (m_points.Length == 0) return default;
        Bounds b = new Bounds(m_points[0], Vector3.zero);
        foreach (Vector3 p in m_points) b.Encapsulate(p);
        return b;
    }
}

/// <summary>A trail left behind a moving object; its settings only.</summary>
public class TrailRenderer : Renderer
{
    public float time { get; set; } = 5f;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
}

/// <summary>A camera's settings and its projection. Render draws nothing.</summary>
public class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public float depth { get; set; }
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
    public RenderTexture targetTexture { get; set; }
    public bool allowHDR { get; set; } = true;
    public bool allowMSAA { get; set; } = true;
    public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
    public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
    float[] m_cull = new float[32];
    public float[] layerCullDistances { get => (float[])m_cull.Clone(); set => m_cull = (float[])value.Clone(); }
    float m_aspect = -1f;
    public float aspect { get => m_aspect > 0f ? m_aspect : (float)pixelWidth / pixelHeight; set => m_aspect = value; }
    public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
    public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

    /// <summary>The first enabled camera tagged MainCamera.</summary>
    public static Camera main
    {
        get
        {
            foreach (Camera c in allCameras) if (c.CompareTag("MainCamera")) return c;
            return null;
        }
    }

    /// <summary>The enabled cameras on active objects.</summary>
    public static Camera[] allCameras => Array.FindAll(FindObjectsOfType<Camera>(), c => c.enabled);

    /// <summary>Draws nothing: the target keeps what it held.</summary>
    public void Render() { }

    // Half the view's height and width at one metre in front of the camera.
    float HalfH => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        float sy = orthographic ? HalfH : HalfH * v.z, sx = sy * aspect;
        return new Vector3((v.x / sx + 1f) * 0.5f * pixelWidth, (v.y / sy + 1f) * 0.5f * pixelHeight, v.z);
    }

    /// <summary>
    /// Private in this stub, while Unity's Camera.ScreenToWorldPoint is public; here only
    /// ScreenPointToRay calls it.
    /// </summary>
    Vector3 ScreenToWorldPoint(Vector3 position)
    {
        float x = position.x / pixelWidth * 2f - 1f, y = position.y / pixelHeight * 2f - 1f;
        float sy = orthographic ? HalfH : HalfH * position.z;
        return transform.position + transform.rotation * new Vector3(x * sy * aspect, y * sy, position.z);
    }

    /// <summary>
    /// Here a perspective ray starts at the camera's own position, while Unity starts it on the
    /// near clip plane; the direction is the same.
    /// </summary>
    public Ray ScreenPointToRay(Vector3 position)
    {
        if (orthographic) return new Ray(ScreenToWorldPoint(new Vector3(position.x, position.y, nearClipPlane)), transform.forward);
        Vector3 p = ScreenToWorldPoint(new Vector3(position.x, position.y, 1f));
        return new Ray(transform.position, p - transform.position);
    }
}

/// <summary>A light's settings.</summary>
public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
    public float shadowStrength { get; set; } = 1f;
    public float shadowBias { get; set; } = 0.05f;
    public float bounceIntensity { get; set; } = 1f;
    public int cullingMask { get; set; } = -1;
}

// Stand-in for the Unity engine: the built-in primitive meshes GameObject.CreatePrimitive gives.
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>Builds the primitives' shared meshes (real geometry) and adds filter, renderer and collider.</summary>
internal static class Primitives
{
    static readonly Dictionary<PrimitiveType, Mesh> s_meshes = new();
    static Material s_material;

    internal static void Build(GameObject go, PrimitiveType type)
    {
        // A reset engine (EngineLoop.Reset) destroys the cached ones too: build them again then.
        if (!s_meshes.TryGetValue(type, out Mesh mesh) || mesh == null) s_meshes[type] = mesh = Make(type);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = s_material = s_material != null ? s_material : new Material(Shader.Find("Standard")) { name = "Default-Material" };
        switch (type)
        {
            case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            // Every type but Sphere, Cylinder and Quad lands here with Make's cube mesh and gets a
            // BoxCollider, while in Unity only the cube gets one.
            default: go.AddComponent<BoxCollider>(); break;
        }
    }

    static Mesh Make(PrimitiveType type)
    {
        var v = new List<Vector3>();
        var uv = new List<Vector2>();
        var t = new List<int>();
        void Quad(Vector3 c, Vector3 right, Vector3 up)
        {
            int i = v.Count;
            v.Add(c - right - up); v.Add(c + right - up); v.Add(c + right + up); v.Add(c - right + up);
            uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
            t.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
        }
        switch (type)
        {
            case PrimitiveType.Quad:
                Quad(Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f);
                break;
            case PrimitiveType.Sphere:
            case PrimitiveType.Cylinder:
                const int seg = 16, rings = 8;
                bool sphere = type == PrimitiveType.Sphere;
                for (int r = 0; r <= rings; r++)
                    for (int s = 0; s <= seg; s++)
                    {
                        float a = s * Mathf.PI * 2f / seg, k = (float)r / rings;
                        float y = sphere ? -0.5f * Mathf.Cos(k * Mathf.PI) : k * 2f - 1f;
                        float rad = sphere ? 0.5f * Mathf.Sin(k * Mathf.PI) : 0.5f;
                        v.Add(new Vector3(Mathf.Cos(a) * rad, y, Mathf.Sin(a) * rad));
                        uv.Add(new Vector2((float)s / seg, k));
                        if (r < rings && s < seg)
                        {
                            int i = r * (seg + 1) + s, j = i + seg + 1;
                            t.AddRange(new[] { i, j, i + 1, i + 1, j, j + 1 });
                        }
                    }
                if (!sphere)
                    foreach (float y in new[] { -1f, 1f })
                    {
                        int c = v.Count;
                        v.Add(new Vector3(0, y, 0)); uv.Add(new Vector2(0.5f, 0.5f));
                        for (int s = 0; s <= seg; s++)
                        {
                            float a = s * Mathf.PI * 2f / seg;
                            v.Add(new Vector3(Mathf.Cos(a) * 0.5f, y, Mathf.Sin(a) * 0.5f));
                            uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
                            if (s < seg) t.AddRange(y > 0 ? new[] { c, c + s + 2, c + s + 1 } : new[] { c, c + s + 1, c + s + 2 });
                        }
                    }
                break;
            default:
                foreach (Vector3 n in new[] { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left })
                {
                    Vector3 up = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                    Quad(n * 0.5f, Vector3.Cross(n, up) * 0.5f, up * 0.5f);
                }
                break;
        }
        var m = new Mesh { name = type.ToString(), vertices = v.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
        m.RecalculateNormals();
        return m;
    }
}

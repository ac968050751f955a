// Stand-in for the Unity engine: colliders, rigidbodies, rays and the physics queries src/ makes (against collider bounds).
namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore }

public struct Ray
{
    Vector3 m_direction;
    public Vector3 origin { get; set; }
    public Vector3 direction => m_direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; m_direction = direction.normalized; }
    public Vector3 GetPoint(float distance) => origin + m_direction * distance;
}

/// <summary>Base of colliders: a shape in the object's local space; its world bounds go through the transform.</summary>
public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    internal virtual Bounds LocalBox() => default;
    public Bounds bounds => Physics.WorldBox(transform, LocalBox());
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Bounds LocalBox() => new(center, size);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    internal override Bounds LocalBox() => new(center, Vector3.one * (2f * radius));
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    /// <summary>The axis the capsule runs along: 0 x, 1 y, 2 z.</summary>
    public int direction { get; set; } = 1;

    internal override Bounds LocalBox()
    {
        float d = 2f * radius, h = Mathf.Max(height, d);
        return new(center, direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d));
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    internal override Bounds LocalBox() => sharedMesh != null ? sharedMesh.bounds : default;
}

public class Rigidbody : Component
{
}

public class Joint : Component
{
}

public static class Physics
{
    /// <summary>Whether a sphere touches the world bounds of any enabled collider on an active object in layerMask.</summary>
    public static bool CheckSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        foreach (Collider c in Object.FindObjectsOfType<Collider>())
        {
            if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
            if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
            if ((c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }

    /// <summary>The world box around a local box carried through the transform (all eight corners).</summary>
    internal static Bounds WorldBox(Transform t, Bounds local)
    {
        Vector3 c = local.center, e = local.extents;
        Bounds b = new(t.TransformPoint(c), Vector3.zero);
        for (int i = 0; i < 8; i++)
            b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
        return b;
    }
}

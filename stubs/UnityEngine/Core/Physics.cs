// Stand-in for UnityEngine's physics queries: rays and box overlaps against the BoxColliders of live, active objects; no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
    public virtual Bounds bounds => new(transform.position, Vector3.zero);

    internal bool Live => this && enabled && gameObject.activeInHierarchy;

    // The collider as a box in world space: centre, axes (unit) and half sizes along them.
    internal virtual bool WorldBox(out Vector3 center, out Quaternion rotation, out Vector3 half)
    {
        center = transform.position;
        rotation = transform.rotation;
        half = Vector3.zero;
        return false;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override bool WorldBox(out Vector3 c, out Quaternion rotation, out Vector3 half)
    {
        c = transform.TransformPoint(center);
        rotation = transform.rotation;
        Vector3 s = Vector3.Scale(transform.lossyScale, size);
        half = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) * 0.5f;
        return true;
    }

    // The world-aligned box around the rotated box.
    public override Bounds bounds
    {
        get
        {
            WorldBox(out Vector3 c, out Quaternion r, out Vector3 h);
            Vector3 ax = r * new Vector3(h.x, 0f, 0f), ay = r * new Vector3(0f, h.y, 0f), az = r * new Vector3(0f, 0f, h.z);
            var e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, e * 2f);
        }
    }
}

public class Rigidbody : Component
{
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    /// <summary>
    /// This always gives the collider's transform, while Unity gives the attached Rigidbody's
    /// transform when there is one.
    /// </summary>
    public Transform transform => collider ? collider.transform : null;
}

public enum QueryTriggerInteraction
{
    UseGlobal,
    Ignore,
    Collide,
}

public struct LayerMask
{
    static readonly List<string> names = new() { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
    int m_Mask;

    public int value
    {
        get => m_Mask;
        set => m_Mask = value;
    }

    public static implicit operator int(LayerMask m) => m.m_Mask;
    public static implicit operator LayerMask(int i) => new() { m_Mask = i };

    // Unity's built-in layers keep their numbers; any other name gets the next free layer from 8 on, the first time it is named.
    public static int NameToLayer(string layerName)
    {
        if (string.IsNullOrEmpty(layerName))
        {
            return -1;
        }
        lock (names)
        {
            int i = names.IndexOf(layerName);
            // Unity returns -1 for any name that is not set up as a layer in the project, instead
            // of adding it as this stub does.
            if (i < 0 && names.Count < 32)
            {
                names.Add(layerName);
                i = names.Count - 1;
            }
            return i;
        }
    }

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames)
        {
            int l = NameToLayer(n);
            if (l >= 0) mask |= 1 << l;
        }
        return mask;
    }
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~4;
    public const int AllLayers = -1;

    static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
    {
        foreach (Collider c in Object.LiveOf<Collider>(false))
        {
            // UseGlobal always acts as Collide here, while Unity follows
            // Physics.queriesHitTriggers, which is true by default.
            if (c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
            {
                yield return c;
            }
        }
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        Vector3 d = direction.normalized;
        if (d == Vector3.zero)
        {
            return false;
        }
        bool found = false;
        foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
        {
            if (c.WorldBox(out Vector3 center, out Quaternion rot, out Vector3 half) && RayBox(origin, d, center, rot, half, out float t, out Vector3 n)
                && t <= maxDistance && (!found || t < hitInfo.distance))
            {
                found = true;
                hitInfo = new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c };
            }
        }
        return found;
    }

    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    // Slab test in the box's own frame; a ray starting inside reports no hit, as PhysX does.
    static bool RayBox(Vector3 o, Vector3 d, Vector3 center, Quaternion rot, Vector3 half, out float t, out Vector3 normal)
    {
        Quaternion inv = Quaternion.Inverse(rot);
        Vector3 lo = inv * (o - center), ld = inv * d;
        float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
        int axis = -1;
        float sign = 0f;
        t = 0f;
        normal = Vector3.zero;
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(ld[i]) < 1e-9f)
            {
                if (lo[i] < -half[i] || lo[i] > half[i]) return false;
                continue;
            }
            float t1 = (-half[i] - lo[i]) / ld[i], t2 = (half[i] - lo[i]) / ld[i];
            float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
            if (near > tmin)
            {
                tmin = near;
                axis = i;
                sign = ld[i] > 0f ? -1f : 1f;
            }
            tmax = Math.Min(tmax, far);
            if (tmin > tmax) return false;
        }
        if (tmin < 0f || axis < 0)
        {
            return false;
        }
        t = tmin;
        Vector3 ln = Vector3.zero;
        ln[axis] = sign;
        normal = rot * ln;
        return true;
    }

    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default,
        int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f)
        {
            orientation = Quaternion.identity;
        }
        int n = 0;
        foreach (Collider c in Candidates(mask, queryTriggerInteraction))
        {
            if (n >= results.Length)
            {
                break;
            }
            if (c.WorldBox(out Vector3 bc, out Quaternion br, out Vector3 bh) && BoxesOverlap(center, orientation, halfExtents, bc, br, bh))
            {
                results[n++] = c;
            }
        }
        return n;
    }

    // Separating-axis test for two oriented boxes (15 axes); touching counts as overlapping.
    static bool BoxesOverlap(Vector3 ca, Quaternion ra, Vector3 ha, Vector3 cb, Quaternion rb, Vector3 hb)
    {
        Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
        Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
        Vector3 d = cb - ca;
        var axes = new List<Vector3>(15);
        axes.AddRange(a);
        axes.AddRange(b);
        foreach (Vector3 x in a)
        {
            foreach (Vector3 y in b)
            {
                Vector3 c = Vector3.Cross(x, y);
                if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized);
            }
        }
        foreach (Vector3 axis in axes)
        {
            float pa = 0f, pb = 0f;
            for (int i = 0; i < 3; i++)
            {
                pa += ha[i] * Math.Abs(Vector3.Dot(a[i], axis));
                pb += hb[i] * Math.Abs(Vector3.Dot(b[i], axis));
            }
            if (Math.Abs(Vector3.Dot(d, axis)) > pa + pb + 1e-5f)
            {
                return false;
            }
        }
        return true;
    }
}

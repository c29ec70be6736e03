// Stand-in for UnityEngine's Transform and RectTransform: real parent/child tree with local and world pose maths, no renderer.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform m_Parent;
    internal List<Transform> children = new();
    Vector3 m_LocalPosition;
    Quaternion m_LocalRotation = Quaternion.identity;
    Vector3 m_LocalScale = Vector3.one;

    internal Transform()
    {
    }

    public Vector3 localPosition
    {
        get => m_LocalPosition;
        set => m_LocalPosition = value;
    }

    public Quaternion localRotation
    {
        get => m_LocalRotation;
        set => m_LocalRotation = Quaternion.Normalize(value);
    }

    public Vector3 localScale
    {
        get => m_LocalScale;
        set => m_LocalScale = value;
    }

    public Vector3 localEulerAngles
    {
        get => m_LocalRotation.eulerAngles;
        set => m_LocalRotation = Quaternion.Euler(value);
    }

    public Vector3 position
    {
        get => m_Parent ? m_Parent.TransformPoint(m_LocalPosition) : m_LocalPosition;
        set => m_LocalPosition = m_Parent ? m_Parent.InverseTransformPoint(value) : value;
    }

    public Quaternion rotation
    {
        get => m_Parent ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
        set => localRotation = m_Parent ? Quaternion.Inverse(m_Parent.rotation) * value : value;
    }

    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value);
    }

    // Like Unity's, exact only while no rotated parent is scaled unevenly.
    public Vector3 lossyScale => m_Parent ? Vector3.Scale(m_Parent.lossyScale, m_LocalScale) : m_LocalScale;

    public Vector3 forward
    {
        get => rotation * Vector3.forward;
        set => rotation = Quaternion.LookRotation(value);
    }

    public Vector3 right
    {
        get => rotation * Vector3.right;
        set => rotation = Quaternion.FromToRotation(Vector3.right, value);
    }

    public Vector3 up
    {
        get => rotation * Vector3.up;
        set => rotation = Quaternion.FromToRotation(Vector3.up, value);
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            return m_Parent ? m_Parent.localToWorldMatrix * m : m;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 inParent = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
        return m_Parent ? m_Parent.TransformPoint(inParent) : inParent;
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 inParent = m_Parent ? m_Parent.InverseTransformPoint(p) : p;
        return Unscale(Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition));
    }

    public Vector3 TransformVector(Vector3 v)
    {
        Vector3 inParent = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
        return m_Parent ? m_Parent.TransformVector(inParent) : inParent;
    }

    Vector3 Unscale(Vector3 v) => new(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
    static float Div(float a, float b) => b == 0f ? 0f : a / b;

    public void SetPositionAndRotation(Vector3 p, Quaternion r)
    {
        rotation = r;
        position = p;
    }

    public void SetLocalPositionAndRotation(Vector3 p, Quaternion r)
    {
        m_LocalPosition = p;
        localRotation = r;
    }

    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
    {
        Quaternion q = Quaternion.Euler(eulers);
        if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
        else rotation = q * rotation;
    }

    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

    public void LookAt(Vector3 worldPosition, Vector3 worldUp)
    {
        Vector3 d = worldPosition - position;
        if (d != Vector3.zero)
        {
            rotation = Quaternion.LookRotation(d, worldUp);
        }
    }

    public Transform parent
    {
        get => m_Parent ? m_Parent : null;
        set => SetParent(value, true);
    }

    public void SetSiblingIndex(int index)
    {
        // A root transform keeps its place in this stub, where Unity would move it within the
        // scene's order of root objects.
        if (m_Parent)
        {
            List<Transform> list = m_Parent.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
    }

    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public void SetParent(Transform p) => SetParent(p, true);

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent == m_Parent || (parent && parent.IsChildOf(this)))
        {
            return;
        }
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        bool wasActive = gameObject.activeInHierarchy;
        if (m_Parent)
        {
            m_Parent.children.Remove(this);
        }
        m_Parent = parent ? parent : null;
        m_Parent?.children.Add(this);
        if (worldPositionStays)
        {
            rotation = rot;
            position = pos;
            Vector3 parentScale = m_Parent ? m_Parent.lossyScale : Vector3.one;
            m_LocalScale = new Vector3(Div(scale.x, parentScale.x), Div(scale.y, parentScale.y), Div(scale.z, parentScale.z));
        }
        if (wasActive != gameObject.activeInHierarchy)
        {
            gameObject.Propagate(!wasActive);
        }
    }

    // A child by name, or a path of names split by '/'.
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (string part in n.Split('/'))
        {
            t = t.children.FirstOrDefault(c => c.name == part);
            if (t == null)
            {
                return null;
            }
        }
        return t;
    }

    public bool IsChildOf(Transform p)
    {
        for (Transform t = this; t; t = t.m_Parent)
        {
            if (t == p)
            {
                return true;
            }
        }
        return false;
    }

    // Walks a copy, so children may be destroyed or moved while it runs.
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
}

public sealed class RectTransform : Transform
{
    Vector2 m_AnchorMin = new(0.5f, 0.5f), m_AnchorMax = new(0.5f, 0.5f), m_Pivot = new(0.5f, 0.5f), m_SizeDelta = new(100f, 100f);

    Rect ParentRect => parent is RectTransform p ? p.rect : default;

    // The point in the parent's space that anchoredPosition is measured from.
    Vector2 AnchorReference
    {
        get
        {
            Rect pr = ParentRect;
            Vector2 a = new(Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return pr.min + Vector2.Scale(pr.size, a);
        }
    }

    public Vector2 anchoredPosition
    {
        get => (Vector2)localPosition - AnchorReference;
        set
        {
            Vector2 p = AnchorReference + value;
            localPosition = new Vector3(p.x, p.y, localPosition.z);
        }
    }

    public Vector2 anchorMin
    {
        get => m_AnchorMin;
        set => Keep(() => m_AnchorMin = value);
    }

    public Vector2 anchorMax
    {
        get => m_AnchorMax;
        set => Keep(() => m_AnchorMax = value);
    }

    public Vector2 pivot
    {
        get => m_Pivot;
        set => Keep(() => m_Pivot = value);
    }

    public Vector2 sizeDelta
    {
        get => m_SizeDelta;
        set => m_SizeDelta = value;
    }

    // Anchor and pivot changes keep anchoredPosition, as in Unity.
    void Keep(System.Action change)
    {
        Vector2 a = anchoredPosition;
        change();
        anchoredPosition = a;
    }

    public Rect rect
    {
        get
        {
            Rect pr = ParentRect;
            float w = pr.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
            float h = pr.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
            return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
        }
    }

    // Bottom left, top left, top right, bottom right, in world space.
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        GetLocalCorners(fourCornersArray);
        for (int i = 0; i < 4; i++)
        {
            fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public void GetLocalCorners(Vector3[] fourCornersArray)
    {
        // A null or short array is skipped silently here; Unity also leaves it unwritten but logs
        // an error.
        if (fourCornersArray == null || fourCornersArray.Length < 4)
        {
            return;
        }
        Rect r = rect;
        fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
        fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
        fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
        fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
    }
}

public static class RectTransformUtility
{
    // No camera means a screen-space overlay canvas, whose world space is screen pixels.
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam ? cam.WorldToScreenPoint(worldPoint) : worldPoint;
}

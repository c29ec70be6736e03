// Stand-in for UnityEngine.Object: instance ids, a registry of live objects, and Unity's rule that a destroyed object equals null.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public partial class Object
{
    static readonly object gate = new();
    static readonly SortedDictionary<int, Object> live = new();
    static int lastId;

    int m_InstanceID;
    bool m_Destroyed;
    string m_Name = "";

    public Object()
    {
        Register(this);
    }

    static void Register(Object o)
    {
        lock (gate)
        {
            o.m_InstanceID = ++lastId;
            o.m_Destroyed = false;
            live[o.m_InstanceID] = o;
        }
    }

    // Components answer with their GameObject's name, as in Unity.
    public string name
    {
        get => Name;
        set => Name = value;
    }

    internal virtual string Name
    {
        get => m_Name;
        set => m_Name = value ?? "";
    }

    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => m_InstanceID;

    internal bool IsDestroyed => m_Destroyed;

    static bool IsNull(Object o) => o is null || o.m_Destroyed;

    public static implicit operator bool(Object o) => !IsNull(o);

    public static bool operator ==(Object a, Object b)
    {
        bool an = IsNull(a), bn = IsNull(b);
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other)
    {
        if (other is not null && other is not Object)
        {
            return false;
        }
        return this == (Object)other;
    }

    public override int GetHashCode() => m_InstanceID;
    public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

    // Host/test side: every live object, in creation order.
    internal static List<Object> Snapshot()
    {
        lock (gate)
        {
            return live.Values.ToList();
        }
    }

    internal static IEnumerable<T> LiveOf<T>(bool includeInactive)
    {
        foreach (Object o in Snapshot())
        {
            if (o is T t && (includeInactive || IsActiveInScene(o)))
            {
                yield return t;
            }
        }
    }

    static bool IsActiveInScene(Object o) => o switch
    {
        GameObject g => g.activeInHierarchy,
        Component c => c.gameObject && c.gameObject.activeInHierarchy,
        _ => true,
    };

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => LiveOf<T>(false).ToArray();

    // Destruction is immediate here (Unity waits for the end of the frame); code written for Unity copes with both.
    public static void Destroy(Object obj) => DestroyNow(obj);
    public static void DestroyImmediate(Object obj) => DestroyNow(obj);

    static void DestroyNow(Object obj)
    {
        if (IsNull(obj))
        {
            return;
        }
        switch (obj)
        {
            case GameObject g:
                g.DestroyTree();
                break;
            case Transform:
                // Unity refuses to take the Transform off a GameObject.
                break;
            case Component c:
                c.gameObject?.RemoveComponent(c);
                break;
            default:
                obj.MarkDestroyed();
                break;
        }
    }

    internal void MarkDestroyed()
    {
        lock (gate)
        {
            m_Destroyed = true;
            live.Remove(m_InstanceID);
        }
    }

    // A shallow copy with a fresh id, registered as live.
    internal Object CloneRaw()
    {
        var o = (Object)MemberwiseClone();
        Register(o);
        return o;
    }
}

public class ScriptableObject : Object
{
}

public class UnityException : Exception
{
    public UnityException(string message) : base(message)
    {
    }
}

[Flags]
public enum HideFlags
{
    None = 0,
    HideInHierarchy = 1,
    HideInInspector = 2,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    DontSave = 52,
    HideAndDontSave = 61,
}

public enum FindObjectsSortMode
{
    None,
    InstanceID,
}

public static class Resources
{
    // Every live object of the type, active or not, as Unity's does for loaded objects.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOf<T>(true).ToArray();
}

// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour: a real hierarchy with Unity's lifecycle messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>
/// Unity's GameObject also has Find, SendMessage, scene and CreatePrimitive; this stub has none of
/// them.
/// </summary>
public sealed class GameObject : Object
{
    internal List<Component> components = new();
    bool m_Active = true;

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name) : this(name, Type.EmptyTypes)
    {
    }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
        Attach(rect ? new RectTransform() : new Transform());
        foreach (Type t in components)
        {
            if (!typeof(Transform).IsAssignableFrom(t))
            {
                AddComponent(t);
            }
        }
    }

    // An empty shell for Instantiate, which supplies the components itself.
    internal GameObject(GameObject source)
    {
        name = source.name;
        layer = source.layer;
        tag = source.tag;
        hideFlags = source.hideFlags;
        m_Active = source.m_Active;
    }

    public Transform transform { get; internal set; }
    public GameObject gameObject => this;
    /// <summary>
    /// Any int is accepted as a layer and any string as a tag here. Unity keeps layers in 0 to 31
    /// and throws a UnityException when an undefined tag is assigned.
    /// </summary>
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => m_Active;
    public bool activeInHierarchy => m_Active && !IsDestroyed && (transform?.parent is not Transform p || p.gameObject.activeInHierarchy);
    public bool CompareTag(string t) => tag == t;

    internal void Attach(Component c)
    {
        c.m_GameObject = this;
        components.Add(c);
        if (c is Transform t)
        {
            transform = t;
        }
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
        {
            throw new ArgumentException("AddComponent: " + type + " is not a component type");
        }
        if (typeof(Transform).IsAssignableFrom(type))
        {
            return null;
        }
        if (typeof(Canvas).IsAssignableFrom(type) || typeof(UI.Graphic).IsAssignableFrom(type))
        {
            UseRectTransform();
        }
        // Unity also adds the components named by a RequireComponent attribute and refuses a
        // second copy of a DisallowMultipleComponent type; this stub reads neither attribute.
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (activeInHierarchy)
        {
            c.Activate();
        }
        return c;
    }

    // UI components need a RectTransform; Unity swaps the plain Transform for one, keeping pose, parent and children.
    void UseRectTransform()
    {
        Transform old = transform;
        if (old is RectTransform)
        {
            return;
        }
        var rt = new RectTransform { m_GameObject = this, m_Parent = old.m_Parent, children = old.children };
        rt.SetLocalPositionAndRotation(old.localPosition, old.localRotation);
        rt.localScale = old.localScale;
        if (old.m_Parent)
        {
            old.m_Parent.children[old.m_Parent.children.IndexOf(old)] = rt;
        }
        foreach (Transform child in rt.children)
        {
            child.m_Parent = rt;
        }
        components[components.IndexOf(old)] = rt;
        transform = rt;
        old.MarkDestroyed();
    }

    internal void RemoveComponent(Component c)
    {
        if (activeInHierarchy)
        {
            c.Deactivate();
        }
        c.SendDestroy();
        components.Remove(c);
        c.MarkDestroyed();
    }

    internal void DestroyTree()
    {
        if (activeInHierarchy)
        {
            Propagate(false);
        }
        transform.parent?.children.Remove(transform);
        Kill();
    }

    void Kill()
    {
        foreach (Transform child in transform.children.ToArray())
        {
            child.gameObject.Kill();
        }
        foreach (Component c in components.ToArray())
        {
            c.SendDestroy();
        }
        foreach (Component c in components)
        {
            c.MarkDestroyed();
        }
        MarkDestroyed();
    }

    public void SetActive(bool value)
    {
        if (value == m_Active || IsDestroyed)
        {
            return;
        }
        bool before = activeInHierarchy;
        m_Active = value;
        if (before != activeInHierarchy)
        {
            Propagate(!before);
        }
    }

    // Sends Awake/OnEnable or OnDisable down the part of the tree whose activeInHierarchy just changed.
    internal void Propagate(bool nowActive)
    {
        foreach (Component c in components.ToArray())
        {
            if (nowActive) c.Activate();
            else c.Deactivate();
        }
        foreach (Transform child in transform.children.ToArray())
        {
            if (child.gameObject.m_Active)
            {
                child.gameObject.Propagate(nowActive);
            }
        }
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    /// <summary>
    /// A type that is neither a Component nor an interface simply finds nothing here, where Unity's
    /// GetComponent throws ArgumentException.
    /// </summary>
    public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);

    public T[] GetComponents<T>() => components.Where(c => c is T && c).Cast<T>().ToArray();
    public Component[] GetComponents(Type type) => components.Where(c => type.IsInstanceOfType(c) && c).ToArray();

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

    public Component GetComponentInChildren(Type type, bool includeInactive = false)
    {
        if (includeInactive || activeInHierarchy)
        {
            Component c = GetComponent(type);
            if (c != null)
            {
                return c;
            }
        }
        foreach (Transform child in transform.children)
        {
            Component c = child.gameObject.GetComponentInChildren(type, includeInactive);
            if (c != null)
            {
                return c;
            }
        }
        return null;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var found = new List<Component>();
        Collect(typeof(T), includeInactive, found);
        return found.Cast<T>().ToArray();
    }

    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
    {
        var found = new List<Component>();
        Collect(type, includeInactive, found);
        return found.ToArray();
    }

    void Collect(Type type, bool includeInactive, List<Component> found)
    {
        if (includeInactive || activeInHierarchy)
        {
            found.AddRange(GetComponents(type));
        }
        foreach (Transform child in transform.children)
        {
            child.gameObject.Collect(type, includeInactive, found);
        }
    }

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

    public Component GetComponentInParent(Type type, bool includeInactive = false)
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            if (includeInactive || t.gameObject.activeInHierarchy)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null)
                {
                    return c;
                }
            }
        }
        return null;
    }
}

public class Component : Object
{
    internal GameObject m_GameObject;
    internal bool awoken;

    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject?.transform;

    public string tag
    {
        get => m_GameObject?.tag;
        set => m_GameObject.tag = value;
    }

    internal override string Name
    {
        get => m_GameObject?.name ?? "";
        set
        {
            if (m_GameObject is not null) m_GameObject.name = value;
        }
    }

    public bool CompareTag(string t) => m_GameObject?.tag == t;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    public Component GetComponentInParent(Type type, bool includeInactive = false) => gameObject.GetComponentInParent(type, includeInactive);

    // Lifecycle, called when the object becomes active in the scene or stops being so.
    internal virtual void Activate()
    {
        awoken = true;
    }

    internal virtual void Deactivate()
    {
    }

    internal virtual void SendDestroy()
    {
    }

    // After Instantiate: fields that point into the copied tree are moved to the copies.
    internal virtual void Remap(Func<object, object> map)
    {
    }
}

public class Behaviour : Component
{
    bool m_Enabled = true;

    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (value == m_Enabled)
            {
                return;
            }
            m_Enabled = value;
            if (gameObject && gameObject.activeInHierarchy && awoken)
            {
                if (value) OnEnabled();
                else OnDisabled();
            }
        }
    }

    public bool isActiveAndEnabled => m_Enabled && this && gameObject && gameObject.activeInHierarchy;

    internal override void Activate()
    {
        bool first = !awoken;
        awoken = true;
        if (first) OnAwake();
        if (m_Enabled && this) OnEnabled();
    }

    internal override void Deactivate()
    {
        if (m_Enabled && awoken) OnDisabled();
    }

    internal virtual void OnAwake()
    {
    }

    internal virtual void OnEnabled()
    {
    }

    internal virtual void OnDisabled()
    {
    }
}

public class MonoBehaviour : Behaviour
{
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    internal bool started;

    internal override void OnAwake() => Send(this, "Awake");
    internal override void OnEnabled() => Send(this, "OnEnable");
    internal override void OnDisabled() => Send(this, "OnDisable");

    internal override void SendDestroy()
    {
        if (awoken) Send(this, "OnDestroy");
    }

    // Host side: an exception thrown by a message; Unity logs it and goes on. Without a listener it goes to stderr.
    public static event Action<MonoBehaviour, string, Exception> MessageFailed;

    // Calls a Unity message (any access) on one script; false if the script has no such method.
    public static bool Send(MonoBehaviour target, string message)
    {
        MethodInfo m = Find(target.GetType(), message);
        if (m == null)
        {
            return false;
        }
        try
        {
            // Unity runs a Start that returns IEnumerator as a coroutine; here Invoke only creates
            // the iterator, so the body of such a method does not run.
            m.Invoke(target, null);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            Report(target, message, e.InnerException);
        }
        return true;
    }

    static void Report(MonoBehaviour target, string message, Exception e)
    {
        // IMGUI throws ExitGUIException on purpose to end a pass early.
        if (e.GetType().Name == "ExitGUIException")
        {
            return;
        }
        if (MessageFailed != null)
        {
            MessageFailed(target, message, e);
        }
        else
        {
            Console.Error.WriteLine(target.GetType().Name + "." + message + ": " + e);
        }
    }

    // Host side: one frame step for every live, active and enabled script, in creation order
    // (Start first for scripts that have not started yet, as Unity does before their first update).
    public static void Broadcast(string message)
    {
        foreach (MonoBehaviour m in LiveOf<MonoBehaviour>(false).ToList())
        {
            if (!m.isActiveAndEnabled)
            {
                continue;
            }
            if (!m.started)
            {
                m.started = true;
                Send(m, "Start");
            }
            if (message != "Start" && m.isActiveAndEnabled)
            {
                Send(m, message);
            }
        }
    }

    static MethodInfo Find(Type type, string name)
    {
        lock (messages)
        {
            if (!messages.TryGetValue((type, name), out MethodInfo found))
            {
                for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                messages[(type, name)] = found;
            }
            return found;
        }
    }
}

public enum Space
{
    World,
    Self,
}

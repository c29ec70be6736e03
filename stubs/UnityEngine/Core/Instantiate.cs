// Stand-in for UnityEngine.Object.Instantiate: copies a GameObject tree with all its components, as Unity does, then wakes the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public partial class Object
{
    public static Object Instantiate(Object original) => Copy(original, null, false, null);
    public static Object Instantiate(Object original, Transform parent) => Copy(original, parent, false, null);
    public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Copy(original, parent, instantiateInWorldSpace, null);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Copy(original, null, false, new Pose(position, rotation));
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Copy(original, parent, false, new Pose(position, rotation));
    public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent, false, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, null, false, new Pose(position, rotation));
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
        (T)Copy(original, parent, false, new Pose(position, rotation));

    static Object Copy(Object original, Transform parent, bool worldSpace, Pose? pose)
    {
        if (!original)
        {
            throw new ArgumentException("The Object you want to instantiate is null.");
        }
        GameObject source = original as GameObject ?? (original as Component)?.gameObject;
        if (source is null)
        {
            return CopyAsset(original);
        }
        var map = new Dictionary<Object, Object>();
        GameObject copy = CopyTree(source, map);
        copy.name = source.name + "(Clone)";
        foreach (KeyValuePair<Object, Object> pair in map)
        {
            if (pair.Value is Component c and not Transform)
            {
                Remap(c, map);
            }
        }
        Transform from = source.transform, to = copy.transform;
        if (pose is Pose p)
        {
            to.SetParent(parent, false);
            to.SetPositionAndRotation(p.position, p.rotation);
        }
        else if (parent == null || worldSpace)
        {
            to.SetParent(parent, false);
            to.SetPositionAndRotation(from.position, from.rotation);
            if (parent != null)
            {
                Vector3 scale = from.lossyScale, parentScale = parent.lossyScale;
                to.localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
        }
        else
        {
            // Local values stay as they were on the original, under the new parent.
            to.SetParent(parent, false);
        }
        if (copy.activeInHierarchy)
        {
            copy.Propagate(true);
        }
        return map[original];
    }

    static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(source);
        map[source] = copy;
        foreach (Component c in source.components)
        {
            var clone = (Component)c.CloneRaw();
            clone.awoken = false;
            if (clone is MonoBehaviour m)
            {
                m.started = false;
            }
            copy.Attach(clone);
            map[c] = clone;
            if (clone is Transform t)
            {
                t.m_Parent = null;
                t.children = new List<Transform>();
            }
        }
        foreach (Transform child in source.transform.children)
        {
            Transform childCopy = CopyTree(child.gameObject, map).transform;
            childCopy.m_Parent = copy.transform;
            copy.transform.children.Add(childCopy);
        }
        return copy;
    }

    // Fields that point into the copied tree point at the copies; arrays and lists are copied too,
    // so the copy does not share them with the original (Unity's copy is by serialisation).
    static void Remap(Component c, Dictionary<Object, Object> map)
    {
        object Map(object o) => o is Object u && map.TryGetValue(u, out Object copy) ? copy : o;
        for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object v = f.GetValue(c);
                if (v == null)
                {
                    continue;
                }
                if (v is Object)
                {
                    f.SetValue(c, Map(v));
                }
                else if (v is Array a && a.Rank == 1)
                {
                    var b = (Array)a.Clone();
                    for (int i = 0; i < b.Length; i++) b.SetValue(Map(b.GetValue(i)), i);
                    f.SetValue(c, b);
                }
                else if (v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var l = (IList)Activator.CreateInstance(v.GetType(), v);
                    for (int i = 0; i < l.Count; i++) l[i] = Map(l[i]);
                    f.SetValue(c, l);
                }
            }
        }
        c.Remap(Map);
    }

    // A copy of an asset (texture, material, skin, ...): arrays are copied, and plain class
    // members that have a copy constructor are copied through it.
    static Object CopyAsset(Object original)
    {
        // Unity copies an asset by serialisation and never calls a constructor that takes the
        // original, so a type with such a constructor is copied differently here than in Unity.
        ConstructorInfo copyCtor = CopyConstructor(original.GetType());
        if (copyCtor != null)
        {
            var made = (Object)copyCtor.Invoke(new object[] { original });
            made.name = original.name + "(Clone)";
            return made;
        }
        Object copy = original.CloneRaw();
        copy.name = original.name + "(Clone)";
        for (Type t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object v = f.GetValue(copy);
                if (v == null || v is Object || v is string || v is Delegate || f.FieldType.IsValueType)
                {
                    continue;
                }
                if (v is Array a)
                {
                    f.SetValue(copy, a.Clone());
                    continue;
                }
                ConstructorInfo ctor = CopyConstructor(v.GetType());
                if (ctor != null)
                {
                    f.SetValue(copy, ctor.Invoke(new[] { v }));
                }
            }
        }
        return copy;
    }

    static ConstructorInfo CopyConstructor(Type t) =>
        Array.Find(t.GetConstructors(), c => c.GetParameters() is { Length: 1 } ps && ps[0].ParameterType == t);
}

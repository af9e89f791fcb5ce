// Stand-in for the Unity engine's object model: objects, game objects, components and transforms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    static readonly List<Object> live = new();
    static int lastId;
    readonly int id = ++lastId;
    bool destroyed;
    public Object() => live.Add(this);
    public Object(IntPtr pointer) : base(pointer) => live.Add(this);
    public virtual string name { get; set; } = "";
    public int GetInstanceID() => id;
    /// <summary>
    /// Destroys at once, children and components included; Unity's Destroy waits until the end of
    /// the current frame, so the object is still usable until then.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is null || obj.destroyed) return;
        if (obj is GameObject go)
        {
            go.transform.parent = null;
            foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var c in go.components.ToArray()) Destroy(c);
        }
        else if (obj is Component component)
        {
            if (component is Behaviour { enabled: true } b && component.gameObject.activeInHierarchy) b.Invoke("OnDisable", null);
            component.Invoke("OnDestroy", null);
            component.gameObject.components.Remove(component);
        }
        obj.destroyed = true; live.Remove(obj);
    }
    /// <summary>
    /// Destroys every live object; the host calls it to start from an empty scene.
    /// </summary>
    public static void DestroyAll() { foreach (var o in live.ToArray()) Destroy(o); }
    public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();
    static bool Alive(Object o) => o is not null && !o.destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => id;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    bool activeSelf = true;
    public GameObject(string name = "GameObject")
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
    }
    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value)
    {
        if (value == activeSelf) return;
        var behaviours = activeInHierarchy ? GetComponentsInChildren<Behaviour>().Where(b => b.enabled).ToArray() : Array.Empty<Behaviour>();
        activeSelf = value;
        // Only deactivation notifies behaviours; Unity also calls OnEnable when an object becomes
        // active again.
        foreach (var b in behaviours) b.Invoke("OnDisable", null);
    }
    public T AddComponent<T>() where T : Component
    {
        var withPointer = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
        var component = withPointer != null ? (T)withPointer.Invoke(new object[] { NextPointer() }) : Activator.CreateInstance<T>();
        Attach(component);
        return component;
    }
    void Attach(Component component) { component.gameObject = this; components.Add(component); }
    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    public T GetComponentInParent<T>() where T : Component => transform.GetComponentInParent<T>();
    public T[] GetComponentsInChildren<T>() where T : Component => transform.GetComponentsInChildren<T>();
    /// <summary>
    /// Calls the named method, public or not, on every component of this object that has one.
    /// </summary>
    public void SendMessage(string methodName, object value)
    { foreach (var c in components.ToArray()) c.Invoke(methodName, value); }
}

public class Component : Object
{
    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() where T : Component
    {
        for (var t = transform; t != null; t = t.parent)
            if (t.gameObject.activeInHierarchy && t.GetComponent<T>() is { } found) return found;
        return null;
    }
    /// <summary>
    /// Includes inactive children and their components; Unity's version without arguments leaves
    /// out inactive objects.
    /// </summary>
    public T[] GetComponentsInChildren<T>() where T : Component
        => gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>())).ToArray();
    internal void Invoke(string methodName, object value)
    {
        var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // A component without the method is skipped silently; Unity's SendMessage by default logs
        // an error when no component has a receiver.
        if (method == null) return;
        method.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { value });
    }
}

public class Behaviour : Component
{
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }
    /// <summary>
    /// A plain flag here; Unity calls OnEnable or OnDisable when enabled changes on an active
    /// object.
    /// </summary>
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

/// <summary>
/// Positions are world positions with no rotation or scale; a child does not follow its parent.
/// </summary>
public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    Transform parentTransform;
    public Vector3 position { get; set; }
    public Vector3 forward { get; set; } = Vector3.forward;
    public Transform parent
    {
        get => parentTransform;
        set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
    }
    public Vector3 TransformPoint(Vector3 point) => position + point;
    public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    public bool IsChildOf(Transform other)
    {
        for (var t = this; t != null; t = t.parent) if (t == other) return true;
        return false;
    }
}

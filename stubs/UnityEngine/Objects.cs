// Stand-in for Unity's Object, GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject: plain objects with Unity's null, lifetime and component rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;
public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

public class Object
{
    private static int s_NextID;
    [NonSerialized] internal int m_InstanceID = --s_NextID;
    [NonSerialized] internal bool m_Destroyed;
    [NonSerialized] private string m_Name;

    public Object() { if (!(this is GameObject || this is Component)) Registry.AddAsset(this); }

    public string name { get => GetName(); set => SetName(value); }
    internal virtual string GetName() => m_Name ?? "";
    internal virtual void SetName(string value) => m_Name = value;
    public int GetInstanceID() => m_InstanceID;

    // A destroyed object compares equal to null.
    private static bool IsNull(Object o) => o is null || o.m_Destroyed;
    public static bool operator ==(Object x, Object y) => IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y);
    public static bool operator !=(Object x, Object y) => !(x == y);
    public static implicit operator bool(Object exists) => !IsNull(exists);
    public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
    public override int GetHashCode() => m_InstanceID;
    public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().FullName})";

    public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null);
    public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null);
    public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        => Cloner.Instantiate(original, parent, instantiateInWorldSpace, null);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, (position, rotation));
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        => Cloner.Instantiate(original, parent, true, (position, rotation));
    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        => (T)Instantiate((Object)original, parent, worldPositionStays);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        => (T)Instantiate((Object)original, position, rotation, parent);

    // Destroy waits for the end of the frame (or t seconds); DestroyImmediate is immediate.
    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t) { if (CanDestroy(obj)) Lifecycle.ScheduleDestroy(obj, t); }
    public static void DestroyImmediate(Object obj) { if (CanDestroy(obj)) Lifecycle.DestroyNow(obj); }
    private static bool CanDestroy(Object obj)
    {
        if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
        return !IsNull(obj) && !(obj is Transform);
    }
    /// <summary>
    /// The body is empty, so the call does nothing in this stub, unlike Unity, where it keeps the
    /// target alive when a new scene is loaded.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        => Registry.Find(typeof(T), false).Cast<T>().OrderBy(o => sortMode == FindObjectsSortMode.InstanceID ? o.m_InstanceID : 0).ToArray();
}

public sealed class GameObject : Object
{
    [NonSerialized] internal readonly List<Component> m_Components = new();
    [NonSerialized] internal bool m_ActiveSelf = true;
    [NonSerialized] internal int m_Layer;
    [NonSerialized] internal string m_Tag = "Untagged";

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, true) { }
    internal GameObject(string name, bool register)
    {
        this.name = name;
        m_Components.Add(new Transform { m_GameObject = this });
        if (register) Registry.AddGameObject(this);
    }

    public Transform transform => (Transform)m_Components[0];
    /// <summary>
    /// Any integer is stored in this stub, unlike Unity, which logs an error and leaves the layer
    /// unchanged when the value is outside 0 to 31.
    /// </summary>
    public int layer { get => m_Layer; set => m_Layer = value; }
    /// <summary>
    /// Any string is stored as the tag in this stub, unlike Unity, where setting a tag that is not
    /// defined in the tag manager throws.
    /// </summary>
    public string tag { get => m_Tag; set => m_Tag = value; }
    /// <summary>
    /// A tag that is not defined just compares as a plain string here and gives false, unlike
    /// Unity, which reports an error for an undefined tag.
    /// </summary>
    public bool CompareTag(string tag) => m_Tag == tag;
    public bool activeSelf => m_ActiveSelf;
    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
                if (!t.m_GameObject.m_ActiveSelf) return false;
            return !m_Destroyed;
        }
    }
    public void SetActive(bool value)
    {
        if (m_Destroyed || m_ActiveSelf == value) return;
        bool was = activeInHierarchy;
        m_ActiveSelf = value;
        Lifecycle.ActiveChanged(this, was);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        if (componentType == typeof(Transform) || m_Destroyed) return null;
        foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            if (GetComponent(req.m_Type0) is null) AddComponent(req.m_Type0);
        var comp = (Component)Lifecycle.Create(componentType);
        comp.m_GameObject = this;
        m_Components.Add(comp);
        Registry.AddComponent(comp);
        if (activeInHierarchy) Lifecycle.AwakeAndEnable(comp);
        return comp;
    }

    public T GetComponent<T>() => m_Components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => m_Components.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => m_Components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive)
        => Hierarchy.Descendants(this, includeInactive).SelectMany(go => go.m_Components.OfType<T>()).ToArray();
    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive)
        => Hierarchy.Ancestors(this, includeInactive).SelectMany(go => go.m_Components.OfType<T>()).FirstOrDefault();
    public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
    public T[] GetComponentsInParent<T>(bool includeInactive)
        => Hierarchy.Ancestors(this, includeInactive).SelectMany(go => go.m_Components.OfType<T>()).ToArray();
}

public class Component : Object
{
    [NonSerialized] internal GameObject m_GameObject;
    [NonSerialized] internal bool m_Awoken, m_EnabledCalled;

    // As in the engine, a destroyed component's object can no longer be read.
    public GameObject gameObject => m_Destroyed ? throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed.") : m_GameObject;
    public Transform transform => m_GameObject?.transform;
    internal override string GetName() => m_GameObject?.name ?? base.GetName();
    internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; }

    // Lifecycle of the engine's own components; MonoBehaviour turns them into messages.
    internal virtual bool EnabledForLifecycle => true;
    internal virtual void InternalAwake() { }
    internal virtual void InternalEnable() { }
    internal virtual void InternalDisable() { }
    internal virtual void InternalDestroy() { }
    // Per-frame work of engine components, after LateUpdate.
    internal virtual void EngineTick() { }

    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
    public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool m_Enabled = true;
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (m_Destroyed || !m_Awoken || !m_GameObject.activeInHierarchy) return;
            if (value) Lifecycle.Enable(this); else Lifecycle.Disable(this);
        }
    }
    public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject.activeInHierarchy;
    internal override bool EnabledForLifecycle => m_Enabled;
}

public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool m_Started, m_StartPending;
    [NonSerialized] internal readonly List<Coroutine> m_Coroutines = new();

    internal override void InternalAwake() => Messages.Send(this, "Awake");
    internal override void InternalEnable()
    {
        m_StartPending |= !m_Started;
        Messages.Send(this, "OnEnable");
    }
    internal override void InternalDisable() => Messages.Send(this, "OnDisable");
    internal override void InternalDestroy() => Messages.Send(this, "OnDestroy");

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (m_Destroyed || !m_GameObject.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        return Coroutines.Start(this, routine);
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Lifecycle.Create(type);
        Messages.Send(so, "Awake");
        Messages.Send(so, "OnEnable");
        return so;
    }
}

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal IEnumerator m_Routine;
    internal MonoBehaviour m_Owner;
    internal bool m_Done;
    internal float m_WaitUntil;
    internal int m_StepFrame;
    internal Coroutine m_Nested;
}

public sealed class WaitForSeconds : YieldInstruction
{
    internal float m_Seconds;
    public WaitForSeconds(float seconds) { m_Seconds = seconds; }
}

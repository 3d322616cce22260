// Stand-in for Unity's player loop: Time, the frame loop (EngineLoop, stand-in only), MonoBehaviour messages, coroutines, deferred Destroy and Object.Instantiate's copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; } = 0.02f;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static int frameCount { get; private set; }
    public static float timeScale { get; set; } = 1f;

    internal static void Advance(float dt)
    {
        // fixedDeltaTime is overwritten with each frame's scaled delta, so a value set beforehand
        // lasts only until the next frame. In Unity, fixedDeltaTime is a setting that frames never
        // change.
        deltaTime = fixedDeltaTime = dt * timeScale;
        time += deltaTime;
        frameCount++;
    }
}

// Stand-in only (no Unity counterpart): drives the frames of the stand-in engine.
public static class EngineLoop
{
    // Advances Time, runs pending Start, FixedUpdate, Update, coroutines, LateUpdate,
    // the engine components' own work, then the destroys that are due.
    public static void Frame(float deltaTime = 0.02f)
    {
        Time.Advance(deltaTime);
        Input.BeginFrame();
        RunStarts();
        // FixedUpdate runs exactly once per frame here, with the frame's delta. Unity runs it zero
        // or more times per frame, once per fixedDeltaTime of elapsed time.
        if (Time.deltaTime > 0f) Phase("FixedUpdate");
        RunStarts();
        Phase("Update");
        Coroutines.Tick();
        Phase("LateUpdate");
        foreach (var c in Registry.Tickers())
            if (!c.m_Destroyed && c.m_GameObject.activeInHierarchy) c.EngineTick();
        Lifecycle.ProcessPending();
        Input.EndFrame();
    }

    private static void RunStarts()
    {
        for (bool any = true; any;)
        {
            any = false;
            foreach (var mb in Registry.Behaviours())
                if (!mb.m_Destroyed && mb.m_StartPending && mb.m_EnabledCalled && mb.m_GameObject.activeInHierarchy)
                {
                    mb.m_StartPending = false;
                    mb.m_Started = any = true;
                    Messages.Send(mb, "Start");
                }
        }
    }

    private static void Phase(string message)
    {
        foreach (var mb in Registry.Behaviours())
            if (!mb.m_Destroyed && mb.m_Started && mb.m_EnabledCalled && mb.m_GameObject.activeInHierarchy) Messages.Send(mb, message);
    }
}

// Live objects of the stand-in engine.
internal static class Registry
{
    private static readonly List<GameObject> s_GameObjects = new();
    private static readonly List<MonoBehaviour> s_Behaviours = new();
    private static readonly List<Component> s_Tickers = new();
    private static readonly List<WeakReference<Object>> s_Assets = new();

    internal static void AddGameObject(GameObject go) => s_GameObjects.Add(go);
    internal static void RemoveGameObject(GameObject go) => s_GameObjects.Remove(go);
    internal static void AddAsset(Object o) => s_Assets.Add(new WeakReference<Object>(o));

    // Behaviours are kept sorted by [DefaultExecutionOrder].
    internal static void AddComponent(Component c)
    {
        if (c is MonoBehaviour mb)
        {
            int order = Order(mb);
            int i = s_Behaviours.Count;
            while (i > 0 && Order(s_Behaviours[i - 1]) > order) i--;
            s_Behaviours.Insert(i, mb);
        }
        else if (c.GetType().GetMethod("EngineTick", BindingFlags.Instance | BindingFlags.NonPublic).DeclaringType != typeof(Component)) s_Tickers.Add(c);
    }
    private static int Order(MonoBehaviour mb) => mb.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
    internal static void RemoveComponent(Component c)
    {
        if (c is MonoBehaviour mb) s_Behaviours.Remove(mb);
        else s_Tickers.Remove(c);
    }

    internal static MonoBehaviour[] Behaviours() => s_Behaviours.ToArray();
    internal static Component[] Tickers() => s_Tickers.ToArray();
    internal static GameObject[] LiveGameObjects() => s_GameObjects.ToArray();

    // Scene objects of a type (only active ones unless includeInactive) and live assets of other types.
    internal static List<Object> Find(Type type, bool includeInactive)
    {
        var result = new List<Object>();
        foreach (var go in s_GameObjects)
            if (includeInactive || go.activeInHierarchy)
                result.AddRange(go.m_Components.Prepend<Object>(go).Where(type.IsInstanceOfType));
        if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            foreach (var w in s_Assets.ToArray())
                if (w.TryGetTarget(out var o) && !o.m_Destroyed && type.IsInstanceOfType(o)) result.Add(o);
        return result;
    }
}

internal static class Hierarchy
{
    // The object and its children, depth first; without includeInactive only the active ones.
    internal static List<GameObject> Descendants(GameObject root, bool includeInactive)
    {
        var list = new List<GameObject>();
        if (includeInactive ? !root.m_Destroyed : root.activeInHierarchy) Walk(root, includeInactive, list);
        return list;
    }
    private static void Walk(GameObject go, bool includeInactive, List<GameObject> list)
    {
        list.Add(go);
        foreach (var child in go.transform.m_Children)
            if (includeInactive || child.m_GameObject.m_ActiveSelf) Walk(child.m_GameObject, includeInactive, list);
    }
    internal static IEnumerable<GameObject> Ancestors(GameObject go, bool includeInactive)
    {
        for (Transform t = go.transform; t != null; t = t.m_Parent)
            if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
    }
}

internal static class Lifecycle
{
    private static readonly List<(Object obj, float time)> s_Pending = new();

    internal static object Create(Type type)
    {
        try { return Activator.CreateInstance(type, true); }
        catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    internal static void AwakeAndEnable(Component c)
    {
        if (!c.m_Awoken)
        {
            c.m_Awoken = true;
            c.InternalAwake();
        }
        if (!c.m_Destroyed && c.m_GameObject.activeInHierarchy && c.EnabledForLifecycle) Enable(c);
    }
    internal static void Enable(Component c)
    {
        if (c.m_EnabledCalled) return;
        c.m_EnabledCalled = true;
        c.InternalEnable();
    }
    internal static void Disable(Component c)
    {
        if (!c.m_EnabledCalled) return;
        c.m_EnabledCalled = false;
        c.InternalDisable();
        if (c is MonoBehaviour mb && !mb.m_GameObject.activeInHierarchy) Coroutines.StopAll(mb);
    }

    // Sends Awake/OnEnable or OnDisable to the part of the hierarchy whose active state changed.
    internal static void ActiveChanged(GameObject root, bool wasActive)
    {
        bool now = root.activeInHierarchy;
        if (now == wasActive) return;
        foreach (var go in Hierarchy.Descendants(root, true).Where(g => g == root || g.m_ActiveSelf).ToList())
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed || !ReferenceEquals(c.m_GameObject, go)) continue;
                if (!now) Disable(c);
                else if (go.activeInHierarchy) AwakeAndEnable(c);
            }
    }

    internal static void ScheduleDestroy(Object obj, float t) => s_Pending.Add((obj, Time.time + t));
    internal static void ProcessPending()
    {
        var due = s_Pending.Where(p => p.time <= Time.time + 1e-6f).Select(p => p.obj).ToList();
        s_Pending.RemoveAll(p => p.time <= Time.time + 1e-6f);
        foreach (var o in due) DestroyNow(o);
    }

    internal static void DestroyNow(Object obj)
    {
        if (obj.m_Destroyed) return;
        if (obj is GameObject go)
        {
            DestroyTree(go, go.activeInHierarchy);
            go.transform.AttachInternal(null);
        }
        else if (obj is Component c)
        {
            if (c.m_GameObject.activeInHierarchy) Disable(c);
            if (c.m_Awoken) c.InternalDestroy();
            Finish(c);
            c.m_GameObject.m_Components.Remove(c);
        }
        else
        {
            if (obj is ScriptableObject) Messages.Send(obj, "OnDestroy");
            obj.m_Destroyed = true;
        }
    }
    private static void DestroyTree(GameObject go, bool active)
    {
        var comps = go.m_Components.ToArray();
        if (active) foreach (var c in comps) Disable(c);
        foreach (var c in comps) if (c.m_Awoken) c.InternalDestroy();
        foreach (var child in go.transform.m_Children.ToArray()) DestroyTree(child.m_GameObject, active && child.m_GameObject.m_ActiveSelf);
        foreach (var c in comps) Finish(c);
        go.m_Destroyed = true;
        Registry.RemoveGameObject(go);
    }
    private static void Finish(Component c)
    {
        if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
        c.m_Destroyed = true;
        Registry.RemoveComponent(c);
    }
}

// Messages are found by name on the runtime type (private or public, inherited) and invoked
// through MethodInfo.Invoke, so Harmony patches on them apply.
internal static class Messages
{
    private static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new();

    internal static bool Send(Object target, string name)
    {
        var key = (target.GetType(), name);
        if (!s_Cache.TryGetValue(key, out var m))
        {
            for (Type t = key.Item1; m == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            s_Cache[key] = m;
        }
        if (m == null) return false;
        try
        {
            if (m.Invoke(target, null) is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
        }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        return true;
    }
}

// Coroutines resume after Update: on the next frame after yield null, when a WaitForSeconds
// has elapsed, or when a nested coroutine or IEnumerator has finished.
internal static class Coroutines
{
    private static readonly List<Coroutine> s_All = new();

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        var co = new Coroutine { m_Routine = routine, m_Owner = owner };
        owner.m_Coroutines.Add(co);
        s_All.Add(co);
        Step(co);
        return co;
    }
    private static void Step(Coroutine co)
    {
        co.m_StepFrame = Time.frameCount;
        co.m_Nested = null;
        try
        {
            if (!co.m_Routine.MoveNext()) { Finish(co); return; }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            Finish(co);
            return;
        }
        switch (co.m_Routine.Current)
        {
            case WaitForSeconds w: co.m_WaitUntil = Time.time + w.m_Seconds; break;
            case Coroutine nested: co.m_Nested = nested; break;
            case IEnumerator inner: co.m_Nested = Start(co.m_Owner, inner); break;
            // Any other yielded value, null included, resumes on the next frame after Update. In
            // Unity, instructions such as WaitForEndOfFrame and WaitForFixedUpdate resume at their
            // own points in the frame.
            default: co.m_WaitUntil = 0f; break;
        }
    }
    internal static void Tick()
    {
        foreach (var co in s_All.ToArray())
        {
            if (co.m_Done) continue;
            if (co.m_Owner.m_Destroyed || !co.m_Owner.m_GameObject.activeInHierarchy) Finish(co);
            else if (co.m_Nested != null ? co.m_Nested.m_Done : co.m_StepFrame < Time.frameCount && Time.time >= co.m_WaitUntil - 1e-6f) Step(co);
        }
        s_All.RemoveAll(c => c.m_Done);
    }
    internal static void StopAll(MonoBehaviour mb) { foreach (var co in mb.m_Coroutines.ToArray()) Finish(co); }
    private static void Finish(Coroutine co)
    {
        co.m_Done = true;
        co.m_Owner.m_Coroutines.Remove(co);
    }
}

// Object.Instantiate copies the hierarchy and its components with their serialized fields:
// public or [SerializeField] fields of script classes (all fields of engine classes), deep-copying
// [Serializable] class objects, arrays and lists; references to objects inside the copied
// hierarchy point at the copies. The copy is named "<name>(Clone)".
internal static class Cloner
{
    private static readonly Assembly s_Engine = typeof(Object).Assembly;
    private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new();

    internal static Object Instantiate(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
    {
        if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original.m_Destroyed) throw new MissingReferenceException($"The object of type '{original.GetType().Name}' has been destroyed but you are still trying to access it.");
        GameObject src = original as GameObject ?? (original as Component)?.m_GameObject;
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        if (src is null)
        {
            var copy = (Object)Lifecycle.Create(original.GetType());
            map[original] = copy;
            CopyFields(original, copy, map, 0);
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject) { Messages.Send(copy, "Awake"); Messages.Send(copy, "OnEnable"); }
            return copy;
        }

        var created = new List<GameObject>();
        GameObject root = CopyTree(src, map, created);
        root.name = src.name + "(Clone)";
        foreach (var pair in map.ToArray())
            if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map, 0);

        Transform to = root.transform;
        to.AttachInternal(parent);
        if (pose is { } p) to.SetPositionAndRotation(p.pos, p.rot);
        else if (parent is null || worldStays) to.KeepWorld(src.transform.position, src.transform.rotation, parent is null ? src.transform.localScale : src.transform.lossyScale);

        foreach (var go in created)
        {
            Registry.AddGameObject(go);
            foreach (var c in go.m_Components.Skip(1)) Registry.AddComponent(c);
        }
        Lifecycle.ActiveChanged(root, false);
        return (Object)map[original];
    }

    private static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<GameObject> created)
    {
        var go = new GameObject(src.name, false) { m_ActiveSelf = src.m_ActiveSelf, m_Layer = src.m_Layer, m_Tag = src.m_Tag };
        created.Add(go);
        map[src] = go;
        Transform st = src.transform, dt = go.transform;
        map[st] = dt;
        (dt.m_LocalPosition, dt.m_LocalRotation, dt.m_LocalScale) = (st.m_LocalPosition, st.m_LocalRotation, st.m_LocalScale);
        foreach (var sc in src.m_Components.Skip(1))
        {
            var c = (Component)Lifecycle.Create(sc.GetType());
            c.m_GameObject = go;
            go.m_Components.Add(c);
            map[sc] = c;
        }
        foreach (var child in st.m_Children)
            CopyTree(child.m_GameObject, map, created).transform.AttachInternal(dt);
        return go;
    }

    private static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
    {
        for (Type t = src.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            foreach (var f in CopiedFields(t)) f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
    }

#pragma warning disable SYSLIB0050
    private static FieldInfo[] CopiedFields(Type t)
    {
        if (!s_Fields.TryGetValue(t, out var fields))
            s_Fields[t] = fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => !f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0
                            && (t.Assembly == s_Engine || (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType)))
                .ToArray();
        return fields;
    }
    // Unity's rule for fields of script classes.
    private static bool Serializable(Type t)
    {
        if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var e = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
            return !e.IsArray && !e.IsGenericType && Serializable(e);
        }
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.Assembly == s_Engine
               || !t.IsAbstract && (t.Attributes & TypeAttributes.Serializable) != 0 && !(t.Namespace ?? "").StartsWith("System");
    }
#pragma warning restore SYSLIB0050

    private static object CopyValue(object v, Dictionary<object, object> map, int depth)
    {
        if (v is Object uo) return map.TryGetValue(uo, out var mapped) ? mapped : uo;
        // A null field stays null on the copy, whereas Unity's serializer gives a script's null
        // [Serializable] class field a new default instance.
        if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || depth > 12 || v is Delegate) return v;
        Type t = v.GetType();
        if (t.IsValueType)
        {
            CopyFields(v, v, map, depth + 1);
            return v;
        }
        if (v is Array a)
        {
            var r = Array.CreateInstance(t.GetElementType(), a.Length);
            for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
            return r;
        }
        if (v is IList list && t.IsGenericType)
        {
            var r = (IList)Activator.CreateInstance(t);
            foreach (var e in list) r.Add(CopyValue(e, map, depth + 1));
            return r;
        }
        if (v is IDictionary dict && t.IsGenericType)
        {
            var r = (IDictionary)Activator.CreateInstance(t);
            foreach (DictionaryEntry e in dict) r[e.Key] = CopyValue(e.Value, map, depth + 1);
            return r;
        }
        if (!Serializable(t)) return v;
        var inst = Lifecycle.Create(t);
        CopyFields(v, inst, map, depth + 1);
        return inst;
    }
}

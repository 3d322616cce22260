// Stand-in for Unity's Transform: the parent/child hierarchy with local and world position, rotation, scale and matrices.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public enum Space { Self = 1 }

public class Transform : Component, IEnumerable
{
    [NonSerialized] internal Vector3 m_LocalPosition;
    [NonSerialized] internal Quaternion m_LocalRotation = Quaternion.identity;
    [NonSerialized] internal Vector3 m_LocalScale = Vector3.one;
    [NonSerialized] internal Transform m_Parent;
    [NonSerialized] internal readonly List<Transform> m_Children = new();

    internal Transform() { }

    public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = Quaternion.Normalize(value); }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

    public Vector3 position
    {
        get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
        set => m_LocalPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation
    {
        get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
        set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    /// <summary>
    /// Multiplies scales axis by axis. Under a rotated parent with non-uniform scale this can
    /// differ from Unity, which derives lossyScale from the full world matrix.
    /// </summary>
    public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }
    public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
    public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
    {
        Quaternion q = Quaternion.Euler(eulers);
        if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
        else rotation = q * rotation;
    }
    public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        => rotation = Quaternion.AngleAxis(angle, relativeTo == Space.Self ? TransformDirection(axis) : axis) * rotation;

    public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp)
    {
        Vector3 dir = worldPosition - position;
        if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
    }

    public Transform parent { get => m_Parent; set => SetParent(value, true); }
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent == this || (parent != null && parent.IsChildOf(this)))
        {
            Debug.LogError($"Cannot set the parent of the GameObject '{name}' to itself or one of its children.");
            return;
        }
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        bool wasActive = m_GameObject.activeInHierarchy;
        AttachInternal(parent);
        if (worldPositionStays) KeepWorld(pos, rot, scale);
        Lifecycle.ActiveChanged(m_GameObject, wasActive);
    }
    internal void KeepWorld(Vector3 pos, Quaternion rot, Vector3 scale)
    {
        position = pos;
        rotation = rot;
        Vector3 ps = m_Parent == null ? Vector3.one : m_Parent.lossyScale;
        m_LocalScale = new Vector3(ps.x != 0f ? scale.x / ps.x : scale.x, ps.y != 0f ? scale.y / ps.y : scale.y, ps.z != 0f ? scale.z / ps.z : scale.z);
    }
    // Re-links the hierarchy without keeping world values or sending messages.
    internal void AttachInternal(Transform parent)
    {
        m_Parent?.m_Children.Remove(this);
        m_Parent = parent;
        m_Parent?.m_Children.Add(this);
    }

    public Transform root => m_Parent == null ? this : m_Parent.root;
    public int childCount => m_Children.Count;
    public Transform GetChild(int index) => index >= 0 && index < m_Children.Count ? m_Children[index] : throw new UnityException("Transform child out of bounds");
    // Finds a child by name or by a path of names separated by '/'.
    public Transform Find(string n)
    {
        Transform current = this;
        foreach (var part in n.Split('/', StringSplitOptions.RemoveEmptyEntries))
            if ((current = current.m_Children.Find(c => c.name == part)) == null) return null;
        return current;
    }
    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t != null; t = t.m_Parent)
            if (ReferenceEquals(t, parent)) return true;
        return false;
    }
    /// <summary>
    /// A root transform always gives 0 here, while Unity gives its place among the scene's root
    /// objects.
    /// </summary>
    public int GetSiblingIndex() => m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);
    public void SetSiblingIndex(int index)
    {
        // Root transforms are left as they are here; Unity reorders them among the scene's root
        // objects.
        if (m_Parent == null) return;
        m_Parent.m_Children.Remove(this);
        m_Parent.m_Children.Insert(Mathf.Clamp(index, 0, m_Parent.m_Children.Count), this);
    }
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
}

public class UnityException : Exception
{
    public UnityException(string message) : base(message) { }
}

public class MissingReferenceException : Exception
{
    public MissingReferenceException(string message) : base(message) { }
}

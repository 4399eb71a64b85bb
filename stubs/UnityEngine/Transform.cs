// Stand-in for the Unity engine's Transform and RectTransform (see README.md): hierarchy and TRS maths.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform m_parent;
    internal readonly List<Transform> m_children = new();
    internal Vector3 m_localPosition = Vector3.zero;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;

    protected internal Transform() { }

    // ---- hierarchy ----

    public Transform parent
    {
        // Only a getter here; Unity's parent property also has a setter, which reparents the way
        // SetParent does with worldPositionStays true.
        get => m_parent;
    }

    public Transform root
    {
        get
        {
            Transform t = this;
            while (t.m_parent != null) t = t.m_parent;
            return t;
        }
    }

    public int childCount => m_children.Count;

    public Transform GetChild(int index)
    {
        if (index < 0 || index >= m_children.Count) throw new UnityException("Transform child out of bounds");
        return m_children[index];
    }

    public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

    /// <summary>
    /// Only this two-argument form exists here; Unity also offers SetParent(Transform), which keeps
    /// the world pose as if worldPositionStays were true.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (m_destroyed || parent == m_parent) return;
        if (parent != null && parent.IsChildOf(this))
        {
            Debug.LogError("Can't set the parent of '" + name + "': it would make a cycle.");
            return;
        }
        GameObject go = gameObject;
        bool wasLive = go.IsLiveActive;
        SetParentNoWake(parent, worldPositionStays);
        if (parent != null && parent.gameObject.IsPrefabAsset && !go.IsPrefabAsset) go.SetPrefabRecursive(true);
        bool nowLive = go.IsLiveActive;
        if (!wasLive && nowLive) go.ActivateHierarchyIfLive();
        else if (wasLive && !nowLive) GameObject.DeactivateHierarchy(go);
    }

    // Reparents without sending any message.
    internal void SetParentNoWake(Transform parent, bool worldPositionStays)
    {
        Vector3 p = position, s = lossyScale;
        Quaternion r = rotation;
        AttachTo(parent);
        if (worldPositionStays)
        {
            SetPositionAndRotation(p, r);
            Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
            m_localScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
        }
    }

    internal void AttachTo(Transform parent)
    {
        m_parent?.m_children.Remove(this);
        m_parent = parent;
        parent?.m_children.Add(this);
    }

    internal void SetLocalPose(Vector3 localPos, Quaternion localRot, Vector3 localScl)
    {
        m_localPosition = localPos;
        m_localRotation = localRot;
        m_localScale = localScl;
    }

    public Transform Find(string n)
    {
        if (n == null) throw new System.ArgumentNullException(nameof(n));
        Transform t = this;
        foreach (string part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (Transform c in t.m_children)
                if (!c.m_destroyed && c.gameObject.name == part) { next = c; break; }
            if (next == null) return null;
            t = next;
        }
        return t;
    }

    public bool IsChildOf(Transform parent)
    {
        if (parent is null) return false;
        for (Transform t = this; t != null; t = t.m_parent)
            if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    // ---- local values ----

    public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
    public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Quaternion.Normalize(value); }
    public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

    // ---- world values ----

    public Vector3 position
    {
        get => m_parent != null ? m_parent.TransformPoint(m_localPosition) : m_localPosition;
        set => m_localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
    }

    public Quaternion rotation
    {
        get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
        set => m_localRotation = Quaternion.Normalize(m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value);
    }

    /// <summary>
    /// Read-only here, as are forward, right and up below; in Unity each of these can also be set
    /// to turn the transform.
    /// </summary>
    public Vector3 eulerAngles { get => rotation.eulerAngles; }

    public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;

    public Vector3 forward
    {
        get => rotation * Vector3.forward;
    }

    public Vector3 right
    {
        get => rotation * Vector3.right;
    }

    public Vector3 up
    {
        get => rotation * Vector3.up;
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
            return m_parent != null ? m_parent.localToWorldMatrix * local : local;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    // ---- conversions (TRS composed level by level) ----

    public Vector3 TransformPoint(Vector3 position)
    {
        Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
        return m_parent != null ? m_parent.TransformPoint(p) : p;
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        Vector3 p = m_parent != null ? m_parent.InverseTransformPoint(position) : position;
        return InvScale(Quaternion.Inverse(m_localRotation) * (p - m_localPosition), m_localScale);
    }

    /// <summary>
    /// Unity's Transform also has TransformVector, Rotate, Translate and localEulerAngles, none of
    /// which this stub provides.
    /// </summary>
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public Vector3 InverseTransformVector(Vector3 vector)
    {
        Vector3 v = m_parent != null ? m_parent.InverseTransformVector(vector) : vector;
        return InvScale(Quaternion.Inverse(m_localRotation) * v, m_localScale);
    }

    // ---- movement ----

    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

    public void LookAt(Vector3 worldPosition, Vector3 worldUp)
    {
        Vector3 dir = worldPosition - position;
        if (dir.sqrMagnitude < 1e-12f) return;
        rotation = Quaternion.LookRotation(dir, worldUp);
    }

    private static float Div(float a, float b) => b == 0f ? a : a / b;
    private static Vector3 InvScale(Vector3 v, Vector3 s) => new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
}

/// <summary>
/// Beyond TakeOver, nothing is added to Transform here; Unity's RectTransform carries anchors,
/// pivot, sizeDelta and rect for UI layout.
/// </summary>
public sealed class RectTransform : Transform
{
    // Replaces a plain Transform on the same GameObject (AddComponent<RectTransform>).
    internal void TakeOver(Transform old)
    {
        m_localPosition = old.m_localPosition;
        m_localRotation = old.m_localRotation;
        m_localScale = old.m_localScale;
        if (old.m_parent != null)
        {
            int i = old.m_parent.m_children.IndexOf(old);
            old.m_parent.m_children[i] = this;
            m_parent = old.m_parent;
        }
        foreach (Transform c in old.m_children) { c.m_parent = this; m_children.Add(c); }
        old.m_children.Clear();
        old.m_parent = null;
        old.m_destroyed = true;
    }
}

public class UnityException : System.Exception
{
    public UnityException(string message) : base(message) { }
}

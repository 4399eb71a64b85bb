// Stand-in for the Unity engine's Transform and RectTransform (see README.md): hierarchy and TRS maths.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public enum Space { World = 0, Self = 1 }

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
        get => m_parent;
        set => SetParent(value, true);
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

    public void SetParent(Transform p) => SetParent(p, true);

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

    public void DetachChildren()
    {
        foreach (Transform c in m_children.ToArray()) c.SetParent(null, true);
    }

    public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;

    public void SetSiblingIndex(int index)
    {
        if (m_parent == null) return;
        List<Transform> list = m_parent.m_children;
        list.Remove(this);
        list.Insert(Mathf.Clamp(index, 0, list.Count), this);
    }

    public void SetAsFirstSibling() => SetSiblingIndex(0);
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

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
    public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }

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

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

    public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;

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

    public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
    {
        m_localPosition = localPosition;
        this.localRotation = localRotation;
    }

    // ---- conversions (TRS composed level by level) ----

    public Vector3 TransformPoint(Vector3 position)
    {
        Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, position);
        return m_parent != null ? m_parent.TransformPoint(p) : p;
    }

    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        Vector3 p = m_parent != null ? m_parent.InverseTransformPoint(position) : position;
        return InvScale(Quaternion.Inverse(m_localRotation) * (p - m_localPosition), m_localScale);
    }

    public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));

    public Vector3 TransformVector(Vector3 vector)
    {
        Vector3 v = m_localRotation * Vector3.Scale(m_localScale, vector);
        return m_parent != null ? m_parent.TransformVector(v) : v;
    }

    public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));

    public Vector3 InverseTransformVector(Vector3 vector)
    {
        Vector3 v = m_parent != null ? m_parent.InverseTransformVector(vector) : vector;
        return InvScale(Quaternion.Inverse(m_localRotation) * v, m_localScale);
    }

    public Vector3 InverseTransformVector(float x, float y, float z) => InverseTransformVector(new Vector3(x, y, z));

    // ---- movement ----

    public void LookAt(Transform target) => LookAt(target, Vector3.up);
    public void LookAt(Transform target, Vector3 worldUp) { if (target != null) LookAt(target.position, worldUp); }
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

    public void LookAt(Vector3 worldPosition, Vector3 worldUp)
    {
        Vector3 dir = worldPosition - position;
        if (dir.sqrMagnitude < 1e-12f) return;
        rotation = Quaternion.LookRotation(dir, worldUp);
    }

    public void Translate(Vector3 translation) => Translate(translation, Space.Self);

    public void Translate(Vector3 translation, Space relativeTo)
    {
        position += relativeTo == Space.World ? translation : TransformDirection(translation);
    }

    public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
    public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);

    public void Rotate(Vector3 eulers, Space relativeTo)
    {
        Quaternion q = Quaternion.Euler(eulers);
        if (relativeTo == Space.Self) localRotation = m_localRotation * q;
        else rotation = q * rotation;
    }

    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
    {
        if (relativeTo == Space.Self) rotation = rotation * Quaternion.AngleAxis(angle, axis);
        else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
    }

    public void RotateAround(Vector3 point, Vector3 axis, float angle)
    {
        Quaternion q = Quaternion.AngleAxis(angle, axis);
        position = point + q * (position - point);
        rotation = q * rotation;
    }

    private static float Div(float a, float b) => b == 0f ? a : a / b;
    private static Vector3 InvScale(Vector3 v, Vector3 s) => new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
    public Vector2 pivot = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta = new Vector2(100f, 100f);

    public Vector2 anchoredPosition
    {
        get => new Vector2(m_localPosition.x, m_localPosition.y);
        set => m_localPosition = new Vector3(value.x, value.y, m_localPosition.z);
    }

    public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

    public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size)
    {
        if (axis == Axis.Horizontal) sizeDelta = new Vector2(size, sizeDelta.y);
        else sizeDelta = new Vector2(sizeDelta.x, size);
    }

    public enum Axis { Horizontal = 0, Vertical = 1 }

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
    public UnityException() { }
    public UnityException(string message) : base(message) { }
}

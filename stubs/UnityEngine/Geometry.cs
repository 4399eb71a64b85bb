// Stand-in for the Unity engine's Bounds, Rect and Ray (see README.md): plain geometry with real maths.
using System;
using System.Globalization;

namespace UnityEngine;

[Serializable]
public struct Bounds : IEquatable<Bounds>, IFormattable
{
    private Vector3 m_Center;
    private Vector3 m_Extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        m_Center = center;
        m_Extents = size * 0.5f;
    }

    /// <summary>
    /// center, size, extents, min and max can only be read here, unlike Unity's Bounds, where each
    /// can be set; a changed box needs the constructor or SetMinMax.
    /// </summary>
    public Vector3 center
    {
        get => m_Center;
    }

    public Vector3 size
    {
        get => m_Extents * 2f;
    }

    public Vector3 extents
    {
        get => m_Extents;
    }

    public Vector3 min
    {
        get => m_Center - m_Extents;
    }

    public Vector3 max
    {
        get => m_Center + m_Extents;
    }

    public void SetMinMax(Vector3 min, Vector3 max)
    {
        m_Extents = (max - min) * 0.5f;
        m_Center = min + m_Extents;
    }

    public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

    public void Encapsulate(Bounds bounds)
    {
        Encapsulate(bounds.m_Center - bounds.m_Extents);
        Encapsulate(bounds.m_Center + bounds.m_Extents);
    }

    public bool Contains(Vector3 point)
    {
        Vector3 lo = min, hi = max;
        return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
    }

    // Slab test. Gives the distance along dir (a unit vector) to where the ray enters the box (0 when
    // it starts inside) and the normal of the face it enters by.
    internal bool RayTest(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
    {
        Vector3 lo = min, hi = max;
        float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
        int enterAxis = -1;
        float enterSign = 0f;
        for (int i = 0; i < 3; i++)
        {
            float o = origin[i], d = dir[i];
            if (MathF.Abs(d) < 1e-12f)
            {
                if (o < lo[i] || o > hi[i])
                {
                    distance = 0f;
                    normal = Vector3.zero;
                    return false;
                }
                continue;
            }
            float t1 = (lo[i] - o) / d, t2 = (hi[i] - o) / d;
            float near = MathF.Min(t1, t2), far = MathF.Max(t1, t2);
            if (near > tEnter)
            {
                tEnter = near;
                enterAxis = i;
                enterSign = d > 0f ? -1f : 1f;
            }
            if (far < tExit) tExit = far;
            if (tEnter > tExit)
            {
                distance = 0f;
                normal = Vector3.zero;
                return false;
            }
        }
        if (tExit < 0f)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }
        normal = Vector3.zero;
        if (tEnter < 0f || enterAxis < 0)
        {
            // Starts inside the box: hit right where it starts, facing back along the ray.
            distance = 0f;
            normal = -dir;
            return true;
        }
        distance = tEnter;
        normal[enterAxis] = enterSign;
        return true;
    }

    public static bool operator ==(Bounds a, Bounds b) => a.center == b.center && a.extents == b.extents;
    public static bool operator !=(Bounds a, Bounds b) => !(a == b);

    public bool Equals(Bounds other) => m_Center.Equals(other.m_Center) && m_Extents.Equals(other.m_Extents);
    public override bool Equals(object other) => other is Bounds b && Equals(b);
    public override int GetHashCode() => m_Center.GetHashCode() ^ (m_Extents.GetHashCode() << 2);
    public override string ToString() => ToString(null, null);
    public string ToString(string format) => ToString(format, null);

    public string ToString(string format, IFormatProvider formatProvider) =>
        $"Center: {m_Center.ToString(format, formatProvider)}, Extents: {m_Extents.ToString(format, formatProvider)}";
}

[Serializable]
public struct Rect : IEquatable<Rect>, IFormattable
{
    private float m_XMin;
    private float m_YMin;
    private float m_Width;
    private float m_Height;

    public Rect(float x, float y, float width, float height)
    {
        m_XMin = x;
        m_YMin = y;
        m_Width = width;
        m_Height = height;
    }

    /// <summary>
    /// x, y, width and height can only be read here, unlike Unity's Rect, where they can be set, so
    /// a changed rect needs a new Rect.
    /// </summary>
    public float x
    {
        get => m_XMin;
    }

    public float y
    {
        get => m_YMin;
    }

    public float width
    {
        get => m_Width;
    }

    public float height
    {
        get => m_Height;
    }

    public static bool operator ==(Rect a, Rect b) => a.Equals(b);
    public static bool operator !=(Rect a, Rect b) => !a.Equals(b);

    public bool Equals(Rect other) =>
        m_XMin.Equals(other.m_XMin) && m_YMin.Equals(other.m_YMin) && m_Width.Equals(other.m_Width) && m_Height.Equals(other.m_Height);

    public override bool Equals(object other) => other is Rect r && Equals(r);
    public override int GetHashCode() => HashCode.Combine(m_XMin, m_YMin, m_Width, m_Height);
    public override string ToString() => ToString(null, null);
    public string ToString(string format) => ToString(format, null);

    public string ToString(string format, IFormatProvider formatProvider)
    {
        if (string.IsNullOrEmpty(format)) format = "F2";
        formatProvider ??= CultureInfo.InvariantCulture.NumberFormat;
        return $"(x:{x.ToString(format, formatProvider)}, y:{y.ToString(format, formatProvider)}, width:{width.ToString(format, formatProvider)}, height:{height.ToString(format, formatProvider)})";
    }
}

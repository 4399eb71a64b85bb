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

    public Vector3 center
    {
        get => m_Center;
        set => m_Center = value;
    }

    public Vector3 size
    {
        get => m_Extents * 2f;
        set => m_Extents = value * 0.5f;
    }

    public Vector3 extents
    {
        get => m_Extents;
        set => m_Extents = value;
    }

    public Vector3 min
    {
        get => m_Center - m_Extents;
        set => SetMinMax(value, max);
    }

    public Vector3 max
    {
        get => m_Center + m_Extents;
        set => SetMinMax(min, value);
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

    public void Expand(float amount) => m_Extents += new Vector3(amount, amount, amount) * 0.5f;
    public void Expand(Vector3 amount) => m_Extents += amount * 0.5f;

    public bool Contains(Vector3 point)
    {
        Vector3 lo = min, hi = max;
        return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
    }

    public bool Intersects(Bounds bounds)
    {
        Vector3 a0 = min, a1 = max, b0 = bounds.min, b1 = bounds.max;
        return a0.x <= b1.x && a1.x >= b0.x && a0.y <= b1.y && a1.y >= b0.y && a0.z <= b1.z && a1.z >= b0.z;
    }

    public Vector3 ClosestPoint(Vector3 point)
    {
        Vector3 lo = min, hi = max;
        return new Vector3(Mathf.Clamp(point.x, lo.x, hi.x), Mathf.Clamp(point.y, lo.y, hi.y), Mathf.Clamp(point.z, lo.z, hi.z));
    }

    public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;

    public bool IntersectRay(Ray ray) => IntersectRay(ray, out _);

    public bool IntersectRay(Ray ray, out float distance)
    {
        bool hit = RayTest(ray.origin, ray.direction, out distance, out _);
        if (!hit) distance = 0f;
        return hit;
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

    public Rect(Vector2 position, Vector2 size)
        : this(position.x, position.y, size.x, size.y)
    {
    }

    public static Rect zero => new Rect(0f, 0f, 0f, 0f);

    public float x
    {
        get => m_XMin;
        set => m_XMin = value;
    }

    public float y
    {
        get => m_YMin;
        set => m_YMin = value;
    }

    public float width
    {
        get => m_Width;
        set => m_Width = value;
    }

    public float height
    {
        get => m_Height;
        set => m_Height = value;
    }

    public Vector2 position
    {
        get => new Vector2(m_XMin, m_YMin);
        set
        {
            m_XMin = value.x;
            m_YMin = value.y;
        }
    }

    public Vector2 size
    {
        get => new Vector2(m_Width, m_Height);
        set
        {
            m_Width = value.x;
            m_Height = value.y;
        }
    }

    public Vector2 center => new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f);

    public float xMin
    {
        get => MathF.Min(m_XMin, m_XMin + m_Width);
        set
        {
            float old = xMax;
            m_XMin = value;
            m_Width = old - m_XMin;
        }
    }

    public float yMin
    {
        get => MathF.Min(m_YMin, m_YMin + m_Height);
        set
        {
            float old = yMax;
            m_YMin = value;
            m_Height = old - m_YMin;
        }
    }

    public float xMax
    {
        get => MathF.Max(m_XMin, m_XMin + m_Width);
        set => m_Width = value - m_XMin;
    }

    public float yMax
    {
        get => MathF.Max(m_YMin, m_YMin + m_Height);
        set => m_Height = value - m_YMin;
    }

    public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    public bool Contains(Vector3 point) => Contains(new Vector2(point.x, point.y));

    public bool Overlaps(Rect other) =>
        other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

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

[Serializable]
public struct Ray
{
    private Vector3 m_Origin;
    private Vector3 m_Direction;

    public Ray(Vector3 origin, Vector3 direction)
    {
        m_Origin = origin;
        m_Direction = direction.normalized;
    }

    public Vector3 origin
    {
        get => m_Origin;
        set => m_Origin = value;
    }

    public Vector3 direction
    {
        get => m_Direction;
        set => m_Direction = value.normalized;
    }

    public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;

    public override string ToString() => $"Origin: {m_Origin}, Dir: {m_Direction}";
}

// Stand-in for the Unity engine's math types (UnityEngine.CoreModule), as the IL2CPP interop
// assemblies show them: real vector, quaternion and matrix arithmetic, with Unity's conventions
// (left-handed, Euler angles applied Z, then X, then Y).
using System.Globalization;

namespace UnityEngine;

public struct Vector3 : IFormattable, IEquatable<Vector3>
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 forward => new(0, 0, 1);
    public static Vector3 right => new(1, 0, 0);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
    public override bool Equals(object o) => o is Vector3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z);

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
    {
        float n = Dot(normal, normal);
        return n < float.Epsilon ? v : v - normal * (Dot(v, normal) / n);
    }
    public static float Angle(Vector3 from, Vector3 to)
    {
        float d = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        if (d < 1e-15f) return 0;
        return MathF.Acos(Math.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
    }

    public override string ToString() => ToString("F2", CultureInfo.InvariantCulture);
    public string ToString(string format) => ToString(format, CultureInfo.InvariantCulture);
    public string ToString(string format, IFormatProvider provider)
    {
        provider ??= CultureInfo.InvariantCulture;
        format = string.IsNullOrEmpty(format) ? "F2" : format;
        return $"({x.ToString(format, provider)}, {y.ToString(format, provider)}, {z.ToString(format, provider)})";
    }
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        // v' = v + 2w(u x v) + 2u x (u x v), with u the vector part.
        var u = new Vector3(q.x, q.y, q.z);
        var t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }

    public static Quaternion Inverse(Quaternion q)
    {
        float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return n > 0 ? new(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
    }

    public static Quaternion AngleAxis(float degrees, Vector3 axis)
    {
        var a = axis.normalized;
        float h = degrees * Mathf.Deg2Rad / 2, s = MathF.Sin(h);
        return new(a.x * s, a.y * s, a.z * s, MathF.Cos(h));
    }

    /// <summary>Unity's order: about Z first, then X, then Y (world axes).</summary>
    public static Quaternion Euler(float x, float y, float z)
        => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

    public Vector3 eulerAngles
    {
        get
        {
            // Read back from the rotated axes: R = Ry * Rx * Rz.
            var f = this * Vector3.forward;
            var u = this * Vector3.up;
            var r = this * Vector3.right;
            float sx = Math.Clamp(-f.y, -1f, 1f);
            float ex = MathF.Asin(sx), ey, ez;
            if (MathF.Abs(sx) < 0.9999f)
            {
                ey = MathF.Atan2(f.x, f.z);
                ez = MathF.Atan2(r.y, u.y);
            }
            else
            {
                // Gimbal lock: the roll folds into the yaw.
                ey = MathF.Atan2(-r.z, r.x);
                ez = 0;
            }
            return new Vector3(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
        }
    }

    private static float Wrap(float a)
    {
        a %= 360f;
        if (a < 0) a += 360f;
        // Adding +0 turns -0 into 0, as the engine shows it.
        return (a >= 359.9999f ? 0 : a) + 0f;
    }

    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        var f = forward.normalized;
        // A zero forward gives the identity here with no message, where Unity also logs that the
        // look rotation viewing vector is zero.
        if (f.sqrMagnitude < 1e-10f) return identity;
        var r = Vector3.Cross(up, f);
        if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Vector3.forward == f ? Vector3.up : Vector3.forward, f);
        r = r.normalized;
        var u = Vector3.Cross(f, r);
        return FromAxes(r, u, f);
    }

    /// <summary>The rotation whose columns are the given right, up and forward axes.</summary>
    internal static Quaternion FromAxes(Vector3 r, Vector3 u, Vector3 f)
    {
        float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
        float trace = m00 + m11 + m22;
        Quaternion q;
        if (trace > 0)
        {
            float s = MathF.Sqrt(trace + 1f) * 2;
            q = new((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
        }
        else if (m00 > m11 && m00 > m22)
        {
            float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2;
            q = new(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
        }
        else if (m11 > m22)
        {
            float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2;
            q = new((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
        }
        else
        {
            float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2;
            q = new((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
        }
        return q.Normalized();
    }

    internal Quaternion Normalized()
    {
        float n = MathF.Sqrt(x * x + y * y + z * z + w * w);
        return n > 0 ? new(x / n, y / n, z / n, w / n) : identity;
    }
}

public struct Matrix4x4
{
    // Row-major: m[row, column].
    private float[,] _m;
    private float[,] M => _m ??= new float[4, 4];

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
        var r = q * Vector3.right * s.x;
        var u = q * Vector3.up * s.y;
        var f = q * Vector3.forward * s.z;
        var m = new Matrix4x4 { _m = new float[4, 4] };
        m._m[0, 0] = r.x; m._m[1, 0] = r.y; m._m[2, 0] = r.z;
        m._m[0, 1] = u.x; m._m[1, 1] = u.y; m._m[2, 1] = u.z;
        m._m[0, 2] = f.x; m._m[1, 2] = f.y; m._m[2, 2] = f.z;
        m._m[0, 3] = pos.x; m._m[1, 3] = pos.y; m._m[2, 3] = pos.z; m._m[3, 3] = 1;
        return m;
    }

    public Vector4 GetColumn(int c) => new(M[0, c], M[1, c], M[2, c], M[3, c]);

    public Quaternion rotation => Quaternion.FromAxes(((Vector3)GetColumn(0)).normalized,
        ((Vector3)GetColumn(1)).normalized, ((Vector3)GetColumn(2)).normalized);

    public Matrix4x4 inverse
    {
        get
        {
            // Gauss-Jordan elimination with partial pivoting.
            var a = (float[,])M.Clone();
            var inv = new float[4, 4];
            for (int i = 0; i < 4; i++) inv[i, i] = 1;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (MathF.Abs(a[r, c]) > MathF.Abs(a[p, c])) p = r;
                if (MathF.Abs(a[p, c]) < 1e-12f) return new Matrix4x4 { _m = new float[4, 4] };
                for (int k = 0; k < 4; k++)
                {
                    (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
                    (inv[c, k], inv[p, k]) = (inv[p, k], inv[c, k]);
                }
                float d = a[c, c];
                for (int k = 0; k < 4; k++) { a[c, k] /= d; inv[c, k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    float f = a[r, c];
                    for (int k = 0; k < 4; k++) { a[r, k] -= f * a[c, k]; inv[r, k] -= f * inv[c, k]; }
                }
            }
            return new Matrix4x4 { _m = inv };
        }
    }
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;
    public static float Abs(float f) => MathF.Abs(f);
    public static int Max(int a, int b) => Math.Max(a, b);
    /// <summary>
    /// If the first argument is NaN, MathF.Max gives NaN. Unity's Mathf.Max returns a &gt; b ? a :
    /// b, so it gives the second argument in that case: Max(NaN, 1) is NaN here and 1 in Unity.
    /// </summary>
    public static float Max(float a, float b) => MathF.Max(a, b);
    /// <summary>Rounds half to even, as the engine does.</summary>
    public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public struct Ray
{
    public Vector3 origin, direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
}

/*
 * Small vector types with exact component-wise equality, plus a conversion pair between Euler
 * angles in degrees and quaternions. Vector4 serves both as a pose and as a quaternion, and
 * Distance treats all four of its components alike.
 */
using System;

namespace CS.Math3D
{
    /// <summary>
    /// 三维向量
    /// </summary>
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float magnitude
        {
            get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        /// <summary>
        /// Floats are compared exactly, so values reached by different arithmetic, such as 0.1f +
        /// 0.2f and 0.3f, can compare unequal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3 && this == (Vector3)obj;
        }

        public override int GetHashCode()
        {
            // XOR ignores component order, so (1, 2, 3) and (3, 2, 1) get the same hash.
            return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        }
    }

    /// <summary>
    /// 四维向量(四元数)
    /// </summary>
    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>
        /// Four-dimensional Euclidean distance that counts W too; (0, 0, 0, 0) to (3, 4, 0, 0) is
        /// 5.
        /// </summary>
        public static float Distance(Vector4 a, Vector4 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z, dw = a.W - b.W;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz + dw * dw);
        }

        public static bool operator ==(Vector4 a, Vector4 b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
        }

        public static bool operator !=(Vector4 a, Vector4 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector4 && this == (Vector4)obj;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode() ^ W.GetHashCode();
        }
    }

    /// <summary>
    /// Unlike Vector3, it has no operators or equality overrides.
    /// </summary>
    public struct MyVector3
    {
        public float X;
        public float Y;
        public float Z;

        public MyVector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public static class CMath
    {
        /// <summary>
        /// Multiplying by Deg turns radians into degrees; dividing by it turns degrees into
        /// radians.
        /// </summary>
        const double Deg = 180.0 / Math.PI;

        /// <summary>
        /// 欧拉角(度)转四元数: 先绕Z, 再绕X, 最后绕Y(航向)
        /// </summary>
        public static Vector4 EulerToQuaternion(Vector3 euler)
        {
            // Works with half angles in radians. For example, (0, 90, 0) gives hy = π/4 and the
            // quaternion (0, 0.7071, 0, 0.7071).
            double hx = euler.X / Deg / 2, hy = euler.Y / Deg / 2, hz = euler.Z / Deg / 2;
            double cx = Math.Cos(hx), sx = Math.Sin(hx);
            double cy = Math.Cos(hy), sy = Math.Sin(hy);
            double cz = Math.Cos(hz), sz = Math.Sin(hz);
            return new Vector4(
                (float)(cy * sx * cz + sy * cx * sz),
                (float)(sy * cx * cz - cy * sx * sz),
                (float)(cy * cx * sz - sy * sx * cz),
                (float)(cy * cx * cz + sy * sx * sz));
        }

        /// <summary>
        /// 四元数转欧拉角(度), EulerToQuaternion的逆运算
        /// </summary>
        public static Vector3 QuaternionToEuler(Vector4 q)
        {
            double x = q.X, y = q.Y, z = q.Z, w = q.W;
            // Uses rotation-matrix elements, so it assumes a unit quaternion such as
            // EulerToQuaternion returns. Clamping keeps rounding from pushing the Asin argument
            // past ±1, where it would return NaN. Trace: (0, 0.7071, 0, 0.7071) gives m12 = 0, m02
            // = 1, m22 = 0, m10 = 0 and m11 = 1, so the result is (0, 90, 0).
            double m12 = 2 * (y * z - w * x);
            double m02 = 2 * (x * z + w * y);
            double m22 = 1 - 2 * (x * x + y * y);
            double m10 = 2 * (x * y + w * z);
            double m11 = 1 - 2 * (x * x + z * z);
            double ex = Math.Asin(Math.Max(-1.0, Math.Min(1.0, -m12)));
            return new Vector3((float)(ex * Deg), (float)(Math.Atan2(m02, m22) * Deg), (float)(Math.Atan2(m10, m11) * Deg));
        }
    }
}

// Stand-in for Unity's value types (part of the Unity stand-in, not the engine): UnityEngine.Matrix4x4.
// Column-vector convention as in Unity: m{row}{col}, translation in m03, m13, m23; fields stored column by column.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix4x4
    {
        public float m00;
        public float m10;
        public float m20;
        public float m30;
        public float m01;
        public float m11;
        public float m21;
        public float m31;
        public float m02;
        public float m12;
        public float m22;
        public float m32;
        public float m03;
        public float m13;
        public float m23;
        public float m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        public static Matrix4x4 identity => new Matrix4x4(
            new Vector4(1f, 0f, 0f, 0f), new Vector4(0f, 1f, 0f, 0f), new Vector4(0f, 0f, 1f, 0f), new Vector4(0f, 0f, 0f, 1f));

        // Element row + 4 * column, as in Unity (fields stored column by column).
        public float this[int index]
        {
            get
            {
                CheckIndex(index);
                return Unsafe.Add(ref m00, index);
            }
            set
            {
                CheckIndex(index);
                Unsafe.Add(ref m00, index) = value;
            }
        }

        static void CheckIndex(int index)
        {
            if ((uint)index >= 16u)
            {
                throw new IndexOutOfRangeException("Invalid matrix index!");
            }
        }

        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        public Vector4 GetColumn(int index)
        {
            return new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);
        }

        public Vector3 MultiplyPoint(Vector3 point)
        {
            float x = m00 * point.x + m01 * point.y + m02 * point.z + m03;
            float y = m10 * point.x + m11 * point.y + m12 * point.z + m13;
            float z = m20 * point.x + m21 * point.y + m22 * point.z + m23;
            float w = 1f / (m30 * point.x + m31 * point.y + m32 * point.z + m33);
            return new Vector3(x * w, y * w, z * w);
        }

        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }

        public Vector3 MultiplyVector(Vector3 vector)
        {
            return new Vector3(
                m00 * vector.x + m01 * vector.y + m02 * vector.z,
                m10 * vector.x + m11 * vector.y + m12 * vector.z,
                m20 * vector.x + m21 * vector.y + m22 * vector.z);
        }

        public static Matrix4x4 Translate(Vector3 vector)
        {
            Matrix4x4 m = identity;
            m.m03 = vector.x;
            m.m13 = vector.y;
            m.m23 = vector.z;
            return m;
        }

        public static Matrix4x4 Scale(Vector3 vector)
        {
            Matrix4x4 m = identity;
            m.m00 = vector.x;
            m.m11 = vector.y;
            m.m22 = vector.z;
            return m;
        }

        public static Matrix4x4 Rotate(Quaternion q)
        {
            return TRS(Vector3.zero, q, Vector3.one);
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
            float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new Matrix4x4(
                new Vector4((1f - (yy + zz)) * s.x, (xy + wz) * s.x, (xz - wy) * s.x, 0f),
                new Vector4((xy - wz) * s.y, (1f - (xx + zz)) * s.y, (yz + wx) * s.y, 0f),
                new Vector4((xz + wy) * s.z, (yz - wx) * s.z, (1f - (xx + yy)) * s.z, 0f),
                new Vector4(pos.x, pos.y, pos.z, 1f));
        }

        // General 4x4 inverse by cofactors; a singular matrix gives the zero matrix, as in Unity.
        // The lengths of the first three columns
        public Vector3 lossyScale => new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);

        public Matrix4x4 inverse
        {
            get
            {
                float a0 = m00 * m11 - m01 * m10, a1 = m00 * m12 - m02 * m10, a2 = m00 * m13 - m03 * m10;
                float a3 = m01 * m12 - m02 * m11, a4 = m01 * m13 - m03 * m11, a5 = m02 * m13 - m03 * m12;
                float b0 = m20 * m31 - m21 * m30, b1 = m20 * m32 - m22 * m30, b2 = m20 * m33 - m23 * m30;
                float b3 = m21 * m32 - m22 * m31, b4 = m21 * m33 - m23 * m31, b5 = m22 * m33 - m23 * m32;
                float det = a0 * b5 - a1 * b4 + a2 * b3 + a3 * b2 - a4 * b1 + a5 * b0;
                if (det == 0f || float.IsNaN(det) || float.IsInfinity(det))
                {
                    return default;
                }
                float inv = 1f / det;
                Matrix4x4 r;
                r.m00 = (m11 * b5 - m12 * b4 + m13 * b3) * inv;
                r.m01 = (-m01 * b5 + m02 * b4 - m03 * b3) * inv;
                r.m02 = (m31 * a5 - m32 * a4 + m33 * a3) * inv;
                r.m03 = (-m21 * a5 + m22 * a4 - m23 * a3) * inv;
                r.m10 = (-m10 * b5 + m12 * b2 - m13 * b1) * inv;
                r.m11 = (m00 * b5 - m02 * b2 + m03 * b1) * inv;
                r.m12 = (-m30 * a5 + m32 * a2 - m33 * a1) * inv;
                r.m13 = (m20 * a5 - m22 * a2 + m23 * a1) * inv;
                r.m20 = (m10 * b4 - m11 * b2 + m13 * b0) * inv;
                r.m21 = (-m00 * b4 + m01 * b2 - m03 * b0) * inv;
                r.m22 = (m30 * a4 - m31 * a2 + m33 * a0) * inv;
                r.m23 = (-m20 * a4 + m21 * a2 - m23 * a0) * inv;
                r.m30 = (-m10 * b3 + m11 * b1 - m12 * b0) * inv;
                r.m31 = (m00 * b3 - m01 * b1 + m02 * b0) * inv;
                r.m32 = (-m30 * a3 + m31 * a1 - m32 * a0) * inv;
                r.m33 = (m20 * a3 - m21 * a1 + m22 * a0) * inv;
                return r;
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            Matrix4x4 r = default;
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    r[row, col] = lhs[row, 0] * rhs[0, col] + lhs[row, 1] * rhs[1, col] + lhs[row, 2] * rhs[2, col] + lhs[row, 3] * rhs[3, col];
                }
            }
            return r;
        }

        public static Vector4 operator *(Matrix4x4 lhs, Vector4 vector)
        {
            return new Vector4(
                lhs.m00 * vector.x + lhs.m01 * vector.y + lhs.m02 * vector.z + lhs.m03 * vector.w,
                lhs.m10 * vector.x + lhs.m11 * vector.y + lhs.m12 * vector.z + lhs.m13 * vector.w,
                lhs.m20 * vector.x + lhs.m21 * vector.y + lhs.m22 * vector.z + lhs.m23 * vector.w,
                lhs.m30 * vector.x + lhs.m31 * vector.y + lhs.m32 * vector.z + lhs.m33 * vector.w);
        }
    }
}

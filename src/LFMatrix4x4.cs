/*
 * Stores a 4x4 float matrix as sixteen fields, each keyed by its name in MessagePack, and offers a
 * product, a point transform and a rotation extraction. Multiple takes both inputs by ref, so the
 * sixteen floats of each are not copied. MultiplyPoint ignores the bottom row, which treats the
 * matrix as affine, and GetRotation reads only the upper 3x3 part.
 */
using System;
using MessagePack;

namespace LightningEngine
{
    /// <summary>
    /// 4x4 matrix, mRowColumn, applied to column vectors: the translation is in m03, m13, m23.
    /// </summary>
    [Serializable]
    [MessagePackObject]
    public struct LFMatrix4x4
    {
        [Key("m00")]
        public float m00;
        [Key("m01")]
        public float m01;
        [Key("m02")]
        public float m02;
        [Key("m03")]
        public float m03;
        [Key("m10")]
        public float m10;
        [Key("m11")]
        public float m11;
        [Key("m12")]
        public float m12;
        [Key("m13")]
        public float m13;
        [Key("m20")]
        public float m20;
        [Key("m21")]
        public float m21;
        [Key("m22")]
        public float m22;
        [Key("m23")]
        public float m23;
        [Key("m30")]
        public float m30;
        [Key("m31")]
        public float m31;
        [Key("m32")]
        public float m32;
        [Key("m33")]
        public float m33;

        /// <summary>
        /// The product a·b: a point is transformed by b first, then by a.
        /// </summary>
        public static LFMatrix4x4 Multiple(ref LFMatrix4x4 a, ref LFMatrix4x4 b)
        {
            // Every field is assigned below, as C# requires before an unassigned local struct is
            // returned; m is separate from a and b, so passing one matrix as both is fine.
            LFMatrix4x4 m;
            // Entry ij is row i of a dotted with column j of b; with two pure translations, m03
            // becomes a.m03 + b.m03, so the offsets add up.
            m.m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20 + a.m03 * b.m30;
            m.m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21 + a.m03 * b.m31;
            m.m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22 + a.m03 * b.m32;
            m.m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03 * b.m33;
            m.m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20 + a.m13 * b.m30;
            m.m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21 + a.m13 * b.m31;
            m.m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22 + a.m13 * b.m32;
            m.m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13 * b.m33;
            m.m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20 + a.m23 * b.m30;
            m.m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21 + a.m23 * b.m31;
            m.m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22 + a.m23 * b.m32;
            m.m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23 * b.m33;
            m.m30 = a.m30 * b.m00 + a.m31 * b.m10 + a.m32 * b.m20 + a.m33 * b.m30;
            m.m31 = a.m30 * b.m01 + a.m31 * b.m11 + a.m32 * b.m21 + a.m33 * b.m31;
            m.m32 = a.m30 * b.m02 + a.m31 * b.m12 + a.m32 * b.m22 + a.m33 * b.m32;
            m.m33 = a.m30 * b.m03 + a.m31 * b.m13 + a.m32 * b.m23 + a.m33 * b.m33;
            return m;
        }

        /// <summary>
        /// Transforms a point by an affine matrix, translation included.
        /// </summary>
        public LFVector3 MultiplyPoint(LFVector3 p)
        {
            // The point's w is taken as 1 and the result is not divided by anything; with identity
            // and m03 = 2, the point (0,1,0) becomes (2,1,0).
            return new LFVector3(
                m00 * p.x + m01 * p.y + m02 * p.z + m03,
                m10 * p.x + m11 * p.y + m12 * p.z + m13,
                m20 * p.x + m21 * p.y + m22 * p.z + m23);
        }

        /// <summary>
        /// The rotation of the upper 3x3 part, which must hold no scale.
        /// </summary>
        public LFQuaternion GetRotation()
        {
            // All four components are assigned in every branch, so q is complete when it is
            // returned.
            LFQuaternion q;
            // A positive trace means w is the largest component; otherwise the largest diagonal
            // entry picks the branch, which keeps s away from zero. Identity: trace 3, s =
            // sqrt(4)·2 = 4, w = 1, x = y = z = 0.
            float trace = m00 + m11 + m22;
            if (trace > 0.0f)
            {
                float s = (float)Math.Sqrt(trace + 1.0f) * 2.0f;
                q.w = 0.25f * s;
                q.x = (m21 - m12) / s;
                q.y = (m02 - m20) / s;
                q.z = (m10 - m01) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                // m00 is the largest diagonal entry, so x is the largest component. A 180° turn
                // about x has m00 = 1, m11 = m22 = -1: s = sqrt(4)·2 = 4, x = 1, w = 0.
                float s = (float)Math.Sqrt(1.0f + m00 - m11 - m22) * 2.0f;
                q.w = (m21 - m12) / s;
                q.x = 0.25f * s;
                q.y = (m01 + m10) / s;
                q.z = (m02 + m20) / s;
            }
            else if (m11 > m22)
            {
                // m11 is the largest, so y is the largest component and is the one computed from
                // s.
                float s = (float)Math.Sqrt(1.0f + m11 - m00 - m22) * 2.0f;
                q.w = (m02 - m20) / s;
                q.x = (m01 + m10) / s;
                q.y = 0.25f * s;
                q.z = (m12 + m21) / s;
            }
            else
            {
                // m22 is the largest, or the entries tie, so z is computed from s.
                float s = (float)Math.Sqrt(1.0f + m22 - m00 - m11) * 2.0f;
                q.w = (m10 - m01) / s;
                q.x = (m02 + m20) / s;
                q.y = (m12 + m21) / s;
                q.z = 0.25f * s;
            }
            return q;
        }
    }
}

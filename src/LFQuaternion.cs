using System;
using MessagePack;

namespace LightningEngine
{
    /// <summary>
    /// Unit quaternion (x, y, z, w) for rotations.
    /// </summary>
    [Serializable]
    [MessagePackObject]
    public struct LFQuaternion
    {
        [Key("x")]
        public float x;
        [Key("y")]
        public float y;
        [Key("z")]
        public float z;
        [Key("w")]
        public float w;

        public LFQuaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static LFQuaternion identity { get { return new LFQuaternion(0.0f, 0.0f, 0.0f, 1.0f); } }

        /// <summary>
        /// Rotation of angle degrees about axis; the axis need not be normalized. For example 90
        /// about up turns (1,0,0) into (0,0,-1).
        /// </summary>
        public static LFQuaternion AngleAxis(float angle, LFVector3 axis)
        {
            float length = (float)Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            double half = angle * Math.PI / 360.0;
            float s = (float)Math.Sin(half) / length;
            return new LFQuaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        /// <summary>
        /// Applies b first, then a.
        /// </summary>
        public static LFQuaternion operator *(LFQuaternion a, LFQuaternion b)
        {
            return new LFQuaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        /// <summary>
        /// Rotates the vector: v + 2w(q×v) + 2q×(q×v).
        /// </summary>
        public static LFVector3 operator *(LFQuaternion q, LFVector3 v)
        {
            float tx = 2.0f * (q.y * v.z - q.z * v.y);
            float ty = 2.0f * (q.z * v.x - q.x * v.z);
            float tz = 2.0f * (q.x * v.y - q.y * v.x);
            return new LFVector3(
                v.x + q.w * tx + (q.y * tz - q.z * ty),
                v.y + q.w * ty + (q.z * tx - q.x * tz),
                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }
    }
}

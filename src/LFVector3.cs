/*
 * Holds three floats, each keyed by its own name in MessagePack, with named constant vectors that
 * are built anew on each read, and componentwise addition and subtraction.
 */
using System;
using MessagePack;

namespace LightningEngine
{
    /// <summary>
    /// Three-component vector for positions, scales and directions. Axes follow the host: up is
    /// +y, right is +x and forward is +z.
    /// </summary>
    [Serializable]
    [MessagePackObject]
    public struct LFVector3
    {
        [Key("x")]
        public float x;
        [Key("y")]
        public float y;
        [Key("z")]
        public float z;

        public LFVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static LFVector3 zero { get { return new LFVector3(0.0f, 0.0f, 0.0f); } }

        public static LFVector3 one { get { return new LFVector3(1.0f, 1.0f, 1.0f); } }

        public static LFVector3 up { get { return new LFVector3(0.0f, 1.0f, 0.0f); } }

        public static LFVector3 right { get { return new LFVector3(1.0f, 0.0f, 0.0f); } }

        public static LFVector3 forward { get { return new LFVector3(0.0f, 0.0f, 1.0f); } }

        /// <summary>
        /// Componentwise; for example (2,0,1) + (0,1,0) = (2,1,1).
        /// </summary>
        public static LFVector3 operator +(LFVector3 a, LFVector3 b)
        {
            return new LFVector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        /// <summary>
        /// Gives a minus b, the vector that points from b to a.
        /// </summary>
        public static LFVector3 operator -(LFVector3 a, LFVector3 b)
        {
            return new LFVector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }
    }
}

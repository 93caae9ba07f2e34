using System;
using MessagePack;

namespace LightningEngine
{
    /// <summary>
    /// Two-component vector, used for tiling, offsets, margins and divide counts.
    /// </summary>
    [Serializable]
    [MessagePackObject]
    public struct LFVector2
    {
        [Key("x")]
        public float x;
        [Key("y")]
        public float y;

        public LFVector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static LFVector2 zero { get { return new LFVector2(0.0f, 0.0f); } }

        public static LFVector2 one { get { return new LFVector2(1.0f, 1.0f); } }
    }
}

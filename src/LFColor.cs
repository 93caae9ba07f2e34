/*
 * Holds an RGBA color as four floats, each keyed by its own name in MessagePack, and makes white
 * as all ones on every read.
 */
using System;
using MessagePack;

namespace LightningEngine
{
    /// <summary>
    /// RGBA color with components from 0 to 1.
    /// </summary>
    [Serializable]
    [MessagePackObject]
    public struct LFColor
    {
        [Key("r")]
        public float r;
        [Key("g")]
        public float g;
        [Key("b")]
        public float b;
        [Key("a")]
        public float a;

        public LFColor(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static LFColor white { get { return new LFColor(1.0f, 1.0f, 1.0f, 1.0f); } }
    }
}

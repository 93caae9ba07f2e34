using System;
using MessagePack;

namespace LightningEngine
{
    /// <summary>
    /// One key of an LFAnimationCurve: a value at a time with its in and out slopes.
    /// </summary>
    [Serializable]
    [MessagePackObject]
    public struct LFKeyframe
    {
        [Key("time")]
        public float time;
        [Key("value")]
        public float value;
        [Key("inTangent")]
        public float inTangent;
        [Key("outTangent")]
        public float outTangent;

        public LFKeyframe(float time, float value)
            : this(time, value, 0.0f, 0.0f)
        {
        }

        public LFKeyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }
}

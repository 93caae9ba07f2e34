/*
 * Base for animation curves, with keys passed as object so each subclass picks its keyframe type.
 * Every key method here is a placeholder that returns 0 or null or does nothing, so a subclass
 * that does not override one gets no key behaviour from it.
 */
using System;
using MessagePack;

namespace LightningEngine
{
    [System.Serializable]
    [MessagePackObject()]
    public class LFAnimationBaseCurve : IEquatable<LFAnimationBaseCurve>
    {
        public LFAnimationBaseCurve()
        {
        }

        public void Destroy()
        {
        }

        public virtual void SetKeys(object[] keys)
        {
        }

        public virtual int AddKey(float time, object value)
        {
            return 0;
        }

        public virtual int MoveKey(int index, object keyFrame)
        {
            return 0;
        }

        public virtual void SetValue(int keyId, object value)
        {
        }

        public virtual void SetTime(int keyId, float time)
        {
        }

        public virtual float GetTime(int keyId)
        {
            return 0;
        }

        public virtual object GetKey(int id)
        {
            return null;
        }

        public virtual int FindKey(float time)
        {
            return 0;
        }

        public virtual int GetKeyCount()
        {
            return 0;
        }

        public virtual void Sort()
        {
        }

        public virtual object Evaluate(float time)
        {
            return 0;
        }


        public override bool Equals(System.Object o)
        {
            if (o == null) return false;
            if (this == o) return true;
            // A curve of a different runtime type, including a subclass, is rejected before the
            // typed overload runs.
            if (o.GetType() != this.GetType()) return false;
            return this.Equals((LFAnimationBaseCurve) o);
        }

        /// <summary>
        /// Only the same instance counts as equal, so Equals acts as reference equality, and the
        /// default GetHashCode stays consistent with it.
        /// </summary>
        public bool Equals(LFAnimationBaseCurve other)
        {
            if (other == null) return false;
            if (this == other) return true;
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}

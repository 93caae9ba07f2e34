/*
 * Float animation curve stored as an array of LFKeyframe values in mLFKeyframes. The serialized
 * keys property returns that same array and assigns through SetKeys, which fills a new array,
 * while the wrap modes are not serialized. Keys stay in the order added, since AddKey appends and
 * only Sort orders them by time, so an index from AddKey or FindKey holds only until the next
 * Sort, RemoveKey or SetKeys. Static factories build one- or two-key curves.
 */
using System;
using System.Linq;
using MessagePack;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject]
    public class LFAnimationCurve : LFAnimationBaseCurve
    {
        [IgnoreMember] public WrapMode preWrapMode { get; set; }
        [IgnoreMember] public WrapMode postWrapMode { get; set; }

        [Key("keys")]
        public LFKeyframe[] keys
        {
            get { return GetKeys(); }
            set { SetKeys(value); }
        }

        protected LFKeyframe[] mLFKeyframes = new LFKeyframe[0];

        public LFAnimationCurve()
        {
        }

        public LFAnimationCurve(LFKeyframe[] lfKeyframes)
        {
            keys = lfKeyframes;
        }

        public override void SetTime(int keyId, float time)
        {
            keys[keyId].time = time;
        }

        public override float GetTime(int keyId)
        {
            return keys[keyId].time;
        }

        public override object GetKey(int keyId)
        {
            return keys[keyId];
        }

        /// <summary>
        /// Compares times exactly, so a key at 0.5 is found for 0.5 but not for 0.50001; returns
        /// the first match, or -1 when none.
        /// </summary>
        public override int FindKey(float time)
        {
            int find_index = -1;
            if (mLFKeyframes == null)
            {
                return find_index;
            }

            for (int i = 0; i < mLFKeyframes.Length; ++i)
            {
                if (mLFKeyframes[i].time == time)
                {
                    find_index = i;
                    break;
                }
            }

            return find_index;
        }

        public override int GetKeyCount()
        {
            if (keys != null)
            {
                return keys.Length;
            }

            return 0;
        }

        /// <summary>
        /// value must be a boxed float: unboxing a boxed int or double throws InvalidCastException.
        /// </summary>
        public override int AddKey(float time, object value)
        {
            LFKeyframe key = new LFKeyframe(time, (float) value);
            return addKey(key);
        }

        /// <summary>
        /// Grows the array by one and returns the old length as the new key's index, e.g. 2 when
        /// two keys existed; the key is not sorted into place.
        /// </summary>
        private int addKey(LFKeyframe key)
        {
            if (mLFKeyframes == null)
            {
                mLFKeyframes = new LFKeyframe[1];
                mLFKeyframes[0] = key;
            }
            else
            {
                Array.Resize(ref mLFKeyframes, mLFKeyframes.Length + 1);
                mLFKeyframes[mLFKeyframes.Length - 1] = key;
            }

            return mLFKeyframes.Length - 1;
        }

        public override void SetValue(int keyId, object value)
        {
            keys[keyId].value = (float) value;
        }

        public override int MoveKey(int index, object keyFrame)
        {
            return 0;
        }

        /// <summary>
        /// An index outside the keys throws from List.RemoveAt, and every later key moves down one
        /// index.
        /// </summary>
        public void RemoveKey(int index)
        {
            LFConvertUtil.Log("LFAnimationCurve:RemoveKey index = " + index);
            var keys_list = mLFKeyframes.ToList();
            keys_list.RemoveAt(index);
            mLFKeyframes = keys_list.ToArray();
        }

        public LFKeyframe this[int index]
        {
            get { return (LFKeyframe) GetKey(index); }
        }

        [IgnoreMember] public int length { get { return mLFKeyframes.Length; } }

        /// <summary>
        /// Each element must be an LFKeyframe or the cast throws; the call below goes to the
        /// private LFKeyframe[] overload, which overload resolution prefers for a typed array.
        /// </summary>
        public override void SetKeys(object[] keys)
        {
            LFKeyframe[] new_keys = new LFKeyframe[keys.Length];
            for (int i = 0; i < keys.Length; ++i)
            {
                new_keys[i] = (LFKeyframe) keys[i];
            }

            SetKeys(new_keys);
        }

        public override void Sort()
        {
            // Sorts the stored array in place, since keys returns it directly; Array.Sort is not
            // stable, so keys with equal times may end in any order.
            Array.Sort(keys, (a, b) => a.time.CompareTo(b.time));
        }

        private void SetKeys(LFKeyframe[] keys)
        {
            mLFKeyframes = new LFKeyframe[keys.Length];
            for (int i = 0; i < keys.Length; ++i)
            {
                mLFKeyframes[i] = keys[i];
            }
        }

        private LFKeyframe[] GetKeys()
        {
            return mLFKeyframes;
        }

        public void SmoothTangents(int index, float weight)
        {

        }

        public static LFAnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            // Equal start and end values make Linear's slope 0, giving a flat curve.
            return LFAnimationCurve.Linear(timeStart, value, timeEnd, value);
        }

        public static LFAnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            // Equal times yield one key, which also avoids dividing by a zero time span.
            if (timeStart == timeEnd)
            {
                LFKeyframe key = new LFKeyframe(timeStart, valueStart);
                LFKeyframe[] new_keys = {key};
                return new LFAnimationCurve(new_keys);
            }

            // dt holds the value change and dv the time span, so m is the slope: from (0, 0) to
            // (2, 4), m = 4 / 2 = 2, passed as the first key's fourth argument and the second
            // key's third.
            float dt = valueEnd - valueStart;
            float dv = timeEnd - timeStart;
            float m = dt / dv;
            return new LFAnimationCurve(new[]
                {new LFKeyframe(timeStart, valueStart, 0.0f, m), new LFKeyframe(timeEnd, valueEnd, m, 0.0f)});
        }

        public static LFAnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                LFKeyframe key = new LFKeyframe(timeStart, valueStart);
                LFKeyframe[] new_keys = {key};
                return new LFAnimationCurve(new_keys);
            }

            return new LFAnimationCurve(new[]
                {new LFKeyframe(timeStart, valueStart, 0.0f, 0.0f), new LFKeyframe(timeEnd, valueEnd, 0.0f, 0.0f)});
        }
    }
}

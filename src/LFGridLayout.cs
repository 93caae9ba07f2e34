/*
 * Holds the settings of a grid layout in a nested LayoutProperty: row and column counts, position,
 * rotation, pivot, margin and pitch modes with their values, object angle and a list of corners.
 * Copying the component gives the copy its own LayoutProperty built by Clone instead of sharing
 * the source's.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject(false)]
    public class LFGridLayout : LFComponent
    {
        [Key("layoutProperty")]
        public LayoutProperty mLayoutProperty = new LayoutProperty();

        public LFGridLayout() : base()
        {

        }

        protected override void OnCopy(LFObject dst)
        {
            base.OnCopy(dst);
            LFGridLayout cp = ((LFGridLayout)dst);
            // The copy's settings are replaced with a fresh Clone, so later edits on either
            // component do not reach the other.
            cp.mLayoutProperty = this.mLayoutProperty.Clone();
        }

        [Serializable]
        [MessagePackObject(false)]
        public class LayoutProperty
        {
            /// <summary>
            /// Members carry explicit values, so their numbers stay the same if the members are
            /// reordered.
            /// </summary>
            public enum PitchType
            {
                Auto = 0,
                Distance = 1,
            }

            public enum MarginType
            {
                Ratio = 0,
                Distance = 1,
            }

            /// <summary>
            /// The nine anchors are in row-major order, with value = row * 3 + column. For example,
            /// MiddleRight is 1 * 3 + 2 = 5.
            /// </summary>
            public enum Pivot
            {
                UpperLeft = 0,
                UpperCenter = 1,
                UpperRight = 2,
                MiddleLeft = 3,
                MiddleCenter = 4,
                MiddleRight = 5,
                LowerLeft = 6,
                LowerCenter = 7,
                LowerRight = 8,
            }

            /// <summary>
            /// This field is not serialized and not copied by Clone, so both a clone and a loaded
            /// instance start with null here.
            /// </summary>
            [NonSerialized]
            private LFObject    mPutObject;
            [IgnoreMember]
            public LFObject     putObject
            {
                get { return mPutObject; }
                set
                {
                    if (this.putObject == value) return;
                    mPutObject = value;                  
                }
            }

            [Key("baseQuaternion")]
            public LFQuaternion mBaseQuaternion = LFQuaternion.identity;
            /// <summary>
            /// The defaults describe a 2 x 2 grid.
            /// </summary>
            [Key("row")]
            public int mRow = 2;
            [Key("col")]
            public int mCol = 2;
            [Key("position")]
            public LFVector3 mPosition = LFVector3.zero;
            [Key("rotation")]
            public LFQuaternion mRotation = LFQuaternion.identity;
            [Key("pivot")]
            public Pivot mPivot = Pivot.MiddleCenter;
            [Key("pitchType")]
            public PitchType mPitchType = PitchType.Auto;
            [Key("marginType")]
            public MarginType mMarginType = MarginType.Ratio;
            [Key("marginRatio")]
            public LFVector2 mMarginRatio = new LFVector2(0.1f, 0.1f);
            [Key("marginDistance")]
            public LFVector2 mMarginDistance = LFVector2.zero;
            [Key("pitchDistance")]
            public LFVector2 mPitchDistance = LFVector2.one;
            [Key("objectAngle")]
            public LFVector3 mObjectAngle = LFVector3.zero;
            [Key("corners")]
            public List<LFVector3> mCorners = new List<LFVector3>();
            [Key("crossSection")]
            public bool mCrossSection = false;

            public LayoutProperty()
            {
            }

            public LayoutProperty Clone()
            {
                // Clone builds a new instance field by field. mPutObject is not copied, and the
                // clone's mCrossSection is always false whatever the source holds.
                LayoutProperty clone = new LayoutProperty();
                clone.mRow = this.mRow;
                clone.mCol = this.mCol;
                clone.mPosition = this.mPosition;
                clone.mRotation = this.mRotation;
                clone.mPivot = this.mPivot;
                clone.mPitchType = this.mPitchType;
                clone.mMarginType = this.mMarginType;
                clone.mMarginRatio = this.mMarginRatio;
                clone.mMarginDistance = this.mMarginDistance;
                clone.mPitchDistance = this.mPitchDistance;
                clone.mObjectAngle = this.mObjectAngle;
                clone.mCrossSection = false;
                clone.mBaseQuaternion = this.mBaseQuaternion;

                // A null source list is replaced with an empty list on this instance itself, so
                // the loop then copies zero corners. The clone always gets its own list.
                if (this.mCorners == null) this.mCorners = new List<LFVector3>();
                for (int i = 0; i < this.mCorners.Count; i++)
                {
                    clone.mCorners.Add(this.mCorners[i]);
                }

                return clone;
            }

        }
    }

  
}

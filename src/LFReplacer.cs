/*
 * Describes a replacement with a single asset path or a list of them and a replace mode whose only
 * value is AddAsChild. It also holds a local position, rotation and scale and three matching
 * randomize values, all stored as keyed values with no behaviour of their own here. Copying
 * transfers every value, and loading makes sure the path list is never null.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine
{
    #region LFReplacer Component *
    [MessagePackObject(false)]
    [Serializable]
    public class LFReplacer : LFComponent
    {
        public enum RelaceMode
        {
            AddAsChild
        }

        public LFReplacer()
        {
           
        }

        protected override void OnCopy(LFObject dst)
        {
            base.OnCopy(dst);

            LFReplacer cmp = (LFReplacer)dst;

            // Values are copied through the public properties rather than the backing fields.
            cmp.AssetPath = this.AssetPath;
            cmp.Relace = this.Relace;
            cmp.LocalPosition = this.LocalPosition;
            cmp.LocalRotation = this.LocalRotation;
            cmp.LocalScale = this.LocalScale;
            cmp.RandomizeLocalPosition= this.RandomizeLocalPosition;
            cmp.RandomizeLocalRotation = this.RandomizeLocalRotation;
            cmp.RandomizeLocalScale = this.RandomizeLocalScale;

            // The destination keeps its own list and receives the same strings, so later edits to
            // one list do not reach the other.
            cmp.AssetPaths.Clear();
            foreach(var path in AssetPaths)
            {
                cmp.AssetPaths.Add(path);
            }
        }

        protected override void OnDeserializePostProcess(bool overwrite)
        {
            base.OnDeserializePostProcess(overwrite);

            // The list is keyed through AssetPaths, and a loaded null would leave it null. An
            // empty list lets callers such as OnCopy iterate without a null check.
            if(this.mAssetPaths==null)
            {
                this.mAssetPaths = new List<string>();
            }
        }

        #region Public & Protected Method
        #endregion Public & Protected Method

        #region LF Field
        string mAssetPath = null;
        RelaceMode mRelaceMode = RelaceMode.AddAsChild;

        private LFVector3 mLocalPosition = LFVector3.zero;
        private LFQuaternion mLocalRotation = LFQuaternion.identity;
        private LFVector3 mLocalScale = LFVector3.one;

        private LFVector3 mRandomizeLocalPosition = LFVector3.zero;
        private LFQuaternion mRandomizeLocalRotation = LFQuaternion.identity;
        private LFVector3 mRandomizeLocalScale = LFVector3.one;

        /// <summary>
        /// NonSerialized applies to the field; the MessagePack key sits on the AssetPaths property,
        /// which reads and writes this field.
        /// </summary>
        [NonSerialized]
        List<string> mAssetPaths = new List<string>();

        [Key("assetPath")]
        public string AssetPath
        {
            get { return this.mAssetPath; }
            set
            {
                this.mAssetPath = value;
            }
        }

        [Key("replaceMode")]
        public RelaceMode Relace
        {
            get { return this.mRelaceMode; }
            set { this.mRelaceMode = value; }
        }

        [Key("localPosition")]
        public LFVector3 LocalPosition { get => mLocalPosition; set => mLocalPosition = value; }
        [Key("localRotation")]
        public LFQuaternion LocalRotation { get => mLocalRotation; set => mLocalRotation = value; }
        [Key("localScale")]
        public LFVector3 LocalScale { get => mLocalScale; set => mLocalScale = value; }
        [Key("randomizeLocalPosition")]
        public LFVector3 RandomizeLocalPosition { get=>mRandomizeLocalPosition; set => mRandomizeLocalPosition = value; }
        [Key("randomizeLocalRotation")]
        public LFQuaternion RandomizeLocalRotation { get => mRandomizeLocalRotation; set => mRandomizeLocalRotation = value; }
        [Key("randomizeLocalScale")]
        public LFVector3 RandomizeLocalScale { get => mRandomizeLocalScale; set => mRandomizeLocalScale = value; }

        [Key("assetPaths")]
        public List<string> AssetPaths
        {
            get { 
                return this.mAssetPaths;
            }
            set
            {
                // The setter stores the list itself, not a copy, and accepts null;
                // OnDeserializePostProcess replaces a null after loading.
                this.mAssetPaths = value;
            }
        }
        #endregion LF Field

    }
    #endregion LFReplacer Component *
}

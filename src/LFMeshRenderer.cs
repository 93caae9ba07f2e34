/*
 * Holds a renderer's shared materials as an array of material objects plus a parallel array of
 * their Guids, and only the Guids are serialized. Setting SharedMaterialIds, as loading does,
 * allocates empty material slots of the same length. OnFindGuidDeserializer then queues each
 * non-empty id with its index so deserializeSharedMaterial can fill that slot. Setting
 * SharedMaterials works the other way: it rebuilds the ids from the objects before handing the
 * array to the overridable OnSetSharedMaterials.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine
{
    #region LFMeshRenderer Component *



    [MessagePackObject(false)]
    [Serializable]
    public class LFMeshRenderer : LFComponent, IAnimationNotificationReceiver
    {
        #region Public & Protected Field
        [IgnoreMember]
        [NonSerialized]
        public OnSetSharedMaterialsListener mOnSetSharedMaterialsListener;
        public delegate void OnSetSharedMaterialsListener(LFMeshRenderer lfMeshRenderer, LFMaterial[] preMaterials);
        #endregion Public & Protected Field

        #region LF Field

        Guid[] mSharedMaterialIds = null;

        [IgnoreMember]
        [NonSerialized]
        LFMaterial[] mSharedMaterials = null;
        #endregion LF Field

        #region Constructor & Destructor

        public LFMeshRenderer()
        {
            
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
        #endregion Constructor & Destructor

        #region Public & Protected Method

        protected override void OnDeserializePostProcess(bool overwrite)
        {
            base.OnDeserializePostProcess(overwrite);
            this.initSharedMaterials();
        }
        protected override void OnCopy(LFObject dst)
        {
            base.OnCopy(dst);

            LFMeshRenderer cmp = (LFMeshRenderer)dst;

            //material
            if (this.mSharedMaterials != null)
            {
                LFMaterial[] materialCopy = new LFMaterial[this.mSharedMaterials.Length];
                Array.Copy(this.mSharedMaterials, materialCopy, this.mSharedMaterials.Length);
                // Only the array is copied; both components then hold the same material objects.
                cmp.SharedMaterials = materialCopy;
            }

            //material guid
            if (this.mSharedMaterialIds != null)
            {
                Guid[] materialGuidCopy = new Guid[this.mSharedMaterialIds.Length];
                Array.Copy(this.mSharedMaterialIds, materialGuidCopy, this.mSharedMaterialIds.Length);
                // This runs after SharedMaterials, whose setter rewrote the ids from the
                // materials, so the ids of still unresolved slots are kept in the copy.
                cmp.mSharedMaterialIds = materialGuidCopy;
            }
        }

        protected override void OnGetAllItem(HashSet<LFObject> allItems)
        {
            base.OnGetAllItem(allItems);

            if (this.mSharedMaterials != null)
            {
                for (int i = 0; i < this.mSharedMaterials.Length; i++)
                {
                    if (this.mSharedMaterials[i] != null)
                    {
                        // Each non-null material adds its own referenced items to the set; empty
                        // slots are skipped.
                        this.mSharedMaterials[i].GetAllItem(allItems);
                    }
                }
            }
        }
        protected override void OnRefleshReffernceGuid()
        {
            base.OnRefleshReffernceGuid();

            // Self-assignment runs the setter, which rebuilds the ids from the current materials.
            this.SharedMaterials = this.SharedMaterials;
        }

        protected override void OnFindGuidDeserializer(List<GuidDeserializer> deserializers)
        {
            base.OnFindGuidDeserializer(deserializers);
            if (mSharedMaterialIds == null)
            {
                return;
            }
            for (int i = 0; i < mSharedMaterialIds.Length; i++)
            {
                if (!Guid.Empty.Equals(mSharedMaterialIds[i]))
                {
                    deserializers.Add(new GuidDeserializer(mSharedMaterialIds[i],
                    new GuidSetter(deserializeSharedMaterial, new object[] { i })));
                }
            }
        }
        private void initSharedMaterials()
        {
            // Slots are replaced only when they are missing or of a different length; a matching
            // array keeps its materials even if the ids changed. For example, 2 ids and no
            // materials give a 2-slot array of nulls.
            if (this.mSharedMaterials == null || this.mSharedMaterialIds == null || this.mSharedMaterials.Length != this.mSharedMaterialIds.Length)
            {
                if (this.mSharedMaterialIds == null)
                {
                    this.mSharedMaterials = null;
                    return;
                }
                this.mSharedMaterials = new LFMaterial[this.mSharedMaterialIds.Length];
            }

        }
        void deserializeSharedMaterial(LFObject mat_item, object[] args)
        {

            int index = (int)args[0];
            // Relies on initSharedMaterials having sized the array to the id count before
            // resolution runs.
            this.mSharedMaterials[index] = (LFMaterial)mat_item;

        }

        /// <summary>
        /// Subclasses can override this to react to a new array. The base version only stores it,
        /// and the ids are already set by the time it runs.
        /// </summary>
        protected virtual void OnSetSharedMaterials(LFMaterial[] lfSharedMaterials)
        {
            mSharedMaterials = lfSharedMaterials;
        }

        [Key("sharedMaterialIds")]
        public Guid[] SharedMaterialIds
        {
            get { return this.mSharedMaterialIds; }
            set
            {
                this.mSharedMaterialIds = value;
                this.initSharedMaterials();
            }
        }

        [IgnoreMember]
        public LFMaterial[] SharedMaterials
        {
            get { return this.mSharedMaterials; }
            set 
            {
                Guid[] idArray = null;
                // A null or empty array gives null ids. A null entry keeps its position with
                // Guid.Empty, so ids and materials stay index-aligned; for example, {matA, null}
                // gives {matA.Guid, Guid.Empty}.
                if (value != null && value.Length > 0)
                {
                    idArray = new Guid[value.Length];
                    for (int i = 0; i < value.Length; i++)
                    {
                        if (value[i] != null)
                        {
                            idArray[i] = value[i].Guid;
                        }
                        else
                        {
                            idArray[i] = Guid.Empty;
                        }
                    }
                }
                this.mSharedMaterialIds = idArray;

                this.OnSetSharedMaterials(value);
            }
        }

        #endregion Public & Protected Method
    }

    #endregion LFMeshRenderer Component *
}

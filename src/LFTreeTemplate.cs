/*
 * Tree asset that refers to shared materials by Guid, with index 0 as the bark material and index
 * 1 as the leaf material. SetMaterials fills the id array and both references together. After
 * loading, OnFindGuidDeserializer registers a callback for each id and passes along the slot
 * index, so deserializeSharedMaterial can place each resolved material in the right field.
 */
using MessagePack;
using System;
using System.Collections.Generic;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject(false)]
    public class LFTreeTemplate : LFAsset
    {
        /// <summary>
        /// This field is not serialized, and is rebuilt from TreeMaterialIds.
        /// </summary>
        [IgnoreMember]
        public LFMaterial mBarkMaterial;
        [IgnoreMember]
        public LFMaterial mLeafMaterial;

        private Guid[] mTreeMaterialIds;

        [Key("treeMaterialIds")]
        public Guid[] TreeMaterialIds
        {
            get { return mTreeMaterialIds; }
            set { mTreeMaterialIds = value; }
        }
        [Key("treeFunctionsAssets")]
        public List<LFTreeFunctionAsset> mTreeFunctionsAssets = new List<LFTreeFunctionAsset>();

        public LFTreeTemplate() { }

        public LFTreeTemplate(string relativeDirName, string fileName) : base(relativeDirName, fileName) { }
        
        protected override void OnGetAllItem(HashSet<LFObject> allItems)
        {
            base.OnGetAllItem(allItems);
            if (mBarkMaterial != null) mBarkMaterial.GetAllItem(allItems);
            if (mLeafMaterial != null) mLeafMaterial.GetAllItem(allItems);
        }

        protected override void OnFindGuidDeserializer(List<GuidDeserializer> deserializers)
        {
            base.OnFindGuidDeserializer(deserializers);
            
            if (mTreeMaterialIds == null) return;
            for (int i = 0; i < mTreeMaterialIds.Length; i++)
            {
                // Empty ids are skipped, but the index passed along is the array position, so a
                // later slot still maps to its own field.
                if (!Guid.Empty.Equals(mTreeMaterialIds[i]))
                {
                    deserializers.Add(new GuidDeserializer(mTreeMaterialIds[i],
                        new GuidSetter(deserializeSharedMaterial, i)));
                }
            }
        }

        void deserializeSharedMaterial(LFObject lfObject, params object[] args)
        {
            // Index 0 sets the bark material and index 1 sets the leaf material. Higher indices
            // are resolved but not stored.
            int idx = (int)args[0];
            if (idx == 0)
                mBarkMaterial = (LFMaterial)lfObject;
            else if (idx == 1)
                mLeafMaterial = (LFMaterial)lfObject;
        }

        public void SetMaterials(LFMaterial[] sharedMaterials)
        {
            if (sharedMaterials == null) return;
            // For example, three materials give a three-entry id array, with bark set to element 0
            // and leaf to element 1, while the third is kept only as an id. A null array leaves
            // the previous state unchanged.
            mTreeMaterialIds = new Guid[sharedMaterials.Length];
            mBarkMaterial = null;
            mLeafMaterial = null;
            for (int i = 0; i < sharedMaterials.Length; i++)
            {
                mTreeMaterialIds[i] = sharedMaterials[i].Guid;
                if (i == 0)
                    mBarkMaterial = sharedMaterials[i];
                else if (i == 1)
                    mLeafMaterial = sharedMaterials[i];
            }
        }
        
    }
}

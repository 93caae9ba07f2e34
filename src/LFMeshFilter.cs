/*
 * Links a component to one mesh, held both as a resolved object and as the mesh's Guid, and only
 * the Guid is serialized. After loading, OnFindGuidDeserializer queues the id for resolution and
 * setMesh stores the mesh that is found. The Mesh setter keeps the id in step with the object.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine
{
    #region LFMeshFilter Component

    [MessagePackObject(false)]
    [Serializable]
    public class LFMeshFilter : LFComponent
    {
        #region Public & Protected Field

        #endregion Public & Protected Field

        #region LF Field

        Guid mMeshId = new Guid();
        [IgnoreMember]
        [System.NonSerialized]
        LFMesh mMesh = null;
        #endregion LF Field

        #region Constructor & Destructor

        public LFMeshFilter()
        {
            
        }

        #endregion Constructor & Destructor

        #region Public & Protected Method

        protected override void OnCopy(LFObject dst)
        {
         
            base.OnCopy(dst);
            LFMeshFilter cmp = (LFMeshFilter)dst;
            // Mesh is assigned first because its setter rewrites the id. The source id is then
            // copied over it, so an id whose mesh is not yet resolved survives the copy.
            cmp.Mesh = this.Mesh;
            cmp.mMeshId = this.mMeshId;
        }

        protected override void OnRefleshReffernceGuid()
        {
            base.OnRefleshReffernceGuid();
            // Self-assignment runs the setter, which re-derives the id from the current mesh's
            // Guid.
            this.Mesh = this.Mesh;
        }

        protected override void OnFindGuidDeserializer(List<GuidDeserializer> deserializers)
        {
            base.OnFindGuidDeserializer(deserializers);
            if (!Guid.Empty.Equals(mMeshId))
            {
                deserializers.Add(new GuidDeserializer(mMeshId, new GuidSetter(setMesh)));
            }
        }

        protected override void OnGetAllItem(HashSet<LFObject> allItems)
        {
            base.OnGetAllItem(allItems);
            // The mesh adds its own referenced items to the shared set; with no mesh nothing is
            // added.
            this.Mesh?.GetAllItem(allItems);
        }

        private void setMesh(LFObject mesh_item, object[] args)
        {
            this.Mesh = (LFMesh)mesh_item;
        }

        [Key("meshId")]
        public Guid MeshId
        {
            get { return mMeshId; }
            set
            {
                mMeshId = value;
                // Changing the id drops the cached mesh, so the old object no longer stands for a
                // different id.
                mMesh = null;
            }

        }

        [IgnoreMember]
        public LFMesh Mesh
        {
            get { return this.mMesh; }
            set 
            {
                this.mMesh = value;
                // A null mesh resets the id to a default Guid.
                this.mMeshId = (this.mMesh != null) ? this.mMesh.Guid : new Guid();
            }
        }

        #endregion Public & Protected Method
    }

    #endregion LFMeshFilter Component
}

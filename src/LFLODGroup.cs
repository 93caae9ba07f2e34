/*
 * Stores an array of LOD entries, each with two transition values and a set of mesh renderer slots
 * that are saved as Guids and resolved to renderer objects after loading. After deserialization
 * each entry allocates empty renderer slots to match its id count. OnFindGuidDeserializer then
 * registers one setter per slot, carrying the entry and slot index, so deserializeRenderers can
 * fill that slot. OnRefleshReffernceGuid works the other way and rebuilds each entry's ids from
 * its current renderers. Copies get fresh arrays but share the renderer objects.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine
{
    #region LFLODGroup Component

    [MessagePackObject(false)]
    [Serializable]
    public class LFLODGroup : LFComponent
    {

        #region Public & Protected Field

        /// <summary>
        /// Null means no LODs; every method here checks for null before looping over it.
        /// </summary>
        [Key("lfLods")]
        public LFLOD[] mLFLODs = null;

        #endregion Public & Protected Field

        #region Constructor & Destructor

        public LFLODGroup()
        {
            
        }

        #endregion Constructor & Destructor

        #region Public & Protected Method

        protected override void OnDeserializePostProcess(bool overwrite)
        {
            base.OnDeserializePostProcess(overwrite);
            initLFLODs();
        }

        void initLFLODs()
        {
            if (mLFLODs == null)
            {
                return;
            }
            for (int i = 0; i < mLFLODs.Length; i++)
            {
                // LFLOD is a struct, so Init runs on the array element itself; calling it on a
                // local copy would leave the stored entry's slots unallocated.
                mLFLODs[i].Init();
            }
        }

        protected override void OnRefleshReffernceGuid()
        {
            base.OnRefleshReffernceGuid();
            if (mLFLODs == null)
            {
                return;
            }

            for (int i = 0; i < mLFLODs.Length; i++)
            {
                // Passing the entry's own renderer array back in rebuilds its ids from the
                // renderers' current Guids, with Guid.Empty for a null slot; a null array leaves
                // the ids untouched.
                mLFLODs[i].SetLFMeshRenderer(mLFLODs[i].lfMeshRenderers);
            }
        }

        protected override void OnFindGuidDeserializer(List<GuidDeserializer> deserializers)
        {
            base.OnFindGuidDeserializer(deserializers);
            if (mLFLODs == null)
            {
                return;
            }
            for (int i = 0; i < mLFLODs.Length; i++)
            {
                if (mLFLODs[i].lfMeshRenderers != null)
                {
                    for (int j = 0; j < mLFLODs[i].lfMeshRenderers.Length; j++)
                    {
                        // The two indices travel as the setter's args. For LOD 1, slot 2 the later
                        // call writes mLFLODs[1].lfMeshRenderers[2].
                        deserializers.Add(new GuidDeserializer(mLFLODs[i].mLFMeshRendererIds[j],
                        new GuidSetter(deserializeRenderers, new object[] { i, j })));
                    }
                }
            }
        }

        void deserializeRenderers(LFObject lfMeshRenderes, object[] args)
        {
            int lodIndex = (int)args[0];
            int slotIndex = (int)args[1];
            // Both the slot and its id are written, so the id matches the object that was actually
            // resolved.
            mLFLODs[lodIndex].lfMeshRenderers[slotIndex] = (LFMeshRenderer)lfMeshRenderes;
            mLFLODs[lodIndex].mLFMeshRendererIds[slotIndex] = lfMeshRenderes.Guid;

        }

        protected override void OnCopy(LFObject dst)
        {
            base.OnCopy(dst);
            LFLODGroup item = (LFLODGroup)dst;
            if (this.mLFLODs != null)
            {
                LFLOD[] array = new LFLOD[this.mLFLODs.Length];
                for (int i = 0; i < this.mLFLODs.Length; i++)
                {
                    // Copy builds new arrays, so later edits to the copy's slots do not reach this
                    // component, but each slot still points at the same renderer.
                    array[i] = mLFLODs[i].Copy();
                }
                item.mLFLODs = array;
            }
        }

        public void SetLODs(LFLOD[] lods)
        {
            // The array is stored as given, without copying it or calling Init on its entries.
            mLFLODs = lods;
        }
        #endregion Public & Protected Method
    }

    //serialize
    [MessagePackObject(false)]
    [Serializable]
    public struct LFLOD
    {
        #region Public & Protected Field

        [Key("screenRelativeTransitionHeight")]
        public float screenRelativeTransitionHeight;
        [Key("fadeTransitionWidth")]
        public float fadeTransitionWidth;

        [NonSerialized]
        [IgnoreMember]
        public LFMeshRenderer[] lfMeshRenderers;
        /// <summary>
        /// Only the ids are serialized; lfMeshRenderers is rebuilt from them after loading.
        /// </summary>
        [Key("lfMeshRendererIds")]
        public Guid[] mLFMeshRendererIds;

        #endregion Public & Protected Field

        #region Public & Protected Method

        internal LFLOD Copy()
        {
            LFLOD copy;

            copy.screenRelativeTransitionHeight = this.screenRelativeTransitionHeight;
            copy.fadeTransitionWidth = this.fadeTransitionWidth;
            copy.lfMeshRenderers = null;
            copy.mLFMeshRendererIds = null;

            if (this.lfMeshRenderers != null)
            {
                copy.lfMeshRenderers = new LFMeshRenderer[this.lfMeshRenderers.Length];
                for (int i = 0; i < this.lfMeshRenderers.Length; i++)
                {
                    // Element references are copied, not the renderers themselves.
                    copy.lfMeshRenderers[i] = this.lfMeshRenderers[i];
                }
            }

            if (this.mLFMeshRendererIds != null)
            {
                copy.mLFMeshRendererIds = new Guid[this.mLFMeshRendererIds.Length];
                for (int i = 0; i < this.mLFMeshRendererIds.Length; i++)
                {
                    copy.mLFMeshRendererIds[i] = this.mLFMeshRendererIds[i];
                }
            }

            return copy;
        }

        public void SetLFMeshRenderer(LFMeshRenderer[] lfMeshRenderers)
        {
            this.lfMeshRenderers = lfMeshRenderers;
            if (lfMeshRenderers == null)
            {
                return;
            }
            this.mLFMeshRendererIds = new Guid[this.lfMeshRenderers.Length];
            for (int i = 0; i < this.lfMeshRenderers.Length; i++)
            {
                this.mLFMeshRendererIds[i] = (this.lfMeshRenderers[i] == null) ? Guid.Empty : this.lfMeshRenderers[i].Guid;
            }
        }

        public void Init()
        {
            // Slots are reallocated only when they are missing or have the wrong length; a
            // matching array keeps its renderers. For example, 3 ids and no renderer array give 3
            // null slots, which id resolution then fills.
            if (lfMeshRenderers == null || lfMeshRenderers.Length != mLFMeshRendererIds.Length)
            {
                if (mLFMeshRendererIds == null)
                {
                    lfMeshRenderers = null;
                    return;
                }
                lfMeshRenderers = new LFMeshRenderer[mLFMeshRendererIds.Length];
            }
        }

        #endregion Public & Protected Method
    }
    #endregion LFLODGroup Component
}

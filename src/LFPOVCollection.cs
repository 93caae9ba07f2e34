/*
 * Keeps an ordered list of POV objects by Guid: the ids are serialized and the objects are
 * resolved after loading into slots with the same index. Setting POVIds, or finishing
 * deserialization, allocates empty slots sized to the ids. OnFindGuidDeserializer queues each
 * non-empty id with its index for deserializePOVs, while the POVs setter rebuilds the ids from the
 * objects.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine
{
    #region LFPOVCollection Component *
    [MessagePackObject(false)]
    [Serializable]
    public class LFPOVCollection : LFComponent
    {


        Guid[] mPOVIds = null;
        [NonSerialized]
        LFPOV[] mPovs = null;
        public LFPOVCollection()
        {

        }

        protected override void OnDeserializePostProcess(bool overwrite)
        {
            base.OnDeserializePostProcess(overwrite);
            initPovs();

        }

        protected override void OnFindGuidDeserializer(List<GuidDeserializer> deserializers)
        {
            base.OnFindGuidDeserializer(deserializers);
            if (mPOVIds == null)
            {
                return;
            }
            for (int i = 0; i < mPOVIds.Length; i++)
            {
                if (!Guid.Empty.Equals(mPOVIds[i]))
                {
                    deserializers.Add(new GuidDeserializer(mPOVIds[i],
                    new GuidSetter(deserializePOVs, new object[] { i })));
                }
            }
        }
        void deserializePOVs(LFObject lfPov, object[] args)
        {

            int index = (int)args[0];
            // The slot array must already exist with the ids' length; initPovs ensures this before
            // resolution runs.
            mPovs[index] = (LFPOV)lfPov;



        }

        private void initPovs()
        {
            if (mPOVIds != null)
            {
                // A null id array leaves the slots as they are. Otherwise slots are reallocated
                // only when they are missing or of another length, so matching slots keep their
                // POVs.
                if (mPovs == null || mPovs.Length != mPOVIds.Length)
                {
                    mPovs = new LFPOV[mPOVIds.Length];
                }
            }

        }


        protected override void OnGetAllItem(HashSet<LFObject> allItems)
        {
            base.OnGetAllItem(allItems);
            if (mPovs == null)
            {
                return;
            }
            for (int i = 0; i < mPovs.Length; i++)
            {

                if (mPovs[i] != null)
                {
                    // Each resolved POV adds its own referenced items to the shared set;
                    // unresolved null slots are skipped.
                    mPovs[i].GetAllItem(allItems);
                }
            }
        }
        #region Public Field

        #endregion Public Field

        #region LF Field
        [Key("povIds")]
        public Guid[] POVIds
        {
            get { return this.mPOVIds; }
            set
            {
                // New ids get new, unresolved slots.
                this.mPOVIds = value;
                this.mPovs = null;
                this.initPovs();
            }
        }

        [IgnoreMember]
        public LFPOV[] POVs
        {
            get { return this.mPovs; }
            set
            {
                Guid[] idArray = null;
                this.mPovs = value;
                // A null or empty array sets the ids to null. A null entry leaves its id at the
                // default Guid, so the ids keep the same indices as the POVs.
                if (mPovs != null && mPovs.Length > 0)
                {
                    idArray = new Guid[mPovs.Length];
                    for (int i = 0; i < mPovs.Length; i++)
                    {
                        if (mPovs[i] != null)
                        {
                            idArray[i] = mPovs[i].Guid;
                        }

                    }
                }
                this.mPOVIds = idArray;

            }
        }
        #endregion LF Field

        #region Public Method

        #endregion Public Method
    }
    #endregion LFPOVCollection Component *
}

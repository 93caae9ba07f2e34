/*
 * Records which objects belong to three groups, POVs, playables and panoramas, each a list of
 * items holding an object's Guid. LFRecordInfo supplies the shared add, remove and find logic, and
 * each subclass provides its own item type through onCreateRecordItem. The top-level Add and
 * Remvoe act only on objects whose exact runtime type is LFPOV, and send them to the POV group.
 * The playable and panorama groups change only through their own methods.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject(false)]
    public class LFRecordSettings : IMessagePackSerializationCallbackReceiver
    {

        #region serializeable partial class
        [Serializable]
        [MessagePackObject(false)]
        public class LFRecordItem
        {
            /// <summary>
            /// The parameterless constructor keeps a fresh random Guid. The other constructor
            /// replaces it with the given object's Guid.
            /// </summary>
            [Key("guid")] public Guid mGuid = Guid.NewGuid();

            public LFRecordItem() { }

            public LFRecordItem(LFObject lfObject)
            {
                mGuid = lfObject.Guid;
            }
        }

        /// <summary>
        /// KnownType lets DataContractSerializer read the subclass items stored in the base-typed
        /// mRecordItems list.
        /// </summary>
        [Serializable]
        [MessagePackObject(false)]
        [KnownType(typeof(LFRecordPovs.LFRecordPov))]
        [KnownType(typeof(LFRecordPlayables.LFRecordPlayable))]
        [KnownType(typeof(LFRecordPanoramas.LFRecordPanorama))]
        public class LFRecordInfo : LFRecordItem
        {
            [Key("recordItems")] public List<LFRecordItem> mRecordItems = new List<LFRecordItem>();

            public LFRecordInfo()
            {
            }
            /// <summary>
            /// The argument is not used, so this builds the same empty record as the parameterless
            /// constructor.
            /// </summary>
            public LFRecordInfo(LFObject lfObject) { }

            /// <summary>
            /// Keeps at most one item per Guid, and an object already present is skipped. The base
            /// onCreateRecordItem returns null, so a plain LFRecordInfo never gains items.
            /// </summary>
            public virtual void Add(LFObject lfObject)
            {
                var item = Find(lfObject);
                if (item == null)
                {
                    item = onCreateRecordItem(lfObject);

                    if (item != null) mRecordItems.Add(item);
                }
            }

            public virtual void Remove(LFObject lfObject)
            {
                var item = Find(lfObject);
                // Removes the first item carrying the object's Guid, which is the same item Find
                // returns.
                if (item != null) mRecordItems.Remove(item);
            }

            public virtual void Clear()
            {
                mRecordItems.Clear();
            }

            protected virtual LFRecordItem onCreateRecordItem(LFObject lfObject)
            {
                return null;
            }

            /// <summary>
            /// Performs a linear search that compares Guids and returns the first match, or null.
            /// lfObject must not be null.
            /// </summary>
            public LFRecordItem Find(LFObject lfObject)
            {
                LFRecordItem item = null;
                foreach (var record in mRecordItems)
                {
                    if (record.mGuid == lfObject.Guid)
                    {
                        item = record;
                        break;
                    }
                }
                return item;
            }
        }

        [Serializable]
        [MessagePackObject(false)]
        public class LFRecordPovs : LFRecordInfo
        {
            [Serializable]
            [MessagePackObject(false)]
            public class LFRecordPov : LFRecordItem
            {
                public LFRecordPov() { }
                public LFRecordPov(LFObject lfPOV) : base(lfPOV)
                {
                }
            }

            /// <summary>
            /// A null input yields null, which Add then skips.
            /// </summary>
            protected override LFRecordItem onCreateRecordItem(LFObject lfObject)
            {
                LFRecordPov item = null;
                if (lfObject != null)
                {
                    item = new LFRecordPov(lfObject);
                }
                return item;
            }
        }

        [Serializable]
        [MessagePackObject(false)]
        public class LFRecordPlayables : LFRecordInfo
        {
            [Serializable]
            [MessagePackObject(false)]
            public class LFRecordPlayable : LFRecordItem
            {
                public LFRecordPlayable() { }
                public LFRecordPlayable(LFObject lfPlayableDirector) : base(lfPlayableDirector) { }
            }

            protected override LFRecordItem onCreateRecordItem(LFObject lfObject)
            {
                LFRecordPlayable item = null;
                if (lfObject != null)
                {
                    item = new LFRecordPlayable(lfObject);
                }
                return item;
            }

        }

        [Serializable]
        [MessagePackObject(false)]
        public class LFRecordPanoramas : LFRecordInfo
        {
            [Serializable]
            [MessagePackObject(false)]
            public class LFRecordPanorama : LFRecordItem
            {
                public LFRecordPanorama() { }
                public LFRecordPanorama(LFObject lfObject) : base(lfObject) { }
            }
            protected override LFRecordItem onCreateRecordItem(LFObject lfObject)
            {
                LFRecordPanorama item = null;
                if (lfObject != null)
                {
                    item = new LFRecordPanorama(lfObject);
                }
                return item;
            }
        }
        #endregion


        [Key("povs")]
        public LFRecordPovs mRecordPovs = new LFRecordPovs();
        [Key("playables")]
        public LFRecordPlayables mRecordPlayables = new LFRecordPlayables();
        [Key("panoramas")]
        public LFRecordPanoramas mRecordPanoramas = new LFRecordPanoramas();

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
        }

        public void Add(LFObject lfObject)
        {
            if (lfObject == null) return;

            // The type comparison is exact, so an object of a type derived from LFPOV is not
            // recorded here.
            if (lfObject.GetType() == typeof(LFPOV))
            {
                mRecordPovs.Add(lfObject);
            }
        }

        public void Remvoe(LFObject lfObject)
        {
            if (lfObject == null) return;
            if (lfObject.GetType() == typeof(LFPOV))
            {
                mRecordPovs.Remove(lfObject);
            }
        }
    }

}

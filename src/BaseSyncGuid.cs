/*
 * Base record that keeps an object's Guid stable: Valid and SyncGuid forward to the overridable
 * OnValid and OnSyncGuid, and SyncGuid then marks the record Dirty, a flag that is never
 * serialized.
 */
using System;
using MessagePack;

namespace LightningEngine
{
    [MessagePackObject]
    public class BaseSyncGuid
    {
        private Guid m_Guid;
        [Key("guid")]
        public Guid Guid
        {
            get
            {
                return m_Guid;
            }
            set
            {
                m_Guid = value;
            }
        }

        private bool m_Dirty;
        [IgnoreMember]
        public bool Dirty
        {
            get
            {
                return m_Dirty;
            }
            set
            {
                m_Dirty = value;
            }
        }

        public BaseSyncGuid()
        {

        }
        
        /// <summary>
        /// A record built for a live object starts Dirty; the parameterless constructor leaves
        /// Dirty false.
        /// </summary>
        public BaseSyncGuid(Guid guid)
        {
            m_Guid = guid;
            Dirty = true;
        }

        public bool Valid(BaseSyncGuid other)
        {
            return OnValid(other);
        }

        public void SyncGuid(LFObject other)
        {
            OnSyncGuid(other);
            Dirty = true;
        }

        public virtual bool OnValid(BaseSyncGuid other)
        {
            return other.Guid.Equals(Guid);
        }

        public virtual void OnSyncGuid(LFObject other)
        {
            // The object's Guid is replaced, and the object marked Dirty, only when the two
            // differ.
            if (!other.Guid.Equals(Guid))
            {
                other.Guid = Guid;
                other.Dirty = true;
            }
        }
    }
}

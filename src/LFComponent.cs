/*
 * Links a component to its owning LFGameObject through both an object reference and that object's
 * Guid, and keeps an enabled flag whose changes notify listeners. The GameObject setter keeps the
 * reference and the id in step. The enabled flag is not saved, and OnDeserializing sets it to
 * true. When Guids are being resolved, OnFindGuidDeserializer registers setComponent for the owner
 * id. When the owner is found, setComponent searches ComponentIds for this component's Guid and
 * hands the component to DeserializeComponent at each matching index.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject(false)]
    public class LFComponent : LFObject
    {
        /// <summary>
        /// Listeners receive the component and its new enabled value, and are called only when the
        /// value actually changes.
        /// </summary>
        public delegate void EnableStateChangeListener(LFComponent component, bool enable);
        [NonSerialized]
        List<EnableStateChangeListener> m_EnableStateChangetListener = new List<EnableStateChangeListener>();


        /// <summary>
        /// This is the saved form of the owner link. Assigning it directly leaves mLFGameObject
        /// untouched, and the reference is filled in later by the resolution registered in
        /// OnFindGuidDeserializer.
        /// </summary>
        [Key("LFGameObjectId")]
        public Guid LFGameObjectId
        {
            get { return mLFGameObjectId; }
            set { mLFGameObjectId = value; }
        }

        [NonSerialized]
        LFGameObject mLFGameObject = null;


        [IgnoreMember]
        public LFGameObject GameObject
        {
            get { return mLFGameObject; }
            // Assigning null stores Guid.Empty, so the component is then saved without an owner.
            set { mLFGameObject = value;
                mLFGameObjectId = (value == null) ? Guid.Empty : value.Guid; }
        }

        Guid mLFGameObjectId = Guid.Empty;

        /// <summary>
        /// Not serialized, so every component starts enabled after loading; DataContractSerializer
        /// runs no field initializer, so OnDeserializing sets it.
        /// </summary>
        [NonSerialized]
        bool mEnable = true;

        [OnDeserializing]
        void OnDeserializing(StreamingContext context)
        {
            mEnable = true;
        }

        [IgnoreMember]
        public bool enabled
        {
            get { return mEnable; }
            set
            {
                // Assigning the current value returns early, so OnEnable and OnDisable run only on
                // a real transition.
                if (mEnable == value) return;

                mEnable = value;
                if (mEnable)
                {
                    OnEnable();
                }
                else
                {
                    OnDisable();
                }
            }
        }

        public LFComponent()
        {
        }

        public LFComponent(string dir_path, string file_name)
            : base(dir_path, file_name)
        {
        }

        public void AddEnableStateChangetListener(EnableStateChangeListener listener)
        {
            // The Contains check keeps one entry per delegate, so a listener added twice still
            // runs once per change. Removing a listener that is not present does nothing.
            if (!m_EnableStateChangetListener.Contains(listener))
            {
                m_EnableStateChangetListener.Add(listener);
            }
        }

        public void RemoveEnableStateChangetListener(EnableStateChangeListener listener)
        {
            m_EnableStateChangetListener.Remove(listener);
        }

        protected virtual void OnEnable()
        {
            // The list is NonSerialized and, unlike mEnable, is not reset in OnDeserializing, so
            // it can be null on an instance built without running field initializers.
            if (m_EnableStateChangetListener == null) return;
            // Listeners must not add or remove listeners during the callback, because changing a
            // List inside foreach throws InvalidOperationException.
            foreach (var enableChanged in m_EnableStateChangetListener)
            {
                enableChanged(this, mEnable);
            }
        }

        protected virtual void OnDisable()
        {
            if (m_EnableStateChangetListener == null) return;
            foreach (var enableChanged in m_EnableStateChangetListener)
            {
                enableChanged(this, mEnable);
            }
        }

        protected override void OnGetAllItem(HashSet<LFObject> allItems)
        {
            base.OnGetAllItem(allItems);
        }

        protected override void OnRefleshReffernceGuid()
        {
            base.OnRefleshReffernceGuid();
            // Reassigning through the setter recomputes mLFGameObjectId from the current object's
            // Guid. If GameObject is still null, the id becomes Guid.Empty.
            this.GameObject = GameObject;
        }

        protected override void OnFindGuidDeserializer(List<GuidDeserializer> deserializers)
        {
            base.OnFindGuidDeserializer(deserializers);
            // A component without an owner id has nothing to resolve, so it registers nothing.
            if (mLFGameObjectId.Equals(Guid.Empty)) return;

            deserializers.Add(new GuidDeserializer(mLFGameObjectId, new GuidSetter(setComponent)));
        }

        void setComponent(LFObject item, params object[] args)
        {
            var go = item as LFGameObject;
            if (go.ComponentIds != null)
            {
                // Every slot is scanned, so if this Guid appears at several indices,
                // DeserializeComponent runs once for each.
                for (int i = 0; i < go.ComponentIds.Length; i++)
                {
                    // guid match! 
                    if (go.ComponentIds[i].Equals(this.Guid))
                    {
                        go.DeserializeComponent(i, this);
                    }
                }
            }
        }
    }
}

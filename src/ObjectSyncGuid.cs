/*
 * Sync record for a game object: with the object's Guid it keeps the names of its ancestors and
 * one ComponentSyncGuid per component, in the object's component order. OnValid treats two records
 * as the same object when they agree on having parents and on component class ids index by index;
 * OnSyncGuid then copies the stored Guids back onto the object and its components.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine
{
    [MessagePackObject]
    public class ObjectSyncGuid : BaseSyncGuid
    {
        private string m_Hierarchy;
        [Key("hierarchy")]
        public string hierarchy
        {
            get
            {
                return m_Hierarchy;
            }
            set
            {
                m_Hierarchy = value;
            }
        }

        private List<ComponentSyncGuid> m_ComponentSyncGuids = new List<ComponentSyncGuid>();
        [Key("componentGuidSyncDb")]
        public List<ComponentSyncGuid> ComponentSyncGuids
        {
            get
            {
                return m_ComponentSyncGuids;
            }
            set
            {
                m_ComponentSyncGuids = value;
            }
        }

        public ObjectSyncGuid()
        {

        }

        public ObjectSyncGuid(LFGameObject object_item)
            :base(object_item.Guid)
        {
            m_Hierarchy = null;
            m_ComponentSyncGuids.Clear();
            // Walks from the direct parent to the root, so the nearest ancestor comes first: an
            // object under B under root A gets "/B/A", and a root object keeps null because the
            // loop never runs.
            for (LFTransform parent = object_item.Transform.GetParent(); parent != null; parent = parent.GetParent())
            {
                m_Hierarchy += "/"+parent.GameObject.Name;
            }
            for(int i=0;i< object_item.Components.Count;++i)
            {
                m_ComponentSyncGuids.Add(new ComponentSyncGuid(object_item.Components[i]));
            }
        }

        public override bool OnValid(BaseSyncGuid other)
        {
            bool ret = true;
            ObjectSyncGuid otherObjectGuid = other as ObjectSyncGuid;
            if (otherObjectGuid == null)
            {
                return false;
            }

            // Only whether each hierarchy is null is compared, not the text, so "/B/A" matches
            // "/X" but a root never matches a child; Guids are not compared at all.
            if( (m_Hierarchy == null && otherObjectGuid.hierarchy != null) ||
                (m_Hierarchy != null && otherObjectGuid.hierarchy == null) )
            {
                ret = false;
            }

            if(ret)
            {
                if ((m_ComponentSyncGuids == null && otherObjectGuid.ComponentSyncGuids != null) ||
                    (m_ComponentSyncGuids != null && otherObjectGuid.ComponentSyncGuids == null))
                {
                    ret = false;
                }
                if (ret && m_ComponentSyncGuids != null && otherObjectGuid.ComponentSyncGuids != null)
                {
                    // Counts must agree and class ids must match at each index, so the same
                    // components in another order fail; two empty lists match.
                    if (m_ComponentSyncGuids.Count != otherObjectGuid.ComponentSyncGuids.Count)
                    {
                        ret = false;
                    }
                    else
                    {
                        for (int i = 0; i < m_ComponentSyncGuids.Count; ++i)
                        {
                            if (m_ComponentSyncGuids[i].classId != otherObjectGuid.ComponentSyncGuids[i].classId)
                            {
                                ret = false;
                                break;
                            }
                        }
                    }
                }
            }
            return ret;
        }

        public override void OnSyncGuid(LFObject other)
        {
            base.OnSyncGuid(other);
            // other must be an LFGameObject; any other type leaves gameObject null and the loop
            // throws.
            LFGameObject gameObject = other as LFGameObject;
            for(int i=0;i< gameObject.Components.Count;++i)
            {
                // Components past the stored count keep their own Guid and are logged; stored
                // entries past the object's component count are ignored.
                if(ComponentSyncGuids.Count > i)
                {
                    gameObject.Components[i].Guid = ComponentSyncGuids[i].Guid;
                }
                else
                {
                    LFConvertUtil.LogError("ObjectSyncGuid:OnSyncGuid Error rangeException { GameObject.Name = "+ gameObject.Components[i].GameObject.Name + ", Component type = "+gameObject.Components[i] + "}");
                    continue;
                }
            }
        }
    }
}

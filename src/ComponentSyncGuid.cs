/*
 * Sync record for one component: its Guid plus the id FileIDUtil.Compute gives for its type, which
 * ObjectSyncGuid compares index by index between two component lists.
 */
using System;
using MessagePack;

namespace LightningEngine
{
    [MessagePackObject]
    public class ComponentSyncGuid : BaseSyncGuid
    {
        private int m_ClassId;
        [Key("classId")]
        public int classId
        {
            get
            {
                return m_ClassId;
            }
            set
            {
                m_ClassId = value;
            }
        }

        public ComponentSyncGuid()
        {

        }

        public ComponentSyncGuid(LFComponent component)
            :base(component.Guid)
        {
            m_ClassId = FileIDUtil.Compute(component.GetType());
        }
    }
}

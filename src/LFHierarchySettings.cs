/*
 * Holds a serializable list of Guids stored under the key pickable, starting empty.
 */
using MessagePack;
using System;
using System.Collections.Generic;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject(false)]
    public class LFHierarchySettings
    {
        [Key("pickable")]
        public List<Guid> mPickable = new List<Guid>();
    }
}

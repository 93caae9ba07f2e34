/*
 * Keeps the stable Guids of the objects in one prefab or asset set, so objects that come back with
 * new Guids can be given their earlier ones. In Name mode records are grouped by object name and
 * Add reuses the first record in the group whose OnValid accepts the new object's record; in Guid
 * mode a record is reused only for the same Guid. The Guid-keyed lookups are not serialized and
 * are rebuilt on Load and Save. Records reused or created are marked Dirty, and Save drops
 * Name-mode game-object records not marked since the last save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MessagePack;

namespace LightningEngine
{
    [MessagePackObject]
    public class PrefabSyncGuid : BaseSyncGuid
    {
        /// <summary>
        /// Name-mode store: each name maps to every record filed under it, in the order added.
        /// </summary>
        private Dictionary<string, List<BaseSyncGuid>> m_NameToSyncGuids = new Dictionary<string, List<BaseSyncGuid>>();
        [Key("objectGuidSyncDb")]
        public Dictionary<string, List<BaseSyncGuid>> NameToSyncGuids
        {
            get
            {
                return m_NameToSyncGuids;
            }
            set
            {
                m_NameToSyncGuids = value;
            }
        }
        private List<BaseSyncGuid> m_SyncGuids = new List<BaseSyncGuid>();
        [Key("guidToSyncGuid")]
        public List<BaseSyncGuid> SyncGuids
        {
            get
            {
                return m_SyncGuids;
            }
            set
            {
                m_SyncGuids = value;
            }
        }

        public enum KeyType
        {
            Name,
            Guid
        };
        private KeyType m_KeyType;
        [Key("keyType")]
        public KeyType Key
        {
            get
            {
                return m_KeyType;
            }
            set
            {
                m_KeyType = value;
            }
        }
        /// <summary>
        /// Not serialized; rebuilt by reconstructGuidToSyncGuidDatabase and kept in step by Add and
        /// Remove.
        /// </summary>
        private Dictionary<Guid, BaseSyncGuid> m_GuidToSyncGuid = new Dictionary<Guid, BaseSyncGuid>();
        /// <summary>
        /// Guid to the name a record was filed under; filled only in Name mode, which is why Update
        /// does nothing in Guid mode.
        /// </summary>
        private Dictionary<Guid, string> m_GuidToName = new Dictionary<Guid, string>();

        public PrefabSyncGuid()
        {

        }

        public PrefabSyncGuid(Guid _guid, KeyType keyType)
            :base(_guid)
        {
            m_KeyType = keyType;
        }

        /// <summary>
        /// Reads a file written by Save and rebuilds its lookups; null when there is no file.
        /// </summary>
        public static PrefabSyncGuid Load(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            PrefabSyncGuid syncGuid = MessagePackSerializer.Deserialize<PrefabSyncGuid>(File.ReadAllBytes(path), LFConvertUtil.Options);
            syncGuid.reconstructGuidToSyncGuidDatabase();
            return syncGuid;
        }

        /// <summary>
        /// Writes the records in LFConvertUtil's MessagePack format, which keeps each record's
        /// type.
        /// </summary>
        public void Save(string path)
        {
            // Pruning must come before the rebuild so dropped records leave the lookups too.
            // Path.GetDirectoryName gives an empty string for a bare file name, which
            // Directory.CreateDirectory rejects, so path needs a directory part.
            Dirty = false;
            removeNotUsedSyncGuid();
            reconstructGuidToSyncGuidDatabase();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, MessagePackSerializer.Serialize(this, LFConvertUtil.Options));
        }

        private void removeNotUsedSyncGuid()
        {
            // Iterates a copy so groups can be removed from m_NameToSyncGuids inside the loop; the
            // lists themselves are shared, so RemoveAt edits the real groups.
            Dictionary<string, List<BaseSyncGuid>> copySyncGuids = new Dictionary<string, List<BaseSyncGuid>>();
            foreach (KeyValuePair<string, List<BaseSyncGuid>> kvp in m_NameToSyncGuids)
            {
                copySyncGuids.Add(kvp.Key, kvp.Value);
            }
            foreach (KeyValuePair<string, List<BaseSyncGuid>> kvp in copySyncGuids)
            {
                for (int i = 0; i < kvp.Value.Count; ++i)
                {
                    // The exact type check spares AssetSyncGuid records; a kept record's Dirty is
                    // cleared, so it must be touched again before the next save to survive. E.g. a
                    // group of [used object, untouched object, untouched asset] becomes [used
                    // object, untouched asset], both no longer Dirty.
                    if (!kvp.Value[i].Dirty && kvp.Value[i].GetType() == typeof(ObjectSyncGuid) )
                    {
                        LFConvertUtil.Log("PrefabSyncGuid:RemoveNotUsingSyncGuid remove because not use { guid = " + kvp.Value[i].Guid + ", name = " + kvp.Key + "}", 1);
                        kvp.Value.RemoveAt(i);
                        // Steps back so the element that slid into index i is checked.
                        --i;
                    }
                    else
                    {
                        kvp.Value[i].Dirty = false;
                    }
                }
                if (kvp.Value.Count == 0)
                {
                    m_NameToSyncGuids.Remove(kvp.Key);
                }
            }
        }

        private void reconstructGuidToSyncGuidDatabase()
        {
            // In Name mode the groups are the source: m_SyncGuids is emptied and not refilled, so
            // only the groups reach the file, and a duplicate Guid keeps its first record in the
            // lookups while staying in its group.
            if(m_KeyType == KeyType.Name)
            {
                m_SyncGuids.Clear();
                m_GuidToSyncGuid.Clear();
                m_GuidToName.Clear();
                foreach (KeyValuePair<string, List<BaseSyncGuid>> kvp in m_NameToSyncGuids)
                {
                    for (int i = 0; i < kvp.Value.Count; ++i)
                    {
                        if (!m_GuidToSyncGuid.ContainsKey(kvp.Value[i].Guid))
                        {
                            m_GuidToSyncGuid.Add(kvp.Value[i].Guid, kvp.Value[i]);
                            m_GuidToName.Add(kvp.Value[i].Guid, kvp.Key);
                        }
                        else
                        {
                            LFConvertUtil.LogError("PrefabSyncGuid:reconstructGuidToObjectSyncGuidDatabase already add { guid = " + kvp.Value[i].Guid + ", name = " + kvp.Key + "}");
                        }
                    }
                }
            }
            else
            {
                // In Guid mode m_SyncGuids is the source and the name groups are emptied, so
                // pruning in Save has nothing to remove.
                m_NameToSyncGuids.Clear();
                m_GuidToName.Clear();
                m_GuidToSyncGuid.Clear();
                foreach (BaseSyncGuid syncGuid in m_SyncGuids)
                {
                    if (!m_GuidToSyncGuid.ContainsKey(syncGuid.Guid))
                    {
                        m_GuidToSyncGuid.Add(syncGuid.Guid, syncGuid);
                    }
                    else
                    {
                        LFConvertUtil.LogError("PrefabSyncGuid:reconstructGuidToObjectSyncGuidDatabase already add { guid = " + syncGuid.Guid + ", value = " + syncGuid + "}");
                    }
                }
            }
        }

        public BaseSyncGuid Add(LFObject lfObject)
        {
            bool findSyncGuid = false;
            BaseSyncGuid syncGuid = null;
            List<BaseSyncGuid> syncGuids = null;

            // An LFGameObject gets an ObjectSyncGuid and an LFAsset an AssetSyncGuid, built from
            // the object as it is now; this candidate is kept only when no stored record matches.
            LFGameObject gameObject = lfObject as LFGameObject;
            LFAsset asset = lfObject as LFAsset;

            if (gameObject != null)
            {
                syncGuid = new ObjectSyncGuid(gameObject);
            }
            else if( asset != null )
            {
                syncGuid = new AssetSyncGuid(asset);
            }

            if(m_KeyType == KeyType.Name)    //Prefab以下のオブジェクトの場合
            {
                if (m_NameToSyncGuids.TryGetValue(lfObject.Name, out syncGuids))
                {
                    for (int i = 0; i < syncGuids.Count; ++i)
                    {
                        // The stored record judges the candidate through its own OnValid, and the
                        // first that accepts wins.
                        if (syncGuids[i].Valid(syncGuid))
                        {
                            syncGuid = syncGuids[i];
                            findSyncGuid = true;
                            break;
                        }
                    }
                }
                else
                {
                    // The first object with this name creates the group.
                    syncGuids = new List<BaseSyncGuid>();
                    m_NameToSyncGuids.Add(lfObject.Name, syncGuids);
                }
                if (findSyncGuid == false)
                {
                    // Every new record has its name recorded, so Update can re-file it.
                    syncGuids.Add(syncGuid);
                    m_GuidToName.Add(lfObject.Guid, lfObject.Name);
                }
            }
            else        //Asset以下のオブジェクトの場合
            {
                BaseSyncGuid findSyncGuidObject = null;
                if (m_KeyType == KeyType.Guid && m_GuidToSyncGuid.TryGetValue(lfObject.Guid, out findSyncGuidObject)) //同じGuidの場合
                {
                    findSyncGuid = true;
                    syncGuid = findSyncGuidObject;
                }
            }

            if (findSyncGuid)
            {
                // Reuse pushes the stored Guid onto the object and marks the record Dirty, keeping
                // it through the next Save. E.g. a re-created "Cube" with a new Guid and the same
                // component types as a stored "Cube" gets the stored Guid back.
                syncGuid.SyncGuid(lfObject);
            }
            else
            {
                // Dictionary.Add throws if the object's Guid is already a key, so the object must
                // not be recorded yet; GenerateGuid checks Find first.
                m_GuidToSyncGuid.Add(lfObject.Guid, syncGuid);
                m_SyncGuids.Add(syncGuid);
                Dirty = true;
            }
            return syncGuid;
        }

        public void Remove(LFObject lfObject)
        {
            // Nothing is removed unless a group exists under the object's current Name; that is
            // why Update puts the old name back before calling Remove.
            BaseSyncGuid syncGuid = Find(lfObject.Guid);
            if (syncGuid != null)
            {
                List<BaseSyncGuid> syncGuids = null;
                if (m_NameToSyncGuids.TryGetValue(lfObject.Name, out syncGuids))
                {
                    syncGuids.Remove(syncGuid);

                    if (syncGuids.Count == 0)
                    {
                        m_NameToSyncGuids.Remove(lfObject.Name);
                    }
                    m_SyncGuids.Remove(syncGuid);
                    m_GuidToSyncGuid.Remove(lfObject.Guid);
                    m_GuidToName.Remove(lfObject.Guid);
                    LFConvertUtil.Log(" RemoveGuid { item " + lfObject.Name + ", guid " + lfObject.Guid + ", m_GuidToSyncGuid count = " + m_GuidToSyncGuid.Count + ", m_GuidToName count = " + m_GuidToName.Count + ", m_SyncGuids count = " + m_SyncGuids.Count, 1);
                    Dirty = true;
                }
            }
        }

        public BaseSyncGuid Find(Guid guid)
        {
            BaseSyncGuid syncGuid = null;
            m_GuidToSyncGuid.TryGetValue(guid, out syncGuid);
            return syncGuid;
        }
        
        public void Update(LFObject lfObject)
        {
            BaseSyncGuid syncGuid = Find(lfObject.Guid);
            if (syncGuid != null)
            {
                string name;
                if (m_GuidToName.TryGetValue(lfObject.Guid, out name))
                {
                    AssetSyncGuid aSyncGuid = syncGuid as AssetSyncGuid;
                    if ( !name.Equals(lfObject.Name) || ( aSyncGuid!=null && aSyncGuid.Path != lfObject.RelativeDirectoryName) )
                    {
                        // Remove looks up the group by the current Name, so the old name is
                        // restored for that call; Add then files the object under its new name and
                        // may adopt a matching record's Guid there.
                        string newName = lfObject.Name;
                        lfObject.Name = name;
                        Remove(lfObject);
                        lfObject.Name = newName;
                        syncGuid = Add(lfObject);
                        aSyncGuid = syncGuid as AssetSyncGuid;
                        if(aSyncGuid != null)
                        {
                            LFConvertUtil.Log("PrefabSyncGuid::Update { name = " + lfObject.Name + ", path = " + aSyncGuid.Path + ", guid = " + lfObject.Guid + "}", 1);
                        }
                    }
                }
            }
        }

        public void GenerateGuid(LFObject lfObject)
        {
            // A known Guid has its stored data copied back onto the object, which also marks the
            // record in use; an unknown one goes to Add, which in Name mode may still match by
            // name.
            BaseSyncGuid syncGuid = Find(lfObject.Guid);

            if(syncGuid != null)
            {
                syncGuid.SyncGuid(lfObject);
            }
            else
            {
                Add(lfObject);
            }
        }

        /// <summary>
        /// Joins the object's name and then each Transform name up through Parent, each prefixed
        /// with the directory separator, nearest first; any type other than exactly LFGameObject
        /// gives just its name.
        /// </summary>
        private string getPath(LFObject lfObject)
        {
            string path=null;
            if (lfObject.GetType() == typeof(LFGameObject))
            {
                LFTransform trans = ((LFGameObject)lfObject).Transform;
                List<string> pathStrings=new List<string>();
                pathStrings.Add(lfObject.Name);
                while (trans != null)
                {
                    pathStrings.Add(trans.Name);
                    trans = trans.Parent;
                }

                foreach(string pathString in pathStrings)
                {
                    path += Path.DirectorySeparatorChar + pathString;
                }
            }
            else
            {
                path = lfObject.Name;
            }
            return path;
        }
    }
}

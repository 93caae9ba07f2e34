/*
 * Caches one PrefabSyncGuid per prefab Guid, reading each lazily from a .meta file under
 * LightningPath.ARTIFACTS_METADATA and writing all of them back in Save. Objects of LFAsset
 * subclasses that are not metadata are filed under Guid.Empty instead of a prefab's Guid, so they
 * share one entry. GeneratePrefabSyncGuid creates missing entries; UpdatePrefabSyncGuid and
 * RemovePrefabElementGuid act only on existing ones.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LightningEngine
{
    public class PrefabSyncGuidDatabase
    {
        private Dictionary<Guid, PrefabSyncGuid> m_PrefabSyncGuids = new Dictionary<Guid, PrefabSyncGuid>();

        public PrefabSyncGuidDatabase()
        {

        }

        /// <summary>
        /// Files are spread over folders named by the first two characters of the Guid string: a
        /// Guid whose string starts with "3f" goes in folder 3f, as the full string plus ".meta".
        /// </summary>
        public string GetLocalFilePath(Guid guid)
        {
            return LightningPath.ARTIFACTS_METADATA + Path.DirectorySeparatorChar + guid.ToString().Substring(0, 2) + Path.DirectorySeparatorChar + guid.ToString() +".meta";
        }

        /// <summary>
        /// Writes each entry to GetLocalFilePath of its Guid under the project.
        /// </summary>
        public void Save()
        {
            // Every cached entry is written, changed or not; Clear drops the cache without
            // writing.
            foreach (KeyValuePair<Guid, PrefabSyncGuid> kvp in m_PrefabSyncGuids)
            {
                kvp.Value.Save(LightningPath.ConvertRelativeToAbsolutePath(GetLocalFilePath(kvp.Key)));
            }
        }

        public void Clear()
        {
            m_PrefabSyncGuids.Clear();
        }

        /// <summary>
        /// The entry held here, else the one saved for the Guid, which is then held; null when
        /// neither exists.
        /// </summary>
        public PrefabSyncGuid Load(Guid prefabGuid)
        {
            PrefabSyncGuid syncGuid=null;
            if (!m_PrefabSyncGuids.TryGetValue(prefabGuid, out syncGuid))
            {
                syncGuid = PrefabSyncGuid.Load(LightningPath.ConvertRelativeToAbsolutePath(GetLocalFilePath(prefabGuid)));
                if (syncGuid != null)
                {
                    m_PrefabSyncGuids.Add(prefabGuid, syncGuid);
                }
            }

            if (syncGuid != null)
            {
                // Set even for a cached entry, so every successful lookup here marks it.
                syncGuid.Dirty = true;
            }

            return syncGuid;
        }

        public void RemovePrefabElementGuid(LFObject item)
        {
            // Always the shared Guid.Empty entry, so objects filed under a prefab's own Guid are
            // not removed here.
            PrefabSyncGuid objectSyncGuid = Load(Guid.Empty);

            if( objectSyncGuid!=null)
            {
                objectSyncGuid.Remove(item);
            }
        }

        public void UpdatePrefabSyncGuid(Guid prefabGuid, LFObject lfObject)
        {
            PrefabSyncGuid objectSyncGuid = Load(ref prefabGuid , lfObject);
            if (objectSyncGuid!=null)
            {
                objectSyncGuid.Update(lfObject);
            }
        }

        public PrefabSyncGuid Load(ref Guid prefabGuid , LFObject lfObject)
        {
            // IsSubclassOf is false for LFAsset itself; since prefabGuid is passed by ref, the
            // caller's variable becomes Guid.Empty as well.
            if (lfObject.GetType().IsSubclassOf(typeof(LFAsset)) && !lfObject.IsMetaData())
            {
                prefabGuid = Guid.Empty;
            }

            return Load(prefabGuid);
        }

        public void GeneratePrefabSyncGuid(Guid prefabGuid, LFObject lfObject , PrefabSyncGuid.KeyType keyType)
        {
            PrefabSyncGuid objectSyncGuid = Load(ref prefabGuid , lfObject);
            if (objectSyncGuid == null)
            {
                // Created under the possibly redirected Guid, where the next Load will look;
                // keyType matters only here, so an existing entry keeps its own.
                objectSyncGuid = new PrefabSyncGuid(prefabGuid , keyType);
                m_PrefabSyncGuids.Add(prefabGuid, objectSyncGuid);
            }
            objectSyncGuid.GenerateGuid(lfObject);
        }
    }
}

/*
 * Scene asset extending LFPrefab with a camera position and rotation, a list of prefab instances,
 * and four settings objects for hierarchy, POVs, playables and recording. Each settings getter
 * creates an empty object when its field is null, so none of them returns null, even after loading
 * data that lacks those keys. Root objects are kept sorted by Transform.RootOrder as they are
 * added.
 */
using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject(false)]
    public class LFScene : LFPrefab
    {
        #region member variables
        [Key("camPosition")]
        public LFVector3 mCameraPosition;
        [Key("camRotation")]
        public LFQuaternion mCameraRotation;

        private LFHierarchySettings m_HierarchySettings;

        private LFPOVSettings       m_POVSettings;
        private LFPlayableSettings  m_PlayableSettings;
        private LFRecordSettings    m_RecordSettings;

        #endregion

        [Key("prefabInstances")]
        public List<LFPrefabInstance> PrefabInstances
        {
            get { return mPrefabInstances; }
            set { mPrefabInstances = value; }
        }

        [Key("recordSettings")]
        public LFRecordSettings RecordSettings
        {
            get
            {
                if (m_RecordSettings == null) m_RecordSettings = new LFRecordSettings();
                return m_RecordSettings;
            }
            set { m_RecordSettings = value; }
        }

        [Key("playableSettings")]
        public LFPlayableSettings PlayableSettings
        {
            get { 
                if (m_PlayableSettings == null) m_PlayableSettings = new LFPlayableSettings();
                return m_PlayableSettings; 
            }
            set { m_PlayableSettings = value; }
        }

        [Key("hierarchySettings")]
        public LFHierarchySettings HierarchySettings
        {
            get {
                if (m_HierarchySettings == null) m_HierarchySettings = new LFHierarchySettings();
                return m_HierarchySettings;
            }
            set
            {
                m_HierarchySettings = value;
            }
        }

        [Key("povSettings")]
        public LFPOVSettings POVSettings
        {
            get {
                if (m_POVSettings == null) m_POVSettings = new LFPOVSettings();
                return m_POVSettings; 
            }
            set { m_POVSettings = value; }
        }

        List<LFPrefabInstance> mPrefabInstances = new List<LFPrefabInstance>();

        public LFScene() { }

        /// <summary>
        /// After the base constructor, the relative directory is set and the file name becomes
        /// fileName passed through CheckFileNameIllegalstring with GetExtension appended. Name
        /// keeps the unmodified fileName, and Init runs last, once these are set.
        /// </summary>
        public LFScene(string dir_path, string fileName)
            : base(dir_path, fileName)
        {
            this.SetRelativeDirectoryName(dir_path,true,true);
            this.m_FileName = LFConvertUtil.CheckFileNameIllegalstring(fileName) + this.GetExtension();
            this.Name = fileName;

            Init();
        }

        public override bool IsMetaData()
        {
            return false;
        }

        public override string GetExtension()
        {
            return LFObject.LIGHTNING_EXTENSION.SCENE;
        }

        public override void addRootObjectItem(LFGameObject item)
        {
            // Duplicates are ignored, and each new item triggers a full ascending re-sort by
            // RootOrder. For example, orders 5 and 2 give 5 - 2 = 3 > 0, so the item with order 2
            // comes first.
            if (!RootObjects.Contains(item))
            {
                RootObjects.Add(item);
                RootObjects.Sort(delegate (LFGameObject a, LFGameObject b)
                            { return a.Transform.RootOrder - b.Transform.RootOrder; });
            }
        }

        public void AddPrefabInstance(LFPrefabInstance prefab_instance)
        {
            // Null is ignored, and a null list is recreated because the PrefabInstances setter can
            // assign null. Duplicates are not added.
            if (prefab_instance == null)return;
            if (mPrefabInstances == null)
            {
                mPrefabInstances = new List<LFPrefabInstance>();
            }
            if (! mPrefabInstances.Contains(prefab_instance)) { 
                mPrefabInstances.Add(prefab_instance);
            }
        }

        public void RemovePrefabInstance(LFPrefabInstance prefabInstance)
        {
            // When either value is null there is nothing to remove.
            if (prefabInstance == null || mPrefabInstances == null) return;
            mPrefabInstances.Remove(prefabInstance);
        }
    }
}

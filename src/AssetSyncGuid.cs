/*
 * Sync record for an asset: besides the Guid held by BaseSyncGuid it keeps the id
 * FileIDUtil.Compute gives for the asset's type and the asset's RelativeDirectoryName, both
 * serialized.
 */
using System;
using MessagePack;

namespace LightningEngine
{
    [MessagePackObject]
    public class AssetSyncGuid : BaseSyncGuid
    {
        private int m_ClassId;
        [Key("classId")]
        public int ClassId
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

        private string m_Path;
        [Key("path")]
        public string Path
        {
            get
            {
                return m_Path;
            }
            set
            {
                m_Path = value;
            }
        }

        public AssetSyncGuid()
        {

        }

        public AssetSyncGuid(LFAsset asset)
            :base(asset.Guid)
        {
            m_ClassId = FileIDUtil.Compute(asset.GetType());
            m_Path = asset.RelativeDirectoryName;
        }

        /// <summary>
        /// Guids are not compared: a match needs another AssetSyncGuid with the same class id, and
        /// the same Path unless this record's Path is null or empty, which matches any path.
        /// </summary>
        public override bool OnValid(BaseSyncGuid other)
        {
            AssetSyncGuid otherAssetGuid = other as AssetSyncGuid;
            return otherAssetGuid != null && m_ClassId == otherAssetGuid.ClassId && (string.IsNullOrEmpty(m_Path) || m_Path.Equals(otherAssetGuid.Path));
        }
    }
}

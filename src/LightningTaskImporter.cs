using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace LightningEngine
{
    /// <summary>
    /// Importer made by LightningSyncManager: it takes an item's object, or deserializes its bytes
    /// or its file, on a task when async and inline otherwise.
    /// </summary>
    public class LightningTaskImporter : LightningImporter
    {
        public override bool import(ImportItem item)
        {
            base.import(item);
            if (mIsAsync)
            {
                Task.Run(() => importItem(item));
            }
            else
            {
                importItem(item);
            }
            return true;
        }

        /// <summary>
        /// A file keeps its place: its RelativeDirectoryName and FileName come from the path, so
        /// GetAbsolutePath gives the path back. A missing or unreadable file, or bytes that don't
        /// deserialize, are reported as an error.
        /// </summary>
        private void importItem(ImportItem item)
        {
            LFObject lfObject = item.mLFObject;
            try
            {
                if (lfObject == null && item.mInstanceData != null)
                {
                    lfObject = LFConvertUtil.Deserialize(item.mInstanceData);
                }
                else if (lfObject == null && item.mPath != null)
                {
                    lfObject = LFConvertUtil.Deserialize(File.ReadAllBytes(item.mPath));
                    if (lfObject != null)
                    {
                        int fileIndex = item.mPath.LastIndexOf(Path.DirectorySeparatorChar);
                        string dir = item.mPath.Substring(0, Math.Max(fileIndex, 0));
                        string projectDir = LightningPath.PROJECT + Path.DirectorySeparatorChar;
                        if (dir.StartsWith(projectDir))
                        {
                            dir = dir.Substring(projectDir.Length);
                        }
                        lfObject.SetRelativeDirectoryName(dir, false);
                        lfObject.FileName = item.mPath.Substring(fileIndex + 1);
                    }
                }
            }
            catch (Exception e)
            {
                LFConvertUtil.LogError("LightningTaskImporter::import " + item.mPath + " " + e);
                lfObject = null;
            }

            if (lfObject == null)
            {
                OnImportError();
                return;
            }

            lfObject.DeserializePostProcess(true);
            OnImportCompleted(new List<LFObject>() { lfObject });
        }
    }
}

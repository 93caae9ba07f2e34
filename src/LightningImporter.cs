/*
 * Base class for importers. import only stores the ImportItem, an LFObject with a path and a byte
 * array, and returns true; subclasses do the work and report through OnImportCompleted or
 * OnImportError. Each notification calls every registered listener synchronously, in the order
 * added, on the thread that raised it.
 */
using System.Collections.Generic;
using System.Threading;

namespace LightningEngine
{
    public class ImportItem
    {
        public LFObject mLFObject;
        public string mPath;
        public byte[] mInstanceData;
    };
    public class LightningImporter
    {
        public delegate void OnImportCompletedListener(LightningImporter importer, List<LFObject> lfObjects);
        public delegate void OnImportErrorListener(LightningImporter importer);
        protected ImportItem mImportItem;
        private SynchronizationContext mMainContext;
        protected List<OnImportErrorListener> mOnErrorCompletedListeners = new List<OnImportErrorListener>();
        protected List<OnImportCompletedListener> mOnImportCompletedListeners = new List<OnImportCompletedListener>();
        /// <summary>
        /// True unless SetAsync changes it; being protected, only subclasses can read it.
        /// </summary>
        protected bool mIsAsync = true;

        public LightningImporter()
        {
            // SynchronizationContext.Current is null on threads without one, so mMainContext
            // depends on the thread that builds the importer.
            mMainContext = SynchronizationContext.Current;
        }

        public virtual bool import(ImportItem importItem)
        {
            this.mImportItem = importItem;
            return true;
        }

        public void SetAsync(bool is_async)
        {
            mIsAsync = is_async;
        }

        /// <summary>
        /// A listener already registered is not added again, so it runs at most once per
        /// notification.
        /// </summary>
        public void AddOnImportCompletedListener(OnImportCompletedListener listener)
        {
            if (!mOnImportCompletedListeners.Contains(listener))
            {
                mOnImportCompletedListeners.Add(listener);
            }
        }

        /// <summary>
        /// Removing a listener that is not registered does nothing.
        /// </summary>
        public void RemoveOnImportCompletedListener(OnImportCompletedListener listener)
        {
            mOnImportCompletedListeners.Remove(listener);
        }

        public void AddOnImportErrorListener(OnImportErrorListener listener)
        {
            if (!mOnErrorCompletedListeners.Contains(listener))
            {
                mOnErrorCompletedListeners.Add(listener);
            }
        }

        public void RemoveOnErrorCompletedListener(OnImportErrorListener listener)
        {
            mOnErrorCompletedListeners.Remove(listener);
        }

        /// <summary>
        /// The item from the latest import call, or null before the first.
        /// </summary>
        public ImportItem getImportItem()
        {
            return mImportItem;
        }

        protected void OnImportCompleted(List<LFObject> lfObjects)
        {
            emitOnImportCompleted(lfObjects);
        }

        protected void OnImportError()
        {
            for (int i = 0; i < mOnErrorCompletedListeners.Count; ++i)
            {
                mOnErrorCompletedListeners[i](this);
            }
        }

        private void emitOnImportCompleted(List<LFObject> lfObjects)
        {
            for (int i = 0; i < mOnImportCompletedListeners.Count; ++i)
            {
                mOnImportCompletedListeners[i](this, lfObjects);
            }
        }
    };
}

/*
 * Writes a list of LFObject instances on a thread-pool task and reports the outcome to registered
 * listeners. fileWrite returns to its caller once the task starts; in FILE mode each object's
 * Write(false) runs in list order, then the listeners are called on the worker thread with the
 * list, the mode and whether no exception occurred. A null or empty list is reported at once on
 * the calling thread, with a null list and false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LightningEngine
{
    public class LightningFileWriter
    {
        public enum WriteMode
        {
            FILE,
            MEMORY,
        };

        public delegate void OnFileWriteCompletedListener(
            LightningFileWriter exporter,
            List<LFObject> lfObjects,
            WriteMode writeMode,
            bool success);

        protected List<OnFileWriteCompletedListener> mOnFileWriteCompletedListeners =
            new List<OnFileWriteCompletedListener>();

        public LightningFileWriter()
        {

        }

        /// <summary>
        /// Being async void, it gives callers nothing to await or catch; completion is seen only
        /// through the listeners.
        /// </summary>
        public async void fileWrite(List<LFObject> lfObjects, WriteMode writeMode)
        {
            if (lfObjects == null || lfObjects.Count == 0)
            {
                LFConvertUtil.LogError(" item = null ");
                for (int i = 0; i < mOnFileWriteCompletedListeners.Count; ++i)
                {
                    mOnFileWriteCompletedListeners[i](this, null, writeMode, false);
                }
            }
            else
            {
                await Task.Run(() =>
                {
                    bool succeeded = true;
                    try
                    {
                        switch (writeMode)
                        {
                            case WriteMode.FILE:
                            {
                                // The first exception ends the loop, leaving later objects
                                // unwritten, and the listeners get false.
                                foreach (LFObject lfObject in lfObjects)
                                {
                                    lfObject.Write(false);
                                }
                            }
                                break;
                            case WriteMode.MEMORY:
                            {
                                
                            }
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        LFConvertUtil.LogError(" fileWrite " + e);
                        succeeded = false;
                    }
                    finally
                    {
                        // Called from finally, so listeners hear about every non-empty call,
                        // failed or not.
                        for (int i = 0; i < mOnFileWriteCompletedListeners.Count; ++i)
                        {
                            mOnFileWriteCompletedListeners[i](this, lfObjects, writeMode, succeeded);
                        }
                    }
                }).ConfigureAwait(false);
            }
        }

        public void AddOnFileWriteCompletedListener(OnFileWriteCompletedListener listener)
        {
            // Delegates compare equal when they wrap the same method and target, so registering
            // one twice is ignored.
            if (!mOnFileWriteCompletedListeners.Contains(listener))
            {
                mOnFileWriteCompletedListeners.Add(listener);
            }
        }

        public void removeOnExportCompletedListener(OnFileWriteCompletedListener listener)
        {
            mOnFileWriteCompletedListeners.Remove(listener);
        }
    }
}

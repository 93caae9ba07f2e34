/*
 * Runs the server half of a pipe pair on a background task, mirroring NamedPipeClient: it hosts
 * the read server named pipeName and blocks until the peer connects, then connects its write
 * stream to the peer's pipeName + "receive" server and runs the shared message loop. Connect
 * timeouts and errors are retried; the task ends on Stop or when accepting a client throws, and
 * restarts itself otherwise.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace LightningEngine
{
    public class NamedPipeServer : NamedPipeBase
    {
        private bool mIsRunTask;

        /// <summary>
        /// 開始
        /// </summary>
        /// <param name="pipeName">ベース名</param>
        public override void Start(string pipeName)
        {
            LFConvertUtil.Log("Server : pipeName " + pipeName+" Start mIsRunTask " + mIsRunTask.ToString(), 1);
            // Set from the accept step and set to false when it throws; false ends the loop and
            // prevents the restart at the end.
            var success = false;
            if (!mIsRunTask)
            {
                mIsRunTask = true;

                base.Start(pipeName);

                LFConvertUtil.Log("Server : pipeName=" + pipeName+" Start スレッドID "+Thread.CurrentThread.ManagedThreadId, 1);
                Task.Run(async () =>
                {
                    while (!mIsTerminated)
                    {
                        // Skipped on passes that only retry the outgoing connect, so the already
                        // accepted peer is kept; the write stream is still replaced below.
                        if (mNamedPipeWriteStream == null)
                        {
                            // Drops the previous read server before creating one under the same
                            // name.
                            closeReadStream();

                            try
                            {
                                LFConvertUtil.Log("Sever : pipeName=" + pipeName+ " WaitForConnection スレッドID:" + Thread.CurrentThread.ManagedThreadId, 1);

                                success = createReadStreamWait(pipeName);
                                    
                                LFConvertUtil.Log("Sever : pipeName=" + pipeName+ " Client conneted スレッドID:" + Thread.CurrentThread.ManagedThreadId, 1);

                                 // The peer creates its receive server only after its own connect
                                 // succeeds, so the outgoing connect below may need retries; this
                                 // pause comes first.
                                 await Task.Delay(100);
                            }
                            catch (System.Exception e)
                            {
                                LFConvertUtil.Log(e, 1);
                                success = false;
                            }
                        }

                        closeWriteStream();

                        if (mNamedPipeWriteStream == null)
                        {
                            try
                            {
                                // Connects back to the server the client hosts at pipeName +
                                // "receive".
                                createWritetSream(pipeName+"receive");
                            }
                            catch (Exception e)
                            {
                                LFConvertUtil.LogError(e);
                                continue;
                            }
                        }

                        LFConvertUtil.Log("Server : pipeName=" + pipeName +" try connect スレッドID : " + Thread.CurrentThread.ManagedThreadId, 1);
                        if (!mNamedPipeWriteStream.IsConnected)
                        {
                            try
                            {
                                mNamedPipeWriteStream.Connect(100);
                            }
                            catch (System.ComponentModel.Win32Exception e)
                            {
                                await Task.Delay(100);

                                // For this one HResult the write stream is closed at once; other
                                // Win32Exceptions just retry after the 100 ms delay.
                                if (e.HResult.Equals(-2147467259))//-2147467259 = 0x80004005
                                {
                                    closeWriteStream();
                                    continue;

                                }
                                continue;
                            }
                            catch (System.TimeoutException)
                            {
                                // Timeouts retry at once with the same accepted peer.
                                continue;
                            }
                            catch (System.Exception e)
                            {
                                LFConvertUtil.LogError("Server : pipeName=" + pipeName +" exception 1 :"+e.Message);
                                continue;
                            }
                        }
     

                        if (mNamedPipeWriteStream.IsConnected)
                        {
                            LFConvertUtil.Log("Server : pipeName=" + pipeName + " start RunningAsync スレッドID:" + Thread.CurrentThread.ManagedThreadId, 0);
                            try
                            {
                                // Returns when the connection fails or Stop clears mIsConnected;
                                // both streams have then been closed, so the next pass accepts a
                                // new client.
                                await RunningAsync().ConfigureAwait(false);
                            }
                            catch (Exception e)
                            {
                                LFConvertUtil.LogError(e);
                            }
                            LFConvertUtil.Log("Sever : pipeName=" + pipeName + " end RunningAsync スレッドID:" + Thread.CurrentThread.ManagedThreadId +" mIsTerminated "+ mIsTerminated.ToString(), 1);
                        }

                        // Reached only by passes that did not retry; a failed accept ends the
                        // task.
                        if (!success)
                        {
                            LFConvertUtil.LogError("Sever : pipeName=" + pipeName + " error");
                            break;
                        }
                    }
                    // Cleared before the restart check so the Start below launches a new task.
                    mIsRunTask = false;
                    LFConvertUtil.Log("Server : pipeName=" + mPipeName + " terminate ! スレッドID:" + Thread.CurrentThread.ManagedThreadId, 1);
                    // A Start that came while this loop was ending starts a new loop.
                    if (success && !mIsTerminated)
                    {
                        Start(pipeName);
                    }
                    return;

                }).ConfigureAwait(false);
            }
            else
            {
                // A Start after Stop, while the loop is still ending, keeps it going.
                base.Start(pipeName);
            }
        }
       
        /// <summary>
        /// Completes an asynchronous accept begun with BeginWaitForConnection on
        /// mNamedPipeReadStream and must receive that call's IAsyncResult.
        /// </summary>
        public void ConnectCallback(IAsyncResult result)
        {
            LFConvertUtil.Log("Sever : Client conneted スレッドID:" + Thread.CurrentThread.ManagedThreadId, 1);

            mNamedPipeReadStream.EndWaitForConnection(result);
        }

        /// <summary>
        /// 終了
        /// </summary>
        public override void Stop()
        {
            LFConvertUtil.Log(" Server : pipeName=" + mPipeName + " Stop begine スレッドID "+ Thread.CurrentThread.ManagedThreadId, 1);
            base.Stop();
            LFConvertUtil.Log(" Server : pipeName=" + mPipeName + " Stop end スレッドID " + Thread.CurrentThread.ManagedThreadId, 1);
        }

    }
}

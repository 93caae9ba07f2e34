/*
 * Runs the client half of a pipe pair on a background task: it connects its write stream to the
 * peer's server named pipeName, then hosts its own read server at pipeName + "receive", waits for
 * the peer to connect back and runs the shared message loop. After each loop it discards both
 * streams and starts again, until Stop sets mIsTerminated.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace LightningEngine
{
    public class NamedPipeClient : NamedPipeBase
    {
        private bool mIsRunTask;

        /// <summary>
        /// 開始
        /// </summary>
        /// <param name="pipeName">ベース名</param>
        public override void Start(string pipeName)
        {
            LFConvertUtil.Log("Client : pipeName=" +pipeName + " Start mIsRunTask " + mIsRunTask.ToString(), 1);
            // mIsRunTask stops a second Start from launching another loop while one runs. It is
            // cleared when the loop exits; a Start after Stop keeps an ending loop going.
            if (!mIsRunTask)
            {
                mIsRunTask = true;

                base.Start(pipeName);

                LFConvertUtil.Log("Client : pipeName=" + pipeName + " Try Connect WriteStream スレッドID:" + Thread.CurrentThread.ManagedThreadId, 1);
                // Not awaited: Start returns at once while this loop runs on the thread pool.
                Task.Run(async () =>
                {
                    while (!mIsTerminated)
                    {
                        // Each pass starts from a new write stream, dropping any left by a failed
                        // attempt.
                        closeWriteStream();

                        if (mNamedPipeWriteStream == null)
                        {
                            try
                            {
                                createWritetSream(pipeName);
                            }
                            catch (Exception e)
                            {
                                LFConvertUtil.Log(e, 1);
                                // Creation failures retry immediately, without a delay.
                                continue;
                            }
                        }

                        if (!mNamedPipeWriteStream.IsConnected)
                        {
                            try
                            {
                                LFConvertUtil.Log("Client : pipeName=" + pipeName + " tri connect スレッドID:" + Thread.CurrentThread.ManagedThreadId, 0);
                                // Waits up to 100 ms; a timeout or other exception retries at
                                // once, a Win32Exception after a further 100 ms.
                                mNamedPipeWriteStream.Connect(100);
                            }
                            catch (System.ComponentModel.Win32Exception)
                            {
                                await Task.Delay(100);
                                continue;
                            }
                            catch (System.TimeoutException)
                            {
                                continue;
                            }
                            catch (System.Exception)
                            {
                                continue;
                            }
                        }

                        //Readの作成
                        if (mNamedPipeWriteStream.IsConnected)
                        {
                            // The read server is rebuilt for each connection.
                            closeReadStream();

                            if (mNamedPipeReadStream == null)
                            {
                                LFConvertUtil.Log("Client : pipeName=" + pipeName + " WaitForConnection スレッドID:" + Thread.CurrentThread.ManagedThreadId, 1);
                                // Blocks this pool thread until the peer connects back;
                                // NamedPipeServer connects its write stream to this name.
                                createReadStreamWait(pipeName + "receive");

                                LFConvertUtil.Log("Client : pipeName=" + pipeName + " Sever conneted スレッドID:" + Thread.CurrentThread.ManagedThreadId, 1);
                            }
                            try
                            {
                                // Returns when the connection fails or Stop clears mIsConnected;
                                // the while loop then reconnects unless terminated.
                                await RunningAsync().ConfigureAwait(false);
                            }
                            catch (Exception e)
                            {
                                LFConvertUtil.Log(e, 1);
                            }
                        }
                    }

                    // Cleared before the check below so that a restarting Start launches a fresh
                    // task.
                    mIsRunTask = false;
                    LFConvertUtil.Log("Client : pipeName=" + pipeName + "  terminate ! スレッドID:" + Thread.CurrentThread.ManagedThreadId, 1);
                    // A Start that came while this loop was ending starts a new loop.
                    if (!mIsTerminated)
                    {
                        Start(pipeName);
                    }
                    return;

                }).ConfigureAwait(false);
            }
            else
            {
                base.Start(pipeName);
            }
        }

        /// <summary>
        /// 終了処理
        /// </summary>
        public override void Stop()
        {
            LFConvertUtil.Log(" Client pipeName=" + mPipeName+ " Stop スレッドID "+Thread.CurrentThread.ManagedThreadId, 1);
            base.Stop();
        }

    }
}

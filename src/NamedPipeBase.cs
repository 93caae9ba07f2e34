/*
 * Carries typed messages both ways over a pair of named pipes: this side hosts a server stream it
 * only reads from and connects a client stream it only writes to, aimed at the peer's server. Each
 * message is a UTF-8 header "TypeName|requestId|serializerType" behind a two-byte length, then a
 * four-byte payload length and the serialized payload. RunningAsync reads these
 * header-then-payload pairs, resolves the type through PipeCommands.GetCommandType, and hands each
 * payload either to a SendCommandWaitAsync caller waiting on its request id or to mReceivedEvent.
 * Subclasses create the streams, await RunningAsync and loop; Stop and OnException close both
 * streams, and connect listeners hear true when a loop starts and false when one fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LightningEngine
{
    /// <summary>
    /// One received message: the command type looked up from the header name (null when no nested
    /// PipeCommands type has it), the header's request id, and the deserialized payload, which is
    /// null when empty or unreadable.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        public Type CommandType;
        public string RequestId;
        public Object Data;
        public DataReceivedEventArgs(Type commandType, string requestId,Object data)
        {
            CommandType = commandType;
            RequestId = requestId;
            Data = data;
        }
    }
    
    public class NamedPipeBase
    {
        //シーバの数
        public const int SEVER_NUM = 1;

        /// <summary>
        /// 読み込みパイプの名前
        /// </summary>
        protected string mReadPipeName;
        /// <summary>
        /// 書き込みパイプの名前
        /// </summary>
        protected string mWritePipeName;
        /// <summary>
        /// ベース名
        /// </summary>
        protected string mPipeName;

        //　クライアント側の書き込み用のストリーム
        protected NamedPipeClientStream mNamedPipeWriteStream;

        //　サーバ側の読み込み専用のストリーム
        protected NamedPipeServerStream mNamedPipeReadStream;

        //　連結されているか
        public bool mIsConnected = false;

        // 終了しているか
        public bool mIsTerminated;

        /// <summary>
        /// Called with true from OnConnected when RunningAsync starts and with false from
        /// OnDisconnected after a read loop fails; listeners run directly on the loop's thread.
        /// </summary>
        public delegate void OnConnectListener(NamedPipeBase pipe_base, bool connect);
        private List<OnConnectListener> mOnConnectListeners = new List<OnConnectListener>();

        /// <summary>
        /// Raised on the reading thread for each payload whose request id no SendCommandWaitAsync
        /// call has registered.
        /// </summary>
        public EventHandler<DataReceivedEventArgs> mReceivedEvent;
        System.Threading.SynchronizationContext mMainContext;

        //送信ロック
        private AsyncLock mSendLock = new AsyncLock();

        //アクセスロック
        object mLockObject = new object();

        /// <summary>
        /// Written into every outgoing header and overwritten by RunningAsync from every received
        /// header, so after a message arrives, sends use the format the peer last used unless a
        /// caller sets it again.
        /// </summary>
        private BinarySerializer.SerializerType mSerializerType;
        public BinarySerializer.SerializerType SerializerType
        {
            get { return mSerializerType; }
            set { mSerializerType = value; }
        }

        // 返却待ち受信したアクションのためのディクショナリ
        private ConcurrentDictionary<string, object> mWaitReceivedDictionary = new ConcurrentDictionary<string, object>();
        // Marks a reply that has not arrived yet, since a reply itself may be null.
        private static readonly object NO_REPLY = new object();

        /// <summary>
        /// なりすましレベル
        /// </summary>
        private TokenImpersonationLevel IMPERSONATION_LEVEL = TokenImpersonationLevel.Impersonation;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public NamedPipeBase()
        {
            mMainContext = System.Threading.SynchronizationContext.Current;
        }

        /// <summary>
        /// 開始
        /// </summary>
        /// <param name="pipeName">ベース名</param>
        public virtual void Start(string pipeName)
        {
            //終了フラグ
            mIsTerminated = false;

            // Only records the base name; subclasses open and connect the streams.
            mPipeName = pipeName;
        }

        //　コネクト待ちのリスナーを追加
        public void addOnConnectListener(OnConnectListener listener)
        {
            // The same delegate is added at most once.
            if (!this.mOnConnectListeners.Contains(listener))
                this.mOnConnectListeners.Add(listener);
        }

        //　コネクト待ちのリスナーを除去
        public void removeOnConnectListener(OnConnectListener listener)
        {
            this.mOnConnectListeners.Remove(listener);
        }


        /// <summary>
        /// ループ処理
        /// </summary>
        protected async Task RunningAsync()
        {
            // Sets mIsConnected before the first read; the loop below runs only while it stays
            // true, and Stop clears it.
            OnConnected();

            // Messages alternate header then payload; this flag says which comes next, and
            // commandType and requestId carry the header's values over to its payload.
            bool isCommandName = true;
            Type commandType = null;
            string requestId = null;

            LFConvertUtil.Log(GetType() + " RunningAsync : pipeName=" + mPipeName + ", スレッドID:" + Thread.CurrentThread.ManagedThreadId, 1);

            try
            {
                while (mIsConnected)
                {
                    if (isCommandName)
                    {
                        // E.g. "SendMessage|abc|1" gives type SendMessage, request id abc and
                        // MessagePack, since that enum member has value 1.
                        var stringsArray = (await ReadString(mNamedPipeReadStream).ConfigureAwait(false)).Split('|');
                        // Null when no public nested type of PipeCommands has this name.
                        commandType = PipeCommands.GetCommandType(stringsArray[0]);
                        requestId = stringsArray[1];

                        // A two-field header or an empty third field falls back to
                        // DataContractSerializer; a non-numeric field makes int.Parse throw, which
                        // ends the loop through the outer catch.
                        if (stringsArray.Length > 2 && !string.IsNullOrEmpty(stringsArray[2]))
                        {
                            mSerializerType = (BinarySerializer.SerializerType)int.Parse(stringsArray[2]);
                        }
                        else
                        {
                            mSerializerType = BinarySerializer.SerializerType.DataContractSerializer;
                        }
                        isCommandName = false;
                    }
                    else
                    {
                        isCommandName = true;

                        //　受信用データサイズを取得
                        var lengthBytes = await ReadBytesAsync(mNamedPipeReadStream, 4).ConfigureAwait(false);

                        // Read with BitConverter in machine byte order, matching
                        // BitConverter.GetBytes in SendCommandAsync; a negative value makes
                        // ReadBytesAsync throw.
                        int length = BitConverter.ToInt32(lengthBytes, 0);
                        var dataBytes = await ReadBytesAsync(mNamedPipeReadStream, length).ConfigureAwait(false);

                        object target = null;
                        // An empty payload, or one that fails to deserialize, is passed on as null
                        // instead of ending the loop.
                        if (dataBytes != null && dataBytes.Length != 0)
                        {
                            try
                            {
                                target = BinarySerializer.Deserialize(dataBytes, commandType, mSerializerType);
                            }
                            catch(Exception e)
                            {
                                LFConvertUtil.LogError(GetType() + " pipeName " + mPipeName + " " + e);
                            }
                        }

                        // A reply to a pending SendCommandWaitAsync replaces its NO_REPLY marker,
                        // which ends that caller's polling; any other message goes to the event.
                        if (mWaitReceivedDictionary.ContainsKey(requestId))
                        {
                            mWaitReceivedDictionary[requestId] = target;
                        }
                        else
                        {
                            mReceivedEvent?.Invoke(this, new DataReceivedEventArgs(commandType, requestId,  target));
                        }
                    }
                }

                // The loop ends once mIsConnected is false; streams are closed here only when Stop
                // also set mIsTerminated.
                if (mIsTerminated)
                {
                    mIsConnected = false;

                    this.closeWriteStream();
                    this.closeReadStream();
                }
            }
            catch (System.Exception e)
            {
                LFConvertUtil.LogError(GetType() + " pipeName " + mPipeName + " " + e);
                // Reports the disconnect and closes both streams, so the subclass loop finds them
                // null and builds new ones.
                OnException(e);
            }
            LFConvertUtil.Log(GetType()+" RunningAsync : pipeName " + mPipeName + " terminate, スレッドID:" + Thread.CurrentThread.ManagedThreadId, 1);

        }


        /// <summary>
        /// 接続完了
        /// </summary>
        private void OnConnected()
        {
            LFConvertUtil.Log(GetType() + " OnConnected : pipeName " + mPipeName + " : listner count " + this.mOnConnectListeners.Count
                + " mMainContext " + mMainContext + " : "+this, 0);
            //イベンド
            mIsConnected = true;
            for (int i = 0; i < this.mOnConnectListeners.Count; i++)
            {
                this.mOnConnectListeners[i](this, true);
            }
        }

        private void OnDisconnected()
        {
            LFConvertUtil.Log(GetType()+" OnDisconnected : pipeName " + mPipeName +" スレッドID: " + Thread.CurrentThread.ManagedThreadId, 1);

            mIsConnected = false;

            for (int i = 0; i < this.mOnConnectListeners.Count; i++)
            {
                this.mOnConnectListeners[i](this, false);
            }
        }

        /// <summary>
        /// Called by RunningAsync for any failure while reading, parsing or dispatching a message,
        /// including an exception thrown by an mReceivedEvent handler.
        /// </summary>
        public virtual void OnException(Exception e)
        {
            //イベンド
            LFConvertUtil.Log(GetType() + " OnException Start : pipeName " + mPipeName + " スレッドID: " + Thread.CurrentThread.ManagedThreadId + " e " + e, 1);

            OnDisconnected();

            this.closeWriteStream();
            this.closeReadStream();

            LFConvertUtil.Log(GetType() + " OnException End : pipeName " + mPipeName + " スレッドID: " + Thread.CurrentThread.ManagedThreadId, 1);

        }
        /// <summary>
        /// データの読み込み専用ストリーム作成
        /// </summary>
        /// <param name="pipe_name"></param>
        protected bool createReadStreamWait(string pipe_name)
        {
            //　ベースの名前を決める
            var success = false;
            // An existing read stream is kept as it is and reported as success.
            if (mNamedPipeReadStream == null)
            {
                mReadPipeName = pipe_name;
                try
                {
                    // Server end allowing SEVER_NUM (one) instance of this name; WaitForConnection
                    // blocks the calling thread until a client connects.
                    mNamedPipeReadStream = new NamedPipeServerStream(pipe_name, PipeDirection.InOut, SEVER_NUM);
                    mNamedPipeReadStream.WaitForConnection();
                }
                catch(Exception ex)
                {
                    LFConvertUtil.LogError(ex);
                }
                        
                success = true;
            }
            else
            {
                LFConvertUtil.LogError(GetType() + " Created Read Stream !");
                success = true;
            }
            return success;
        }




        /// <summary>
        /// データの書き込み用ストリーム作成
        /// </summary>
        /// <param name="pipe_name"></param>
        protected void createWritetSream(string pipe_name)
        {
            //Write(Client)
            if (mNamedPipeWriteStream == null)
            {
                mWritePipeName = pipe_name;
                // Client end on the local machine ("."); it is only created here, and callers must
                // Connect it.
                mNamedPipeWriteStream = new NamedPipeClientStream(
                                                ".",
                                                pipe_name,
                                                PipeDirection.InOut,
                                                PipeOptions.None,
                                                IMPERSONATION_LEVEL
                                            );
            }
            else
            {
                LFConvertUtil.LogError(GetType() + " Created Write Stream !");
            }
        }


        /// <summary>
        ///データの書き込み専用ストリームクローズ
        /// </summary>
        protected void closeWriteStream()
        {
            LFConvertUtil.Log(GetType()+"closeWriteStream : pipeName " + mPipeName + " スレッドID: " + Thread.CurrentThread.ManagedThreadId, 0);
            // The lock and the null reset let Stop and a loop thread both call this without
            // disposing the stream twice.
            lock (mLockObject)
            {
                if (mNamedPipeWriteStream != null)
                {
                    //二重解放にならないように
                    mNamedPipeWriteStream.Close();
                    mNamedPipeWriteStream.Dispose();
                    mNamedPipeWriteStream = null;
                }
            }
        }


        /// <summary>
        ///データの読み込み専用ストリームクローズ
        /// </summary>
        protected void closeReadStream()
        {
            LFConvertUtil.Log(GetType() + " closeReadStream : pipeName " + mPipeName + " スレッドID: " + Thread.CurrentThread.ManagedThreadId, 0);
            //Read(Server)
            if (mNamedPipeReadStream != null)
            {

                // A server still blocked in WaitForConnection is not connected, so Disconnect
                // cannot be used; instead a throwaway client tries for 100 ms to connect to it,
                // letting that wait return, and any connect failure is ignored.
                if (mNamedPipeReadStream.IsConnected)
                {
                    mNamedPipeReadStream.Disconnect();
                }
                else
                {
                    using (var dummyConnect = new NamedPipeClientStream(
                                                        ".",
                                                        mReadPipeName,
                                                        PipeDirection.InOut,
                                                        PipeOptions.None,
                                                        IMPERSONATION_LEVEL
                                                        ))
                    {
                        LFConvertUtil.Log(GetType() + " closeReadStream dummyConnect ",1);
                        try
                        {
                            dummyConnect.Connect(100);
                        }
                        catch (Exception) { }
                    }
                }

                // Checked again under the lock because another thread may have disposed and
                // cleared it meanwhile.
                lock (mLockObject)
                {
                    if (mNamedPipeReadStream != null)
                    {
                        LFConvertUtil.Log(GetType() + " closeReadStream mNamedPipeReadStream start Dispose ", 1);
                        mNamedPipeReadStream.Dispose();
                        mNamedPipeReadStream = null;
                        LFConvertUtil.Log(GetType() + " closeReadStream mNamedPipeReadStream end Dispose ", 1);
                    }
                }
            }
        }

        /// <summary>
        /// コマンドの送信処理
        /// </summary>
        /// <param name="command">コマンド</param>
        public async Task<string> SendCommandAsync(object command, string requestId=null)
        {
            // Nothing is sent and null is returned while no write stream exists.
            if (mNamedPipeWriteStream == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(requestId))
            {
                // To answer a peer's SendCommandWaitAsync, a reply must be sent with the request
                // id taken from the received message.
                requestId = Guid.NewGuid().ToString();
            }

            // The header uses the type's short Name, which the peer resolves with
            // PipeCommands.GetCommandType, so only types nested in PipeCommands decode there.
            var message = string.Format("{0}|{1}|{2}", command.GetType().Name, requestId, (int)mSerializerType);
            var data = BinarySerializer.Serialize(command,mSerializerType);
            var lengthBytes = BitConverter.GetBytes(data.Length);

            // Header, length and payload are written under mSendLock so one message's three writes
            // stay together when several senders run at once.
            using (await mSendLock.LockAsync())
            {
                await WriteStringAsync(mNamedPipeWriteStream, message).ConfigureAwait(false);
                await mNamedPipeWriteStream.WriteAsync(lengthBytes, 0, lengthBytes.Length).ConfigureAwait(false);
                await mNamedPipeWriteStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);

                return requestId;
            }
        }


        /// <summary>
        /// 返却待ちコマンド送信処理
        /// </summary>
        /// <param name="command">コマンド</param>
        /// <param name="returnAction">返却受信時のアクション</param>
        public async Task SendCommandWaitAsync(object command, Action<object> returnAction)
        {
            // The id is registered before sending, so a reply that arrives at once still finds
            // its waiter.
            var requestId = Guid.NewGuid().ToString();
            mWaitReceivedDictionary.TryAdd(requestId, NO_REPLY);
            requestId = await SendCommandAsync(command, requestId).ConfigureAwait(false);
            // Polls every 10 ms until RunningAsync stores the reply under this id; a reply with an
            // empty or unreadable payload is stored as null. There is no timeout.
            while (mWaitReceivedDictionary[requestId] == NO_REPLY)
            {
                await Task.Delay(10).ConfigureAwait(false);
            }
            object returnObject;
            // Removing the entry means a later message with the same id goes to mReceivedEvent.
            mWaitReceivedDictionary.TryRemove(requestId,out returnObject);
            //返却アクション実施
            returnAction(returnObject);
        }

        /// <summary>
        /// 文字列の読み込み
        /// </summary>
        private async Task<string> ReadString(Stream stream)
        {
            var inOneBuffer = new byte[1];
            // The length takes two bytes, high byte first: bytes 1 and 44 give 1 * 256 + 44 = 300.
            await stream.ReadAsync(inOneBuffer, 0, 1).ConfigureAwait(false);
            int len = inOneBuffer[0] * 256;

            await stream.ReadAsync(inOneBuffer, 0, 1).ConfigureAwait(false);
            len += inOneBuffer[0];

            // A header may arrive in several parts, so it is read until all len bytes are in.
            var inBuffer = await ReadBytesAsync(stream, len).ConfigureAwait(false);

            return Encoding.UTF8.GetString(inBuffer);
        }

        /// <summary>
        /// 指定サイズのデータ読み込み（受信した分だけ確保する）
        /// </summary>
        private static async Task<byte[]> ReadBytesAsync(Stream stream, int length)
        {
            // A negative length, such as from a corrupt length field, is rejected so the read loop
            // fails through its catch.
            if (length < 0)
            {
                throw new InvalidDataException("Invalid data length: " + length);
            }

            using (var buffer = new MemoryStream())
            {
                // Reads at most 81920 bytes per call and stops early when the stream returns 0, so
                // the result can be shorter than length; e.g. 200000 bytes take at least three
                // reads of 81920, 81920 and 36160.
                var chunk = new byte[Math.Min(length, 81920)];
                while (buffer.Length < length)
                {
                    int count = (int)Math.Min(chunk.Length, length - buffer.Length);
                    int read = await stream.ReadAsync(chunk, 0, count).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }
                    buffer.Write(chunk, 0, read);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// 文字列の書き込み
        /// </summary>
        protected async Task WriteStringAsync(Stream stream, string text)
        {
            var outBuffer = Encoding.UTF8.GetBytes(text);
            int len = outBuffer.Length;

            // Length goes out as len / 256 then len & 255, e.g. 300 as 1 and 44, so it holds
            // values up to 65535; ReadString rebuilds it the same way.
            await stream.WriteAsync(new[] { (byte)(len / 256), (byte)(len & 255) }, 0, 2).ConfigureAwait(false);
            await stream.WriteAsync(outBuffer, 0, len).ConfigureAwait(false);
        }

        /// <summary>
        /// 終了処理
        /// </summary>
        public virtual void Stop()
        {
            // Sets mIsTerminated and clears mIsConnected under the lock, so RunningAsync's while
            // check and the subclass retry loops end, then closes both streams.
            lock (mLockObject)
            {
                mIsTerminated = true;
                if (mIsConnected)
                {
                    mIsConnected = false;
                }

                this.closeWriteStream();
                this.closeReadStream();
            }
        }
    }
}

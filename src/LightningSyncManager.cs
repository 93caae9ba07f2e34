/*
 * Coordinates importing objects that arrive over a named pipe and forwards export commands through
 * a LightningExporter. Import items (an LFObject, a file path or raw bytes) go into a FIFO queue,
 * manageImportQueue hands them to a fixed pool of importers, and each importer calls back with its
 * objects. Those objects pass through the current LFConstructor on the main SynchronizationContext
 * and are counted, and the import completes once the queue and active pool are empty and the count
 * matches the total from the peer's End message, or a listener decides when the total is
 * IMPORT_COUNT_DONT_CARE. The queue and pool lists change only under mLockObject, and listener
 * callbacks are posted to the context captured when the manager is constructed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LightningEngine
{
    /// <summary>
    /// L:SyncManager, importerの管理や通信まわり
    /// </summary>
    public class LightningSyncManager
    {
        /// <summary>
        /// インポーターの数
        /// </summary>
        public int mImporterNum = 64;

        /// <summary>
        /// 処理中のインポーター
        /// </summary>
        private List<LightningImporter> mActiveImporter = new List<LightningImporter>();
        /// <summary>
        /// 未使用のインポーター
        /// </summary>
        private List<LightningImporter> mInactiveImporter = new List<LightningImporter>();
        /// <summary>
        /// インポートキュー
        /// </summary>
        private List<ImportItem> mImportQueue = new List<ImportItem>();

        /// <summary>
        /// 接続リスナーリスト
        /// </summary>
        private List<OnBeginImportListener> mOnBeginImportListeners = new List<OnBeginImportListener>();
        /// <summary>
        /// Each Add method skips a delegate already in its list, so a listener is called at most
        /// once per event however often it is added.
        /// </summary>
        private List<OnImportListener> mOnImportListeners = new List<OnImportListener>();
        private List<OnImportErrorListener> mOnImportErrorListeners = new List<OnImportErrorListener>();
        private List<OnCompleteImportListener> mOnCompleteImportListeners = new List<OnCompleteImportListener>();
        private List<OnConnectChangeStateListener> mOnConnectStateChangeListeners = new List<OnConnectChangeStateListener>();

        /// <summary>
        /// 同期/非同期の設定。非同期の方が速い。
        /// </summary>
        private bool mIsAsync = true;

        #region 主にエクスポート系のオペレーション
        /// <summary>
        /// エクスポートの状態取得
        /// </summary>
        public LightningExporter Exporter { get { return mExporter; } }

        /// <summary>
        /// CanSendCommandの処理状態
        /// </summary>
        public enum CanSendCommandState
        {
            Waiting,    // AckCanSendCommandを待ち
            OK,         // 帰ってきた結果は許可
            NG,         // 帰ってきた結果は否認
        };

        /// <summary>
        /// CanSendCommandの処理状態の取得
        /// </summary>
        public CanSendCommandState CanSendCommandStatus { get { return mCanSendCommandState; } }
        #endregion

        private const int SERVER_NUM = 1;

        /// <summary>
        /// May be null; connect, close and IsConnected check for that and then do nothing or report
        /// false.
        /// </summary>
        private NamedPipeBase mPipe = null;
        private LFConstructor mConstructor = null;
        /// <summary>
        /// Guards the importer pool, the import queue and result handling; Monitor locks are
        /// reentrant, so nested lock calls on one thread do not deadlock.
        /// </summary>
        private System.Object mLockObject;
        /// <summary>
        /// Captured once here; the later comparisons with SynchronizationContext.Current run a
        /// callback inline when the caller is already on this context, and Post it to the context
        /// otherwise.
        /// </summary>
        private SynchronizationContext mMainContext;

        public LightningSyncManager(NamedPipeBase pipe)
        {
            mLockObject = new object();

            mMainContext = SynchronizationContext.Current;

            // Fills the inactive pool with mImporterNum importers (64 unless the field is changed
            // first), each set to the current async mode and reporting completion and errors back
            // to this manager; changing mImporterNum later does not resize the pool.
            for (int i = 0; i < this.mImporterNum; i++)
            {
                LightningImporter importer = OnCreateImporter();
                importer.SetAsync(mIsAsync);
                pushImporter(importer);
                importer.AddOnImportCompletedListener(OnImporterCompletedListener);
                importer.AddOnImportErrorListener(OnImporterErrorListener);
            }

            mPipe = pipe;
            if (mPipe != null)
            {
                // Pipe events are subscribed only after the pool is full, so an incoming import
                // always finds importers.
                mPipe.addOnConnectListener(OnConnectListener);
                mPipe.mReceivedEvent += OnReceivedEvent;
            }

            // Created last, with this manager passed in.
            mExporter = new LightningExporter(this);
        }

        public void SetSendTo(SendTo sendTo)
        {
            mSendTo = sendTo;
        }
        
        public SendTo getSendTo()
        {
            return mSendTo;
        }

        public NamedPipeBase getPipe()
        {
            return mPipe;
        }

        public bool IsConnected()
        {
            bool ret = false;

            if (mPipe != null)
            {
                ret = mPipe.mIsConnected;
            }

            return ret;
        }

        #region 主にエクスポート系のメソッド
        /// <summary>
        /// 開始を通知
        /// </summary>
        public void BeginCommand(LFAsset lfAsset, string assetPath = null )
        {
            mExporter.BeginCommand(lfAsset, assetPath);
        }

        public void SendCommand(LFObject lfObject)
        {
            mExporter.SendCommand(lfObject);
        }

        public void SendCommands(List<LFObject> lfObjects)
        {
            mExporter.SendCommands(lfObjects);
        }

        public void SendCommandAsync(LFObject lfObject)
        {
            mExporter.SendCommandAsync(lfObject);
        }

        /// <summary>
        /// 終了を通知
        /// </summary>
        public void EndCommand()
        {
            mExporter.SendEndCommand();
        }

        /// <summary>
        /// C# から送信可否を問い、Objective-C から送信可能かどうかをコールする
        /// </summary>
        /// <param name="recieveAckListener"></param>
        public void CanSendCommand(OnReciceveAckCanSendCommandListener recieveAckListener)
        {
            // State and listener are set before the request goes out, so an AckCanSendCommand
            // reply handled on the pipe side finds them; that reply sets OK and calls the listener
            // with true.
            mCanSendCommandState = CanSendCommandState.Waiting;
            mOnReciveAckCanSendCommandListener = recieveAckListener;
            mExporter.CanSendCommand();
        }
        #endregion

        //==================================================================================
        //delegate/event/listeners
        #region delegate/event/listeners
        /// <summary>
        /// 送信処理準備
        /// </summary>
        public delegate void OnRequestBeginListener(LightningSyncManager syncManager, LFAsset lfAsset);
        /// <summary>
        /// Single slot: each Set replaces the previous delegate. Called on the main context after a
        /// SendBegin has started its import.
        /// </summary>
        private OnRequestBeginListener mOnRequestBeginListener = null;
        public void SetOnRequestBeginListener(OnRequestBeginListener listener)
        {
            mOnRequestBeginListener = listener;
        }

        /// <summary>
        /// LFConstructor作成
        /// </summary>
        /// <returns>LFConstructor</returns>
        public delegate LFConstructor OnCreateConstructorListener(LightningSyncManager syncManager);
        /// <summary>
        /// When null, OnCreateConsructItem falls back to a plain LFConstructor.
        /// </summary>
        private OnCreateConstructorListener mOnCreateConsructItemListener = null;
        public void SetOnCreateConstructorListener(OnCreateConstructorListener listener)
        {
            mOnCreateConsructItemListener = listener;
        }

        /// <summary>
        /// インポート完了判定
        /// </summary>
        /// <returns>true: インポート完了</returns>
        public delegate bool OnCheckImportCompleteListener(LightningSyncManager syncManager);
        /// <summary>
        /// Consulted only when the command total is IMPORT_COUNT_DONT_CARE; with no listener set,
        /// the import counts as complete.
        /// </summary>
        private OnCheckImportCompleteListener mOnCheckImportCompleteListener = null;
        public void SetOnCheckImportCompleteListener(OnCheckImportCompleteListener listener)
        {
            mOnCheckImportCompleteListener = listener;
        }

        /// <summary>
        /// 通信接続リスナー
        /// </summary>
        /// <param name="connect">true : 接続完了</param>
        public delegate void OnConnectChangeStateListener(LightningSyncManager exporter, bool connect);
        public void AddOnConnectChangeStateListener(OnConnectChangeStateListener listener) { if(!mOnConnectStateChangeListeners.Contains(listener)) mOnConnectStateChangeListeners.Add(listener); }
        public void removeOnConnectChangeStateListener(OnConnectChangeStateListener listener) { mOnConnectStateChangeListeners.Remove(listener); }

        /// <summary>
        /// C# から送信可否に対して送信可能かどうかをコールされる
        /// </summary>
        public delegate bool OnSendAckCanCommandListener(LightningSyncManager syncManager);
        private OnSendAckCanCommandListener mOnSendAckCanCommandListener = null;
        public void SetOnSendAckCanCommandListener(OnSendAckCanCommandListener listener)
        {
            mOnSendAckCanCommandListener = listener;
        }

        /// <summary>
        /// C# から送信可否に対して送信可能かどうかを受け取る
        /// </summary>
        public delegate void OnReciceveAckCanSendCommandListener(LightningSyncManager syncManager, bool canSend);
        /// <summary>
        /// Stored by CanSendCommand and called on the main context when the peer's
        /// AckCanSendCommand message arrives.
        /// </summary>
        private OnReciceveAckCanSendCommandListener mOnReciveAckCanSendCommandListener = null;

        /// <summary>
        /// インポート開始リスナー
        /// </summary>
        public delegate void OnBeginImportListener(LightningSyncManager syncManager, LFConstructor constructor);
        /// <summary>
        /// １アイテムのインポート完了リスナー
        /// </summary>
        public delegate void OnImportListener(LightningSyncManager syncManager, LFObject item);
        /// <summary>
        /// ファイル１個のインポートエラーリスナー
        /// </summary>
        public delegate void OnImportErrorListener(LightningSyncManager syncManager, string path);
        /// <summary>
        /// インポート完了リスナー
        /// </summary>
        public delegate void OnCompleteImportListener(LightningSyncManager syncManager, LFConstructor constructor);
        /// <summary>
        /// 全体の完了リスナー
        /// </summary>
        public delegate void OnCompleteProcessListener(LightningSyncManager syncManager);
        /// <summary>
        /// FromSide によって走る
        /// </summary>
        private OnCompleteProcessListener mOnCompleteProcessListener = null;
        /// <summary>
        /// mSendTo is never set in the constructor, so it starts as OTHER, the first member; while
        /// OTHER, each finished import sends CompleteProcess to the peer.
        /// </summary>
        public enum SendTo
        {
            OTHER,
            THIS
        };

        /// <summary>
        /// Per-import single-slot listeners: beginImport sets them, each is called after the
        /// matching list listeners, and OnCompleteImport clears them.
        /// </summary>
        private OnBeginImportListener mOnBeginImportListener = null;
        private OnImportListener mOnImportListener = null;
        private OnCompleteImportListener mOnCompleteImportListener = null;

        public void AddOnBeginImportListener(OnBeginImportListener listener) { if (!mOnBeginImportListeners.Contains(listener)) mOnBeginImportListeners.Add(listener); }
        public void removeOnBeginImportListener(OnBeginImportListener listener) { mOnBeginImportListeners.Remove(listener); }
        
        public void AddOnImportListener(OnImportListener listener) { if (!mOnImportListeners.Contains(listener)) mOnImportListeners.Add(listener); }
        public void RemoveOnImportListener(OnImportListener listener) { mOnImportListeners.Remove(listener); }

        public void AddOnImportErrorListener(OnImportErrorListener listener) { if (!mOnImportErrorListeners.Contains(listener)) mOnImportErrorListeners.Add(listener); }
        public void RemoveOnImportErrorListener(OnImportErrorListener listener) { mOnImportErrorListeners.Remove(listener); }

        public void AddOnCompleteImportListener(OnCompleteImportListener listener) { if (!mOnCompleteImportListeners.Contains(listener)) mOnCompleteImportListeners.Add(listener); }
        public void removeOnCompleteImportListener(OnCompleteImportListener listener) { mOnCompleteImportListeners.Remove(listener); }

        public void SetOnCompleteProcessListener(OnCompleteProcessListener listener)
        {
            mOnCompleteProcessListener = listener;
        }

        public SynchronizationContext getMainContext()
        {
            return mMainContext;
        }
        public LightningExporter getExporter() { return mExporter; }

        /// <summary>
        /// Server を有効にし、接続待機させる
        /// </summary>
        public void connect()
        {
            // The pipe name uses the enum's integer, so it becomes "LightningPipe_0"; an already
            // connected pipe is not restarted.
            if (mPipe != null && !IsConnected())
            {
                mPipe.Start("LightningPipe_" + (int)SendTo.OTHER);
            }
        }

        /// <summary>
        /// Server を終了する
        /// </summary>
        public void close()
        {
            if (mPipe != null)
            {
                mPipe.Stop();
            }
        }
        #endregion


        //==================================================================================
        //インポート処理
        #region インポート処理
        public OnCompleteImportListener getOnCompleteListener()
        {
            return mOnCompleteImportListener;
        }

        /// <summary>
        /// L:インポート開始
        /// </summary>
        /// <param name="async">非同期フラグ</param>
        /// <param name="listener">インポートアイテムリスナー</param>
        /// <param name="completeListener">インポート完了リスナー</param>
        public void beginImport(LFAsset lfAsset, bool async = true, OnBeginImportListener begin_listener = null, OnImportListener import_listener = null, OnCompleteImportListener complete_listener = null)
        {
            // Order matters: _beginImport makes a fresh constructor, the asset is attached to it,
            // and then the asset itself is queued as the first item. Because the asset is already
            // set, result handling never searches for it by path.
            _beginImport(async, null, begin_listener, import_listener, complete_listener);
            mConstructor.SetLFAsset(lfAsset);
            // LFAsset の処理を入れる
            import(lfAsset);
        }

        public void beginImport(string fullPath, bool async = true, OnBeginImportListener beginListener = null, OnImportListener importListener = null, OnCompleteImportListener completeListener = null)
        {
            // Here the constructor has no asset, only ConstructItemPath; the queue is not drained
            // further until an importer returns an LFAsset whose absolute path equals fullPath,
            // unless the constructor is read-file-only.
            _beginImport(async, fullPath, beginListener, importListener, completeListener);
            import(fullPath);
        }

        private void setOnCompleteImportListener(OnCompleteImportListener listener)
        {
            mOnCompleteImportListener = listener;
        }

        /// <summary>
        /// L:インポート開始
        /// </summary>
        /// <param name="async">非同期フラグ</param>
        /// <param name="listener">インポートアイテムリスナー</param>
        /// <param name="completeListener">インポート完了リスナー</param>
        private void _beginImport(bool async = true, string absolute_path = null, OnBeginImportListener begin_listener = null, OnImportListener import_listener = null, OnCompleteImportListener complete_listener = null)
        {
            // Both counters restart at 0, so GetProgress reports no progress until the peer's End
            // message supplies a total.
            m_CommandCount = 0;
            mImportedCount = 0;
            setImportState(ImportState.IMPORTING);
            mOnBeginImportListener = begin_listener;
            mOnImportListener = import_listener;
            setOnCompleteImportListener(complete_listener);
            setAsync(async);

            // A new constructor is made for every import and replaces the previous one, and Clear
            // runs before any item reaches it.
            mConstructor = OnCreateConsructItem();
            mConstructor.Clear();

            mConstructor.ConstructItemPath = absolute_path;

            // Begin listeners run inline when already on the main context; otherwise they are
            // posted and may run after the first item has been queued.
            if (mMainContext == SynchronizationContext.Current)
            {
                OnBeginImport(mConstructor);
            }
            else
            {
                mMainContext.Post(__ =>
                                {
                                    OnBeginImport(mConstructor);
                                },
                                null);
            }
        }

        private void setAsync(bool async)
        {
            if (mIsAsync != async)
            {
                mIsAsync = async;// true:非同期 false:同期
                // Only inactive importers are updated here; active ones take the mode when they
                // return to the pool.
                for (int i = 0; i < this.mInactiveImporter.Count; i++)
                {
                    this.mInactiveImporter[i].SetAsync(mIsAsync);
                }
            }
        }

        /// <summary>
        /// L:インポートコマンドの終了通知
        /// </summary>
        /// <param name="command_count">コマンド数</param>
        public void endImport(int command_count)
        {
            // The state becomes COMMAND_END before the total is stored; the exact-count check
            // needs this state, so items that finish before End arrives cannot complete the import
            // on their own.
            setImportState(ImportState.COMMAND_END);
            m_CommandCount = command_count;
            checkCompleteImport();
        }

        /// <summary>
        /// インポート状態
        /// </summary>
        private enum ImportState
        {
            IDLE,			// 遊んでる
            IMPORTING,		// importコマンド発行中
            COMMAND_END		// importの終了通知が来た
        };

        /// <summary>
        /// When the command total equals this value, completion is left to the
        /// check-import-complete listener instead of comparing counts.
        /// </summary>
        public const int IMPORT_COUNT_DONT_CARE = -1;

        /// <summary>
        /// インポート状態の設定
        /// </summary>
        /// <param name="state">インポート状態</param>
        private void setImportState(ImportState state)
        {
            mImportState = state;
        }

        /// <summary>
        /// Null or empty inputs are ignored without queuing anything, in this and the two overloads
        /// below.
        /// </summary>
        public void import(LFObject lfObject)
        {
            if (lfObject == null) return;
            import(new ImportItem() { mLFObject = lfObject });
        }

        public void import(string itemPath)
        {
            if (string.IsNullOrEmpty(itemPath)) return;
            import(new ImportItem() { mPath = itemPath });
        }

        public void import(byte[] instance_data)
        {
            if (instance_data == null) return;
            import(new ImportItem() { mInstanceData = instance_data });
        }

        /// <summary>
        /// Queues the item and then tries to dispatch at once; if no importer is free, it waits
        /// until a returning importer triggers manageImportQueue again.
        /// </summary>
        private void import(ImportItem importItem)
        {
            addImportQueue(importItem);
            manageImportQueue();
        }

        /// <summary>
        /// Subclasses can supply another importer type; the constructor calls this once per pool
        /// slot.
        /// </summary>
        protected virtual LightningImporter OnCreateImporter()
        {
            return new LightningTaskImporter();
        }
        #endregion


        //==================================================================================
        #region リスナーから起動されるイベントなど
        private void OnConnectListener(NamedPipeBase pipe_base, bool connect)
        {
            LFConvertUtil.Log("LightningSyncManager::OnConnectListener connect = " + connect.ToString() + " : Thread id" + System.Threading.Thread.CurrentThread.ManagedThreadId);

            // Always posted, so connection listeners run on the main context even when the pipe
            // reports from another thread.
            mMainContext.Post(__ =>
                            {
                                for (int i = 0; i < mOnConnectStateChangeListeners.Count; i++)
                                {
                                    mOnConnectStateChangeListeners[i].Invoke(this, connect);
                                }
                            },
                            null);
        }

        /// <summary>
        /// インポート開始を通知する
        /// </summary>
        protected virtual void OnBeginImport(LFConstructor constructor)
        {
            // List listeners run first, then the per-import one passed to beginImport.
            for (int i = 0; i < mOnBeginImportListeners.Count; i++)
            {
                mOnBeginImportListeners[i](this, constructor);
            }

            if (mOnBeginImportListener != null)
            {
                mOnBeginImportListener(this, constructor);
            }
        }

        protected virtual void OnImportObject(LFObject item)
        {
            for (int i = 0; i < mOnImportListeners.Count; i++)
            {
                mOnImportListeners[i](this, item);
            }

            if (mOnImportListener != null)
            {
                mOnImportListener(this, item);
            }
        }



        private void OnImporterErrorListener(LightningImporter importer)
        {
            string filePath = importer.getImportItem().mPath;

            if (mMainContext == SynchronizationContext.Current)
            {
                emitOnErrorListener(filePath);
            }
            else
            {
                mMainContext.Post(__ =>
                                {
                                    emitOnErrorListener(filePath);
                                },
                                null);
            }

            // A failed item is handled as a completion with an empty list, so the importer goes
            // back to the pool and the completion check still runs while the imported count rises
            // by 0.
            OnImporterCompletedListener(importer, new List<LFObject>());
        }

        private void emitOnErrorListener(string filePath)
        {
            for (int i = 0; i < mOnImportErrorListeners.Count; i++)
            {
                mOnImportErrorListeners[i](this, filePath);
            }
        }

        private void OnImporterCompletedListener(LightningImporter importer, List<LFObject> lfObjects)
        {
            // After OnCompleteImport has set mConstructor to null, late results are logged and
            // dropped.
            if (this.mConstructor == null)
            {
                LFConvertUtil.LogError("LightningSyncManager::OnImporterCompletedListener : mConstructItem == null " + lfObjects);
                return;
            }
            lock (this.mLockObject)
            {
                // Unless the constructor is read-file-only, the first LFAsset whose absolute path
                // matches ConstructItemPath becomes the import's asset; once an asset is set,
                // later batches skip this search.
                if (!this.mConstructor.IsReadFileOnly())
                {
                    if (this.mConstructor.GetLFAsset() == null)
                    {
                        foreach (LFObject item in lfObjects)
                        {
                            if (item is LFAsset && this.mConstructor.ConstructItemPath.Equals(item.GetAbsolutePath()))
                            {
                                this.mConstructor.SetLFAsset((LFAsset)item);
                                break;
                            }
                        }
                    }
                }

                // A null importer is ignored, which lets SendLFObjects batches reuse this path
                // without touching the pool.
                pushImporter(importer);

                // Queued items stay waiting until the asset is known; for example, with the path
                // overload only the file's own item runs until its importer returns the matching
                // LFAsset.
                if (this.mConstructor.IsReadFileOnly() || (this.mConstructor.GetLFAsset() != null))
                {
                    manageImportQueue();
                }

                manageImportItem(lfObjects);
            }
        }

        private void manageImportItem(List<LFObject> lfObjects)
        {
            if (mMainContext == SynchronizationContext.Current)
            {
                _manageImportItem(lfObjects);
            }
            else
            {
                mMainContext.Post(__ =>
                                {
                                    _manageImportItem(lfObjects);
                                },
                                null);
            }
        }

        private void _manageImportItem(List<LFObject> lfObjects)
        {
            if (mConstructor != null)
            {
                foreach (LFObject item in lfObjects)
                {
                    // Only items the constructor accepts reach OnImportObject listeners.
                    if (mConstructor.ManageImportItem(item))
                    {
                        OnImportObject(item);
                    }
                }
            }

            // The count grows by the whole batch, accepted or not; a batch of 3 with 1 rejected
            // fires OnImportObject twice but adds 3.
            mImportedCount += lfObjects.Count;

            checkCompleteImport();
        }
        /// <summary>
        /// C# の処理状況を取得する
        /// </summary>
        /// <returns>処理中かどうか</returns>
        public bool GetProgress(out int import_count, out int import_command_count)
        {
            // Outputs are zero and the result false until a positive command total has been set by
            // End.
            import_count = 0;
            import_command_count = 0;
            bool is_processing = false;

            if (m_CommandCount > 0)
            {
                is_processing = true;
                import_count = this.mImportedCount;// 現時点でインポートが完了してる数
                import_command_count = m_CommandCount;	// C#で待ってるImportの数
            }
            return is_processing;
        }

        /// <summary>
        /// インポート完了判定を行い、完了であればOnCompleteImport()を呼ぶ
        /// </summary>
        private void checkCompleteImport()
        {
            // Nothing can complete while items are still queued or any importer is still running.
            if (mImportQueue.Count == 0 && mActiveImporter.Count == 0)
            {
                bool isComplete = false;

                // With a don't-care total the listener decides and the state and count are
                // ignored; otherwise both the exact count and COMMAND_END are needed, e.g. total 6
                // completes when mImportedCount reaches 6 after End.
                if (m_CommandCount == IMPORT_COUNT_DONT_CARE)
                {
                    isComplete = OnCheckImportComplete();
                }
                else if( mImportedCount == m_CommandCount && mImportState == ImportState.COMMAND_END )
                {
                    isComplete = true;
                }

                if (isComplete)
                {
                    if (mMainContext == SynchronizationContext.Current)
                    {
                        OnCompleteImport();
                    }
                    else
                    {
                        mMainContext.Post(__ =>
                        {
                            OnCompleteImport();
                        },
                        null);
                    }
                }
            }
        }

        private bool OnCheckImportComplete()
        {
            if(mOnCheckImportCompleteListener == null)
            {
                return true;
            }
            return mOnCheckImportCompleteListener(this);
        }

        /// <summary>
        /// インポート完了通知
        /// </summary>
        protected virtual void OnCompleteImport()
        {
            // Listeners receive the constructor before it is set to null; clearing it and the
            // per-import listeners makes the next beginImport start fresh and makes later importer
            // results get dropped.
            setImportState(ImportState.IDLE);
            if (mConstructor.GetLFAsset() != null)
            {
                // Skipped when no asset was ever found, so ImportedItems is only written for
                // imports that have one.
                extractImportItems(mConstructor);
            }

            for (int i = 0; i < mOnCompleteImportListeners.Count; i++)
            {
                mOnCompleteImportListeners[i](this, mConstructor);
            }

            if (mOnCompleteImportListener != null)
            {
                mOnCompleteImportListener(this, mConstructor);
            }

            mConstructor = null;

            mOnBeginImportListener = null;
            mOnImportListener = null;
            setOnCompleteImportListener(null);

            onFinish();
        }

        private void onFinish()
        {
            if (mSendTo == SendTo.OTHER)
            {
                mExporter.SendCompleteProcessCommand();
            }
        }

        private void extractImportItems(LFConstructor constructor)
        {
            // Finish runs before the items are read, and the list is then stored on the asset as
            // its ImportedItems.
            constructor.Finish();
            List<LFObject> items = constructor.GetImportedItems(false);
            constructor.GetLFAsset().ImportedItems = items;
        }
        #endregion


        //==================================================================================
        //public
        #region public
        /// <summary>
        /// LFConstructor を継承クラスで上書きしたい場合に使用する
        /// </summary>
        /// <returns>LFConstructor</returns>
        protected LFConstructor OnCreateConsructItem()
        {
            // The factory listener, when set, decides the constructor type; otherwise a plain
            // LFConstructor is made.
            LFConstructor ret = null;
            if (mOnCreateConsructItemListener != null)
            {
                ret = mOnCreateConsructItemListener(this);
            }
            else
            {
                ret = new LFConstructor();
            }
            return ret;
        }

        private void OnRequestBegin(LFAsset lFAsset)
        {
            if (mOnRequestBeginListener != null)
            {
                mOnRequestBeginListener(this, lFAsset);
            }
        }

        private void OnSendAckCanCommand()
        {
            bool can = false;
            if (mOnSendAckCanCommandListener != null)
            {
                can = mOnSendAckCanCommandListener(this);
            }
            if (!can)
            {
                mExporter.AckCanSendCommand(true, getPipe().SerializerType);
            }
        }

        private void onReciveAckCanSendCommand(bool can)
        {
            if (mOnReciveAckCanSendCommandListener != null)
            {
                mOnReciveAckCanSendCommandListener(this, can);
            }
        }

        private void OnCompleteProcess()
        {
            if (mOnCompleteProcessListener != null)
            {
                mOnCompleteProcessListener(this);
            }
        }
        #endregion


        //==================================================================================
        //レシーバー
        #region レシーバー

        private SendTo mSendTo;
        private LightningExporter mExporter;
        private CanSendCommandState mCanSendCommandState = CanSendCommandState.Waiting;
        private ImportState mImportState = ImportState.IDLE;
        private int mImportedCount = 0;
        private int m_CommandCount = 0;
        /// <summary>
        /// Branches on e.CommandType: SendBegin starts a new import for the sent asset, SendMessage
        /// carries comma-separated text commands, SendLFObjects delivers ready objects as one
        /// result batch, and SendObject queues raw bytes. Nothing is awaited in the body.
        /// </summary>
        public async void OnReceivedEvent(object sender, DataReceivedEventArgs e)
        {
            // dataのタイプを見て分岐する

            if (e.CommandType == typeof(PipeCommands.SendBegin))
            {
                PipeCommands.SendBegin command = (PipeCommands.SendBegin)e.Data;
                LFAsset lfAsset = command.m_LFObjects[0] as LFAsset;

                // The asset's relative directory comes from the command's Message text.
                lfAsset.DeserializePostProcess(true);
                lfAsset.RelativeDirectoryName = command.Message;

                // A missing FileName is filled in from the Name with illegal characters removed
                // plus the asset's extension, or from the text "NoFileName" plus that extension
                // when Name is also empty.
                if (string.IsNullOrEmpty(lfAsset.FileName))
                {
                    if (!string.IsNullOrEmpty(lfAsset.Name))
                    {
                        lfAsset.FileName = LFConvertUtil.CheckFileNameIllegalstring(lfAsset.Name) + lfAsset.GetExtension();
                    }
                    else
                    {
                        lfAsset.FileName = "NoFileName" + lfAsset.GetExtension();
                    }
                }

                // Passing nulls clears any per-import listeners left by an earlier beginImport.
                beginImport(lfAsset,
                                    true,
                                    null,
                                    null,
                                    null);

                // Posted after the import has begun, so the request-begin listener sees an asset
                // already queued.
                mMainContext.Post(__ =>
                                {
                                    OnRequestBegin(lfAsset);
                                },
                                null);
            }
            else if (e.CommandType == typeof(PipeCommands.SendMessage))
            {
                string str = null;
                // All message handling runs under mLockObject, including the queueing done by
                // Import and the completion check done by End; the nested locks re-enter on the
                // same thread.
                lock (mLockObject)
                {
                    PipeCommands.SendMessage command = (PipeCommands.SendMessage)e.Data;
                    if (command != null)
                    {
                        str = command.Message;
                    }
                    if (!string.IsNullOrEmpty(str))
                    {
                        // The first field names the command and the second is its argument for End
                        // and Import; for "End,5" sp is {"End", "5"}, and int.Parse throws
                        // FormatException if the argument is not a number.
                        string[] sp = str.Split(new char[] { ',' });
                        if (sp[0].Equals("CanSendCommand"))
                        {
                            mMainContext.Post(__ =>
                                            {
                                                OnSendAckCanCommand();
                                            },
                                            null);
                        }
                        else if (sp[0].Equals("AckCanSendCommand"))
                        {
                            // The state is set on the receiving thread before the listener is
                            // posted, so polling CanSendCommandStatus can see OK before the
                            // callback runs.
                            mCanSendCommandState = CanSendCommandState.OK;
                            mMainContext.Post(__ =>
                                            {
                                                onReciveAckCanSendCommand(true);
                                            },
                                            null);
                        }
                        else if (sp[0].Equals("End"))
                        {
                            int command_count = int.Parse(sp[1]);
                            // For "End,5" endImport receives 6, so completion waits until
                            // mImportedCount reaches 6.
                            command_count++; // connect から追加された 1を足す
                            endImport(command_count);
                        }
                        else if (sp[0].Equals("CompleteProcess"))
                        {
                            mMainContext.Post(__ =>
                                            {
                                                OnCompleteProcess();
                                            },
                                            null);
                        }
                        else if (sp[0].Equals("Import"))
                        {
                            // The relative path from the peer is made absolute before it is queued
                            // as a path item.
                            string convPath = LightningPath.ConvertRelativeToAbsolutePath(sp[1]);
                            import(convPath);
                        }
                    }
                }
            }
            else if (e.CommandType == typeof(PipeCommands.SendLFObjects))
            {
                PipeCommands.SendLFObjects command = (PipeCommands.SendLFObjects)e.Data;
                foreach (LFObject lfObj in command.m_LFObjects)
                {
                    // Each object gets OnAfterDeserialize and then the same
                    // DeserializePostProcess(true) call that SendBegin applies to its asset.
                    lfObj.OnAfterDeserialize();
                    lfObj.DeserializePostProcess(true);
                }
                // Handled like an importer's result: the asset search, queue draining and counting
                // all apply, with no importer to return.
                OnImporterCompletedListener(null, command.m_LFObjects);
            }
            else if (e.CommandType == typeof(PipeCommands.SendObject))
            {
                PipeCommands.SendObject command = (PipeCommands.SendObject)e.Data;
                import(command.mObject as byte[]);
            }
        }
        #endregion

        //==================================================================================
        //import_item
        #region import_item

        private void manageImportQueue()
        {
            // Requires a current constructor, since IsReadFileOnly is read for every item; runs
            // until the pool or the queue is empty.
            ImportItem importItem = null;
            lock (this.mLockObject)
            {
                while ((mInactiveImporter.Count != 0) && (mImportQueue.Count != 0))
                {
                    importItem = pullImportQueue();
                    if (importItem != null)
                    {
                        bool is_texture = false;
                        LFTexture lfTexture = importItem.mLFObject as LFTexture;
                        // Texture throttling applies only when the constructor is not
                        // read-file-only; a texture is either an LFTexture object or a path with
                        // the texture extension.
                        if (!this.mConstructor.IsReadFileOnly())
                        {
                            if (lfTexture != null)
                            {
                                is_texture = true;
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(importItem.mPath) && System.IO.Path.GetExtension(importItem.mPath).Equals(LFObject.LIGHTNING_EXTENSION.TEXTURE))
                                {
                                    is_texture = true;
                                }
                            }
                        }

                        if (is_texture)
                        {
                            int TEX_IMP = 2; // Textureの読み込みであれば一度に２件しか読み込まない、現在は暫定で2
                            // Active importers are counted as mImporterNum minus the inactive
                            // ones, counting every busy importer and not only textures. With 64
                            // and 62 inactive, 2 are active, so the texture is moved to the back
                            // of the queue and dispatch stops, even for non-texture items behind
                            // it.
                            if ((mImporterNum - mInactiveImporter.Count) >= TEX_IMP)
                            {
                                addImportQueue(importItem);
                                break;
                            }
                        }

                        // Cannot return null here, because the loop condition checked the inactive
                        // pool under the same lock.
                        pullImporter().import(importItem);
                    }
                    else
                    {
                        LFConvertUtil.LogError("It must not be NULL : pullImportItem ");
                    }
                }
            }
        }
        
        private LightningImporter pullImporter()
        {
            LightningImporter importer = null;

            lock (mLockObject)
            {
                if (mInactiveImporter.Count != 0)
                {
                    // Importers leave from the front of the inactive list and join the active
                    // list.
                    importer = mInactiveImporter[0];
                    mInactiveImporter.RemoveAt(0);
                    mActiveImporter.Add(importer);
                }
            }

            return importer;
        }

        private void pushImporter(LightningImporter importer)
        {
            if (importer != null)
            {
                lock (mLockObject)
                {
                    // Remove does nothing for an importer not in the active list, as during
                    // construction; the current async mode is applied again before the importer is
                    // reused.
                    mActiveImporter.Remove(importer);
                    importer.SetAsync(mIsAsync);
                    mInactiveImporter.Add(importer);
                }
            }
        }

        private void addImportQueue(ImportItem import_item)
        {
            lock (mLockObject)
            {
                // Appended at the back; pullImportQueue takes from the front, giving FIFO order
                // except for textures sent back by the throttle.
                mImportQueue.Add(import_item);
            }
        }

        private ImportItem pullImportQueue()
        {
            ImportItem item = null;
            lock (mLockObject)
            {
                if (mImportQueue.Count != 0)
                {
                    item = mImportQueue[0];
                    mImportQueue.RemoveAt(0);
                }
            }
            return item;
        }
        #endregion
    }
}

/*
 * Base type for every engine object. It carries a Guid identity, a ReferenceGuid that links copies
 * back to what they were copied from, a name, a file location, and the virtual hooks that
 * subclasses override. Instantiate calls the virtual OnInstantiate to build the copy tree, then
 * matches cloned components by the Guid of their source so that LOD group and DMX controller
 * components can have their Guid-based references re-pointed at the clones. DeserializePostProcess
 * runs its hook once per instance, and GetAllItem walks an object graph with a shared set that
 * prevents revisits. Write stores the serialized bytes at the relative directory plus file name.
 */
using System;
using MessagePack;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace LightningEngine
{
    /// <summary>
    /// Lists the concrete types a DataContract serializer may meet when reading or writing a field
    /// declared as LFObject; a subclass stored through such a field needs its own entry here.
    /// </summary>
    [KnownType(typeof(LFAsset))]
    [KnownType(typeof(LFLight))]
    [KnownType(typeof(LFMaterial))]
    [KnownType(typeof(LFMesh))]
    [KnownType(typeof(LFPOV))]
    [KnownType(typeof(LFPrefab))]
    [KnownType(typeof(LFScene))]
    [KnownType(typeof(LFSceneSetting))]
    [KnownType(typeof(LFTexture))]
    [KnownType(typeof(LFComponent))]
    [KnownType(typeof(LFGridLayout))]
    [KnownType(typeof(LFLightRenderer))]
    [KnownType(typeof(LFMeshFilter))]
    [KnownType(typeof(LFMeshRenderer))]
    [KnownType(typeof(LFPOVCollection))]
    [KnownType(typeof(LFTree))]
    [KnownType(typeof(LFReplacer))]
    [KnownType(typeof(LightningEngine.DMX.LFDMXFixturePatch))]
    [KnownType(typeof(LightningEngine.DMX.LFDMXFixtureType))]
    [KnownType(typeof(LightningEngine.DMX.LFDMXFixtureFunction))]
    [KnownType(typeof(LFTransform))]
    [KnownType(typeof(LFGameObject))]
    [KnownType(typeof(LFLODGroup))]
    [KnownType(typeof(LFDMXLightController))]
    [KnownType(typeof(LFTreeTemplate))]
    [KnownType(typeof(LFPrefabInstance))]

    [System.Serializable]
    [MessagePackObject(false)]
    public class LFObject : IMessagePackSerializationCallbackReceiver
    {
        public const float DESRIALIZE_COEFF = 0.001f;
        public const int DONT_CARE = -1;
        /// <summary>
        /// Shared by all objects and filled by GetConstructor, one entry per type; a type without a
        /// public parameterless constructor is cached as null.
        /// </summary>
        private static Dictionary<Type, ConstructorInfo> mConstructorInfoCache = new Dictionary<Type, ConstructorInfo>();

        public delegate void ValueChangedListener(LFObject sender);
        public delegate void LoadedObjectListener(LFObject sender);

        #region protected Fields

        /// <summary>
        /// オブジェクト名
        /// </summary>
        protected string m_Name;

        /// <summary>
        /// オプションパラメータ
        /// </summary>
        protected int m_OptionId;

        #endregion

        #region protected Fields(The NonSerialize, Key does not exist)

        /// <summary>
        /// アセットファイル名
        /// </summary>
        [NonSerialized]
        protected string m_FileName;


        /// <summary>
        /// エクスポートするプロジェクトの相対パス
        /// </summary>
        [NonSerialized]
        protected string m_ExportProjectPath;

        /// <summary>
        /// 相対パス
        /// </summary>
        /// <remarks>
        /// 汝命名規則 
        /// .../LightningEngine/Resource/"guid"
        /// </remarks>
        [NonSerialized]
        protected string m_RelativeDirectoryName;

        /// <summary>
        ///　読み込み状態
        /// </summary>
        [NonSerialized]
        protected bool m_Loaded;

        /// <summary>
        /// 隠し属性
        /// </summary>
        [NonSerialized]
        protected HideFlag m_HideFlags;

        #endregion

        #region private Fields

        /// <summary>
        /// 変更状態
        /// </summary>
        [NonSerialized]
        private bool mDirty;

        /// <summary>
        ///　デシリアライズ状態
        /// </summary>
        [NonSerialized]
        private bool mDeserialized;

        /// <summary>
        ///　ファイナライズ状態
        /// </summary>
        [NonSerialized]
        private bool m_Finalized;

        #endregion

        #region static Fields

        /// <summary>
        /// Static lookup hook that FindObject calls; with no handler attached every lookup returns
        /// null, and with several attached the call returns the last handler's result.
        /// </summary>
        public delegate LFObject FindAssetListener(object sender, Guid guid);
        public static event FindAssetListener m_FindObjectListener;

        #endregion

        #region Fields

        /// <summary>
        /// 値変更レスナー
        /// </summary>
        [NonSerialized]
        private List<ValueChangedListener> m_ValueChangedListeners = new List<ValueChangedListener>();

        /// <summary>
        /// ロード完了コールリスナー
        /// </summary>
        [NonSerialized]
        private List<LoadedObjectListener> m_LoadedObjectListener = new List<LoadedObjectListener>();

        /// <summary>
        /// 汝ID
        /// </summary>
        protected Guid m_Guid = Guid.Empty;

        /// <summary>
        /// 参照先ID
        /// </summary>
        protected Guid m_ReferenceId = Guid.Empty;

        /// <summary>
        /// Cloneものだったら、元のObjectのGUIDを持っている。
        /// </summary>
        [NonSerialized]
        private Guid mCloneSrcGuid = Guid.Empty;

        #endregion

        #region Properties, Key and computed propertie

        /// <summary>
        /// IDプロパティ
        /// </summary>
        [Key("guid")]
        public Guid Guid { get { return m_Guid; } set { m_Guid = value; } }

        /// <summary>
        /// 参照先IDプロパティ
        /// </summary>
        [Key("refer")]
        public Guid ReferenceGuid { get { return m_ReferenceId; } set { m_ReferenceId = value; } }

        /// <summary>
        /// オプションプロパティ
        /// </summary>
        [Key("optionId")]
        public int OptionId { get { return m_OptionId; } set { m_OptionId = value; } }

        /// <summary>
        /// 名前プロパティ
        /// </summary>
        [Key("name")]
        public string Name { get { return m_Name; } set { OnSetObjectName(value); } }

        /// <summary>
        /// 相対パスプロパティ
        /// </summary>
        [IgnoreMember]
        public string RelativeDirectoryName { get { return m_RelativeDirectoryName; } set { SetRelativeDirectoryName(value); } }

        /// <summary>
        /// プロジェクトパス
        /// </summary>
        [IgnoreMember]
        public string ExportProjectPath { get { return m_ExportProjectPath; } set { m_ExportProjectPath = value; } }

        /// <summary>
        /// ファイル名プロパティ
        /// </summary>
        [IgnoreMember]
        public string FileName { get { return m_FileName; } set { m_FileName = CheckIllegalstring(value); ChangeGuidFileName(); } }

        /// <summary>
        /// 読み込みプロパティ
        /// </summary>
        [IgnoreMember]
        public bool Loaded { get { return m_Loaded; } set { m_Loaded = value; } }

        /// <summary>
        /// 変更状態プロパティ
        /// </summary>
        [IgnoreMember]
        public bool Dirty { get { return mDirty; } set { mDirty = value; } }

        /// <summary>
        /// 更新状態プロパティ
        /// </summary>
        [IgnoreMember]
        public HideFlag HideFlags { get { return m_HideFlags; } set { m_HideFlags = value; } }

        /// <summary>
        /// クローンソースのGuid
        /// </summary>
        [IgnoreMember]
        private Guid CloneSrcGuid { get { return mCloneSrcGuid; } set { mCloneSrcGuid = value; } }

        /// <summary>
        /// ファイナライズ状態プロパティ
        /// </summary>
        [IgnoreMember]
        public bool Finalized { get { return m_Finalized; } }

        #endregion

        #region Enums

        /// <summary>
        /// ヒデュフラグ列挙
        /// </summary>
        public enum HideFlag
        {
            /// <summary>
            /// Each single member is a distinct power of two, so members can be combined with
            /// bitwise OR.
            /// </summary>
            None = 0,
            HideInHierarchy = 1,
            HideInInspector = 2,
            DontSaveInEditor = 4,
            NotEditable = 8,
            DontSaveInBuild = 16,
            DontUnloadUnusedAsset = 32,
            /// <summary>
            /// Composite masks: DontSave is 4|16|32 = 52, and HideAndDontSave adds HideInHierarchy
            /// and NotEditable, giving 1|4|8|16|32 = 61.
            /// </summary>
            DontSave = DontSaveInEditor | DontSaveInBuild | DontUnloadUnusedAsset,
            HideAndDontSave = HideInHierarchy | DontSaveInEditor | NotEditable | DontSaveInBuild | DontUnloadUnusedAsset,
        }

        /// <summary>
        /// 参照モード列挙
        /// </summary>
        public enum ReferenceMode
        {
            Independence, // 親がレファレンスガイドで参照しない。ゲーム側実行時はこのコードしか動かない
            NonePrefabInstance, // プレハブインスタンスへのアクセスを断ち切る
            Export, // エクスポート用参照ガイドを保持したままコンバートする。
        };

        /// <summary>
        /// プロジェクト拡張子
        /// </summary>
        public struct LIGHTNING_EXTENSION
        {
            /// <summary>
            /// アセット用拡張子
            /// </summary>
            public static string ASSET = ".asset";

            /// <summary>
            /// プレハブ用拡張子
            /// </summary>
            public static string PREFB = ".prefab";

            /// <summary>
            /// マテリアル用拡張子
            /// </summary>
            public static string MATERIAL = ".mat";

            /// <summary>
            /// メッシュ用拡張子
            /// </summary>
            public static string MESH = ".mesh";

            /// <summary>
            /// オブジェクト用拡張子
            /// </summary>
            public static string OBJECT = ".obj";

            /// <summary>
            /// テクスチャー用拡張子
            /// </summary>
            public static string TEXTURE = ".tex";

            /// <summary>
            /// 目の位置視線データ用拡張子
            /// </summary>
            public static string POV = ".pov";

            /// <summary>
            /// ライト用拡張子
            /// </summary>
            public static string LIGHT = ".light";

            /// <summary>
            /// シーンデータ用拡張子
            /// </summary>
            public static string SCENE = ".lightning";

            /// <summary>
            /// シーン設定用拡張子
            /// </summary>
            public static string SETTING = ".setting";

            /// <summary>
            /// プロジェクターデータ用拡張子
            /// </summary>
            public static string PROJECTION = ".projection";

            /// <summary>
            /// キーフレームアニメーションデータ用拡張子
            /// </summary>
            public static string PLAYABLE = ".playable";

            /// <summary>
            /// テンプレートデータ用拡張子
            /// </summary>
            public static string Template = ".template";

            /// <summary>
            /// DMX Fixture Color Template用拡張子
            /// </summary>
            public static string DmxFixtureColorControlTemplate = ".dmxFixtureColorTemplate";

            /// <summary>
            /// DMX Fixture Type用拡張子
            /// </summary>
            public static string DmxFixtureType = ".dmxFixtureType";

            /// <summary>
            /// Audio Clip用拡張子
            /// </summary>
            public static string AudioClip = ".audio";

        }
        #endregion

        #region Constructors and Destructor

        /// <summary>
        /// A new object gets a fresh random Guid, and ReferenceGuid stays empty until a copy or a
        /// loader sets it.
        /// </summary>
        public LFObject()
        {
            Guid = Guid.NewGuid();
        }

        public LFObject(Guid guid)
        {

            // This Constructor is used in the case the Object is saved with 'Guid' value in the file.
            Guid = guid;
        }

        /// <summary>
        /// Setup assigns a fresh Guid through Init after storing the path and file name.
        /// </summary>
        public LFObject(string relativePath, string fileName)
        {
            Setup(relativePath, fileName);
        }

        /// <summary>
        /// Called from a base constructor, so an override and GetExtension run before any subclass
        /// constructor body. The file name is the cleaned name followed by this type's extension.
        /// Example: if cleaning leaves "Chair" unchanged, an LFGameObject gets "Chair.obj".
        /// </summary>
        public virtual void Setup(string relativePath, string fileName)
        {
            // The field is written directly rather than through the RelativeDirectoryName setter,
            // so the path does not pass through FinalizeRelativePath and no metadata bucket is
            // applied.
            m_RelativeDirectoryName = CheckDirectoryIllegalstring(relativePath);
            m_FileName = CheckIllegalstring(fileName) + GetExtension();
            Init();
        }
        #endregion

        #region Override
        /// <summary>
        /// Usually propertyだけは普通のObjectとシリアライズされているため
        /// 何か別に処理を入れたいものがこちらをオーバーライドする
        /// </summary>
        public virtual void OnBeforeSerialize()
        {
            // Clears the finalized flag before writing; an override that does not call this base
            // version leaves the flag as it was.
            this.m_Finalized = false;
        }


        /// <summary>
        /// ReferenceGuidに基づいてReferenceObjectを検索して参照代入する
        /// </summary>
        public virtual void OnAfterDeserialize()
        {
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// ValueChangedイベントのリスナー追加
        /// </summary>
        /// <param name="listener">ValueChangedListener</param>
        public void AddValueChangedListener(ValueChangedListener listener)
        {
            // The list is recreated when null, which covers an instance built without running its
            // field initializers; a listener that is already present is not added twice.
            if (m_ValueChangedListeners == null)
            {
                m_ValueChangedListeners = new List<ValueChangedListener>();
            }

            if (!m_ValueChangedListeners.Contains(listener))
            {
                m_ValueChangedListeners.Add(listener);
            }
        }

        /// <summary>
        /// ValueChangedイベントのリスナー削除
        /// </summary>
        /// <param name="listener">ValueChangedListener</param>
        public void RemoveValueChangedListener(ValueChangedListener listener)
        {
            if (m_ValueChangedListeners == null)
            {
                return;
            }

            m_ValueChangedListeners.Remove(listener);
        }

        /// <summary>
        /// Follows the same rules as the value-changed list: recreated when null, and duplicates
        /// ignored.
        /// </summary>
        public void AddLoadedObjectListener(LoadedObjectListener listener)
        {
            if (m_LoadedObjectListener == null)
            {
                m_LoadedObjectListener = new List<LoadedObjectListener>();
            }

            if (m_LoadedObjectListener.Contains(listener) == false)
            {
                m_LoadedObjectListener.Add(listener);
            }
        }

        public void RemoveLoadedObjectListener(LoadedObjectListener listener)
        {
            if (m_LoadedObjectListener == null)
            {
                return;
            }

            m_LoadedObjectListener.Remove(listener);
        }

        /// <summary>
        /// Looks up the public parameterless constructor once per type and reuses it afterwards;
        /// the result is null for a type without one, and that null is cached too.
        /// </summary>
        protected static ConstructorInfo GetConstructor(Type type)
        {
            ConstructorInfo constructInfo;
            if (!mConstructorInfoCache.TryGetValue(type, out constructInfo))
            {
                constructInfo = type.GetConstructor(new Type[] { });
                mConstructorInfoCache.Add(type, constructInfo);
            }
            return constructInfo;
        }

        /// <summary>
        /// コピー - デフォは浅い
        /// 派生クラスで必要な場合、OnCopyを定義してください (値型を除く参照型Objectのコピー方法が異なるため)。
        /// </summary>
        /// <returns>インスタンス</returns>
        public LFObject Instantiate(bool notCloneAtAssetItem = true, ReferenceMode mode = ReferenceMode.Independence, bool isRecursively = true, bool loadObject = true)
        {
            // Builds the copy tree first; every copied object has CloneSrcGuid set to its source's
            // Guid, and the lookup below is keyed on that Guid.
            var clone = OnInstantiate(notCloneAtAssetItem, mode, isRecursively, loadObject);

            // Collects every component reachable from the clone through GetAllItem, including
            // subclasses of LFComponent.
            List<LFComponent> components = clone.FindItems<LFComponent>(true);
            Dictionary<Guid, LFObject> cloneObjDic = new Dictionary<Guid, LFObject>();

            foreach (var component in components)
            {
                // Maps each source Guid to the clone made from it; if two clones name the same
                // source, the first is kept and the others are only logged.
                if (cloneObjDic.ContainsKey(component.CloneSrcGuid) == false)
                {
                    cloneObjDic.Add(component.CloneSrcGuid, component);
                }
                else
                {
                    LFConvertUtil.Log(" same CloneSrcGuid " + component.CloneSrcGuid + " component = " + component);
                }
            }

            foreach (var component in components)
            {
                // グループ系で使用
                // LODGroupとDMXだけで使用
                // List<XXXX>のように配列で保持してるコンポーネントは内部のオブジェクトから直接pare:childとれないから、個別対応する必要がある。これはその対応。
                System.Type type = component.GetType();
                // Only the exact types LFLODGroup and LFDMXLightController are re-pointed. Their
                // OnFindGuidDeserializer lists the Guids they refer to, and each Guid that names a
                // source cloned in this tree is redirected through its setter to that clone. A
                // copied group then refers to copied objects, while Guids with no clone here keep
                // their current target.
                if (type == typeof(LFLODGroup) ||
                    (type == typeof(LFDMXLightController)))
                {
                    foreach (GuidDeserializer deserializer in component.FindGuidDeserializer())
                    {
                        LFObject cloneObj = null;
                        cloneObjDic.TryGetValue(deserializer.mGuid, out cloneObj);
                        if (cloneObj != null)
                        {
                            deserializer.mSetter.mGuidSetter(cloneObj, deserializer.mSetter.mArgs);
                        }
                    }
                }
            }

            // FinalizeObject is called on every LFGameObject in the clone, subclasses included.
            if (loadObject)
            {
                foreach (var go in clone.FindItems<LFGameObject>(true))
                {
                    go.FinalizeObject();
                }
            }

            return clone;
        }

        /// <summary>
        /// コピー本体
        /// </summary>
        /// <param name="notCloneAtAssetItem"></param>
        /// <param name="mode"></param>
        /// <param name="isRecursively"></param>
        /// <returns></returns>
        public virtual LFObject OnInstantiate(bool notCloneAtAssetItem = true, ReferenceMode mode = ReferenceMode.Independence, bool isRecursively = true, bool loadObject = true)
        {
            LFObject newObj = null;

            LFAsset lfAsset = this as LFAsset;
            // When notCloneAtAssetItem is true an LFAsset is shared, not copied: the same instance
            // is returned and no OnCopy runs.
            if ((notCloneAtAssetItem == true) && (lfAsset != null))
            {
                // アセットをそのまま使用する指示があったら、このまま返す
                newObj = lfAsset;
            }
            else
            {
                // そうでない場合はコピーする。

                newObj = GetConstructor(this.GetType()).Invoke(null) as LFObject;

                // Export gives the copy both the source's Guid and its ReferenceGuid; the other
                // modes keep the new random Guid from the constructor, and NonePrefabInstance also
                // leaves ReferenceGuid as the constructor made it.
                if (mode == LFObject.ReferenceMode.Export)
                {
                    // Editor用のため、GUIDを絶対にコピーしてはいけないものはEditor用に作った別Function内で殺す
                    newObj.Guid = Guid;
                    newObj.ReferenceGuid = this.m_ReferenceId;
                }
                else if (mode == LFObject.ReferenceMode.Independence)
                {
                    // 親に参照されていない場合は新規に参照値を生成する
                    if (this.ReferenceGuid.Equals(Guid.Empty) == true)
                    {
                        // An unreferenced source becomes the reference target of its copy; a
                        // source that already has a reference passes that reference on to the
                        // copy.
                        newObj.ReferenceGuid = this.Guid;
                    }
                    else
                    {
                        // 親に参照されている場合は、親と同じ参照値を持たせる
                        newObj.ReferenceGuid = this.ReferenceGuid;
                    }
                }

                // In Independence mode, cloning A (empty ReferenceGuid) gives A' with
                // ReferenceGuid A, and cloning A' gives A'' whose ReferenceGuid is still A,
                // whereas CloneSrcGuid names the immediate source. The null directory that follows
                // goes through SetRelativeDirectoryName with finalize on, so for a metadata object
                // it becomes the metadata bucket path instead of null.
                newObj.CloneSrcGuid = this.Guid; // 参照用のGUIDをコピー先とする。

                //----- LightningEngineが持つ共通処理はこっちに書く
                // 指定されたIDは使用しない
                newObj.RelativeDirectoryName = null;

                //-----　個々の処理はOnCopyにまかせる
                OnCopy(newObj);
            }

            return newObj;
        }

        /// <summary>
        /// 他ObにObjectのパラメータをコピー。
        /// </summary>
        /// <param name="dst">コピー先</param>
        protected virtual void OnCopy(LFObject dst)
        {
            // 基本的に共通な部分はこっちで実行している。
            dst.Name = this.Name;
            // Only name, option id and hide flags are copied here; the name goes through its
            // setter, so a destination with an empty Guid also receives a new Guid and file name.
            dst.OptionId = this.OptionId;
            dst.HideFlags = this.HideFlags;
        }

        /// <summary>
        /// Unlike assigning Name directly, this marks the object dirty and notifies the
        /// value-changed listeners.
        /// </summary>
        public void SetName(string name)
        {
            Name = name;

            Dirty = true;
            OnValueChanged(); // 隠し属性が変更されてしまうのでEditorで使用する
        }

        /// <summary>
        /// 自信の参照情報と被参照情報を更新
        /// シリアライズ時やInstantiateする前に呼び出す必要がある
        /// </summary>
        public void RefleshReffernceGuid()
        {
            // Delegates to the override; in LFGameObject this rebuilds the component Guid array
            // from the live list.
            OnRefleshReffernceGuid();
        }

        /// <summary>
        /// Collects Guid-to-setter pairs from the override; Instantiate uses them to redirect
        /// references to clones.
        /// </summary>
        public List<GuidDeserializer> FindGuidDeserializer()
        {
            List<GuidDeserializer> result = new List<GuidDeserializer>();

            OnFindGuidDeserializer(result);

            return result;
        }

        protected virtual void OnRefleshReffernceGuid()
        {
        }

        protected virtual void OnFindGuidDeserializer(List<GuidDeserializer> deserializers)
        {
        }

        /// <summary>
        /// Pairs a referenced Guid with the setter that stores the object once it has been found.
        /// </summary>
        public class GuidDeserializer
        {
            public Guid mGuid = Guid.Empty;

            public GuidSetter mSetter;

            public GuidDeserializer(Guid guid, GuidSetter setter)
            {
                mGuid = guid;
                mSetter = setter;
            }
        }

        /// <summary>
        /// Holds the callback and the fixed arguments passed back to it. Because args is a params
        /// array, an object[] passed directly becomes the args array itself, so LFGameObject's new
        /// object[] { i } arrives with the index in args[0].
        /// </summary>
        public class GuidSetter
        {
            public Action<LFObject, object[]>  mGuidSetter;
            public object[] mArgs;

            public GuidSetter(Action<LFObject, object[]> action, params object[] args)
            {
                mGuidSetter = action;
                mArgs = args;
            }
        }

        /// <summary>
        /// 他ObにObjectのパラメータをコピー。
        /// メソッド名がOnItemConv(Inspectorから呼ばれるもの)と被ったので、エディタableを使っているかとGUID非使用されてるのはこっち使うようにした。
        /// 基本的にそのオブジェクトが参照関係ある場合は親から子までコピーして、型と値をリフレクションを使わずに代入するようにしている
        /// </summary>
        /// <param name="dst">コピー先</param>
        public void CopyTo2(LFObject dst)
        {
            // Runs only this type's OnCopy chain onto an existing object, without creating
            // anything or touching Guids.
            OnCopy(dst);
        }

        /// <summary>
        /// 他ObにObjectのパラメータをコピー。
        /// GUIDはコピーせず、ReferenceGuidはコピーする
        /// </summary>
        /// <param name="dst">コピー先</param>
        public void CopyTo(LFObject dst)
        {
            // The destination's Guid is saved before LFConvertUtil.CopyTo and written back after
            // it, so the destination keeps its identity; it then takes the source's ReferenceGuid,
            // and ChangeGuidFileName fills an empty file name from the Guid.
            System.Guid orignalGuid = dst.m_Guid;
            LFConvertUtil.CopyTo(this, dst);
            dst.m_Guid = orignalGuid;
            dst.m_ReferenceId = this.m_ReferenceId;
            dst.ChangeGuidFileName();
        }

        /// <summary>
        /// Unlike the FileName setter, this stores the name as given, with no cleaning and no
        /// Guid-based default.
        /// </summary>
        public void SetFileName( string name )
        {
            m_FileName = name;
        }


        public void PrepareExport() {
            OnPrepareExport();
        }


        /// <summary>
        /// Replaces the Guid with a new random one.
        /// </summary>
        public void Init()
        {
            Guid = Guid.NewGuid();
        }

        /// <summary>
        /// An object with an empty Guid gets a new one on naming, and its file name becomes the
        /// name plus the extension; an object that already has a Guid keeps its file name.
        /// </summary>
        protected virtual void OnSetObjectName( string name )
        {
            m_Name = name;

            if( Guid.Equals( Guid.Empty ) == true )
            {
                Guid = Guid.NewGuid();
                m_FileName = Name + GetExtension();
            }
        }

        /// <summary>
        /// メタ情報ならtrue、参照先がメタ情報だとしても、通常Objは末梢か判定
        /// </summary>
        /// <returns></returns>
        public virtual bool IsMetaData()
        {
            // Defaults to true, which makes FinalizeRelativePath ignore the given path and use the
            // metadata bucket.
            return true;
        }

        public void SetRelativeDirectoryName( string relative_path , bool finalize = true , bool add_inherent_folder = true )
        {
            // With finalize false the path is stored as given; with true it is rebuilt by
            // FinalizeRelativePath, optionally adding the type's folder.
            m_RelativeDirectoryName = finalize ? FinalizeRelativePath( relative_path , add_inherent_folder ) : relative_path;
        }

        protected virtual void OnPrepareExport()
        {
        }

        protected virtual string GetInherentFolderName()
        {
            return null;
        }

        private string FinalizeRelativePath( string relative_path , bool add_inherent_folder = true )
        {
            string path_work = null;

            if (IsMetaData() == true)
            {
                // Metadata objects go to a bucket folder named by the first two characters of the
                // Guid's text form. Example: a Guid whose text starts with "3f" gives
                // LIBRARY_METADATA, a separator, then "3f".
                path_work = LightningPath.LIBRARY_METADATA + System.IO.Path.DirectorySeparatorChar + Guid.ToString().Substring(0, 2);
            }
            else
            {
                // Non-metadata objects use the cleaned given path; a null or empty path leaves
                // path_work null.
                if (string.IsNullOrEmpty(relative_path) == false)
                {
                    path_work = LFConvertUtil.CheckDirectoryIllegalstring2(relative_path);
                }
            }

            string asset_type_path = GetInherentFolderName();
            // Appends the type's folder name when there is one; a null path_work concatenates as
            // empty, so the result then starts with the separator.
            if ((add_inherent_folder == true) && (String.IsNullOrEmpty(asset_type_path) == false))
            {
                path_work = path_work + System.IO.Path.DirectorySeparatorChar + asset_type_path;
            }

            return path_work;
        }

        public virtual string GetExtension()
        {
            // The returned value is appended directly to names in Setup, OnSetObjectName and
            // ChangeGuidFileName.
            return "bin";
        }

        protected virtual void ChangeGuidFileName()
        {
            // Keeps a non-empty file name; an empty one becomes the Guid text plus the extension,
            // such as the Guid followed by ".obj" for an LFGameObject.
            string fileName_work = FileName;

            if (string.IsNullOrEmpty(FileName) == true )
            {
                fileName_work = Guid.ToString() + GetExtension();
            }

            m_FileName = fileName_work;
        }

        /// <summary>
        /// Joins the absolute form of the relative directory and the file name with the platform
        /// separator.
        /// </summary>
        public string GetAbsolutePath()
        {
            return LightningPath.ConvertRelativeToAbsolutePath( RelativeDirectoryName ) + System.IO.Path.DirectorySeparatorChar + FileName ;
        }

        public string GetRelativePath()
        {
            return RelativeDirectoryName + System.IO.Path.DirectorySeparatorChar + FileName ;
        }

        /// <summary>
        /// ValueChangedイベントの呼び出し
        /// </summary>
        public void SendValueChanged()
        {
            OnValueChanged();
        }

        public void DeserializePostProcess(bool overwrite = false)
        {
            // The mDeserialized flag makes the post-process run at most once per instance,
            // whatever overwrite value later calls pass.
            if (!mDeserialized)
            {
                mDeserialized = true;
                OnDeserializePostProcess(overwrite);
            }
        }

        protected virtual void OnDeserializePostProcess(bool overwrite)
        {
        }

        /// <summary>
        /// 値が変わったということに関しての処理を記載するために
        /// オーバーライドしてください。
        /// </summary>
        public virtual void OnValueChanged()
        {
            if (m_ValueChangedListeners == null)
            {
                return;
            }

            // Iterates over a snapshot, so a listener can add or remove listeners during the call
            // without disturbing the loop.
            foreach (ValueChangedListener vcl in m_ValueChangedListeners.ToArray())
            {
                vcl(this);
            }
        }


        /// <summary>
        /// ファイルへのアセットの書き込み
        /// </summary>
        /// <param name="force">変更状態に無関係に書き込み(default=false)</param>
        public virtual void Write( bool force = false )
        {
            // Creates the target directory if needed, outside the try, so a failure there
            // propagates. Opening and writing the file are inside the try: the file is overwritten
            // with the serialized bytes, and Dirty is cleared only after they are written, while
            // errors are logged and leave Dirty unchanged.
            string path = GetAbsolutePath();
            string dir = System.IO.Path.GetDirectoryName( path ) ;
            if( System.IO.Directory.Exists( dir ) == false )
            {
                System.IO.Directory.CreateDirectory( dir ) ;
            }

            try
            {
                using ( BinaryWriter writer = new BinaryWriter( new FileStream( path , FileMode.Create , FileAccess.Write ) ) )
                {
                    byte[] data = LFConvertUtil.Serialize( this );
                    writer.Write( data );
                    Dirty = false ;
                }
            } catch( System.Exception e )
            {
                LFConvertUtil.LogError( "LFObject::Write : Name = " + Name + ", fileName = " + FileName + ", GUID = " + Guid + ", Type = " + GetType() + ", Exception = " + e + " " + path );
            }
        }

        public bool Delete()
        {
            return OnDelete();
        }

        protected virtual bool OnDelete()
        {
            bool result = false;

            // Returns true when File.Delete completes, which includes the case where no file
            // exists; only IOException is caught, so other exceptions such as access denial
            // propagate.
            string path = GetAbsolutePath();

            try
            {
                System.IO.File.Delete( path ) ;
                result = true;
            } catch( System.IO.IOException e )
            {
                LFConvertUtil.LogError( " LightningItem::delete " + e + " " + path );
            }

            return result;
        }

        /// <summary>
        /// Gathers every object reachable through GetAllItem, then keeps exact-type matches, or
        /// with subClass true any instance assignable to T; items come in HashSet enumeration
        /// order, not traversal order.
        /// </summary>
        public List<T> FindItems<T>(bool subClass = false ) where T : LFObject
        {
            System.Collections.Generic.List<T> itemList = new System.Collections.Generic.List<T>();

            HashSet<LFObject> allItems = new HashSet<LFObject>();
            GetAllItem( allItems );

            foreach (var item in allItems )
            {
                if( ( item.GetType() == typeof( T ) ) || ( subClass == true && (item as T) != null ) )
                {
                    itemList.Add( ( item as T ) );
                }
            }
            return itemList;
        }


        /// <summary>
        /// The containment check stops cycles only because each OnGetAllItem adds its object to the
        /// set, through the base call, before it recurses, as LFGameObject does.
        /// </summary>
        public void GetAllItem( HashSet<LFObject> allItems )
        {

            if( allItems.Contains( this ) == true )
            {
                // 無限ループにならないようにする。
                return;
            }

            OnGetAllItem(allItems);

        }

        protected virtual void OnGetAllItem( HashSet<LFObject> allItems )
        {
            // 参照先を辿る。
            allItems.Add( this );
        }

        #endregion

        #region virtual

        /// <summary>
        /// オブジェクトの解放
        /// 参照がなくなったオブジェクトの参照エントリの解除
        /// </summary>
        public void Destroy()
        {
            // Goes through OnDestroy, whose base version only clears Loaded.
            OnDestroy();
        }
        protected virtual void OnDestroy()
        {
            UnloadObject();
        }


        /// <summary>
        /// LFComponentが依存しているLFObjectの読み込み要請
        /// Transformは関係するすべてのオブジェクトの読み込みを要請する
        /// 天井や柱を表す標準コンポーネントLFMeshFilterは
        /// LFMeshFilter自身が依存しているLFMeshの読み込みの完了通知を要請
        /// LFObjectの読み込みが完了した時点で通知が発行される
        ///その後子のLFComponentのloadObjectが呼ばれ、依存している親の読み込みを要請する
        /// Transformの場合は兄弟のLFObjectもノードが自動で要請する
        /// LFMeshRendererの場合は兄弟のLFMeshとLFMaterialとLFTextureの読み込み要請を行う。
        /// すべての読み込みが終了したらLFTransform以下のComponentに自信のロードが完了したこと通知する。
        /// まとめると下記挙動を取る
        /// LFComponentが依存するオブジェクトの読み込みを要請する
        /// 依存するオブジェクトの読み込みが完了したらOnLoadObjectより通知を受け取る
        /// TransformがLFComponentを管理しているので
        /// Transformが関係するすべてのComponentが依存するオブジェクトをロードした時点でTransformにロードが完了したか通知が来る
        /// すべてのLFTransformが自身の依存LFObjectの読み込みが完了したら読み込み終了を通知する。
        /// あとここは出して管理するか必要になったら検討。。
        /// 複数から呼ばれた場合の参照管理
        /// 都度で参照数を更新する
        /// </summary>
        public void LoadObject()
        {
        }

        public void ReloadObject()
        {
        }

        private void loadObject()
        {
            Loaded = true;
            OnLoadedObject();
        }

        /// <summary>
        /// LFObjectが依存しているオブジェクトの読み込みが
        /// すべて完了したら呼ばれる。
        /// </summary>
        public void OnLoadedObject()
        {
        }

        /// <summary>
        /// 依存するオブジェクトの読み込みを停止する。
        /// </summary>
        public void UnloadObject()
        {
            Loaded = false;
        }

        #endregion

        public void FinalizeObject()
        {
        }

        /// <summary>
        /// 参照ガイドを使用してLFObjectを取得するメソッド
        /// 参照の実態を持っているのはLFLinkを使用するオブジェクトが参照を持っているソフトリンク構造なので
        /// このメソッドが適しているかはわからない
        /// </summary>
        /// <param name="guid">Guid</param>
        /// <returns>LFObject</returns>
        protected LFObject FindObject( Guid guid )
        {
            LFObject found = null;
            if( m_FindObjectListener != null )
            {
                found = m_FindObjectListener( this, guid );
            }

            return found;
        }

        protected string CheckIllegalstring( string str )
        {
            // File names are cleaned by LFConvertUtil, while directory names pass through
            // CheckDirectoryIllegalstring unchanged.
            return LFConvertUtil.CheckFileNameIllegalstring( str );
        }

        protected string CheckDirectoryIllegalstring( string str )
        {
            return str;
        }
    }
}

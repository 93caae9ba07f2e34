/*
 * Represents a scene object as an ordered list of components plus a parallel array of their Guids,
 * and the Guid array is what gets serialized under the "components" key. After deserialization,
 * initComponents sizes the list to match the Guid array. OnFindGuidDeserializer then hands out one
 * setter per non-empty Guid, and each resolved component is placed into its slot through
 * setComponent and DeserializeComponent. Adding or removing components rebuilds the Guid array
 * through RefleshComponentIds, and a component whose type is exactly LFTransform is cached as
 * Transform. Cloning either copies a plain object and its children one by one, or clones the whole
 * prefab instance and then re-attaches only the descendants that lie outside it.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine
{
    [System.Serializable]
    [MessagePackObject(false)]
    public class LFGameObject : LFObject, IAnimationNotificationReceiver
    {
        /// <summary>
        /// Stored under the "layer" key; the members have no explicit values, so each one is
        /// numbered by its position, and inserting a member in the middle shifts the meaning of
        /// saved values.
        /// </summary>
        public enum LayerType
        {
            Default,
            Floor,		//床やバックスクリーンなど被写体以外の壁
			NoShadow,
            Dynamic,	//roomレイアウトに関係なく光が照射されるもの
            PROJECTOR,  //プロジェクター描画レイヤー
            NoMeshCombine, //メッシュ結合しないオブジェクトのレイヤー
        }

        /// <summary>
        /// Live component instances; slot i pairs with m_ComponentIds[i], and a slot can hold null
        /// until its referenced component is resolved after deserialization.
        /// </summary>
        [NonSerialized]
        protected List<LFComponent> m_Components = new List<LFComponent>();
        private LayerType m_Layer;
        private bool m_ActiveSelf = true;
        /// <summary>
        /// Serialized mirror of m_Components; RefleshComponentIds writes Guid.Empty for any slot
        /// that was null at the time.
        /// </summary>
        private Guid[] m_ComponentIds = null;
        /// <summary>
        /// Id of the prefab instance this object belongs to; OnInstantiate compares it with each
        /// descendant's id to tell prefab-owned objects from objects added under them.
        /// </summary>
        [NonSerialized]
        private Guid m_PrefabInstanceId;
        [NonSerialized]
        private LFPrefabInstance m_PrefabInstance;
        /// <summary>
        /// Cleared together with the prefab fields when cloning in NonePrefabInstance mode.
        /// </summary>
        [NonSerialized]
        private Guid m_CorrespondingSourceObject;
        /// <summary>
        /// Set by ProcessComponent when a component of exact type LFTransform is attached;
        /// OnInstantiate and the FindComponent methods walk the hierarchy through it.
        /// </summary>
        [NonSerialized]
        private LFTransform m_Transform = null;

        [Key("layer")]
        public LayerType Layer { get { return m_Layer; } set { setLayer(value); } }
        /// <summary>
        /// Assigning a non-null array, as the deserializer does, runs initComponents at once so the
        /// list is resized to match; assigning null leaves the list untouched.
        /// </summary>
        [Key("components")]
        public Guid[] ComponentIds { get { return m_ComponentIds; } set { m_ComponentIds = value; if (m_ComponentIds == null) { return; } initComponents(); } }
        [Key("activeSelf")]
		public bool ActiveSelf { get { return m_ActiveSelf; } set { m_ActiveSelf = value; } }

        // computed propertie.
        [IgnoreMember]
        public Guid CorrespondingSourceObject { get { return m_CorrespondingSourceObject; } set { m_CorrespondingSourceObject = value; } }
        [IgnoreMember]
        public Guid PrefabInstanceId { get { return m_PrefabInstanceId; } set { m_PrefabInstanceId = value; } }
        [IgnoreMember]
        public LFPrefabInstance PrefabInstance { get { return m_PrefabInstance; } set { m_PrefabInstance = value; } }
        [IgnoreMember]
        public LFTransform Transform { get { return m_Transform; } set { m_Transform = value; } }
        [IgnoreMember]
        public List<LFComponent> Components { get { return m_Components; } set { m_Components = value; } }
        public LFGameObject()
        {
            m_Components = new List<LFComponent>();
        }

        public LFGameObject(Guid guid) : base(guid)
        {
            m_Components = new List<LFComponent>();
        }

        /// <summary>
        /// Runs at most once per instance through DeserializePostProcess, and re-syncs the list to
        /// the deserialized Guid array so that later Guid resolution has slots to fill.
        /// </summary>
        protected override void OnDeserializePostProcess(bool overwrite)
        {
            base.OnDeserializePostProcess(overwrite);
            initComponents();
        }

        protected override void OnCopy(LFObject dst)
        {
            base.OnCopy(dst);
            LFGameObject go = (LFGameObject)dst;
            go.Layer = Layer;
            go.ActiveSelf = ActiveSelf;
            // Each non-null component is cloned independently and attached through the protected
            // AddComponent, which binds it to the copy and refreshes the copy's Guid array. Null
            // slots are dropped, so the copy's list can be shorter than the source's.
            for (int i = 0; i < Components.Count; i++)
            {
                if (Components[i] != null)
                {
                    go.AddComponent(this.Components[i].OnInstantiate(true, LFObject.ReferenceMode.Independence) as LFComponent);
                }
            }
        }

        /// <summary>
        /// Rebuilds the Guid array from the live component list so the serialized ids match it.
        /// </summary>
        protected override void OnRefleshReffernceGuid()
        {
            base.OnRefleshReffernceGuid();
            RefleshComponentIds();
        }

        /// <summary>
        /// Registers one GuidDeserializer per non-empty component Guid, capturing the slot index in
        /// the setter args so a resolved component returns to the same position. Example: ids [A,
        /// Empty, B] yield setters for indices 0 and 2 only.
        /// </summary>
        protected override void OnFindGuidDeserializer(List<GuidDeserializer> deserializers)
        {
            base.OnFindGuidDeserializer(deserializers);
            if (m_ComponentIds == null)
            {
                return;
            }

            for (int i = 0; i < m_ComponentIds.Length; i++)
            {
                if (!Guid.Empty.Equals(m_ComponentIds[i]))
                {
                    deserializers.Add(new GuidDeserializer(m_ComponentIds[i], new GuidSetter(setComponent, new object[] { i })));
                }
            }
        }


        /// <summary>
        /// Clones this object and, when isRecursively is true, its transform subtree. The plain
        /// path runs when there is no prefab instance, or when the mode is Export or
        /// NonePrefabInstance: it uses the base copy and then clones each child. A prefab-instance
        /// object instead clones its whole prefab instance and then clones only the descendants
        /// that are not part of it.
        /// </summary>
        public override LFObject OnInstantiate(bool notCloneAtAssetItem = true, LFObject.ReferenceMode mode = ReferenceMode.Independence, bool isRecursively = true, bool loadObject = true)
        {
            LFGameObject newObj = null;

            if (PrefabInstance == null || mode == LFObject.ReferenceMode.Export || mode == LFObject.ReferenceMode.NonePrefabInstance)
            {
                //　非　プレハブインスタンスの場合
                newObj = base.OnInstantiate(notCloneAtAssetItem, mode, isRecursively, loadObject) as LFGameObject;

                // Detaching the copy from its prefab instance means any later clone of the copy
                // also takes this plain path.
                if (mode == LFObject.ReferenceMode.NonePrefabInstance)
                {
                    newObj.PrefabInstance = null;
                    newObj.PrefabInstanceId = System.Guid.Empty;
                    newObj.CorrespondingSourceObject = System.Guid.Empty;
                }

                LFTransform newTs = newObj.Transform;
                if (newTs != null
                    && this.Transform != null)
                {

                    // Non-recursive clone: the copy's transform is given the source's parent and
                    // then SetParent(null) is called on it, and no children are copied.
                    if (isRecursively == false)
                    {
                        newTs.Parent        = this.Transform.Parent;
                        newTs.SetParent(null);
                    }
                    else
                    {

                        // guidArray is sized by GetChildCount() and filled only for non-null
                        // children, so skipped nulls leave trailing Guid.Empty entries; newTsList
                        // holds only the created transforms. Example: a count of 3 with children
                        // A, null, B gives [A', B', Empty] and two transforms.
                        Guid[] guidArray = new Guid[Transform.GetChildCount()];
                        List<LFTransform> newTsList = new List<LFTransform>();
                        int childIndex = 0;
                        foreach (LFTransform ts in this.Transform.Children)
                        {
                            if (ts == null)
                            {
                                continue;
                            }

                            var newChildObj = ts.GameObject.OnInstantiate(notCloneAtAssetItem, mode, isRecursively, loadObject) as LFGameObject;
                            var newChildTs = newChildObj.Transform;
                            guidArray[childIndex++] = newChildTs.Guid;
                            newTsList.Add(newChildTs);
                        }
                        // ChildGuids is set first, then each cloned child transform is passed to
                        // DeserializeChild with its position in newTsList.
                        if (this.Transform.GetChildCount() > 0)
                        {
                            newTs.ChildGuids = guidArray;

                            for (int i = 0; i < newTsList.Count; i++)
                            {
                                newTs.DeserializeChild(i, newTsList[i]);
                            }
                        }

                        // For a root object, each local value is read and written back through its
                        // property setter without being changed, so the effect is whatever the
                        // LFTransform setters do on assignment.
                        if (this.Transform.GetParent() == null)
                        {
                            newObj.Transform.LocalScale = newObj.Transform.LocalScale;
                            newObj.Transform.LocalRotation = newObj.Transform.LocalRotation;
                            newObj.Transform.LocalPosition = newObj.Transform.LocalPosition;
                        }
                    }
                }
            } //（if (this.PrefabInstance == null)）
            else
            {
                //　プレハブインスタンスの場合
                var newPrefabObj = this.PrefabInstance.Instantiate(notCloneAtAssetItem, mode, isRecursively, loadObject) as LFPrefabInstance;

                // The result is the root object held by the cloned prefab instance.
                newObj = newPrefabObj.RootPrefabInstance;

                //　孫以下も再帰的に生成する
                if (isRecursively == true)
                {
                    //　fileIdの一致するTransformを検索するための辞書を作る。

                    List<LFTransform> newPrefabTransformList = newObj.FindItems<LFTransform>();
                    // Keys are the clones' ReferenceGuid values; the loop below looks up a source
                    // parent's ReferenceGuid here to find the cloned parent to attach to.
                    Dictionary<Guid, LFTransform> prefabTransformDic = new Dictionary<Guid, LFTransform>();
                    foreach (LFTransform ts in newPrefabTransformList)
                    {
                        prefabTransformDic.Add(ts.ReferenceGuid, ts);
                    }

                    //　プレファブインスタンス側の階層構造を順次コピーする

                    List<LFTransform> transformList = this.FindItems<LFTransform>();
                    // Only transforms whose object belongs to this prefab instance are scanned,
                    // and only their children from outside the instance are cloned, because the
                    // prefab clone already produced everything inside it.
                    foreach (LFTransform ts in transformList)
                    {
                        if (ts.GameObject.PrefabInstanceId.Equals(this.PrefabInstanceId) == true)
                        {
                            // プレファブインスタンスのオブジェクトならば生成は不要

                            // プレハブインスタンスではないオブジェクトを生成していく

                            foreach (var child in ts.Children)
                            {
                                // Children belonging to the same prefab instance were already
                                // produced by the prefab clone; unresolved (null) slots are skipped.
                                if (child == null || child.GameObject.PrefabInstanceId.Equals(PrefabInstanceId) == true)
                                {
                                    continue;
                                }

                                // The outside child is cloned with the same flags, so it brings
                                // its own subtree or its own prefab instance along.
                                var newChildObj = child.GameObject.OnInstantiate(notCloneAtAssetItem, mode, isRecursively, loadObject) as LFGameObject;

                                LFTransform parentTs = null;
                                // When the source parent has no cloned counterpart in the
                                // dictionary, the cloned child is left unattached.
                                if (prefabTransformDic.TryGetValue(child.Parent.ReferenceGuid, out parentTs))
                                {
                                    //　サブに追加する。（向きは変えない①）
                                    parentTs.AddChild(newChildObj.Transform, child.RootOrder);

                                    //　ワールド位置と向きを維持する。（向きは変えない②）
                                    newChildObj.Transform.LocalScale = child.LocalScale;
                                    newChildObj.Transform.LocalRotation = child.LocalRotation;
                                    newChildObj.Transform.LocalPosition = child.LocalPosition;

                                }
                            }
                        }
                    }
                }
            }

            return newObj;
        }

        /// <summary>
        /// Adds this object, then each non-null component, then each child object found through the
        /// LFTransform component. Because the set is shared and GetAllItem skips members already in
        /// it, FindItems on an object collects its whole subtree once.
        /// </summary>
        protected override void OnGetAllItem(HashSet<LFObject> allItems)
        {
            base.OnGetAllItem(allItems);

            for (int i = 0; i < Components.Count; i++)
            {
                if (this.Components[i] != null)
                {
                    this.Components[i].GetAllItem(allItems);
                }
            }
            LFTransform ts = this.GetComponent<LFTransform>();
            if (ts != null)
            {
                for (int i = 0; i < ts.GetChildCount(); i++)
                {
                    LFTransform child = ts.GetChild(i);
                    if (child != null)
                    {
                        child.GameObject.GetAllItem(allItems);
                    }
                }
            }
        }

        /// <summary>
        /// Matches the exact runtime type only, so a subclass of T is not found; returns the first
        /// match, or null.
        /// </summary>
        public T GetComponent<T>() where T : LFComponent
        {
            T result = null;
            for (int i = 0; i < this.Components.Count; i++)
            {
                if (this.Components[i] != null && this.Components[i].GetType() == typeof(T))
                {
                    result = (T)this.Components[i];
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same exact-type rule as the generic version; AddComponent(Type) relies on it so
        /// that it does not add a second component of the same type.
        /// </summary>
        public LFComponent GetComponent(Type type)
        {
            LFComponent result = null;
            for (int i = 0; i < this.Components.Count; i++)
            {
                if (this.Components[i] != null && this.Components[i].GetType() == type)
                {
                    result = this.Components[i];
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Places a resolved component into its slot. Null, or a component already present anywhere
        /// in the list, is ignored, so one instance never fills two slots. The index must fall
        /// inside the list that initComponents sized from the Guid array.
        /// </summary>
        public void DeserializeComponent(int index, LFComponent component)
        {
            if (component == null)
            {
                return;
            }

            if (m_Components.Contains(component))
            {
                return;
            }

            if (m_Components[index] != component)
            {
                m_Components[index] = component;
                ProcessComponent(component);
            }
        }

        public T AddComponent<T>() where T : LFComponent

        {
            return AddComponent(typeof(T)) as T;
        }

        /// <summary>
        /// Returns the existing component of exactly this type if there is one. Otherwise it builds
        /// one through the cached parameterless constructor, appends it, refreshes the Guid array
        /// and binds it to this object.
        /// </summary>
        public LFComponent AddComponent(Type type)
        {
            LFComponent comp = GetComponent(type);
            if (comp == null)
            {
                comp = GetConstructor(type).Invoke(null) as LFComponent;
                if (comp != null)
                {
                    this.m_Components.Add(comp);
                    RefleshComponentIds();
                    ProcessComponent(comp);
                }
            }
            return comp;
        }

        /// <summary>
        /// Ignores null and components not in the list. Otherwise it removes the component, calls
        /// Destroy on it (which by default ends in UnloadObject) and rebuilds the Guid array.
        /// </summary>
        public void RemoveComponent(LFComponent component)
        {
            if (component == null)
            {
                return;
            }

            if (!m_Components.Contains(component))
            {
                return;
            }

            m_Components.Remove(component);
            component.Destroy();
            RefleshComponentIds();
        }

        /// <summary>
        /// When the list length differs from the Guid array, the list is replaced by one null per
        /// Guid so resolution can fill the slots by index; when the lengths match, each existing
        /// component takes the Guid at its position. Example: 3 ids and 2 components give [null,
        /// null, null], while 2 ids and 2 components keep both and overwrite their Guids.
        /// </summary>
        void initComponents()
        {
            if (m_Components == null)
            {
                m_Components = new List<LFComponent>();
            }
            if (m_ComponentIds == null || m_Components.Count != m_ComponentIds.Length)
            {
                m_Components = new List<LFComponent>();
                if (m_ComponentIds != null)
                {
                    for (int i = 0; i < m_ComponentIds.Length; i++)
                    {
                        m_Components.Add(null);
                    }
                }
            }
            else
            {
                for (int i = 0; i < m_ComponentIds.Length; i++)
                {
                    if (m_Components[i] != null)
                    {
                        m_Components[i].Guid = m_ComponentIds[i];
                    }
                }
            }
        }

        void setLayer(LayerType layer)
        {
            this.m_Layer = layer;
        }

        /// <summary>
        /// Appends an existing instance, as OnCopy does, instead of constructing one; unlike
        /// AddComponent(Type), it does not check whether a component of the same type is already
        /// present.
        /// </summary>
        protected void AddComponent(LFComponent component)
        {
            if (component == null)
            {
                return;
            }
            if (this.m_Components.Contains(component))
            {
                return;
            }
            this.m_Components.Add(component);
            RefleshComponentIds();
            ProcessComponent(component);
        }

        /// <summary>
        /// Rebuilds the Guid array from the list, writing Guid.Empty for null slots, and re-binds
        /// every non-null component to this object.
        /// </summary>
        public void RefleshComponentIds()
        {
            m_ComponentIds = new Guid[m_Components.Count];
            for (int i = 0; i < m_Components.Count; i++)
            {
                m_ComponentIds[i] = m_Components[i] == null ? Guid.Empty : m_Components[i].Guid;
                if (m_Components[i] != null)
                {
                    m_Components[i].GameObject = this;
                }
            }
        }

        /// <summary>
        /// Only a component whose runtime type is exactly LFTransform becomes the cached Transform;
        /// subclasses of LFTransform are not cached.
        /// </summary>
        void ProcessComponent(LFComponent component)
        {
            if (component.GetType() == typeof(LFTransform))
            {
                Transform = (LFTransform)component;
            }
            component.GameObject = this;
        }

        /// <summary>
        /// Callback target for GuidSetter; args[0] is the boxed slot index captured in
        /// OnFindGuidDeserializer.
        /// </summary>
        void setComponent(LFObject component, object[] args)
        {
            DeserializeComponent((int)(args[0]), component as LFComponent);
        }

        public override string GetExtension()
        {
            return LIGHTNING_EXTENSION.OBJECT;
        }

        public virtual void SetActive(bool is_active) {
            m_ActiveSelf = is_active;
        }

        /// <summary>
        /// 指定したコンポーネントを親から探して返す。
        /// </summary>
        /// <typeparam name="T">LFComponent</typeparam>
        /// <returns>T</returns>
        public T FindComponentInParent<T>() where T : LFComponent {
            var result = default(T);
            // Starts from this object's own transform, so a component on this object is returned
            // before one on an ancestor; the result is null when no Transform is cached or no
            // object up the chain has T.
            for (var t = Transform; t != null; t = t.Parent) {
                result = t.GameObject.GetComponent<T>();
                if (result != null)
                    break;
            }
            return result;
        }

        /// <summary>
        /// 指定したコンポーネントを子から探して最初に見つけた一つを返す。
        /// </summary>
        /// <typeparam name="T">LFComponent</typeparam>
        /// <returns>T</returns>
        public T FindComponentInChildren<T>() where T : LFComponent {
            var result = default(T);
            result = GetComponent<T>();
            // Depth-first: checks this object, then each child's subtree in order, and stops at
            // the first hit.
            if (result == null) {
                foreach (var child in Transform.Children) {
                    result = child.GameObject.FindComponentInChildren<T>();
                    if (result != null)
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// 自分を含む子から指定したコンポーネントを探して返す。
        /// </summary>
        /// <typeparam name="T">LFComponent</typeparam>
        /// <returns>List[LFComponent]</returns>
        public List<T> FindComponentsInChildren<T>() where T : LFComponent {
            var result = new List<T>();
            var res = default(T);
            res = GetComponent<T>();
            if (res != null) {
                result.Add(res);
            }
            // Collects this object's match, then each child's matches depth-first, so results come
            // in pre-order; each object contributes at most one, since GetComponent returns only
            // the first match.
            foreach (var child in Transform.Children) {
                foreach (var r in child.GameObject.FindComponentsInChildren<T>()) {
                    result.Add(r);
                }
            }

            return result;
        }
    }
}

/*
 * Builds an asset from a stream of imported objects. Each object handed to ManageImportItem is
 * registered by its Guid, and every Guid reference it holds is either resolved at once against
 * that registry or queued until the object with that Guid arrives. When the asset being built is a
 * prefab, objects with an empty parent Guid become its root objects. Finish must be called after
 * all imports: it links transforms whose parents arrived later, orders their children, refreshes
 * the prefab hierarchy and finalizes game objects. Clear resets the asset, the registry and the
 * pending references so the instance can build again.
 */
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics.CodeAnalysis;

using System;

namespace LightningEngine
{
    public class LFConstructor
    {
        /// <summary>
        /// Asset under construction. When it is an LFPrefab, root registration and transform repair
        /// act on it, and it is excluded from every list of imported items.
        /// </summary>
        protected LFAsset m_ConstructItem;
        /// <summary>
        /// Registry of every accepted object, keyed by its Guid; a later object with the same Guid
        /// replaces the earlier one.
        /// </summary>
        protected Dictionary<System.Guid, LFObject> m_ImportedItemID = new Dictionary<System.Guid, LFObject>();
        /// <summary>
        /// Guid setters waiting for an object that has not been imported yet, keyed by that missing
        /// object's Guid; entries are run and removed once it arrives.
        /// </summary>
        private Dictionary<System.Guid, List<LFObject.GuidSetter>> m_FileAssignDic = new Dictionary<Guid, List<LFObject.GuidSetter>>();
        protected string m_ConstructItemPath;
        /// <summary>
        /// When true, ManageImportItem accepts objects without registering them or resolving their
        /// references.
        /// </summary>
        bool m_ReadFileOnly;

        public string ConstructItemPath { get { return m_ConstructItemPath; } set { m_ConstructItemPath = value; } }
        public LFConstructor()
        {
        }

        public void SetLFAsset(LFAsset item)
        {
            m_ConstructItem = item;
        }

        public LFAsset GetLFAsset()
        {
            return m_ConstructItem;
        }

        /// <summary>
        /// Drops the asset, the registry and the pending setters; the read-only flag and
        /// ConstructItemPath are kept.
        /// </summary>
        public void Clear()
        {
            SetLFAsset(null);
            m_ImportedItemID.Clear();
            m_FileAssignDic.Clear();
        }

        /// <summary>
        /// Call once every object has been imported, since transform linking and reference
        /// resolution need the full registry.
        /// </summary>
        public void Finish()
        {
            OnFinish();
        }

        /// <summary>
        /// For a prefab, gathers T instances found under each root game object and adds the prefab
        /// itself when its type matches. It then appends any other registered object of type T that
        /// is not already gathered, so objects outside the root hierarchy are still included once.
        /// Without a prefab only the registry is scanned. The constructed asset itself is skipped
        /// in both registry scans.
        /// </summary>
        public List<T> GetImportedItems<T>( bool subClass ) where T : LFObject
        {
            List<T> items = new List<T>();

            LFPrefab prefab = m_ConstructItem as LFPrefab;
            HashSet<LFObject> objects = new HashSet<LFObject>();
            if (prefab != null)
            {
                foreach (LFGameObject gameObject in prefab.RootObjects)
                {
                    List<T> lfObjects = gameObject.FindItems<T>(subClass);
                    // With a single root, its result list is used directly instead of being copied
                    // item by item.
                    if (prefab.RootObjects.Count == 1)
                    {
                        items = lfObjects;
                    }
                    else
                    {
                        foreach (T lfObject in lfObjects)
                        {
                            items.Add(lfObject);
                        }
                    }
                }

                if (prefab.GetType() == typeof(T) ||
                    prefab.GetType().IsSubclassOf(typeof(T)) && subClass)
                {
                    items.Add(prefab as T);
                }

                foreach (T item in items)
                {
                    objects.Add(item);
                }

                // The registry scan matches subclasses of T whatever subClass says; the HashSet
                // keeps objects already gathered from the hierarchy from being added twice.
                foreach (KeyValuePair< Guid, LFObject > item in m_ImportedItemID)
                {
                    if (item.Value != m_ConstructItem)
                    {
                        if (item.Value.GetType() == typeof(T) || item.Value.GetType().IsSubclassOf(typeof(T)))
                        {
                            if (!objects.Contains(item.Value))
                            {
                                items.Add(item.Value as T);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (KeyValuePair<Guid, LFObject> item in m_ImportedItemID)
                {
                    if (item.Value != m_ConstructItem)
                    {
                        if (item.Value.GetType() == typeof(T) || item.Value.GetType().IsSubclassOf(typeof(T)))
                        {
                            items.Add(item.Value as T);
                        }
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Lists registered objects other than the constructed asset; subclasses of LFComponent are
        /// left out unless with_component is true.
        /// </summary>
        public List<LFObject> GetImportedItems( bool with_component = false )
        {
            List<LFObject> items = new List<LFObject>();
            foreach (KeyValuePair<Guid, LFObject> item in m_ImportedItemID)
            {
                if (item.Value != m_ConstructItem)
                {
                    if (with_component || !item.Value.GetType().IsSubclassOf(typeof(LFComponent)))
                    {
                        items.Add(item.Value);
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Returns false only for null. In read-only mode it returns true without touching the
        /// registry; otherwise it defers to OnManageImportItem.
        /// </summary>
        public bool ManageImportItem(LFObject item)
        {
            if (item == null)
            {
                return false;
            }

            if( m_ReadFileOnly )
            {
                return true;
            }
            else
            {
                return OnManageImportItem(item);
            }
        }

        /// <summary>
        /// Removes the object's Guid from the registry only; pending setters that target it and
        /// references already assigned to it stay as they are.
        /// </summary>
        public void RemoveImportItem(LFObject item)
        {
            if( item == null)
            {
                return;
            }

            if (m_ImportedItemID.ContainsKey(item.Guid))
            {
                m_ImportedItemID.Remove(item.Guid);
            }
        }

        public void SetReadFileOnly(bool read)
        {
            m_ReadFileOnly = read;
        }

        public bool IsReadFileOnly()
        {
            return m_ReadFileOnly;
        }

        /// <summary>
        /// Order matters: transforms are linked first, so the external-reference hook and
        /// FinalizeObject see the completed hierarchy.
        /// </summary>
        protected virtual void OnFinish()
        {
            checkTransform();
            checkExternalReference();

            foreach (LFGameObject gameObject in GetImportedItems<LFGameObject>(true))
            {
                gameObject.FinalizeObject();
            }
        }

        void checkExternalReference()
        {
            onCheckExternalReference();
        }

        protected virtual void onCheckExternalReference()
        {
        }

        /// <summary>
        /// Repairs the transform hierarchy after import. A transform with no live parent but a
        /// non-empty ParentId is grouped under its registered parent transform. If that Guid is not
        /// registered and a prefab is being built, the transform is detached and its game object
        /// becomes a root.
        /// </summary>
        void checkTransform()
        {
            LFPrefab prefab = m_ConstructItem as LFPrefab;

            List<LFTransform> transforms = new List<LFTransform>();
            Dictionary<LFTransform, List<LFTransform>> parentItems = new Dictionary<LFTransform, List<LFTransform>>();

            foreach (KeyValuePair<Guid, LFObject> item in m_ImportedItemID)
            {
                LFTransform transform = item.Value as LFTransform;
                if (transform != null)
                {
                    transforms.Add(transform);

                    if (transform.GetParent() == null)
                    {
                        if (!System.Guid.Empty.Equals(transform.ParentId))
                        {
                            LFObject parent;
                            if (m_ImportedItemID.TryGetValue(transform.ParentId, out parent))
                            {
                                LFTransform parentItem = parent as LFTransform;
                                if (parentItem != null)
                                {
                                    List<LFTransform> parentItemChildren;
                                    if (!parentItems.TryGetValue(parentItem, out parentItemChildren))
                                    {
                                        parentItemChildren = new List<LFTransform>();
                                        parentItems.Add(parentItem, parentItemChildren);
                                    }
                                    parentItemChildren.Add(transform);
                                    continue;
                                }
                            }
                            else if (prefab != null)
                            {
                                transform.SetParent(null);
                                prefab.addRootObjectItem(transform.GameObject);
                            }
                        }
                    }
                }
            }

            // For each parent, existing children and the newly grouped ones are merged, sorted by
            // RootOrder and renumbered from zero. For example, orders 5, 2, 9 end up in the order
            // 2, 5, 9 and are renumbered 0, 1, 2. ChildGuids is then rewritten in that order.
            foreach (KeyValuePair<LFTransform, List<LFTransform>> pair in parentItems)
            {
                LFTransform parent = pair.Key;

                List<LFTransform> children = new List<LFTransform>();
                for (int i = 0; i < parent.GetChildCount(); i++)
                {
                    LFTransform childObject = parent.GetChild(i);
                    if (childObject != null)
                    {
                        children.Add(childObject);
                    }
                }
                for (int i = 0; i < pair.Value.Count; i++)
                {
                    children.Add(pair.Value[i]);
                }
                children.Sort((a, b) =>
                {
                    return a.RootOrder - b.RootOrder;
                });
                for (int i = 0; i < children.Count; i++)
                {
                    children[i].RootOrder = i;
                }
                Guid[] childGuids = new Guid[children.Count];
                for(int i = 0; i < children.Count; i++)
                {
                    childGuids[i] = children[i].Guid;
                }

                pair.Key.ChildGuids = childGuids;

                // Running assignFile on each child applies any references that can now be
                // resolved, including pending setters waiting on the child's Guid.
                for (int i = 0; i < children.Count; i++)
                {
                    assignFile(children[i]);
                }
            }

            // Any transform whose GetChild returns null at some index has its Children replaced
            // with only the non-null entries, and an error naming its game object is logged.
            List<LFTransform> newChildren = new List<LFTransform>();
            foreach (LFTransform transform in transforms)
            {
                bool invalid = false;
                newChildren.Clear();
                for (int i = 0; i < transform.GetChildCount(); i++)
                {
                    LFTransform childObject = transform.GetChild(i);
                    if (childObject != null)
                    {
                        newChildren.Add(childObject);
                    }
                    else
                    {
                        invalid = true;
                    }
                }

                if (invalid)
                {
                    LFConvertUtil.LogError(" transform modify " + transform.GameObject.Name);
                    transform.Children = newChildren;
                }
            }

            // The hierarchy is refreshed for every root before any local values are set.
            if(prefab != null)
            {
                for (int i = 0; i < prefab.RootObjects.Count; i++)
                {
                    prefab.RootObjects[i].Transform.RefleshHierarchy(true);
                }

                // Each local scale, rotation and position is assigned its own value, so whatever
                // the setters do runs again on the refreshed hierarchy.
                for (int i = 0; i < prefab.RootObjects.Count; i++)
                {
                    prefab.RootObjects[i].Transform.LocalScale = prefab.RootObjects[i].Transform.LocalScale;
                    prefab.RootObjects[i].Transform.LocalRotation = prefab.RootObjects[i].Transform.LocalRotation;
                    prefab.RootObjects[i].Transform.LocalPosition = prefab.RootObjects[i].Transform.LocalPosition;
                }
            }
        }

        /// <summary>
        /// Re-adding the same instance changes nothing and still returns true. A different object
        /// with an existing Guid first goes through OnReplaceItem, which by default destroys the
        /// old one, and then takes its registry slot. New or replacing objects then get their
        /// references resolved and, for prefabs, root registration.
        /// </summary>
        protected virtual bool OnManageImportItem(LFObject item)
        {
            if (item == null)
            {
                return false;
            }

            LFObject existing = null;
            m_ImportedItemID.TryGetValue(item.Guid, out existing);
            if (existing != item)
            {
                if (existing != null)
                {
                    OnReplaceItem(existing, item);
                    m_ImportedItemID[item.Guid] = item;
                }
                else
                {
                    m_ImportedItemID.Add(item.Guid, item);
                }
                assignElement(item);
            }
            return true;
        }

        /// <summary>
        /// Resolves the object's references first. Then, when building a prefab, it registers as a
        /// root the game object of an LFGameObject or LFTransform whose ParentId is empty.
        /// </summary>
        void assignElement(LFObject item)
        {
            LFPrefab prefab = m_ConstructItem as LFPrefab;
            LFGameObject gameObject = item as LFGameObject;
            LFTransform transform = item as LFTransform;
            assignFile(item);

            if ( prefab != null)
            {
                LFTransform rootTransform = null;
                if (gameObject != null && gameObject.Transform != null)
                { 
                    if (gameObject.Transform.ParentId.Equals(System.Guid.Empty))
                    {
                        rootTransform = gameObject.Transform;
                    }
                }
                else if (transform != null && transform.GameObject != null)
                {
                    if (transform.ParentId.Equals(System.Guid.Empty))
                    {
                        rootTransform = transform;
                    }
                }

                if (rootTransform != null)
                {
                    prefab.addRootObjectItem(rootTransform.GameObject);
                }
            }
        }

        /// <summary>
        /// Resolves references in both directions. Each Guid reference the object holds is applied
        /// at once when the target is registered; otherwise its setter is queued under the target
        /// Guid. Then every setter queued for this object's own Guid is run with this object, and
        /// the queue entry is removed. Example: if A refers to B and A is imported first, A's
        /// setter waits under B's Guid and runs when B is imported.
        /// </summary>
        void assignFile(LFObject lfObject)
        {
            List< LFObject.GuidDeserializer > deserializers = lfObject.FindGuidDeserializer();

            for( int i = 0;i<deserializers.Count;i++)
            { 
                LFObject dstItem;
                if (m_ImportedItemID.TryGetValue(deserializers[i].mGuid, out dstItem))
                {
                    deserializers[i].mSetter.mGuidSetter(dstItem, deserializers[i].mSetter.mArgs);
                }
                else
                {
                    List < LFObject.GuidSetter > setters;
                    if( ! m_FileAssignDic.TryGetValue(deserializers[i].mGuid, out setters))
                    {
                        setters = new List<LFObject.GuidSetter>();
                        m_FileAssignDic.Add(deserializers[i].mGuid, setters);
                    }
                    setters.Add(deserializers[i].mSetter);
                }
            }

            List<LFObject.GuidSetter> resolveAssignSetters;
            if( m_FileAssignDic.TryGetValue(lfObject.Guid, out resolveAssignSetters))
            {
                for( int i = 0; i < resolveAssignSetters.Count;i++)
                {
                    resolveAssignSetters[i].mGuidSetter(lfObject, resolveAssignSetters[i].mArgs);
                }
                m_FileAssignDic.Remove(lfObject.Guid);
            }
        }

        /// <summary>
        /// The default discards the object being replaced by destroying it.
        /// </summary>
        protected virtual void OnReplaceItem(LFObject src, LFObject dst)
        {
            src.Destroy();
        }

        /// <summary>
        /// The default attaches child_item under parent_item through the parent's AddChild, passing
        /// LFObject.DONT_CARE and two true flags.
        /// </summary>
        protected virtual void OnAddChild(LFTransform child_item, LFTransform parent_item)
        {
            parent_item.AddChild(child_item, LFObject.DONT_CARE, true, true);
        }
    }
}

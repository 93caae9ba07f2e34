/*
 * Node of a function tree. It serializes its own Guid, its parent's Guid, its child Guids, an
 * enabled flag, a seed and a delete-button flag, while live parent and children references exist
 * only at runtime. SetParent keeps both sides consistent: the child list and ChildGuids of the old
 * and new parent are updated, and ParentId follows. Instantiate clones a node through a cached
 * parameterless constructor and OnCopy, giving the clone a new Guid.
 */
using System;
using System.Collections.Generic;

using System.Reflection;

namespace LightningEngine
{
    [Serializable]
    [MessagePack.MessagePackObject(false)]
    public class LFTreeFunctionAsset
    {
        [MessagePack.Key("parent")]
        public System.Guid ParentId { get { return mParentId; } set { mParentId = value; } }

        [MessagePack.Key("treeGuid")]
        public System.Guid guid;

        [MessagePack.Key("children")]
        public System.Guid[] ChildGuids { get { return mChildGuids; } set { mChildGuids = value; } }

        [MessagePack.Key("treeEnabled")]
        public bool enabled = true;

        [MessagePack.Key("seed")]
        public int seed;

        [MessagePack.Key("showDeleteButton")]
        public bool showDeleteButton = true;

        /// <summary>
        /// Runtime links kept in step with ParentId and ChildGuids by SetParent; they are not
        /// serialized.
        /// </summary>
        [MessagePack.IgnoreMember]
        public LFTreeFunctionAsset parent;
        [MessagePack.IgnoreMember]
        public List<LFTreeFunctionAsset> children;

        System.Guid mParentId = System.Guid.Empty;
        System.Guid[] mChildGuids;

        public static int positionOffset = 30;
        public static int height = 37;
        public static int width = 200;

        public static int margin = -3;

        public static int deleteButtonSize = 18;

        /// <summary>
        /// Each new node starts with a random seed from 0 to 9999.
        /// </summary>
        public LFTreeFunctionAsset()
        {
            Random rand = new Random();
            seed = rand.Next(0, 10000);
        }

        /// <summary>
        /// Discards any existing children list, assigns a new Guid and attaches the node under
        /// parent. After this, Guid references to the node's previous identity no longer match.
        /// </summary>
        public virtual void Init(LFTreeFunctionAsset parent, bool preserveSettings = false)
        {
            children = new List<LFTreeFunctionAsset>();

            guid = System.Guid.NewGuid();
            SetParent(parent);
        }

        /// <summary>
        /// Rebuilds ChildGuids from children in list order.
        /// </summary>
        public void UpdateChildren()
        {
            ChildGuids = new System.Guid[children.Count];
            for (int i = 0; i < children.Count; i++)
            {
                ChildGuids[i] = children[i].guid;
            }
        }

        /// <summary>
        /// Detaching comes first, so a moved node leaves its old parent's lists before joining the
        /// new parent's; passing null leaves it as a root.
        /// </summary>
        public void SetParent(LFTreeFunctionAsset newParent)
        {
            if (parent != null)
            {
                parent.children.Remove(this);
                parent.UpdateChildren();
                ParentId = System.Guid.Empty;
            }

            if (newParent != null)
            {
                parent = newParent;
                ParentId = parent.guid;
                if (parent.children == null)
                {
                    parent.children = new List<LFTreeFunctionAsset>();
                }
                parent.children.Add(this);
                parent.UpdateChildren();
            }
            else
            {
                parent = null;
                ParentId = System.Guid.Empty;
            }
        }

        /// <summary>
        /// Shared by all types; holds the parameterless constructor for each type, storing null
        /// when none exists.
        /// </summary>
        static Dictionary<Type, ConstructorInfo> mConstructorInfoCache = new Dictionary<Type, ConstructorInfo>();
        
        public LFTreeFunctionAsset Instantiate()
        {
            LFTreeFunctionAsset asset = GetConstructor(GetType()).Invoke(null) as LFTreeFunctionAsset;
            OnCopy(asset);
            return asset;
        }

        /// <summary>
        /// Copies the settings but not the parent or children links; the copy gets a fresh Guid.
        /// </summary>
        protected virtual void OnCopy(LFTreeFunctionAsset dst)
        {
            dst.seed = seed;
            dst.guid = System.Guid.NewGuid();
            dst.enabled = enabled;
            dst.showDeleteButton = showDeleteButton;
        }

        protected static ConstructorInfo GetConstructor(Type type)
        {
            ConstructorInfo info;
            if (!mConstructorInfoCache.TryGetValue(type, out info))
            {
                info = type.GetConstructor(Type.EmptyTypes);
                mConstructorInfoCache.Add(type, info);
            }
            return info;
        }
    }
}

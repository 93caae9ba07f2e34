/*
 * Serializable component holding a flat list of tree function assets. Their parent and child links
 * are stored by Guid and rebuilt as object references at runtime. Functions are created by type
 * and attached under a parent, removed with the selection moved to the parent, and looked up by
 * Guid with a linear search. After deserialization, the runtime links are restored from each
 * function's ParentId. Copying from another tree or a template clones every function with fresh
 * Guids and rewires parents by list position.
 */
using System;
using System.Collections.Generic;

using System.IO;

namespace LightningEngine
{
    [Serializable]
    [MessagePack.MessagePackObject(false)]
    public class LFTree : LFComponent
    {
        /// <summary>
        /// Flat list of all functions, roots and children alike; copying relies on list order to
        /// map parents.
        /// </summary>
        [MessagePack.Key("treeFunctionsAssets")]
        public List<LFTreeFunctionAsset> mTreeFunctionsAssets = new List<LFTreeFunctionAsset>();

        [MessagePack.Key("selectedFunctionIndex")]
        public int mSelectedFunctionIndex;

        [MessagePack.Key("tabIndex")]
        public int mTabIndex;

        [MessagePack.Key("saveTreeFolder")]
        public string mSaveTreeFolder;

        /// <summary>
        /// Template source for FromTemplate; it is not serialized.
        /// </summary>
        [MessagePack.IgnoreMember]
        public LFTreeTemplate mLFTreeTemplate;

        public LFTree()
        {
            // The default folder is the Tree/Prefab subfolder of the asset root, built with the
            // platform's directory separator.
            mSaveTreeFolder = LightningPath.ASSET + Path.DirectorySeparatorChar + "Tree" + Path.DirectorySeparatorChar + "Prefab";
        }

        public LFTreeFunctionAsset AddTreeFunction<T>(LFTreeFunctionAsset parent) where T : LFTreeFunctionAsset
        {
            // Creates T through its parameterless constructor, initializes it under parent (which
            // gives it a new Guid) and appends it to the list.
            LFTreeFunctionAsset treeAsset = GetConstructor(typeof(T)).Invoke(null) as LFTreeFunctionAsset;
            AddTreeFunction(treeAsset, parent);
            return treeAsset;
        }

        void AddTreeFunction(LFTreeFunctionAsset function, LFTreeFunctionAsset parent)
        {
            function.Init(parent);
            mTreeFunctionsAssets.Add(function);
        }

        public void RemoveFunction(LFTreeFunctionAsset function)
        {
            mTreeFunctionsAssets.Remove(function);
            // The selection moves to the parent's position in the list, or 0 for a root. The
            // function is then detached, which also updates the parent's ChildGuids.
            mSelectedFunctionIndex = function.parent == null ? 0 : mTreeFunctionsAssets.IndexOf(function.parent);
            function.SetParent(null);
        }

        public LFTreeFunctionAsset GetFunctionAsset(Guid guid, out int index)
        {
            return getFunctionAsset(mTreeFunctionsAssets, guid, out index);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }

        protected override void OnDeserializePostProcess(bool overwrite)
        {
            base.OnDeserializePostProcess(overwrite);
            // parent and children are not serialized, so each function's link is rebuilt from its
            // ParentId; a function whose ParentId matches nothing keeps no parent.
            foreach (LFTreeFunctionAsset func in mTreeFunctionsAssets)
            {
                int index;
                LFTreeFunctionAsset parent = getFunctionAsset(mTreeFunctionsAssets, func.ParentId, out index);
                if(parent != null)
                {
                    func.parent = parent;
                    if (parent.children == null)
                    {
                        parent.children = new List<LFTreeFunctionAsset>();
                    }
                    parent.children.Add(func);
                }
            }
        }

        /// <summary>
        /// Returns the first function with the given Guid and its index, or null and -1 when none
        /// matches.
        /// </summary>
        LFTreeFunctionAsset getFunctionAsset(List<LFTreeFunctionAsset> treeFunctionsAssets, Guid guid, out int index)
        {
            LFTreeFunctionAsset targetAsset = null;
            index = -1;
            for (int i = 0; i < treeFunctionsAssets.Count; i++)
            {
                if (treeFunctionsAssets[i].guid.Equals(guid))
                {
                    targetAsset = treeFunctionsAssets[i];
                    index = i;
                    break;
                }
            }
            return targetAsset;
        }

        protected override void OnCopy(LFObject dst)
        {
            base.OnCopy(dst);
            ((LFTree)dst).CopyTreeFunctionsAssets(mTreeFunctionsAssets);
        }

        protected override void OnRefleshReffernceGuid()
        {
            base.OnRefleshReffernceGuid();
        }

        protected override void OnFindGuidDeserializer(List<GuidDeserializer> deserializers)
        {
            base.OnFindGuidDeserializer(deserializers);
        }

        /// <summary>
        /// Does nothing without a template; otherwise replaces this tree's functions with copies of
        /// the template's.
        /// </summary>
        public void FromTemplate()
        {
            if (mLFTreeTemplate == null)
            {
                return;
            }
            CopyTreeFunctionsAssets(mLFTreeTemplate.mTreeFunctionsAssets);
        }

        public void CopyTreeFunctionsAssets(List<LFTreeFunctionAsset> treeFunctionsAssets)
        {
            if(mTreeFunctionsAssets == null)
            {
                mTreeFunctionsAssets = new List<LFTreeFunctionAsset>();
            }
            mTreeFunctionsAssets.Clear();

            if (treeFunctionsAssets != null)
            {
                // All copies are made and initialised before any parent is linked, so every parent
                // index maps to an existing copy whatever the order, and no later Init drops a
                // child already linked to it.
                for (int i = 0; i < treeFunctionsAssets.Count; i++)
                {
                    LFTreeFunctionAsset asset = treeFunctionsAssets[i].Instantiate();
                    asset.Init(null, true);
                    mTreeFunctionsAssets.Add(asset);
                }

                for (int i = 0; i < treeFunctionsAssets.Count; i++)
                {
                    int index;
                    // The parent is found by Guid in the source list, and its index picks the
                    // matching copy. For example, a source [A, B under A] copies to [A2, B2], and
                    // B2 is attached to A2.
                    LFTreeFunctionAsset parent = getFunctionAsset(treeFunctionsAssets, treeFunctionsAssets[i].ParentId, out index);
                    LFTreeFunctionAsset newParent = index == -1 ? null : mTreeFunctionsAssets[index];
                    mTreeFunctionsAssets[i].SetParent(newParent);
                }
            }
        }

        public void RandomizeTree()
        {
            // Each function gets a seed from 0 to 9999, and one generator serves the whole pass.
            Random rand = new Random();
            foreach (LFTreeFunctionAsset func in mTreeFunctionsAssets)
            {
                func.seed = rand.Next(0, 10000);
            }
        }
    }
}

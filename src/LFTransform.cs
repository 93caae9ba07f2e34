/*
 * Maintains a node of a transform hierarchy: local position, rotation and scale are serialized,
 * while world position, rotation and lossy scale are cached and recomputed whenever either side
 * changes. Parent and children are stored as Guids, with RootOrder as a child's slot index, and
 * are rebuilt after loading. initChildren creates one null slot per child Guid, parent and child
 * lookups fill the slots through DeserializeChild, and the list is sorted by RootOrder once all
 * are found. Setters for local values push new world values down the tree through the recursive
 * update methods, and setters for world values derive local values from the parent's inverse
 * matrix. Reparenting keeps the world pose and recomputes the local values.
 */
using System;
using System.Collections.Generic;
using MessagePack;

namespace LightningEngine
{
    #region LFTransform Component *
    [MessagePackObject(false)]
    [Serializable]
    public class LFTransform : LFComponent, IAnimationNotificationReceiver
    {

        #region Public & Protected Field

        #endregion Public & Protected Field

        #region LF Field

        /// <summary>
        /// Serialized through ParentId; m_Parent holds the resolved object.
        /// </summary>
        Guid mParentId = Guid.Empty;
        /// <summary>
        /// One Guid per entry of m_Children, at the same index; RefleshHierarchy rebuilds it from
        /// the list.
        /// </summary>
        Guid[] m_ChildGuids;
        int m_RootOrder;

        private LFVector3 m_LocalPosition = LFVector3.zero;
        private LFQuaternion m_LocalRotation = LFQuaternion.identity;
        private LFVector3 m_LocalScale = LFVector3.one;

        /// <summary>
        /// World-space caches derived from the local values and the parents' matrices; they are
        /// never serialized.
        /// </summary>
        [NonSerialized]
        private LFVector3 m_Position = LFVector3.zero;
        [NonSerialized]
        private LFQuaternion m_Rotation = LFQuaternion.identity;
        [NonSerialized]
        private LFVector3 m_LossyScale = LFVector3.one;

        [NonSerialized]
        protected LFTransform m_Parent;
        [NonSerialized]
        protected List<LFTransform> m_Children = new List<LFTransform>();
        /// <summary>
        /// Holds the same transforms as m_Children for fast membership tests, with each transform
        /// mapping to itself.
        /// </summary>
        [NonSerialized]
        Dictionary<LFTransform, LFTransform> m_FastFindChildren = new Dictionary<LFTransform, LFTransform>();
        #endregion LF Field

        #region Constructor & Destructor

        public LFTransform()
        {
            
        }

        #endregion Constructor & Destructor

        #region Public & Protected Method
        protected override void OnDeserializePostProcess(bool overwrite)
        {
            base.OnDeserializePostProcess(overwrite);
             
            // The world caches are reset and then recomputed by reassigning the loaded local
            // values through their setters. initChildren must run first so m_Children exists for
            // the recursive updates, which skip unresolved null slots.
            m_Rotation = LFQuaternion.identity;
            m_LossyScale = LFVector3.one;

            initChildren();

            LocalPosition = m_LocalPosition;
            LocalRotation = m_LocalRotation;
            LocalScale = m_LocalScale;
        }

        protected override void OnCopy(LFObject dst)
        {
            base.OnCopy(dst);
            LFTransform cmp = (LFTransform)dst;

            // Only the TRS values and RootOrder are copied; the copy has no parent or children
            // until it is added to a hierarchy.
            cmp.m_Position = this.m_Position;
            cmp.m_Rotation = this.m_Rotation;
            cmp.m_LossyScale = this.m_LossyScale;

            cmp.m_LocalPosition = this.m_LocalPosition;
            cmp.m_LocalRotation = this.m_LocalRotation;
            cmp.m_LocalScale = this.m_LocalScale;

            cmp.m_RootOrder = m_RootOrder;
        }

        protected override void OnRefleshReffernceGuid()
        {
            base.OnRefleshReffernceGuid();
            // Rebuilds ChildGuids and ParentId from the live objects without renumbering
            // RootOrder.
            RefleshHierarchy(false);
        }

        protected override void OnFindGuidDeserializer(List<GuidDeserializer> deserializers)
        {
            base.OnFindGuidDeserializer(deserializers);
            if (!mParentId.Equals(Guid.Empty))
            {
                deserializers.Add(new GuidDeserializer(mParentId, new GuidSetter(deserializeParent)));
            }
            if (m_ChildGuids != null)
            {
                for (int i = 0; i < m_ChildGuids.Length; i++)
                {
                    // Each child Guid is registered with its index so deserializeChild can fill
                    // that exact slot.
                    deserializers.Add(new GuidDeserializer(m_ChildGuids[i], new GuidSetter(deserializeChild, new object[] { i })));
                }
            }
            
        }

        public override string GetExtension()
        {
            return null;
        }

        /// <summary>
        /// Adds a child.
        /// </summary>
        /// <param name="child">Child.</param>
        /// <param name="index">Index.</param>
        /// <param name="updateOrder">If set to <c>true</c> update order.</param>
        public void AddChild(LFTransform child, int index = DONT_CARE, bool updateOrder = true, bool reflesh = true)
        {
            if (child == null)
            {
                return;
            }
            // DONT_CARE or an index past the end appends the child. For example, with 3 children
            // an index of 5 becomes 3.
            if(m_Children.Count<index||index==DONT_CARE)
            {
                index= m_Children.Count;
            }
            
            // A transform that is already a child is ignored, even if a different index was
            // requested.
            if (!m_FastFindChildren.ContainsKey(child))
            {
                m_FastFindChildren.Add(child, child);

                if (child.GetParent() != null)
                {
                    // The child is detached from its old parent first, which also refreshes that
                    // parent's ChildGuids and RootOrders.
                    child.GetParent().RemoveChild(child, true);
                }

                m_Children.Insert(index, child);
                // SetParent keeps the child's world pose, so its local values are recomputed
                // against this transform.
                child.SetParent(this);
                if (reflesh)
                {
                    RefleshHierarchy(updateOrder);
                }
            }
        }

        /// <summary>
        /// Sets the parent.
        /// </summary>
        /// <param name="parent">A set keeps local position.</param>
        /// <remarks>
        /// keeps local value.
        /// </remarks>
        public virtual void SetParent(LFTransform parent)
        {
            // Assigning the same parent does nothing, so repeated calls do not recompute the local
            // values.
            if (parent == m_Parent)
            {
                return;
            }

            _SetParent(parent);
            SetUnityParent(parent);
            // World values are kept and local values are derived from them, scale first and then
            // position and rotation, each using the new parent's inverse matrix.
            lossyToLocalScale();
            updateLocalPosition();
            updateLocalRotation();

        }

        private void _SetParent(LFTransform parent)
        {
            this.m_Parent = parent;
            // Sets only the links, without touching the parent's child list or the local values.
            // DeserializeChild uses it so loaded local values stay as saved.
            this.ParentId = this.m_Parent == null ? Guid.Empty : this.m_Parent.Guid;
        }

        void SetUnityParent(LFTransform parent)
        {
        }

        /// <summary>
        /// Gets the parent.
        /// </summary>
        /// <returns></returns>
        public LFTransform GetParent()
        {
            return this.m_Parent;
        }

        /// <summary>
        /// Removes all.
        /// </summary>
        public virtual void RemoveAll()
        {
            // Only the two collections are emptied; the children keep their parent links, and
            // ChildGuids keeps its old contents.
            m_Children.Clear();
            m_FastFindChildren.Clear();
        }

        /// <summary>
        /// Removes the child.
        /// </summary>
        /// <param name="child">Child.</param>
        public virtual void RemoveChild(LFTransform child, bool reflesh = true)
        {
            if (child == null)
            {
                return;
            }
            // A transform that is not a child is ignored.
            if (m_FastFindChildren.ContainsKey(child))
            {
                m_Children.Remove(child);
                // The child keeps its world pose, and its local values are recomputed against a
                // null parent.
                child.SetParent(null);
                m_FastFindChildren.Remove(child);

                if (reflesh)
                {
                    RefleshHierarchy(true);
                }
            }
        }

        /// <summary>
        /// Unlike RemoveChild, this does not refresh ChildGuids or RootOrder. It also removes a
        /// slot whose child is still unresolved (null) after loading.
        /// </summary>
        public virtual void RemoveChildAt(int index)
        {
            if (m_Children.Count > index && index>=0)
            {
                var child = this.GetChild(index);
                if (child != null)
                {
                    child.SetParent(null);
                }
                m_Children.RemoveAt(index);
                if (child != null && m_FastFindChildren.ContainsKey(child))
                {
                    m_FastFindChildren.Remove(child);
                }
            }
        }

        public virtual void RemoveChildren()
        {
            // Each removal shrinks the list, so index 0 always reaches the next child. RemoveChild
            // ignores null, so an unresolved slot is removed by index and ChildGuids refreshed.
            while (m_Children.Count != 0)
            {
                if (this.GetChild(0) == null)
                {
                    RemoveChildAt(0);
                    RefleshHierarchy(true);
                    continue;
                }
                RemoveChild(this.GetChild(0), true);
            }
        }

        /// <summary>
        /// Gets the child.
        /// </summary>
        /// <returns>The child.</returns>
        /// <param name="index">Index.</param>
        public LFTransform GetChild(int index)
        {
            LFTransform child = null;
            // An index out of range returns null, and so does a slot whose child is still
            // unresolved.
            if (m_Children.Count > index&& index>=0)
            {
                child = m_Children[index];
            }
            return child;
        }

        /// <summary>
        /// Gets the child count.
        /// </summary>
        /// <returns>The child count.</returns>
        public int GetChildCount()
        {
            return m_Children.Count;
        }

        /// <summary>
        /// Refleshs the hierarchy.
        /// </summary>
        /// <param name="updateOrder">If set to <c>true</c> update order.</param>
        public void RefleshHierarchy(bool updateOrder = true)
        {
            // A new array is built on each call, and an unresolved null slot keeps the default
            // Guid without getting a RootOrder. With updateOrder true, each child's RootOrder
            // becomes its list index, for example 0, 1, 2.
            this.m_ChildGuids = new Guid[m_Children.Count];
            for (int i = 0; i < m_Children.Count; i++)
            {
                if (m_Children[i] != null)
                {
                    this.ChildGuids[i] = m_Children[i].Guid;
                    if (updateOrder)
                    {
                        m_Children[i].RootOrder = i;
                    }
                }
            }

            // ParentId is refreshed from the live parent as well.
            this.ParentId = this.Parent == null ? Guid.Empty:this.Parent.Guid;
        }

        void initChildren()
        {
            if(m_Children==null)
            {
                m_Children = new List<LFTransform>();
            }

            if (m_FastFindChildren == null)
            {
                m_FastFindChildren = new Dictionary<LFTransform, LFTransform>();
            }

            // Existing children are kept when their count already matches the ids; otherwise the
            // list is cleared and filled with one null placeholder per id. For example, 3 ids and
            // an empty list give [null, null, null] for the lookups to fill.
            if (this.m_ChildGuids == null || (this.m_Children.Count != this.m_ChildGuids.Length))
            {
                this.RemoveAll();

                if(this.m_ChildGuids!=null)
                {
                    for (int i = 0; i < this.m_ChildGuids.Length; i++)
                    {
                        this.m_Children.Add(null);
                    }
                }
               
            }
        }

        void deserializeParent(LFObject item, object[] args)
        {

            var parent = (LFTransform)item;

            // A child that resolves its parent registers itself only when the parent's saved ids
            // list this child at its RootOrder. For example, RootOrder 2 with parent.ChildGuids[2]
            // equal to this Guid puts the child into slot 2. The parent's own lookup of the same
            // child does no harm, since DeserializeChild skips a transform that is already
            // present.
            if (parent.ChildGuids != null &&
                parent.ChildGuids.Length > this.RootOrder &&
                parent.ChildGuids[this.RootOrder].Equals(this.Guid))
            {
                parent.DeserializeChild(this.RootOrder, this);

            }


        }

        void deserializeChild(LFObject item, object[] args)
        {
            int index = (int)args[0];
           this.DeserializeChild(index, item);
        }

        public void DeserializeChild(int index, LFObject item)
        {
            LFTransform trans = (LFTransform)item;
            if (!m_FastFindChildren.ContainsKey(trans))
            {
                m_FastFindChildren.Add(trans, trans);
                // Requires initChildren to have created the slot at this index.
                m_Children[index] = trans;
                trans._SetParent(this);
                // Once every id has a resolved child, the list is sorted by RootOrder so its order
                // matches the saved order.
                if (m_FastFindChildren.Count == m_ChildGuids.Length)
                {
                    m_Children.Sort(CompareOrder);
                }
            }
        }

        public LFMatrix4x4 LocalToWorldMatrix()
        {
            return TransformMatrix.LocalToWorldMatrix(this, true, true);
        }
        public LFMatrix4x4 WorldToLocalMatrix()
        {
            return TransformMatrix.WorldToLocalMatrix(this, true, true);
        }

        /// <summary>
        /// Example: rotating (1,0,0) by 90° about the up axis around the origin moves it to about
        /// (0,0,-1). The world rotation is pre-multiplied, so the object turns with its position.
        /// </summary>
        public void RotateAround(LFVector3 point, LFVector3 axis, float angle)
        {
            LFQuaternion rot = LFQuaternion.AngleAxis(angle, axis);
            LFVector3 position = Position;
            position -= point;
            position = (rot * position);
            position += point;
            // Setting Position moves the children using the old rotation; the Rotation assignment
            // that follows updates them again for the new one.
            Position = position;
            Rotation = rot * Rotation;
        }

        int CompareOrder(LFTransform a, LFTransform b)
        {
            if (a == null || b == null) { return 0; }
            // Nulls compare as equal; otherwise the order is ascending by RootOrder. For example,
            // orders 2 and 0 give a positive result, so 0 sorts first.
            return a.RootOrder - b.RootOrder;
        }

        void updatePositionRecursively(LFMatrix4x4 parentMatrix)
        {
            LFMatrix4x4 localMatrix = TransformMatrix.LocalToParent(this, true, true);
            // The parent's world matrix is multiplied by this node's local matrix and the product
            // is passed down. Each level thus adds one multiplication instead of rebuilding the
            // chain from the root.
            parentMatrix = LFMatrix4x4.Multiple(ref parentMatrix, ref localMatrix);

            updatePosition(parentMatrix);
            foreach (var child in m_Children)
            {
                if (child != null)
                {
                    child.updatePositionRecursively(parentMatrix);
                }
            }
        }

        void updateLossyScaleRecursively()
        {
            updateLossyScale();
            foreach (var child in m_Children)
            {
                if (child != null)
                {
                    child.updateLossyScaleRecursively();
                }
            }
        }

        void updateRotationRecursively(LFMatrix4x4 parentMatrix)
        {
            // Uses the variant with the last flag false, the same one the rotation setters and
            // updateRotation use, and passes the product down as updatePositionRecursively does.
            LFMatrix4x4 localMatrix = TransformMatrix.LocalToParent(this, true, false);
            parentMatrix = LFMatrix4x4.Multiple(ref parentMatrix, ref localMatrix);

            updateRotation(parentMatrix);
            foreach (var child in m_Children)
            {
                if (child != null)
                {
                    child.updateRotationRecursively(parentMatrix);
                }
            }
        }

        #endregion Public & Protected Method

        #region mLocal TRS

        /// <summary>
        /// Gets or sets the local position.
        /// </summary>
        /// <value>The local position.</value>
        [Key("localPosition")]
        public LFVector3 LocalPosition
        {
            get { return m_LocalPosition; }
            set
            {
                m_LocalPosition = value;

                // Moving this node changes the world position of the node and of every descendant,
                // but no rotations or scales.
                updatePositionRecursively(TransformMatrix.LocalToWorldMatrix(this.GetParent(), true, true));
            }
        }

        /// <summary>
        /// Gets or sets the local rotation.
        /// </summary>
        /// <value>The local rotation.</value>
        [Key("localRotation")]
        public LFQuaternion LocalRotation
        {
            get { return this.m_LocalRotation; }
            set
            {
                m_LocalRotation = value;
                // Descendants get new world rotations first. The children's world positions are
                // then recomputed from this node's full matrix, because they swing around it,
                // while this node's own position stays the same.
                updateRotationRecursively(TransformMatrix.LocalToWorldMatrix(this.GetParent(), true, false));
                var thisMatrix = TransformMatrix.LocalToWorldMatrix(this, true, true);
                foreach (var child in m_Children)
                {
                    if (child != null)
                    {
                        child.updatePositionRecursively(thisMatrix);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the local scale.
        /// </summary>
        /// <value>The local scale.</value>
        [Key("localScale")]
        public LFVector3 LocalScale
        {
            get { return this.m_LocalScale; }
            set
            {
                this.m_LocalScale = value;
                // Scale changes this node's lossy scale and the children's world positions, since
                // their offsets are scaled. Finally every descendant's lossy scale is updated.
                this.setLocalScale();
                
                var thisMatrix = TransformMatrix.LocalToWorldMatrix(this, true, true);
                foreach (var child in m_Children)
                {
                    if (child != null)
                    {
                        child.updatePositionRecursively(thisMatrix);
                    }
                }

                //recursive lossyScale
                updateLossyScaleRecursively();
            }
        }

        #endregion mLocal TRS

        #region m World TRS

        /// <summary>
        /// Gets the lossy scale.
        /// </summary>
        /// <value>The lossy scale.</value>
        [IgnoreMember]
        public LFVector3 LossyScale
        {
            get
            {
                return this.m_LossyScale;
            }
        }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        /// <value>The position.</value>
        [IgnoreMember]
        public LFVector3 Position
        {
            get { return m_Position; }
            set
            {
                this.m_Position = value;
                // The world value is stored first and the local position is derived from it
                // through the parent's inverse matrix, so both agree before the children are
                // updated.
                this.updateLocalPosition();

                var thisMatrix = this.LocalToWorldMatrix();
                foreach (var child in m_Children)
                {
                    if (child != null)
                    {
                        child.updatePositionRecursively(thisMatrix);
                    }
                }
            }
        }


        /// <summary>
        /// Gets or sets the rotation.
        /// </summary>
        /// <value>The rotation.</value>
        [IgnoreMember]
        public LFQuaternion Rotation
        {
            get { return this.m_Rotation; }
            set
            {
                this.m_Rotation = value;
                // The local rotation is derived from the new world rotation; the children then get
                // new world rotations and positions.
                this.updateLocalRotation();

                var thisRotMatrix = TransformMatrix.LocalToWorldMatrix(this, true, false);
                var thisPosMatrix = TransformMatrix.LocalToWorldMatrix(this, true, true);
                foreach (var child in m_Children)
                {
                    if (child != null)
                    {
                        child.updateRotationRecursively(thisRotMatrix);
                        child.updatePositionRecursively(thisPosMatrix);
                    }
                }

            }
        }

        /// <summary>
        /// Gets the children.
        /// </summary>
        /// <value>The children.</value>
        [IgnoreMember]
        public List<LFTransform> Children
        {
            set
            {
                // Replaces the children without changing their parent links or RootOrder. Entries
                // must be non-null and distinct, because Dictionary.Add rejects null and repeated
                // keys.
                RemoveAll();
                for (int i = 0; i < value.Count; i++)
                {
                    m_Children.Add(value[i]);
                }

                Guid[] guids = new Guid[m_Children.Count];
                for (int i = 0; i < m_Children.Count; i++)
                {
                    var lfTransform = m_Children[i];
                    this.m_FastFindChildren.Add(lfTransform, lfTransform);
                    guids[i] = lfTransform.Guid;
                }
                // ChildGuids' setter runs initChildren, which finds the counts equal and keeps the
                // list just built.
                this.ChildGuids = guids;

            }
            get
            {
                return this.m_Children;
            }
        }

        /// <summary>
        /// Gets the parent.
        /// </summary>
        /// <value>The parent.</value>
        [IgnoreMember]
        public LFTransform Parent
        {
            get { return this.m_Parent; }
            set
            {
                // Only the field is set; unlike SetParent, this leaves ParentId, the parent's
                // child list and the local values unchanged.
                this.m_Parent = value;
            }
        }
        /// <summary>
        /// Gets the right.
        /// </summary>
        /// <value>The right.</value>
        [IgnoreMember]
        public LFVector3 Right
        {
            // The direction axes use the cached world rotation, so they include the parents'
            // rotations.
            get { return this.Rotation * LFVector3.right; }
        }

        /// <summary>
        /// Gets the up.
        /// </summary>
        /// <value>The up.</value>
        [IgnoreMember]
        public LFVector3 Up
        {
            get { return this.Rotation * LFVector3.up; }
        }

        /// <summary>
        /// Gets the forward.
        /// </summary>
        /// <value>The forward.</value>
        [IgnoreMember]
        public LFVector3 Forward
        {
            get { return this.Rotation * LFVector3.forward; }
        }

        [Key("parent")]
        public Guid ParentId
        {
            get { return mParentId; }
            set { mParentId = value; }
        }
        [Key("children")]
        public Guid[] ChildGuids
        {
            get { return m_ChildGuids; }
            set
            {
                m_ChildGuids = value;
                // Setting the ids runs initChildren, which resets the child list to null slots
                // when the length differs.
                initChildren();
            }
        }

        [Key("rootOrder")]
        public int RootOrder
        {
            get { return m_RootOrder; }
            // This is the transform's index in its parent's saved child list, used both to place
            // it on load and to sort siblings.
            set { m_RootOrder = value; }
        }
        #endregion m World TRS

        #region Private Method

        void updateLocalPosition()
        {
            var parentMat = TransformMatrix.WorldToLocalMatrix(this.GetParent(), true, true);
            // Maps the world position into the parent's local space.
            this.m_LocalPosition = parentMat.MultiplyPoint(this.m_Position);
        }

        void updatePosition()
        {
            updatePosition(LocalToWorldMatrix());
        }

        void updatePosition(LFMatrix4x4 matrix)
        {
            // Transforming the origin by a local-to-world matrix yields the matrix's translation,
            // which is this node's world position.
            this.m_Position = matrix.MultiplyPoint(LFVector3.zero);
        }

        void updateRotation()
        {
            updateRotation(TransformMatrix.LocalToWorldMatrix(this, true, false));
        }

        void updateRotation(LFMatrix4x4 thisMatrix)
        {

            this.m_Rotation = thisMatrix.GetRotation();

        }

        void updateLocalRotation()
        {
            var parentMat = TransformMatrix.WorldToLocalMatrix(this.GetParent(), true, false);
            // The inverse parent rotation times the world rotation gives the local rotation.
            this.m_LocalRotation = parentMat.GetRotation() * this.m_Rotation;
        }

        void setLocalScale()
        {
            this.updateLossyScale();
        }

        void updateLossyScale()
        {
            var parentMat = TransformMatrix.LocalToWorldMatrix(this.GetParent(), false, true);
            // Only the diagonal of the parent's world matrix is used. For example, a diagonal of
            // (2,2,2) and a local scale of (1,0.5,1) give a lossy scale of (2,1,2).
            this.m_LossyScale = new LFVector3(parentMat.m00 * this.m_LocalScale.x,
                parentMat.m11 * this.m_LocalScale.y,
                parentMat.m22 * this.m_LocalScale.z);
        }

        void lossyToLocalScale()
        {
            var parentMat = TransformMatrix.WorldToLocalMatrix(this.GetParent(), false, true);
            // This is the reverse of updateLossyScale; for example, an inverse-parent diagonal
            // entry of 0.5 and a lossy scale of 2 give a local scale of 1.
            this.m_LocalScale = new LFVector3(parentMat.m00 * this.m_LossyScale.x,
                parentMat.m11 * this.m_LossyScale.y,
                parentMat.m22 * this.m_LossyScale.z);
        }

        #endregion Private Method

    }
    #endregion LFTransform Component *
}

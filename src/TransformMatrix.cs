namespace LightningEngine
{
    /// <summary>
    /// Builds the matrices of an LFTransform and its parent chain. The flags say whether rotation
    /// and scale enter the matrix; position always does. A null transform gives identity.
    /// </summary>
    public static class TransformMatrix
    {
        /// <summary>
        /// Translation · rotation · scale of the transform's local values.
        /// </summary>
        public static LFMatrix4x4 LocalToParent(LFTransform t, bool rotation, bool scale)
        {
            if (t == null)
            {
                return rotationMatrix(LFQuaternion.identity);
            }
            LFMatrix4x4 m = rotationMatrix(rotation ? t.LocalRotation : LFQuaternion.identity);
            LFVector3 s = scale ? t.LocalScale : LFVector3.one;
            LFVector3 p = t.LocalPosition;
            m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
            m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
            m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
            m.m03 = p.x; m.m13 = p.y; m.m23 = p.z;
            return m;
        }

        /// <summary>
        /// The product of LocalToParent from the root down to the transform.
        /// </summary>
        public static LFMatrix4x4 LocalToWorldMatrix(LFTransform t, bool rotation, bool scale)
        {
            if (t == null)
            {
                return rotationMatrix(LFQuaternion.identity);
            }
            LFMatrix4x4 parent = LocalToWorldMatrix(t.GetParent(), rotation, scale);
            LFMatrix4x4 local = LocalToParent(t, rotation, scale);
            return LFMatrix4x4.Multiple(ref parent, ref local);
        }

        /// <summary>
        /// The inverse of LocalToWorldMatrix with the same flags.
        /// </summary>
        public static LFMatrix4x4 WorldToLocalMatrix(LFTransform t, bool rotation, bool scale)
        {
            if (t == null)
            {
                return rotationMatrix(LFQuaternion.identity);
            }
            LFMatrix4x4 parent = WorldToLocalMatrix(t.GetParent(), rotation, scale);
            LFMatrix4x4 local = parentToLocal(t, rotation, scale);
            return LFMatrix4x4.Multiple(ref local, ref parent);
        }

        /// <summary>
        /// Inverse of LocalToParent: scale⁻¹ · rotationᵀ · translation⁻¹.
        /// </summary>
        static LFMatrix4x4 parentToLocal(LFTransform t, bool rotation, bool scale)
        {
            LFQuaternion q = rotation ? t.LocalRotation : LFQuaternion.identity;
            LFMatrix4x4 m = rotationMatrix(new LFQuaternion(-q.x, -q.y, -q.z, q.w));
            LFVector3 s = scale ? t.LocalScale : LFVector3.one;
            LFVector3 p = t.LocalPosition;
            m.m00 /= s.x; m.m01 /= s.x; m.m02 /= s.x;
            m.m10 /= s.y; m.m11 /= s.y; m.m12 /= s.y;
            m.m20 /= s.z; m.m21 /= s.z; m.m22 /= s.z;
            m.m03 = -(m.m00 * p.x + m.m01 * p.y + m.m02 * p.z);
            m.m13 = -(m.m10 * p.x + m.m11 * p.y + m.m12 * p.z);
            m.m23 = -(m.m20 * p.x + m.m21 * p.y + m.m22 * p.z);
            return m;
        }

        static LFMatrix4x4 rotationMatrix(LFQuaternion q)
        {
            LFMatrix4x4 m = new LFMatrix4x4();
            m.m00 = 1.0f - 2.0f * (q.y * q.y + q.z * q.z);
            m.m01 = 2.0f * (q.x * q.y - q.z * q.w);
            m.m02 = 2.0f * (q.x * q.z + q.y * q.w);
            m.m10 = 2.0f * (q.x * q.y + q.z * q.w);
            m.m11 = 1.0f - 2.0f * (q.x * q.x + q.z * q.z);
            m.m12 = 2.0f * (q.y * q.z - q.x * q.w);
            m.m20 = 2.0f * (q.x * q.z - q.y * q.w);
            m.m21 = 2.0f * (q.y * q.z + q.x * q.w);
            m.m22 = 1.0f - 2.0f * (q.x * q.x + q.y * q.y);
            m.m33 = 1.0f;
            return m;
        }
    }
}

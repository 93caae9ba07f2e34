using System;

namespace LightningEngine
{
    /// <summary>
    /// Type ids that stay the same in every process, unlike string.GetHashCode.
    /// </summary>
    public static class FileIDUtil
    {
        /// <summary>
        /// 32-bit FNV-1a hash of the type's full name.
        /// </summary>
        public static int Compute(Type type)
        {
            uint hash = 2166136261;
            foreach (char c in type.FullName)
            {
                hash = (hash ^ c) * 16777619;
            }
            return unchecked((int)hash);
        }
    }
}

/*
 * Keeps an ordered, duplicate-free list of game object Guids, plus a flag stored under
 * legacyAnimationConverted.
 */
using MessagePack;
using System;
using System.Collections.Generic;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject(false)]
    public class LFPlayableSettings
    {
        [Key("playableIds")]
        public List<Guid> mPlayableIds = new List<Guid>();
        [Key("legacyAnimationConverted")]
        public bool mLegacyAnimationConverted;

        public void Add(LFGameObject lfGo)
        {
            // Appends by inserting at the current count.
            Insert(mPlayableIds.Count, lfGo);
        }

        public void Insert(int index, LFGameObject lfGo)
        {
            // Null objects and Guids already listed are ignored. The index must lie between 0 and
            // the list's count, or List.Insert throws ArgumentOutOfRangeException.
            if (lfGo == null) return;

            if(!mPlayableIds.Contains(lfGo.Guid))
            {
                mPlayableIds.Insert(index, lfGo.Guid);
            }
        }

        public void Remove(LFGameObject lfGo)
        {
            Remove(lfGo.Guid);
        }

        public void Remove(Guid guid)
        {
            mPlayableIds.Remove(guid);
        }

        public void Clear()
        {
            mPlayableIds.Clear();
        }
    }
}

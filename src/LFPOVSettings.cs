/*
 * Keeps an ordered list of POV Guids and a map from each POV Guid to a thumbnail Guid made with
 * Guid.NewGuid. After MessagePack deserialization, every listed POV that lacks a map entry gets
 * one.
 */
using MessagePack;
using System;
using System.Collections.Generic;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject(false)]
    public class LFPOVSettings : IMessagePackSerializationCallbackReceiver
    {
        [Key("povIds")]
        public List<Guid> mPOVIds = new List<Guid>();
        [Key("thumbIds")]
        public Dictionary<Guid, Guid> mThumbIds = new Dictionary<Guid, Guid>();

        public void OnBeforeSerialize()
        {

        }

        public void OnAfterDeserialize()
        {
            if (mThumbIds == null) mThumbIds = new Dictionary<Guid, Guid>();
            for (int i = 0; i < mPOVIds.Count; i++)
            {
                addThumbGuid(mPOVIds[i]);
            }
        }

        public void Add(LFPOV pov)
        {
            if (pov == null) return;
            if (!mPOVIds.Contains(pov.Guid)) mPOVIds.Add(pov.Guid);
            addThumbGuid(pov.Guid);
        }

        /// <summary>
        /// Existing entries are kept, so a POV's thumb Guid is created once and then reused.
        /// </summary>
        private void addThumbGuid(Guid povGuid)
        {
            if (!mThumbIds.ContainsKey(povGuid)) mThumbIds.Add(povGuid, Guid.NewGuid());
        }

        public Guid FindThumbGuid(LFPOV pov)
        {
            Guid thumbGuid = Guid.Empty;
            // Returns Guid.Empty when the POV has no entry, because TryGetValue leaves the default
            // value in its out parameter.
            mThumbIds.TryGetValue(pov.Guid, out thumbGuid);
            return thumbGuid;
        }

        public void Remove(LFPOV pov)
        {
            Remove(pov.Guid);
        }

        public void Remove(Guid guid)
        {
            // Only the id list changes and the map entry stays, so adding the same POV again
            // returns its earlier thumb Guid.
            mPOVIds.Remove(guid);
        }

        public void Clear()
        {
            mPOVIds.Clear();
        }
    }

}

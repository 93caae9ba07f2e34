/*
 * Setting asset holding longitude, latitude, time zone and true north angle as doubles. It is
 * saved with the SETTING extension in a folder named Setting and reports that it is not metadata.
 */
using MessagePack;
using System;

namespace LightningEngine
{
    [Serializable]
    [MessagePackObject(false)]
    public class LFSceneSetting : LFAsset
    {
        [Key("longitude")]
        public double m_Longitude;
        [Key("latitude")]
        public double m_Latitude;
        [Key("timeZone")]
        public double m_TimeZone;
        [Key("trueNorthAngle")]
        public double m_TrueNorthAngle;

        public override string GetExtension()
        {
            return LFObject.LIGHTNING_EXTENSION.SETTING;
        }

        protected override string GetInherentFolderName()
        {
            return "Setting";
        }

        public override bool IsMetaData()
        {
            return false;
        }
    }
}

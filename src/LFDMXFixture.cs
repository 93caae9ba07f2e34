using System;
using MessagePack;

namespace LightningEngine.DMX
{
    /// <summary>
    /// DMX fixture patch asset; a known type of LFObject with no data of its own here.
    /// </summary>
    [Serializable]
    [MessagePackObject(false)]
    public class LFDMXFixturePatch : LFObject
    {
    }

    /// <summary>
    /// DMX fixture type asset; a known type of LFObject with no data of its own here.
    /// </summary>
    [Serializable]
    [MessagePackObject(false)]
    public class LFDMXFixtureType : LFObject
    {
    }

    /// <summary>
    /// DMX fixture function; a known type of LFObject with no data of its own here.
    /// </summary>
    [Serializable]
    [MessagePackObject(false)]
    public class LFDMXFixtureFunction : LFObject
    {
    }
}

/*
 * Declares a MessagePack-serializable component that receives animation notifications; its
 * constructor does nothing.
 */
using System;
using System.Timers;

namespace LightningEngine
{
    [Serializable]
    [MessagePack.MessagePackObject(false)]
    public class LFDMXLightController : LFComponent, IAnimationNotificationReceiver
    {
        public LFDMXLightController()
        {
        }
    }
}

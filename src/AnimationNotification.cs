/*
 * Carries one animation event as settable properties: the sender, the
 * IAnimationNotificationReceiver in Reciver, the EventType, a Value with its System.Type, a Time,
 * and Restore and Record flags; nothing in the class acts on them.
 */
namespace LightningEngine
{
    public class AnimationNotification
    {
        public object Sender
        {
            get;
            set;
        }

        public IAnimationNotificationReceiver Reciver
        {
            get;
            set;
        }

        public EventType Event
        {
            get;
            set;
        }

        public System.Type Type
        {
            get;
            set;
        }

        public object Value
        {
            get;
            set;
        }

        public bool Restore
        {
            get;
            set;
        }

        public float Time
        {
            get;
            set;
        }

        public bool Record
        {
            get;
            set;
        }

        /// <summary>
        /// NONE is the first member, so a new notification's Event starts as NONE.
        /// </summary>
        public enum EventType
        {
            NONE,
            SELECT,
            BEGIN,
            UPDATE,
            END,
            DESELECT,
            UNDO,
        }
    }
}

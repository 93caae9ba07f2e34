namespace LightningEngine
{
    /// <summary>
    /// Marks the objects that an AnimationNotification can be addressed to.
    /// </summary>
    public interface IAnimationNotificationReceiver
    {
    }
}

using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Ipc.Notifications
{
    /// <summary>
    /// Base of the notifications the client pushes on the notifications pipe.
    /// </summary>
    public class Notification<TDetails> : Message
    {
        public TDetails Details { get; set; }
    }
}

using Unity.Licensing.Client.Communication;
using Unity.Licensing.Ipc.Notifications;

namespace Unity.Licensing.Client.Services.Notification
{
    /// <summary>
    /// Pushes notifications to the clients connected to the notifications pipe.
    /// </summary>
    public interface INotificationHub
    {
        /// <summary>
        /// Sends the notification to every connected client.
        /// </summary>
        void SendNotification<TDetails>(Notification<TDetails> notification);

        /// <summary>
        /// Adds a client connected to the notifications pipe.
        /// </summary>
        void ConnectClient(object sender, IPipeHandler pipeHandler);

        /// <summary>
        /// Removes a client disconnected from the notifications pipe.
        /// </summary>
        void DisconnectClient(object sender, IPipeHandler pipeHandler);
    }
}

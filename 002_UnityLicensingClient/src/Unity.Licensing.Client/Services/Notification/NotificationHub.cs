/*
 * Broadcasts serialized notifications to every connected IPC pipe client. ConnectClient and
 * DisconnectClient take an (object, IPipeHandler) pair, the shape of an event handler, and add or
 * remove handlers in a concurrent set. SendNotification serializes once, sends to a snapshot of
 * that set in parallel and blocks until every send ends. A client whose send throws is logged and
 * dropped from the set.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Notifications;

namespace Unity.Licensing.Client.Services.Notification
{
    /// <inheritdoc cref="INotificationHub"/>
    public class NotificationHub : INotificationHub
    {
        private readonly ILogger<NotificationHub> m_Logger;
        private readonly ISerializer m_Serializer;
        /// <summary>
        /// Used as a concurrent set: only the keys matter, the byte is always 0, and adding a
        /// handler that is already connected changes nothing.
        /// </summary>
        private readonly ConcurrentDictionary<IPipeHandler, byte> m_Clients = new();

        public NotificationHub(ILogger<NotificationHub> logger, ISerializer serializer)
        {
            m_Logger = logger;
            m_Serializer = serializer;
        }

        /// <inheritdoc cref="INotificationHub.SendNotification{TDetails}"/>
        public void SendNotification<TDetails>(Notification<TDetails> notification)
        {
            var messageBytes = m_Serializer.Serialize(notification);
            // A snapshot of the clients: a client that connects after this line misses this
            // notification, and removals during the sends don't disturb the loop.
            var clients = m_Clients.Keys.ToList();
            m_Logger.LogInformation("Sending {MessageType} to {ClientCount} client(s)", notification.MessageType, clients.Count);

            // Each send catches its own exceptions, so WhenAll cannot fault from a send, and the
            // caller waits synchronously for all of them.
            Task.WhenAll(clients.Select(client => SendToClientAsync(client, messageBytes))).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="INotificationHub.ConnectClient"/>
        public void ConnectClient(object sender, IPipeHandler pipeHandler)
        {
            m_Clients.TryAdd(pipeHandler, 0);
        }

        /// <inheritdoc cref="INotificationHub.DisconnectClient"/>
        public void DisconnectClient(object sender, IPipeHandler pipeHandler)
        {
            m_Clients.TryRemove(pipeHandler, out _);
        }

        private async Task SendToClientAsync(IPipeHandler client, byte[] messageBytes)
        {
            try
            {
                await client.SendMessageAsync(messageBytes);
            }
            catch (Exception e)
            {
                m_Logger.LogWarning(e, "Unable to send a notification to client {SessionId}; it will not be notified anymore", client.PipeContext?.SessionId);
                m_Clients.TryRemove(client, out _);
            }
        }
    }
}

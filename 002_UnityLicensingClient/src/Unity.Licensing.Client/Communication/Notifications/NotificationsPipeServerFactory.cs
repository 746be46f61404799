/*
 * Creates NotificationsPipeServer instances. Each gets its own logger, the scoped factory that
 * builds a NotificationsPipeHandler per connection, and a connection limit that defaults to 20.
 * Each new server's connect and disconnect events are wired to the notification hub before it is
 * returned, so the hub is told of every client that connects or leaves.
 */
using Unity.Licensing.Client.Services.Notification;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Client.Communication.Notifications
{
    internal class NotificationsPipeServerFactory : IMultiClientPipeServerFactory<NotificationsPipeServer>
    {
        public NotificationsPipeServerFactory(
            ScopedPipeHandlerFactory<NotificationsPipeHandler> pipeHandlerFactory,
            INotificationHub notificationHub,
            ILoggerFactory loggerFactory)
        {
            m_PipeHandlerFactory = pipeHandlerFactory;
            m_NotificationHub = notificationHub;
            m_LoggerFactory = loggerFactory;
        }

        public NotificationsPipeServer Create(string pipeName, int maxConnections = 20)
        {
            var server = new NotificationsPipeServer(m_LoggerFactory.CreateLogger<NotificationsPipeServer>(), pipeName, m_PipeHandlerFactory, maxConnections);
            server.PipeConnected += m_NotificationHub.ConnectClient;
            server.PipeDisconnected += m_NotificationHub.DisconnectClient;

            return server;
        }

        ScopedPipeHandlerFactory<NotificationsPipeHandler> m_PipeHandlerFactory;
        INotificationHub m_NotificationHub;
        ILoggerFactory m_LoggerFactory;
    }
}

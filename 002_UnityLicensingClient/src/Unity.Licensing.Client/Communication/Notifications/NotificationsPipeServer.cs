/*
 * Configures the shared multi-client pipe server base for the notifications channel. The pipe is
 * bidirectional, and its default name is the API server's default name with "-notifications"
 * appended. The default limit is 20 connections.
 */
using System.IO.Pipes;

using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Client.Communication.Notifications
{
    public class NotificationsPipeServer : MultiClientPipeServerBase
    {
        public NotificationsPipeServer(ILogger<NotificationsPipeServer> logger, string pipeName, IPipeHandlerFactory pipeHandlerFactory, int maxConnections = 20) 
            : base(logger, pipeName, pipeHandlerFactory, maxConnections) { }

        protected override string GetDefaultPipeName { get; } = DefaultPipeName;
        protected override PipeDirection PipeDirection { get => PipeDirection.InOut; }
        public static readonly string DefaultPipeName = MultiClientPipeServer.DefaultPipeName + "-notifications";
    }
}

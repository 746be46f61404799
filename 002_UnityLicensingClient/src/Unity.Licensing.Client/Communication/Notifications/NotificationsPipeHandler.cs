/*
 * Serves one client on the notifications pipe, where the server pushes notification bytes to the
 * client. StartAcceptRequests only keeps the connection open: it reads and discards whatever the
 * client writes. It returns once the client closes the pipe, the stream disconnects or the token
 * is cancelled. SendMessage and SendMessageAsync do nothing if the pipe is no longer connected.
 * They log write errors instead of throwing them, so one broken client does not fail the caller.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Unity.Licensing.Ipc;

namespace Unity.Licensing.Client.Communication.Notifications
{
    public sealed class NotificationsPipeHandler : IPipeHandler
    {
        private readonly PipeStream m_PipeStream;
        private readonly ILogger m_Log;

        public IPipeContext PipeContext { get; } = new PipeContext();

        public NotificationsPipeHandler(ILogger logger, PipeStream pipeStream)
        {
            m_Log = logger;
            m_PipeStream = pipeStream ?? throw new ArgumentNullException(nameof(pipeStream));
        }

        public async Task StartAcceptRequests(CancellationToken cancellationToken = default)
        {
            var clientMessageBuffer = new byte[4096];
            try
            {
                while (!cancellationToken.IsCancellationRequested && m_PipeStream.IsConnected)
                {
                    // A cancelled token makes this delay throw TaskCanceledException, which the
                    // catch below swallows, ending the loop quietly.
                    await Task.Delay(100, cancellationToken);
                    //read nodata message from the client
                    var readCount = await m_PipeStream.ReadAsync(clientMessageBuffer, 0, clientMessageBuffer.Length, cancellationToken);
                    // A zero-byte read means the client has closed its end of the pipe.
                    if (readCount == 0) 
                    {
                        //break out of the loop when the client terminates the connection. 
                        break;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // ignore
            }
        }
        public void SendMessage(byte[] responseBuffer, int offset = 0, int? count = null)
        {
            if (!m_PipeStream.IsConnected)
                return;

            try
            {
                m_PipeStream.WriteMessage(responseBuffer, offset, count);
            }
            catch (Exception e)
            {
                m_Log.LogError(e, "An error occured while sending notification to client");
            }
        }

        public async Task SendMessageAsync(byte[] messageBytes, int offset = 0, int? count = null)
        {
            if (!m_PipeStream.IsConnected)
                return;

            try
            {
                await m_PipeStream.WriteMessageAsync(messageBytes, offset, count);
            }
            catch (Exception e)
            {
                m_Log.LogError(e, "An error occured while sending async notification to client");
            }
        }

        /// <summary>
        /// Exceptions from disposing the stream are logged as warnings and not rethrown, so
        /// teardown of the connection still completes.
        /// </summary>
        public void Dispose()
        {
            try
            {
                m_PipeStream.Dispose();
            }
            catch (Exception e)
            {
                m_Log.LogWarning(e, "Exception caught while disposing client stream");
            }
        }
    }
}

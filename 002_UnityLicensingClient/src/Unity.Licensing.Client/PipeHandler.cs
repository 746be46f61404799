/*
 * Base for a per-connection handler that reads framed messages from a pipe stream and passes each
 * one, in arrival order, to the derived HandleRequest. Replies are written back as messages on the
 * same stream. StartAcceptRequests is the request loop the server awaits. It logs and swallows
 * every exception, so it returns normally when the client leaves, the stream fails or the token is
 * cancelled. Dispose closes the stream.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Ipc;

namespace Unity.Licensing.Client
{
#nullable enable
    abstract class PipeHandler : IPipeHandler
    {
        protected readonly ILogger m_Log;
        private readonly Stream m_PipeStream;
        /// <summary>
        /// Each handler instance creates its own context, and with it the session id logged in the
        /// constructor.
        /// </summary>
        public IPipeContext PipeContext { get; } = new PipeContext();
        
        protected PipeHandler(ILogger logger, Stream pipeStream) 
        {
            m_Log = logger;
            m_PipeStream = pipeStream ?? throw new ArgumentNullException(nameof(pipeStream));
            
            m_Log.LogInformation(
                "new pipe session: {PipeContext.SessionId}", PipeContext.SessionId);
            RequestNumber = 0;
        }

        /// <summary>
        /// Incremented before each HandleRequest call, so the first request sees 1.
        /// </summary>
        protected int RequestNumber { get; private set; }
        
        public async Task StartAcceptRequests(CancellationToken cancellationToken = default(CancellationToken))
        {
            m_Log.LogInformation("Start accepting requests");
            try
            {
                await foreach (var m in m_PipeStream.GetMessagesAsync(cancellationToken))
                {
                    // Cancellation is checked after each message arrives, so a message received
                    // once the token is cancelled is dropped without being handled.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    RequestNumber++;
                    // Handled synchronously, so the next message is not read until HandleRequest
                    // returns.
                    HandleRequest(m);
                }
                m_Log.LogInformation("Detected client disconnect");
            }
            catch (Exception e)
            {
                // exception occurs when user try to connect to the pipe again
                if (e is IOException or ObjectDisposedException)
                {
                    m_Log.LogError(e,
                        "Caught exception {ErrorType} while waiting for client requests, stream must have been disposed of by the server",
                        e.GetType().Name);
                }
                else
                {
                    // should never occur
                    m_Log.LogError(e, "Caught unexpected exception {ErrorType} while waiting for client requests",
                        e.GetType().Name);
                }
            }
            m_Log.LogInformation("End accepting requests");
        }

        public abstract void HandleRequest(byte[] messageBytes);
        
        /// <summary>
        /// A null count is replaced by the full buffer length. SendMessage blocks on the write,
        /// while SendMessageAsync returns the pending write task.
        /// </summary>
        public void SendMessage(byte[] responseBuffer, int offset = 0, int? count = null) => Write(responseBuffer, offset, count ?? responseBuffer.Length);

        public Task SendMessageAsync(byte[] messageBytes, int offset = 0, int? count = null) => WriteAsync(messageBytes, offset, count ?? messageBytes.Length);
        
        private void Write(byte[] buffer, int index, int length)
        {
            var contentLength = length - index;
            // The Debug lines are built only when Debug logging is enabled, both before and after
            // the write.
            if (m_Log.IsEnabled(LogLevel.Debug))
            {
                m_Log.LogDebug("Sending {ContentLength} bytes to client ...", contentLength);
            }

            m_PipeStream.WriteMessage(buffer, index, length);

            if (m_Log.IsEnabled(LogLevel.Debug))
            {
                m_Log.LogDebug("{ContentLength} bytes sent to client ", contentLength);
            }
        }

        private async Task WriteAsync(byte[] buffer, int index, int length)
        {
            var contentLength = length - index;
            if (m_Log.IsEnabled(LogLevel.Debug))
            {
                m_Log.LogDebug("Sending {ContentLength} bytes to client (async) ...", contentLength);
            }

            await m_PipeStream.WriteMessageAsync(buffer, index, length);

            if (m_Log.IsEnabled(LogLevel.Debug))
            {
                m_Log.LogDebug("{ContentLength} bytes sent to client (async)", contentLength);
            }
        }

        /// <summary>
        /// Exceptions from disposing the stream are logged as warnings and swallowed, so Dispose
        /// does not throw for that reason.
        /// </summary>
        public void Dispose()
        {
            try
            {
                m_Log.LogInformation("Disposing named pipe");
                m_PipeStream.Dispose();
            }
            catch (Exception e)
            {
                m_Log.LogWarning(e, "Exception caught while disposing client stream");
            }
        }
    }

#nullable restore
}

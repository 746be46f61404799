/*
 * Contract for the handler of one connected pipe client: it carries that client's context, starts
 * accepting its requests under an optional cancellation token, and sends raw message bytes back.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Communication
{
    /// <summary>
    /// Serves one connected pipe client.
    /// </summary>
    public interface IPipeHandler : IDisposable
    {
        IPipeContext PipeContext { get; }

        Task StartAcceptRequests(CancellationToken cancellationToken = default);

        Task SendMessageAsync(byte[] messageBytes, int offset = 0, int? count = null);
    }
}

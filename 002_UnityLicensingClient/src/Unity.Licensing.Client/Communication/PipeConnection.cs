/*
 * Pairs a pipe handler with the dependency-injection scope it was resolved from. Disposing the
 * connection disposes the handler first, then the scope, and a null for either is skipped.
 */
using System;

namespace Unity.Licensing.Client.Communication
{
    public sealed class PipeConnection : IDisposable
    {
        public IPipeHandler Handler { get; }
        private IDisposable m_ConnectionScope;
        public PipeConnection(IPipeHandler pipeHandler, IDisposable connectionScope)
        {
            Handler = pipeHandler;
            m_ConnectionScope = connectionScope;
        }

        public void Dispose()
        {
            Handler?.Dispose();
            m_ConnectionScope?.Dispose();
        }
    }
}

/*
 * Builds MultiClientPipeServer instances for the API pipe. Each server gets its own logger, the
 * shared scoped factory that creates an ApiPipeHandler per connection, and a connection limit that
 * defaults to 20. Before a server is returned, the licensing orchestrator is subscribed to its
 * connect and disconnect events, so the orchestrator is told of each client that comes and goes.
 */
using Unity.Licensing.Client.Services;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Client.Communication
{
    internal class MultiClientPipeServerFactory : IMultiClientPipeServerFactory<MultiClientPipeServer>
    {
        public MultiClientPipeServerFactory(
            ScopedPipeHandlerFactory<ApiPipeHandler> pipeHandlerFactory,
            ILicensingOrchestrator licensingOrchestrator,
            ILoggerFactory loggerFactory)
        {
            m_PipeHandlerFactory = pipeHandlerFactory;
            m_LicensingOrchestrator = licensingOrchestrator;
            m_LoggerFactory = loggerFactory;
        }

        public MultiClientPipeServer Create(string pipeName, int maxConnections = 20)
        {
            var server = new MultiClientPipeServer(m_LoggerFactory.CreateLogger<MultiClientPipeServer>(), pipeName, m_PipeHandlerFactory, maxConnections);
            server.PipeConnected     += m_LicensingOrchestrator.OnClientConnected;
            server.PipeDisconnected  += m_LicensingOrchestrator.OnClientDisconnected;

            return server;
        }

        ScopedPipeHandlerFactory<ApiPipeHandler> m_PipeHandlerFactory;
        ILicensingOrchestrator m_LicensingOrchestrator;
        ILoggerFactory m_LoggerFactory;
    }
}

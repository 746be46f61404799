using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Unity.Licensing.Client.Communication
{
    // We need to control the ServiceResolution for Pipehandlers.
    // We have one instance per connection, and for each new connection we create a new ServiceScope, and resolve the IPipeHandler from that scope.
    // This ensures that all generic dependencies for that scope are recreated for the new connection. However the PipeContext is shared between the scopes.
    internal class ScopedPipeHandlerFactory<TPipeHandler> : IPipeHandlerFactory
        where TPipeHandler : IPipeHandler
    {
        private readonly IServiceProvider m_ServiceProvider;
        private static ConcurrentDictionary<Type, int> s_InstanceCounts = new ConcurrentDictionary<Type, int>();

        public ScopedPipeHandlerFactory(IServiceProvider serviceProvider)
        {
            m_ServiceProvider = serviceProvider;
        }

        public PipeConnection CreatePipeHandler(PipeStream serverStream)
        {
            var scope = m_ServiceProvider.CreateScope();
            // The first call adds 0 and later calls add one each, so with the increment below ids
            // run 1, 2, 3 for each handler type.
            var instanceCount = s_InstanceCounts.AddOrUpdate(typeof(TPipeHandler), 0, (_, cnt) => Interlocked.Increment(ref cnt));
            var instanceId = Interlocked.Increment(ref instanceCount);

            // For example "Namespace.TypeName#1", used as the logger category.
            var instanceName = $"{typeof(TPipeHandler)}#{instanceId}";

            // Falls back to a null logger when the scope has no logger factory.
            var logTopic = scope.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger(instanceName) ?? NullLogger.Instance;
            // The logger and stream are passed explicitly; other constructor arguments come from
            // the new scope.
            var pipeHandler = (IPipeHandler)ActivatorUtilities.CreateInstance<TPipeHandler>(scope.ServiceProvider, logTopic, serverStream);

            // The caller must dispose the connection to release the scope.
            return new PipeConnection(pipeHandler, scope);
        }
    }
}

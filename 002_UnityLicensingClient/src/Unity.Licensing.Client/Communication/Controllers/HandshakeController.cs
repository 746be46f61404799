/*
 * Handles the opening handshake of an IPC connection. It records the client's protocol version,
 * user agent and external correlation id in the mutable pipe context. It rejects unsupported
 * protocol versions with 505 and replies with session, context and machine details. For protocol
 * version "1.0" it also tells the licensing orchestrator that the client handshake succeeded.
 */
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Services;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class HandshakeController : Controller<HandshakeRequest>
    {
        private readonly ILogger<HandshakeController> m_Logger;
        private readonly IMutablePipeContext m_PipeContext;
        private readonly ILicensingOrchestrator m_Orchestrator;
        private readonly IContextProvider m_ContextProvider;

        public HandshakeController(ILogger<HandshakeController> logger, IMutablePipeContext pipeContext, ILicensingOrchestrator orchestrator, IContextProvider contextProvider)
        {
            m_PipeContext = pipeContext;
            m_Orchestrator = orchestrator;
            m_ContextProvider = contextProvider;

            m_Logger = logger;
        }

        public override Response HandleRequest(HandshakeRequest request)
        {
            // If ClientVersion.TryParse returns false, the pipe context is left unchanged and the
            // request still goes on to the supported-version check below. A FormatException raised
            // during parsing is turned into a 505 ApiException instead.
            try
            {
                //set version of pipe context from handshake
                if (ClientVersion.TryParse(request.ProtocolVersion, out var clientVersion))
                {
                    m_PipeContext.Update(clientVersion, request.UserAgent, request.ExternalCorrelationId);
                }
            }
            catch (System.FormatException)
            {
                throw new ApiException(505, $"Protocol version could not be parsed: '{request.ProtocolVersion}'.");
            }

            if (!IpcConst.IsProtocolVersionSupported(request.ProtocolVersion))
            {
                throw new ApiException(
                    505,
                    $"Unsupported protocol version '{request.ProtocolVersion}'.");
            }

            m_Logger.LogInformation("Received handshake from: {UserAgent} (LocalIPC/{ProtocolVersion})", request.UserAgent, request.ProtocolVersion);

            if (!m_PipeContext.EnablePacl)
            {
                m_Logger.LogWarning("PACL not enabled for this connection");
            }

            // The orchestrator is notified only for the exact string "1.0". Other supported
            // versions complete the handshake without this call.
            if (request.ProtocolVersion == "1.0")
            {
                m_Orchestrator.OnClientHandshakeSuccess(m_PipeContext);
            }

            // ProtocolVersion is read back from the pipe context, so it reflects the version
            // stored by Update above. CorrelationId is null when no Activity is current.
            var response = new HandshakeResponse
            {
                ResponseCode = 200,
                ResponseStatus = "Handshake successful",

                ProtocolVersion = m_PipeContext.ProtocolVersion?.ToString(),
                SessionId = m_PipeContext.SessionId,
                Context = m_ContextProvider?.Keys.ToDictionary(key => key, key => m_ContextProvider.GetValue(key)),
                AssemblyProductVersion = CommonUtils.GetCurrentAssemblyProductVersion(),
                MachineId = m_ContextProvider.GetMachineId(PlatformHelper.RuntimeInfo),
                CorrelationId = Activity.Current?.RootId
            };

            return response;
        }
    }
}

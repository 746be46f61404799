using System;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Ipc;

namespace Unity.Licensing.Client.Communication
{
    /// <summary>
    /// What the server knows about the client connected on a pipe.
    /// </summary>
    public interface IPipeContext : IContextProvider
    {
        string SessionId { get; }
        ClientVersion ProtocolVersion { get; }
        string UserAgent { get; }
        string LicenseSessionId { get; }
        bool EnablePacl { get; }
        EntitlementGrantCache EntitlementGrantCache { get; }

        event Action<string, string, string> OnPipeContextUpdated;
    }
}

/*
 * Concrete pipe server that reuses the base class's listening logic with a two-way pipe. It
 * defines the primary pipe name as a fixed prefix plus the current user's name.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client
{
#nullable enable
    public class MultiClientPipeServer : MultiClientPipeServerBase
    {
        /// <summary>
        /// IsOnPrimaryChannel compares the configured name against this value, ignoring case.
        /// </summary>
        public static readonly string DefaultPipeName = "Unity-LicenseClient-" + Environment.UserName;

        protected override string GetDefaultPipeName { get; } = DefaultPipeName;
        
        public MultiClientPipeServer(
            ILogger<MultiClientPipeServer> logger,
            string pipeName,  
            IPipeHandlerFactory pipeHandlerFactory, 
            int maxConnections = 20) : 
            base(logger, pipeName, pipeHandlerFactory, maxConnections)
        {
        }

        protected override PipeDirection PipeDirection { get; } = PipeDirection.InOut;
    }
#nullable restore
}

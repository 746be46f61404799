/*
 * Contract for the service that ties connected pipe clients to licenses. It is set up with
 * TryInitialize, reacts to client connect, disconnect and handshake, and returns or borrows
 * floating leases.
 */
using System;
using System.Threading.Tasks;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services
{
    /// <summary>
    /// Keeps the licenses of the connected clients: floating and borrow leases and the resolver.
    /// </summary>
    public interface ILicensingOrchestrator : IDisposable
    {
        bool IsFloatingLicensingEnabled { get; }

        bool TryInitialize(out string errorMessage);

        void OnClientConnected(object sender, IPipeHandler pipeHandler);

        void OnClientDisconnected(object sender, IPipeHandler pipeHandler);

        Result OnClientHandshakeSuccess(IPipeContext pipeContext, ITransaction transaction = null);

        bool TryReturnLicense(string sessionId);

        bool TryReturnBorrowLicense(string leaseToken, out string errorMessage);

        Task<Result> EnsureLicense(ITransaction transaction = null);

        /// <summary>
        /// Borrowing takes a number of days and, like EnsureLicense, accepts a transaction the
        /// caller already holds. The result carries a status code alongside the lease.
        /// </summary>
        Task<ResultWithCode<Server.Shared.Contracts.LicenseLease>> BorrowLicenseLease(int days, ITransaction transaction = null);

        bool TryUpdateResolver(ITransaction transaction, out string errorMessage);
    }
}

/*
 * Gives fixed-behaviour implementations of the licensing client's resolver, resolver provider,
 * package enforcer, floating licensing, replication, pipe and controller interfaces. Each class
 * either returns values set through its properties or records what it was given in a public list
 * or counter that a test can inspect afterwards. Members outside a class's purpose throw
 * NotSupportedException, so an unexpected call fails loudly instead of returning a default. The
 * classes share no state; FixedResolverProvider wraps an empty ListResolver unless one is
 * supplied.
 */
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Communication.Controllers;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Server.Shared.Contracts;

namespace Unity.Licensing.Client.Tests.Server
{
    internal sealed class ListResolver : IResolver
    {
        private readonly IEntitlementGroup[] m_Groups;

        /// <summary>
        /// Calling it with no arguments gives an empty array, so HasEntitlementGroups is false and
        /// both getters yield nothing.
        /// </summary>
        public ListResolver(params IEntitlementGroup[] groups) => m_Groups = groups;

        public bool HasEntitlementGroups() => m_Groups.Length > 0;
        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroups() => m_Groups;
        /// <summary>
        /// Returns the same array as GetAllEntitlementGroups, so no group is ever filtered out by
        /// context.
        /// </summary>
        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsValidInContext() => m_Groups;
    }

    /// <summary>
    /// Holds a fixed resolver; every transaction succeeds.
    /// </summary>
    internal sealed class FixedResolverProvider : IEntitlementResolverProvider, ITransaction
    {
        public IResolver Resolver { get; init; } = new ListResolver();

        /// <summary>
        /// Returns this instance, so the caller's transaction is this object and its Execute always
        /// reports success.
        /// </summary>
        public ITransaction BeginTransaction(IEnumerable<string> licenseFiles = null, IResolver resolver = null,
            UpdateResolverSource updateResolverSource = UpdateResolverSource.Unknown, int timeInMs = 0) => this;

        public IEnumerable<IEntitlementGroup> GetAllEntitlementGroupsDetails() => Resolver.GetAllEntitlementGroups();

        /// <summary>
        /// The filter is discarded and never applied to any license.
        /// </summary>
        public void AddLicenseFilter(Func<UnityLicense, Result> filter)
        {
        }

        /// <summary>
        /// Handlers are neither stored nor invoked, so subscribers are never notified of a change.
        /// </summary>
        public event Action<IList<EntitlementGroupChangeDetails>, ITransaction> OnResolverChanged
        {
            add { }
            remove { }
        }

        public Result Execute() => Result.Ok();

        public void Dispose()
        {
        }
    }

    internal sealed class FakePackageEnforcer : IPackageEnforcer
    {
        public bool IsInitialized { get; init; }
        /// <summary>
        /// Exact, case-sensitive match: only that one package id is licensed, and any other id,
        /// including null, is not.
        /// </summary>
        public bool IsPackageLicensed(string packageId) => packageId == "com.acme.licensed";
        public void StartPeriodicUpdates() => throw new NotSupportedException();
        public void StopPeriodicUpdates() => throw new NotSupportedException();
        public Task<TimeSpan> UpdatePackageAccessControlList(CancellationToken cancellation) => throw new NotSupportedException();
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Leases as the test sets them; returning a borrow lease named "refused" fails and one named "throws" throws.
    /// </summary>
    internal sealed class FakeFloatingLicensingService : IFloatingLicensingService
    {
        public ResultWithCode<LicenseLease> BorrowAnswer { get; set; }
        public List<string> Returned { get; } = new List<string>();

        /// <summary>
        /// The days argument is ignored; with BorrowAnswer unset, the task completes with null.
        /// </summary>
        public Task<ResultWithCode<LicenseLease>> AcquireBorrowLease(int days) => Task.FromResult(BorrowAnswer);

        /// <summary>
        /// Borrow and floating releases share one path and one Returned list, so a test cannot tell
        /// which method received a token.
        /// </summary>
        public Task<Result> ReleaseBorrowLease(string token) => Return(token);

        public Task<Result> ReleaseFloatingLease(string token) => Return(token);

        private Task<Result> Return(string token)
        {
            // The exception is thrown synchronously, before any task exists, and before the token
            // is recorded, so a token ending in "throws" never appears in Returned.
            if (token.EndsWith("throws"))
            {
                throw new HttpRequestException("unreachable");
            }

            Returned.Add(token);
            // Matching is by suffix, so "lease-refused" is recorded and then yields a failed
            // result, while "lease-ok" is recorded and succeeds.
            return Task.FromResult(token.EndsWith("refused") ? Result.Fail("refused") : Result.Ok());
        }

        public bool TryInitialize(out string errorMessage) => throw new NotSupportedException();
        public Task<Result<LicenseLease>> AcquireFloatingLease() => throw new NotSupportedException();
        public Task<Result<LicenseLease>> RenewFloatingLease(string token) => throw new NotSupportedException();
        public Task<Result> IsBorrowSupported() => throw new NotSupportedException();
        public Task<Result<Stream>> ActivateLicenseSession(string orgId, string sessionId) => throw new NotSupportedException();
        public Task<Result> DestroyLicenseSession(string sessionId) => throw new NotSupportedException();
        public Task<Result<Stream>> GetEntitlements() => throw new NotSupportedException();
        public Result SetupHttpClientAccessToken(string accessToken = null) => throw new NotSupportedException();
        public Guid GenerateSessionId() => throw new NotSupportedException();
    }

    internal sealed class FakeReplicationService : IReplicationService
    {
        /// <summary>
        /// Defaults to true, so Replicate reports success unless a test sets it to false.
        /// </summary>
        public bool Replicated { get; init; } = true;
        public bool TryInitialize(out string errorMessage) => throw new NotSupportedException();
        public Task<bool> Replicate() => Task.FromResult(Replicated);
    }

    /// <summary>
    /// A pipe client that keeps what it is sent, or fails every send.
    /// </summary>
    internal sealed class FakePipeHandler : IPipeHandler
    {
        public bool Fails { get; init; }
        /// <summary>
        /// Counts every call, including failed ones, because the increment runs before the Fails
        /// check.
        /// </summary>
        public int Attempts { get; private set; }
        public List<string> Received { get; } = new List<string>();
        public IPipeContext PipeContext { get; } = new PipeContext();

        public Task SendMessageAsync(byte[] messageBytes, int offset = 0, int? count = null)
        {
            Attempts++;
            if (Fails)
            {
                // The IOException is carried in a faulted task rather than thrown, so it surfaces
                // only when the caller awaits the result.
                return Task.FromException(new IOException("pipe is broken"));
            }

            // Decodes the whole byte array as UTF-8, whatever offset and count were passed.
            Received.Add(System.Text.Encoding.UTF8.GetString(messageBytes));
            return Task.CompletedTask;
        }

        public Task StartAcceptRequests(CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public void Dispose()
        {
        }
    }

    internal sealed class ThrowingController : IController
    {
        /// <summary>
        /// No Response is ever returned; every request ends in an InvalidOperationException.
        /// </summary>
        public Response HandleRequest(Message request) => throw new InvalidOperationException("controller fault");
    }
}

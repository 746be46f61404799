/*
 * Exercises FloatingLicensingService against a FixedAnswerHandler that gives one status and body
 * for every request. Each case fixes the server's answer, then checks the result the service
 * builds and the method and path it sent. Service wires a real LicensingServiceConfiguration with
 * a base URL and a context holding a user and a machine binding. It then requires TryInitialize to
 * succeed before any call.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Tests.EntitlementResolver;
using Unity.Licensing.Server.Shared.Contracts;
using Xunit;

namespace Unity.Licensing.Client.Tests.Client
{
    /// <summary>
    /// How the licensing server's answers become the results and codes the CLI, controllers and orchestrator switch on.
    /// </summary>
    public class FloatingLicensingServiceTests
    {
        /// <summary>
        /// Each test replaces {0} with the numeric status. Replace is used because string.Format
        /// would fail on the JSON braces. The detail text is what the failure assertions look for.
        /// </summary>
        private const string k_Problem = "{\"title\":\"Refused\",\"status\":{0},\"detail\":\"server says no\"}";
        /// <summary>
        /// A lease body that includes a LeaseToken, which the success row needs.
        /// </summary>
        private const string k_Lease = "{\"State\":\"Created\",\"LeaseToken\":\"token-1\",\"ExpirationTime\":\"2099-01-01T00:00:00Z\"}";

        /// <summary>
        /// 403, 404 and 500 map to fixed messages; any other failure carries the server's detail
        /// text.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.OK, null)]
        [InlineData(HttpStatusCode.Forbidden, "License borrow is not allowed.")]
        [InlineData(HttpStatusCode.NotFound, "License borrow is not supported.")]
        [InlineData(HttpStatusCode.InternalServerError, "The Licensing Server is not healthy, please try again later. If the problem persists, contact an Administrator.")]
        [InlineData(HttpStatusCode.Conflict, "server says no")]
        public async Task IsBorrowSupported_MapsTheAnswerToTheTextsItsCallersSwitchOn(HttpStatusCode status, string expectedError)
        {
            var (service, _) = Service(status, status == HttpStatusCode.OK ? "{}" : k_Problem.Replace("{0}", ((int)status).ToString()));

            var result = await service.IsBorrowSupported();

            Assert.Equal(expectedError == null, result.Success);
            // For the success row both strings are empty and Contains passes; failing rows check
            // the message.
            Assert.Contains(expectedError ?? string.Empty, result.Error ?? string.Empty);
        }

        /// <summary>
        /// A 200 whose body has no LeaseToken comes back as code 502 and a failure, so a missing
        /// token fails even with a success status.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.Created, k_Lease, 201)]
        [InlineData(HttpStatusCode.Conflict, k_Problem, 409)]
        [InlineData(HttpStatusCode.OK, "{\"State\":\"Created\"}", 502)]
        public async Task AcquireBorrowLease_CarriesTheServerStatus_AndALeaseOnlyWhenItHasAToken(HttpStatusCode status, string body, int expectedCode)
        {
            // Bodies without {0} are left unchanged by Replace.
            var (service, handler) = Service(status, body.Replace("{0}", ((int)status).ToString()));

            var result = await service.AcquireBorrowLease(3);

            var request = Assert.Single(handler.Requests);
            Assert.Equal(HttpMethod.Post, request.Method);
            // The number of days is sent as a query parameter on a POST.
            Assert.Equal("/v1/license/borrow?days=3", request.RequestUri!.PathAndQuery);
            Assert.Equal(expectedCode, result.Code);
            Assert.Equal(body == k_Lease, result.Success);
            if (result.Success)
            {
                Assert.Equal("token-1", result.Value.LeaseToken);
                Assert.Equal(LicenseLeaseState.Created, result.Value.State);
            }
            else if (expectedCode != 502)
            {
                // Only the 409 row reaches this point; its error includes the problem detail.
                Assert.Contains("server says no", result.Error);
            }
        }

        [Fact]
        public async Task RemoteCommands_Refused_FailWithTheServerDetails()
        {
            // Every call gets the same 403 problem, so all three fail with its detail.
            var (service, handler) = Service(HttpStatusCode.Forbidden, k_Problem.Replace("{0}", "403"));

            var renew = await service.RenewFloatingLease("token 1");
            var entitlements = await service.GetEntitlements();
            var destroy = await service.DestroyLicenseSession("session-1");

            Assert.Equal(HttpMethod.Put, handler.Requests[0].Method);
            // Renew is a PUT to the floating path with the token escaped: the space becomes %20.
            Assert.Equal("/v1/license/floating/token%201", handler.Requests[0].RequestUri!.AbsolutePath);
            Assert.False(renew.Success);
            Assert.False(entitlements.Success);
            Assert.False(destroy.Success);
            Assert.All(new[] { renew.Error, entitlements.Error, destroy.Error }, error => Assert.Contains("server says no", error));
        }

        private static (FloatingLicensingService, FixedAnswerHandler) Service(HttpStatusCode status, string body)
        {
            var handler = new FixedAnswerHandler(status, body);
            var configuration = new LicensingServiceConfiguration(NullLogger<LicensingServiceConfiguration>.Instance,
                new InMemoryServicesConfiguration(("licensingServiceBaseUrl", "http://127.0.0.1:1/")));
            var context = new DictionaryContextProvider(new Dictionary<string, string> { ["EnvironmentUser"] = "alice", ["Legacy.MachineBinding5"] = "machine-1" });
            var service = new FloatingLicensingService(NullLogger<FloatingLicensingService>.Instance, new HttpClient(handler), configuration, context);
            // A failed initialization stops the test here, before any call is made.
            Assert.True(service.TryInitialize(out _));
            return (service, handler);
        }
    }
}

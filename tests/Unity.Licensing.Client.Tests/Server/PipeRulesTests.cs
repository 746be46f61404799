/*
 * Tests the server's pipe-side classes in process, building them directly with fakes instead of
 * starting a server. The classes covered are the request handler with its controller mapper, the
 * pipe context, the entitlements controller and the notification hub. Responses written by the
 * handler are read back from a MemoryStream. The controller's results are checked as typed
 * responses, or as the ApiException it throws.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Unity.Licensing.Client.Audit;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Communication.Controllers;
using Unity.Licensing.Client.Services.Notification;
using Unity.Licensing.Client.Tests.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Ipc.Notifications;
using Xunit;

namespace Unity.Licensing.Client.Tests.Server
{
    /// <summary>
    /// The rules of the pipe side of the server, in process: request dispatch, pipe context, entitlement requests, notifications.
    /// </summary>
    public class PipeRulesTests
    {
        /// <summary>
        /// A mapper that yields null means no controller was found, giving 501. A controller that
        /// throws gives 500 with a generic status, so the exception text is not passed to the
        /// client.
        /// </summary>
        [Theory]
        [InlineData(false, 501, "No controller found for processing request of type: HandshakeRequest")]
        [InlineData(true, 500, "An unexpected error occurred while processing the request")]
        public void ApiPipeHandler_AnswersAMissingOrFailingControllerWithTheErrorResponse(bool controllerFound, int responseCode, string status)
        {
            // The handler writes its answer into this stream in place of a pipe.
            var stream = new MemoryStream();
            // The mapper's factory ignores both of its arguments and returns either a throwing
            // controller or null, depending on the row.
            var mapper = new ControllerMapper((_, _) => controllerFound ? new ThrowingController() : null);
            var handler = new ApiPipeHandler(NullLogger.Instance, stream, new JsonSerializer(), mapper);

            handler.HandleRequest(Encoding.UTF8.GetBytes("{\"MessageType\":\"HandshakeRequest\",\"Id\":\"9\"}"));

            // The first four bytes are skipped because they are the framing the handler writes
            // ahead of the JSON body.
            var response = JObject.Parse(Encoding.UTF8.GetString(stream.ToArray(), 4, (int)stream.Length - 4));
            // Both failures answer ApiErrorResponse and still echo the request Id "9".
            Assert.Equal(("ApiErrorResponse", responseCode, status, "9"),
                ((string)response["MessageType"], (int)response["ResponseCode"], (string)response["ResponseStatus"], (string)response["Id"]));
        }

        /// <summary>
        /// At protocol 1.6 the PACL is enabled for any agent. At 1.5 an Editor 2020.3 agent enables
        /// it and an Editor 2021.3 agent does not.
        /// </summary>
        [Theory]
        [InlineData(1, 6, "UnityHub/3.0", true)]
        [InlineData(1, 5, "UnityEditor/2020.3.48f1", true)]
        [InlineData(1, 5, "UnityEditor/2021.3.1f1", false)]
        public void PipeContextUpdate_EnablesPaclFromVersion16_OrForEditor2020_3(int major, int minor, string userAgent, bool enablePacl)
        {
            // The flag starts at the opposite of the expected value, so each row shows that Update
            // sets it either way rather than leaving it unchanged.
            var context = new PipeContext { EnablePacl = !enablePacl };
            string updated = null;
            // The handler joins the version, agent and correlation id into one string, so a single
            // assertion checks that all three were passed through.
            context.OnPipeContextUpdated += (version, agent, correlationId) => updated = $"{version} {agent} {correlationId}";

            context.Update(new ClientVersion(major, minor), userAgent, "c-1");

            Assert.Equal(enablePacl, context.EnablePacl);
            Assert.Equal((userAgent, "c-1"), (context.UserAgent, context.ExternalCorrelationId));
            Assert.Equal($"{major}.{minor} {userAgent} c-1", updated);
        }

        /// <summary>
        /// g1 grants editor.pro and editor.ui, and g2 grants editor.ui and other. editor.ui maps to
        /// g1 because the first group wins. A wildcard after a dot matches case-insensitively. With
        /// the enforcer uninitialized an unlisted package answers PackageEnforcerNotInitialized,
        /// once initialized it answers PackageEntitlementsNotRequired, and com.acme.licensed
        /// answers nothing at all.
        /// </summary>
        [Theory]
        [InlineData(null, true, "com.unity.editor.pro=g1;com.unity.editor.ui=g1;com.unity.other=g2")]
        [InlineData("com.unity.editor.ui", true, "com.unity.editor.ui=g1")]
        [InlineData("COM.Unity.Editor.*", true, "com.unity.editor.pro=g1;com.unity.editor.ui=g1")]
        [InlineData("com.acme.pkg", false, "com.acme.pkg=PackageEnforcerNotInitialized")]
        [InlineData("com.acme.pkg", true, "com.acme.pkg=PackageEntitlementsNotRequired")]
        [InlineData("com.acme.licensed", true, "")]
        public void Entitlements_FirstGroupGrants_WildcardsMatchBelowTheDot_AndPackagesFollowThePacl(string requested, bool paclInitialized, string expected)
        {
            var controller = NewEntitlementsController(paclInitialized);

            // A null Entitlements list, rather than an empty array, asks for every entitlement.
            var response = (EntitlementsResponse)controller.HandleRequest(new EntitlementsRequest { Entitlements = requested == null ? null : new[] { requested } });

            Assert.Equal(200, response.ResponseCode);
            // Entries are sorted by key and joined as key=value, so dictionary order does not
            // matter. An empty result joins to "".
            Assert.Equal(expected, string.Join(";", response.Entitlements.OrderBy(e => e.Key).Select(e => $"{e.Key}={e.Value}")));
        }

        /// <summary>
        /// A lone * and a * followed by more segments are both refused. A blank id is refused as
        /// empty.
        /// </summary>
        [Theory]
        [InlineData("*", "Wildcard must follow '.' character")]
        [InlineData("com.*.editor", "Wildcard must follow '.' character")]
        [InlineData(" ", "null or empty")]
        public void Entitlements_RefusesAMisplacedWildcardOrAnEmptyId(string requested, string status)
        {
            var controller = NewEntitlementsController(true);

            // These refusals arrive as an ApiException carrying the 400 response, not as a
            // returned response.
            var error = Assert.Throws<ApiException>(() => controller.HandleRequest(new EntitlementsRequest { Entitlements = new[] { requested } }));

            Assert.Equal(400, error.ErrorResponse.ResponseCode);
            Assert.Contains(status, error.ErrorResponse.ResponseStatus);
        }

        [Fact]
        public void NotificationHub_SendsEachNotificationToEveryConnectedClient_AndDropsOneThatFails()
        {
            var hub = new NotificationHub(NullLogger<NotificationHub>.Instance, new JsonSerializer());
            // listening stays connected, broken is set to fail when sent to, and gone is
            // disconnected before any notification is sent.
            var listening = new FakePipeHandler();
            var broken = new FakePipeHandler { Fails = true };
            var gone = new FakePipeHandler();
            hub.ConnectClient(this, listening);
            hub.ConnectClient(this, broken);
            hub.ConnectClient(this, gone);
            hub.DisconnectClient(this, gone);

            hub.SendNotification(new LicenseUpdateNotification { Details = Array.Empty<LicenseUpdateNotificationDetails>() });
            hub.SendNotification(new LicenseExpiredNotification { Details = Array.Empty<LicenseExpiredNotificationDetails>() });

            // listening receives both notifications, in order, as JSON carrying their MessageType.
            Assert.Equal(new[] { "LicenseUpdateNotification", "LicenseExpiredNotification" }, listening.Received.Select(json => (string)JObject.Parse(json)["MessageType"]));
            // broken was tried only once: after failing on the first notification it was dropped
            // and not tried for the second.
            Assert.Equal(1, broken.Attempts);
            // A client disconnected before sending starts is never sent to.
            Assert.Equal(0, gone.Attempts);
        }

        private static EntitlementsController NewEntitlementsController(bool paclInitialized)
        {
            // Both groups grant com.unity.editor.ui, with g1 listed first, which is what lets a
            // test show that the first group wins.
            var resolver = new ListResolver(
                new TestEntitlementGroup { Identifier = "g1", Entitlements = new[] { new Entitlement("com.unity.editor.ui", 1), new Entitlement("com.unity.editor.pro", 1) } },
                new TestEntitlementGroup { Identifier = "g2", Entitlements = new[] { new Entitlement("com.unity.editor.ui", 1), new Entitlement("com.unity.other", 1) } });
            // The PACL is always enabled on the context, so only the enforcer's initialized flag
            // changes between rows.
            return new EntitlementsController(new PipeContext { EnablePacl = true }, new FixedResolverProvider { Resolver = resolver },
                new DictionaryContextProvider(new Dictionary<string, string>()), new FakePackageEnforcer { IsInitialized = paclInitialized }, NoopAuditService.Instance);
        }
    }
}

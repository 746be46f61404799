/*
 * Drives one running server process over its named pipe with hand-written JSON requests and checks
 * the message type, response code and status that each request family answers with. Every test
 * shares the one ServerFixture through xUnit's class fixture, so all of them talk to the same
 * server process, HOME folder and pipe name. Each test opens its own connection and disposes it
 * with using. Most tests first go through SignedIn, which hands over an access token as the first
 * request on the connection. Tests that only need the handshake, a local file or a file write open
 * a plain connection through Connect.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Unity.Licensing.Client.Tests.Server
{
    /// <summary>
    /// Each request family over the pipe of one running server (stand-in refusing every remote call, floating licensing off).
    /// </summary>
    public class ControllerTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// xUnit builds this fixture once for the class and disposes it after the last test, so
        /// state left behind by one test, such as files written under HOME, is visible to the next.
        /// </summary>
        private readonly ServerFixture m_Server;

        public ControllerTests(ServerFixture server)
        {
            m_Server = server;
        }

        [Fact]
        public void Handshake_AcceptsAnOlderMinorVersion_AndRefusesANewerOne()
        {
            // A plain connection is enough here, because the handshake itself needs no access
            // token.
            using var pipe = m_Server.Connect();

            // 1.3 is an older minor version than the server's, so it is accepted and echoed back
            // as the negotiated ProtocolVersion, together with the request Id.
            var accepted = pipe.SendJson("{\"MessageType\":\"HandshakeRequest\",\"Id\":\"h\",\"ProtocolVersion\":\"1.3\",\"UserAgent\":\"UnityHub/3.0\"}");
            // The refused handshake goes over the same pipe as the accepted one and still gets an
            // answer, so an accepted handshake does not stop later requests from being read.
            var refused = pipe.SendJson("{\"MessageType\":\"HandshakeRequest\",\"Id\":\"h\",\"ProtocolVersion\":\"1.7\",\"UserAgent\":\"UnityHub/3.0\"}");

            Assert.Equal(("HandshakeResponse", 200, "1.3", "h"), ((string)accepted["MessageType"], (int)accepted["ResponseCode"], (string)accepted["ProtocolVersion"], (string)accepted["Id"]));
            // 505 is the HTTP code for an unsupported version. The error still carries the
            // request's Id "h", so the client can pair it with its request.
            Assert.Equal(("ApiErrorResponse", 505, "h"), ((string)refused["MessageType"], (int)refused["ResponseCode"], (string)refused["Id"]));
            Assert.Contains("Unsupported protocol version '1.7'", (string)refused["ResponseStatus"]);
        }

        [Fact]
        public void AccessToken_SignsInTheGenesisCalls_UntilAnEmptyTokenSignsOut()
        {
            // SignedIn has already sent the token "token", so the first update is attempted
            // against the remote host.
            using var pipe = SignedIn();
            // The same request is sent before and after sign-out, so the only difference between
            // the two answers is the token.
            const string update = "{\"MessageType\":\"UpdateLicenseRequest\",\"LicenseTypes\":[\"Entitlements\"]}";

            // With a token, the entitlements update is attempted and comes back 403, the remote
            // refusal, not 401.
            var signedIn = pipe.SendJson(update);
            // An empty Value is the sign-out. It is still answered as an AccessTokenResponse with
            // 200.
            var signOut = pipe.SendJson("{\"MessageType\":\"AccessTokenRequest\",\"Value\":\"\"}");
            // Without a token the same update answers 401, so the change from 403 shows that the
            // token was cleared.
            var signedOut = pipe.SendJson(update);

            Assert.Equal((403, "AccessTokenResponse", 200, 401), ((int)signedIn["ResponseCode"], (string)signOut["MessageType"], (int)signOut["ResponseCode"], (int)signedOut["ResponseCode"]));
        }

        /// <summary>
        /// Each row gives a request, the message type and code it must be answered with, and a
        /// fragment of its status. The feature-status rows expect codes in the thousands (1400,
        /// 1404, 1412) rather than HTTP codes. The floating rows fail because the fixture's config
        /// names no licensing service. A MessageType the server does not know answers
        /// ApiErrorResponse 415, because the message cannot be parsed.
        /// </summary>
        [Theory]
        [InlineData("{\"MessageType\":\"EntitlementsRequest\",\"Entitlements\":[\"com*\"]}", "ApiErrorResponse", 400, "Wildcard must follow '.'")]
        [InlineData("{\"MessageType\":\"EntitlementDetailsRequest\"}", "EntitlementDetailsResponse", 400, "missing one of required fields")]
        [InlineData("{\"MessageType\":\"EntitlementDetailsRequest\",\"EntitlementIds\":[\"com.unity.editor.ui\"]}", "EntitlementDetailsResponse", 404, "Found 0 entitlement groups")]
        [InlineData("{\"MessageType\":\"EntitlementGroupsDetailsRequest\"}", "EntitlementGroupsDetailsResponse", 200, "found: 0 groups")]
        [InlineData("{\"MessageType\":\"GetSeatsRequest\",\"orgId\":\"o\"}", "GetSeatsResponse", 403, "stand-in refuses")]
        [InlineData("{\"MessageType\":\"ActivationManagementRequest\",\"Activate\":{\"All\":true}}", "ActivationManagementResponse", 403, "stand-in refuses")]
        [InlineData("{\"MessageType\":\"ULFActivationRequest\",\"Serial\":\"S\"}", "ULFActivationResponse", 403, "stand-in refuses")]
        [InlineData("{\"MessageType\":\"UpdateLicenseRequest\",\"LicenseTypes\":[\"Entitlements\"]}", "UpdateLicenseResponse", 403, "Unable to update entitlements license")]
        [InlineData("{\"MessageType\":\"UpdateLicenseRequest\",\"LicenseTypes\":[\"Floating\"]}", "UpdateLicenseResponse", 415, "floating licensing is not enabled")]
        [InlineData("{\"MessageType\":\"UpdateLicenseRequestV2\",\"LicenseTypes\":[\"Floating\"]}", "UpdateLicenseResponseV2", 400, "floating licensing is not enabled")]
        [InlineData("{\"MessageType\":\"SerialNumberValidationRequest\",\"Serial\":\"S\"}", "SerialNumberValidationResponse", 403, "stand-in refuses")]
        [InlineData("{\"MessageType\":\"SerialNumberValidationRequest\",\"Serial\":\" \"}", "SerialNumberValidationResponse", 400, "'Serial' cannot be null or empty")]
        [InlineData("{\"MessageType\":\"ReturnBorrowRequest\",\"LeaseToken\":\"\"}", "ReturnBorrowResponse", 400, "'LeaseToken' cannot be null")]
        [InlineData("{\"MessageType\":\"ReturnBorrowRequest\",\"LeaseToken\":\"unknown\"}", "ReturnBorrowResponse", 404, "Lease token not found.")]
        [InlineData("{\"MessageType\":\"BorrowLicenseRequest\",\"Days\":0}", "BorrowLicenseResponse", 400, "Cannot borrow license for 0 days")]
        [InlineData("{\"MessageType\":\"ManualLicenseActivationRequest\"}", "ManualLicenseActivationResponse", 400, "can't both be empty")]
        [InlineData("{\"MessageType\":\"AlfGenerationRequest\",\"FilePath\":\"{HOME}/request.txt\"}", "AlfGenerationResponse", 400, "must have file extension .alf")]
        [InlineData("{\"MessageType\":\"FeatureStatusRequest\"}", "FeatureStatusResponse", 1400, "missing the required field 'Feature'")]
        [InlineData("{\"MessageType\":\"FeatureStatusRequest\",\"Feature\":\"Teleport\"}", "FeatureStatusResponse", 1404, "'Teleport' feature not implemented")]
        [InlineData("{\"MessageType\":\"FeatureStatusRequest\",\"Feature\":\"borrow\"}", "FeatureStatusResponse", 1412, "Floating licensing is not enabled")]
        [InlineData("{\"MessageType\":\"TeleportRequest\"}", "ApiErrorResponse", 415, "Unable to parse request message")]
        public void Request_IsAnsweredByItsControllerWithItsCode(string request, string messageType, int responseCode, string status)
        {
            // Every row runs signed in, so a 401 for a missing token cannot hide the code under
            // test.
            using var pipe = SignedIn();

            // {HOME} becomes the fixture's home folder, so the ALF row names a real directory and
            // is refused only for its .txt extension. Rows without the placeholder are sent
            // unchanged.
            var response = pipe.SendJson(request.Replace("{HOME}", m_Server.Home));

            Assert.Equal((messageType, responseCode), ((string)response["MessageType"], (int)response["ResponseCode"]));
            // A missing ResponseStatus is read as empty, so the check fails on the expected
            // fragment instead of throwing on null.
            Assert.Contains(status ?? "", (string)response["ResponseStatus"] ?? "");
        }

        /// <summary>
        /// Rows: no file at all, a file type the importer does not accept, an XML license it cannot
        /// read, and a ULF it cannot load. Each must be refused with 400.
        /// </summary>
        [Theory]
        [InlineData(null, null, "'LicensePath' cannot be null or empty and should exist on disk")]
        [InlineData("license.txt", "text", "unsupported license file type (.txt)")]
        [InlineData("license.xml", "<License><EntitlementGroup Id=\"g\" /></License>", "Unable to read the license file")]
        [InlineData("Unity_lic.ulf", "<root><License id=\"Terms\" /></root>", "Cannot load ULF license")]
        public void LicenseImport_RefusesAFileItCannotVerify(string fileName, string content, string status)
        {
            // A null file name becomes missing.xml, which is never written, so the first row sends
            // a path that does not exist.
            var path = Path.Combine(m_Server.Home, fileName ?? "missing.xml");
            // Only rows with content create their file, and they create it directly in HOME.
            if (content != null)
            {
                File.WriteAllText(path, content);
            }

            using var pipe = m_Server.Connect();
            // JObject builds the request so that the path is escaped as JSON requires, including
            // the backslashes of a Windows path.
            var response = pipe.SendJson(new JObject { ["MessageType"] = "LicenseImportRequest", ["LicensePath"] = path }.ToString());

            Assert.Equal(400, (int)response["ResponseCode"]);
            Assert.Contains(status, (string)response["ResponseStatus"]);
            // Searches all of HOME for files with the same name. Any match other than the file
            // written here would mean the refused license was copied somewhere.
            Assert.DoesNotContain(Directory.GetFiles(m_Server.Home, Path.GetFileName(path), SearchOption.AllDirectories), copy => copy != path);
        }

        [Fact]
        public void MultiStatusRequests_AnswerOneSubStatusPerLicenseOrGroup()
        {
            using var pipe = SignedIn();

            // With no LicenseTypes, the V2 update covers every license type. It answers 207 with
            // one result per type.
            var update = pipe.SendJson("{\"MessageType\":\"UpdateLicenseRequestV2\"}");
            var returnV1 = pipe.SendJson("{\"MessageType\":\"ReturnEntitlementGroupRequest\",\"EntitlementGroupIds\":[\"unknown-group\"]}");
            var returnV2 = pipe.SendJson("{\"MessageType\":\"ReturnEntitlementGroupRequestV2\",\"EntitlementGroupIds\":[\"unknown-group\"]}");

            Assert.Equal(207, (int)update["ResponseCode"]);
            // Turning Results into an Id-to-StatusCode map makes the check independent of entry
            // order. A duplicate Id would make ToDictionary throw, which also fails the test.
            var subStatuses = update["Results"].ToDictionary(r => (string)r["Id"], r => (int)r["StatusCode"]);
            // The entitlements code matches the 403 refusal of the single update, and the floating
            // code matches the 415 given when floating licensing is off.
            Assert.Equal(new Dictionary<string, int> { ["ulf"] = 1404, ["entitlements"] = 403, ["floating"] = 415 }, subStatuses);
            Assert.Equal(207, (int)returnV1["ResponseCode"]);
            // V1 lists results under ReturnEntitlementGroupResults keyed by EntitlementGroupId,
            // while V2 uses Results keyed by Id. Both answer 1404 for an unknown group.
            Assert.Equal(("unknown-group", 1404), ((string)returnV1["ReturnEntitlementGroupResults"][0]["EntitlementGroupId"], (int)returnV1["ReturnEntitlementGroupResults"][0]["StatusCode"]));
            Assert.Equal(207, (int)returnV2["ResponseCode"]);
            Assert.Equal(("unknown-group", 1404), ((string)returnV2["Results"][0]["Id"], (int)returnV2["Results"][0]["StatusCode"]));
        }

        [Fact]
        public void ReturnLicense_DestroysOnlyTheSessionOfAnEditorHandshake()
        {
            using var hub = m_Server.Connect();
            using var editor = m_Server.Connect();
            // A Hub handshake at 1.6 on one connection and an Editor 2019.4 handshake at 1.0 on
            // the other. Only the second should count as an Editor session.
            hub.SendJson("{\"MessageType\":\"HandshakeRequest\",\"ProtocolVersion\":\"1.6\",\"UserAgent\":\"UnityHub/3.0\"}");
            editor.SendJson("{\"MessageType\":\"HandshakeRequest\",\"ProtocolVersion\":\"1.0\",\"UserAgent\":\"UnityEditor/2019.4\"}");

            // The Hub connection gets 502 with a warning that other Editors may still use the
            // license, so no license is returned for it.
            var notAnEditorSession = hub.SendJson("{\"MessageType\":\"ReturnLicenseRequest\"}");
            var editorSession = editor.SendJson("{\"MessageType\":\"ReturnLicenseRequest\"}");

            Assert.Equal(502, (int)notAnEditorSession["ResponseCode"]);
            Assert.Contains("Other Editor(s) may be using the current license", (string)notAnEditorSession["ResponseStatus"]);
            // The Editor connection's own session is destroyed with 200 and a fixed status text.
            Assert.Equal((200, "License session destroyed."), ((int)editorSession["ResponseCode"], (string)editorSession["ResponseStatus"]));
        }

        [Fact]
        public void ActivationRequests_WriteTheirFile()
        {
            using var pipe = m_Server.Connect();
            // The ALF path lies in a subfolder of HOME, and the response must echo it exactly.
            var alfPath = Path.Combine(m_Server.Home, "requests", "ulf.alf");
            // Manual activation is given a folder rather than a file. The server chooses the file
            // name inside it, which is why the check below only compares the start of the path.
            var folder = Path.Combine(m_Server.Home, "manual");

            var alf = pipe.SendJson(new JObject { ["MessageType"] = "AlfGenerationRequest", ["FilePath"] = alfPath, ["UnityVersion"] = "6000.0.1f1" }.ToString());
            var manual = pipe.SendJson(new JObject { ["MessageType"] = "ManualLicenseActivationRequest", ["FilePath"] = folder, ["ProductName"] = "Unity", ["ProductVersion"] = "6000.0.1f1" }.ToString());

            // Both writes answer 201, and the check then looks on disk for the file named in each
            // response.
            Assert.Equal((201, alfPath), ((int)alf["ResponseCode"], (string)alf["FilePath"]));
            Assert.True(File.Exists(alfPath));
            Assert.Equal(201, (int)manual["ResponseCode"]);
            Assert.StartsWith(folder, (string)manual["FilePath"]);
            Assert.True(File.Exists((string)manual["FilePath"]));
        }

        /// <summary>
        /// A connection whose first request hands over an access token, as the Hub does.
        /// </summary>
        private PipeClient SignedIn()
        {
            // Each call opens a new connection that belongs to the caller, who disposes it with
            // using.
            var pipe = m_Server.Connect();
            var answer = pipe.SendJson("{\"MessageType\":\"AccessTokenRequest\",\"Value\":\"token\",\"Expiration\":0}");
            // Asserting here makes a failed sign-in fail at its cause, instead of later as an
            // unexpected 401.
            Assert.Equal(("AccessTokenResponse", 200), ((string)answer["MessageType"], (int)answer["ResponseCode"]));
            return pipe;
        }
    }
}

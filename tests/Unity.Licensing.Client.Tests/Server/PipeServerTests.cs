/*
 * Runs the built program as a separate process with no command and a pipe name, inside a
 * ClientProcess that supplies its own HOME, config and HTTP host. One test checks that a second
 * instance on the same pipe exits at once, that typed requests are answered, and that the server
 * exits with Success after its last client leaves. Another checks that an unusable pipe name fails
 * with its own exit code. A third checks that the server downloads the services config and the
 * PACL in the background.
 */
using Unity.Licensing.Client.Tests.Client;
using Unity.Licensing.Ipc.Messages;
using Xunit;

namespace Unity.Licensing.Client.Tests.Server
{
    /// <summary>
    /// The built program run with no command: one instance per pipe, answers over the pipe, shuts down after the last client.
    /// </summary>
    public class PipeServerTests
    {
        [Fact]
        public void Server_AnswersOverThePipe_RefusesASecondInstance_AndShutsDownAfterTheLastClientLeaves()
        {
            using var client = new ClientProcess();
            // A 0.2 second shut-down delay lets the server exit soon after the connection below is
            // closed.
            client.WriteConfig(client.UserConfigFolder, ServerFixture.Config(client.Url, 0.2));
            var pipeName = ServerFixture.NewPipeName();
            using var server = client.StartServer("--namedPipe", pipeName);

            // A second process with the same pipe name, started while the first is running, must
            // refuse to start.
            var second = client.Run("--namedPipe", pipeName);

            Assert.Equal((int)ExitCode.InstanceAlreadyRunning, second.ExitCode);
            Assert.Contains("Another instance of Unity.Licensing.Client is already running.", second.Output);
            // The connection is scoped so that it closes before the wait for shut-down begins.
            using (var pipe = new PipeClient(pipeName))
            {
                // Send(object) serializes and deserializes with the project's serializer, so the
                // answers come back as typed responses.
                var handshake = Assert.IsType<HandshakeResponse>(pipe.Send(new HandshakeRequest { Id = "1", ProtocolVersion = "1.6", UserAgent = "ServerTests/1.0" }));
                var entitlements = Assert.IsType<EntitlementsResponse>(pipe.Send(new EntitlementsRequest { Id = "2", Entitlements = new[] { "com.unity.editor.ui" } }));

                Assert.Equal((200, "1", "1.6"), (handshake.ResponseCode, handshake.Id, handshake.ProtocolVersion));
                Assert.False(string.IsNullOrEmpty(handshake.SessionId));
                Assert.Equal(Environment.MachineName, handshake.Context["DeviceName"]);
                Assert.Equal((200, "2"), (entitlements.ResponseCode, entitlements.Id));
                Assert.Contains("com.unity.editor.ui", entitlements.Entitlements.Keys);
            }

            // Closing the only client starts the shut-down delay, after which the server should
            // exit on its own.
            Assert.True(server.WaitForExit(30_000), "the server did not shut down after its last client left");
            Assert.Equal((int)ExitCode.Success, server.ExitCode);
            Assert.Contains("Shut down.", server.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void Server_WhosePipeCannotBeCreated_FailsWithItsExitCode_AndShutsDown()
        {
            using var client = new ClientProcess();
            client.WriteConfig(client.UserConfigFolder, ServerFixture.Config(client.Url, 0));

            // A blank pipe name cannot become a pipe, so start-up fails, yet "Shut down." is still
            // printed.
            var run = client.Run("--namedPipe", " ");

            Assert.Equal((int)ExitCode.MultiClientPipeServerStartFailed, run.ExitCode);
            Assert.Contains("Shut down.", run.Output);
        }

        [Fact]
        public void Server_BackgroundWork_DownloadsTheServicesConfigAndThePacl()
        {
            using var client = new ClientProcess();
            client.WriteConfig(client.UserConfigFolder, ServerFixture.Config(client.Url, 0));
            client.ServeDownloads();
            // The server writes the downloaded config here, under the user config folder.
            var cachedConfig = Path.Combine(client.UserConfigFolder, "services-config.production.json");

            using var server = client.StartServer("--namedPipe", ServerFixture.NewPipeName());
            try
            {
                // Polls for up to 30 seconds until each file holds a text that only the downloaded
                // content contains.
                Assert.True(SpinWait.SpinUntil(() => Holds(cachedConfig, "packageAccessControlListUpdateIntervalHours")
                    && Holds(client.LocalPaclFile, "com.unity.sample.downloaded-package"), 30_000), "the config and the PACL were not downloaded");
            }
            finally
            {
                // The server is killed in finally, so it never outlives the test, even when the
                // wait fails.
                server.Kill(true);
                server.WaitForExit();
            }

            // A file that does not exist yet, or is locked while being written, counts as not yet
            // holding the text.
            static bool Holds(string path, string text)
            {
                try
                {
                    return File.ReadAllText(path).Contains(text);
                }
                catch (IOException)
                {
                    return false;
                }
            }
        }
    }
}

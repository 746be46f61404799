using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json.Linq;
using Unity.Licensing.Client.Tests.Client;
using Unity.Licensing.Ipc;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Tests.Server
{
    /// <summary>
    /// One client connection to the server's API pipe, speaking the project's framing.
    /// </summary>
    internal sealed class PipeClient : IDisposable
    {
        private readonly NamedPipeClientStream m_Pipe;
        private readonly IAsyncEnumerator<byte[]> m_Messages;

        public PipeClient(string pipeName)
        {
            // CurrentUserOnly requires the server pipe to belong to the same user.
            m_Pipe = new NamedPipeClientStream(".", PlatformHelper.GetServerPipePath(pipeName), PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            // Throws if the server is not listening within 10 s.
            m_Pipe.Connect(10_000);
            m_Messages = m_Pipe.GetMessagesAsync().GetAsyncEnumerator();
        }

        public byte[] Send(byte[] request)
        {
            m_Pipe.WriteMessage(request);
            // One enumerator for the whole connection keeps frames in order. Each Send takes the
            // next frame as its answer, so any unrequested message would be read as the response.
            var next = m_Messages.MoveNextAsync().AsTask();
            // A false MoveNext means the pipe closed, which is treated like a timeout.
            if (!next.Wait(30_000) || !next.Result)
            {
                throw new TimeoutException("The server sent no response to: " + Encoding.UTF8.GetString(request));
            }

            return m_Messages.Current;
        }

        public object Send(object message)
        {
            var bytes = Send(new JsonSerializer().Serialize(message));
            return new JsonSerializer().Deserialize(bytes, 0, bytes.Length);
        }

        public JObject SendJson(string json) => JObject.Parse(Encoding.UTF8.GetString(Send(Encoding.UTF8.GetBytes(json))));

        public void Dispose() => m_Pipe.Dispose();
    }

    /// <summary>
    /// One server (the built client with no command) with its own HOME and pipe, for a whole test class. A connection
    /// is kept open for the class's life, so the server shuts itself down (auto shut-down delay 0) once it is closed.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly ClientProcess m_Client = new ClientProcess();
        private readonly Process m_Server;
        private readonly PipeClient m_KeepAlive;

        public ServerFixture()
        {
            // Delay 0 makes the server exit as soon as its last client leaves.
            m_Client.WriteConfig(m_Client.UserConfigFolder, Config(m_Client.Url, 0));
            m_Server = m_Client.StartServer("--namedPipe", PipeName);
            // Opened last and held until Dispose. Without it, the server would exit when the first
            // test's connection closed.
            m_KeepAlive = new PipeClient(PipeName);
        }

        public string PipeName { get; } = NewPipeName();

        public string Home => m_Client.Home;

        internal PipeClient Connect() => new PipeClient(PipeName);

        /// <summary>
        /// Services-config members pointing every host at the stand-in; no licensingServiceBaseUrl, so floating licensing is off.
        /// </summary>
        internal static string Config(string url, double autoShutdownDelaySeconds) =>
            $"\"servicesConfigBaseUrl\":\"{url}\",\"packageAccessControlListBaseUrl\":\"{url}\",\"license\":\"{url}\",\"genesisBaseUrl\":\"{url}\",\"autoShutdownDelaySeconds\":{autoShutdownDelaySeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

        /// <summary>
        /// A fresh GUID per server keeps concurrent servers from sharing a pipe.
        /// </summary>
        internal static string NewPipeName() => "ulc-test-" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // Closing the keep-alive lets the server shut itself down; Kill is only the fallback
            // after 30 s.
            m_KeepAlive.Dispose();
            if (!m_Server.WaitForExit(30_000))
            {
                m_Server.Kill(true);
            }

            m_Server.Dispose();
            m_Client.Dispose();
        }
    }
}

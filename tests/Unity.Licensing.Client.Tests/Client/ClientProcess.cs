/*
 * Runs the client and, if asked, a local licensing server as child .NET processes, each using a
 * fresh temporary folder as HOME. The constructor picks a free loopback port and starts the server
 * on it. It waits for the server's first output line, then writes a user services-config that
 * points every service base URL at that server. Run and StartServer both launch through Start,
 * which sets HOME and clears the XDG overrides, so the client finds its config and licence folders
 * inside Home. Dispose kills the server and deletes Home, so each instance must be disposed when
 * its test ends.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Unity.Licensing.Client.Tests.Client
{
    /// <summary>
    /// Runs the built client (Unity.Licensing.Client.dll) as a child process with its own HOME; optionally starts the
    /// licensing server stand-in on a free 127.0.0.1 port, serving the files of <see cref="ServedFolder"/>, and points the user
    /// services-config at it.
    /// </summary>
    internal sealed class ClientProcess : IDisposable
    {
        /// <summary>
        /// Null when constructed without a licensing server; Dispose checks for that before killing
        /// it.
        /// </summary>
        private readonly Process m_Server;

        public ClientProcess(bool withLicensingServer = true)
        {
            if (!withLicensingServer)
            {
                // Without a server, Url stays null and no user services-config is written.
                return;
            }

            // Binding to port 0 makes the OS choose a free loopback port. The listener is stopped
            // at once so the server process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The port and served folder are the server's two arguments. ServedFolder is only
            // created by ServeDownloads, so the server can start before any served file exists.
            m_Server = Start("LicensingServer.dll", port.ToString(), ServedFolder);
            // Blocks until the server prints its first line. Null means stdout ended first, that
            // is, the server exited, and its stderr then goes into the exception.
            if (m_Server.StandardOutput.ReadLine() == null)
            {
                throw new InvalidOperationException($"The licensing server stand-in did not start on port {port}: {m_Server.StandardError.ReadToEnd()}");
            }

            // Url is set only after the server has confirmed it started.
            Url = $"http://127.0.0.1:{port}";
            // All four base URLs name the same server. WriteConfig adds the surrounding braces, so
            // the result is one JSON object.
            WriteConfig(UserConfigFolder, $"\"licensingServiceBaseUrl\":\"{Url}\",\"servicesConfigBaseUrl\":\"{Url}\",\"packageAccessControlListBaseUrl\":\"{Url}\",\"genesisBaseUrl\":\"{Url}\"");
        }

        /// <summary>
        /// Base URL of the licensing server stand-in (null without it).
        /// </summary>
        public string Url { get; }

        /// <summary>
        /// The auto-property initializer runs before the constructor body, so Home and the paths
        /// derived from it already exist when the constructor starts the server.
        /// </summary>
        public string Home { get; } = Directory.CreateTempSubdirectory("ulc-cli-").FullName;

        /// <summary>
        /// The stand-in's download folder (empty until <see cref="ServeDownloads"/>): <c>/production</c> and <c>/production.xml</c>.
        /// </summary>
        public string ServedFolder => Path.Combine(Home, "served");

        // UnityPaths on Linux: user folder ~/.config/unity3d/Unity, common folder ~/.local/share/unity3d/Unity
        public string UserConfigFolder => Path.Combine(Home, ".config", "unity3d", "Unity", "config");
        public string CommonConfigFolder => Path.Combine(Home, ".local", "share", "unity3d", "Unity", "config");
        /// <summary>
        /// The client's local package access control list file, under the same user folder as
        /// UserConfigFolder.
        /// </summary>
        public string LocalPaclFile => Path.Combine(Home, ".config", "unity3d", "Unity", "licenses", "packages", "packageAccessControlList.xml");

        /// <summary>
        /// jsonMembers is raw JSON member text without braces. It is not escaped, so any values
        /// must already be valid JSON.
        /// </summary>
        public void WriteConfig(string folder, string jsonMembers)
        {
            // Creates the folder first; any existing services-config.json in it is overwritten.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "services-config.json"), "{" + jsonMembers + "}");
        }

        /// <summary>
        /// Serves a production services-config and a PACL (revision 2, above the bundled one) listing <c>com.unity.sample.downloaded-package</c>.
        /// </summary>
        public void ServeDownloads()
        {
            // production holds a services-config JSON that sets a PACL update interval of 2 hours;
            // production.xml holds the PACL with one licensed package.
            Directory.CreateDirectory(ServedFolder);
            File.WriteAllText(Path.Combine(ServedFolder, "production"), "{\"packageAccessControlListUpdateIntervalHours\":2}");
            File.WriteAllText(Path.Combine(ServedFolder, "production.xml"), "<PackageAccessControlList><Revision>2</Revision><Version>1.0</Version>"
                + "<Expiration>2036-01-01T00:00:00Z</Expiration><LicensedPackages><Package Id=\"com.unity.sample.downloaded-package\" /></LicensedPackages></PackageAccessControlList>");
        }

        /// <summary>
        /// Runs the client to completion and returns its exit code together with its stdout
        /// followed by its stderr.
        /// </summary>
        public (int ExitCode, string Output) Run(params string[] args)
        {
            using var process = Start("Unity.Licensing.Client.dll", args);
            // Both pipes are drained at the same time before waiting, so a child that fills one
            // pipe's buffer cannot stall while the test waits for it to exit.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // Waits at most 60 000 ms; on timeout the whole process tree is killed before
            // throwing.
            if (!process.WaitForExit(60_000))
            {
                process.Kill(true);
                throw new TimeoutException($"Unity.Licensing.Client {string.Join(" ", args)} did not exit within 60 s");
            }

            // stderr is appended after stdout as a block, not interleaved in the order it was
            // written.
            return (process.ExitCode, output.Result + error.Result);
        }

        /// <summary>
        /// Starts the client in the background and returns once it prints "Waiting for clients to connect on".
        /// </summary>
        public Process StartServer(params string[] args)
        {
            // Unlike Run, the returned process belongs to the caller, who must kill and dispose
            // it.
            var process = Start("Unity.Licensing.Client.dll", args);
            // Reads stdout on a pool thread so the wait below can time out. Lines before the ready
            // line are discarded.
            var ready = Task.Run(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Waiting for clients to connect on"))
                {
                }
                // False when stdout ended before the ready line appeared, meaning the process
                // exited.
                return line != null;
            });
            // Fails when no ready line arrives within 60 s or the stream ends first; in both cases
            // the process tree is killed.
            if (!ready.Wait(60_000) || !ready.Result)
            {
                process.Kill(true);
                throw new InvalidOperationException($"The client server did not start: {process.StandardError.ReadToEnd()}");
            }

            return process;
        }

        private Process Start(string dll, params string[] args)
        {
            // Uses the dotnet host named in DOTNET_HOST_PATH when that variable is set, otherwise
            // whatever dotnet is on PATH.
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Home,
            };
            // The DLL is resolved in the test assembly's output folder, so the client and server
            // assemblies must be copied there.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }

            // HOME points at the temporary folder. XDG_CONFIG_HOME and XDG_DATA_HOME are removed
            // so the per-user paths fall under ~/.config and ~/.local/share of that folder,
            // matching the folder properties above.
            info.Environment["HOME"] = Home;
            info.Environment.Remove("XDG_CONFIG_HOME");
            info.Environment.Remove("XDG_DATA_HOME");
            return Process.Start(info);
        }

        public void Dispose()
        {
            if (m_Server != null)
            {
                // Kill(true) ends the server's whole tree. WaitForExit lets it release its files
                // before Home is deleted.
                m_Server.Kill(true);
                m_Server.WaitForExit();
                m_Server.Dispose();
            }

            // Only IOException is ignored, so a folder that is still in use does not fail the
            // test; other exceptions propagate.
            try
            {
                Directory.Delete(Home, true);
            }
            catch (IOException)
            {
            }
        }
    }
}

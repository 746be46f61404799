/*
 * Tests a Linux service registration that writes a systemd unit file through a writer and runs
 * systemctl commands through a command service. Fakes record the written lines and the commands,
 * so no unit file is written and no command runs. Argument checks come first: null or empty
 * arguments throw ArgumentNullException, and a missing executable folder throws
 * DirectoryNotFoundException. The main test checks the unit file's path and lines, the commands in
 * order, and a report built from each command's exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.Linux;
using Xunit;

namespace Unity.Licensing.Client.Tests.Foundation
{
    public class PlatformUtilitiesTests
    {
        [Theory]
        [InlineData(null, "desc", "ok")]
        [InlineData("svc", "", "ok")]
        [InlineData("svc", "desc", null)]
        public void LinuxServiceRegistration_RejectsMissingArguments(string name, string description, string executable)
        {
            var registration = new LinuxServiceRegistration("bob", new FakeWriter(), new FakeCmdService());
            // The rows pass a null name, an empty description or a null path. Each must throw
            // ArgumentNullException, the empty description included.
            var executablePath = executable == null ? null : Path.Combine(Path.GetTempPath(), "licensing-server");

            Assert.Throws<ArgumentNullException>(() => registration.Register(name, description, executablePath));
        }

        [Fact]
        public void LinuxServiceRegistration_RejectsAMissingExecutableFolder()
        {
            var registration = new LinuxServiceRegistration("bob", new FakeWriter(), new FakeCmdService());
            // A random folder name that is never created, so the folder check fails.
            var executablePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "licensing-server");

            Assert.Throws<DirectoryNotFoundException>(() => registration.Register("svc", "desc", executablePath));
        }

        [Theory]
        [InlineData(0, 0, 0, "Done", "Done", "licensing-server.service has been successfully created and running.")]
        [InlineData(1, 1, 1, "ERROR: Enabling service failed: no systemd", "ERROR: Starting service failed: no systemd", "ERROR: Service is not running. Check server logs.")]
        public void LinuxServiceRegistration_WritesTheUnitFileAndReportsEachStep(int enableCode, int startCode, int statusCode,
            string enableReport, string startReport, string statusReport)
        {
            var writer = new FakeWriter();
            var cmdService = new FakeCmdService(enableCode, startCode, statusCode);
            // The file name contains a space, which is why the ExecStart line must quote the path.
            var executablePath = Path.Combine(Path.GetTempPath(), "licensing server");
            var registration = new LinuxServiceRegistration("bob", writer, cmdService);

            var report = registration.Register("Licensing-Server", "Unity licensing server", executablePath);

            // The name is lowercased: "Licensing-Server" gives licensing-server.service, and the
            // same form is used for the syslog identifier and the systemctl arguments.
            Assert.Equal("/etc/systemd/system/licensing-server.service", writer.Path);
            Assert.Contains("Description=Unity licensing server", writer.Lines);
            Assert.Contains($"ExecStart=/usr/bin/env \"{executablePath}\"", writer.Lines);
            Assert.Contains("SyslogIdentifier=licensing-server", writer.Lines);
            Assert.Contains("User=bob", writer.Lines);
            // Exactly three section headers, in this order; any other line starting with "[" fails
            // this assertion.
            Assert.Equal(new[] { "[Unit]", "[Service]", "[Install]" }, Array.FindAll(writer.Lines, l => l.StartsWith("[")));
            // Three commands in order: enable, start, then a status check one second later that
            // greps for "active (running)".
            Assert.Equal(new[]
            {
                "systemctl enable 'licensing-server'",
                "systemctl start 'licensing-server'",
                "sleep 1; systemctl status 'licensing-server' | grep -A3 \"active (running)\""
            }, cmdService.Commands);
            // Each report line ends in a newline, hence the empty last element after Split. Exit
            // code 0 appends "Done"; a non-zero code appends an ERROR line with the command's
            // output, and a failed status check gives its own message.
            Assert.Equal(new[]
            {
                "Enabling service to start automatically after (re)boot ... " + enableReport,
                "Starting service ... " + startReport,
                statusReport,
                string.Empty
            }, report.Split(Environment.NewLine));
        }

        /// <summary>
        /// Records the last path and lines written instead of touching the disk.
        /// </summary>
        private class FakeWriter : IWriter
        {
            public string Path { get; private set; }
            public string[] Lines { get; private set; }

            public void Write(string path, string[] lines)
            {
                Path = path;
                Lines = lines;
            }
        }

        private class FakeCmdService : ICmdService
        {
            private readonly Queue<int> m_ExitCodes;

            public FakeCmdService(params int[] exitCodes)
            {
                // With no codes given, as in the argument tests, the queue starts empty.
                m_ExitCodes = new Queue<int>(exitCodes);
            }

            public List<string> Commands { get; } = new List<string>();

            public int RunInBash(string cmd, out string output)
            {
                Commands.Add(cmd);
                // Codes are used one per command in call order: enable, start, status. Once the
                // queue is empty, each further command gets 0.
                var exitCode = m_ExitCodes.Count > 0 ? m_ExitCodes.Dequeue() : 0;
                // A non-zero exit code yields "no systemd" as output, which the report quotes
                // after "failed: ".
                output = exitCode == 0 ? string.Empty : "no systemd";
                return exitCode;
            }
        }
    }
}

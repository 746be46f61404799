/*
 * Installs a program as a systemd service and reports how it went. It writes a unit file under
 * /etc/systemd/system, then runs systemctl enable, systemctl start and a status check through the
 * bash runner, adding one line per step to a text report. Only argument validation throws; a
 * failing systemctl step is recorded in the report, and the later steps still run. The service
 * name is lower-cased for the unit file name, the syslog identifier and the commands, while the
 * description and executable path go into the unit file as given.
 */
using System;
using System.IO;
using System.Text;


namespace Unity.Licensing.Platform.Linux
{
    public class LinuxServiceRegistration : IServiceRegistration
    {
        private string m_UserName;
        private IWriter m_Writer;
        private ICmdService m_CmdService;

        public LinuxServiceRegistration(string userName,
            IWriter writer,
            ICmdService cmdService)
        {
            m_UserName = userName;
            m_Writer = writer;
            m_CmdService = cmdService;
        }

        public string Register(string serviceName, string serviceDescription, string serverExecutablePath)
        {
            if (string.IsNullOrEmpty(serviceName))
                throw new ArgumentNullException("serviceName should not be empty");

            if (string.IsNullOrEmpty(serviceDescription))
                throw new ArgumentNullException("serviceDescription should not be empty");

            if (string.IsNullOrEmpty(serverExecutablePath))
                throw new ArgumentNullException("serverExecutablePath should not be empty");

            // Only the executable's directory must exist, not the file itself; a bare file name
            // has an empty directory part and fails this check.
            if (!Directory.Exists(Path.GetDirectoryName(serverExecutablePath)))
                throw new DirectoryNotFoundException("serverExecutablePath should exist");

            StringBuilder sb = new StringBuilder();
            string serviceNameLowerInvariant = serviceName.ToLowerInvariant();
            // Lower-casing comes first, so "MyServer" gives the unit file myserver.service and the
            // commands address 'myserver'.
            string quotedServiceName = QuoteForBash(serviceNameLowerInvariant);

            var systemdUnitFile = new[]
            {
                "[Unit]",
                @"Description=" + serviceDescription,
                string.Empty,
                "[Service]",
                "Type=simple",
                "ExecStart=/usr/bin/env \"" + serverExecutablePath + "\"",
                "Restart=always",
                "RestartSec=10",
                "KillSignal=SIGINT",
                "SyslogIdentifier=" + serviceNameLowerInvariant,
                "User=" + m_UserName,
                "Environment=ASPNETCORE_ENVIRONMENT=Production",
                string.Empty,
                "[Install]",
                "WantedBy=multi-user.target",
            };
            string systemUnitName = serviceNameLowerInvariant + ".service";
            string systemdUnitFilePath = Path.Combine("/etc/systemd/system", systemUnitName);
            m_Writer.Write(systemdUnitFilePath, systemdUnitFile);

            sb.Append("Enabling service to start automatically after (re)boot ... ");
            var errors = string.Empty;
            if (m_CmdService.RunInBash($"systemctl enable {quotedServiceName}", out errors) != 0)
            {
                sb.AppendLine("ERROR: Enabling service failed: " + errors);
            }
            else
            {
                sb.AppendLine("Done");
            }

            sb.Append("Starting service ... ");
            if (m_CmdService.RunInBash($"systemctl start {quotedServiceName}", out errors) != 0)
            {
                sb.AppendLine("ERROR: Starting service failed: " + errors);
            }
            else
            {
                sb.AppendLine("Done");
            }

            // grep exits non-zero when no line matches "active (running)", so a non-zero result
            // means the unit is not running one second after start.
            if (m_CmdService.RunInBash($"sleep 1; systemctl status {quotedServiceName} | grep -A3 \"active (running)\"", out errors) != 0)
            {
                sb.AppendLine("ERROR: Service is not running. Check server logs.");
            }
            else
            {
                sb.AppendLine($"{systemUnitName} has been successfully created and running.");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Wraps the value in single quotes so bash takes it literally; each embedded quote is
        /// closed, escaped and reopened, so it's becomes 'it'\''s'.
        /// </summary>
        private static string QuoteForBash(string value)
        {
            return "'" + value.Replace("'", "'\\''") + "'";
        }
    }
}

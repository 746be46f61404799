using System;
using System.Diagnostics;
using System.IO;
using System.Linq;


namespace Unity.Licensing.Platform
{
    public static class PlatformHelper
    {
        private const string k_WindowsPipeDirectory = @"\\.\pipe\";

        // Where .NET puts a named pipe (a Unix domain socket) whose name is not an absolute path
        private const string k_UnixPipePrefix = "CoreFxPipe_";

        public static IRuntimeInfo RuntimeInfo { get; } = new RuntimeInfo();

        /// <summary>
        /// Gets where the pipe of the given name lives: \\.\pipe\name on Windows,
        /// the Unix domain socket file elsewhere.
        /// </summary>
        public static string GetPipeFullPath(string pipeName)
        {
            if (RuntimeInfo.IsWindows)
                return k_WindowsPipeDirectory + pipeName;

            return Path.IsPathRooted(pipeName) ? pipeName : Path.Combine(Path.GetTempPath(), k_UnixPipePrefix + pipeName);
        }

        /// <summary>
        /// Gets the name given to the pipe streams so that they open the pipe at <see cref="GetPipeFullPath"/>.
        /// </summary>
        public static string GetServerPipePath(string pipeName)
        {
            return RuntimeInfo.IsWindows ? pipeName : GetPipeFullPath(pipeName);
        }

        public static bool PipeIsAlreadyOpened(string pipeName)
        {
            if (RuntimeInfo.IsWindows)
                return Directory.GetFiles(k_WindowsPipeDirectory).Contains(GetPipeFullPath(pipeName), StringComparer.OrdinalIgnoreCase);

            return File.Exists(GetPipeFullPath(pipeName));
        }

        /// <summary>
        /// Drops the administrators' ownership of a directory the client created: the current user becomes its owner (Windows only).
        /// </summary>
        /// <returns>The exit code of the ownership change, <c>null</c> where no change is made (Linux, macOS).</returns>
        public static int? DropDirectoryOwnership(string dir)
        {
            if (!RuntimeInfo.IsWindows)
                return null;

            var startInfo = new ProcessStartInfo("icacls")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add(dir);
            startInfo.ArgumentList.Add("/setowner");
            startInfo.ArgumentList.Add(Environment.UserDomainName + "\\" + Environment.UserName);
            startInfo.ArgumentList.Add("/T");
            startInfo.ArgumentList.Add("/C");
            startInfo.ArgumentList.Add("/Q");

            using var process = Process.Start(startInfo);
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}

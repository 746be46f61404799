using System;
using System.Linq;
using System.Runtime.InteropServices;


namespace Unity.Licensing.Platform
{
    /// <summary>
    /// macOS calls that run a tool with administrator rights (the user is asked to authorize).
    /// </summary>
    public static class OsxNativeBindings
    {
        private const string k_SecurityLibrary = "/System/Library/Frameworks/Security.framework/Security";
        private const int k_AuthorizationFlagDefaults = 0;

        [DllImport(k_SecurityLibrary)]
        private static extern int AuthorizationCreate(IntPtr rights, IntPtr environment, int flags, out IntPtr authorization);

        [DllImport(k_SecurityLibrary)]
        private static extern int AuthorizationExecuteWithPrivileges(IntPtr authorization, [MarshalAs(UnmanagedType.LPUTF8Str)] string pathToTool, int options,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPUTF8Str)] string[] arguments, IntPtr communicationsPipe);

        [DllImport(k_SecurityLibrary)]
        private static extern int AuthorizationFree(IntPtr authorization, int flags);

        /// <summary>
        /// Creates a directory that everyone may write.
        /// </summary>
        /// <returns>0 on success, an error code otherwise.</returns>
        public static int CreateLicenseDirectory(string path)
        {
            var errorCode = ExecuteWithPrivilege("/bin/mkdir", new[] { "-p", path });
            return errorCode != 0 ? errorCode : ExecuteWithPrivilege("/bin/chmod", new[] { "777", path });
        }

        /// <returns>0 on success, an error code otherwise.</returns>
        public static int ExecuteWithPrivilege(string binPath, string[] args)
        {
            var errorCode = AuthorizationCreate(IntPtr.Zero, IntPtr.Zero, k_AuthorizationFlagDefaults, out var authorization);
            if (errorCode != 0)
                return errorCode;

            try
            {
                // the argument list is null-terminated
                return AuthorizationExecuteWithPrivileges(authorization, binPath, k_AuthorizationFlagDefaults, args.Append(null).ToArray(), IntPtr.Zero);
            }
            finally
            {
                AuthorizationFree(authorization, k_AuthorizationFlagDefaults);
            }
        }
    }
}

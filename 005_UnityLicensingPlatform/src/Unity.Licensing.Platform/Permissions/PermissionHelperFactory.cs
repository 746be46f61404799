/*
 * Chooses the permission helper for the running OS from IRuntimeInfo. It checks Windows, then
 * Linux, then macOS, so the first true flag wins. A new helper is built on each call, and no match
 * throws PlatformNotSupportedException naming OSVersion.
 */
using System;


namespace Unity.Licensing.Platform.Permissions
{
    public class PermissionHelperFactory : IPermissionHelperFactory
    {
        private readonly IRuntimeInfo m_RuntimeInfo;

        public PermissionHelperFactory(IRuntimeInfo runtimeInfo)
        {
            m_RuntimeInfo = runtimeInfo;
        }

        public IPermissionHelper Create()
        {
            if (m_RuntimeInfo.IsWindows)
                return new WindowsPermissionHelper();

            if (m_RuntimeInfo.IsLinux)
                return new UnixPermissionHelper();

            if (m_RuntimeInfo.IsOSX)
                return new OsxPermissionHelper();

            throw new PlatformNotSupportedException("Unknown platform: " + m_RuntimeInfo.OSVersion);
        }
    }
}

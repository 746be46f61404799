/*
 * Passes directory ownership changes to PlatformHelper, which changes ownership on Windows only.
 */
namespace Unity.Licensing.Platform
{
    public class PlatformPermissionService : IPlatformPermissionService
    {
        public int? DropDirectoryOwnership(string dir)
        {
            return PlatformHelper.DropDirectoryOwnership(dir);
        }
    }
}

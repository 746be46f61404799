/*
 * Interface for dropping administrator ownership of a directory the client created.
 */
namespace Unity.Licensing.Platform
{
    public interface IPlatformPermissionService
    {
        /// <inheritdoc cref="PlatformHelper.DropDirectoryOwnership"/>
        int? DropDirectoryOwnership(string dir);
    }
}

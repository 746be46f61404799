using Unity.Licensing.Infrastructure;


namespace Unity.Licensing.Platform.Permissions
{
    /// <summary>
    /// Creates files and folders that every user may write, on one platform.
    /// </summary>
    public interface IPermissionHelper
    {
        bool CheckIfEveryoneHasWritePermissions(string path);

        /// <summary>
        /// The elevated variants report failure as a Result. The two Set...Permissions methods at
        /// the end return nothing.
        /// </summary>
        Result CreateFolderWithElevatedPermissions(string folderPath);

        Result CreateFileWithElevatedPermissions(string filePath);

        Result SetFolderPermissionWithElevatedPermissions(string folderPath);

        Result SetFilePermissionWithElevatedPermissions(string filePath);

        void SetFolderPermissions(string folderPath);

        void SetFilePermissions(string filePath);
    }
}

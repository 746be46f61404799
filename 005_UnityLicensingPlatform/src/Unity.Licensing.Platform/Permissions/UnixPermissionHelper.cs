/*
 * Linux permission helper: the elevated-permission members do nothing and report success. The
 * folder and file setters give the path rwxrwxrwx through File.SetUnixFileMode unless all nine
 * bits are already present.
 */
using System.IO;
using Unity.Licensing.Infrastructure;
using Result = Unity.Licensing.Infrastructure.Result;


namespace Unity.Licensing.Platform.Permissions
{
    public class UnixPermissionHelper : IPermissionHelper
    {
        /// <summary>
        /// Equals mode 0777; the check below needs all nine bits, so 0755 reports false.
        /// </summary>
        private const UnixFileMode k_FullReadWriteFileMode = UnixFileMode.OtherExecute | UnixFileMode.OtherWrite | UnixFileMode.OtherRead |
            UnixFileMode.GroupExecute | UnixFileMode.GroupWrite | UnixFileMode.GroupRead |
            UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead;

        public bool CheckIfEveryoneHasWritePermissions(string path)
        {
            var unixFileModes = File.GetUnixFileMode(path);
            return unixFileModes.HasFlag(k_FullReadWriteFileMode);
        }

        public Result CreateFolderWithElevatedPermissions(string folderPath)
        {
            return Result.Ok();
        }

        public Result CreateFileWithElevatedPermissions(string filePath)
        {
            return Result.Ok();
        }

        public Result SetFolderPermissionWithElevatedPermissions(string folderPath)
        {
            return Result.Ok();
        }

        public Result SetFilePermissionWithElevatedPermissions(string filePath)
        {
            return Result.Ok();
        }

        public void SetFolderPermissions(string folderPath)
        {
            SetPermission(folderPath);
        }

        public void SetFilePermissions(string filePath)
        {
            SetPermission(filePath);
        }

        /// <summary>
        /// SetUnixFileMode replaces the whole mode, so a path at 0755 ends at exactly 0777;
        /// skipping the call when all bits are already set avoids a needless write.
        /// </summary>
        private void SetPermission(string path)
        {
            if (!CheckIfEveryoneHasWritePermissions(path))
                File.SetUnixFileMode(path, k_FullReadWriteFileMode);
        }
    }
}

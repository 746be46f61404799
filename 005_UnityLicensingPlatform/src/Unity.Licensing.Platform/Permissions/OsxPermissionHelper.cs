/*
 * Handles macOS permissions on license files and folders. Elevated operations call
 * OsxNativeBindings to run a privileged process, then poll for up to 2000 ms until the path's mode
 * shows the others-write bit. Plain operations set the mode to rwxrwxrwx with
 * File.SetUnixFileMode, and only when not every one of those nine bits is already set.
 */
using System.IO;
using System.Threading;
using Unity.Licensing.Infrastructure;
using Result = Unity.Licensing.Infrastructure.Result;


namespace Unity.Licensing.Platform.Permissions
{
    public class OsxPermissionHelper : IPermissionHelper
    {
        /// <summary>
        /// All nine read, write and execute bits for user, group and others, the same as chmod 777.
        /// </summary>
        private const UnixFileMode k_FullReadWriteFileMode = UnixFileMode.OtherExecute | UnixFileMode.OtherWrite | UnixFileMode.OtherRead |
            UnixFileMode.GroupExecute | UnixFileMode.GroupWrite | UnixFileMode.GroupRead |
            UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead;

        public bool CheckIfEveryoneHasWritePermissions(string path)
        {
            var unixFileModes = File.GetUnixFileMode(path);
            // HasFlag needs every bit of the mask, so mode 0775 gives false and 0777 gives true.
            return unixFileModes.HasFlag(k_FullReadWriteFileMode);
        }

        public Result CreateFolderWithElevatedPermissions(string folderPath)
        {
            var errorCode = OsxNativeBindings.CreateLicenseDirectory(folderPath);
            if (errorCode == 0)
            {
                // We need to wait for the privileged process to finish,
                // wait for a maximum of 2 seconds, this is arbitrary, if it takes longer, then something is wrong in the privileged process
                var succeeded = SpinWait.SpinUntil(() => HasWriteAccess(folderPath), 2000);
                // A timeout means the directory was created but its mode never gained the
                // others-write bit.
                if (!succeeded)
                    return Result.Fail($"Failed to set permissions on the directory: {folderPath}");

                return Result.Ok();
            }

            return Result.Fail($"Failed to create directory: {folderPath}, errorCode {errorCode}");
        }

        public Result CreateFileWithElevatedPermissions(string filePath)
        {
            // Success rests only on touch's returned code; unlike the other elevated calls there
            // is no polling, and no mode is changed here.
            var errCode = OsxNativeBindings.ExecuteWithPrivilege("/usr/bin/touch", new[] { filePath });
            if (errCode == 0)
                return Result.Ok();

            return Result.Fail($"Failed to set permissions on the file: {filePath}, errorCode {errCode}");
        }

        public Result SetFolderPermissionWithElevatedPermissions(string folderPath)
        {
            if (TrySetWritePermissionWithElevatedPrivilege(folderPath, out var errorMsg))
                return Result.Ok();

            return Result.Fail(errorMsg);
        }

        public Result SetFilePermissionWithElevatedPermissions(string filePath)
        {
            if (TrySetWritePermissionWithElevatedPrivilege(filePath, out var errorMsg))
                return Result.Ok();

            return Result.Fail(errorMsg);
        }

        public void SetFolderPermissions(string folderPath)
        {
            SetPermission(folderPath);
        }

        public void SetFilePermissions(string filePath)
        {
            SetPermission(filePath);
        }

        private void SetPermission(string path)
        {
            if (!CheckIfEveryoneHasWritePermissions(path))
                File.SetUnixFileMode(path, k_FullReadWriteFileMode);
        }

        /// <summary>
        /// Runs chmod 777 with privilege. A non-zero code returns false with the code's text as the
        /// message; otherwise success depends on the others-write bit appearing within 2000 ms.
        /// </summary>
        private bool TrySetWritePermissionWithElevatedPrivilege(string path, out string errorMsg)
        {
            errorMsg = null;
            string[] arguments = new[] { "777", path };
            var code = OsxNativeBindings.ExecuteWithPrivilege("/bin/chmod", arguments);
            if (code != 0)
            {
                errorMsg = code.ToString();
                return false;
            }

            // We need to wait for the privileged process to finish,
            // wait for a maximum of 2 seconds, this is arbitrary, if it takes longer, then something is wrong in the privileged process
            var succeeded = SpinWait.SpinUntil(() => HasWriteAccess(path), 2000);
            if (!succeeded)
                errorMsg = "Permission on the path: \"" + path + "\" cannot be set properly";

            return succeeded;
        }

        /// <summary>
        /// Tests only the others-write bit, so mode 0666 passes here, though
        /// CheckIfEveryoneHasWritePermissions reports false for it.
        /// </summary>
        private static bool HasWriteAccess(string pathname)
        {
            var unixFileModes = File.GetUnixFileMode(pathname);
            return unixFileModes.HasFlag(UnixFileMode.OtherWrite);
        }
    }
}

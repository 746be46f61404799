/*
 * Makes a file and its folder exist with the permissions applied by the permission helper, in four
 * steps: create the folder, set folder permissions, create the file, set file permissions. Each
 * step first tries the plain operation. If that fails, it logs a warning and retries with the
 * helper's elevated variant. A failed elevated result is returned at once and ends the sequence.
 * Only when all steps pass does the method return Ok.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform.FileSystem;
using Unity.Licensing.Platform.Permissions;


namespace Unity.Licensing.Platform
{
    public class PermissionService : IPermissionService
    {
        private readonly IFileSystem m_FileSystem;
        private readonly IPermissionHelper m_PermissionHelper;
        private readonly ILogger<PermissionService> m_Logger;

        public PermissionService(IFileSystem fileSystem, IPermissionHelper permissionHelper, ILogger<PermissionService> logger)
        {
            m_FileSystem = fileSystem;
            m_PermissionHelper = permissionHelper;
            m_Logger = logger;
        }

        public Result EnsureFileAndFolderExistWithPermission(string filePath)
        {
            var folderPath = Path.GetDirectoryName(filePath);
            if (!m_FileSystem.DirectoryExists(folderPath))
            {
                // Only UnauthorizedAccessException is retried with elevation. Other errors from
                // creating the folder reach the caller.
                try
                {
                    m_FileSystem.DirectoryCreateDirectory(folderPath);
                }
                catch (UnauthorizedAccessException ex)
                {
                    m_Logger.LogWarning("Unable to create {FolderPath}, retrying with elevated permissions: {Message}", folderPath, ex.Message);
                    var createFolderResult = m_PermissionHelper.CreateFolderWithElevatedPermissions(folderPath);
                    if (!createFolderResult.Success)
                        return createFolderResult;
                }
            }

            try
            {
                // This runs even when the folder already existed, so an existing folder's
                // permissions are also updated. Any exception here, not only an access error,
                // leads to the elevated call.
                m_PermissionHelper.SetFolderPermissions(folderPath);
            }
            catch (Exception ex)
            {
                m_Logger.LogWarning("Unable to set permissions on {FolderPath}, retrying with elevated permissions: {Message}", folderPath, ex.Message);
                var folderPermissionResult = m_PermissionHelper.SetFolderPermissionWithElevatedPermissions(folderPath);
                if (!folderPermissionResult.Success)
                    return folderPermissionResult;
            }

            if (!m_FileSystem.FileExists(filePath))
            {
                try
                {
                    // An empty file is written so that the next step has a file to set permissions
                    // on.
                    m_FileSystem.WriteAllText(filePath, string.Empty);
                }
                catch (UnauthorizedAccessException ex)
                {
                    m_Logger.LogWarning("Unable to create {FilePath}, retrying with elevated permissions: {Message}", filePath, ex.Message);
                    var createFileResult = m_PermissionHelper.CreateFileWithElevatedPermissions(filePath);
                    if (!createFileResult.Success)
                        return createFileResult;
                }
            }

            try
            {
                m_PermissionHelper.SetFilePermissions(filePath);
            }
            catch (Exception ex)
            {
                m_Logger.LogWarning("Unable to set permissions on {FilePath}, retrying with elevated permissions: {Message}", filePath, ex.Message);
                // As the last step, the elevated result is returned directly, whether it succeeded
                // or failed.
                return m_PermissionHelper.SetFilePermissionWithElevatedPermissions(filePath);
            }

            return Result.Ok();
        }
    }
}

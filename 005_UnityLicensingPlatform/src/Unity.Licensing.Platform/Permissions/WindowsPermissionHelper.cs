/*
 * Windows permission helper built on NTFS access rules for the Everyone group (WorldSid). The
 * check looks for an Allow rule granting exactly FullControl to Everyone on a directory. The
 * setters add such a rule either to a folder, inheritable by its contents, or to a single file.
 * The elevated-permission members do nothing and report success.
 */
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Result = Unity.Licensing.Infrastructure.Result;


namespace Unity.Licensing.Platform.Permissions
{
    public class WindowsPermissionHelper : IPermissionHelper
    {
        public bool CheckIfEveryoneHasWritePermissions(string path)
        {
            // WorldSid identifies Everyone by SID rather than by a display name that varies with
            // the system language; a well-known SID like this needs no domain.
            var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            return CheckDirectorySecurity(path, everyoneSid, FileSystemRights.FullControl, AccessControlType.Allow);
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
            var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            AddDirectorySecurity(folderPath, everyoneSid, FileSystemRights.FullControl, AccessControlType.Allow);
        }

        public void SetFilePermissions(string filePath)
        {
            var everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            AddFileSecurity(filePath, everyoneSid, FileSystemRights.FullControl, AccessControlType.Allow);
        }

        private static bool CheckDirectorySecurity(string directoryPath,
            SecurityIdentifier account,
            FileSystemRights rights,
            AccessControlType controlType)
        {
            var directoryInfo = new DirectoryInfo(directoryPath);
            var directorySecurity = directoryInfo.GetAccessControl();
            // Both explicit and inherited rules are read, with identities expressed as SIDs, so
            // the comparison below works on SID strings rather than account names.
            var rules = directorySecurity.GetAccessRules(true, true, typeof(SecurityIdentifier))
                .Cast<FileSystemAccessRule>();
            // Rights must equal FullControl exactly, so an Everyone rule granting only Modify, or
            // a Deny rule, does not count.
            return rules.Any(rule => rule.IdentityReference.Value == account.Value &&
                rule.AccessControlType == controlType && rule.FileSystemRights == rights);
        }

        /// <summary>
        /// Reads the directory's current ACL, adds one rule and writes the whole ACL back.
        /// ObjectInherit and ContainerInherit with no propagation flags make the rule reach the
        /// folder, its files and all nested subfolders, including ones created later.
        /// </summary>
        public static void AddDirectorySecurity(string directoryPath,
            SecurityIdentifier account,
            FileSystemRights rights,
            AccessControlType controlType)
        {
            var directoryInfo = new DirectoryInfo(directoryPath);
            var directorySecurity = directoryInfo.GetAccessControl();
            // Add the new rule to the directory security object.
            directorySecurity.AddAccessRule(new FileSystemAccessRule(account, rights,
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                    PropagationFlags.None, controlType));
            // Save the modified security back to the directory.
            directoryInfo.SetAccessControl(directorySecurity);
        }

        /// <summary>
        /// Same read, add and write-back sequence for one file; the rule carries no inheritance
        /// flags because a file has no children.
        /// </summary>
        public static void AddFileSecurity(string filePath,
            SecurityIdentifier account,
            FileSystemRights rights,
            AccessControlType controlType)
        {
            var fileInfo = new FileInfo(filePath);
            var fileSecurity = fileInfo.GetAccessControl();
            // Add the new rule to the file security object.
            fileSecurity.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));
            // Save the modified security back to the file
            fileInfo.SetAccessControl(fileSecurity);
        }
    }
}

using Unity.Licensing.Infrastructure;


namespace Unity.Licensing.Platform
{
    public interface IPermissionService
    {
        /// <summary>
        /// Makes sure a file and its folder exist and that everyone may write them.
        /// </summary>
        Result EnsureFileAndFolderExistWithPermission(string filePath);
    }
}

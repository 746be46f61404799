namespace Unity.Licensing.Platform.Permissions
{
    public interface IPermissionHelperFactory
    {
        /// <summary>
        /// Creates the permission helper of the running platform.
        /// </summary>
        IPermissionHelper Create();
    }
}

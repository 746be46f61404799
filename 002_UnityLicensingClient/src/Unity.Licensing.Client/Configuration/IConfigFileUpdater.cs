namespace Unity.Licensing.Client.Configuration
{
    /// <summary>
    /// Changes values of a configuration file.
    /// </summary>
    public interface IConfigFileUpdater
    {
        IConfigFileUpdater AddOrUpdate(string key, object value);

        bool TrySave(out string errorMessage);
    }
}

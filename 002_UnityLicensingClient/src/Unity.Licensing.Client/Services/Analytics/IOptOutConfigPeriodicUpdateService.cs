namespace Unity.Licensing.Client.Services.Analytics
{
    /// <summary>
    /// Periodically stores the user's analytics opt-out status in the user services configuration.
    /// </summary>
    public interface IOptOutConfigPeriodicUpdateService
    {
        /// <summary>
        /// Begins the periodic updates. The executor calls it once at startup.
        /// </summary>
        void Start();
    }
}

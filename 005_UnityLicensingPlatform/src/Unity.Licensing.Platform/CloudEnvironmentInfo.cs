namespace Unity.Licensing.Platform
{
    /// <summary>
    /// The cloud environment the client talks to, given as "name" or "name-extension" (e.g. "production-china").
    /// </summary>
    public class CloudEnvironmentInfo
    {
        private const string k_DefaultEnvironment = "production";
        private const char k_ExtensionSeparator = '-';

        public CloudEnvironmentInfo(string environment)
        {
            FullName = string.IsNullOrWhiteSpace(environment) ? k_DefaultEnvironment : environment.Trim();
            var separatorIndex = FullName.IndexOf(k_ExtensionSeparator);
            Name = separatorIndex < 0 ? FullName : FullName.Substring(0, separatorIndex);
            Extension = separatorIndex < 0 ? string.Empty : FullName.Substring(separatorIndex + 1);
        }

        /// <summary>
        /// The environment name, e.g. "production".
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The environment extension, e.g. "china", or an empty string.
        /// </summary>
        public string Extension { get; }

        /// <summary>
        /// The environment as given, e.g. "production-china".
        /// </summary>
        public string FullName { get; }
    }
}

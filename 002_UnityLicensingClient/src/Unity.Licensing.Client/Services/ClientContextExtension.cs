using System.Collections.Generic;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Services
{
    public static class ClientContextExtension
    {
        /// <summary>
        /// The context values sent to the licensing server with floating license requests.
        /// </summary>
        public static IDictionary<string, string> GetContextForFloatingLicense(this IContextProvider contextProvider)
        {
            return contextProvider.Dump();
        }
    }
}

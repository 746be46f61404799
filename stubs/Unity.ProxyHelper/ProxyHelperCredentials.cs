// Stand-in for Unity.ProxyHelper (Unity's proxy credential helper, not served): this machine has no stored proxy credentials.
using System;
using System.Net;

namespace Unity.ProxyHelper
{
    /// <summary>
    /// Proxy credentials stored for the user; there are none here.
    /// </summary>
    public class ProxyHelperCredentials : ICredentials
    {
        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return null;
        }
    }
}

// Stand-in for Unity.ProxyHelper (Unity's proxy credential helper, not served): it has no credential store of its own and
// hands on the user and password written in the proxy URL of HTTPS_PROXY, HTTP_PROXY or ALL_PROXY (either case).
using System;
using System.Net;

namespace Unity.ProxyHelper
{
    /// <summary>
    /// Proxy credentials for the user: those of the proxy environment variable whose URL has the asked-for host and port.
    /// </summary>
    public class ProxyHelperCredentials : ICredentials
    {
        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            foreach (var name in new[] { "HTTPS_PROXY", "https_proxy", "HTTP_PROXY", "http_proxy", "ALL_PROXY", "all_proxy" })
            {
                if (Uri.TryCreate(Environment.GetEnvironmentVariable(name), UriKind.Absolute, out var proxy)
                    && proxy.UserInfo.Length > 0
                    && string.Equals(proxy.Host, uri.Host, StringComparison.OrdinalIgnoreCase)
                    && proxy.Port == uri.Port)
                {
                    var userInfo = proxy.UserInfo.Split(':', 2);
                    return new NetworkCredential(Uri.UnescapeDataString(userInfo[0]), userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : string.Empty);
                }
            }

            return null;
        }
    }
}

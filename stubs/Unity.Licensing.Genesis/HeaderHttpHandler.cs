// Stand-in for Unity.Licensing.Genesis (client of the Genesis cloud sign-in and licence service, not served): only the members the client uses.
using System;

namespace Unity.Licensing.Genesis
{
    /// <summary>
    /// Holds the access token (and its expiry) last handed over by the Editor or Hub.
    /// </summary>
    public class HeaderHttpHandler
    {
        public static (string, DateTime) TokenInfo { get; set; }
    }
}

/*
 * Stateless helpers that report facts about the machine and the running program. They give the MAC
 * addresses of its network interfaces, check that a string is an absolute http or https address,
 * and give the product name and version of the entry assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;


namespace Unity.Licensing.Platform
{
    public static class CommonUtils
    {
        /// <summary>
        /// Gets the MAC addresses of the network interfaces (loopback excluded), as colon separated hex pairs.
        /// </summary>
        public static IEnumerable<string> GetMacAddresses()
        {
            // Empty and all-zero addresses are dropped. The bytes 00 1A 2B 3C 4D 5E become
            // "00:1a:2b:3c:4d:5e". Distinct removes an address reported by several interfaces, and
            // ToList takes the list once, not on each enumeration.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().GetAddressBytes())
                .Where(bytes => bytes.Length > 0 && bytes.Any(b => b != 0))
                .Select(bytes => string.Join(":", bytes.Select(b => b.ToString("x2"))))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Checks that <paramref name="url"/> is an absolute http(s) url.
        /// </summary>
        public static bool TryGetValidServiceUrl(string url, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(url))
                return false;

            // The input is trimmed first, so padded input passes. An absolute uri with another
            // scheme, such as ftp or file, or with no host, is rejected and leaves uri null.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var candidate)
                || (candidate.Scheme != Uri.UriSchemeHttp && candidate.Scheme != Uri.UriSchemeHttps)
                || string.IsNullOrEmpty(candidate.Host))
                return false;

            uri = candidate;
            return true;
        }

        public static string GetCurrentAssemblyProductVersion()
        {
            return GetProductAndVersionFromAssembly().Item2;
        }

        /// <summary>
        /// Gets the product name and the product version of the running program.
        /// </summary>
        public static (string, string) GetProductAndVersionFromAssembly()
        {
            // GetEntryAssembly can be null, for example when called from unmanaged code, so the
            // executing assembly is used instead.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name;
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly.GetName().Version?.ToString();
            return (product, version);
        }
    }
}

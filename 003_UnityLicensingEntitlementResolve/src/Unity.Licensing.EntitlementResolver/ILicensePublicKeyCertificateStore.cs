/*
 * Supplies the public certificates that ULF and entitlement licence signatures are verified
 * against.
 */
using System.Security.Cryptography.X509Certificates;

namespace Unity.Licensing.EntitlementResolver;

public interface ILicensePublicKeyCertificateStore
{
    X509Certificate2 UlfLicensePublicCertificate { get; }

    X509Certificate2 UnityPublicCertificate { get; }
}

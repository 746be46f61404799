/*
 * Loads the public certificate embedded in the assembly on first access and keeps it until
 * disposal.
 */
#nullable enable
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using JetBrains.Annotations;

namespace Unity.Licensing.EntitlementResolver;

public sealed class LicensePublicKeyCertificateStore : ILicensePublicKeyCertificateStore, IDisposable
{
    public const string UnityPublicCertificateName = "Unity.cer";

    private X509Certificate2? m_UnityPublicCertificate;

    /// <summary>
    /// Both properties share one cached field, so whichever is read first loads the certificate and
    /// both return that same instance.
    /// </summary>
    public X509Certificate2 UlfLicensePublicCertificate =>
        m_UnityPublicCertificate ??= LoadEmbeddedCertificate(UnityPublicCertificateName);

    public X509Certificate2 UnityPublicCertificate =>
        m_UnityPublicCertificate ??= LoadEmbeddedCertificate(UnityPublicCertificateName);

    [PublicAPI]
    public static X509Certificate2 LoadEmbeddedCertificate(string path, string? password = null)
    {
        // The resource name is resolved relative to this type's namespace; the ! assumes the
        // resource exists.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(LicensePublicKeyCertificateStore), path)!;
        using var memoryStream = new MemoryStream();
        stream.CopyTo(memoryStream);

        return new X509Certificate2(memoryStream.GetBuffer(), password);
    }

    public void Dispose()
    {
        // Disposes the shared instance, so certificates returned by either property become
        // unusable.
        m_UnityPublicCertificate?.Dispose();
    }
}

/*
 * Checks that loading a license file refuses content whose XML signature does not verify against
 * the embedded public certificate, and also refuses text that is not XML or carries no signature.
 * Each test writes its own temp file, and Dispose deletes it. A helper signs the XML with an
 * enveloped signature using a key made in the test.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Xunit;

namespace Unity.Licensing.Client.Tests.EntitlementResolver
{
    public sealed class UnityLicenseTests : IDisposable
    {
        /// <summary>
        /// A license body with one group, one context entry and one entitlement. The first test
        /// signs it with a key other than the embedded certificate's.
        /// </summary>
        private const string k_License =
            "<License Type=\"Floating\" LeaseToken=\"token-1\">" +
            "<EntitlementGroup Id=\"group-1\" ProductName=\"Unity Pro\" ValidFrom=\"2026-01-01T00:00:00Z\" ValidTo=\"2099-01-01T00:00:00Z\">" +
            "<Context Key=\"EnvironmentUser\" Value=\"alice\" />" +
            "<Entitlement Id=\"com.unity.editor.ui\" Count=\"2\" />" +
            "</EntitlementGroup>" +
            "</License>";

        /// <summary>
        /// A unique file name for each test instance. xUnit creates a new instance per test, so
        /// tests never share a file.
        /// </summary>
        private readonly string m_Path = Path.Combine(Path.GetTempPath(), $"license-{Guid.NewGuid():N}.xml");
        private readonly X509Certificate2 m_EmbeddedCertificate = new LicensePublicKeyCertificateStore().UnityPublicCertificate;

        /// <summary>
        /// Runs after each test; File.Delete does not throw when the file was never written.
        /// </summary>
        public void Dispose() => File.Delete(m_Path);

        [Fact]
        public void SignedByAnotherKey_IsRefused()
        {
            // throw-away key, in memory only: it is not the key of the embedded Unity certificate
            using var key = RSA.Create(2048);
            // The signature itself is well formed, so the refusal can only come from the key not
            // matching the certificate.
            File.WriteAllText(m_Path, Sign(k_License, key));

            Assert.Throws<InvalidDataException>(() => UnityLicense.GetLicense(m_Path, m_EmbeddedCertificate));
        }

        [Theory]
        [InlineData("this is not xml")]
        [InlineData("<License><EntitlementGroup Id=\"x\" /></License>")] // no signature
        public void MalformedOrUnsigned_IsRefused(string content)
        {
            File.WriteAllText(m_Path, content);

            Assert.Throws<InvalidDataException>(() => UnityLicense.GetLicense(m_Path, m_EmbeddedCertificate));
        }

        private static string Sign(string xml, RSA key)
        {
            // PreserveWhitespace keeps the text exactly as given, so the digest covers the same
            // bytes that are written out.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            var signedXml = new SignedXml(document) { SigningKey = key };
            // An empty URI references the whole document.
            var reference = new Reference(string.Empty);
            // The enveloped transform leaves the Signature element out of the digest, so appending
            // it afterwards does not change what was signed.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            // The signature goes in as the last child of the root element.
            document.DocumentElement!.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            return document.OuterXml;
        }
    }
}

/*
 * Checks parsing of a license file that carries an XML signature. Parsing must refuse a file
 * signed with a key other than the verifying certificate's, an unsigned file, a missing
 * certificate and malformed XML. It also checks that the grace period covers the seven days after
 * the stop date. Documents are built from the schema classes and signed with RSA keys made in the
 * test, and each test's temp file is deleted in Dispose.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Ulf;
using Xunit;

namespace Unity.Licensing.Client.Tests.LicenseFiles
{
    public class UlfLicenseTests : IDisposable
    {
        /// <summary>
        /// A unique .ulf path for each test instance.
        /// </summary>
        private readonly string m_Path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ulf");

        public void Dispose()
        {
            File.Delete(m_Path);
        }

        // Throw-away keys live in memory only; the verifying certificate never belongs to the signing key.
        private static X509Certificate2 NewPublicCertificate(RSA key)
        {
            // Self-signed and valid from a day back to a day ahead, so it is in date while the
            // test runs.
            using var certificate = new CertificateRequest("CN=throw-away", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // Exported as a bare certificate and reloaded, so the returned copy holds only the
            // public key.
            return X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert));
        }

        private static XmlDocument NewUlfDocument(RSA signingKey)
        {
            // The id "Terms" on License is what the signature reference below points at.
            var ulf = new UlfLicenseXml { License = new License { Id = "Terms", Serial = new StringValue { Value = "SC-1234-5678" } } };
            ulf.License.MachineBindings.Add(new Binding { Key = 1, Value = "machine" });
            var document = ulf.ToXmlDocument();
            if (signingKey != null)
            {
                var signedXml = new SignedXml(document) { SigningKey = signingKey };
                // "#Terms" references the element carrying the id "Terms", the License element set
                // above.
                signedXml.AddReference(new Reference("#Terms"));
                signedXml.ComputeSignature();
                document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            }

            return document;
        }

        [Theory]
        [InlineData(true, true)]   // signed, but not by the certificate's key
        [InlineData(false, true)]  // not signed
        [InlineData(true, false)]  // no certificate to verify with
        public void Parse_RefusesLicenceWhoseSignatureDoesNotVerify(bool signed, bool withCertificate)
        {
            using var signingKey = RSA.Create(2048);
            using var otherKey = RSA.Create(2048);
            // A null key leaves the document with no Signature element at all.
            NewUlfDocument(signed ? signingKey : null).Save(m_Path);
            // The certificate may be null; using accepts that and disposes nothing.
            using var certificate = withCertificate ? NewPublicCertificate(otherKey) : null;

            // LicenseFilesMapper reports InvalidDataException as SignatureNotVerified
            Assert.Throws<InvalidDataException>(() => UlfLicense.Parse(m_Path, certificate));
        }

        [Fact]
        public void Parse_RefusesMalformedLicence()
        {
            using var key = RSA.Create(2048);
            // Serial is self-closed but License is never closed, so the text is not well-formed
            // XML.
            File.WriteAllText(m_Path, "<root><License id=\"Terms\"><Serial Value=\"SC\"/></root>");
            using var certificate = NewPublicCertificate(key);

            Assert.ThrowsAny<XmlException>(() => UlfLicense.Parse(m_Path, certificate));
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData(60.0, false)]                  // not yet stopped
        [InlineData(-60.0, true)]                  // stopped an hour ago
        [InlineData(-7 * 24 * 60.0 + 1, true)]     // last minute of the 7-day grace
        [InlineData(-7 * 24 * 60.0 - 1, false)]    // grace is over
        public void IsInGracePeriod_CoversSevenDaysAfterStopDate(double? stopInMinutes, bool expected)
        {
            // An empty string when no stop date is given; the license then has no StopDate and is
            // not in grace.
            var stopDate = stopInMinutes.HasValue ? DateTime.UtcNow.AddMinutes(stopInMinutes.Value).ToString("O") : string.Empty;
            var license = new UlfLicense(new UlfLicenseXml { License = new License { StopDate = new StringValue { Value = stopDate } } });

            // The boundary rows lie one minute either side of 10080 minutes (7 × 24 × 60) before
            // now: -10079 is inside the grace period and -10081 is past it.
            Assert.Equal(expected, license.IsInGracePeriod());
            Assert.Equal(stopInMinutes.HasValue, license.StopDate.HasValue);
        }
    }
}

/*
 * Checks that a package access control list reader refuses an expired list unless expiry is
 * allowed, and refuses an unknown element through schema validation unless validation is off. When
 * reading succeeds, the revision, the expiry flag and the package ids are read back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Schema;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Xunit;

namespace Unity.Licensing.Client.Tests.LicenseFiles
{
    public class PackagesXmlReaderTests
    {
        /// <summary>
        /// Builds a list whose expiry is an offset in days from now, in round-trip format; extra
        /// goes right after Expiration so a row can add an element the schema does not know.
        /// </summary>
        private static string Pacl(int expiresInDays, string extra = "")
        {
            return "<PackageAccessControlList><Revision>4</Revision><Version>1.0</Version>" +
                $"<Expiration>{DateTime.UtcNow.AddDays(expiresInDays):O}</Expiration>{extra}" +
                "<LicensedPackages><Package Id=\"com.unity.a\" /><Package Id=\"com.unity.b\" /></LicensedPackages>" +
                "</PackageAccessControlList>";
        }

        [Theory]
        [InlineData(30, "", false, false, null)]
        [InlineData(-1, "", false, false, typeof(InvalidDataException))]           // expired
        [InlineData(-1, "", true, false, null)]                                     // expired, accepted
        [InlineData(30, "<Unknown />", true, false, typeof(XmlSchemaValidationException))]
        [InlineData(30, "<Unknown />", true, true, null)]                           // validation disabled
        public void Read_RefusesExpiredOrInvalidListsUnlessAllowed(int expiresInDays, string extra, bool canBeExpired, bool disableValidation, Type refusal)
        {
            var reader = new PackagesXmlReader(new PackagesXmlSchemaValidator());
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(Pacl(expiresInDays, extra)));

            // Rows with a refusal type stop after the throw; the others check the parsed content.
            if (refusal != null)
            {
                Assert.Throws(refusal, () => reader.Read(stream, canBeExpired: canBeExpired, disableValidation: disableValidation));
                return;
            }

            var pacl = reader.Read(stream, canBeExpired: canBeExpired, disableValidation: disableValidation);
            Assert.Equal(4UL, pacl.Revision);
            // An expiry one day back reads as expired when accepted, while 30 days ahead does not.
            Assert.Equal(expiresInDays < 0, pacl.IsExpired());
            Assert.Equal(new[] { "com.unity.a", "com.unity.b" }, pacl.LicensedPackages.Select(p => p.Id));
        }
    }
}

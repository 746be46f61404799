/*
 * Loads an entitlement licence XML file, verifies its single enveloped signature against a given
 * certificate, and only then parses the License root into revocations and
 * UnityLicenseEntitlementGroup objects. GetLicense fixes that order: load with DTDs and external
 * resolution off, verify, then parse. Errors from each stage become InvalidDataException with the
 * file path in the message. The helpers read only unqualified child elements and treat an empty
 * attribute as absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using JetBrains.Annotations;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;

namespace Unity.Licensing.EntitlementResolver.License;

/// <summary>
/// An entitlement licence file (<c>*.xml</c>), read only when its XML signature verifies against the Unity public certificate.
/// <code>
/// &lt;License Type="Client|ULF|Assigned|Floating|Borrow" LeaseToken="optional"&gt;
///   &lt;EntitlementGroup Id="group id" ProductName="optional" ValidFrom="optional UTC xs:dateTime" ValidTo="…" UpdateDate="…" SubscriptionEndDate="…"&gt;
///     &lt;Context Key="Legacy.MachineBinding1" Value="…" /&gt;             (zero or more: the bindings the group requires)
///     &lt;Entitlement Id="com.unity.editor.ui" Count="1"&gt;                  (Count defaults to 1)
///       &lt;CustomData&gt;optional, any content&lt;/CustomData&gt;
///     &lt;/Entitlement&gt;
///   &lt;/EntitlementGroup&gt;
///   &lt;Revocation EntitlementGroupId="id of a group withdrawn by this licence" /&gt;   (zero or more)
///   &lt;Signature xmlns="http://www.w3.org/2000/09/xmldsig#"&gt;one enveloped signature, Reference URI="" (the whole document)&lt;/Signature&gt;
/// &lt;/License&gt;
/// </code>
/// A missing Type means Client.
/// </summary>
[PublicAPI]
public class UnityLicense
{
    /// <summary>
    /// Private, so instances come only from GetLicense; EntitlementGroups is set after construction
    /// because each group needs the parsed type and lease token.
    /// </summary>
    private UnityLicense(string path, LicenseType licenseType, string leaseToken, IEnumerable<Revocation> revocations)
    {
        Path = path;
        LicenseType = licenseType;
        LeaseToken = leaseToken;
        Revocations = revocations;
    }

    public string Path { get; }
    public LicenseType LicenseType { get; }
    public string LeaseToken { get; }
    public IEnumerable<Revocation> Revocations { get; }
    public IEnumerable<IEntitlementGroup> EntitlementGroups { get; private set; }

    /// <summary>
    /// Reads the licence at <paramref name="path"/>.
    /// </summary>
    /// <exception cref="InvalidDataException">The file is not well-formed, its signature does not verify against <paramref name="certificate"/>, or a value is invalid.</exception>
    public static UnityLicense GetLicense(string path, X509Certificate2 certificate)
    {
        XmlDocument document;
        try
        {
            document = LoadDocument(path);
        }
        catch (XmlException e)
        {
            // Only malformed XML is wrapped here; a missing or unreadable file fails in
            // XmlReader.Create and its exception propagates unchanged.
            throw new InvalidDataException($"License file {path} is not well-formed XML: {e.Message}", e);
        }

        // Runs before Parse, so no value of a document with a failing signature is read.
        VerifySignature(document, certificate, path);

        try
        {
            // The file's last write time is read once and handed to every group as LastUpdateTime.
            return Parse(document.DocumentElement, path, File.GetLastWriteTimeUtc(path));
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
        {
            // Covers what Enum.Parse and XmlConvert throw on bad values, such as ArgumentException
            // for an unknown Type or FormatException for Count="x"; the InvalidDataException from
            // Required is not among these types and passes through unwrapped.
            throw new InvalidDataException($"License file {path} holds an invalid value: {e.Message}", e);
        }
    }

    private static XmlDocument LoadDocument(string path)
    {
        // With DTDs prohibited and no resolver, entity declarations and external references are
        // refused rather than expanded.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(path, settings);
        // PreserveWhitespace keeps the text as it was signed; dropping whitespace would change
        // what the signature digest is computed over and make CheckSignature fail.
        var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        document.Load(reader);
        return document;
    }

    private static void VerifySignature(XmlDocument document, X509Certificate2 certificate, string path)
    {
        var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        // Exactly one dsig Signature element must exist, and it must be a direct child of the
        // root, as an enveloped signature is.
        if (signatures.Count != 1 || signatures[0].ParentNode != document.DocumentElement)
        {
            throw new InvalidDataException($"License file {path} must hold exactly one signature, under its root element");
        }

        var signedXml = new SignedXml(document);
        try
        {
            signedXml.LoadXml((XmlElement)signatures[0]);
            // A single Reference with URI "" means the signature covers the whole document; any
            // other reference shape is refused, so only whole-document signatures are accepted.
            if (signedXml.SignedInfo.References.Count != 1 || ((Reference)signedXml.SignedInfo.References[0]).Uri != string.Empty)
            {
                throw new InvalidDataException($"License file {path} signature must cover the whole document");
            }

            // The true argument checks only the signature value against the certificate's key,
            // without building or validating a certificate chain.
            if (!signedXml.CheckSignature(certificate, true))
            {
                throw new InvalidDataException($"License file {path} signature could not be verified");
            }
        }
        catch (CryptographicException e)
        {
            // LoadXml and CheckSignature throw CryptographicException on malformed signature
            // markup; it is reported as the same kind of InvalidDataException.
            throw new InvalidDataException($"License file {path} signature could not be verified: {e.Message}", e);
        }
    }

    private static UnityLicense Parse(XmlElement root, string path, DateTime lastUpdateTime)
    {
        // Only LocalName is compared, so the root may be in any namespace, but Children still
        // finds only unqualified child elements.
        if (root.LocalName != "License")
        {
            throw new InvalidDataException($"License file {path} root element must be License");
        }

        var typeText = root.GetAttribute("Type");
        // An empty or missing Type means Client; otherwise the name is matched ignoring case, so
        // "floating" and the alias "Seat" both work, and an unknown name throws ArgumentException.
        var licenseType = typeText.Length == 0 ? LicenseType.Client : Enum.Parse<LicenseType>(typeText, true);
        var leaseToken = NullIfEmpty(root.GetAttribute("LeaseToken"));
        var revocations = Children(root, "Revocation").Select(e => new Revocation(e.GetAttribute("EntitlementGroupId"))).ToList();

        var license = new UnityLicense(path, licenseType, leaseToken, revocations);
        // Every group gets the licence-level type and lease token; ToList builds all groups now,
        // so a bad value throws inside GetLicense's catch rather than during later enumeration.
        license.EntitlementGroups = Children(root, "EntitlementGroup")
            .Select(group => (IEntitlementGroup)new UnityLicenseEntitlementGroup(
                Required(group, "Id", path),
                NullIfEmpty(group.GetAttribute("ProductName")),
                Children(group, "Context").Select(c => new KeyValuePair<string, string>(Required(c, "Key", path), c.GetAttribute("Value"))).ToList(),
                Children(group, "Entitlement").Select(ReadEntitlement(path)).ToList(),
                ReadDate(group, "ValidFrom"),
                ReadDate(group, "ValidTo"),
                ReadDate(group, "UpdateDate"),
                ReadDate(group, "SubscriptionEndDate"),
                licenseType,
                leaseToken,
                path,
                lastUpdateTime))
            .ToList();

        return license;
    }

    private static Func<XmlElement, Entitlement> ReadEntitlement(string path)
    {
        return element =>
        {
            // A missing or empty Count gives 1, "3" gives 3, and "x" or a value beyond int range
            // throws; only the first CustomData child is kept.
            var count = element.GetAttribute("Count");
            return new Entitlement(
                Required(element, "Id", path),
                count.Length == 0 ? 1 : XmlConvert.ToInt32(count),
                Children(element, "CustomData").FirstOrDefault());
        };
    }

    private static IEnumerable<XmlElement> Children(XmlElement parent, string name)
    {
        // Only direct children with no namespace match, so the dsig Signature child and other
        // namespaced elements are skipped.
        return parent.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == name && e.NamespaceURI.Length == 0);
    }

    private static string Required(XmlElement element, string attribute, string path)
    {
        var value = element.GetAttribute(attribute);
        // GetAttribute returns an empty string for a missing attribute, so absent and empty values
        // are both rejected.
        if (value.Length == 0)
        {
            throw new InvalidDataException($"License file {path}: {element.LocalName} lacks attribute {attribute}");
        }

        return value;
    }

    private static DateTime? ReadDate(XmlElement element, string attribute)
    {
        var value = element.GetAttribute(attribute);
        // Parsed as xs:dateTime and converted to UTC, so a value with an offset is shifted to UTC;
        // a missing or empty attribute gives null.
        return value.Length == 0 ? null : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Utc);
    }

    private static string NullIfEmpty(string value)
    {
        return value.Length == 0 ? null : value;
    }
}

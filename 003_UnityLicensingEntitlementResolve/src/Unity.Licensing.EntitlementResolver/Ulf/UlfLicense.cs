using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using JetBrains.Annotations;
using Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;
using Unity.Licensing.EntitlementResolver.License.Xml;

namespace Unity.Licensing.EntitlementResolver.Ulf;

/// <summary>
/// A ULF licence (Unity_lic.ulf, see <see cref="UlfLicenseXml"/>). It stays usable for a grace period of
/// seven days after its <see cref="StopDate"/>.
/// </summary>
[PublicAPI]
public class UlfLicense
{
    private const int k_GracePeriodDays = 7;

    private readonly UlfLicenseXml m_Xml;

    public UlfLicense(UlfLicenseXml xml)
    {
        m_Xml = xml;
        var license = xml.License;
        SerialRaw = license?.Serial?.Value;
        SerialMasked = SerialRaw == null
            ? null
            : new string(SerialRaw.Select((c, i) => i < SerialRaw.Length - 4 && char.IsLetterOrDigit(c) ? 'X' : c).ToArray());
        StartDate = ParseDate(license?.StartDate?.Value);
        StopDate = ParseDate(license?.StopDate?.Value);
        RequiredContext = license?.MachineBindings
            .Select(binding => new KeyValuePair<string, string>("Legacy.MachineBinding" + binding.Key, binding.Value))
            .ToList() ?? new List<KeyValuePair<string, string>>();
        NoHardwareCheck = bool.TryParse(license?.NoHardwareCheck?.Value, out var noHardwareCheck) && noHardwareCheck;
    }

    /// <exception cref="InvalidDataException">The licence is not signed by <paramref name="certificate"/>.</exception>
    public static UlfLicense Parse(string ulfPath, X509Certificate2 certificate)
    {
        using var stream = File.OpenRead(ulfPath);
        var xml = new UlfXmlReader(new UlfLicenseXmlSchemaValidator(certificate)).Read(stream, true, false);
        return new UlfLicense(xml) { Path = ulfPath };
    }

    public string Path { get; private init; }
    public string SerialRaw { get; }
    public string SerialMasked { get; }
    public DateTime? StartDate { get; }
    public DateTime? StopDate { get; }
    public bool NoHardwareCheck { get; }

    /// <summary>
    /// The licence's machine bindings as context values (<c>Legacy.MachineBinding{Key}</c>).
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> RequiredContext { get; }

    public string TimeStamp => m_Xml.TimeStamp?.Value;
    public string TimeStamp2 => m_Xml.TimeStamp2?.Value;

    /// <summary>
    /// The last moment the licence may be used: the end of the grace period, or <c>null</c> if it does not end.
    /// </summary>
    public DateTime? EndOfGracePeriod => StopDate?.AddDays(k_GracePeriodDays);

    public bool IsInGracePeriod()
    {
        var now = DateTime.UtcNow;
        return StopDate < now && now <= EndOfGracePeriod;
    }

    private static DateTime? ParseDate(string value)
    {
        return string.IsNullOrEmpty(value)
            ? null
            : DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }
}

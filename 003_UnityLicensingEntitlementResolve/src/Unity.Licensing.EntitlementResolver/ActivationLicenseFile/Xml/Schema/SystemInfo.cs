namespace Unity.Licensing.EntitlementResolver.ActivationLicenseFile.Xml.Schema;

/// <summary>
/// Descriptive information on the requesting machine and product; it is not part of the signed licence.
/// </summary>
public class SystemInfo
{
    public string ProductName { get; set; }
    public string ProductVersion { get; set; }
    public string ComputerModel { get; set; }
    public string IsoCode { get; set; }
    public string ComputerName { get; set; }
    public string OperatingSystem { get; set; }
    public string ProcessorCount { get; set; }
    public string ProcessorType { get; set; }
    public string UserName { get; set; }
    public string OperatingSystemNumeric { get; set; }
    public string PhysicalMemoryMB { get; set; }
}

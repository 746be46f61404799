/*
 * Deletes license files whose licenses have fully expired and have no revocations. Clean maps the
 * given paths to parsed licenses, keeps those IsExpiredLicenseDeletable accepts, and passes their
 * paths to DeleteFiles, which counts only the files actually removed.
 */
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver.License;

namespace Unity.Licensing.Client.Services.Replication;

public class InactiveLicenseFileCleaner
{
    private readonly ILogger<InactiveLicenseFileCleaner> m_Logger;
    private readonly LicenseFilesMapper m_LicenseFilesMapper;

    public InactiveLicenseFileCleaner(ILogger<InactiveLicenseFileCleaner> logger, LicenseFilesMapper licenseFilesMapper)
    {
        m_Logger = logger;
        m_LicenseFilesMapper = licenseFilesMapper;
    }

    public void Clean(IEnumerable<string> licenseFiles)
    {
        var licenses = m_LicenseFilesMapper.MapLicenseFilesToResult(licenseFiles, true);
        m_Logger.LogInformation("Start cleaning expired and inactive license file(s): " + Environment.NewLine + string.Join(Environment.NewLine, licenses.Licenses.Select(x => x.Path)));

        // This query is lazy, so it is evaluated while DeleteFiles walks the paths.
        var filesToDelete = licenses.Licenses.Where(IsExpiredLicenseDeletable);
        var deletedFiles = DeleteFiles(filesToDelete.Select(l => l.Path), "expired");

        m_Logger.LogInformation("Cleanup finished successfully, deleted {DeletedExpiredFilesCount} expired license file(s)", deletedFiles);
    }

    private int DeleteFiles(IEnumerable<string> filePaths, string reason)
    {
        var count = 0;
        foreach (var filePath in filePaths)
        {
            m_Logger.LogInformation("Deleting {Reason} license file: {FileToDelete}", reason, filePath);

            // A missing file or a failed delete is not counted, so the logged total can be lower
            // than the number of paths.
            if (DeletedFile(filePath))
            {
                count++;
            }
        }
        return count;
    }

    private bool DeletedFile(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            m_Logger.LogWarning(ex, "Unable to delete {FilePath}. This file is ignored", filePath);
            return false;
        }
    }
    
    private static bool IsExpiredLicenseDeletable(UnityLicense license)
    {
        // Licenses with any revocation are always kept.
        if (license.Revocations == null || !license.Revocations.Any())
        {
            // True only when every group both started and ended before now; a license with no
            // entitlement groups also yields true.
            var isAnyEntitlementGroupValid = license.EntitlementGroups.All(x => x.ValidFrom < DateTime.UtcNow && x.ValidTo < DateTime.UtcNow);
            return isAnyEntitlementGroupValid;
        }
        {
            return false;
        }
    }
}

/*
 * Keeps a package access control list available from three sources: an XML resource embedded in
 * the assembly, a cached copy on disk, and remote URLs taken from the configuration. All parsing
 * goes through the injected IPackagesXmlReader. The disk cache is two files, the list XML and the
 * ETag of the response that produced it; the remote fetch writes both and the local getter reads
 * the XML. A remote fetch sends the cached ETag as a conditional GET and, on a fresh 200 response,
 * parses the body before overwriting the cache. TryInitialize creates the cache directory, which
 * the fetch writes into without creating, so it needs to run first.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Unity.Licensing.EntitlementResolver.Package;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Unity.Licensing.EntitlementResolver.Package.Xml.Schema;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Services.Package
{
    /// <summary>
    /// Service that is responsible for managing the <see cref="PackageAccessControlList"/>.
    /// </summary>
    public sealed class PackageService : IPackageService, IDisposable
    {
        readonly ILogger<PackageService> m_Logger;     ///< the logger

        /// <summary>
        /// Last path segment of the cache directory, under "licenses" in the user directory.
        /// </summary>
        internal const string k_PackagesDirectoryName = "packages";
        internal const string k_PackageAccessControlListFileName = "packageAccessControlList.xml";
        /// <summary>
        /// Holds only the raw ETag tag text, written as ASCII, from the last 200 response that
        /// carried one.
        /// </summary>
        internal const string k_PackageAccessControlListEtagFileName = "packageAccessControlList.etag";

        readonly HttpClient m_Client;
        readonly PackageServiceConfiguration m_Config;
        readonly IPackagesXmlReader m_PackagesXmlReader;
        /// <summary>
        /// All three cache paths are fixed in the constructor, so every method of one instance
        /// reads and writes the same files.
        /// </summary>
        readonly string m_PackageAclDir;
        readonly string m_PackageAclFile;
        readonly string m_PackageAclEtag;
        /// <summary>
        /// Fixed manifest resource name; GetBundledPackageAccessControlList throws if it cannot be
        /// read.
        /// </summary>
        readonly string m_BundledPackageAclResourceName;

        /// <summary>
        /// Constructs a new package service with the specified logger, configuration, http client and package XML reader.
        /// </summary>
        public PackageService(
            ILogger<PackageService> logger,
            PackageServiceConfiguration configuration,
            HttpClient httpClient,
            IPackagesXmlReader packagesXmlReader)
        {
            m_Config = configuration ?? throw new ArgumentNullException(nameof(configuration));
            m_Client = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            m_PackagesXmlReader = packagesXmlReader ?? throw new ArgumentNullException(nameof(packagesXmlReader));

            m_Logger = logger;

            // Builds UnityUserDirectory/licenses/packages; the XML and ETag paths below are files
            // inside it.
            m_PackageAclDir = Path.Combine(UnityPaths.UnityUserDirectory, "licenses", k_PackagesDirectoryName);
            m_PackageAclFile = Path.Combine(m_PackageAclDir, k_PackageAccessControlListFileName);
            m_PackageAclEtag = Path.Combine(m_PackageAclDir, k_PackageAccessControlListEtagFileName);
            m_BundledPackageAclResourceName = "Unity.Licensing.Client.bundledPackageAccessControlList.xml";
        }

        /// <summary>
        /// Initializes the services and create the <see cref="k_PackagesDirectoryName"/> directory in the Unity user directory if it does not exist.
        /// </summary>
        /// <param name="errorMessage">The detailed error message during the initialization failure</param>
        /// <returns><c>true</c> on success, <c>false</c> otherwise</returns>
        public bool TryInitialize(out string errorMessage)
        {
            // Left null on success so callers can test it only when the method returns false.
            errorMessage = null;

            // ensure to have the directory created
            if (!Directory.Exists(m_PackageAclDir))
            {
                try
                {
                    Directory.CreateDirectory(m_PackageAclDir);
                    // Runs only when the directory was just created here; an existing directory is
                    // left as it is.
                    PlatformHelper.DropDirectoryOwnership(m_PackageAclDir);
                }
                catch (Exception e)
                {
                    errorMessage = "Error while initializing PackageService. Unable to create local PACL directory: " + e.Message;
                    return false;
                }
            }

            // check if any PACL url available
            if (!m_Config.TryGetPackageAccessControlListUrl(out _)
                && !m_Config.TryGetServerPackageAccessControlListUrl(out _)
                && !m_Config.TryGetGlobalPackageAccessControlListUrl(out _)
                && GetLocalPackageAccessControlList() == null)
            {
                errorMessage = "Error while initializing PackageService. None of the configurations found: packageAccessControlListBaseUrl, license, licensingServiceBaseUrl";
                return false;
            }

            return true;
        }

        /// <inheritdoc cref="IPackageService.GetPaclWithHighestRevision"/>
        public PackageAccessControlList GetPaclWithHighestRevision()
        {
            // The bundled read throws InvalidOperationException on failure, so this method throws
            // too, even when a good local copy exists.
            var bundled = GetBundledPackageAccessControlList();
            var local = GetLocalPackageAccessControlList();
            // A null local makes the lifted comparison false, so the bundled list wins. Example:
            // local revision 5 against bundled 3 returns local; equal revisions return bundled, so
            // local must be strictly newer.
            return (local?.Revision > bundled.Revision) ? local : bundled;
        }

        /// <inheritdoc cref="IPackageService.GetBundledPackageAccessControlList"/>
        public PackageAccessControlList GetBundledPackageAccessControlList()
        {
            try
            {
                _ = Assembly.GetExecutingAssembly().GetManifestResourceNames();
                using (var resStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(m_BundledPackageAclResourceName))
                {
                    // Read with canBeExpired false, unlike the local and remote reads, which pass
                    // true.
                    return m_PackagesXmlReader.Read(resStream, canBeExpired: false, disableValidation: false);
                }
            }
            catch (Exception)
            {
                // Any failure is logged and rethrown as InvalidOperationException, so callers
                // never get a null bundled list.
                m_Logger.LogError("There is no bundled access control list with the current licensing client. Aborting process...");
                throw new InvalidOperationException("There is no bundled access control list with the current licensing client. Aborting process...");
            }
        }

        /// <inheritdoc cref="IPackageService.GetLocalPackageAccessControlList"/>
        public PackageAccessControlList GetLocalPackageAccessControlList()
        {
            // A missing file is a normal null result and is not logged.
            if (!File.Exists(m_PackageAclFile))
                return null;

            try
            {
                using (var stream = File.OpenRead(m_PackageAclFile))
                {
                    var result = m_PackagesXmlReader.Read(stream, canBeExpired: true, disableValidation: false);

                    // An expired list is still returned and only logged as a warning; callers that
                    // care must check IsExpired themselves.
                    if (result.IsExpired())
                    {
                        m_Logger.LogWarning("Local PACL file is expired, expiration date: \"{Expiration:O}\"", result.Expiration);
                    }

                    return result;
                }
            }
            catch (Exception e)
            {
                m_Logger.LogError("Error occurred while reading local PACL: {PackageAclFile}, message: {e.Message}", m_PackageAclFile, e.Message);
                // Read and parse errors are swallowed and logged, so null means either no file or
                // an unusable one.
                return null;
            }
        }

        /// <inheritdoc cref="IPackageService.GetRemotePackageAccessControlList(CancellationToken, bool)"/>
        public async Task<PackageAccessControlList> GetRemotePackageAccessControlList(CancellationToken cancellation, bool disableCache = false)
        {
            // Uses only the packageAccessControlList URL; the server and global URLs checked in
            // TryInitialize are reached only through FindRemotePackageAccessControlList.
            if (!m_Config.TryGetPackageAccessControlListUrl(out var configuredUrl))
            {
                return null;
            }

            return await GetRemotePackageAccessControlList(configuredUrl, cancellation, disableCache);
        }

        /// <inheritdoc cref="IPackageService.FindRemotePackageAccessControlList(CancellationToken, bool)"/>
        public async Task<PackageAccessControlList> FindRemotePackageAccessControlList(CancellationToken cancellation, bool disableCache = false)
        {
            // URLs are tried in the order the configuration returns them and the first non-null
            // list wins; an empty sequence returns null without any request.
            var urls = m_Config.GetPackageAccessControlListFetchingUrls();
            foreach (var url in urls)
            {
                // Each attempt already logs and swallows its own errors, so one failing URL moves
                // on to the next.
                var packageAcl = await GetRemotePackageAccessControlList(url, cancellation, disableCache).ConfigureAwait(false);
                if (packageAcl != null)
                    return packageAcl;
            }

            return null;
        }

        /// <inheritdoc cref="IPackageService.GetRemotePackageAccessControlList(Uri, CancellationToken, bool)"/>
        public async Task<PackageAccessControlList> GetRemotePackageAccessControlList(Uri remoteUri, CancellationToken cancellation, bool disableCache = false)
        {
            m_Logger.LogInformation("Getting PACL from remote uri: \"{RemoteUri}\" ...", remoteUri);

            PackageAccessControlList packageAcl = null;

            using (var request = new HttpRequestMessage(HttpMethod.Get, remoteUri))
            {
                // read the local cached version first
                PackageAccessControlList local = null;
                // With disableCache true the request goes out unconditionally and a 304 reply
                // would return null, since local stays null.
                if (disableCache == false)
                {
                    local = GetLocalPackageAccessControlList();

                    // The ETag is sent only when the cached list is readable and not expired, so
                    // an expired cache always forces a full download.
                    if (File.Exists(m_PackageAclEtag)
                        && local != null
                        && local.IsExpired() == false)
                    {
                        m_Logger.LogInformation("Local PACL revision: {PaclRevision}", local.Revision);

                        // read ETag file
                        try
                        {
                            var etag = await File.ReadAllTextAsync(m_PackageAclEtag, cancellation).ConfigureAwait(false);
                            if (!string.IsNullOrWhiteSpace(etag))
                            {
                                // An empty or whitespace-only ETag file is ignored and the request
                                // stays unconditional.
                                request.Headers.Add("If-None-Match", etag);
                            }

                            if (cancellation.IsCancellationRequested)
                            {
                                return null;
                            }
                        }
                        catch (Exception e)
                        {
                            m_Logger.LogError("An error occurred while reading local ETag file: \"{PackageAclEtag}\", message: {Message}", m_PackageAclEtag, e.Message);
                        }
                    }
                }

                try
                {
                    // send request
                    using var response = await m_Client.SendAsync(request, cancellation).ConfigureAwait(false);

                    if (cancellation.IsCancellationRequested)
                    {
                        return null;
                    }

                    // A 304 hands back the cached list read above, which is the copy whose ETag
                    // made the request conditional.
                    if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        m_Logger.LogInformation("Skipping download. No difference between local and remote ETag (uri: \"{RemoteUri}\", ETag: {request.Headers.IfNoneMatch})", remoteUri, request.Headers.IfNoneMatch);
                        return local;
                    }

                    // Any status other than 200 and 304, including other 2xx codes, is treated as
                    // a failed download.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        m_Logger.LogError("Download failed! uri: \"{RemoteUri}\", status code: {response.StatusCode}", remoteUri, response.StatusCode);
                        return null;
                    }

                    // The ETag is saved before the body is read, so later requests can send it
                    // back as If-None-Match.
                    if (response.Headers.ETag != null)
                    {
                        await File.WriteAllTextAsync(m_PackageAclEtag, response.Headers.ETag.Tag, Encoding.ASCII, cancellation).ConfigureAwait(false);
                        if (cancellation.IsCancellationRequested)
                        {
                            m_Logger.LogInformation("Cancellation has been requested: During writing ETag");
                            return null;
                        }
                    }

                    // read the xml document XML
                    var content = new MemoryStream();
                    try
                    {
                        await response.Content.CopyToAsync(content).ConfigureAwait(false);

                        if (cancellation.IsCancellationRequested)
                        {
                            // Note no logging done: if this was to happen, it would mean it was not initiate by PackageService.
                            return null;
                        }

                        // Rewinds after the copy from the response, which leaves the position at
                        // the end.
                        content.Seek(0, SeekOrigin.Begin);
                        try
                        {
                            packageAcl = m_PackagesXmlReader.Read(content, canBeExpired: true, disableValidation: false);

                            if (cancellation.IsCancellationRequested)
                            {
                                m_Logger.LogInformation("Cancellation has been requested: During reading PACL response");
                                return null;
                            }
                        }
                        catch (Exception e)
                        {
                            // A parse error leaves packageAcl null, which the check below turns
                            // into a logged null result.
                            m_Logger.LogError("An error occurred while reading PACL response, message: {Message}", e.Message);
                        }

                        if (packageAcl == null)
                        {
                            m_Logger.LogError("Could not read PACL response");
                            return null;
                        }

                        // save across to the file...
                        try
                        {
                            // File.Create truncates the old cache file, and it is reached only
                            // after a successful parse, so a bad response leaves the previous file
                            // untouched.
                            await using (var fileStream = File.Create(m_PackageAclFile))
                            {
                                // Rewinds again because the reader has consumed the buffer.
                                content.Seek(0, SeekOrigin.Begin);
                                await content.CopyToAsync(fileStream, cancellation).ConfigureAwait(false);

                                if (cancellation.IsCancellationRequested)
                                {
                                    m_Logger.LogInformation("Cancellation has been requested: During writing PACL");
                                    return null;
                                }

                                m_Logger.LogInformation("New PACL file is written successfully from remote uri: \"{RemoteUri}\"", remoteUri);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed save is only logged; the parsed list is still returned to
                            // the caller.
                            m_Logger.LogError(e, "An error occurred while saving the PACL to local file: \"{PackageAclFile}\"", m_PackageAclFile);
                        }
                    }
                    finally
                    {
                        // done with this
                        await content.DisposeAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    // Network and ETag-write failures land here before any parse, so the method
                    // then returns null.
                    m_Logger.LogError(e, "An error occurred while getting remote PACL file");
                }

                return packageAcl;
            }
        }

        /// <summary>
        /// Disposes resources held by the <see cref="PackageService"/>.
        /// </summary>
        public void Dispose()
        {
            // Disposes the client handed to the constructor, so it must not be used elsewhere
            // after this service is disposed.
            m_Client?.Dispose();
        }
    }
}

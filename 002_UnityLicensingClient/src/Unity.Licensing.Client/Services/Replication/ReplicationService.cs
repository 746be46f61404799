/*
 * Downloads license files from the licensing service and unpacks them into the configured target
 * folder. TryInitialize must succeed first: it validates the configuration and sets the HttpClient
 * base address that the relative sync route depends on. Replicate then builds a client context
 * from the floating-license context, posts it as JSON, checks the response and passes its body, a
 * zip archive, to UncompressZipArchive. Failures of the request, the response checks and the
 * extraction are logged and returned as false rather than thrown.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Server.Shared.Contracts;

// ReSharper disable ConstantNullCoalescingCondition

namespace Unity.Licensing.Client.Services.Replication
{
    /// <inheritdoc cref="IReplicationService"/>
    internal class ReplicationService : IReplicationService
    {
        private readonly ILogger<ReplicationService> m_Logger;
        private readonly ReplicationServiceConfiguration m_ReplicationConfiguration;
        private readonly HttpClient m_HttpClient;
        private readonly IContextProvider m_ContextProvider;

        /// <summary>
        /// <see cref="ReplicationService"/>.
        /// </summary>
        public ReplicationService(
            ILogger<ReplicationService> logger,
            ReplicationServiceConfiguration replicationServiceConfiguration,
            HttpClient httpClient,
            IContextProvider contextProvider)
        {
            m_ReplicationConfiguration = replicationServiceConfiguration;
            m_HttpClient = httpClient;
            m_ContextProvider = contextProvider;
            m_Logger = logger;
        }

        /// <inheritdoc cref="IReplicationService.TryInitialize"/>
        public bool TryInitialize(out string errorMessage)
        {
            // Cleared first so the out parameter is set on every path; IsValid overwrites it with
            // the reason when validation fails.
            errorMessage = null;

            if (!m_ReplicationConfiguration.IsValid(out errorMessage))
            {
                return false;
            }

            // Set only after validation passes. HttpClient does not allow BaseAddress to change
            // once it has sent a request, so this must run before the first Replicate.
            m_HttpClient.BaseAddress = m_ReplicationConfiguration.LicensingServiceBaseUrl;

            return true;
        }

        /// <inheritdoc cref="IReplicationService.Replicate" />
        public async Task<bool> Replicate()
        {
            var context = m_ContextProvider.GetContextForFloatingLicense();

            // When the context holds this key with a null value, the machine key switches to
            // Legacy.MachineBinding1. The change is written into the configuration object itself,
            // so it persists for later calls.
            if (m_ContextProvider.TryGetValue("Legacy.MachineBinding5", out var machineBinding5DeprecatedValue)
                && machineBinding5DeprecatedValue is null)
            {
                m_ReplicationConfiguration.ClientContextConfiguration.MachineIdentifierKey = "Legacy.MachineBinding1";
            }

            var clientContext = new ClientContext(
                m_ReplicationConfiguration.ClientContextConfiguration.UserIdentifierKey,
                m_ReplicationConfiguration.ClientContextConfiguration.MachineIdentifierKey,
                context);

            // An invalid context is rejected before any network call, and the whole context is
            // serialized into the log.
            if (!clientContext.IsValid)
            {
                m_Logger.LogError(
                    "Unable to replicate due to invalid client context: {ClientContext}",
                    Newtonsoft.Json.JsonConvert.SerializeObject(clientContext, Newtonsoft.Json.Formatting.Indented));

                return false;
            }

            using var content = clientContext.CreateJsonRequestContent();

            const string licenseSyncRoute = "/v2/license/sync";

            m_Logger.LogInformation("Syncing entitlements from {SyncRoute}", licenseSyncRoute);

            // Started before the post, so the reported time covers the request, the download and
            // the extraction.
            var timer = Stopwatch.StartNew();

            HttpResponseMessage? response;

            try
            {
                // Only transport failures throw here; an error status code still returns a
                // response, which the checks below handle.
                response = await m_HttpClient.PostAsync(licenseSyncRoute, content);
            }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "Exception caught while trying to sync license files, replication failed");
                return false;
            }

            // Takes ownership of the response so it is disposed on every later return.
            using var disposableResponse = response;
            // PostAsync buffers the body by default, so it can be read here as text for the checks
            // and again below as a stream for extraction.
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                m_Logger.LogError(
                    "Error while sending request to {SyncRoute} ({response.StatusCode}) {ResponseContent}",
                    licenseSyncRoute, response.StatusCode, responseContent);

                return false;
            }

            // A success status with an empty body counts as a failure because there is no archive
            // to unpack.
            if (string.IsNullOrEmpty(responseContent))
            {
                m_Logger.LogError(
                    "Error while reading response from {SyncRoute} ({response.StatusCode}). No content found in the response",
                    licenseSyncRoute, response.StatusCode);

                return false;
            }

            using var contentStream = await response.Content.ReadAsStreamAsync();

            // Any extraction error fails the sync, including an entry that resolves outside the
            // target folder. Files written before the error remain on disk.
            try { await UncompressZipArchive(contentStream, m_ReplicationConfiguration.TargetPath); }
            catch (Exception ex)
            {
                m_Logger.LogError(ex, "Error while un-compressing the response from {SyncRoute}", licenseSyncRoute);
                return false;
            }

            m_Logger.LogInformation(
                "Successfully synced entitlements from {SyncRoute} in {TotalSeconds} seconds",
                licenseSyncRoute,
                timer.Elapsed.TotalSeconds);

            return true;
        }

        /// <summary>
        /// Extract the content to the local file system, so it can be consumed by the floating client.
        /// </summary>
        private async Task UncompressZipArchive(Stream contentStream, string destination)
        {
            m_Logger.LogInformation(
                "Extracting response content to {Destination}",
                destination);

            //If for any reason the destination folder does not exist, create it.
            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }

            using var archive = new ZipArchive(contentStream, ZipArchiveMode.Read);

            var entryCount = archive.Entries.Count;
            var extractedCount = 0;

            // Entry paths are resolved against the full destination path. The prefix ends with a
            // separator so that a sibling folder with a longer name, such as licenses-old next to
            // licenses, does not pass the check.
            var destinationRoot = Path.GetFullPath(destination);
            var destinationPrefix = Path.EndsInDirectorySeparator(destinationRoot)
                ? destinationRoot
                : destinationRoot + Path.DirectorySeparatorChar;

            foreach (var entry in archive.Entries)
            {
                var entryFullPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));

                // An entry such as ../x resolves outside the prefix and aborts the whole
                // extraction; an entry that resolves to the root itself is allowed.
                if (!entryFullPath.StartsWith(destinationPrefix, StringComparison.Ordinal)
                    && !string.Equals(entryFullPath, destinationRoot, StringComparison.Ordinal))
                {
                    throw new IOException(
                        $"Zip archive entry '{entry.FullName}' resolves outside of the destination folder '{destinationRoot}'.");
                }

                // An empty Name means the entry is a directory, so only the folder is created.
                if (entry.Name == string.Empty)
                {
                    Directory.CreateDirectory(entryFullPath);
                }
                else
                {
                    using var entryStream = entry.Open();
                    // FileMode.Create overwrites any existing file with the same name.
                    using var fileStream = new FileStream(entryFullPath, FileMode.Create);
                    await entryStream.CopyToAsync(fileStream);
                    // extractedCount counts only files while entryCount includes directory
                    // entries, so the last "n of m" can be below m.
                    m_Logger.LogInformation("Extracted file {ExtractedCount} of {EntryCount} from zip archive/{FullName} to {FullPath}",
                        ++extractedCount,
                        entryCount,
                        entry.FullName,
                        entryFullPath);
                }
            }
        }
    }
}

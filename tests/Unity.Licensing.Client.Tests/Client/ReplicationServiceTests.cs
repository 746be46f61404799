/*
 * Builds a zip in memory holding a floating/ folder entry and a license.xml file, serves it
 * through FixedAnswerHandler, and checks that ReplicationService extracts it into the configured
 * targetPath. The sync runs twice into the same folder, so extracting over files that already
 * exist must succeed. The target is a temporary folder deleted in finally.
 */
using System.IO.Compression;
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.Client.Tests.EntitlementResolver;
using Xunit;

namespace Unity.Licensing.Client.Tests.Client
{
    /// <summary>
    /// How the archive answered by <c>/v2/license/sync</c> is written to the licence folder.
    /// </summary>
    public class ReplicationServiceTests
    {
        [Fact]
        public async Task Replicate_ExtractsTheArchive_AlsoOverAnEarlierSyncIntoTheSameFolder()
        {
            var target = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var zip = new MemoryStream();
                // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing
                // is what finishes the zip, so ToArray then returns a complete archive.
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
                {
                    // The explicit folder entry means extraction must handle a directory entry as
                    // well as the file inside it.
                    archive.CreateEntry("floating/");
                    using var writer = new StreamWriter(archive.CreateEntry("floating/license.xml").Open());
                    writer.Write("<License />");
                }

                var configuration = new ReplicationServiceConfiguration(new InMemoryServicesConfiguration(
                    ("licensingServiceBaseUrl", "http://127.0.0.1:1/"), ("targetPath", target)));
                var context = new DictionaryContextProvider(new Dictionary<string, string> { ["EnvironmentUser"] = "alice", ["Legacy.MachineBinding5"] = "machine-1" });
                // Each sync builds a fresh service, HttpClient and handler over the same zip
                // bytes.
                for (var sync = 0; sync < 2; sync++)
                {
                    var service = new ReplicationService(NullLogger<ReplicationService>.Instance, configuration,
                        new HttpClient(new FixedAnswerHandler(HttpStatusCode.OK, zip.ToArray())), context);
                    Assert.True(service.TryInitialize(out _));
                    Assert.True(await service.Replicate());
                }

                Assert.Equal("<License />", File.ReadAllText(Path.Combine(target, "floating", "license.xml")));
            }
            finally
            {
                Directory.Delete(target, true);
            }
        }
    }
}

/*
 * Runs the built client as a separate process through ClientProcess and checks, per command-line
 * option, the exit code and the text it prints. Each test makes its own ClientProcess and disposes
 * it by `using`, so no state carries from test to test. Runs on one client share its Home, so a
 * later run sees files an earlier one wrote, as the download-then-show test relies on. Tests with
 * a licensing server expect every server call to be refused, while invalid arguments must fail
 * with their own exit codes.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Unity.Licensing.Client.Tests.Client
{
    /// <summary>
    /// One run of the built program per command family, through MainProgram, each with its own HOME and stand-in port.
    /// </summary>
    public class CliCommandTests
    {
        [Fact]
        public void HelpAndVersion_ExitWithSuccess()
        {
            // Help and version run with no licensing server, so they must succeed without one.
            using var client = new ClientProcess(withLicensingServer: false);

            var help = client.Run("--help");
            var version = client.Run("--version");

            Assert.Equal((int)ExitCode.Success, help.ExitCode);
            Assert.Contains("--showEntitlements", help.Output);
            Assert.Equal((int)ExitCode.Success, version.ExitCode);
            // The whole output must be the name, a three-part version with an optional non-space
            // suffix, then only whitespace; "Unity.Licensing.Client 1.2.3-beta\n" matches, and any
            // extra line fails.
            Assert.Matches(@"^Unity\.Licensing\.Client \d+\.\d+\.\d+\S*\s*$", version.Output);
        }

        [Fact]
        public void ShowContext_PrintsTheKeysOfThisMachine()
        {
            using var client = new ClientProcess();

            var (exitCode, output) = client.Run("--showContext");

            Assert.Equal((int)ExitCode.Success, exitCode);
            Assert.Matches(@"Using \d+ context values:", output);
            // A context line is a tab, optional padding spaces, key, tab, value and a line end;
            // values are escaped because names may hold regex characters such as '.', and \r?\n
            // accepts both line endings.
            Assert.Matches($@"\t *EnvironmentUser\t{Regex.Escape(Environment.UserName)}\r?\n", output);
            Assert.Matches($@"\t *DeviceName\t{Regex.Escape(Environment.MachineName)}\r?\n", output);
            Assert.Matches($@"\t *ProcessorCount\t{Environment.ProcessorCount}\r?\n", output);
        }

        [Fact]
        public void ShowEntitlements_LicenseThatDoesNotVerify_IsListedOnlyByShowAll()
        {
            using var client = new ClientProcess();
            var license = Path.Combine(client.Home, "unsigned.xml");
            // The XML carries no signature, so it cannot verify.
            File.WriteAllText(license, "<License><EntitlementGroup Id=\"group-1\"><Entitlement Id=\"com.unity.editor.ui\" Count=\"1\" /></EntitlementGroup></License>");

            // The same unverifiable file is passed to both options: the "all" listing shows it
            // with its status, the granted listing must leave it out, even its path.
            var all = client.Run("--showAllEntitlements", "--license", license);
            var granted = client.Run("--showEntitlements", "--license", license);

            Assert.Equal((int)ExitCode.Success, all.ExitCode);
            Assert.Contains($"Path: {license}", all.Output);
            Assert.Contains("Status: SignatureNotVerified", all.Output);
            Assert.Contains("validation error: The license file signature could not be verified.", all.Output);
            Assert.Equal((int)ExitCode.Success, granted.ExitCode);
            Assert.DoesNotContain(license, granted.Output);
            Assert.Contains("No licenses were found.", granted.Output);
        }

        [Fact]
        public void GenerateActivationRequest_WritesSystemInformation_AndRefusesAnEmptyProductName()
        {
            using var client = new ClientProcess();
            var folder = Path.Combine(client.Home, "requests");

            // The test does not create the "requests" folder, so this run must create it and write
            // licenseActivationFile.alf there.
            var written = client.Run("--generate-activation-request", "--activation-folder-path", folder,
                "--activation-product-name", "Unity", "--activation-product-version", "6000.0.1f1");
            // The refused run targets its own folder so the last assert can show the empty name is
            // rejected before anything is written.
            var refused = client.Run("--generate-activation-request", "--activation-folder-path", Path.Combine(client.Home, "refused"),
                "--activation-product-name", "", "--activation-product-version", "6000.0.1f1");

            var file = Path.Combine(folder, "licenseActivationFile.alf");
            Assert.Equal((int)ExitCode.Success, written.ExitCode);
            Assert.Contains(file, written.Output);
            var request = File.ReadAllText(file);
            Assert.Contains("<ProductName>Unity</ProductName><ProductVersion>6000.0.1f1</ProductVersion>", request);
            Assert.Contains($"<UserName>{Environment.UserName}</UserName>", request);
            Assert.Contains($"<ProcessorCount>{Environment.ProcessorCount}</ProcessorCount>", request);
            Assert.Equal((int)ExitCode.GenerateLicenseActivationFailed, refused.ExitCode);
            Assert.Contains("Product name can't be empty.", refused.Output);
            Assert.False(Directory.Exists(Path.Combine(client.Home, "refused")));
        }

        [Fact]
        public void GenerateAlfRequest_PathWithoutAlfExtension_IsRefused()
        {
            using var client = new ClientProcess();
            var path = Path.Combine(client.Home, "request.txt");

            // The path ends in .txt, so the client must refuse it and write nothing.
            var (exitCode, output) = client.Run("--generate-alf-request", "--activation-file-path", path);

            Assert.Equal((int)ExitCode.GenerateLicenseActivationFailed, exitCode);
            Assert.Contains("Invalid file path, it must have file extension .alf", output);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void PackagesShowAcl_ListsTheBundledList_AndReportsTheMissingLocalFile()
        {
            using var client = new ClientProcess();

            var (exitCode, output) = client.Run("--packages-show-acl");

            // With no local file the exit code is PaclFileNotFound, yet the bundled list is still
            // printed.
            Assert.Equal((int)ExitCode.PaclFileNotFound, exitCode);
            // Removing \r lets the heading and the first package compare with \n on any platform.
            Assert.Contains("LicensedPackages in bundled package access control list:\ncom.unity.sample.licensed-package", output.Replace("\r", ""));
            Assert.Contains("Local PACL file not found", output);
        }

        [Fact]
        public void PackagesDownloadAcl_WritesTheLocalList_ThatShowAclThenLists()
        {
            using var client = new ClientProcess();
            // Both runs use this client, so the show run reads the file the download run left at
            // LocalPaclFile.
            client.ServeDownloads();

            var download = client.Run("--packages-download-acl");
            var show = client.Run("--packages-show-acl");

            Assert.Equal((int)ExitCode.Success, download.ExitCode);
            Assert.Contains("com.unity.sample.downloaded-package", download.Output);
            Assert.True(File.Exists(client.LocalPaclFile));
            Assert.Equal((int)ExitCode.Success, show.ExitCode);
            Assert.Contains("LicensedPackages in local package access control list:\ncom.unity.sample.downloaded-package", show.Output.Replace("\r", ""));
        }

        [Fact]
        public void SyncEntitlements_RefusedByTheServer_Fails()
        {
            using var client = new ClientProcess();

            // Every server call is refused, so sync fails with its own exit code.
            Assert.Equal((int)ExitCode.SyncEntitlementsFailed, client.Run("--syncEntitlements").ExitCode);
        }

        [Fact]
        public void Floating_RefusedByTheServer_AndInvalidArgumentsRefusedBeforeAnyRequest()
        {
            using var client = new ClientProcess();
            // the user services-config (the stand-in's URL) takes precedence over the common one
            client.WriteConfig(client.CommonConfigFolder, "\"licensingServiceBaseUrl\":\"not a url\"");

            // The borrow reaches the server and gets its refusal, not a bad-URL failure, which
            // shows the common config's invalid URL was not used.
            var borrow = client.Run("--borrow-license", "3");
            // Zero days fails argument checking: the day count must be positive.
            var zeroDays = client.Run("--borrow-license", "0");
            // A session activation with a token but no organization fails before any request.
            var noOrganization = client.Run("--activateSession", "--accessToken", "token");

            Assert.Equal((int)ExitCode.LicenseBorrowNotAllowed, borrow.ExitCode);
            Assert.Contains("License borrow is not allowed.", borrow.Output);
            Assert.Equal((int)ExitCode.InvalidArguments, zeroDays.ExitCode);
            Assert.Contains("Usage: please specify a positive value for the number of days", zeroDays.Output);
            Assert.Equal((int)ExitCode.OrgIdMissing, noOrganization.ExitCode);
            Assert.Contains("Usage: missing organization argument", noOrganization.Output);
        }

        [Fact]
        public void Genesis_RefusedByTheServer_AndInvalidArgumentsRefused()
        {
            using var client = new ClientProcess();

            var update = client.Run("--update-license", "--accessToken", "token");
            // The two flags together are rejected as invalid arguments.
            var both = client.Run("--activate-all", "--deactivate-all", "--accessToken", "token");
            // No token and no credentials: the missing username and password give
            // InvalidUserInput.
            var noCredentials = client.Run("--get-access-token");

            Assert.Equal((int)ExitCode.UpdateLicenseFailed, update.ExitCode);
            // The server's status and message are passed through to the output.
            Assert.Contains("Status: 403", update.Output);
            Assert.Contains("The licensing server stand-in refuses every request.", update.Output);
            Assert.Equal((int)ExitCode.InvalidArguments, both.ExitCode);
            Assert.Contains("--activate-all and --deactivate-all cannot be used together", both.Output);
            Assert.Equal((int)ExitCode.InvalidUserInput, noCredentials.ExitCode);
            Assert.Contains("Usage: --username and --password must be specified.", noCredentials.Output);
        }
    }
}

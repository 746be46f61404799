/*
 * Runs GenesisLicensingCommandExecutor against LicenseUpdateRefusingGenesisService, capturing what
 * it writes. Checks the exit codes and the printed text of activation and ULF commands when the
 * entitlement licence update is refused.
 */
using Unity.Licensing.Client.CommandExecutors;
using Unity.Licensing.Client.Tests.EntitlementResolver;
using Xunit;

namespace Unity.Licensing.Client.Tests.Client
{
    /// <summary>
    /// What the Genesis commands print and exit with once the Genesis calls are answered.
    /// </summary>
    public class GenesisCommandRulesTests
    {
        [Fact]
        public async Task ActivationWhoseLicenseUpdateFails_Fails_AndUlfSuccessDoesNotPrintTheAccessToken()
        {
            var activateAll = await Run(new Options { ActivateAll = true, AccessToken = "SECRET-TOKEN" });
            var activateUlf = await Run(new Options { ActivateUlf = true, Serial = "SERIAL1234", AccessToken = "SECRET-TOKEN" });
            var updateUlf = await Run(new Options { UpdateUlf = true, AccessToken = "SECRET-TOKEN" });

            // The refused licence update makes ActivateAll exit with UpdateLicenseFailed. The ULF
            // commands, whose calls succeed, exit with Success.
            Assert.Equal(ExitCode.UpdateLicenseFailed, activateAll.ExitCode);
            Assert.Equal((ExitCode.Success, ExitCode.Success), (activateUlf.ExitCode, updateUlf.ExitCode));
            // The serial is printed masked: SERIAL1234 appears as SERIALXXXX.
            Assert.Contains("Successfully activated ULF license with serial SERIALXXXX", activateUlf.Output);
            Assert.DoesNotContain("SECRET-TOKEN", activateUlf.Output + updateUlf.Output);
        }

        private static async Task<(ExitCode ExitCode, string Output)> Run(Options options)
        {
            var output = new StringWriter();
            // Output goes to a StringWriter so the printed text can be asserted after RunAsync.
            var executor = new GenesisLicensingCommandExecutor(options, output, new DictionaryContextProvider(new Dictionary<string, string>()),
                new LicenseUpdateRefusingGenesisService(), null, null);
            return (await executor.RunAsync(), output.ToString());
        }
    }
}

/*
 * Checks how a context validator compares an entitlement group's required context with the machine
 * context, which here comes from a fixed dictionary. It covers the summary flags of a validation
 * and its binding mismatch count. It also matches a required network address against this
 * machine's real addresses in two spellings. Last, it checks the error list computed from the
 * group's dates and bindings.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Platform;
using Xunit;

namespace Unity.Licensing.Client.Tests.EntitlementResolver
{
    public class ContextValidatorTests
    {
        /// <summary>
        /// The machine context; each required key and value in a group is compared against these
        /// entries.
        /// </summary>
        private static readonly Dictionary<string, string> s_Context = new()
        {
            { "EnvironmentUser", "alice" },
            { "Legacy.MachineBinding1", "machine-1" },
            { "FirstPhysicalAddress", "00:00:00:00:00:01" },
        };

        /// <summary>
        /// Builds a new validator on each call, and each one reads the same static context, so
        /// calls share no other state.
        /// </summary>
        private static ContextValidator Validator() => new(NullLogger<ContextValidator>.Instance, new DictionaryContextProvider(s_Context));

        // required key, required value, expected valid, legacy failure, other failure, no known key
        [Theory]
        [InlineData("EnvironmentUser", "alice", true, false, false, false)]
        [InlineData("EnvironmentUser", "bob", false, false, true, false)]
        [InlineData("Legacy.MachineBinding1", "machine-2", false, true, false, false)]
        [InlineData("SomeFutureKey", "x", true, false, false, true)]
        public void IsValidInContext_ComparesRequiredContextWithMachineContext(string key, string value, bool valid, bool legacyFail, bool otherFail, bool noKeySupported)
        {
            // Each row puts a single required entry in the group, so any mismatch count above zero
            // comes from that entry.
            var group = new TestEntitlementGroup { RequiredContext = new Dictionary<string, string> { { key, value } } };
            var validation = Validator().GetContextValidation(group);

            Assert.Equal(valid, Validator().IsValidInContext(group));
            Assert.Equal(valid, validation.IsValid);
            Assert.Equal(legacyFail, validation.IsLegacyMachineBindingFailedValidation);
            Assert.Equal(otherFail, validation.IsNonLegacyMachineBindingRelatedFailedValidation);
            Assert.Equal(noKeySupported, validation.NoLicenseContextKeySupported);
            // A matching entry gives no mismatch and a wrong value gives one. The unknown key also
            // counts one mismatch, although the group stays valid.
            Assert.Equal(valid && !noKeySupported ? 0 : 1, validation.BindingMismatches.Count);
        }

        [Fact]
        public void FirstPhysicalAddress_MatchesAnyMacOfThisMachineInBothSpellings()
        {
            // Reads the real interfaces of the machine running the test, so the result depends on
            // that machine having at least one address.
            var mac = CommonUtils.GetMacAddresses().FirstOrDefault();
            Assert.NotNull(mac); // this machine has a network interface

            // The three spellings are the address as returned, the same address without colons in
            // upper case, and a fixed address the test expects no interface here to have; only the
            // first two must validate.
            foreach (var spelling in new[] { mac, mac.Replace(":", string.Empty).ToUpperInvariant(), "02:00:DE:AD:BE:EF" })
            {
                var group = new TestEntitlementGroup { RequiredContext = new Dictionary<string, string> { { "FirstPhysicalAddress", spelling } } };
                Assert.Equal(spelling != "02:00:DE:AD:BE:EF", Validator().IsValidInContext(group));
            }
        }

        [Theory]
        [InlineData(-1, 10, -5, "alice", EntitlementGroupError.LicenseGroupIsExpired)]
        [InlineData(10, -1, -5, "alice", EntitlementGroupError.LicenseGroupOfflineValidityPeriodIsExpired)]
        [InlineData(10, 10, 5, "alice", EntitlementGroupError.LicenseGroupStartInFuture)]
        [InlineData(10, 10, -5, "bob", EntitlementGroupError.LicenseInvalidBindings)]
        [InlineData(10, 10, -5, "alice", null)]
        public void ComputeValidationErrors_ReportsDatesAndBindings(int validToDays, int updateDays, int validFromDays, string user, EntitlementGroupError? expected)
        {
            // Dates are day offsets from one captured now. Row 1 puts ValidTo a day back, row 2
            // puts UpdateDate a day back, row 3 puts ValidFrom five days ahead and row 4 requires
            // another user. The last row passes every check.
            var now = DateTime.UtcNow;
            var group = new TestEntitlementGroup
            {
                ValidFrom = now.AddDays(validFromDays),
                ValidTo = now.AddDays(validToDays),
                UpdateDate = now.AddDays(updateDays),
                RequiredContext = new Dictionary<string, string> { { "EnvironmentUser", user } },
            };

            Validator().ComputeValidationErrors(group);

            // The validator writes into the group's own error list, so each failing row must leave
            // exactly one error and the passing row none.
            Assert.Equal(expected.HasValue ? new[] { expected.Value } : Array.Empty<EntitlementGroupError>(), group.ValidationErrors);
        }
    }
}

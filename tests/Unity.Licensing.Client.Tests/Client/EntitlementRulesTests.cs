/*
 * Tests entitlement rules on groups built in memory rather than read from signed files. The cases
 * cover the default resolver filter that refuses some client licences by their dates, the Diff
 * extension that turns two lists of groups into change reasons, and the text
 * ShowEntitlementsCommandExecutor prints. Days makes every date relative to the current UTC time,
 * so the cases hold whenever they run. InMemoryLicense reaches a non-public UnityLicense
 * constructor and the EntitlementGroups property by reflection to wrap one group in a licence.
 */
using System.Reflection;
using Unity.Licensing.Client.CommandExecutors;
using Unity.Licensing.Client.Extensions;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Tests.EntitlementResolver;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.EntitlementResolver.License.Xml.Schema;
using Xunit;

namespace Unity.Licensing.Client.Tests.Client
{
    /// <summary>
    /// The rules behind --showEntitlements and the resolver updates, on in-memory groups.
    /// </summary>
    public class EntitlementRulesTests
    {
        /// <summary>
        /// Row by row, a client licence without revocations fails with ValidTo a day ago, with an
        /// update date a day ago, or with ValidFrom a day ahead. With ValidTo in 30 days, update in
        /// 1 and start yesterday, it passes. The same ended ValidTo passes once the licence has a
        /// revocation or is floating.
        /// </summary>
        [Theory]
        [InlineData(LicenseType.Client, false, -1, null, null, "InvalidDateRangeEnded")]
        [InlineData(LicenseType.Client, false, null, -1, null, "UpdateNeededExpired")]
        [InlineData(LicenseType.Client, false, null, null, 1, "InvalidDisabledDate")]
        [InlineData(LicenseType.Client, false, 30, 1, -1, null)]
        [InlineData(LicenseType.Client, true, -1, null, null, null)]
        [InlineData(LicenseType.Floating, false, -1, null, null, null)]
        public void DefaultFilter_RefusesOnlyClientLicensesWithoutRevocationsWhoseDatesFail(
            LicenseType type, bool revoked, int? validToDays, int? updateDays, int? validFromDays, string expectedError)
        {
            var group = new TestEntitlementGroup
            {
                ValidTo = Days(validToDays),
                UpdateDate = Days(updateDays),
                ValidFrom = Days(validFromDays),
            };
            // The revocation list is empty rather than null when the licence is not revoked.
            var license = InMemoryLicense(type, revoked ? new[] { new Revocation("group-1") } : new Revocation[0], group);

            var result = EntitlementResolverProvider.DefaultFilter(license);

            // Success is mapped to null so one expected-error column covers both outcomes.
            Assert.Equal(expectedError, result.Success ? null : result.Error);
        }

        [Fact]
        public void Diff_WithoutPreviousGroups_IsTheFirstLoad()
        {
            var current = new[] { new TestEntitlementGroup() };

            // A null previous list gives a single FirstLoad change that carries the current array
            // itself, not a copy.
            var change = Assert.Single(current.Diff(null, UpdateResolverSource.Unknown));

            Assert.Equal(EntitlementGroupChangeReason.FirstLoad, change.ChangeReason);
            Assert.Same(current, change.EntitlementGroups);
        }

        /// <summary>
        /// Only the reason for a vanished group depends on the source: Unknown gives Removed, an
        /// update operation gives Revoked, and a return operation gives Returned.
        /// </summary>
        [Theory]
        [InlineData(UpdateResolverSource.Unknown, EntitlementGroupChangeReason.EntitlementGroupRemoved)]
        [InlineData(UpdateResolverSource.UpdateLicenseOperation, EntitlementGroupChangeReason.EntitlementGroupRevoked)]
        [InlineData(UpdateResolverSource.ReturnLicenseOperation, EntitlementGroupChangeReason.EntitlementGroupReturned)]
        public void Diff_ReportsEachKindOfChange_AndWhyAGroupWentAway(UpdateResolverSource source, EntitlementGroupChangeReason goneReason)
        {
            // kept is the same instance in both lists. modified differs in its entitlements, end
            // date and update date, and its new update date is in the past. failing is new but
            // carries a validation error.
            var kept = new TestEntitlementGroup { Identifier = "kept" };
            var gone = new TestEntitlementGroup { Identifier = "gone" };
            var before = new TestEntitlementGroup { Identifier = "modified", ValidTo = Days(10), Entitlements = new[] { new Entitlement("a", 1) } };
            var after = new TestEntitlementGroup { Identifier = "modified", ValidTo = Days(20), Entitlements = new[] { new Entitlement("b", 1) }, UpdateDate = Days(-1) };
            var added = new TestEntitlementGroup { Identifier = "added" };
            var failing = new TestEntitlementGroup { Identifier = "failing" };
            failing.ValidationErrors.Add(EntitlementGroupError.SignatureNotVerified);

            // Keying by reason works here because each reason appears in one change only; a
            // repeated reason would make ToDictionary throw.
            var changes = new IEntitlementGroup[] { kept, after, added, failing }
                .Diff(new IEntitlementGroup[] { kept, gone, before }, source)
                .ToDictionary(c => c.ChangeReason, c => c.EntitlementGroups.Select(g => g.Identifier).ToArray());

            Assert.Equal(new[] { "gone" }, changes[goneReason]);
            Assert.Equal(new[] { "added" }, changes[EntitlementGroupChangeReason.EntitlementGroupAdded]);
            // failing is reported under ValidationErrorsModified, and the Added entry holds only
            // "added", although failing was also absent before.
            Assert.Equal(new[] { "failing" }, changes[EntitlementGroupChangeReason.ValidationErrorsModified]);
            // Swapping entitlement a for b shows up as both an addition and a removal on the same
            // group.
            Assert.Equal(new[] { "modified" }, changes[EntitlementGroupChangeReason.EntitlementsAdded]);
            Assert.Equal(new[] { "modified" }, changes[EntitlementGroupChangeReason.EntitlementsRemoved]);
            Assert.Equal(new[] { "modified" }, changes[EntitlementGroupChangeReason.EndDateModified]);
            Assert.Equal(new[] { "modified" }, changes[EntitlementGroupChangeReason.UpdateDateModified]);
            // An update date in the past adds EntitlementGroupUpdateDateExpired alongside
            // UpdateDateModified.
            Assert.Equal(new[] { "modified" }, changes[EntitlementGroupChangeReason.EntitlementGroupUpdateDateExpired]);
            // Exactly these eight reasons, none listing kept, so an unchanged group produces no
            // change.
            Assert.Equal(8, changes.Count);
        }

        [Fact]
        public void Diff_ReportsValidationErrorsThatWereCleared_AlsoToANullList()
        {
            var before = new TestEntitlementGroup { Identifier = "fixed" };
            before.ValidationErrors.Add(EntitlementGroupError.SignatureNotVerified);
            // A null error list after a non-empty one still counts as a validation error change,
            // reported once.
            var after = new TestEntitlementGroup { Identifier = "fixed", ValidationErrors = null };

            var change = Assert.Single(new IEntitlementGroup[] { after }.Diff(new IEntitlementGroup[] { before }, UpdateResolverSource.Unknown));

            Assert.Equal((EntitlementGroupChangeReason.ValidationErrorsModified, "fixed"), (change.ChangeReason, Assert.Single(change.EntitlementGroups).Identifier));
        }

        [Fact]
        public void DisplayEntitlements_ShowAllAddsStatusAndErrors_ShowLeavesFailingGroupsOut()
        {
            var valid = new TestEntitlementGroup { Identifier = "valid-group", Entitlements = new[] { new Entitlement("com.unity.b", 1), new Entitlement("com.unity.a", 1) } };
            var failing = new TestEntitlementGroup { Identifier = "failing-group" };
            failing.ValidationErrors.Add(EntitlementGroupError.SignatureNotVerified);
            var groups = new List<IEntitlementGroup> { valid, failing };

            // Carriage returns are stripped so the expected text holds with either line ending.
            var all = ShowEntitlementsCommandExecutor.DisplayEntitlements(groups, showAllEntitlements: true).Replace("\r", "");
            var granted = ShowEntitlementsCommandExecutor.DisplayEntitlements(groups).Replace("\r", "");

            // Entitlements are printed sorted by name, a before b, though listed b first, each on
            // its own tab-indented line.
            Assert.Contains("Product Name: Test\nLicense Type: Client\nStatus: Valid\nEntitlementGroupId: valid-group\n\tcom.unity.a\n\tcom.unity.b\n", all);
            // A failing group's status is its error name, followed by a tab-indented description.
            Assert.Contains("Status: SignatureNotVerified\n\tvalidation error: The license file signature could not be verified.\nEntitlementGroupId: failing-group\n", all);
            Assert.Contains("EntitlementGroupId: valid-group\n\tcom.unity.a\n", granted);
            Assert.DoesNotContain("Status:", granted);
            Assert.DoesNotContain("failing-group", granted);
            // With showAllEntitlements off and only failing groups, nothing is left to show, which
            // gives the no-licences message.
            Assert.Equal("No licenses were found.\n", ShowEntitlementsCommandExecutor.DisplayEntitlements(new List<IEntitlementGroup> { failing }).Replace("\r", ""));
        }

        /// <summary>
        /// Null passes through so a theory can leave a date unset; any offset counts from now in
        /// UTC.
        /// </summary>
        private static DateTime? Days(int? days) => days.HasValue ? DateTime.UtcNow.AddDays(days.Value) : null;

        // UnityLicense is only read from a signed file; the filter's rules are tested on one built in memory
        private static UnityLicense InMemoryLicense(LicenseType type, Revocation[] revocations, IEntitlementGroup group)
        {
            // Matches the constructor taking (string, LicenseType, string,
            // IEnumerable<Revocation>). If that signature changes, GetConstructor returns null and
            // the call on it throws.
            var license = (UnityLicense)typeof(UnityLicense)
                .GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, new[] { typeof(string), typeof(LicenseType), typeof(string), typeof(IEnumerable<Revocation>) })!
                .Invoke(new object[] { "in-memory", type, null, revocations });
            // Replaces the licence's groups with the single test group.
            typeof(UnityLicense).GetProperty(nameof(UnityLicense.EntitlementGroups))!.SetValue(license, new[] { group });
            return license;
        }
    }
}

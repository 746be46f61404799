/*
 * Checks IContextBoundData.IsValidAt on a test group at a fixed UTC instant. An unset bound leaves
 * that side open, both bounds are inclusive, and a time of Local kind is rejected with
 * ArgumentException.
 */
using Unity.Licensing.EntitlementResolver;
using Xunit;

namespace Unity.Licensing.Client.Tests.EntitlementResolver
{
    public class ContextBoundDataTests
    {
        /// <summary>
        /// A fixed instant keeps the range cases independent of the current clock.
        /// </summary>
        private static readonly DateTime s_Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        [Theory]
        [InlineData(null, null, true)]
        [InlineData(0, 0, true)] // both ends inclusive
        [InlineData(1, null, false)]
        [InlineData(null, -1, false)]
        public void IsValidAt_ChecksOptionalDateRange(int? fromDays, int? toDays, bool valid)
        {
            IContextBoundData group = new TestEntitlementGroup
            {
                ValidFrom = fromDays.HasValue ? s_Now.AddDays(fromDays.Value) : null,
                ValidTo = toDays.HasValue ? s_Now.AddDays(toDays.Value) : null,
            };

            Assert.Equal(valid, group.IsValidAt(s_Now));
            Assert.Throws<ArgumentException>(() => group.IsValidAt(DateTime.SpecifyKind(s_Now, DateTimeKind.Local)));
        }
    }
}

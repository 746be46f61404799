using Unity.Licensing.EntitlementResolver;
using Xunit;

namespace Unity.Licensing.Client.Tests.EntitlementResolver
{
    public class ContextBoundDataTests
    {
        private static readonly DateTime s_Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        [Theory]
        [InlineData(null, null, true)]
        [InlineData(-1, 1, true)]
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

        [Fact]
        public void Expiry_OnlyForPastDates()
        {
            IContextBoundData noDates = new TestEntitlementGroup();
            IContextBoundData past = new TestEntitlementGroup { ValidTo = DateTime.UtcNow.AddMinutes(-1), UpdateDate = DateTime.UtcNow.AddMinutes(-1) };
            IContextBoundData future = new TestEntitlementGroup { ValidTo = DateTime.UtcNow.AddMinutes(1), UpdateDate = DateTime.UtcNow.AddMinutes(1) };

            Assert.False(noDates.IsEndDateExpired() || noDates.IsUpdateDateExpired());
            Assert.True(past.IsEndDateExpired() && past.IsUpdateDateExpired());
            Assert.False(future.IsEndDateExpired() || future.IsUpdateDateExpired());
        }
    }
}

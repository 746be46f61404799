/*
 * Checks how raw services-config strings become bounded configuration values. Each theory feeds
 * one key through InMemoryServicesConfiguration and asserts the parsed property. The cases cover
 * the default for a missing key, what happens just outside each end of a range, and unparsable
 * text.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Unity.Licensing.Client.Services.Licensing;
using Xunit;

namespace Unity.Licensing.Client.Tests.Client
{
    public class ConfigurationBoundsTests
    {
        /// <summary>
        /// A missing key gives 60 s. 9 is raised to 10 and 301 is lowered to 300, so out-of-range
        /// values are clamped to the nearest end.
        /// </summary>
        [Theory]
        [InlineData(null, 60)]
        [InlineData("9", 10)]
        [InlineData("301", 300)]
        [InlineData("120", 120)]
        public void LicensingServiceTimeout_DefaultsAndIsClampedToTenToThreeHundredSeconds(string configured, int expectedSeconds)
        {
            var configuration = Service(("licensingServiceTimeoutSec", configured));

            Assert.Equal(TimeSpan.FromSeconds(expectedSeconds), configuration.LicensingServiceTimeout);
        }

        /// <summary>
        /// Surrounding whitespace is trimmed before parsing. IsLicenseServiceEnabled follows
        /// whether a URL was accepted.
        /// </summary>
        [Theory]
        [InlineData(null, null)]
        [InlineData("not a url", null)]
        [InlineData(" http://127.0.0.1:8080/ ", "http://127.0.0.1:8080/")]
        public void LicensingServiceBaseUrl_OnlyAnAbsoluteHttpUrlEnablesTheService(string configured, string expected)
        {
            var configuration = Service(("licensingServiceBaseUrl", configured));

            Assert.Equal(expected, configuration.LicensingServiceBaseUrl?.ToString());
            Assert.Equal(expected != null, configuration.IsLicenseServiceEnabled);
        }

        /// <summary>
        /// One unparsable item makes the whole list null rather than being dropped. An empty string
        /// gives an empty array, not null.
        /// </summary>
        [Theory]
        [InlineData("1,7,3", new[] { 7d, 3d, 1d })]
        [InlineData("", new double[0])]
        [InlineData("7,soon", null)]
        public void OfflineValidityEndingNotificationIntervalDays_AreSortedDescending_OrNullWhenUnreadable(string configured, double[] expected)
        {
            var configuration = Service(("offlineValidityEndingNotificationIntervalDays", configured));

            Assert.Equal(expected, configuration.OfflineValidityEndingNotificationIntervalDays);
        }

        /// <summary>
        /// Unlike the timeout, an out-of-range value is not clamped: 4 and 1441 both give the 1440
        /// maximum, as does a missing key.
        /// </summary>
        [Theory]
        [InlineData(null, 1440)]
        [InlineData("4", 1440)]
        [InlineData("1441", 1440)]
        [InlineData("5", 5)]
        public void LicenseUpdateInterval_OutOfFiveToFourteenFortyMinutes_FallsBackToTheMaximum(string configured, int expectedMinutes)
        {
            var configuration = new LicensingClientConfiguration(NullLogger<LicensingClientConfiguration>.Instance,
                new InMemoryServicesConfiguration(("licenseUpdateMaxIntervalMinutes", configured)));

            Assert.Equal(TimeSpan.FromMinutes(expectedMinutes), configuration.LicenseUpdateIntervalMinutes);
        }

        /// <summary>
        /// 2.5 s becomes 2500 ms, so fractional seconds are accepted; a missing key gives 0.
        /// </summary>
        [Theory]
        [InlineData(null, 0)]
        [InlineData("2.5", 2500)]
        public void AutoShutdown_IsConfiguredInSecondsAndDefaultsToNone(string configured, double expectedMs)
        {
            var configuration = new LicensingClientConfiguration(NullLogger<LicensingClientConfiguration>.Instance,
                new InMemoryServicesConfiguration(("autoShutdownDelaySeconds", configured)));

            Assert.Equal(expectedMs, configuration.AutoShutdownMs);
        }

        /// <summary>
        /// Builds a service configuration over a single key, with a logger that discards output.
        /// </summary>
        private static LicensingServiceConfiguration Service((string, string) value) =>
            new LicensingServiceConfiguration(NullLogger<LicensingServiceConfiguration>.Instance, new InMemoryServicesConfiguration(value));
    }
}

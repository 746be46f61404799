/*
 * Checks parsing and ordering of major.minor client versions, and which protocol version strings
 * the IPC layer accepts.
 */
using Unity.Licensing.Ipc;
using Xunit;

namespace Unity.Licensing.Client.Tests.Ipc
{
    public class ClientVersionTests
    {
        [Theory]
        [InlineData("1.10", "1.9", true)]
        [InlineData("2.0", "1.9", true)]
        public void TryParse_ComparesByMajorThenMinor(string left, string right, bool leftIsAtLeastRight)
        {
            Assert.True(ClientVersion.TryParse(left, out var l));
            Assert.True(ClientVersion.TryParse(right, out var r));

            // Parsing round-trips, so ToString gives back the same text.
            Assert.Equal(left, l.ToString());
            // "1.10" is above "1.9" because minor parts compare as numbers (10 > 9), not as text.
            Assert.Equal(leftIsAtLeastRight, l >= r);
            Assert.Equal(leftIsAtLeastRight, r <= l);
        }

        // our protocol is 1.6: same major, same or older minor
        [Theory]
        [InlineData("1.6", true)]
        [InlineData("2.0", false)]
        [InlineData("0.9", false)]
        [InlineData("1", false)]
        [InlineData("1.6.0", false)]
        [InlineData("1.-1", false)]
        [InlineData("garbage", false)]
        [InlineData(null, false)]
        public void IsProtocolVersionSupported(string version, bool supported)
        {
            // Format counts as much as value: a lone major, a third part, a negative minor,
            // non-numeric text and null all fail.
            Assert.Equal(supported, IpcConst.IsProtocolVersionSupported(version));
        }
    }
}

using System.Collections.Generic;
using Unity.Licensing.Server.Shared;
using Unity.Licensing.Server.Shared.Contracts;
using Unity.Licensing.Server.Shared.Paging;
using Xunit;

namespace Unity.Licensing.Client.Tests.Foundation
{
    public class SharedContractsTests
    {
        [Theory]
        [InlineData("user", "machine", "jane", "m-1", true)]
        [InlineData("user", "USER", "jane", "m-1", false)]
        [InlineData("user", "machine", "jane", " ", false)]
        [InlineData("user", "machine", "", "m-1", false)]
        [InlineData(null, "machine", "jane", "m-1", false)]
        public void ClientContext_IsValid_NeedsDistinctKeysWithValues(string userKey, string machineKey, string user, string machine, bool valid)
        {
            var values = new Dictionary<string, string> { { machineKey, machine } };
            if (userKey != null)
                values[userKey] = user;
            var context = new ClientContext { UserIdentifierKey = userKey, MachineIdentifierKey = machineKey, EntitlementContext = values };

            Assert.Equal(valid, context.IsValid);
            Assert.Equal(valid ? user : null, context.UserIdentifier);
            Assert.Equal(valid ? machine : null, context.MachineIdentifier);
        }

        [Fact]
        public void ClientContext_WithoutEntries_IsNotValid()
        {
            Assert.False(new ClientContext().IsValid);
            Assert.False(new ClientContext("user", "machine", new Dictionary<string, string>()).IsValid);
        }

        [Theory]
        [InlineData(0, 10, 25, true)]
        [InlineData(1, 10, 25, true)]
        [InlineData(2, 10, 25, false)]
        [InlineData(1, 10, 20, false)]
        [InlineData(0, 10, 0, false)]
        public void PagedResult_HasMore_WhenItemsRemainAfterThisPage(int pageIndex, int pageSize, int total, bool hasMore)
        {
            var page = new PagedResult<string>(pageIndex, new string[0]) { PageSize = pageSize, Total = total };

            Assert.Equal(hasMore, page.HasMore);
        }

        [Theory]
        [InlineData(Routes.License.FloatingLease, Routes.License.Params.LeaseToken, "abc", "/v1/license/floating/abc")]
        [InlineData(Routes.Admin.Toolsets.ToolsetId, Routes.Admin.Toolsets.Params.ToolsetId, 42, "/v1/admin/toolsets/42")]
        [InlineData(Routes.Admin.LeaseManagement.RevokeActiveLease, Routes.Admin.LeaseManagement.Params.LeaseToken, null, "/v1/admin/lease")]
        [InlineData(Routes.Admin.AuditReport.FloatingLicenseUsage, "unused", "x", "/v1/admin/audit/usage/license/floating")]
        public void Routes_ResolveRoute_FillsTheParameterAndTrimsTheTrailingSlash(string route, string parameter, object value, string expected)
        {
            Assert.Equal(expected, Routes.ResolveRoute(route, parameter, value));
        }
    }
}

using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Unity.Licensing.Server.Shared.Contracts;
using Unity.Licensing.Server.Shared.Paging;

namespace Unity.Licensing.Server.Shared.Storage.Audit;

public interface IReadOnlyAuditStorage
{
    /// <summary>
    /// Gets a list of entitlement audits that are available with a pagination for the total list.
    /// </summary>
    /// <param name="rangeStart">The start of the report range</param>
    /// <param name="rangeEnd">The end of the report range</param>
    /// <param name="pageIndex">The page index starting at 0, which specifies the paginated item to return</param>
    /// <returns>A paginated result for the given report range</returns>
    Task<PagedResult<EntitlementAudit>> RetrieveEntitlementAudits(DateTime rangeStart, DateTime rangeEnd, int pageIndex);
    
    /// <summary>
    /// Gets a list of floating lease audits that are available with a pagination for the total list.
    /// </summary>
    /// <param name="rangeStart">The start of the report range</param>
    /// <param name="rangeEnd">The end of the report range</param>
    /// <param name="pageIndex">The page index starting at 0, which specifies the paginated item to return</param>
    /// <returns>A paginated result for the given report range</returns>
    [Obsolete("Please use RetrieveLeaseAudits instead")]
    Task<PagedResult<FloatingLeaseAudit>> RetrieveFloatingLeaseAudits(DateTime rangeStart, DateTime rangeEnd, int pageIndex);
    
    /// <summary>
    /// Gets a list of lease audits that are available with a pagination for the total list.
    /// </summary>
    /// <param name="rangeStart">The start of the report range</param>
    /// <param name="rangeEnd">The end of the report range</param>
    /// <param name="pageIndex">The page index starting at 0, which specifies the paginated item to return</param>
    /// <param name="leaseTypes">filter for various lease types</param>
    /// <returns>A paginated result for the given report range</returns>
    Task<PagedResult<LeaseAudit>> RetrieveLeaseAudits(DateTime rangeStart, DateTime rangeEnd, int pageIndex, IEnumerable<LeaseType> leaseTypes = null);
}

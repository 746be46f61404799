/*
 * Answers entitlement-detail queries by matching requested entitlement and package ids against the
 * entitlement groups valid at the moment of the request. HandleRequest gathers those groups,
 * rejects a request that names no ids with 400, and hands matching to GetEntitlementGroups. That
 * method splits package ids into licensed ones, which must be found in a group, and free ones,
 * which are granted without a group. Each requested plain id and each package id is audited with
 * its outcome, and the same audit items feed entitlement-grant analytics. Empty group or free-id
 * lists are sent as null.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Client.Audit;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    internal class EntitlementDetailsController : Controller<EntitlementDetailsRequest>
    {
        private readonly ILogger<EntitlementDetailsController> m_Logger;
        private readonly IPipeContext m_PipeContext;
        private readonly IContextProvider m_ContextProvider;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
        private readonly IPackageEnforcer m_PackageEnforcer;
        private readonly IAuditService m_AuditService;

        public EntitlementDetailsController(
            ILogger<EntitlementDetailsController> logger,
            IPipeContext pipeContext,
            IEntitlementResolverProvider entitlementResolverProvider,
            IContextProvider entitlementContextProvider,
            IPackageEnforcer packageEnforcer,
            IAuditService auditService)
        {
            m_PipeContext = pipeContext;
            m_ContextProvider = entitlementContextProvider;
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_PackageEnforcer = packageEnforcer;
            m_AuditService = auditService;
            m_Logger = logger;
        }

        public override Response HandleRequest(EntitlementDetailsRequest request)
        {
            var currentDateTime = DateTime.UtcNow;

            // A missing resolver yields an empty list, so the request still completes and reports
            // nothing found. All groups are checked against one timestamp.
            var validGroups = m_EntitlementResolverProvider.Resolver?.GetAllEntitlementGroupsValidInContext()
                .Where(group => group.IsValidAt(currentDateTime))
                .ToList()
                ?? new List<IEntitlementGroup>();

            // The request is malformed only when both id sets are absent or empty; one non-empty
            // set is enough.
            if ((request.EntitlementIds == null || request.EntitlementIds.Count == 0) &&
                (request.PackageEntitlementIds == null || request.PackageEntitlementIds.Count == 0))
            {
                var status = HttpStatusCode.BadRequest;
                var responseStatus = "Request is missing one of required fields (EntitlementIds[] or PackageEntitlementIds[])";

                var bodyNotProvidedResponse = new EntitlementDetailsResponse
                {
                    ResponseCode = (int)status,
                    ResponseStatus = responseStatus
                };

                m_Logger.LogInformation("Finished handling EntitlementDetails request");

                return bodyNotProvidedResponse;
            }

            var entitlementGroups = GetEntitlementGroups(validGroups,
                request.EntitlementIds,
                request.PackageEntitlementIds,
                request.IncludeCustomData,
                out var freeEntitlementIds);

            HttpStatusCode statusCode;
            string responseStatusDescription;
            var containsRequestedPackageEntitlementIds = request.PackageEntitlementIds != null && request.PackageEntitlementIds.Any();
            // Not found is reported only when nothing matched and no package ids were requested.
            // For example, EntitlementIds {"a"} with no group holding "a" gives 404, but
            // PackageEntitlementIds {"p"} gives 200 even if "p" is licensed and unmatched.
            if (entitlementGroups.Count == 0 && freeEntitlementIds.Length == 0 && !containsRequestedPackageEntitlementIds)
            {
                statusCode = HttpStatusCode.NotFound;
                responseStatusDescription = $"Found {entitlementGroups.Count} entitlement groups and {freeEntitlementIds.Length} free entitlements matching requested entitlement ids";
            }
            else
            {
                statusCode = HttpStatusCode.OK;
                responseStatusDescription = $"Found {entitlementGroups.Count} entitlement groups and {freeEntitlementIds.Length} free entitlements matching requested entitlement ids";
            }
            m_Logger.LogInformation("Finished handling EntitlementDetails request");

            return new EntitlementDetailsResponse
            {
                ResponseCode = (int)statusCode,
                ResponseStatus = responseStatusDescription,
                EntitlementGroups = entitlementGroups.Count == 0 ? null : entitlementGroups,
                FreeEntitlementIds = freeEntitlementIds.Length == 0 ? null : freeEntitlementIds
            };
        }

        private List<EntitlementDetailsGroupData> GetEntitlementGroups(IEnumerable<IEntitlementGroup> validGroups,
            ISet<string>? entitlementIds,
            ISet<string>? packageEntitlementIds,
            bool includeCustomData,
            out string[] freeEntitlementIds)
        {
            // Null sets become empty ones so the lookups and joins below need no null checks.
            entitlementIds ??= new HashSet<string>();
            packageEntitlementIds ??= new HashSet<string>();

            m_Logger.LogDebug("Request entitlementIds: \"{EntitlementIds}\"", string.Join(',', entitlementIds));
            m_Logger.LogDebug("Request packageEntitlementIds: \"{PackageEntitlementIds}\"", string.Join(',', packageEntitlementIds));
            m_Logger.LogDebug("Request includeCustomData: {IncludeCustomData}", includeCustomData);

            // Track all entitlement request to be sent to Audit file.
            var auditCollector = entitlementIds.Select(e => new AuditItem(e)
            {
                IsLicensedPackage = false,
                Result = false
            }).ToList();

            var entitlementGroups = new List<EntitlementDetailsGroupData>();
            // Returns before any audit or analytics; HandleRequest already answers this case with
            // 400.
            if (!entitlementIds.Any() && !packageEntitlementIds.Any())
            {
                m_Logger.LogWarning("EntitlementIds and PackageEntitlementIds are empty");
                freeEntitlementIds = Array.Empty<string>();
                return entitlementGroups;
            }

            // Audit items for licensed package ids start as not granted and are switched to
            // granted below when a group holds them.
            var licensedPackageIds = packageEntitlementIds.Where(e => m_PackageEnforcer.IsPackageLicensed(e)).ToList();

            auditCollector.AddRange(licensedPackageIds.Select(e => new AuditItem(e)
            {
                IsLicensedPackage = true,
                Result = false
            }).ToList());

            // Package ids the enforcer does not license are free: they are returned as such and
            // audited as granted at once, with no group.
            freeEntitlementIds = packageEntitlementIds.Except(licensedPackageIds).ToArray();

            auditCollector.AddRange(freeEntitlementIds.Select(e => new AuditItem(e)
            {
                IsLicensedPackage = false,
                Result = true
            }).ToList());

            // A group adds at most one entry, and only when it holds a requested plain id or a
            // licensed package id.
            foreach (IEntitlementGroup group in validGroups)
            {
                // Custom data is the entitlement's inner XML, sent only when the request asks for
                // it and null when the entitlement has none.
                var packageEntitlementInfos = group.Entitlements
                    .Where(x => licensedPackageIds.Contains(x.Identifier))
                    .Select(e => new EntitlementInfo
                    {
                        EntitlementId = e.Identifier,
                        Count = e.Count,
                        CustomData = includeCustomData ? e.CustomData?.InnerXml : null,
                        IsPackage = true
                    });

                var entitlementInfos = group.Entitlements
                    .Where(x => entitlementIds.Contains(x.Identifier))
                    .Select(e => new EntitlementInfo
                    {
                        EntitlementId = e.Identifier,
                        Count = e.Count,
                        CustomData = includeCustomData ? e.CustomData?.InnerXml : null,
                        IsPackage = false
                    });

                if (entitlementInfos.Any() || packageEntitlementInfos.Any())
                {
                    var expirationDate = GetTimeMilliseconds(group.ValidTo);
                    // Plain matches come first, then package matches.
                    var matchedEntitlements = entitlementInfos.Union(packageEntitlementInfos).ToList();

                    entitlementGroups.Add(new EntitlementDetailsGroupData
                    {
                        EntitlementGroupId = group.Identifier,
                        EntitlementGroupIdHash = group.IdentifierHash,
                        Expiration = expirationDate,
                        ProductName = group.ProductName,
                        LicenseType = group.LicenseType?.ToString("G"),
                        MatchedEntitlements = matchedEntitlements
                    });

                    // Every matched id came from entitlementIds or licensedPackageIds, both
                    // already in auditCollector, so First always finds an item. If an id matches
                    // in several groups, the last group processed is the one recorded. If an id is
                    // in both sets, only its plain item, added earlier, is updated.
                    foreach (var aud in matchedEntitlements.Select(entitlementInfo => auditCollector.Where(a => a.EntitlementIdentifier == entitlementInfo.EntitlementId)))
                    {
                        aud.First().EntitlementGroupIdentifier = group.Identifier;
                        aud.First().Result = true;
                    }
                }
            }

            // One audit record per collected item, including ids no group matched, which keep
            // Result false.
            foreach (var item in auditCollector)
            {
                m_AuditService.AuditEntitlementRequest(
                    m_ContextProvider,
                    m_PipeContext,
                    item.EntitlementIdentifier,
                    item.IsLicensedPackage,
                    item.Result,
                    item.EntitlementGroupIdentifier);
            }

            SendEntitlementGrantAnalytics(auditCollector);

            return entitlementGroups;
        }

        /// <summary>
        /// A group with no ValidTo gets a null expiration. The DateTimeOffset constructor applies
        /// the local offset unless the value's Kind is Utc; for example, 1970-01-01 00:00:01 UTC
        /// gives 1000.
        /// </summary>
        private static long? GetTimeMilliseconds(DateTime? inputDateTime) =>
            inputDateTime == null
                ? null
                : new DateTimeOffset(inputDateTime.Value).ToUnixTimeMilliseconds();

        /// <summary>
        /// Analytics receives the pipe context's grant cache along with every audit item, granted
        /// or not.
        /// </summary>
        private void SendEntitlementGrantAnalytics(IEnumerable<AuditItem> auditItems)
        {
            Analytics.LicensingClientAnalytics.SendNewEntitlementGrants(m_PipeContext.EntitlementGrantCache, auditItems);
        }
    }
}

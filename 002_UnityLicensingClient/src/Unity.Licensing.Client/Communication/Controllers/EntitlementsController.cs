using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Client;
using Unity.Licensing.Client.Audit;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Client.Communication.Controllers
{
    /// <summary>
    /// Reports which requested entitlements are granted and by which group, and audits every
    /// matched request.
    /// </summary>
    internal class EntitlementsController : Controller<EntitlementsRequest>
    {
        private readonly IPipeContext m_PipeContext;
        private readonly EntitlementContext.CompositeContextProvider m_CompositeContextsProvider;
        private readonly IEntitlementResolverProvider m_EntitlementResolverProvider;
        private readonly IPackageEnforcer m_PackageEnforcer;
        private readonly IAuditService m_AuditService;

        public EntitlementsController(
            IPipeContext pipeContext,
            IEntitlementResolverProvider entitlementResolverProvider,
            EntitlementContext.IContextProvider entitlementContextProvider,
            IPackageEnforcer packageEnforcer,
            IAuditService auditService)
        {
            m_PipeContext = pipeContext;
            // Audits get context from both the injected provider and the pipe context.
            m_CompositeContextsProvider = new EntitlementContext.CompositeContextProvider();
            m_EntitlementResolverProvider = entitlementResolverProvider;
            m_PackageEnforcer = packageEnforcer;
            m_AuditService = auditService;

            m_CompositeContextsProvider.ChildProviders.Add(entitlementContextProvider);
            m_CompositeContextsProvider.ChildProviders.Add(m_PipeContext);
        }

        public override Response HandleRequest(EntitlementsRequest request)
        {
            var now = DateTime.UtcNow;

            //only look for valid entitlement groups that contain the entitlements
            var groups = m_EntitlementResolverProvider.Resolver?.GetAllEntitlementGroupsValidInContext().Where(group => group.IsValidAt(now)).ToList() ?? new List<IEntitlementGroup>();

            //cache the AuditItems when we build up the dictionary so we can run the group through the matching logic only once per entitlement
            //then audit all of the relevant info afterwards
            var allRequestedEntitlements = new List<AuditItem>();

            //build the requested set of entitlements we return in the response
            var jsonResultDictionary = new Dictionary<string, string>(StringComparer.InvariantCulture);
            // A null or empty list is handled as a request for everything.
            if (request.Entitlements != null && request.Entitlements.Any())
            {
                //if specific request, request entitlements
                foreach (string req in request.Entitlements)
                {
                    // One blank item fails the whole request with 400, and nothing is audited.
                    if (string.IsNullOrWhiteSpace(req))
                        throw new ApiException(400, "Invalid entitlement requested (null or empty)");

                    var auditItem = new AuditItem(req);

                    //parse request to handle wildcard character '*' if sent on the end of the entitlement
                    //guarding against the case where the request has the wildcard outside of the trailing period character
                    var wildcard = false;
                    // Matching uses lowercase IDs, so the response keys on this path are lowercase
                    // too.
                    string entitlementIdRequested = req.ToLower();
                    var indexOfWildcard = entitlementIdRequested.IndexOf('*');
                    if (indexOfWildcard >= 0)
                    {
                        //check for invalid cases
                        if (entitlementIdRequested.Length == 1 ||
                            indexOfWildcard != entitlementIdRequested.Length - 1 ||    //encountered a * that is not the last character
                            entitlementIdRequested[indexOfWildcard-1] != '.')          //encountered a * not preceded by '.'
                        {
                            throw new ApiException(400,
                                "Invalid entitlement requested: " + req + ". Wildcard must follow '.' character");
                        }

                        // Cuts both the '.' and the '*'. Example: "com.unity.*" becomes
                        // "com.unity". A lone "*" or "com*" gets 400 instead.
                        entitlementIdRequested = entitlementIdRequested.Substring(0, indexOfWildcard - 1);
                        wildcard = true;
                    }

                    // IDs that are not product entitlements are handled as packages and need the
                    // package enforcer.
                    if (!m_EntitlementResolverProvider.Resolver.IsProductEntitlement(entitlementIdRequested))
                    {
                        if (m_PackageEnforcer == null || !m_PackageEnforcer.IsInitialized)
                        {
                            //The pacl is init asynchronously. Let the client decide how should they proceed if requesting data from packages
                            jsonResultDictionary.Add(entitlementIdRequested, "PackageEnforcerNotInitialized");
                            // Items answered with a status string like this skip matching and are
                            // not audited.
                            continue;
                        }

                        // A package ID is matched against groups only when EnablePacl is set and
                        // the package is licensed.
                        if (m_PipeContext.EnablePacl && m_PackageEnforcer.IsPackageLicensed(entitlementIdRequested))
                        {
                            auditItem.IsLicensedPackage = true;
                        }
                        else
                        {
                            jsonResultDictionary.Add(entitlementIdRequested, "PackageEntitlementsNotRequired");
                            continue;
                        }
                    }

                    foreach (var group in groups)
                    {
                        foreach (var entitlement in group.Entitlements)
                        {
                            var id = entitlement.Identifier.ToLower();  //use lowercase since license xml entitlement identifiers are <string>

                            //do not overwrite, take first from highest priority
                            if (!jsonResultDictionary.ContainsKey(id))
                            {
                                // An exact match wins; a wildcard only matches IDs under the
                                // prefix followed by '.'.
                                if (id.Equals(entitlementIdRequested, StringComparison.InvariantCulture))
                                {
                                    jsonResultDictionary.Add(id, group.Identifier);
                                    auditItem.Result = true;
                                    auditItem.EntitlementGroupIdentifier = group.Identifier;
                                }
                                else if(wildcard && id.StartsWith(entitlementIdRequested + "."))
                                {
                                    //Wildcards imply subscription - group fulfillment.
                                    //So if we match for a wildcard, we are by definition also matching the subscription group containing it's product.
                                    jsonResultDictionary.Add(id, group.Identifier);
                                    auditItem.Result = true;
                                    auditItem.EntitlementGroupIdentifier = group.Identifier;
                                }
                            }
                        }
                    }

                    // Added once per item, with Result still false if no group matched.
                    allRequestedEntitlements.Add(auditItem);
                }
            }
            else
            {
                //if generic request (no specific entitlements requested), give 'em everything
                foreach (var group in groups)
                {
                    foreach (var entitlement in group.Entitlements)
                    {
                        // The generic path keeps IDs as stored and does not lowercase them.
                        var id = entitlement.Identifier;
                        if (!jsonResultDictionary.TryGetValue(id, out _))
                        {
                            jsonResultDictionary.Add(id, group.Identifier);
                        }
                    }
                }

                //add a little record saying we audited all entitlements
                allRequestedEntitlements.Add(new AuditItem("**all**") { Result = true });
            }

            //audit everything that was requested in every call
            foreach (var auditItem in allRequestedEntitlements)
            {
                m_AuditService.AuditEntitlementRequest(m_CompositeContextsProvider, m_PipeContext, auditItem.EntitlementIdentifier, auditItem.IsLicensedPackage, auditItem.Result, auditItem.EntitlementGroupIdentifier);
            }
           
            SendEntitlementGrantAnalytics(allRequestedEntitlements);

            // The count includes package status entries, not only granted entitlements.
            return new EntitlementsResponse
            {
                ResponseCode = 200,
                ResponseStatus = $"Found {jsonResultDictionary.Count} entitlements",
                Entitlements = jsonResultDictionary
            };
        }

        private void SendEntitlementGrantAnalytics(IEnumerable<AuditItem> auditItems)
        {
            LicensingClientAnalytics.SendNewEntitlementGrants(m_PipeContext.EntitlementGrantCache, auditItems);
        }
    }
}

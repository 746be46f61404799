/*
 * Implements the command that lists entitlement groups. RunAsync resolves the given license files
 * in a resolver transaction and returns NoValidEntitlementFound if that fails. Otherwise it reads
 * all group details from the same provider and prints them through DisplayEntitlements.
 * DisplayEntitlements is static and returns text. It writes one block per group with the fields
 * that are set, lists the entitlement IDs in sorted order, and indents any custom XML data beneath
 * each ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.Helpers;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.License;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Infrastructure.Enums;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Unity.Licensing.Client.CommandExecutors
{
    internal class ShowEntitlementsCommandExecutor : IExecutor
    {
        private readonly Options m_Options;
        private readonly TextWriter m_Output;
        private readonly IEntitlementResolverProvider m_ResolverProvider;

        public ShowEntitlementsCommandExecutor(
            Options opts, 
            TextWriter consoleOut, 
            IEntitlementResolverProvider resolverProvider)
        {
            m_Options = opts;
            m_Output = consoleOut;
            m_ResolverProvider = resolverProvider;
        }
        
        public async Task<ExitCode> RunAsync()
        {
            // ShowAllEntitlements sets both the span name and whether invalid groups are listed.
            var activityType = m_Options.ShowAllEntitlements ? "ShowAllEntitlements" : "ShowEntitlements";
            using (var activity = LicensingClientAnalytics.ClientCliCommandSpan(activityType))
            {
                // The transaction is disposed before the groups are read, so the details come from
                // the provider after resolution has finished.
                using (var transaction = m_ResolverProvider.BeginTransaction(m_Options.LicenseFiles))
                {
                    var result = transaction.Execute();

                    if (!result.Success)
                    {
                        await m_Output.WriteLineAsync("There was a problem while resolving entitlements: " + result.Error);
                        activity.SetIsSuccess(false);
                        return ExitCode.NoValidEntitlementFound;
                    }
                }

                var entitlementGroups = m_ResolverProvider.GetAllEntitlementGroupsDetails().ToList();
                
                // write out all license information found by resolver
                await m_Output.WriteAsync(DisplayEntitlements(entitlementGroups, m_Options.ShowAllEntitlements));
                activity.SetIsSuccess(true);
                return ExitCode.Success;
            }
        }
        
        /// <summary>
        /// Displays entitlements from the provided list of entitlement groups
        /// </summary>
        public static string DisplayEntitlements(IList<IEntitlementGroup> allLicenseInformation, bool showAllEntitlements = false)
        {
            if (!showAllEntitlements)
            {
                // display only valid entitlement groups
                allLicenseInformation = allLicenseInformation.Where(x => !x.ValidationErrors.Any()).ToList();
            }

            var result = new StringBuilder();

            // The empty check runs after filtering. A list holding only invalid groups prints the
            // no-licenses message unless all entitlements were requested.
            if (!allLicenseInformation.Any())
            {
                result.AppendLine("No licenses were found.");
                return result.ToString();
            }
            
            foreach (var group in allLicenseInformation)
            {
                result.AppendLine($"Path: {group.Path}");

                // A lease token is printed only for a UnityLicenseEntitlementGroup with a
                // non-empty token.
                if (group is UnityLicenseEntitlementGroup unityGroup && !string.IsNullOrEmpty(unityGroup.LeaseToken))
                {
                    result.AppendLine($"Lease Token: {unityGroup.LeaseToken}");
                }
                
                if (!string.IsNullOrEmpty(group.ProductName))
                {
                    result.AppendLine($"Product Name: {group.ProductName}");
                }

                if (group.LicenseType.HasValue)
                {
                    result.AppendLine($"License Type: {group.LicenseType}");
                }

                if (group.ValidFrom.HasValue)
                {
                    result.AppendLine($"Start Date: {group.ValidFrom.Value.ToDisplayLocal()}");
                }

                if (group.ValidTo.HasValue)
                {
                    result.AppendLine($"Expiration Date: {group.ValidTo.Value.ToDisplayLocal()}");
                }

                // The subscription end date is shown only for assigned or ULF groups, even when
                // other groups carry one.
                if (group.IsAssigned || group.IsUlf)
                {
                    if (group.SubscriptionEndDate.HasValue)
                    {
                        result.AppendLine($"Subscription End Date: {group.SubscriptionEndDate.Value.ToDisplayLocal()}");
                    }
                }

                if (group.UpdateDate.HasValue)
                {
                    result.AppendLine($"Update Date: {group.UpdateDate.Value.ToDisplayLocal()}");
                }

                // Status and each validation error description appear only in the show-all view.
                // In the filtered view, every remaining group has no errors.
                if (showAllEntitlements)
                {
                    result.AppendLine($"Status: {group.GetStatus().ToString()}");
                    foreach (var validationError in group.ValidationErrors)
                    {
                        result.AppendLine($"\tvalidation error: {validationError.GetDescription()}");
                    }
                }

                if (!string.IsNullOrEmpty(group.Identifier))
                {
                    result.AppendLine($"EntitlementGroupId: {group.Identifier}");
                }

                // Entitlements are sorted by identifier, so output order does not depend on the
                // order the resolver returns.
                foreach (var eg in group.Entitlements.OrderBy(e => e.Identifier))
                {
                    result.AppendLine("\t" + eg.Identifier);

                    if (eg.CustomData != null)
                    {
                        // CustomData's OuterXml is reparsed into an XElement, whose ToString
                        // output is indented, then split on newlines so that each XML line gets
                        // two tabs. For example, <a><b/></a> becomes three lines.
                        foreach (var line in System.Xml.Linq.XElement.Parse(eg.CustomData.OuterXml).ToString().Split('\n'))
                        {
                            result.AppendLine("\t\t" + line);
                        }
                    }
                }

                // A blank line separates each group's block from the next.
                result.AppendLine();
            }

            return result.ToString();
        }
    }
}

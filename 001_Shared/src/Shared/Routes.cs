namespace Unity.Licensing.Server.Shared;

public static class Routes
{
    // Common route prefixes
    public const string V1Version = "/v1";
    public const string V2Version = "/v2";

    // Base routes that don't fit in to sections below.
    public const string Status = $"{V1Version}/status";

    // Utility methods for working with routes.
    public static string ResolveRoute(string route, string routeParam, object routeValue)
        => route.Replace(routeParam.ToRouteParameter(), routeValue?.ToString()).TrimEnd('/');
    private static string ToRouteParameter(this string parameter)
        => !string.IsNullOrWhiteSpace(parameter) ? $"{{{parameter}}}" : string.Empty;

    // These are the definitions of the various routes based on their area and feature.
    public static class Activation
    {
        // NOTE: Activation API endpoints always start with `v1`
        // Session route (i.e.: /v1/activation/session)
        public const string Session = $"{Activation.Parts.Base}/session";

        // License Accuisition route (i.e.: /v1/activation/entitlements/license)
        public const string License = $"{Activation.Parts.Base}/entitlements/license";

        // Parts that create the above routes.
        public static class Parts
        {
            public const string Base = V1Version + "/activation";
        }
    }

    public static class Admin
    {
        // NOTE: Admin API endpoints always start with `v1`

        // Admin status endpoint (i.e.: /v1/admin/status)
        public const string AdminStatus = "/v1/admin/status";

        public static class AuditReport
        {
            // i.e. /v1/admin/audit/usage/license/floating/
            public const string FloatingLicenseUsage = $"{Parts.Base}/{Parts.FloatingUsageEndpoint}";

            // i.e. /v1/admin/audit/usage/license/
            public const string LicenseUsage = $"{Parts.Base}/{Parts.LicenseUsageEndpoint}";

            // i.e. /v1/admin/audit/usage/license/entitlements
            public const string EntitlementsUsage = $"{Parts.Base}/{Parts.EntitlementsUsageEndpoint}";

            // Parts that create the above routes.
            public static class Parts
            {
                public const string Base = V1Version + "/admin/audit";
                public const string FloatingUsageEndpoint = "usage/license/floating/";
                public const string LicenseUsageEndpoint = "usage/license/";
                public const string EntitlementsUsageEndpoint = "usage/license/entitlements";
            }

            // Query parameters
            public static class QueryParams
            {
                public const string LeaseType = "leaseType";
            }
        }

        public static class LeaseManagement
        {
            // Management route (i.e.: /v1/admin/lease)
            public const string ListActiveLeases = $"{Parts.Base}";

            // Management route (i.e.: /v1/admin/lease/{leaseToken})
            public const string RevokeActiveLease = $"{Parts.Base}/{{{Params.LeaseToken}}}";

            // Parts that create the above routes.
            public static class Parts
            {
                public const string Base = V1Version + "/admin/lease";
            }

            // Script Parameters for lease management
            public static class Params
            {
                public const string LeaseToken = "leaseToken";
                public const string LeaseTypes = "leaseTypes";
            }
        }

        public static class Report
        {
            // i.e. /v1/admin/report/entitlementGroups
            public const string EntitlementGroupUsage = $"{Parts.Base}/entitlementGroups";

            public const string OverviewReport = $"{Parts.Base}/license-overview";

            public const string DownloadLogs = $"{Parts.Base}/download-logs";
            
            public const string EntitlementGroupFilter = $"{Parts.Base}/entitlementGroupsFilter";

            // i.e. /v1/admin/report/leases
            public const string ReportLeases = $"{ Parts.Base}/leases";
            
            // i.e. /v1/admin/report/leases/download
            public const string ReportLeasesDownload = $"{ Parts.Base}/leases/download";

            // Parts that create the above routes.
            public static class Parts
            {
                public const string Base = V1Version + "/admin/report";
            }
        }

        public static class Toolsets
        {
            // i.e. /v1/admin/toolsets
            public const string ToolsetsBase = $"{Parts.Base}";

            // i.e. /v1/admin/toolsets/{toolsetId}
            public const string ToolsetId = $"{Parts.Base}/{{{Params.ToolsetId}}}";

            // Parts that create the above routes.
            public static class Parts
            {
                public const string Base = V1Version + "/admin/toolsets";
                public const string ToolsetIdEndpoint = "{toolsetId}";
            }

            // Script Parameter names
            public static class Params
            {
                public const string ToolsetId = "toolsetId";
            }
        }
    }

    public static class Audit
    {
        // i.e. /v1/audit/entitlements
        public const string Entitlements = $"{Parts.Base}/{Parts.EntitlementsEndpoint}";

        // Parts that create the above routes.
        public static class Parts
        {
            public const string Base = V1Version + "/audit";
            public const string EntitlementsEndpoint = "entitlements";
        }
    }

    public static class License
    {
        // i.e. /v1/license/floating
        public const string Floating = $"{Parts.Base}/{Parts.FloatingEndpoint}";

        // i.e. /v1/license/floating/{token}
        public const string FloatingLease = $"{Parts.Base}/{Parts.FloatingLeaseEndpoint}";

        // i.e. /v1/license/borrow
        public const string Borrow = $"{Parts.Base}/{Parts.BorrowEndpoint}";

        // i.e. /v1/license/borrow/{token}
        public const string BorrowLease = $"{Parts.Base}/{Parts.BorrowLeaseEndpoint}";

        // i.e. /v1/license/assigned
        public const string Assigned = $"{Parts.Base}/{Parts.AssignedEndpoint}";

        // i.e. /v2/license/sync
        public const string SyncV2 = $"{Parts.BaseV2}/{Parts.SyncEndpoint}";

        // i.e. /v1/license/server
        public const string Server = $"{Parts.Base}/{Parts.ServerEndpoint}";

        // Parts that create the above routes.
        public static class Parts
        {
            public const string Base = V1Version + "/license";
            public const string BaseV2 = V2Version + "/license";
            public const string FloatingEndpoint = "floating";
            public const string FloatingLeaseEndpoint = "floating/{leaseToken}";
            public const string BorrowEndpoint = "borrow";
            public const string BorrowLeaseEndpoint = "borrow/{leaseToken}";
            public const string AssignedEndpoint = "assigned";
            public const string SyncEndpoint = "sync";
            public const string ServerEndpoint = "server";
        }

        // Script Parameters for lease management
        public static class Params
        {
            public const string LeaseToken = "leaseToken";
        }

        // Query parameters
        public static class QueryParams
        {
            public const string ToolSet = "toolset";
            public const string ValidForDays = "days";
        }
    }

    public static class Report
    {
        // i.e. /v1/report/usage/license/floating
        public const string FloatingUsage = Parts.Base + "/" + Parts.FloatingUsageEndpoint;

        // i.e. /v1/report/usage/license/assigned
        public const string AssignedUsage = Parts.Base + "/" + Parts.AssignedUsageEndpoint;

        // Parts that create the above routes.
        public static class Parts
        {
            public const string Base = V1Version + "/report";
            public const string FloatingUsageEndpoint = "usage/license/floating";
            public const string AssignedUsageEndpoint = "usage/license/assigned";
        }
    }
}

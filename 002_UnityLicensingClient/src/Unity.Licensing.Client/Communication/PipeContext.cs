/*
 * Holds per-connection state for a pipe client: the reported protocol version and user agent,
 * correlation and session identifiers, and organization and project ids. It also holds whether the
 * PACL path is enabled and an entitlement grant cache. Update stores the client's version and user
 * agent, recomputes EnablePacl and raises OnPipeContextUpdated. TryGetValue and Keys expose three
 * of the fields as a string lookup keyed by the public constant names.
 */
using System;
using System.Collections.Generic;

using Unity.Licensing.Client.Analytics;
using Unity.Licensing.Ipc;
using Unity.Licensing.EntitlementContext;

namespace Unity.Licensing.Client.Communication
{
    class PipeContext : IMutablePipeContext
    {
        public const string LicenseSessionIdKeyName = "GUID";
        public const string OrganizationKeyName = "OrgId";
        public const string ProjectKeyName = "ProjectId";

        public Guid ContextId { get; }
        /// <summary>
        /// A new 32-character hexadecimal id per context; format "N" leaves out the hyphens.
        /// </summary>
        public string SessionId { get; } = Guid.NewGuid().ToString("N");

        public ClientVersion ProtocolVersion { get; private set; }

        public string UserAgent { get; private set; } = "UnknownUserAgent";

        public string ExternalCorrelationId { get; set; }

        public string LicenseSessionId
        {
            get;set;
        }
        public string OrgId
        { get; set; }

        public string ProjectId
        {
            // The getter is private, so other code reads the project id only through TryGetValue
            // with ProjectKeyName.
            private get; set;
        }

        public bool EnablePacl
        {
            get; set;
        }

        public EntitlementGrantCache EntitlementGrantCache { get; set; } = new EntitlementGrantCache();

        public event Action<string, string, string> OnPipeContextUpdated;

        public void Update(ClientVersion protocolVersion, string userAgent, string externalCorrelationId = null)
        {
            // EnablePacl is reset first so each Update decides it afresh. For example, version 1.6
            // or later gives true. Version 1.3 with user agent "UnityEditor/2020.3.x" also gives
            // true. Version 1.3 with any other agent gives false. Below 1.6, userAgent must not be
            // null, because StartsWith is called on it.
            EnablePacl = false;

            ProtocolVersion = protocolVersion;

            // The version is properly set after calling AACClient.Configuration (unless we are talking to v1, but in that case we can assume that the legacy pacl code path is active)
            if (ProtocolVersion >= new ClientVersion(1, 6))
            {
                EnablePacl = true;
            }
            // Edge case for backwards compatibility: Editor 2020.3 used the Api service version 1.3.0 but used a legacy pacl codepath
            else if (userAgent.StartsWith("UnityEditor/2020.3"))
            {
                EnablePacl = true;
            }

            UserAgent = userAgent;
            ExternalCorrelationId = externalCorrelationId;
            // Raised only after every field is updated. Its arguments are the version text, the
            // user agent and the correlation id.
            OnPipeContextUpdated?.Invoke(ProtocolVersion.ToString(), userAgent, externalCorrelationId);
        }

        /// <summary>
        /// Returns true for each of the three known keys even when the stored value is null. Any
        /// other key, compared ordinally and case-sensitively, gives false and null.
        /// </summary>
        public bool TryGetValue(string key, out string value)
        {
            switch (key)
            {
                case OrganizationKeyName:
                    value = OrgId;
                    return true;
                case ProjectKeyName:
                    value = ProjectId;
                    return true;
                case LicenseSessionIdKeyName:
                    value = LicenseSessionId;
                    return true;
                default:
                    value = null;
                    return false;
            }
        }

        /// <summary>
        /// Lists the same three names TryGetValue accepts, in the order organization, session,
        /// project.
        /// </summary>
        public IEnumerable<string> Keys
        {
            get
            {
                yield return OrganizationKeyName;
                yield return LicenseSessionIdKeyName;
                yield return ProjectKeyName;
            }
        }
    }
}

/*
 * Response listing the details of entitlement groups. Each entry and each validation error is a
 * nested plain data class, not a Message, so the serializer maps neither of them by MessageType.
 * They travel only as values inside this response.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class EntitlementGroupsDetailsResponse : Response
    {
        public IList<EntitlementGroupDetailIpcDto> EntitlementGroupsDetails { get; set; }

        public class EntitlementGroupDetailIpcDto
        {
            public string ProductName { get; set; }
            public string ProductType { get; set; }
            public string EntitlementGroupId { get; set; }
            public string EntitlementGroupIdHash { get; set; }
            /// <summary>
            /// All the dates and the status are strings, so this class neither parses nor checks
            /// their format.
            /// </summary>
            public string StartDate { get; set; }
            public string ExpirationDate { get; set; }
            public string UpdateDate { get; set; }
            public string SubscriptionEndDate { get; set; }
            public string Status { get; set; }
            public string LicenseFilePath { get; set; }
            public string LicenseType { get; set; }
            public IList<ValidationErrorIpcDto> ValidationErrors { get; set; }

            /// <summary>
            /// One validation error of a group, held as a code and message text pair.
            /// </summary>
            public class ValidationErrorIpcDto
            {
                public string Code { get; set; }
                public string Message { get; set; }
            }
        }
    }
}

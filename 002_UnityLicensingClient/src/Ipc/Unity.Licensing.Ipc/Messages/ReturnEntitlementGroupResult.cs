/*
 * Per-group outcome of returning entitlement groups. ToIpcResult maps each ResultWithCode: Value
 * becomes the group id, Code the status code and Error the message. The class is not a Message, so
 * it travels only as a value inside other messages.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Ipc.Messages
{
    public class ReturnEntitlementGroupResult
    {
        public string EntitlementGroupId { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// One result per returned entitlement group; each result's value is the group id.
        /// </summary>
        public static IEnumerable<ReturnEntitlementGroupResult> ToIpcResult(IEnumerable<ResultWithCode<string>> returns)
        {
            // Select is lazy, so the mapping runs again on each enumeration; a null input throws
            // ArgumentNullException at once.
            return returns.Select(x => new ReturnEntitlementGroupResult
            {
                EntitlementGroupId = x.Value,
                StatusCode = x.Code,
                Message = x.Error
            });
        }
    }
}

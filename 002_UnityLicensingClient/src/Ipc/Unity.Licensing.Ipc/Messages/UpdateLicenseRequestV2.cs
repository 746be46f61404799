/*
 * Same shape as UpdateLicenseRequest; only the class name, hence MessageType, differs.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class UpdateLicenseRequestV2 : Message
    {
        public IEnumerable<LicenseTypes> LicenseTypes { get; set; }
    }
}

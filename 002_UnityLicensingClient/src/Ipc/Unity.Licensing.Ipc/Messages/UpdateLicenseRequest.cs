/*
 * Request message carrying a sequence of LicenseTypes values.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class UpdateLicenseRequest : Message
    {
        public IEnumerable<LicenseTypes> LicenseTypes { get; set; }
    }
}

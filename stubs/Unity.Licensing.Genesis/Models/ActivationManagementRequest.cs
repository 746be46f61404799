// Stand-in for Unity.Licensing.Genesis.Models (models of the Genesis cloud licensing API, not served): only the members the client uses.
using System.Collections.Generic;

namespace Unity.Licensing.Genesis.Models
{
    /// <summary>
    /// Seats to activate and deactivate on this machine.
    /// </summary>
    public class ActivationManagementRequest
    {
        public SeatSelection Activate { get; set; }
        public SeatSelection Deactivate { get; set; }
        public IDictionary<string, string> Context { get; set; }
    }
}

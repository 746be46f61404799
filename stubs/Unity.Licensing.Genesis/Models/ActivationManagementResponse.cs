// Stand-in for Unity.Licensing.Genesis.Models (models of the Genesis cloud licensing API, not served): only the members the client uses.
using System.Collections.Generic;

namespace Unity.Licensing.Genesis.Models
{
    /// <summary>
    /// One result per seat touched by an activation management call.
    /// </summary>
    public class ActivationManagementResponse
    {
        public ICollection<SeatManagementResult> Results { get; set; }
    }
}

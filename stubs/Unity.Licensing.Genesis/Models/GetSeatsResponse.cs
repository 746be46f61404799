// Stand-in for Unity.Licensing.Genesis.Models (models of the Genesis cloud licensing API, not served): only the members the client uses.
using System.Collections.Generic;

namespace Unity.Licensing.Genesis.Models
{
    public class GetSeatsResponse
    {
        public ICollection<Seat> Seats { get; set; }
    }
}

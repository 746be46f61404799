// Stand-in for Unity.Licensing.Genesis.Models (models of the Genesis cloud licensing API, not served): only the members the client uses.
using System;
using System.Collections.Generic;

namespace Unity.Licensing.Genesis.Models
{
    /// <summary>
    /// Either all seats of the user or the given seat ids.
    /// </summary>
    public class SeatSelection
    {
        public bool All { get; set; }
        public bool? IncludePersonal { get; set; }
        public ICollection<string> Ids { get; set; }

        public static SeatSelection AllSeats()
        {
            return new SeatSelection { All = true, Ids = Array.Empty<string>() };
        }

        public static SeatSelection FromSeats(params string[] seatIds)
        {
            return new SeatSelection { All = false, Ids = seatIds ?? Array.Empty<string>() };
        }
    }
}

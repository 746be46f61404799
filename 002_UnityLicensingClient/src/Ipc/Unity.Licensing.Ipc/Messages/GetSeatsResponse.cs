/*
 * Response message carrying the Seats as a collection of Seat entries.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class GetSeatsResponse : Response
    {
        public ICollection<Seat> Seats { get; set; }
    }
}

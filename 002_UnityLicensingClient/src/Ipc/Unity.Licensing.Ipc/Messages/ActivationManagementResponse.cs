/*
 * Response carrying a list of SeatManagementResult entries, each naming a seat.
 */
using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class ActivationManagementResponse : Response
    {
        public List<SeatManagementResult> Results { get; set; }
    }
}

using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    public class ActivationManagementRequest : Message
    {
        public Selection Activate { get; set; }
        public Selection Deactivate { get; set; }

        /// <summary>
        /// The seats one part of the request applies to: all of them, or those given by id.
        /// </summary>
        public class Selection
        {
            public bool All { get; set; }
            public IEnumerable<string> Ids { get; set; }
            public bool? IncludePersonal { get; set; }
        }
    }
}
